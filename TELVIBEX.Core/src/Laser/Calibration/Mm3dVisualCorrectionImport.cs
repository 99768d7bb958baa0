/*
 * Checks a calibration bundle produced by an external exporter before its values can be used, and
 * returns either a 65 x 65 XY correction grid or three fitted axis-distortion values. Both entry
 * points read a size-capped JSON file, require fixed literal fields through the JsonElement
 * extension helpers below, and then compare SHA-256 hashes of the files beside it with the hashes
 * the manifest records or with the operator's selected files. Any mismatch, duplicate key, wrong
 * type or out-of-range size raises InvalidDataException, and malformed JSON is rethrown as the
 * same exception type. Nothing is cached between calls.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// Validates manifests emitted by PhoneGalvoCalibration before the operator may
/// install generated axis distortion values. The receiver enforces the SOLROVIA,
/// 300 mm, generated-SCX and source-photo bindings.
/// </summary>
public static class Mm3dVisualCorrectionImport
{
    /// <summary>
    /// The report's "schema" value must equal this text exactly, using an ordinal comparison.
    /// </summary>
    public const string SupportedSchema = "mm3d-native-proportional-photo-correction-v1";
    private const int MaximumReportBytes = 1024 * 1024;
    private const int MaximumLensBytes = 1024 * 1024;
    private const long MaximumPhotoBytes = 128L * 1024 * 1024;
    private const double Epsilon = 1e-9;

    /// <summary>
    /// The integer overload only widens the field to double; all checking happens in the double
    /// overload.
    /// </summary>
    public static Mm3dVisualGridCandidate InspectGrid(string manifestPath, int expectedFieldMm) => InspectGrid(manifestPath, (double)expectedFieldMm);

    public static Mm3dVisualGridCandidate InspectGrid(string manifestPath, double expectedFieldMm)
    {
        // Besides rejecting NaN, infinity and values of zero or less, this also rejects a tiny
        // positive field whose 65536 / field overflows to infinity, because that quotient is later
        // compared with "lsb_per_mm".
        if (!double.IsFinite(expectedFieldMm) || expectedFieldMm <= 0 || !double.IsFinite(65536d / expectedFieldMm))
            throw new InvalidDataException("The visual grid requires an exact valid SOLROVIA field.");
        string fullManifest = RequiredFullPath(manifestPath, nameof(manifestPath));
        var manifestBytes = ReadBounded(fullManifest, MaximumReportBytes);
        try
        {
            using var document = JsonDocument.Parse(manifestBytes, new() { MaxDepth = 16 });
            var root = document.RootElement;
            root.RequireText("generator", "PhoneGalvoCalibration/build_mm3d_correction.py");
            root.RequireText("mode", "2d");
            // Uses exact equality rather than the Epsilon tolerance, so a manifest field of
            // 300.0000000001 does not match a selected 300 mm lens.
            if (root.Number("field_mm") != expectedFieldMm)
                throw new InvalidDataException("The visual grid field does not exactly match the selected lens.");
            // For a 300 mm field the expected value is 65536 / 300 ≈ 218.4533 LSB per mm, within
            // Epsilon.
            root.RequireNumber("lsb_per_mm", 65536d / expectedFieldMm);
            root.RequireText("node_order", "index=y*65+x");
            root.RequireNumber("grid_size", 65d);
            root.RequireFalse("has_z");
            var columns = root.Required("columns");
            columns.RequireText("strategy", "corrected_command_table");
            columns.RequireText("corrected_x", "corrected_command_x_mm");
            columns.RequireText("corrected_y", "corrected_command_y_mm");
            var artifact = root.Required("cor_v1");
            // A 65 x 65 grid of 12-byte records (three Int32 values each) gives 65 * 65 * 12 =
            // 50700 bytes.
            artifact.RequireNumber("byte_length", 65L * 65 * 12);
            artifact.RequireNumber("expected_byte_length", 65L * 65 * 12);
            artifact.RequireText("byte_order", "little-endian");
            artifact.RequireText("record", "x_raw_x10:i32,y_raw_x10:i32,z_raw_x10:i32");
            if (root.Required("round_trip_verified").ValueKind != JsonValueKind.True)
                throw new InvalidDataException("The visual grid exporter did not verify its binary round trip.");
            // The recorded hash must be 64 hex characters before it is compared with the COR file.
            string expectedHash = artifact.Text("sha256"); ValidateSha256(expectedHash);
            // The binary grid is always read from "correction.cor" in the manifest's own folder,
            // capped at exactly one full grid.
            var correctionBytes = ReadBounded(Path.Combine(Path.GetDirectoryName(fullManifest)!, "correction.cor"), 65L * 65 * 12);
            if (correctionBytes.Length != 65 * 65 * 12)
                throw new InvalidDataException("The visual COR does not contain all 65 x 65 XYZ records.");
            // This hash is also returned, so the caller receives the identity of the exact bytes
            // it was given.
            string actualHash = Hash(correctionBytes);
            RequireSameHash(actualHash, expectedHash, "The visual COR bytes do not match the exporter manifest SHA-256.");
            // Each 12-byte record is read as little-endian x, y and z, in the manifest's node
            // order index = y * 65 + x.
            for (int offset = 0; offset < correctionBytes.Length; offset += 12)
            {
                int x = BinaryPrimitives.ReadInt32LittleEndian(correctionBytes.AsSpan(offset, 4));
                int y = BinaryPrimitives.ReadInt32LittleEndian(correctionBytes.AsSpan(offset + 4, 4));
                int z = BinaryPrimitives.ReadInt32LittleEndian(correctionBytes.AsSpan(offset + 8, 4));
                // Values are stored ×10, so the accepted range from -81920 to 81910 in steps of 10
                // corresponds to raw values from -8192 to 8191, which is the signed 14-bit range.
                // For example, 81920 (raw 8192) and 15 (not a multiple of 10) are both rejected.
                if (x is < -81920 or > 81910 || y is < -81920 || y > 81910 || x % 10 != 0 || y % 10 != 0)
                    throw new InvalidDataException("Visual COR XY must be canonical signed-14 offsets without clipping.");
                // A non-zero Z in any record rejects the whole grid, so this import never carries
                // focus data.
                if (z != 0) throw new InvalidDataException("A visual XY candidate must not replace the independent 3D focus channel.");
            }
            // The candidate keeps the COR bytes, the field, the manifest path, hashes of both the
            // manifest and the COR, and the manifest's "source" text.
            return new(correctionBytes, expectedFieldMm, fullManifest, Hash(manifestBytes), actualHash, root.Text("source"));
        }
        catch (JsonException exception) { throw new InvalidDataException("The visual grid manifest is not valid JSON.", exception); }
    }

    public static Mm3dVisualCorrectionCandidate Inspect(string reportPath, string baselineLensPath,
        string sourceScxPath, int expectedFieldMm) => Inspect(reportPath, baselineLensPath, sourceScxPath, (double)expectedFieldMm);

    /// <summary>
    /// Checks a fitted photo report against three user-selected files: the report, the baseline
    /// lens and the source SCX. Companion files are taken only from the report's folder:
    /// source_photo.jpg, baseline_original.lens and &lt;basename&gt;.scx. It returns the three
    /// fitted distortion values together with the hashes that tie them to those inputs.
    /// </summary>
    public static Mm3dVisualCorrectionCandidate Inspect(string reportPath, string baselineLensPath,
        string sourceScxPath, double expectedFieldMm)
    {
        // The ring-size check below is fixed to 300 mm, so every other field is refused before any
        // file is opened.
        if (expectedFieldMm != 300) throw new InvalidDataException("This visual result belongs only to the 300 mm MM3D lens.");
        string fullReport = RequiredFullPath(reportPath, nameof(reportPath));
        string fullLens = RequiredFullPath(baselineLensPath, nameof(baselineLensPath));
        string fullScx = RequiredFullPath(sourceScxPath, nameof(sourceScxPath));
        // Every bundled companion file is resolved relative to this folder, never relative to the
        // lens or SCX paths.
        string directory = Path.GetDirectoryName(fullReport)!;
        var reportBytes = ReadBounded(fullReport, MaximumReportBytes);
        try
        {
            using var document = JsonDocument.Parse(reportBytes, new() { MaxDepth = 16 });
            var root = document.RootElement;
            root.RequireText("schema", SupportedSchema);
            root.RequireText("classification", "SOLROVIA-only");
            var model = root.Required("mm3d_static_model");
            model.RequireText("dialog", "LensCor: Scale");
            model.RequireNumber("field_mm", expectedFieldMm);
            model.RequireNumber("ring_count_detected", 14d);
            // MM3D's checked static scale parser intentionally resets this low-order
            // model.
            model.RequireText("premark_correction_state", "low-order correction and correction-table pointers reset");
            ValidateRingSizes(model.Required("ring_side_lengths_mm"));
            var candidate = root.Required("candidate");
            // Both flags must be JSON false; true, a missing key or a string value fails.
            candidate.RequireFalse("hardware_tested");
            candidate.RequireFalse("absolute_scale_calibrated");
            // The basename is validated before it is joined with ".scx" so that the joined path
            // cannot leave the report folder.
            string basename = candidate.Text("basename"); ValidateBaseName(basename);
            string expectedPhoto = root.Required("source_photo").Text("sha256"); ValidateSha256(expectedPhoto);
            // The photo is hashed from a stream, which allows up to 128 MiB without loading the
            // whole file into memory.
            string actualPhoto = HashBounded(Path.Combine(directory, "source_photo.jpg"), MaximumPhotoBytes);
            RequireSameHash(actualPhoto, expectedPhoto, "The bundled source photo changed after visual analysis.");

            var linkedLensBytes = ReadBounded(fullLens, MaximumLensBytes);
            var sourceLensBytes = ReadBounded(Path.Combine(directory, "baseline_original.lens"), MaximumLensBytes);
            string actualLensHash = Hash(linkedLensBytes);
            // The lens the operator selected must be byte-identical to the baseline copy bundled
            // with the report.
            RequireSameHash(actualLensHash, Hash(sourceLensBytes),
                "The photo result was produced for a different original lens. Select its exact baseline lens.");
            // Reuse the strict lens selector: it requires the exact SCX source.
            var lens = Mm3dLensConfigParser.Load(fullLens);
            if (lens.CorrectionMethod != Mm3dLensCorrectionMethod.Scx)
                throw new InvalidDataException("This visual import requires the original SCX-source lens.");
            // This runs only after the method check, so grid selection is validated for an
            // SCX-based lens.
            lens.ValidateGridSelection(fullScx, expectedFieldMm);
            var originalScxBytes = ReadBounded(fullScx, 65 * 65 * 12);
            var generatedScxBytes = ReadBounded(Path.Combine(directory, basename + ".scx"), 65 * 65 * 12);
            // A short file can pass ReadBounded, because the cap only limits the maximum size, so
            // the exact length is checked here for both SCX files.
            if (originalScxBytes.Length != 65 * 65 * 12 ||
                generatedScxBytes.Length != 65 * 65 * 12)
                throw new InvalidDataException("Visual source SCX must contain the complete 65 x 65 XYZ grid.");
            string actualScxHash = Hash(originalScxBytes);
            RequireSameHash(actualScxHash, Hash(generatedScxBytes),
                "The photo result and the selected lens have different source SCX bytes.");

            var fit = root.Required("fit");
            int tracked = fit.PositiveInt("tracked_point_count");
            int accepted = fit.PositiveInt("accepted_point_count");
            // For example, 40 tracked and 38 accepted passes, while 38 tracked and 40 accepted
            // fails.
            if (accepted > tracked) throw new InvalidDataException("Visual accepted-point count exceeds the tracked-point count.");
            double rms = fit.NonnegativeNumber("rms_px");
            double p95 = fit.NonnegativeNumber("p95_abs_px");
            var fitted = fit.Required("fitted");
            double distortion = fitted.Number("DistortionX");
            double negativeDistortion = fitted.Number("DistortionXN");
            double trapezoid = fitted.Number("TrapezoidX");
            // Each rounded summary under "candidate" must agree with the corresponding value under
            // "fit.fitted" before that fitted value is returned.
            candidate.RequireRoundedSummary("DistortionX", distortion);
            candidate.RequireRoundedSummary("DistortionXN", negativeDistortion);
            candidate.RequireRoundedSummary("TrapezoidX", trapezoid);
            return new(distortion, negativeDistortion, trapezoid, fullReport, Hash(reportBytes),
                actualPhoto, actualLensHash, actualScxHash, accepted, rms, p95);
        }
        catch (JsonException exception) { throw new InvalidDataException("The MM3D visual correction report is not valid JSON.", exception); }
    }

    private static string RequiredFullPath(string path, string parameter)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A file path is required.", parameter);
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Opens the file with read sharing and rejects a length of zero or above the cap, then reads
    /// the whole file. A missing file throws from the FileStream constructor rather than as
    /// InvalidDataException.
    /// </summary>
    private static byte[] ReadBounded(string path, long maximumLength)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > maximumLength)
            throw new InvalidDataException($"Unexpected file size for '{Path.GetFileName(path)}'.");
        // The checked cast cannot overflow for the caps used in this class, since all of them are
        // far below int.MaxValue.
        var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes); return bytes;
    }

    private static string HashBounded(string path, long maximumLength)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > maximumLength)
            throw new InvalidDataException($"Unexpected file size for '{Path.GetFileName(path)}'.");
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Produces lowercase hex, which is the form every returned hash takes.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static void RequireSameHash(string actual, string expected, string error)
    {
        // Case is ignored because a manifest hash may be upper-case hex, which ValidateSha256
        // accepts.
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(error);
    }

    private static void ValidateSha256(string value)
    {
        if (value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The visual source-photo SHA-256 is missing or invalid.");
    }

    private static void ValidateBaseName(string name)
    {
        // Rejects empty names, separators, drive colons, "." and "..", trailing dots or spaces,
        // and any extension. For example, "lens_a" passes, while "lens_a.scx" and "../x" fail.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.IndexOfAny(['/', '\\', ':']) >= 0 ||
            name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ') || Path.HasExtension(name))
            throw new InvalidDataException("The visual candidate basename must identify a same-folder lens bundle.");
    }

    /// <summary>
    /// Counts every property with the name instead of taking the first match, because JsonDocument
    /// keeps duplicate keys; a repeated key therefore fails just like a missing one.
    /// </summary>
    private static JsonElement Required(this JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object) throw new InvalidDataException($"Visual report object for '{name}' is invalid.");
        JsonElement value = default; int count = 0;
        foreach (var property in parent.EnumerateObject())
            if (property.NameEquals(name)) { count++; value = property.Value; }
        if (count != 1) throw new InvalidDataException($"Visual report must contain '{name}' exactly once.");
        return value;
    }

    private static string Text(this JsonElement parent, string name)
    {
        var element = parent.Required(name);
        if (element.ValueKind != JsonValueKind.String) throw new InvalidDataException($"Visual report '{name}' must be text.");
        // GetString cannot return null here, because the value kind has already been checked as
        // String.
        return element.GetString()!;
    }

    private static void RequireText(this JsonElement parent, string name, string expected)
    {
        if (!string.Equals(parent.Text(name), expected, StringComparison.Ordinal))
            throw new InvalidDataException($"Unsupported visual report '{name}'; expected '{expected}'.");
    }

    private static double Number(this JsonElement parent, string name)
    {
        var element = parent.Required(name);
        // Rejects strings such as "1" as well as numbers that cannot be read as a finite double.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out double value) || !double.IsFinite(value))
            throw new InvalidDataException($"Visual report '{name}' must be a finite number.");
        return value;
    }

    private static double NonnegativeNumber(this JsonElement parent, string name)
    {
        double value = parent.Number(name); if (value < 0) throw new InvalidDataException($"Visual report '{name}' cannot be negative.");
        return value;
    }

    private static int PositiveInt(this JsonElement parent, string name)
    {
        double value = parent.Number(name);
        // Accepts whole values such as 12 or 12.0, and rejects 0, 12.5 and anything above
        // int.MaxValue before the cast.
        if (value <= 0 || value > int.MaxValue || value != Math.Truncate(value)) throw new InvalidDataException($"Visual report '{name}' must be a positive integer.");
        return (int)value;
    }

    private static void RequireNumber(this JsonElement parent, string name, double expected)
    {
        // Allows an absolute difference of up to Epsilon (1e-9), so values that went through
        // decimal text still match.
        if (Math.Abs(parent.Number(name) - expected) > Epsilon) throw new InvalidDataException($"Visual report '{name}' does not match the selected lens/study.");
    }

    private static void RequireFalse(this JsonElement parent, string name)
    {
        if (parent.Required(name).ValueKind != JsonValueKind.False)
            throw new InvalidDataException($"This adapter only accepts unverified visual candidates ('{name}' must be false).");
    }

    private static void RequireRoundedSummary(this JsonElement parent, string name, double fitted)
    {
        // The tolerance is half of 1e-6 plus a little slack, which is the largest error that
        // rounding to six decimal places can introduce; for example, a summary of 0.001235 matches
        // a fitted value of 0.0012347.
        if (Math.Abs(parent.Number(name) - fitted) > 5.00001e-7)
            throw new InvalidDataException($"Visual candidate summary '{name}' disagrees with the fitted value.");
    }

    private static void ValidateRingSizes(JsonElement sizes)
    {
        // The array must have exactly 14 entries, matching "ring_count_detected".
        if (sizes.ValueKind != JsonValueKind.Array || sizes.GetArrayLength() != 14)
            throw new InvalidDataException("The visual result must contain the 14-ring MM3D pattern.");
        int index = 0;
        foreach (var value in sizes.EnumerateArray())
        {
            index++;
            // Ring i (counting from 1) must measure 300 * i / 14 mm within Epsilon; for example,
            // ring 7 must be 150 mm and ring 14 must be 300 mm.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double mm) ||
                !double.IsFinite(mm) || Math.Abs(mm - 300d * index / 14d) > Epsilon)
                throw new InvalidDataException("The visual ring dimensions do not belong to the 300 mm study.");
        }
    }
}

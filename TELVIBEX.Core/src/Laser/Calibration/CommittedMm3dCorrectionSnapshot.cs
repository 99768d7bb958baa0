/*
 * Parses an INI-style lens file into an Mm3dLensConfig and derives lens geometry from it. Load
 * decodes the raw bytes, collects each non-empty key line as metadata, and keeps only a fixed set
 * of keys in a lookup table keyed by section and key. It then checks how those keys fit together:
 * coordinate span, schema, scope, planar-focus evidence and fixed focus. Mm3dLensGeometry.FromLens
 * works from the metadata lines that Load saved, not from the file, so it also sees [config] keys
 * that Load ignores. Errors in file content raise InvalidDataException, while Validate raises
 * ArgumentOutOfRangeException for geometry that is out of range.
 */
namespace TELVIBEX.Core.Laser.Calibration;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>Reads and validates MM3D lens files.</summary>
public static class Mm3dLensConfigParser
{
    /// <summary>
    /// Section names are compared case-insensitively everywhere, so a header such as [CONFIG] also
    /// matches.
    /// </summary>
    private const string ConfigSection = "config";
    private const string SettingSection = "Setting";

    /// <summary>
    /// Reads the whole file, parses it line by line, then validates the keys it read in a fixed
    /// order, so the first rule broken decides which exception is thrown.
    /// </summary>
    public static Mm3dLensConfig Load(string path)
    {
        // Accepts exactly 64 hex digits in either case. Length 63, or any non-hex character,
        // fails.
        static bool IsSha256Hex(string hash) => hash.Length == 64 && hash.All(Uri.IsHexDigit);

        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("An MM3D lens path is required.", nameof(path));
        // These same raw bytes are hashed below, so the hash covers the file exactly as stored,
        // including any BOM.
        var bytes = File.ReadAllBytes(path);
        var text = Decode(bytes);
        // Holds only the keys that IsConsumed accepts, keyed through Composite. The comparer makes
        // both section and key case-insensitive.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Receives every kept key line in file order, whether or not it is consumed, formatted as
        // "[section] key=value" for later parsing by FromLens.
        var metadata = new List<string>();
        // A repeated [config] K does not fail here. It fails only if the derived-span branch below
        // actually needs K.
        var repeatedK = false;
        var section = string.Empty;

        // Returns an empty string when the key is absent. Empty values are dropped while reading,
        // so empty means the key was not given, except for remark keys.
        string GetSetting(string key) =>
            values.TryGetValue(Composite(SettingSection, key), out var raw) ? raw : string.Empty;

        // An absent flag reads as false. A present flag must parse as a boolean, which
        // bool.TryParse accepts in any letter case.
        bool GetSettingFlag(string key)
        {
            var raw = GetSetting(key);
            if (raw.Length == 0) return false;
            if (!bool.TryParse(raw, out var flag))
                throw new InvalidDataException(key + " must be true or false.");
            return flag;
        }

        using (var reader = new StringReader(text))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The line is trimmed first, so an indented ";" or "#" line is still treated as a
                // comment.
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                // A header applies to every line until the next header. Lines before any header
                // have an empty section and are never consumed.
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var separator = line.IndexOf('=');
                // Skips lines that have no '=' or that begin with '='. The value keeps any later
                // '=' characters.
                if (separator <= 0) continue;
                var key = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();
                // Empty values are discarded before metadata is recorded, but remark keys keep
                // them so an explicitly empty remark still counts as present.
                if (value.Length == 0 && !IsRemarksKey(section, key)) continue;
                metadata.Add($"[{section}] {key}={value}");
                if (!IsConsumed(section, key)) continue;
                var composite = Composite(section, key);
                // For remark keys the last occurrence overwrites earlier ones. Any other consumed
                // key must be unique.
                if (IsRemarksKey(section, key))
                {
                    values[composite] = value;
                }
                else if (!values.TryAdd(composite, value))
                {
                    // On a repeated K the first value stays in the table and only the flag is set.
                    if (string.Equals(section, ConfigSection, StringComparison.OrdinalIgnoreCase) &&
                        key.Equals("K", StringComparison.OrdinalIgnoreCase))
                        repeatedK = true;
                    else
                        throw new InvalidDataException($"MM3D lens [{section}] repeats key '{key}'.");
                }
            }
        }

        // Both values must be positive, finite, invariant-culture numbers. A missing key also
        // fails, through Require.
        var field = ParsePositiveFinite(values, ConfigSection, "Field");
        var trueField = ParsePositiveFinite(values, ConfigSection, "TrueField");
        // Only the literal text "0" or "1" passes, so "true" or "01" is rejected.
        var threeD = Require(values, ConfigSection, "3D");
        if (threeD is not ("0" or "1"))
            throw new InvalidDataException("MM3D lens 3D must be 0 or 1.");
        var useCor = Require(values, ConfigSection, "UseCor");
        if (useCor is not ("0" or "1"))
            throw new InvalidDataException("MM3D lens UseCor must be 0 or 1.");

        // CorName must be a bare file name. For example, "..\x" fails because Path.GetFileName
        // gives "x", "grid.cor" fails on its extension, and "grid." fails on the trailing dot.
        var correctionBaseName = Require(values, ConfigSection, "CorName");
        if (string.IsNullOrWhiteSpace(correctionBaseName) ||
            !string.Equals(Path.GetFileName(correctionBaseName), correctionBaseName, StringComparison.Ordinal) ||
            correctionBaseName is "." or ".." ||
            correctionBaseName.EndsWith('.') ||
            correctionBaseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            new[] { ".lens", ".scx", ".cor", ".gdx", ".stf", ".cfg" }
                .Any(extension => correctionBaseName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("MM3D lens CorName must be a valid same-folder basename, without a calibration-file extension.");

        var methodText = Require(values, SettingSection, "LensCorMethod");
        // Matches case-insensitively, so "scx" resolves to Scx.
        var method = methodText.ToUpperInvariant() switch
        {
            "SCX" => Mm3dLensCorrectionMethod.Scx,
            "COR" => Mm3dLensCorrectionMethod.Cor,
            "GDX" => Mm3dLensCorrectionMethod.Gdx,
            _ => throw new InvalidDataException("Unsupported MM3D LensCorMethod '" + methodText + "'; expected SCX, GDX or COR.")
        };

        // Lowercase hex SHA-256 of the raw file bytes.
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var syntheticTestData = GetSettingFlag("SOLROVIASyntheticTestData");
        var stepTesting = GetSettingFlag("SOLROVIAStepTesting");
        var usage = GetSetting("SOLROVIACalibrationUsage");
        var schema = GetSetting("SOLROVIACalibrationSchema");
        // Schema names are compared case-sensitively, so "full/1" is rejected.
        if (schema.Length != 0 && schema != "Full/1" && schema != "Blank/1")
            throw new InvalidDataException("Unknown SOLROVIA full-calibration schema.");

        var parentBasisFile = GetSetting("SOLROVIAParentBasisFile");
        var parentBasisSha = GetSetting("SOLROVIAParentBasisSha256");
        var hasParentBasis = parentBasisFile.Length != 0 || parentBasisSha.Length != 0;
        // Either both parent-basis keys are absent, or the file name is exactly the fixed JSON
        // name and the hash is 64 hex digits. Setting only one of them fails.
        if (hasParentBasis && (parentBasisFile != "solrovia-parent-basis.json" || !IsSha256Hex(parentBasisSha)))
            throw new InvalidDataException("Invalid native parent source reference.");

        var hasExplicitSpan = values.ContainsKey(Composite(SettingSection, "SOLROVIACoordinateSpanMm"));
        // Span is Field unless an explicit span is given. It is derived from K only for an SCX or
        // GDX lens with no schema and UseCor=1, whose own file name without extension equals
        // CorName exactly.
        var span = field;
        if (hasExplicitSpan)
        {
            span = ParsePositiveFinite(values, SettingSection, "SOLROVIACoordinateSpanMm");
        }
        else if (schema.Length == 0 && useCor == "1" &&
                 method is Mm3dLensCorrectionMethod.Scx or Mm3dLensCorrectionMethod.Gdx &&
                 string.Equals(Path.GetFileNameWithoutExtension(path), correctionBaseName, StringComparison.Ordinal))
        {
            // The repeated K is rejected only here, because this is the one place K is used.
            if (repeatedK)
                throw new InvalidDataException("MM3D lens [config] repeats key 'K'.");
            // An absent K counts as 1.
            var k = values.ContainsKey(Composite(ConfigSection, "K"))
                ? ParsePositiveFinite(values, ConfigSection, "K")
                : 1;
            // Example: Field=100, TrueField=110, K=0.8 gives 110/0.8 = 137.5. K=2 is capped at 1,
            // giving 110. A very small K can overflow to infinity, which the next check rejects.
            span = Math.Max(field, trueField) / Math.Min(k, 1);
        }
        // A derived span can never be below Field, so this mainly rejects an explicit span that is
        // smaller than Field.
        if (!double.IsFinite(span) || span < field)
            throw new InvalidDataException("The finite DAC coordinate span must cover the physical field.");

        // With a parent basis, TrueField may exceed Field but may fall short by at most 0.001.
        // Without one, the two must agree within 0.001. In both cases 3D must be 1.
        if (schema == "Full/1" &&
            ((hasParentBasis ? trueField + 0.001 < field : Math.Abs(field - trueField) > 0.001) || threeD != "1"))
            throw new InvalidDataException("SOLROVIA Full/1 requires matching Field/TrueField and 3D=1.");

        var scope = GetSetting("SOLROVIACalibrationScope");
        // Scope is optional. Otherwise it must be exactly "XYOnly" or "StoredPlane", compared
        // case-sensitively.
        if (scope.Length != 0 && scope != "XYOnly" && scope != "StoredPlane")
            throw new InvalidDataException("Unknown SOLROVIA calibration scope.");

        var planarVerifiedText = GetSetting("SOLROVIAPlanarFocusVerified");
        var planarVerified = false;
        // An absent value leaves planarVerified false. A present value must parse as a boolean.
        if (planarVerifiedText.Length != 0 && !bool.TryParse(planarVerifiedText, out planarVerified))
            throw new InvalidDataException("SOLROVIAPlanarFocusVerified must be true or false.");
        var evidenceFile = GetSetting("SOLROVIAPlanarFocusEvidenceFile");
        var evidenceSha = GetSetting("SOLROVIAPlanarFocusEvidenceSha256");
        var corSha = GetSetting("SOLROVIAPlanarFocusCorSha256");
        // Any one of the four planar keys counts as a claim, even "false" with no other evidence
        // keys.
        var anyPlanarClaim = planarVerified || evidenceFile.Length != 0 || evidenceSha.Length != 0 || corSha.Length != 0;
        // A full COR needs three things: schema Full/1, method COR and an explicitly stated span.
        // A derived span does not qualify.
        var isFullCor = schema == "Full/1" && method == Mm3dLensCorrectionMethod.Cor && hasExplicitSpan;

        // Both scopes need a full COR and forbid any planar claim. The two checks differ only in
        // their messages.
        if (scope == "XYOnly" && (!isFullCor || anyPlanarClaim))
            throw new InvalidDataException("XYOnly requires a Full/1 final COR manifest with an explicit coordinate span and no planar-focus verification claim.");
        if (scope == "StoredPlane" && (!isFullCor || anyPlanarClaim))
            throw new InvalidDataException("StoredPlane requires an explicit Full/1 COR domain and cannot claim measured zero-plane verification.");
        // A claim must be complete: verified=true, a full COR, an evidence file given as a bare
        // name, and both hashes as 64 hex digits.
        if (anyPlanarClaim &&
            (!planarVerified || !isFullCor || evidenceFile.Length == 0 ||
             evidenceFile is "." or ".." ||
             Path.GetFileName(evidenceFile) != evidenceFile ||
             evidenceFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
             !IsSha256Hex(evidenceSha) || !IsSha256Hex(corSha)))
            throw new InvalidDataException("Verified planar focus requires a Full/1 COR manifest, explicit coordinate span and complete same-folder evidence hashes.");

        // Fixed focus is parsed as a signed 16-bit integer in invariant culture, so 40000 fails,
        // while -32768 and surrounding whitespace are accepted.
        short? fixedFocus = null;
        var fixedFocusText = GetSetting("SOLROVIAFixedFocusS");
        // Blank/1 requires a fixed focus, 3D=0, method COR, no scope, no verified planar focus,
        // and Field, TrueField and span all within 0.001 of each other.
        if (schema == "Blank/1")
        {
            if (threeD != "0" || method != Mm3dLensCorrectionMethod.Cor || scope.Length != 0 || planarVerified ||
                Math.Abs(field - trueField) > 0.001 || Math.Abs(span - field) > 0.001 ||
                !short.TryParse(fixedFocusText, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var blankFocus))
                throw new InvalidDataException("An empty lens requires matching field/span, 3D=0, a final COR and an explicit signed-16 fixed focus S.");
            // Outside Blank/1, fixed focus is optional, but when present it is allowed only with
            // the XYOnly scope.
            fixedFocus = blankFocus;
        }
        else if (fixedFocusText.Length != 0)
        {
            if (scope != "XYOnly" ||
                !short.TryParse(fixedFocusText, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var xyFocus))
                throw new InvalidDataException("Fixed focus S requires an empty or XY-only lens and a signed-16 reference; full XYZ bundles keep their original focus mapping.");
            fixedFocus = xyFocus;
        }

        // Metadata is handed over as a read-only wrapper. 3D and UseCor become booleans by
        // comparing with "1", and remarks are resolved by ReadRemarks.
        return new Mm3dLensConfig(field, trueField, correctionBaseName, method, sha256, metadata.AsReadOnly(),
            span, schema, planarVerified, evidenceFile, evidenceSha, corSha, scope, threeD == "1", fixedFocus,
            syntheticTestData, stepTesting, usage, useCor == "1", hasParentBasis, ReadRemarks(values));
    }

    /// <summary>
    /// Only the extension is swapped. For example, "dir/grid.scx" gives "dir/grid.lens", and a path
    /// with no extension just has ".lens" appended.
    /// </summary>
    public static string GetSiblingLensPath(string gridPath)
    {
        if (string.IsNullOrWhiteSpace(gridPath))
            throw new ArgumentException("An MM3D SCX/COR path is required.", nameof(gridPath));
        return Path.ChangeExtension(gridPath, ".lens");
    }

    /// <summary>
    /// Decides which keys reach the lookup table. Other keys still reach metadata but cannot
    /// trigger the duplicate-key error in Load.
    /// </summary>
    private static bool IsConsumed(string section, string key)
    {
        if (IsRemarksKey(section, key)) return true;
        if (string.Equals(section, ConfigSection, StringComparison.OrdinalIgnoreCase) &&
            (key.Equals("Field", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("TrueField", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("K", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("3D", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("UseCor", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("CorName", StringComparison.OrdinalIgnoreCase)))
            return true;
        return string.Equals(section, SettingSection, StringComparison.OrdinalIgnoreCase) &&
            (key.Equals("LensCorMethod", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIACoordinateSpanMm", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIACalibrationSchema", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAFixedFocusS", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIACalibrationScope", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIASyntheticTestData", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAStepTesting", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIACalibrationUsage", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAParentBasisFile", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAParentBasisSha256", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAPlanarFocusVerified", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAPlanarFocusEvidenceFile", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAPlanarFocusEvidenceSha256", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("SOLROVIAPlanarFocusCorSha256", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Remark keys are SOLROVIARemarksBase64 in [Setting], or Remarks or Remark in either [Setting]
    /// or [config].
    /// </summary>
    private static bool IsRemarksKey(string section, string key) =>
        (string.Equals(section, SettingSection, StringComparison.OrdinalIgnoreCase) &&
         key.Equals("SOLROVIARemarksBase64", StringComparison.OrdinalIgnoreCase)) ||
        ((string.Equals(section, SettingSection, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(section, ConfigSection, StringComparison.OrdinalIgnoreCase)) &&
         (key.Equals("Remarks", StringComparison.OrdinalIgnoreCase) ||
          key.Equals("Remark", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The Base64 key wins whenever it is present. After that, lookup runs in order: [Setting]
    /// Remarks, [Setting] Remark, [config] Remarks, [config] Remark. If none is present the result
    /// is empty.
    /// </summary>
    private static string ReadRemarks(IReadOnlyDictionary<string, string> values)
    {
        if (values.TryGetValue(Composite(SettingSection, "SOLROVIARemarksBase64"), out var encoded))
        {
            try
            {
                // The decoder throws on invalid UTF-8 instead of substituting characters, so bad
                // bytes fall into the catch below.
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded));
            }
            catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
            {
                // Text that is not valid Base64, or that does not decode to valid UTF-8, is
                // returned unchanged rather than failing the load.
                return encoded;
            }
        }
        foreach (var section in new[] { SettingSection, ConfigSection })
        foreach (var key in new[] { "Remarks", "Remark" })
        {
            if (values.TryGetValue(Composite(section, key), out var remarks))
                return remarks;
        }
        return string.Empty;
    }

    /// <summary>
    /// Joins section and key with a NUL character. Section "ab" with key "c" and section "a" with
    /// key "bc" therefore give different keys.
    /// </summary>
    private static string Composite(string section, string key) => section + "\0" + key;

    /// <summary>
    /// Fails when the key is absent. Because empty values are skipped while reading, a non-remark
    /// key found here is never empty.
    /// </summary>
    private static string Require(IReadOnlyDictionary<string, string> values, string section, string key)
    {
        if (!values.TryGetValue(Composite(section, key), out var raw))
            throw new InvalidDataException($"MM3D lens is missing [{section}] {key}.");
        return raw;
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
    /// separators. Zero, negatives, and "NaN" or "Infinity" text are all rejected.
    /// </summary>
    private static double ParsePositiveFinite(IReadOnlyDictionary<string, string> values, string section, string key)
    {
        if (!double.TryParse(Require(values, section, key), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value) || value <= 0)
            throw new InvalidDataException($"MM3D lens [{section}] {key} must be a positive finite number.");
        return value;
    }

    /// <summary>
    /// A UTF-16LE or UTF-8 BOM selects a strict decoder that throws on invalid sequences, and the
    /// BOM bytes are skipped. Any other file must be plain ASCII.
    /// </summary>
    private static string Decode(byte[] source)
    {
        if (source.Length >= 2 && source[0] == 0xFF && source[1] == 0xFE)
            return new UnicodeEncoding(false, true, true).GetString(source, 2, source.Length - 2);
        if (source.Length >= 3 && source[0] == 0xEF && source[1] == 0xBB && source[2] == 0xBF)
            return new UTF8Encoding(false, true).GetString(source, 3, source.Length - 3);
        // Every byte must be tab, LF, CR or in 0x20–0x7E. For example, a 0xE9 byte at offset 5
        // fails with that offset in the message.
        for (var offset = 0; offset < source.Length; offset++)
        {
            var value = source[offset];
            var allowed = value is 9 or 10 or 13 || (value >= 32 && value <= 126);
            if (!allowed)
                throw new InvalidDataException("MM3D lens must be UTF-16LE BOM, UTF-8 BOM, or printable ASCII; " +
                    $"byte offset {offset} contains 0x{value:X2}.");
        }
        // An empty file decodes to an empty string, and Load then fails on the missing Field.
        return Encoding.ASCII.GetString(source);
    }
}

/// <summary>Lens geometry values read from the [config] section of an MM3D lens.</summary>
public sealed class Mm3dLensGeometry
{
    public double FieldMm { get; set; }
    public double DistortionX { get; set; }
    public double DistortionY { get; set; }
    public double DistortionXN { get; set; }
    public double DistortionYN { get; set; }
    public bool UseDistortionAdvance { get; set; }
    public double TrapezoidX { get; set; }
    public double TrapezoidY { get; set; }
    public double OrthoX { get; set; }
    public double OrthoY { get; set; }
    /// <summary>
    /// Scales default to 1, as FromLens does when a scale key is absent.
    /// </summary>
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double RotateAngle { get; set; }
    public double RotateCenterX { get; set; }
    public double RotateCenterY { get; set; }

    /// <summary>
    /// Every property is a value type, so the memberwise copy is fully independent of the original.
    /// </summary>
    public Mm3dLensGeometry Clone() => (Mm3dLensGeometry)MemberwiseClone();
    /// <summary>
    /// Rebuilds geometry from the "[section] key=value" metadata lines, using only [config] keys.
    /// FieldMm comes from the parsed lens. The result is not validated here.
    /// </summary>
    public static Mm3dLensGeometry FromLens(Mm3dLensConfig lens)
    {
        ArgumentNullException.ThrowIfNull(lens);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lens.MetadataLines)
        {
            // Splits at the first '='. The left part holds the section prefix and the key.
            var separator = raw.IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0) continue;
            var section = raw[..separator].Trim();
            var sectionEnd = section.IndexOf(']', StringComparison.Ordinal);
            // When a bracket prefix exists it must be exactly "[config]", in any letter case. A
            // left part with no ']' is used whole as the key.
            if (sectionEnd >= 0)
            {
                if (!section[..(sectionEnd + 1)].Equals("[config]", StringComparison.OrdinalIgnoreCase))
                    continue;
                section = section[(sectionEnd + 1)..].Trim();
            }
            if (!IsGeometryKey(section)) continue;
            // Load does not consume geometry keys, so a repeated geometry key passes Load and is
            // first rejected here.
            if (!values.TryAdd(section, raw[(separator + 1)..].Trim()))
                throw new InvalidDataException($"MM3D lens repeats geometry key '{section}'.");
        }
        // Read as a number, so "1.0" is accepted as 1, but 0.5 is rejected.
        var useAdvance = ReadDouble("UseDistortionAdvance", 0, values);
        if (useAdvance != 0 && useAdvance != 1)
            throw new InvalidDataException("MM3D UseDistortionAdvance must be 0 or 1.");
        var geometry = new Mm3dLensGeometry
        {
            FieldMm = lens.FieldMm,
            DistortionX = ReadDouble("DistortionX", 0, values),
            DistortionY = ReadDouble("DistortionY", 0, values),
            DistortionXN = ReadDouble("DistortionXN", ReadDouble("DistortionX", 0, values), values),
            DistortionYN = ReadDouble("DistortionYN", ReadDouble("DistortionY", 0, values), values),
            UseDistortionAdvance = useAdvance == 1,
            TrapezoidX = ReadDouble("TrapezoidX", 0, values),
            TrapezoidY = ReadDouble("TrapezoidY", 0, values),
            OrthoX = ReadDouble("OrthoX", 0, values),
            OrthoY = ReadDouble("OrthoY", 0, values),
            ScaleX = ReadDouble("ScaleX", 1, values),
            ScaleY = ReadDouble("ScaleY", 1, values),
            OffsetX = ReadDouble("OffsetX", 0, values),
            OffsetY = ReadDouble("OffsetY", 0, values),
            RotateAngle = ReadDouble("RotateAngle", 0, values),
            RotateCenterX = ReadDouble("Rotate CenterX", 0, values),
            RotateCenterY = ReadDouble("Rotate CenterY", 0, values)
        };
        return geometry;
    }
    /// <summary>
    /// Checks the current property values, which may have been changed after FromLens.
    /// </summary>
    public void Validate()
    {
        foreach (var (name, value) in new[] {
            (nameof(FieldMm), FieldMm), (nameof(DistortionX), DistortionX),
            (nameof(DistortionY), DistortionY), (nameof(DistortionXN), DistortionXN),
            (nameof(DistortionYN), DistortionYN), (nameof(TrapezoidX), TrapezoidX),
            (nameof(TrapezoidY), TrapezoidY), (nameof(OrthoX), OrthoX),
            (nameof(OrthoY), OrthoY), (nameof(ScaleX), ScaleX), (nameof(ScaleY), ScaleY),
            (nameof(OffsetX), OffsetX), (nameof(OffsetY), OffsetY),
            (nameof(RotateAngle), RotateAngle), (nameof(RotateCenterX), RotateCenterX),
            (nameof(RotateCenterY), RotateCenterY)
        }) if (!double.IsFinite(value))
                throw new ArgumentOutOfRangeException(name, "MM3D geometry values must be finite.");
        // The field must also pass Mm3dFieldSize.IsValid.
        if (!Mm3dFieldSize.IsValid(FieldMm))
            throw new ArgumentOutOfRangeException(nameof(FieldMm), "The physical field must be finite and positive.");
        // Exactly ±90 is rejected along with anything beyond it.
        if (Math.Abs(OrthoX) >= 90 || Math.Abs(OrthoY) >= 90)
            throw new ArgumentOutOfRangeException(nameof(OrthoX), "Orthogonality angles must be strictly between -90 and 90 degrees.");
        // Only zero is rejected, so negative scales pass.
        if (ScaleX == 0 || ScaleY == 0)
            throw new ArgumentOutOfRangeException(nameof(ScaleX), "Lens scales must not collapse an axis to zero.");
    }
    /// <summary>
    /// Names are matched case-insensitively. The dictionary in FromLens also ignores case, so a key
    /// repeated in a different case counts as a duplicate.
    /// </summary>
    private static bool IsGeometryKey(string key) =>
        key.Equals("DistortionX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DistortionY", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DistortionXN", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DistortionYN", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("UseDistortionAdvance", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("TrapezoidX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("TrapezoidY", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("OrthoX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("OrthoY", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ScaleX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ScaleY", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("OffsetX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("OffsetY", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("RotateAngle", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Rotate CenterX", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Rotate CenterY", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An absent key returns the fallback. A present key must be a finite invariant-culture number,
    /// and zero or negative values are allowed.
    /// </summary>
    private static double ReadDouble(
        string key,
        double fallback,
        Dictionary<string, string> values)
    {
        if (!values.TryGetValue(key, out var raw)) return fallback;
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
            throw new InvalidDataException($"MM3D lens geometry '{key}' must be a finite number.");
        return value;
    }
}

/// <summary>
/// Positional record holding an index and X and Y values, compared by value.
/// </summary>
public sealed record Mm3dManualTarget(int Index, double Xmm, double Ymm);

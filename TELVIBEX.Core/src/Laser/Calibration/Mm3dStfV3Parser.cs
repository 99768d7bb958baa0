/*
 * Parses an STF V3 text file into rows of eight numbers and attaches a SHA-256 of the raw bytes.
 * Parse rejects any non-printable-ASCII byte and requires the exact header line. It then splits
 * each non-blank line on spaces or tabs into eight finite invariant-culture numbers, rejects a
 * repeated Z and requires at least two rows. Load reads the file for Parse, and TryLoad turns the
 * listed exception types into false plus the message.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TELVIBEX.Core.Laser.Calibration;

public readonly record struct Mm3dStfV3Row(double FocusS, double Z, double ScaleXPositive,
    double ScaleYPositive, double ScaleXNegative, double ScaleYNegative, double OffsetX, double OffsetY);

public sealed class Mm3dStfV3Table {
    /// <summary>
    /// Array.AsReadOnly wraps the given array without copying, so Parse hands over a fresh array.
    /// </summary>
    internal Mm3dStfV3Table(Mm3dStfV3Row[] rows, string sourceSha256) { Rows = Array.AsReadOnly(rows); SourceSha256 = sourceSha256; }
    public IReadOnlyList<Mm3dStfV3Row> Rows { get; }
    public string SourceSha256 { get; }
}

/// <summary>MM3D STF file V3.0; parse-only, no hardware or authorization state.</summary>
public static class Mm3dStfV3Parser {
    public const string FileHeader = "EasternLogic STF FileFormat V3.0";
    public static Mm3dStfV3Table Load(string path) {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An MM3D STF V3 file path is required.", nameof(path));
        return Parse(File.ReadAllBytes(path));
    }
    public static bool TryLoad(string path, out Mm3dStfV3Table table) => TryLoad(path, out table, out _);
    public static bool TryLoad(string path, out Mm3dStfV3Table table, out string error) {
        // Exceptions outside this filter still propagate; on failure table is null.
        try { table = Load(path); error = string.Empty; return true; }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException) { table = null!; error = ex.Message; return false; }
    }
    public static Mm3dStfV3Table Parse(byte[] source) {
        ArgumentNullException.ThrowIfNull(source);
        ValidateAscii(source);
        string text = Encoding.ASCII.GetString(source);
        var rows = new List<Mm3dStfV3Row>(); var zeroIndices = new HashSet<double>();
        using var reader = new StringReader(text);
        // ReadLine drops the line ending, so CRLF and LF files both match. An empty file reads
        // null and fails.
        if (!string.Equals(reader.ReadLine(), FileHeader, StringComparison.Ordinal))
            throw new InvalidDataException("MM3D STF V3 header must be exactly 'EasternLogic STF FileFormat V3.0'.");
        int lineNumber = 1;
        // The buffer is reused for each line; the column-count check ensures all eight slots are
        // overwritten before use.
        Span<double> value = stackalloc double[8];
        for (string? line; (line = reader.ReadLine()) != null;) {
            ++lineNumber;
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length != 8) throw new InvalidDataException($"MM3D STF V3 line {lineNumber} must contain exactly 8 columns; got {fields.Length}.");
            for (int i = 0; i < fields.Length; i++) {
                // Spellings of NaN or infinity are rejected by the IsFinite test even when they
                // parse.
                if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value[i]) || !double.IsFinite(value[i]))
                    throw new InvalidDataException($"MM3D STF V3 line {lineNumber}, column {i + 1} must be a finite invariant-culture number.");
            }
            // Z values are compared as doubles, so 1 and 1.0 count as the same Z.
            double zeroIndex = value[1]; if (!zeroIndices.Add(zeroIndex)) throw new InvalidDataException($"MM3D STF V3 line {lineNumber} repeats Z={zeroIndex.ToString("R", CultureInfo.InvariantCulture)}.");
            rows.Add(new(value[0], zeroIndex, value[2], value[3], value[4], value[5], value[6], value[7]));
        }
        if (rows.Count < 2) throw new InvalidDataException($"MM3D STF V3 requires at least 2 data rows; got {rows.Count}.");
        // The hash covers the exact input bytes, so a whitespace or formatting change alters it
        // even when the values do not.
        var sha = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        return new Mm3dStfV3Table(rows.ToArray(), sha);
    }
    private static void ValidateAscii(byte[] source) {
        for (int i = 0; i < source.Length; i++) {
            // Allows tab, LF, CR and 0x20 to 0x7E.
            byte b = source[i]; bool printable = b is 9 or 10 or 13 || b is >= 32 and <= 126;
            if (!printable) throw new InvalidDataException($"MM3D STF V3 must be printable ASCII; byte offset {i} contains 0x{b:X2}.");
        }
    }
}

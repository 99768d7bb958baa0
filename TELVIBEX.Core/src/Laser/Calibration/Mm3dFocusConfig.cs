/*
 * Reads the [FOCUS SHIFTER] section of a printable-ASCII CFG image into an immutable
 * Mm3dFocusConfig and can check STF table rows against its Z range. Parsing validates the bytes,
 * walks the lines while tracking the current section, and keeps only known keys, rejecting
 * duplicates. It then parses numbers in invariant culture and records a SHA-256 of the raw bytes.
 * Mm3dFocusConfigValues holds the values to be written back. Mm3dFocusConfigWriter validates them,
 * converts jump speed and delay back to CFG units, and copies the original lines, replacing values
 * in the section, appending missing keys and normalising line endings to CRLF.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>MM3D memorized values from the machine's existing [FOCUS SHIFTER] section.</summary>
public sealed class Mm3dFocusConfig
{
    /// <summary>
    /// Performs no checks itself; Parse validates every value before calling it.
    /// </summary>
    internal Mm3dFocusConfig(
        int sMin, int sMax, double zMin, double zMax, double xzFactor, double yzFactor,
        int naturePosition, double workingDistance,
        double? focusJumpSpeedDacPerSecond, double? focusJumpDelayMilliseconds, string sourceSha256)
    {
        SMin = sMin;
        SMax = sMax;
        ZMin = zMin;
        ZMax = zMax;
        XZFactor = xzFactor;
        YZFactor = yzFactor;
        NaturePosition = naturePosition;
        WorkingDistance = workingDistance;
        FocusJumpSpeedDacPerSecond = focusJumpSpeedDacPerSecond;
        FocusJumpDelayMilliseconds = focusJumpDelayMilliseconds;
        SourceSha256 = sourceSha256;
    }

    public int SMin { get; }
    public int SMax { get; }
    public double ZMin { get; }
    public double ZMax { get; }
    public double XZFactor { get; }
    public double YZFactor { get; }
    public int NaturePosition { get; }
    public double WorkingDistance { get; }
    /// <summary>
    /// Parse stores NaN when the CFG has no WorkingDistance, so this is false in that case.
    /// </summary>
    public bool HasWorkingDistance => double.IsFinite(WorkingDistance) && WorkingDistance > 0;

    public double? FocusJumpSpeedDacPerSecond { get; }

    /// <summary>
    /// Scales Focus S units per second by mm per S unit. With Z −5..5 and S −1000..1000, the factor
    /// is 10/2000 = 0.005, so 2000/s becomes 10 mm/s. Parse rejects SMin == SMax, so the divisor is
    /// never zero.
    /// </summary>
    public double? FocusJumpSpeedMmPerSecond =>
        FocusJumpSpeedDacPerSecond is { } dac ? dac * Math.Abs(ZMax - ZMin) / Math.Abs(SMax - SMin) : null;

    /// <summary>Milliseconds; MM3D stores the settling delay in microseconds.</summary>
    public double? FocusJumpDelayMilliseconds { get; }

    /// <summary>
    /// Lower-case hex SHA-256 of the exact source bytes.
    /// </summary>
    public string SourceSha256 { get; }

    public void ValidateStfTable(Mm3dStfV3Table table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The CFG may list Z in either order, since Parse only rejects equal bounds, so both
        // limits are sorted first. Both bounds are inclusive.
        double minZ = Math.Min(ZMin, ZMax), maxZ = Math.Max(ZMin, ZMax);
        for (int i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            if (row.Z < minZ || row.Z > maxZ)
                throw new InvalidDataException(
                    $"MM3D STF row {i + 1} Z={row.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"is outside CFG Z range {minZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}..{maxZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}.");
            // Stops at the first bad row and reports it with a 1-based row number.
            if (!double.IsFinite(row.FocusS))
                throw new InvalidDataException($"MM3D STF row {i + 1} contains a non-finite Focus S.");
        }
    }
}

/// <summary>Read-only ASCII CFG importer.</summary>
public static class Mm3dFocusConfigParser
{
    private const string FocusSection = "FOCUS SHIFTER";

    public static Mm3dFocusConfig Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An MM3D focus CFG path is required.", nameof(path));
        // The whole file is read into memory. File I/O exceptions propagate to the caller, and
        // TryLoad turns them into an error string.
        return Parse(File.ReadAllBytes(path));
    }

    public static Mm3dFocusConfig Parse(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Checking bytes before decoding means the ASCII decoder never has to substitute
        // characters.
        ValidateAscii(source);
        string text = Encoding.ASCII.GetString(source);
        // Keys are matched case-insensitively, so "smin" and "Smin" count as the same key.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string section = string.Empty;
        int lineNumber = 0;
        using (var reader = new StringReader(text))
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                lineNumber++;
                line = line.Trim();
                // Comment lines starting with ';' or '#' are skipped in every section.
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                // A bracketed line switches the current section. Lines in any other section are
                // ignored, even malformed ones.
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                if (!string.Equals(section, FocusSection, StringComparison.OrdinalIgnoreCase)) continue;

                int separator = line.IndexOf('=');
                // Inside the section every non-comment line must have a key before '=' and text
                // after it, checked on the trimmed line. This runs before the key filter, so
                // unknown keys must also be well formed.
                if (separator <= 0 || separator == line.Length - 1)
                    throw new InvalidDataException($"MM3D CFG line {lineNumber} must be a non-empty key=value entry.");
                string key = line[..separator].Trim();
                if (!IsConsumedKey(key)) continue;
                string value = line[(separator + 1)..].Trim();
                // Repeats are rejected even when they differ only in letter case.
                if (!values.TryAdd(key, value))
                    throw new InvalidDataException($"MM3D CFG [{FocusSection}] repeats key '{key}'.");
            }

        // Required keys: Require throws if any of these is absent.
        int sMin = ParseSigned16(values, "Smin"), sMax = ParseSigned16(values, "Smax");
        double zMin = ParseFinite(values, "Zmin"), zMax = ParseFinite(values, "Zmax");
        double xz = ParseFinite(values, "XZFactor"), yz = ParseFinite(values, "YZFactor");
        int naturePosition = ParseSigned16(values, "NaturePos");
        // Optional keys: a missing WorkingDistance becomes NaN, and missing jump settings become
        // null.
        double workingDistance = values.ContainsKey("WorkingDistance") ? ParseFinite(values, "WorkingDistance") : double.NaN;
        double? jumpSpeed = values.ContainsKey("JumpSpeed") ? ParseFinite(values, "JumpSpeed") : null;
        // The CFG stores the delay in microseconds, so 500 becomes 0.5 ms.
        double? jumpDelay = values.ContainsKey("JumpDelay") ? ParseFinite(values, "JumpDelay") / 1000.0 : null;

        // Only equal bounds are rejected here. Unlike Mm3dFocusConfigValues.Validate, ZMin may be
        // greater than ZMax.
        if (sMin == sMax) throw new InvalidDataException("MM3D CFG Smin and Smax must describe a non-zero focus range.");
        if (zMin == zMax) throw new InvalidDataException("MM3D CFG Zmin and Zmax must describe a non-zero height range.");
        if (values.ContainsKey("WorkingDistance") && workingDistance <= 0)
            throw new InvalidDataException("MM3D CFG WorkingDistance must be greater than zero.");

        string hash = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        return new Mm3dFocusConfig(sMin, sMax, zMin, zMax, xz, yz, naturePosition, workingDistance,
                                   jumpSpeed, jumpDelay, hash);
    }

    public static bool TryLoad(string path, out Mm3dFocusConfig config)
        => TryLoad(path, out config, out _);

    /// <summary>
    /// Catches only the listed exception types; anything else still propagates. On failure config
    /// is set to null despite its non-nullable type.
    /// </summary>
    public static bool TryLoad(string path, out Mm3dFocusConfig config, out string error)
    {
        try
        {
            config = Load(path);
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            config = null!;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only these ten keys are stored. Other keys in the section are checked for key=value shape
    /// and then dropped.
    /// </summary>
    private static bool IsConsumedKey(string key)
        => key.Equals("Smin", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("Smax", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("Zmin", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("Zmax", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("XZFactor", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("YZFactor", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("NaturePos", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("JumpSpeed", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("JumpDelay", StringComparison.OrdinalIgnoreCase) ||
           key.Equals("WorkingDistance", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, but no decimal point.
    /// The accepted range is −32768..32767.
    /// </summary>
    private static int ParseSigned16(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!int.TryParse(Require(values, key), System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out int value) ||
            value < short.MinValue || value > short.MaxValue)
            throw new InvalidDataException($"MM3D CFG [FOCUS SHIFTER] {key} must be a signed 16-bit integer.");
        return value;
    }

    /// <summary>
    /// NumberStyles.Float allows a decimal point and an exponent but no thousands separators.
    /// Infinity and NaN text may parse, so IsFinite rejects them afterwards.
    /// </summary>
    private static double ParseFinite(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!double.TryParse(Require(values, key), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            throw new InvalidDataException($"MM3D CFG [FOCUS SHIFTER] {key} must be a finite invariant-culture number.");
        return value;
    }

    private static string Require(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out string? value)
            ? value : throw new InvalidDataException($"MM3D CFG is missing [FOCUS SHIFTER] {key}.");

    /// <summary>
    /// Allowed bytes are tab, LF, CR and 32–126. The first other byte is reported by its offset.
    /// </summary>
    private static void ValidateAscii(byte[] source)
    {
        for (int i = 0; i < source.Length; i++)
        {
            byte value = source[i];
            bool printable = value is >= 32 and <= 126 or 9 or 10 or 13;
            if (!printable)
                throw new InvalidDataException($"MM3D CFG must be printable ASCII; byte offset {i} contains 0x{value:X2}.");
        }
    }
}

/// <summary>The complete verified value set that may be written into the machine's memorized CFG.</summary>
public sealed record Mm3dFocusConfigValues(
    int SMin, int SMax, double ZMin, double ZMax, double XZFactor, double YZFactor,
    int NaturePosition, double WorkingDistance)
{
    /// <summary>
    /// Omitted from JSON output when null, as is the delay below.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? FocusJumpSpeedMmPerSecond { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? FocusJumpDelayMilliseconds { get; init; }

    /// <summary>
    /// Stricter than the parser: it requires ZMin &lt; ZMax and a positive, finite WorkingDistance,
    /// which the parser treats as optional. Each S value and NaturePosition must fit in 16 bits.
    /// </summary>
    public void Validate()
    {
        if (SMin < short.MinValue || SMin > short.MaxValue || SMax < short.MinValue || SMax > short.MaxValue ||
            NaturePosition < short.MinValue || NaturePosition > short.MaxValue || SMin == SMax ||
            !double.IsFinite(ZMin) || !double.IsFinite(ZMax) || ZMin >= ZMax ||
            !double.IsFinite(XZFactor) || !double.IsFinite(YZFactor) ||
            !double.IsFinite(WorkingDistance) || WorkingDistance <= 0)
            throw new InvalidDataException("Invalid measured focus configuration envelope, factors or working distance.");
        if ((FocusJumpSpeedMmPerSecond is double speed && !double.IsFinite(speed)) ||
            (FocusJumpDelayMilliseconds is double delay && !double.IsFinite(delay)))
            throw new InvalidDataException("Optical focus jump settings must be finite.");
    }
}

/// <summary>
/// Rewrites the [FOCUS SHIFTER] values of an ASCII CFG image, appending missing keys and the section
/// itself when they are not present.
/// </summary>
public static class Mm3dFocusConfigWriter
{
    public static byte[] Build(byte[] originalCfg, Mm3dFocusConfigValues values)
    {
        ArgumentNullException.ThrowIfNull(originalCfg);
        ArgumentNullException.ThrowIfNull(values);
        values.Validate();
        // Uses the same allowed byte set as the parser's ASCII check.
        if (originalCfg.Any(value => value is not (>= 32 and <= 126 or 9 or 10 or 13)))
            throw new InvalidDataException("MM3D focus CFG must be printable ASCII.");
        // These keys are written every time. Jump keys are added below only when a value is
        // present, so otherwise existing JumpSpeed and JumpDelay lines are copied unchanged.
        var replacement = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Smin"] = Invariant(values.SMin), ["Smax"] = Invariant(values.SMax),
            ["Zmin"] = Invariant(values.ZMin), ["Zmax"] = Invariant(values.ZMax),
            ["XZFactor"] = Invariant(values.XZFactor), ["YZFactor"] = Invariant(values.YZFactor),
            ["NaturePos"] = Invariant(values.NaturePosition), ["WorkingDistance"] = Invariant(values.WorkingDistance),
        };
        if (values.FocusJumpSpeedMmPerSecond is double speed)
        {
            // Inverse of Mm3dFocusConfig.FocusJumpSpeedMmPerSecond. For example, 10 mm/s with an S
            // span of 2000 and a Z span of 10 gives 2000 S units per second. The product can
            // overflow to infinity, hence the check that follows.
            double focusPerSecond = speed * Math.Abs(values.SMax - values.SMin) / Math.Abs(values.ZMax - values.ZMin);
            if (!double.IsFinite(focusPerSecond))
                throw new InvalidDataException("Optical focus JumpSpeed cannot be represented in Focus S/second.");
            replacement["JumpSpeed"] = Invariant(focusPerSecond);
        }
        if (values.FocusJumpDelayMilliseconds is double delay)
        {
            // Back to the CFG's microseconds, so 0.5 ms becomes 500.
            double microseconds = delay * 1000.0;
            if (!double.IsFinite(microseconds))
                throw new InvalidDataException("Optical focus JumpDelay cannot be represented in microseconds.");
            replacement["JumpDelay"] = Invariant(microseconds);
        }

        var output = new List<string>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool inFocusSection = false;
        bool sawFocusSection = false;
        // Adds each replacement key not yet written at the current end of the output. Because
        // `found` records them, a second call adds nothing.
        void AppendMissing()
        {
            foreach (KeyValuePair<string, string> item in replacement)
                if (found.Add(item.Key)) output.Add(item.Key + "=" + item.Value);
        }
        using var reader = new StringReader(Encoding.ASCII.GetString(originalCfg));
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            string trimmed = line.Trim();
            // The header line itself still falls through to the copy step below and is written out
            // unchanged.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                // Writing missing keys before the next header keeps them inside the [FOCUS
                // SHIFTER] section.
                if (inFocusSection) AppendMissing();
                inFocusSection = trimmed[1..^1].Trim().Equals("FOCUS SHIFTER", StringComparison.OrdinalIgnoreCase);
                if (inFocusSection && sawFocusSection) throw new InvalidDataException("Repeated [FOCUS SHIFTER] section.");
                sawFocusSection |= inFocusSection;
            }
            // The split is done on the untrimmed line, so the original text up to and including
            // '=' is kept. For example, "  Smin = 10" becomes "  Smin =" followed by the new
            // value. Comment lines and unknown keys are copied as they are.
            int separator = line.IndexOf('=');
            string key = separator > 0 ? line[..separator].Trim() : string.Empty;
            if (inFocusSection && replacement.TryGetValue(key, out string? value))
            {
                // A key repeated inside the section, in any letter case, is rejected rather than
                // written twice.
                if (!found.Add(key)) throw new InvalidDataException("Repeated focus CFG key: " + key);
                output.Add(line[..(separator + 1)] + value);
            }
            else output.Add(line);
        }
        // With no section in the input, a header is appended at the end and the following call
        // writes every key under it. If the file ended inside the section, that call completes it.
        if (!sawFocusSection) output.Add("[FOCUS SHIFTER]");
        AppendMissing();
        // ReadLine splits on CR, LF or CRLF, so all line endings come out as CRLF, with one added
        // after the last line.
        return Encoding.ASCII.GetBytes(string.Join("\r\n", output) + "\r\n");
    }

    /// <summary>
    /// "R" with invariant culture round-trips doubles. The int values also pass through this
    /// overload, and whole numbers print without a decimal point.
    /// </summary>
    private static string Invariant(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}

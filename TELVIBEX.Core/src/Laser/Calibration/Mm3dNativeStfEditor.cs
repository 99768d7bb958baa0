/*
 * Reads and rewrites two kinds of ASCII calibration text. One is INI-style option text, where
 * [Correction] and [FOCUS SHIFTER] keys are read or edited in place and line ends become CRLF. The
 * other is a V3 table whose rows pair a focus S value with a Z height, four scale factors and two
 * offsets. ReconcileReferences, ApplyFocusMillimetres and ApplyScale build new tables from a
 * validated config or an interpolated row. Every freshly built table goes through Encode, which
 * sorts rows by Z, formats them and hands the bytes to the table parser before returning them.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TELVIBEX.Core.Laser.Calibration;
public static class Mm3dNativeStfEditor
{
    public static (int StartPosType, bool AutoMoveZAxis) ReadWizardOptions(byte[] source)
    {
        // These defaults are returned when the section or either key is missing or unparsable.
        int start = 0;
        bool automatic = false;
        bool inCorrection = false;
        using var reader = new StringReader(Encoding.ASCII.GetString(source ?? []));
        for (string? raw; (raw = reader.ReadLine()) is not null;)
        {
            string line = raw.Trim();
            // A header line decides whether the following lines belong to [Correction]. The name
            // is compared case-insensitively, so "[correction]" also counts.
            if (line.StartsWith('[') && line.EndsWith(']'))
                inCorrection = line[1..^1].Equals("Correction", StringComparison.OrdinalIgnoreCase);
            else if (inCorrection)
            {
                int equals = line.IndexOf('=');
                // A line needs at least one character before '=' and an invariant-culture integer
                // after it; otherwise it is skipped.
                if (equals >= 1 && int.TryParse(line[(equals + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    string key = line[..equals].Trim();
                    // Out-of-range values such as 7 are ignored and the earlier value is kept,
                    // while a later valid line overrides an earlier one.
                    if (key.Equals("StartPosType", StringComparison.OrdinalIgnoreCase) && value is >= 0 and <= 3) start = value;
                    // Only exactly 1 means true; 2 or -1 read as false.
                    if (key.Equals("AutoMoveZAxis", StringComparison.OrdinalIgnoreCase)) automatic = value == 1;
                }
            }
        }
        return (start, automatic);
    }

    public static byte[] ReconcileReferences(byte[]? current, Mm3dFocusConfig? previous, Mm3dFocusConfigValues next)
    {
        next.Validate();
        // The existing table is kept only when both inputs exist and the Z range is unchanged.
        if (current is not null && previous is not null && previous.ZMin == next.ZMin && previous.ZMax == next.ZMax)
        {
            // The result is not used; the call runs the parser over the kept bytes before they are
            // returned.
            Mm3dStfV3Parser.Parse(current); // Retained rows are **not** rescaled or offset.
            return (byte[])current.Clone();
        }

        // Otherwise a fresh three-row table is built from SMin/ZMin, a zero row and SMax/ZMax,
        // with ones and zeros in the remaining fields.
        return Encode([
            new(next.SMin, next.ZMin, 1, 1, 1, 1, 0, 0),
            new(0, 0, 1, 1, 1, 1, 0, 0),
            new(next.SMax, next.ZMax, 1, 1, 1, 1, 0, 0),
        ]);
    }

    public static byte[] SetWizardOptions(byte[] original, int? nature = null, int? start = null,
        bool? automaticZ = null, double? workingDistance = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Any byte outside printable ASCII is rejected, except tab, LF and CR. Nature must fit a
        // short, start must be 0..3 and the working distance must be finite and above zero.
        if (original.Any(static b => b is (< 32 and not (9 or 10 or 13)) or > 126)
            || nature is < short.MinValue or > short.MaxValue || start is < 0 or > 3
            || workingDistance is { } d && (!double.IsFinite(d) || d <= 0))
            throw new InvalidDataException("Invalid native wizard configuration option.");
        string text = Encoding.ASCII.GetString(original);
        // Put rewrites the shared text one key at a time, so each later call sees the edits of
        // earlier calls.
        void Put(string section, string key, string value)
        {
            var lines = new List<string>(); bool inSection = false, wrote = false, sectionSeen = false;
            using var reader = new StringReader(text);
            for (string? raw; (raw = reader.ReadLine()) is not null;)
            {
                var t = raw.Trim();
                if (t.StartsWith('[') && t.EndsWith(']'))
                {
                    // When a header closes the target section before the key was found, the key is
                    // inserted just before that header so it stays inside the section.
                    if (inSection && !wrote) { lines.Add(key + "=" + value); wrote = true; }
                    inSection = t[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase);
                    sectionSeen |= inSection;
                }

                var e = raw.IndexOf('=');
                // A match keeps the original key spelling and everything up to '=', replacing only
                // the value.
                if (inSection && e > 0 && raw[..e].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // A second occurrence within the section throws rather than leaving two
                    // differing values.
                    if (wrote) throw new InvalidDataException("Repeated native wizard option: " + key);
                    lines.Add(raw[..(e + 1)] + value); wrote = true;
                }
                else lines.Add(raw);
            }
            // If the key was never written and the section was seen, it was the last section and
            // the append lands inside it. Otherwise the header is added first.
            if (!wrote)
            {
                if (!sectionSeen) lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            text = string.Join("\r\n", lines) + "\r\n";
        }

        if (nature is { } n) Put("FOCUS SHIFTER", "NaturePos", n.ToString(CultureInfo.InvariantCulture));
        // F3 rounds to three decimals, so 12.3456 is written as "12.346".
        if (workingDistance is { } distance) Put("FOCUS SHIFTER", "WorkingDistance", distance.ToString("F3", CultureInfo.InvariantCulture));
        if (start is { } selected) Put("Correction", "StartPosType", selected.ToString(CultureInfo.InvariantCulture));
        if (automaticZ is { } automatic) Put("Correction", "AutoMoveZAxis", automatic ? "1" : "0");
        return Encoding.ASCII.GetBytes(text);
    }

    public static byte[] ApplyFocusMillimetres(Mm3dStfV3Table current, Mm3dFocusConfigValues config, double z, double deltaMm)
    {
        config.Validate();
        if (!double.IsFinite(deltaMm))
            throw new InvalidDataException("Enter a finite focus compensation in millimetres.");
        var selected = Mm3dHeightCalibrationSession.InterpolateOriginal(current, z);
        // Gives controller units per millimetre. For example, SMin 1000, SMax -1000, ZMin -10 and
        // ZMax 10 give 2000/20 = 100, so deltaMm 0.25 becomes 25.
        double controllerPerMm = (config.SMin - (double)config.SMax) / (config.ZMax - config.ZMin);
        double delta = deltaMm * controllerPerMm;
        if (!double.IsFinite(delta))
            delta = deltaMm * (config.SMin - (double)config.SMax) / (config.ZMax - config.ZMin);
        // Both parts are truncated toward zero, so a FocusS of 12.9 with a delta of -3.7 gives 12
        // + (-3) = 9.
        double next = Math.Truncate(selected.FocusS) + Math.Truncate(delta);
        if (!double.IsFinite(next))
            throw new InvalidDataException("The Z compensation cannot be represented in the calibration table.");
        return [.. Replace(current, selected with { FocusS = next })];
    }

    public static byte[] ApplyScale(Mm3dStfV3Table current, double z,
        double plusX, double plusY, double minusX, double minusY,
        double offsetX, double offsetY)
    {
        // Scale multipliers must be finite and above zero, and offsets must be finite.
        if (new[] { plusX, plusY, minusX, minusY }.Any(static v => !double.IsFinite(v) || v <= 0)
            || !double.IsFinite(offsetX) || !double.IsFinite(offsetY))
            throw new InvalidDataException("Enter positive scale multipliers and finite offsets.");
        var selected = Mm3dHeightCalibrationSession.InterpolateOriginal(current, z);
        // Scales are multiplied and offsets are added. For example, ScaleXPositive 1.02 with plusX
        // 0.99 becomes 1.0098.
        byte[] result = Replace(current, selected with
        {
            ScaleXPositive = selected.ScaleXPositive * plusX,
            ScaleYPositive = selected.ScaleYPositive * plusY,
            ScaleXNegative = selected.ScaleXNegative * minusX,
            ScaleYNegative = selected.ScaleYNegative * minusY,
            OffsetX = selected.OffsetX + offsetX,
            OffsetY = selected.OffsetY + offsetY,
        });
        return [.. result];
    }

    /// <summary>
    /// Drops any row whose Z equals the new row's Z exactly, then appends it. An interpolated Z
    /// between rows therefore adds a row rather than replacing one.
    /// </summary>
    private static byte[] Replace(Mm3dStfV3Table table, Mm3dStfV3Row row)
        => Encode(table.Rows.Where(r => r.Z != row.Z).Append(row));
    public static byte[] Encode(IEnumerable<Mm3dStfV3Row> source)
    {
        var sb = new StringBuilder("EasternLogic STF FileFormat V3.0").Append("\r\n");
        // Rows are written in ascending Z whatever order the input has.
        foreach (var row in source.OrderBy(r => r.Z))
        {
            double[] values = [row.Z, row.ScaleXPositive, row.ScaleYPositive, row.ScaleXNegative, row.ScaleYNegative, row.OffsetX, row.OffsetY];
            // values[1..5] covers the four scale entries, which must all be above zero. Z and the
            // offsets only need to be finite.
            if (!double.IsFinite(row.FocusS) || values.Any(v => !double.IsFinite(v)) || values[1..5].Any(v => v <= 0))
                throw new InvalidDataException("Invalid working STF row.");
            // FocusS is truncated and written without decimals, and the other seven values use six
            // decimals. For example, FocusS -12.9 becomes "-12" and Z 2.5 becomes "2.500000".
            sb.Append(Math.Truncate(row.FocusS).ToString("F0", CultureInfo.InvariantCulture)).Append(' ')
                .Append(string.Join(" ", values.Select(v =>
                    v.ToString("F6", CultureInfo.InvariantCulture)))).Append("\r\n");
        }
        byte[] result = Encoding.ASCII.GetBytes(sb.ToString());
        // The encoded bytes are passed to the parser before being returned.
        Mm3dStfV3Parser.Parse(result); return result;
    }
}

/*
 * Checks measured focus rows against the configured Z range and against each other, then writes
 * them as ASCII text: a fixed header line, then one tab-separated line per row in ascending Z,
 * each ending in CRLF. Any failed check throws before output is built.
 */
using System.Globalization;
using System.Text;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>Validates measured 3D focus rows and serializes them as an EZCAD STF V3 table.</summary>
public static class Mm3dManualFocusTable
{
    /// <summary>
    /// Neighbouring heights must differ by strictly more than this after sorting, so rows exactly
    /// 0.001 mm apart are rejected.
    /// </summary>
    private const double MinimumHeightSeparationMm = 0.001;

    /// <summary>Creates one complete STF V3 body; callers register the bytes with the laser API.</summary>
    public static byte[] Build(IReadOnlyList<Mm3dStfV3Row> rows, Mm3dFocusConfig config)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(config);
        if (rows.Count < 3) { throw new InvalidDataException("Enter at least three measured focus rows, including Z = 0."); }

        var sorted = rows.ToArray();
        var heights = new HashSet<double>();
        // The bounds are normalised, so ZMin 5 with ZMax -5 still accepts any Z from -5 to 5.
        var zMin = Math.Min(config.ZMin, config.ZMax);
        var zMax = Math.Max(config.ZMin, config.ZMax);
        for (var index = 0; index < sorted.Length; index++)
        {
            var row = sorted[index];
            // Row numbers in these messages are 1-based positions in the caller's order, not the
            // sorted order.
            foreach (var value in Values(row)) { if (!double.IsFinite(value)) { throw new InvalidDataException($"Focus row {index + 1} contains a non-finite value."); } }
            if (!heights.Add(row.Z)) { throw new InvalidDataException($"Focus row {index + 1} repeats a Z height. Use one measurement per height."); }
            if (row.Z < zMin || row.Z > zMax) { throw new InvalidDataException($"Focus row {index + 1} is outside the original CFG Z range."); }
            if (row.ScaleXPositive <= 0 || row.ScaleYPositive <= 0 || row.ScaleXNegative <= 0 || row.ScaleYNegative <= 0)
            {
                throw new InvalidDataException($"Focus row {index + 1} must have positive X+/Y+/X-/Y- scale values.");
            }
        }

        if (!heights.Contains(0)) { throw new InvalidDataException("A measured Z = 0 reference row is required."); }
        // Ascending order sets the output line order and lets the gap check compare neighbours
        // only. For example, Z = -1, 0, 0.0005 fails at the last pair.
        var ordered = sorted.OrderBy(row => row.Z).ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            if (ordered[index].Z - ordered[index - 1].Z <= MinimumHeightSeparationMm)
            {
                throw new InvalidDataException("Measured Z heights must be more than 0.001 mm (1 micrometre) apart; closer rows are merged by the runtime focus mapper.");
            }
        }

        var text = new StringBuilder("EasternLogic STF FileFormat V3.0").Append("\r\n");
        foreach (var row in ordered)
        {
            // The round-trip format with invariant culture keeps full double precision and a '.'
            // separator under any locale.
            text.Append(string.Join("\t", Values(row).Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
            text.Append("\r\n");
        }

        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>
    /// This order is also the column order of every output line.
    /// </summary>
    private static double[] Values(Mm3dStfV3Row row) => [row.FocusS, row.Z, row.ScaleXPositive, row.ScaleYPositive, row.ScaleXNegative, row.ScaleYNegative, row.OffsetX, row.OffsetY];
}

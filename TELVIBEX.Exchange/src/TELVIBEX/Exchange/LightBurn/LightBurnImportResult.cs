/*
 * Collects what the LightBurn and Ruida readers produce: bodies, pen settings keyed by index, and
 * warning texts. Pens are created on first request under an index clamped to 0–255, and warnings
 * keep their first-seen order with duplicates dropped.
 */
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Exchange.LightBurn;

internal sealed class LightBurnImportResult
{
    /// <summary>
    /// Ordinal set backing Warnings, so each distinct text is listed once.
    /// </summary>
    private readonly HashSet<string> _WarningSet = new(StringComparer.Ordinal);

    public List<Body> Bodies { get; } = [];
    public Dictionary<int, LightBurnPenSettings> Pens { get; } = [];
    public List<string> Warnings { get; } = [];

    public LightBurnPenSettings GetOrCreatePen(int index)
    {
        // Out-of-range indices share the edge pens, e.g. -3 maps to 0 and 300 to 255.
        index = Math.Clamp(index, 0, 255);
        if (!Pens.TryGetValue(index, out var pen))
        {
            pen = new LightBurnPenSettings(index);
            Pens.Add(index, pen);
        }
        return pen;
    }

    public void AddWarning(string warning)
    {
        // Blank or whitespace-only warnings are dropped.
        if (!string.IsNullOrWhiteSpace(warning) && _WarningSet.Add(warning))
            Warnings.Add(warning);
    }
}

/// <summary>
/// A null property means the file gave no value; the exchanger applies only properties that are
/// set.
/// </summary>
internal sealed class LightBurnPenSettings(int index)
{
    public int Index { get; } = index;
    public string? Name { get; set; }
    public bool? Enabled { get; set; }
    public int? Passes { get; set; }
    public double? SpeedMmPerSecond { get; set; }
    public double? MinPowerPercent { get; set; }
    public double? MaxPowerPercent { get; set; }
    public double? FrequencyKhz { get; set; }
    public uint? ColorArgb { get; set; }
    public bool? FillEnabled { get; set; }
    public bool? OutlineEnabled { get; set; }
    public double? HatchSpacingMm { get; set; }
    public double? HatchAngleDegrees { get; set; }
    public bool? CrossHatch { get; set; }
}

/*
 * Derives a default overlap margin from a lens field size. It then applies square tiles of that
 * size with that margin on both axes, clearing ManualMargin.
 */
namespace TELVIBEX.Core.Tiling;

public static class TiledSplitPolicy
{
    public const double MinimumMarginMm = 0.5;
    public const double DefaultMarginFraction = 0.04;

    public static double MarginMm(double fieldMm)
    {
        if (!double.IsFinite(fieldMm) || fieldMm <= 0) throw new ArgumentOutOfRangeException(nameof(fieldMm), "镜头幅面必须大于 0。");
        // 4% rounded to 0.1 mm, at least 0.5 mm, at most a quarter field: 100 mm gives 4, 10 gives
        // 0.5, 1 gives 0.25.
        return Math.Min(Math.Max(MinimumMarginMm, Math.Round(fieldMm * DefaultMarginFraction, 1)), fieldMm / 4.0);
    }

    public static void Apply(TiledMarkingConfig config, double fieldMm)
    {
        ArgumentNullException.ThrowIfNull(config);
        double margin = MarginMm(fieldMm);
        config.TileWidthMm = fieldMm;
        config.TileHeightMm = fieldMm;
        config.OverlapX = margin;
        config.OverlapY = margin;
        config.ManualMargin = false;
    }
}

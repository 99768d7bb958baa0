/*
 * Holds the process settings picked for one Z layer and turns them into slice options on top of a
 * baseline.
 */
namespace TELVIBEX.Core.Relief;

/// <summary>
/// Per-Z-layer process decision.
/// </summary>
public readonly record struct ReliefLayerDecision(
    int ProcessSlot,
    bool FillEnabled,
    bool ContourEnabled,
    bool FillFirst,
    ReliefFillPattern FillPattern,
    double HatchMm,
    double AngleDeg,
    double AutoConnectMm,
    double MarkSpeed)
{
    internal ReliefSliceOptions Options(ReliefSliceOptions baseline)
    {
        // Slot 0 returns the baseline instance itself; other slots copy it first, so the overrides
        // below never change the baseline.
        if (ProcessSlot == 0) return baseline;
        var layer = baseline.Copy();
        layer.FillPattern = FillPattern;
        layer.HatchMm = HatchMm;
        layer.ContourEnabled = ContourEnabled;
        layer.AutoConnectMm = AutoConnectMm;
        layer.MarkSpeed = MarkSpeed;
        return layer;
    }
}

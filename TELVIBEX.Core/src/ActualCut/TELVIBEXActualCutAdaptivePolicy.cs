namespace TELVIBEX.Core.ActualCut;

/// <summary>
/// Bounds of the adaptive dense-vector sampling: a marked step may span at most this many
/// hardware frame floors, and no adaptive step may exceed the given length.
/// </summary>
public static class TELVIBEXActualCutAdaptivePolicy
{
    public const int MaximumFrameSpanHardLimit = 4;
    public const double MaximumAdaptiveStepMm = 0.105;
}

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The frozen XY stage target of one tile, in device coordinates, with the checks that must still
/// hold before the tile runs: the axes stand exactly at the target, optionally the drives confirm
/// in-position, and optionally the encoders agree within their tolerances.
/// </summary>
internal sealed class CC3DTiledMotionGuard
{
    internal CC3DTiledMotionGuard(
        CC3DXYPosition target,
        bool requireExternalInPosition,
        bool requireEncoderFeedback,
        int xEncoderToleranceCounts,
        int yEncoderToleranceCounts)
    {
        Target = target;
        RequireExternalInPosition = requireExternalInPosition;
        RequireEncoderFeedback = requireEncoderFeedback;
        XEncoderToleranceCounts = xEncoderToleranceCounts;
        YEncoderToleranceCounts = yEncoderToleranceCounts;
    }

    internal CC3DXYPosition Target { get; }
    /// <summary>Guards this one native axis instead of X and Y; its pulses are Target.XPulses.</summary>
    internal int? AxisIndex { get; init; }
    internal bool RequireExternalInPosition { get; }
    internal bool RequireEncoderFeedback { get; }
    internal int XEncoderToleranceCounts { get; }
    internal int YEncoderToleranceCounts { get; }
}

using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Adapts the selected platform's calibrated reference to workpiece-surface Z.
/// </summary>
public static class WorkpieceHeightHost
{
    /// <summary>
    /// Fired when the selected platform's saved reference changes.
    /// Raised through <see cref="NotifyReferenceChanged"/>.
    /// </summary>
    public static event Action? ReferenceChanged;

    /// <summary>
    /// Nothing raises this automatically, so whoever saves a new reference must call it.
    /// </summary>
    public static void NotifyReferenceChanged() => ReferenceChanged?.Invoke();

    /// <summary>
    /// The provider may be unset or return null, and ResolveReference receives null in that case.
    /// </summary>
    public static Func<double?>? ReferenceDistanceProvider { get; set; }

    public static double ReferenceDistanceMm => Mm3dWorkpieceHeight.ResolveReference(ReferenceDistanceProvider?.Invoke());

    /// <summary>
    /// Both conversions read the reference again on each call, so they always agree with each
    /// other.
    /// </summary>
    public static double DisplayDistance(double relativeZMm) =>
        Mm3dWorkpieceHeight.ToWorkDistance(ReferenceDistanceMm, relativeZMm);

    public static double RelativeZ(double workDistanceMm) =>
        Mm3dWorkpieceHeight.ToRelativeZ(ReferenceDistanceMm, workDistanceMm);
}

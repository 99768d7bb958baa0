using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// What one normal-3D output is compiled with, captured once from the lens, the correction grid
/// and the laser settings: the processing and calibration fields, focus readiness and the
/// correction data. Set once through its initializer and read by the compile and run steps.
/// </summary>
internal sealed class NormalThreeDCompilationContext
{
    public double FirstPulseSuppressionUs { get; init; }
    public bool FiberPrrContinuous { get; init; }
    public double? FiberPrrPulseWidthUs { get; init; }
    public CC3DFiberSignalSettings? FiberSignal { get; init; }

    /// <summary>
    /// The processing field; CalibrationFieldSizeMm is the field the calibration was made for.
    /// </summary>
    public double FieldSizeMm { get; init; }
    public double CalibrationFieldSizeMm { get; init; }
    public double CoordinateSpanMm { get; init; }
    public CalibrationProfile? Profile { get; init; }
    public bool CalibrationReady { get; init; }
    public bool HeightFocusReady { get; init; }
    public bool PlaneFocusReady { get; init; }
    public bool IsXyOnly { get; init; }
    public short? FixedFocusS { get; init; }
    public string? ProfileHash { get; init; }
    public Mm3dCorGrid? CorGrid { get; init; }
    public Mm3dLensAffineTransform? LensAffine { get; init; }
    public Cc3dAreaCorrection? AreaCorrection { get; init; }
    public string? CorSelectionWarning { get; init; }
}

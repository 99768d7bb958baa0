using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Complete closed-loop evidence needed before native bytes may use calibrated coordinates.</summary>
/// <param name="FieldSizeMm">1–1000 mm square visible field.</param>
/// <param name="MaxListRecordsPerSegment">Per START/END list limit (10,000).</param>
/// <param name="MaxTotalListRecords">All START/END lists (500,000).</param>
/// <param name="StartListNumber">High-cloud standard list is 60; PEN physically supports 0..65,535.</param>
public sealed class CC3DCompilationOptions
{
    public double FieldSizeMm { get; init; } = 300d;
    public int MaxListRecordsPerSegment { get; init; } = 10000;
    public int MaxTotalListRecords { get; init; } = 500000;
    /// <summary>
    /// These provenance strings default to empty and are not validated in this class.
    /// </summary>
    public string CalibrationProfileId { get; init; } = string.Empty;
    public string HostCalibrationHash { get; init; } = string.Empty;
    public string HostCorrectionProfileHash { get; init; } = string.Empty;
    public string DeviceCorrectionProfileHash { get; init; } = string.Empty;
    public string CorrectionOwner { get; init; } = "UNSPECIFIED";
    public string EncodingProfile { get; init; } = "REVIEW_ONLY";
    /// <summary>
    /// Same default text as the trace document's ReplayZPolicy.
    /// </summary>
    public string ReplayZPolicy { get; init; } =
        "SOURCE_Z_MM_BOUND_TO_TRACE_CONTENT_HASH__Z_DAC_IS_PROTOCOL_TRUTH";
    public IReadOnlyList<string> InitialWarnings { get; init; } = Array.Empty<string>();
    public Mm3dCorGrid DeviceCorrectionGrid { get; init; } = Mm3dCorGrid.Identity;
    /// <summary>
    /// Defaults to list 0, not the 60 named in the class summary.
    /// </summary>
    public ushort StartListNumber { get; init; }
    public bool CalibrationReady { get; init; }
    /// <summary>
    /// Readiness flags all default to false; a caller must set each one explicitly.
    /// </summary>
    public bool WireExecutable { get; init; }
    public bool HardwareCompatibilityVerified { get; init; }
    public bool ReachableEnvelopeVerified { get; init; }
    public LaserPhysicalType? LaserType { get; init; }
    public bool FiberPrrContinuous { get; init; }
    public double? FiberPrrPulseWidthUs { get; init; }
    public CC3DFiberSignalSettings FiberSignal { get; init; }
    /// <summary>
    /// A private backing field, rather than an auto-property, lets WithInitialPosition replace this
    /// init-only value on a copy.
    /// </summary>
    private Pnt _initialSourcePositionMm = new(0, 0, 0);
    public Pnt InitialSourcePositionMm
    {
        get => _initialSourcePositionMm;
        init => _initialSourcePositionMm = value;
    }
    /// <summary>
    /// Not serialized, so options read from JSON always have this false.
    /// </summary>
    [JsonIgnore]
    public bool InitialSourcePositionIsTransformed { get; init; }
    public bool NativeCalibrationDotOrder { get; init; }
    /// <summary>Explicit dot-calibration opt-in required to omit a zero-length jump. Firmware only
    /// honors the resulting flag on CON_COR records, not production vector command LISTs.</summary>
    public bool? NativeCalibrationZeroJumpBypass { get; init; }
    [JsonIgnore] public Func<int, int, CC3DNativeCalibrationDotPoint>? NativeCalibrationDotCurveStart { get; init; }
    /// <summary>Request-local full dot order: curve index, point index (0..3) and full capability index.</summary>
    [JsonIgnore] public Func<int, int, int, CC3DNativeCalibrationDotPoint>? NativeCalibrationDotPoint { get; init; }
    public double? NativeCalibrationDotDwellMilliseconds { get; init; }
    public double NativeCalibrationDotIntervalMilliseconds { get; init; }
    public int NativeCalibrationDotPulseCount { get; init; } = 1;
    /// <summary>Finish a dot calibration by selecting the same output real capability's valid focus span.</summary>
    [JsonIgnore] internal CC3DCalibrationFocusSettings? NativeCalibrationCurveFocus { get; init; }

    /// <summary>
    /// Emit only the native positive selected-atlas focus preparation that has
    /// already been committed by firmware into Z storage. It performs no Z
    /// move and carries no measured-image calibration authority.
    /// </summary>
    public bool NativeCalibrationReturnFocusPreparation { get; init; }
    public bool NativeCalibrationSymmetricXy { get; init; }
    /// <summary>
    /// Explicit inactive dot-calibration target. It is never inferred from the
    /// default workpiece origin; complete-field XY calibration must state it.
    /// </summary>
    public Pnt? FinalDarkPositionMm { get; init; }
    public double FinalDarkJumpSpeedMmPerS { get; init; } = 5000d;
    /// <summary>
    /// Explicit CON_COR characterization origin in the separate firmware
    /// calibration XY coordinate system. It never enters Mark CAD, normal ADVANCE coordinate parsing, or realtime LOCATION plotting. For
    /// product calibration this is the current physically confirmed 150,150 mm absolute/minimal-absolute XY location,
    /// which round-trips through the scoped calibration contract to D150000U or 4294967146.
    /// </summary>
    [JsonIgnore] public CC3DNativeCalibrationDotPoint? NativeCalibrationReturnPoint { get; init; }
    /// <summary>
    /// Shallow copy: delegates, the warning list, the correction grid and other references are
    /// shared with this instance, and only the initial position differs.
    /// InitialSourcePositionIsTransformed is copied as is.
    /// </summary>
    internal CC3DCompilationOptions WithInitialPosition(Pnt position)
    {
        CC3DCompilationOptions result = (CC3DCompilationOptions)MemberwiseClone();
        result._initialSourcePositionMm = position;
        return result;
    }
    /// <summary>Optional translation from an authored coordinate space into the compiler's native coordinates.</summary>
    public Func<Pnt, Pnt>? SourcePositionTransform { get; init; }
    public Func<Pnt, CC3DEncodedPosition>? EncodePosition { get; init; }
    public Func<LaserTrack, int, bool>? IsFieldClipBoundaryPoint { get; init; }
    [JsonIgnore] public Func<LaserTrack, bool>? CanOmitQualifiedRotarySurfaceTail { get; init; }
    public CC3DUvTimingMode UvTimingMode { get; init; }
    public Func<Pnt, (double X, double Y)>? EvaluatePlanarPositionMm { get; init; }
    /// <summary>
    /// Chord error budgets default to 1 focus DAC step and 0.001 mm in the plane.
    /// </summary>
    public double MaxFocusChordErrorDac { get; init; } = 1d;
    public double MaxPlanarChordErrorMm { get; init; } = 0.001;
    /// <summary>Evaluates the nonlinear source-Z straight-segment budget.</summary>
    public double MaxNonlinearSourceSegmentMm { get; init; } = 1d;
    public Func<Pnt, double>? EvaluateFocusSignal { get; init; }
    public CC3DFocusSignalQuantization FocusSignalQuantization { get; init; }
    /// <summary>
    /// A view over FocusSignalQuantization, not separate state. False selects
    /// RoundTiesAwayFromZero, and in one initializer whichever of the two is assigned last wins.
    /// </summary>
    public bool TruncateFocusSignal
    {
        get => FocusSignalQuantization == CC3DFocusSignalQuantization.TruncateTowardZero;
        init => FocusSignalQuantization = value
            ? CC3DFocusSignalQuantization.TruncateTowardZero
            : CC3DFocusSignalQuantization.RoundAwayFromZero;
    }
    [JsonIgnore]
    public Func<Pnt, bool>? CanMergeGeneratedSubResolutionSample { get; init; }

    [JsonIgnore]
    public Func<Pnt, bool>? CanMergeGeneratedXyBoundarySample { get; init; }
    /// <summary>
    /// Optional focus authority for complete atlas slices and calibration
    /// moves. Generated X/Y subdivisions resolve their horizontal neighbours
    /// on both sides of the boundary sample; compatible waypoints must return
    /// the same finite selected DAC and are snapped onto it.
    /// </summary>
    [JsonIgnore]
    public Func<Pnt, Pnt, short?>? ResolveExplicitFixedFocusDac { get; init; }
    [JsonIgnore]
    public Func<Pnt, short?>? ResolveLimitedFocusDac { get; init; }
    [JsonIgnore] public Func<Pnt, CC3DEncodedPosition>? EvaluateEffectivePosition { get; init; }
    [JsonIgnore] public Func<Pnt, Pnt, IEnumerable<double>>? FocusIntervalBreakpoints { get; init; }
    public bool RoundSubTickMovingSamples { get; init; }
    /// <summary>
    /// Defaults to a token that never cancels.
    /// </summary>
    [JsonIgnore]
    public System.Threading.CancellationToken CancellationToken { get; init; }
    /// <summary>Workpiece-level dose phase for complete multi-pass projected artwork.</summary>
    [JsonIgnore]
    public ObjectEngravingStageIteration EngravingStageIteration { get; init; }
}

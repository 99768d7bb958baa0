/*
 * Plain data carriers for a CC3D run. An execution request bundles the trace to send, the mode,
 * timing limits, I/O gating and optional callbacks, and an execution result reports counts and end
 * state. Smaller records describe an input wait, a move to an optical position with its correction
 * grid, and an optical capture. Each of these smaller records is keyed by device path, with
 * optional safety callbacks. A TimeoutException subtype carries the mask, expected value and last
 * inputs of a failed wait.
 */
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol.CC3D;


/// <summary>
/// Most members are init-only, but the internal members declared with set, such as the safety
/// callbacks, the start barrier and the preparation lease, can still be assigned after construction
/// by code in this assembly.
/// </summary>
internal sealed class CC3DExecutionRequest
{
    public string DevicePath { get; init; } = string.Empty;

    public required CC3DProtocolTraceDocument Trace { get; init; }

    public CC3DExecutionMode Mode { get; init; }

    public CC3DConcurrentRotaryMotionPlan? ConcurrentRotaryMotion { get; init; }

    public bool UseBuiltinFiberRedLight { get; init; }

    internal bool ClearBuiltinIdleGuide { get; set; }

    public bool PreviewXyOnly { get; init; }

    internal bool PositionPreviewAtFirstPoint { get; init; }

    /// <summary>
    /// One million applies only when the initializer omits a value; the default device grid plan
    /// below uses its own preview loop count of 65,535.
    /// </summary>
    public uint PreviewLoopCount { get; init; } = 1_000_000;

    public int? RepeatCopies { get; init; }

    public Action<long>? CopyCompleted { get; init; }

    public CC3DEncodedPosition? StopOrigin { get; init; }

    public bool ReturnOriginOnCompletion { get; init; }

    internal bool RetainOriginReturnBetweenSubmissions { get; init; }

    public Func<bool>? ReturnOriginRequested { get; init; }
    internal Func<bool>? PreviewCenterRequested { get; init; }
    /// <summary>
    /// True only in RedLightPreview mode and only when PreviewCenterRequested is set and returns
    /// true. A null callback gives false, because null == true is false. In any other mode the
    /// callback is never invoked, because &amp;&amp; short-circuits.
    /// </summary>
    internal bool WantsPreviewCenter() =>
        Mode == CC3DExecutionMode.RedLightPreview &&
        (PreviewCenterRequested?.Invoke() == true);
    public Func<bool>? CanReturnOrigin { get; init; }

    public Action<Exception>? OriginReturnFailed { get; init; }

    internal Func<bool>? IdleGalvoConnectionIsCurrent { get; set; }

    internal Func<ushort, bool>? IdleGalvoInputSafetyCheck { get; set; }

    internal Func<ushort, bool>? InputSafetyCheck { get; set; }

    internal Func<CancellationToken, Task>? BeforeFirstStartBarrierAsync { get; set; }

    /// <summary>
    /// The callback receives a delegate taking a byte array and a cancellation token and returning
    /// a byte-array task, plus its own cancellation token.
    /// </summary>
    internal Func<Func<byte[], CancellationToken, Task<byte[]>>, CancellationToken, Task>?
        ReadOnlyObserverAsync { get; set; }

    public CC3DListMode? ListMode { get; init; }

    public bool StreamFiniteJob { get; init; }

    public bool StartDuringCompilation { get; init; }
    public bool RequireAppliedCorrection { get; init; }
    internal bool RetryPreparationReads { get; set; }
    internal bool PreferMatchingTrialCorrection { get; set; }
    internal IDisposable? PreparationLease { get; set; }

    public bool WaitForTrigger { get; init; }

    /// <summary>
    /// Timing defaults are in milliseconds: 30 s for the trigger, 20 ms polling and 120 s for
    /// completion, each replaced when the initializer sets it.
    /// </summary>
    public int TriggerTimeoutMilliseconds { get; init; } = 30_000;

    public int StartInput { get; init; }
    public int StopInput { get; init; }
    public ushort IoGateFlags { get; init; }

    public int PollIntervalMilliseconds { get; init; } = 20;

    public int CompletionTimeoutMilliseconds { get; init; } = 120_000;

    public uint? ExpectedFirmwareVersion { get; init; }

    internal Action<CC3DSummaryStatus>? SummaryStatusObserved { get; set; }

    internal Action<Exception>? TransportFailureObserved { get; set; }

    internal CC3DCalibrationFocusSettings? CalibrationFocus { get; set; }

    internal Func<CC3DEncodedPosition, CC3DProtocolTraceDocument>?
        CalibrationInitialPositionCompiler { get; set; }

    public uint LaserModeFlags { get; init; }

    public uint FirstPulseSuppressionMicroseconds { get; init; }

    public CC3DAnalogPowerOutput? AnalogPowerOutput { get; init; }

    /// <summary>
    /// A request that doesn't set a plan builds a fresh one at construction from the identity grid,
    /// requiring identity on the device, with 65,535 preview loops and 40 ms stabilization.
    /// </summary>
    public Mm3dGridDownloadPlan DeviceCorrectionGridPlan { get; init; } =
        Mm3dCorrectionGridProtocol.BuildPlan(
            Mm3dCorGrid.Identity,
            requiresIdentityOnDevice: true,
            previewLoopCount: 65_535,
            stabilizationMilliseconds: 40);
}

internal sealed class CC3DExecutionResult
{
    public long FramesWritten { get; init; }

    public long RecordsWritten { get; init; }

    public int StartRequests { get; init; }

    public uint FirmwareVersion { get; init; }

    public bool MarkEnded { get; init; }

    public long CompletedCopies { get; init; }

    public bool ExplicitDynamicFocusZ { get; init; }

    public CC3DExecutionMode Mode { get; init; }

    public CC3DConcurrentRotaryObservation? RotaryObservation { get; init; }
}

internal sealed record CC3DInputWaitRequest
{
    public required string DevicePath { get; init; }
    public ushort Mask { get; init; }
    public ushort Expected { get; init; }
    public int TimeoutMilliseconds { get; init; }
    public bool SampleOnly { get; init; }
    /// <summary>
    /// Polling defaults to 20 ms, the same as the execution request; the other numeric fields
    /// default to zero.
    /// </summary>
    public int PollIntervalMilliseconds { get; init; } = 20;
    public Func<bool>? ConnectionCurrent { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
}

internal sealed record CC3DOpticalPositionRequest
{
    public required string DevicePath { get; init; }
    public required CC3DEncodedPosition Target { get; init; }
    public CC3DEncodedPosition? ExpectedCommandPosition { get; init; }
    public required Mm3dCorGrid CorrectionGrid { get; init; }
    public required Mm3dGridDownloadPlan DeviceCorrectionGridPlan { get; init; }
    public uint? ExpectedFirmwareVersion { get; init; }
    public Func<bool>? SafetyCheck { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
}

internal readonly record struct CC3DOpticalPositionResult(
    CC3DEncodedPosition CommandPosition,
    string CorrectionProfileHash,
    // The response packet was compared with its MM3D query token. It proves
    // the inner laser-head query, not a new selection into external motion.
    bool CommandPositionConfirmed)
{
    // Laser focus is coil current, so MM3D never encodes it as a second Z.
    // Coil readback alone cannot prove where the beam waist is in space.
    public bool PhysicalFocusVerified => false;
}

internal sealed record CC3DOpticalCaptureRequest
{
    public required string DevicePath { get; init; }
    public Func<bool>? SafetyCheck { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
}

/// <summary>
/// Deriving from TimeoutException lets existing timeout handlers catch it, while LastInputs keeps
/// the last input value supplied by the thrower beside the mask and expected value.
/// </summary>
internal sealed class CC3DInputWaitTimeoutException : TimeoutException
{
    internal ushort Mask { get; }
    internal ushort Expected { get; }
    internal ushort LastInputs { get; }

    internal CC3DInputWaitTimeoutException(
        ushort mask,
        ushort expected,
        ushort last)
        : base("CC3D input wait timed out.")
    {
        Mask = mask;
        Expected = expected;
        LastInputs = last;
    }
}

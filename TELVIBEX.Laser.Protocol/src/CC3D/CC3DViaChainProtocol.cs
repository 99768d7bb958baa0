/*
 * Supports XY stage motion on a CC3D controller. It records USB transfer evidence and timeouts,
 * decides from a 16-bit input word whether STOP, door, pause and laser-ready inputs allow motion,
 * and turns controller status into exceptions whose Data entries carry a typed fault that can be
 * read back later. It also converts millimetres to native pulses, with optional measured
 * calibration and range checks, and bundles targets, axis settings and callbacks into one stage
 * request. Settings are expected to pass Validate before their conversions are trusted, since
 * ToRawMillimeters and EstimateTravelSeconds do no checks of their own.
 */
using System.Buffers;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// One USB transfer step. CompletedBytes stays null when no completion count is known, and Bytes
/// and Error default to null.
/// </summary>
internal readonly record struct CC3DUsbTransferEvidence(
    string Transaction,
    string Phase,
    byte Endpoint,
    byte Opcode,
    int RequestedBytes,
    int? CompletedBytes,
    bool WriteCompleted,
    long ElapsedMilliseconds,
    byte[]? Bytes = null,
    string? Error = null);

/// <summary>
/// Timeout that keeps the endpoint, opcode, requested and written byte counts and whether the write
/// finished, so callers can tell which stage of the transfer stalled.
/// </summary>
internal sealed class CC3DUsbTransferTimeoutException : TimeoutException
{
    internal CC3DUsbTransferTimeoutException(string message, byte endpoint, byte opcode,
        bool writeCompleted, int requestedBytes, int writtenBytes) : base(message)
    {
        Endpoint = endpoint;
        Opcode = opcode;
        WriteCompleted = writeCompleted;
        RequestedBytes = requestedBytes;
        WrittenBytes = writtenBytes;
    }

    public byte Endpoint { get; }
    public byte Opcode { get; }
    public bool WriteCompleted { get; }
    public int RequestedBytes { get; }
    public int WrittenBytes { get; }

    /// <summary>
    /// Only endpoint 0x86 is named as the IN endpoint; every other value is reported as the OUT
    /// endpoint.
    /// </summary>
    public string EndpointName => Endpoint == 0x86
        ? "EP6 IN (0x86)"
        : "EP2 OUT (0x02)";
}

/// <summary>
/// Fail-closed STOP/door/pause evidence required immediately before and after
/// every XY authorization using documented CC3D identification bits.
/// </summary>
internal static class CC3DXYInputSafety
{
    internal static bool IsSafe(
        ushort inputs,
        PortMonitorConfig? config,
        bool requireLaserReady)
    {
        // Safe means no failure reason at all, so both methods always agree.
        return GetFailureReason(inputs, config, requireLaserReady) is null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: latched STOP bit, configured STOP
    /// masks, door, pause (only in pause mode), then laser-ready. Null is returned only when every
    /// applicable check passes.
    /// </summary>
    internal static string? GetFailureReason(
        ushort inputs,
        PortMonitorConfig? config,
        bool requireLaserReady)
    {
        // Bit 15 is checked before any configuration is consulted, so it blocks even when config
        // is null.
        if ((inputs & 0x8000) != 0)
        {
            return "The DB25 STOP interlock latched during the CC3D run.";
        }

        // High-mask bits are active when set and low-mask bits when clear. Example: inputs 0x0005,
        // high mask 0x0004, low mask 0x0002 gives 0x0004 | 0x0002 = 0x0006, which fails. A null
        // config leaves both masks at zero.
        var stopMask = (ushort)((inputs & (config?.StopIoHighMask ?? 0)) |
                                (~inputs & (config?.StopIoLowMask ?? 0)));
        if (stopMask != 0)
        {
            return $"The configured STOP input is active during the CC3D run. Mask=0x{stopMask:X4}.";
        }

        // An unconfigured door port reads as inactive and passes; only a port index outside 0..15
        // is reported as invalid configuration.
        if (!TryRead(config?.DoorInput, inputs, out var doorActive))
        {
            return InvalidInput("door", config?.DoorInput);
        }

        if (doorActive)
        {
            return "The safety door opened during the CC3D run.";
        }

        if (config?.EnablePauseMode == true)
        {
            if (!TryRead(config.PauseSignalInput, inputs, out var pauseActive))
            {
                return InvalidInput("pause", config.PauseSignalInput);
            }

            if (pauseActive)
            {
                return "The configured pause input is active during the CC3D run.";
            }
        }

        // Laser-ready is enforced only when the caller asks for it and a port index is set, so a
        // missing port cannot fail here.
        if (requireLaserReady && config is { LaserReadyInput.PortIndex: not null })
        {
            if (!TryRead(config.LaserReadyInput, inputs, out var ready))
            {
                return InvalidInput("laser-ready", config.LaserReadyInput);
            }

            if (!ready)
            {
                return "The configured laser-ready input dropped during the CC3D run.";
            }
        }

        return null;
    }

    private static string InvalidInput(string role, PortMonitorPortConfig? input)
    {
        return $"CC3D input configuration is invalid. Role={role}; port={input?.PortIndex}.";
    }

    private static bool TryRead(
        PortMonitorPortConfig? config,
        ushort inputs,
        out bool active)
    {
        active = false;
        // A null config or a null PortIndex means the role is unused. The method reports success
        // with active left false.
        if (config?.PortIndex is not { } index)
        {
            return true;
        }

        if (index is < 0 or > 15)
        {
            return false;
        }

        // Active when the bit level matches the polarity. For example, ActiveHigh false with the
        // bit clear gives false == false, so the input is active.
        active = (((inputs & (1 << index)) != 0) == config.ActiveHigh);
        return true;
    }
}

/// <summary>
/// Pairs a controller summary status with a 16-bit detail word and carries it through exception
/// Data.
/// </summary>
internal readonly record struct CC3DXYControllerFault(ushort Status, ushort Detail)
{
    private const string DataKey = "CC3D.XY.ControllerFault";
    private const string PositionKey = "CC3D.XY.DiagnosticPosition";

    /// <summary>
    /// The detail counts as a list record tag only when status bit 0x20 is set and 0x40 is clear.
    /// Status 0x0020 with detail 0x002F yields 0x002F; status 0x0060 yields null.
    /// </summary>
    internal ushort? ListRecordTag =>
        (Status & 0x20) != 0 && (Status & 0x40) == 0
            ? Detail
            : null;

    internal static IOException Blocked(
        CC3DDetailedStatus status,
        string? failureStage = null)
    {
        // The detail packs the failing opcode into the high byte and the reason into the low byte.
        // Opcode 0x12 with reason 0x03 gives 0x1203.
        var fault = new CC3DXYControllerFault((ushort)status.Status,
            (ushort)((status.FailingOpcode << 8) | (byte)status.Reason));
        var error = new IOException(
            $"CC3D controller state blocks the XY operation: status 0x{fault.Status:X4}, " +
            $"detail 0x{fault.Detail:X4}.");
        // Storing the fault under the private key is what lets FromException and
        // AllowsReadOnlySnapshot recover it later. It must be set before the snapshot check below,
        // which reads it back from this same exception.
        error.Data[DataKey] = fault;
        // Any other stage text, including null, records no stage entry.
        if (failureStage is "Preparation" or "Execution" or "Stop")
        {
            error.Data["SOLROVIA.ControllerFailure.Stage"] = failureStage;
        }
        error.Data["SOLROVIA.ControllerFailure.Summary"] = fault.Status;
        // A command error takes precedence, so the list record entries are written only when no
        // command error is present.
        if (status.HasCommandError)
        {
            error.Data["SOLROVIA.ControllerFailure.Command"] = status.FailingOpcode;
            error.Data["SOLROVIA.ControllerFailure.Reason"] = (byte)status.Reason;
        }
        else if (fault.ListRecordTag is { } record)
        {
            error.Data["SOLROVIA.ControllerFailure.ListRecord"] = record;
            error.Data["SOLROVIA.ControllerFailure.ListSummary"] = fault.Status;
        }
        // The axis execution flag needs three things: the ProgramReady bit, a fault that permits a
        // read-only snapshot, and a list record tag of exactly 0x2F or 0x48.
        if ((status.Status & CC3DSummaryStatus.ProgramReady) != 0 &&
            AllowsReadOnlySnapshot(error) &&
            fault.ListRecordTag is 0x2F or 0x48)
        {
            error.Data["SOLROVIA.AxisExecutionFault"] = true;
        }
        return error;
    }

    internal static void SetDiagnosticPosition(
        Exception error,
        CC3DXYPosition nativePosition)
    {
        // Overwrites any position stored earlier on the same exception.
        error.Data[PositionKey] = nativePosition;
    }

    internal static bool TryGetDiagnosticPosition(
        Exception error,
        out CC3DXYPosition nativePosition)
    {
        // Returns false with a default position when the entry is absent or holds another type.
        if (error.Data[PositionKey] is CC3DXYPosition position)
        {
            nativePosition = position;
            return true;
        }

        nativePosition = default;
        return false;
    }

    internal static bool AllowsReadOnlySnapshot(Exception error)
    {
        // Needs a list record tag and no status bits in 0xFFC8, leaving only bits 0x0037 allowed.
        // Status 0x0021 passes; 0x0028 fails on bit 0x08.
        return FromException(error) is { ListRecordTag: not null } fault &&
               (fault.Status & 0xFFC8) == 0;
    }

    internal static CC3DXYControllerFault? FromException(Exception error)
    {
        // A fault stored directly on the exception wins over anything found in list-session
        // diagnostics.
        if (error.Data[DataKey] is CC3DXYControllerFault fault)
        {
            return fault;
        }
        if (error is CC3DListSessionException listError &&
            listError.Diagnostics is not null)
        {
            // Scans from the last diagnostic backwards, so the newest entry with a list error tag
            // is used. Null is returned when none has one.
            for (var index = listError.Diagnostics.Count - 1; index >= 0; index--)
            {
                var status = listError.Diagnostics[index];
                if (status.ListErrorTag is not null)
                {
                    return new CC3DXYControllerFault(
                        (ushort)status.Status,
                        status.RawDetail);
                }
            }
        }
        return null;
    }
}

/// <summary>
/// Linear XY travel with `1mm = 400 pulse`.
/// </summary>
internal sealed class CC3DXYAxisSettings
{
    /// <summary>
    /// Defaults give 400 pulses per mm, 10 mm/s, 100 mm/s² and travel from -100 to 100 mm.
    /// </summary>
    public double PulsesPerMm { get; init; } = 400.0;
    public double SpeedMmPerSecond { get; init; } = 10.0;
    public double AccelerationMmPerSecondSquared { get; init; } = 100.0;
    public double? InitialSpeedMmPerSecond { get; init; }
    public double MinimumMm { get; init; } = -100.0;
    public double MaximumMm { get; init; } = 100.0;
    public bool SoftLimitsEnabled { get; init; } = true;
    public double? HomeSpeedMmPerSecond { get; init; }
    public bool Reverse { get; init; }
    public double EncoderCountsPerMm { get; init; }
    public bool EncoderReverse { get; init; }
    public int EncoderToleranceCounts { get; init; } = 2;
    public bool PositionCalibrationEnabled { get; init; }
    public CC3DLinearPositionCalibration? PositionCalibration { get; init; }

    /// <summary>
    /// Converts logical travel through the measured profile before native
    /// quantization.  The commanded profile always remains a linear segment.
    /// </summary>
    public int ToPulses(double millimeters)
    {
        if (PositionCalibrationEnabled)
        {
            // The calibration table is checked against the current scale and direction on every
            // call, so a mismatched table throws instead of converting.
            RequirePositionCalibration().ValidateBasis(PulsesPerMm, Reverse);
            millimeters = PositionCalibration!.Forward(millimeters);
        }
        return ToRawPulses(millimeters);
    }

    public int ToRawPulses(double millimeters)
    {
        if (!double.IsFinite(millimeters) ||
            !double.IsFinite(PulsesPerMm) ||
            PulsesPerMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(millimeters));
        }

        // Example: 1.25 mm × 400 = 500 pulses, or -500 when Reverse is set. A half pulse, such as
        // 0.00125 mm, rounds away from zero to 1. Results outside the int range throw
        // OverflowException.
        return checked((int)Math.Round(millimeters * PulsesPerMm *
                                       (Reverse ? -1 : 1),
            MidpointRounding.AwayFromZero));
    }

    public double ToRawMillimeters(int pulses)
    {
        // Plain inverse without rounding or checks: 500 pulses gives 1.25 mm. A zero scale is not
        // rejected here.
        return pulses / PulsesPerMm * (Reverse ? -1 : 1);
    }

    public double ToMillimeters(int pulses)
    {
        // Mirrors ToPulses in reverse order: first native millimetres, then the inverse of the
        // calibration profile.
        var nativeMillimeters = ToRawMillimeters(pulses);
        if (!PositionCalibrationEnabled)
        {
            return nativeMillimeters;
        }

        RequirePositionCalibration().ValidateBasis(PulsesPerMm, Reverse);
        return PositionCalibration!.Inverse(nativeMillimeters);
    }

    private CC3DLinearPositionCalibration RequirePositionCalibration()
    {
        return PositionCalibration ?? throw new ArgumentException(
            "Position calibration is enabled but no measured table is configured.");
    }

    internal void ValidatePositionCalibration(int nativeAxisIndex)
    {
        if (PositionCalibrationEnabled)
        {
            RequirePositionCalibration().ValidateFor(
                PulsesPerMm,
                Reverse,
                nativeAxisIndex);
        }
    }

    internal double EstimateTravelSeconds(int initialPulses, int targetPulses)
    {
        // Assumes constant run speed and ignores acceleration. The long cast keeps the subtraction
        // from overflowing. Example: 0 to 4000 pulses at 10 mm/s × 400 = 4000 pulses/s takes 1 s.
        return Math.Abs((long)targetPulses - initialPulses) /
               (double)PulseRate(SpeedMmPerSecond);
    }

    internal (int minimum, int maximum) SoftLimitThresholds()
    {
        // Min and max are taken because Reverse swaps the signs: -100 mm becomes 40000 and 100 mm
        // becomes -40000.
        var minimum = Math.Min(ToPulses(MinimumMm), ToPulses(MaximumMm));
        var maximum = Math.Max(ToPulses(MinimumMm), ToPulses(MaximumMm));
        if (!SoftLimitsEnabled)
        {
            return (minimum, maximum);
        }

        // With soft limits on, the thresholds sit one pulse beyond each end of travel. The
        // defaults give (-40001, 40001); with limits off the exact ends are returned.
        return checked((minimum - 1, maximum + 1));
    }

    internal void Validate()
    {
        if (!double.IsFinite(PulsesPerMm) || PulsesPerMm <= 0 ||
            !double.IsFinite(SpeedMmPerSecond) || SpeedMmPerSecond <= 0 ||
            !double.IsFinite(AccelerationMmPerSecondSquared) ||
            AccelerationMmPerSecondSquared <= 0 ||
            !double.IsFinite(MinimumMm) || !double.IsFinite(MaximumMm) ||
            MinimumMm >= MaximumMm)
        {
            throw new ArgumentException(
                "XY pulse scale, speed, acceleration and travel limits must be valid.");
        }

        // These results are discarded. The calls exist only to throw on overflow, a bad
        // calibration or a rate that rounds to zero.
        ToPulses(MinimumMm);
        ToPulses(MaximumMm);
        SoftLimitThresholds();
        PulseRate(SpeedMmPerSecond);
        PulseRate(AccelerationMmPerSecondSquared);
        // The initial speed, when set, must lie in the range (0, SpeedMmPerSecond].
        if (InitialSpeedMmPerSecond is { } initialSpeed &&
            (!double.IsFinite(initialSpeed) ||
             initialSpeed <= 0 || initialSpeed > SpeedMmPerSecond))
        {
            throw new ArgumentException(
                "XY initial speed must be positive and must not exceed the run speed.");
        }
        if (InitialSpeedMmPerSecond is { } validInitialSpeed)
        {
            PulseRate(validInitialSpeed);
        }
        if (HomeSpeedMmPerSecond is { } homeSpeed)
        {
            if (!double.IsFinite(homeSpeed) || homeSpeed <= 0)
            {
                throw new ArgumentException("XY home speed must be positive.");
            }
            PulseRate(homeSpeed);
        }
    }

    internal int PulseRate(double value)
    {
        // Example: 10 mm/s × 400 = 4000 pulses/s. A value of 0.001 gives 0.4, which rounds to 0
        // and throws.
        var rate = checked((int)Math.Round(value * PulsesPerMm,
            MidpointRounding.AwayFromZero));
        if (rate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        return rate;
    }

    internal void ValidateEncoderFeedback()
    {
        // EncoderCountsPerMm defaults to 0, so this fails until a count scale is configured.
        if (!double.IsFinite(EncoderCountsPerMm) || EncoderCountsPerMm <= 0 ||
            EncoderToleranceCounts < 0)
        {
            throw new ArgumentException(
                "Encoder verification requires a calibrated count scale and non-negative tolerance.");
        }
    }

    internal int EncoderTarget(int initialCounts, double deltaMm)
    {
        ValidateEncoderFeedback();
        // Example: start 1000, delta 2.5 mm, 200 counts/mm with EncoderReverse set gives -500, for
        // a target of 500.
        var signedMm = deltaMm * EncoderCountsPerMm * (EncoderReverse ? -1 : 1);
        var delta = checked((int)Math.Round(signedMm, MidpointRounding.AwayFromZero));
        return initialCounts + delta;
    }
}

/// <summary>
/// Typed request for one software-homed XY coordinate. This entry point never
/// uses manufacturer absolute origin.
/// </summary>
internal sealed class CC3DXYStageRequest
{
    internal CC3DRotaryPositioningSettings? RotarySettings { get; init; }

    /// <summary>
    /// The integrated engraving mechanism is externally supplied as complete
    /// rotary motion control. CC3D remains responsible for table X/Y and the
    /// DXF transition; this packet never authorizes C until all three
    /// documented rotary inputs contracts are active.
    /// </summary>
    internal bool RequireConfiguredRotaryInputs { get; init; }
    public System.Func<bool>? SafetyCheck { get; init; }
    public string? DevicePath { get; init; }
    public double TargetXmm { get; init; }
    public double TargetYmm { get; init; }
    /// <summary>
    /// Each request gets its own default axis settings instances.
    /// </summary>
    public CC3DXYAxisSettings XAxis { get; init; } = new();
    public CC3DXYAxisSettings YAxis { get; init; } = new();
    /// <summary>
    /// Defaults are a 60 s completion timeout and a 100 ms settle delay.
    /// </summary>
    public int CompletionTimeoutMilliseconds { get; init; } = 60_000;
    public int SettleMilliseconds { get; init; } = 100;
    public bool RequireExternalInPosition { get; init; } = true;
    public bool RequireEncoderFeedback { get; init; }
    public bool ForbidAxisMotion { get; init; }
    public bool AllowSoftLimitRecovery { get; init; }
    /// <summary>Moves only this native XY axis for bounded calibration.</summary>
    internal int? SingleAxisIndex { get; init; }
    /// <summary>
    /// True when the single-axis target is rotary angle. Travel and encoder
    /// finalization remain physically distinct and never use slider gates.
    /// </summary>
    internal bool IsRotaryAxis { get; init; }
    /// <summary>
    /// Optional read-only controller coordinate that must still match immediately before
    /// motion. Loader owns the matching host-side soft-limit recovery constraint.
    /// </summary>
    internal int? ExpectedInitialPulses { get; init; }

    /// <summary>Optional native position that must still match before authority.</summary>
    public CC3DXYPosition? ExpectedInitialPosition { get; init; }
    /// <summary>
    /// Starts both CC3D axes in one documented launch transition after both
    /// already-loaded targets are revalidated immediately before launch.
    /// </summary>
    public bool ConcurrentAxes { get; init; }

    public bool UseImmediateMotionDiagnostic { get; init; }

    /// <summary>
    /// Receives the raw 16-bit input word, the same shape CC3DXYInputSafety evaluates.
    /// </summary>
    public System.Func<ushort, bool>? InputSafetyCheck { get; init; }

    public System.Action<CC3DXYDiagnostic>? Diagnostic { get; init; }
    public System.Action<CC3DSummaryStatus>? ControllerStatusObserved { get; init; }
    /// <summary>
    /// The observer receives an exchange function that maps request bytes to response bytes under a
    /// cancellation token, together with its own cancellation token.
    /// </summary>
    internal System.Func<System.Func<byte[], System.Threading.CancellationToken, System.Threading.Tasks.Task<byte[]>>, System.Threading.CancellationToken, System.Threading.Tasks.Task>? ReadOnlyObserverAsync { get; init; }
}

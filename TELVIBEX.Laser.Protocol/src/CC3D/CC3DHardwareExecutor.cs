/*
 * Returns a CC3D galvo to a stored XY origin between marking submissions, and checks calibration
 * traces before a run. CaptureBetweenSubmissionOriginReturn builds a return context from an
 * execution request. ScheduleIdleGalvoCenter sets a lease finish action that hands that context to
 * a new executor. ReturnOriginBetweenSubmissionsAsync then uses the context once, under the run
 * gate, and starts a worker. The calibration helpers find the initial dark 3D jump and reject a
 * recompiled trace if binding its initial position changed anything else.
 */
using CyUSB;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Executes an audited CC3D protocol trace through VendorNo 1.</summary>
internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// Pending return context, read and cleared once by ReturnOriginBetweenSubmissionsAsync under
    /// _activeGate, so a second call with the same lease gets false.
    /// </summary>
    private BetweenSubmissionOriginReturn? _betweenSubmissionOriginReturn;

    private const uint MainLaserEnableBit = 1u;
    private const double ContinuousSegmentTargetMilliseconds = 500;
    private const uint FiberModeBit = 0x00000010u;
    private const uint UvModeBit = 0x00000020u;
    private readonly Func<ICC3DUsbTransport> _transportFactory;
    private readonly Func<CC3DExecutionRequest, CC3DMarkingAudit?>? _auditFactory;
    private ICC3DUsbTransport? _activeTransport;
    private CC3DListSession? _activeListSession;
    private CancellationTokenSource? _activeStop;
    private CancellationTokenSource? _pendingStopOwner;
    private bool _activeControlAllowed;
    private bool _activeConcurrentRotary;
    private uint? _activePreviewDarkModeFlags;
    private CancellationTokenSource? _polygonConfigurationOwner;
    private bool _disposed;
    private const CC3DSummaryStatus IdleRecoveryFlags =
        CC3DSummaryStatus.ProgramReady |
        CC3DSummaryStatus.MarkReady |
        CC3DSummaryStatus.MarkEnd |
        CC3DSummaryStatus.BufferFull |
        CC3DSummaryStatus.ListExecutionError;

    /// <summary>Current VendorNo 1 rotary output pulse query.</summary>
    private const byte RotaryOutputPulseQuery = 0xBD;

    /// <summary>Stops the current VendorNo 1 rotary jog without switching rotary modes.</summary>
    private const byte RotaryJogStop = 0xC5;

    /// <summary>Prepares only the final XY origin return that will execute after a submission's marking safety boundary.</summary>
    private static BetweenSubmissionOriginReturn? CaptureBetweenSubmissionOriginReturn(
        CC3DExecutionRequest request,
        IDisposable lease,
        LaserOperationCapability capability,
        string? sourceAuditPath,
        bool xyOnly)
    {
        // With xyOnly set, only StopOrigin is needed. Otherwise the request must also keep the
        // origin return between submissions, be in Mark mode and have a CanReturnOrigin check. For
        // example, a Preview request without xyOnly returns null even if it has a StopOrigin.
        if (request.StopOrigin is not { } safeOrigin ||
            !xyOnly && (!request.RetainOriginReturnBetweenSubmissions ||
                request.Mode != CC3DExecutionMode.Mark ||
                request.CanReturnOrigin is null))
        {
            return null;
        }
        Mm3dGridDownloadPlan grid = request.DeviceCorrectionGridPlan;
        // The xyOnly path takes the idle galvo connection check and idle input safety check in
        // place of the marking ones.
        return new BetweenSubmissionOriginReturn(
            lease,
            capability,
            request.DevicePath,
            safeOrigin,
            request.Trace.RuntimeDeviceCorrectionGrid,
            grid,
            xyOnly ? request.IdleGalvoConnectionIsCurrent : request.CanReturnOrigin,
            xyOnly ? request.IdleGalvoInputSafetyCheck : request.InputSafetyCheck,
            sourceAuditPath)
        { XyOnly = xyOnly };
    }

    /// <summary>
    /// Registers a finish action on the operation lease that returns the galvo to its origin through a fresh executor.
    /// Failures are logged and reported through both callbacks.
    /// </summary>
    private void ScheduleIdleGalvoCenter(
        string deviceKey,
        BetweenSubmissionOriginReturn context,
        Action<Exception> centerFailed,
        Action<Exception> transportFailed)
    {
        // Copied into a local so the deferred action uses only the factory and context, not this
        // executor, which may be disposed before the lease finishes.
        var transportFactory = _transportFactory;
        LaserOperationLaunchGate.SetFinishAction(context.Lease, deviceKey, async () =>
        {
            try
            {
                // The new executor has no audit factory. Its context is set directly with the same
                // lease, so the lease reference check in ReturnOriginBetweenSubmissionsAsync
                // passes.
                using var executor = new CC3DHardwareExecutor(
                    transportFactory,
                    auditFactory: null);
                executor._betweenSubmissionOriginReturn = context;
                await executor.ReturnOriginBetweenSubmissionsAsync(context.Lease).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("CC3D.Galvo.IdleCenterFailed", exception: ex);
                // Each callback is guarded on its own, so a throwing transport callback still lets
                // the center callback run and nothing escapes the finish action.
                try { transportFailed?.Invoke(ex); }
                catch { }
                try { centerFailed?.Invoke(ex); }
                catch { }
            }
        });
    }

    /// <summary>
    /// Wait(0) returns false at once rather than blocking when another run holds the gate. A
    /// missing context or a different lease also returns false, and the finally block still
    /// releases the gate.
    /// </summary>
    internal Task<bool> ReturnOriginBetweenSubmissionsAsync(IDisposable operationLease)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_runGate.Wait(0))
            return Task.FromResult(false);

        BetweenSubmissionOriginReturn? context = null;
        CancellationTokenSource? stop = null;
        var ownedByTask = false;
        try
        {
            // Checked again after taking the run gate, because disposal may have started while
            // waiting.
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_activeGate)
            {
                context = _betweenSubmissionOriginReturn;
                if (context is null || !ReferenceEquals(context.Lease, operationLease))
                    return Task.FromResult(false);
                _betweenSubmissionOriginReturn = null;
            }

            // The context has already been cleared, so a failed authorization here is not retried
            // by a later call.
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                    operationLease, context.Capability, out var currentLeaseToken))
                throw new UnauthorizedAccessException("Between-submission origin return requires the original current operation lease.");

            // Linked to the current lease token so that cancelling the lease also cancels this return.
            stop = CancellationTokenSource.CreateLinkedTokenSource(currentLeaseToken);
            // Marks the return as the active operation with only a stop source and no transport,
            // list session, control or rotary, so stop requests can reach it.
            lock (_activeGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _activeStop = stop;
                _activeTransport = null;
                _activeListSession = null;
                _activeControlAllowed = false;
                _activeConcurrentRotary = false;
            }

            // CancellationToken.None makes sure the worker starts, so ownership of the gate and
            // stop source always passes to it. ownedByTask is set only after Task.Run has
            // returned.
            var task = Task.Run(
                () => RunBetweenSubmissionOriginReturnAsync(context, stop),
                CancellationToken.None);
            ownedByTask = true;
            return task;
        }
        catch (Exception ex)
        {
            // Preserve a durable record for failures before the worker can take ownership.
            if (context is not null)
            {
                // An exception thrown before the context is read (for example at the disposal
                // check) carries no audit. When audit creation returns null, no evidence path is
                // attached. throw then rethrows with the original stack.
                using var audit = CC3DMarkingAudit.TryCreateOriginReturn(
                    context.DevicePath, context.Origin,
                    context.Grid.SourceSha256,
                    context.FirmwareVersion,
                    context.SourceAuditPath);
                audit?.Write("between_submission_origin_failed", ex: ex);
                if (audit is not null)
                    ex.Data["CC3D.Marking.EvidencePath"] = audit.FilePath;
            }
            throw;
        }
        finally
        {
            // Runs on early returns and on failures before the worker took over. It clears the
            // active state only if it still holds this stop source, then disposes the stop source
            // and frees the run gate.
            if (!ownedByTask)
            {
                ClearBetweenSubmissionOwner(stop);
                stop?.Dispose();
                _runGate.Release();
            }
        }
    }

    /// <summary>
    /// The worker of a between-submission return: the return that opens its own audit from the
    /// context's source audit path and releases the stop owner and the run gate on every path.
    /// </summary>
    private Task<bool> RunBetweenSubmissionOriginReturnAsync(
        BetweenSubmissionOriginReturn context,
        CancellationTokenSource stop) =>
        ReturnOriginBetweenSubmissionsAsync(context, stop);

    /// <summary>
    /// The reference check keeps a later operation's active state from being wiped by an older,
    /// stale stop source.
    /// </summary>
    private void ClearBetweenSubmissionOwner(CancellationTokenSource? stop)
    {
        if (stop is null)
            return;
        lock (_activeGate)
        {
            if (!ReferenceEquals(_activeStop, stop))
                return;
            _activeTransport = null;
            _activeStop = null;
            _activeListSession = null;
            _activeControlAllowed = false;
            _activeConcurrentRotary = false;
        }
    }

    /// <summary>Finds the first dark 3D jump of a planar calibration trace.</summary>
    private static CC3DProtocolStatement InitialCalibrationJump(CC3DProtocolTraceDocument? trace)
    {
        // Opcode 60 with a point index is treated as the 3D jump. LaserOn must be explicitly
        // false, so a null LaserOn is also rejected.
        var first = trace?.Statements?.FirstOrDefault(s => s.Opcode == 60 && s.PointIndex.HasValue);
        if (first is null || !first.ZDac.HasValue || first.LaserOn != false)
            throw new InvalidDataException("Planar calibration requires an explicit first dark 3D jump.");
        // For native dot order, the anchor must have point index -1. No earlier statement may have
        // the laser on, and the dot source hash must be 64 characters, the length of a hex
        // SHA-256.
        if (trace!.NativeCalibrationDotOrder &&
            (first.PointIndex.GetValueOrDefault() != -1 ||
             trace.Statements.TakeWhile(s => !ReferenceEquals(s, first)).Any(s => s.LaserOn.GetValueOrDefault()) ||
             trace.NativeCalibrationDotSourceSha256?.Length != 64))
            throw new InvalidDataException("Native calibration dots require their explicit curve-start anchor before any pulse.");
        // Returns the first matching statement itself, not a copy, so later reference checks can
        // find it in the trace.
        return first;
    }

    /// <summary>Ensures that binding the initial position left the accepted mark and correction data unchanged.</summary>
    private static void ValidateCalibrationRecompile(
        CC3DProtocolTraceDocument original,
        CC3DProtocolTraceDocument? bound,
        CC3DEncodedPosition initial)
    {
        // The bound trace must have been compiled in this process and carry the encoded initial
        // DACs. Every listed contract, hash and native-dot field must match the original. Null
        // focus event lists count as empty, so null and empty match. Frames are compared only when
        // the two documents are different objects.
        if (bound is null ||
            !CC3DProtocolTraceExporter.WasCompiledInCurrentProcess(bound) ||
            bound.InitialXDac != initial.X ||
            bound.InitialYDac != initial.Y ||
            bound.InitialZDac != initial.Z ||
            bound.HostCalibrationHash != original.HostCalibrationHash ||
            bound.HostCorrectionProfileHash != original.HostCorrectionProfileHash ||
            bound.FieldSizeMm != original.FieldSizeMm ||
            bound.DeviceCorrectionProfileHash != original.DeviceCorrectionProfileHash ||
            bound.RuntimeDeviceCorrectionGrid?.SourceSha256 != original.RuntimeDeviceCorrectionGrid?.SourceSha256 ||
            bound.LaserTimingContract != original.LaserTimingContract ||
            bound.StartListNumber != original.StartListNumber ||
            bound.NativeCalibrationDotOrder != original.NativeCalibrationDotOrder ||
            bound.NativeCalibrationZeroJumpBypass != original.NativeCalibrationZeroJumpBypass ||
            bound.NativeCalibrationDotSourceSha256 != original.NativeCalibrationDotSourceSha256 ||
            bound.NativeCalibrationDotPulseCount != original.NativeCalibrationDotPulseCount ||
            !Nullable.Equals(bound.NativeCalibrationDotRequestedDwellMilliseconds, original.NativeCalibrationDotRequestedDwellMilliseconds) ||
            !Nullable.Equals(bound.NativeCalibrationDotIntervalMilliseconds, original.NativeCalibrationDotIntervalMilliseconds) ||
            bound.NativeCalibrationDotDwellTicks10Us != original.NativeCalibrationDotDwellTicks10Us ||
            bound.NativeCalibrationDotIntervalTicks10Us != original.NativeCalibrationDotIntervalTicks10Us ||
            bound.NativeCalibrationReturnTarget != original.NativeCalibrationReturnTarget ||
            bound.NativeCalibrationReturnFocusPreparation != original.NativeCalibrationReturnFocusPreparation ||
            bound.NativeCalibrationSymmetricXy != original.NativeCalibrationSymmetricXy ||
            !Nullable.Equals(bound.NativeCalibrationFocusSpeedDacPerSecond, original.NativeCalibrationFocusSpeedDacPerSecond) ||
            !Nullable.Equals(bound.NativeCalibrationFocusDelayMicroseconds, original.NativeCalibrationFocusDelayMicroseconds) ||
            !(bound.NativeCalibrationCurveFocusEvents ?? new List<CC3DNativeCalibrationCurveFocusEvent>())
                .SequenceEqual(original.NativeCalibrationCurveFocusEvents ?? new List<CC3DNativeCalibrationCurveFocusEvent>()) ||
            InitialCalibrationJumpEnd(bound) != InitialCalibrationJumpEnd(original) ||
            (!ReferenceEquals(original, bound) && !SameFramesAfterInitialBinding(original, bound)))
        {
            throw new InvalidDataException("The calibration initial-position binding changed the accepted mark or correction table.");
        }

        // After the match checks, dynamic focus is checked again on the bound trace. Native curve
        // focus is checked with the bound trace's own focus speed and delay.
        ValidateExplicitDynamicFocus(bound);
        if (bound.NativeCalibrationCurveFocusEvents is not null)
        {
            ValidateNativeCurveFocus(bound, new CC3DCalibrationFocusSettings(
                bound.NativeCalibrationFocusSpeedDacPerSecond!.Value,
                bound.NativeCalibrationFocusDelayMicroseconds!.Value));
        }
    }

    /// <summary>Returns the dark XYZ target at the end of the initial calibration jump.</summary>
    private static (short X, short Y, short Z) InitialCalibrationJumpEnd(CC3DProtocolTraceDocument trace)
    {
        // The last record of the jump group is its final target. All three DACs must be present
        // and the laser explicitly off.
        var last = InitialCalibrationJumpRecords(trace).Last();
        if (last.LaserOn != false || !last.XDac.HasValue || !last.YDac.HasValue || !last.ZDac.HasValue)
            throw new InvalidDataException("The bound initial jump must retain an explicit dark XYZ target.");
        return (last.XDac.Value, last.YDac.Value, last.ZDac.Value);
    }

    /// <summary>Collects the consecutive jump records that belong to the initial calibration jump.</summary>
    private static CC3DProtocolStatement[] InitialCalibrationJumpRecords(CC3DProtocolTraceDocument trace)
    {
        // Takes statements from the first jump onward while they are opcode 60 with the same
        // group, track, pass and point indices, stopping at the first that differs. The first jump
        // always matches itself, so the array is never empty and Last() in
        // InitialCalibrationJumpEnd has an element.
        var first = InitialCalibrationJump(trace);
        return trace.Statements
            .SkipWhile(s => !ReferenceEquals(s, first))
            .TakeWhile(s =>
                s.Opcode == 60 &&
                s.GroupIndex == first.GroupIndex &&
                s.TrackIndex == first.TrackIndex &&
                s.PassIndex == first.PassIndex &&
                s.PointIndex == first.PointIndex)
            .ToArray();
    }
}

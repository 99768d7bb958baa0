/*
 * Compiles a laser calibration trial plan into a protocol trace and runs that trace on the active
 * board through a safety-wrapped hardware executor. RunAsync and RunRepeatedAsync both lead to
 * RunCoreAsync. It checks configuration and authorization and admits one trial at a time through a
 * semaphore. It captures the board, its connection epoch and the applied configuration, then
 * builds a request, takes a launch lease and executes once or in a repeat sequence. Afterwards it
 * stops the executor and may restore the device's previous correction table. StopAsync reaches the
 * running executor through _active. Compile builds one track per stroke, or spray curves through
 * PrepareNativeSpray, binds each command point to its design and mapped coordinates, clips native
 * tracks through ClipNativeTracks and hands the result to the trace exporter as callbacks.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Executes the calibration wizard's trial through the normal CC3D validator and hardware executor.
/// </summary>
internal sealed class Mm3dCalibrationTrialRunner : IMm3dCalibrationTrialRunner
{
    /// <summary>
    /// Executor of the trial now running, set just after creation and cleared in RunCoreAsync's
    /// innermost finally; StopAsync reads it, so a stop requested outside the trial's own token
    /// still reaches the hardware. Null while idle.
    /// </summary>
    private CC3DHardwareExecutor? _active;
    /// <summary>
    /// Single-slot gate taken with a zero timeout, so a second concurrent trial fails at once
    /// instead of waiting in a queue.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate = new System.Threading.SemaphoreSlim(1, 1);
    /// <summary>
    /// Optional readiness check; null means no check. It is evaluated once before a trial starts
    /// and again on every safety evaluation made during the trial.
    /// </summary>
    private readonly Func<bool>? _configurationReady;
    private readonly Func<LaserBoardConnection?> _boardProvider;
    private readonly Func<ICC3DUsbTransport> _transportFactory;
    private readonly Func<bool> _markPermission;

    /// <summary>
    /// Set only by the parameterless-path constructor; the injecting constructor leaves it null,
    /// and the executor then receives null.
    /// </summary>
    private readonly Func<CC3DExecutionRequest, CC3DMarkingAudit?>? _auditFactory;

    /// <summary>Clips native DAC tracks and keeps source/mapped coordinates bound to each clipped point.</summary>
    internal static void ClipNativeTracks(List<LaserTrack> tracks,
        List<List<CC3DNativeCalibrationDotPoint>> proofs,
        double span)
    {
        var clipped = new List<LaserTrack>(tracks.Count);
        var clippedProofs = new List<List<CC3DNativeCalibrationDotPoint>>(tracks.Count);
        int retainedPoints = 0;
        // Each input track becomes its own pen group whose SourcePenNumber is its list index, so
        // every output track of the clipper can be traced back to proofs[index].
        var groups = new TELVIBEXPenGroup[tracks.Count];
        for (int i = 0; i < tracks.Count; i++)
            groups[i] = new TELVIBEXPenGroup { SourcePenNumber = i, Tracks = [tracks[i]] };
        // The clipper may split a track into several pieces or drop it entirely; the groups it
        // returns keep their SourcePenNumber, which drives the proof lookup below.
        var result = CC3DFieldClipper.Clip(groups, span);
        foreach (var group in result.Groups)
        {
            foreach (var track in group.Tracks)
            {
                // Shared budget of 200,000 tracks and 2,000,000 points in total; the subtraction
                // form avoids overflowing retainedPoints. Example: with 1,999,990 points retained,
                // a 20-point track gives 20 > 10 and throws.
                if (clipped.Count >= 200_000 ||
                    track.Points.Count > 2_000_000 - retainedPoints)
                    throw new InvalidDataException(
                        $"Clipped calibration geometry exceeds the shared x86 point/track budget.");
                retainedPoints += track.Points.Count;
                clipped.Add(track);
                var source = proofs[group.SourcePenNumber!.Value];
                var points =
                    new List<CC3DNativeCalibrationDotPoint>(track.Points.Count);
                // Reset for each clipped track. At only moves this index forward, so each point is
                // searched from the segment that matched the previous point, keeping the binding
                // in path order and linear in cost.
                int edge = 0;
                foreach (var point in track.Points)
                    points.Add(At(point, source, ref edge));
                clippedProofs.Add(points);
            }
        }

        // Both lists are refilled in place rather than replaced, so callers that hold these
        // references see clipped tracks and proofs whose indices still line up one to one.
        tracks.Clear();
        tracks.AddRange(clipped);
        proofs.Clear();
        proofs.AddRange(clippedProofs);
    }

    /// <summary>
    /// Finds the source segment, from edge onward, that contains a clipped point and interpolates
    /// the source and mapped positions with the same parameter t as the command position.
    /// </summary>
    private static CC3DNativeCalibrationDotPoint At(
        Pnt point, List<CC3DNativeCalibrationDotPoint> source, ref int edge)
    {
        // A single-point source has no segment; the proof is copied and only its command position
        // is replaced.
        if (source.Count == 1) return source[0] with { CommandPositionMm = point };
        for (; edge < source.Count - 1; edge++)
        {
            var a = source[edge]; var b = source[edge + 1];
            var p = a.CommandPositionMm; var q = b.CommandPositionMm;
            // Exact hit on a segment's far end, distinct from its start: b's positions are
            // returned with t = 1, with no division that could add rounding error.
            if (point.X == q.X && point.Y == q.Y && point.Z == q.Z &&
                (point.X != p.X || point.Y != p.Y || point.Z != p.Z) &&
                double.IsFinite(q.X - p.X) && double.IsFinite(q.Y - p.Y) &&
                double.IsFinite(q.Z - p.Z))
                return new CC3DNativeCalibrationDotPoint(
                    point, Lerp(a.SourcePosition, b.SourcePosition, 1.0),
                    Lerp(a.MappedPosition, b.MappedPosition, 1.0));
            // t is measured along the axis of largest change to avoid dividing by a tiny delta.
            // Example: p=(0,0,0), q=(10,1,0) and point (4,0.4,0) use X, giving t = 4/10 = 0.4.
            double deltaX = q.X - p.X, deltaY = q.Y - p.Y, deltaZ = q.Z - p.Z;
            double dominant = Math.Max(Math.Abs(deltaX),
                Math.Max(Math.Abs(deltaY), Math.Abs(deltaZ)));
            // A zero-length segment gives t = 0, so it can only match a point equal to p.
            double t = dominant == 0 ? 0 : Math.Abs(deltaX) == dominant ? (point.X - p.X) / deltaX :
                Math.Abs(deltaY) == dominant ? (point.Y - p.Y) / deltaY : (point.Z - p.Z) / deltaZ;
            // Slight overshoot is tolerated and then clamped. The rebuilt position must match the
            // point within 1e-8 mm on every axis; a point that fits only along the dominant axis
            // but lies off the segment is rejected, and the search moves to the next segment.
            if (t >= -1e-9 && t <= 1.000000001)
            {
                t = Math.Clamp(t, 0, 1);
                var candidate = Lerp(p, q, t);
                if (Math.Abs(candidate.X - point.X) <= 1e-8 &&
                    Math.Abs(candidate.Y - point.Y) <= 1e-8 &&
                    Math.Abs(candidate.Z - point.Z) <= 1e-8)
                    return new CC3DNativeCalibrationDotPoint(
                        point, Lerp(a.SourcePosition, b.SourcePosition, t),
                        Lerp(a.MappedPosition, b.MappedPosition, t));
            }
        }

        // Returning from inside the loop leaves edge unchanged, so the next point may match the
        // same segment; reaching here means no remaining segment contains the point.
        throw new InvalidDataException("Clipped calibration coordinates lost their source binding.");
    }

    /// <summary>
    /// Componentwise linear interpolation: t = 0 yields a and t = 1 yields b, up to rounding.
    /// </summary>
    private static Pnt Lerp(Pnt a, Pnt b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    /// <summary>
    /// Production wiring: the board comes from the global board manager and the transport from
    /// board selection over a USB transport that permits tiled, mark and resident-program writes.
    /// Mark permission is checked through the user session against the main window.
    /// </summary>
    internal Mm3dCalibrationTrialRunner(Func<bool>? configurationReady = null)
        : this(configurationReady, () => LaserHardwareServiceFactory.BoardManager.ActiveBoard,
            () => CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(permitActiveTiledWrite: true,
                permitMarkWrite: true, permitResidentProgramWrite: true)),
            () => UserSession.EnsurePermission(
                UserPermission.StartMarkingTask, MainWindow.Current))
    {
        _auditFactory = CC3DMarkingAudit.TryCreate;
    }

    /// <summary>
    /// Injectable constructor: configurationReady may be null, while the other three delegates are
    /// required and rejected when null.
    /// </summary>
    internal Mm3dCalibrationTrialRunner(Func<bool>? configurationReady,
        Func<LaserBoardConnection?> boardProvider,
        Func<ICC3DUsbTransport> transportFactory,
        Func<bool> markPermission)
    {
        _configurationReady = configurationReady;
        _boardProvider = boardProvider ?? throw new ArgumentNullException(nameof(boardProvider));
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _markPermission = markPermission ?? throw new ArgumentNullException(nameof(markPermission));
    }

    public Task RunAsync(CC3DProtocolTraceDocument trace, bool preview,
        bool explicitEmissionAuthorization, CancellationToken cancellationToken) =>
        RunCoreAsync(trace, preview, explicitEmissionAuthorization, cancellationToken);

    /// <summary>
    /// Repeats always mark and count as explicitly authorized; completed receives progress from the
    /// sequence, and refresh may supply a newer trace before each copy after the first.
    /// </summary>
    public Task RunRepeatedAsync(CC3DProtocolTraceDocument trace,
        Mm3dAutoMarkOptions options, Action<long> completed,
        CancellationToken token,
        Func<CancellationToken, Task<CC3DProtocolTraceDocument>>? refresh = null) =>
        RunCoreAsync(trace, false, true, token, options, completed, refresh);

    private async Task RunCoreAsync(CC3DProtocolTraceDocument trace, bool preview,
        bool explicitEmissionAuthorization, CancellationToken cancellationToken,
        Mm3dAutoMarkOptions? automatic = null, Action<long>? completed = null,
        Func<CancellationToken, Task<CC3DProtocolTraceDocument>>? refresh = null)
    {
        // Configuration and authorization are checked before the gate is taken, so a rejected call
        // never blocks or releases the semaphore.
        if (_configurationReady?.Invoke() == false)
            throw new InvalidOperationException(
                "Activate the calibration laser scene in Parameters before a trial.");
        // Preview needs no explicit emission authorization; marking without it fails before any
        // hardware is touched.
        if (!preview && !explicitEmissionAuthorization)
            throw new UnauthorizedAccessException(
                "Each laser trial requires explicit operator authorization.");
        // Returns false at once when a trial holds the gate; a token that is already canceled
        // throws instead. The try below is entered only after acquisition, so Release matches a
        // successful wait.
        if (!await _gate.WaitAsync(0, cancellationToken))
            throw new InvalidOperationException("A calibration trial is already active.");
        try
        {
            // The user permission check runs only for marking and only once the gate is held.
            if (!preview && !_markPermission())
                throw new UnauthorizedAccessException("The current user cannot run marking trials.");
            var board = _boardProvider() ?? throw new InvalidOperationException("No active SOLROVIA board.");
            var mode = preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark;
            var laserType = LaserDeviceState.CurrentType;
            var analogPower = MainWindow.LoadCc3dAnalogPowerOutput(mode, laserType);
            var service = board.Service as SOLROVIALaserHardwareService;
            // The epoch is captured once. A reconnect, a board swap or a non-SOLROVIA service makes
            // IsCurrentConnection false for the rest of the trial.
            var connection = service?.CaptureConnectionEpoch() ?? default;
            // settings is null when no configuration has been applied; restoreCor then stays null
            // and no restore happens later. appliedRevision is compared before each repeat and
            // before a restore.
            var settings = BoardConfigProfileStore.TryGetAppliedConfiguration(
                board, out var applied, out var appliedRevision) ? applied : null;
            Mm3dCorGrid? restoreCor = null;
            // Failure to resolve the snapshot is only logged; the trial still runs but nothing
            // will be restored afterwards.
            try { restoreCor = settings?.ResolveDeviceCorrectionGrid(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or
                ArgumentException or UnauthorizedAccessException)
            {
                HardwareRuntimeLog.Write("CC3D.Calibration.RestoreSnapshotUnavailable", exception: ex);
            }
            // The snapshot is kept only when the device is recorded as holding exactly that
            // table's plan, so a restore never installs a table the device did not have before the
            // trial.
            if (restoreCor is not null)
            {
                var restorePlan = Mm3dCorrectionGridProtocol.BuildPlan(restoreCor);
                if (!CC3DAppliedCorrection.Matches(board.DevicePath, restorePlan)) restoreCor = null;
            }
            // The first-pulse suppression comes from the applied settings and is written into the
            // trace only for marking.
            if (!preview)
                trace.RuntimeFirstPulseSuppressionUs =
                    settings.GetCc3dFirstPulseSuppressionUs();
            // 1 while a first request that carries its own correction grid plan has not yet
            // produced a summary. BuildSafety reads it with Volatile, and the summary callback
            // clears it with Interlocked because that callback may run on another thread.
            int correctionPending = 0;
            // Set by the first summary observed; it gates the correction restore in the final
            // cleanup.
            bool temporaryCorrectionConfirmed = false;
            // True only with a SOLROVIA service, a valid captured epoch, the same board object
            // still active and an unchanged epoch.
            bool IsCurrentConnection()
            {
                return service is not null && connection.Valid &&
                    ReferenceEquals(board, _boardProvider()) &&
                    service.CaptureConnectionEpoch() == connection;
            }
            // Builds the request from the current trace variable, which repeats may reassign. It
            // also resets correctionPending, so it must run before BuildSafety is evaluated for
            // that request.
            CC3DExecutionRequest BuildRequest(bool reuseCorrection)
            {
                string devicePath = board.DevicePath;
                var traceDocument = trace;
                var traceMode = mode;
                var selectedLaserType = laserType;
                const uint selectedStartTimeout = 1u;
                int normalScanGuardSeconds = MainWindow
                    .ResolveNormalThreeDMarkTimeoutMilliseconds(trace);
                if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                    devicePath,
                    traceDocument,
                    traceMode,
                    selectedLaserType,
                    out var created,
                    selectedStartTimeout,
                    normalScanGuardSeconds,
                    // Only a repeat requires the correction already applied; the first request
                    // brings the trial's own table.
                    requireAppliedCorrection: reuseCorrection,
                    analogPowerOutput: analogPower,
                    builtinRedLightMode: settings?.BuiltinRedLightMode ?? false))
                {
                    throw new InvalidOperationException(
                        "The trial cannot run with this laser type and correction table.");
                }
                if (!preview)
                {
                    created.CalibrationFocus = trace.RuntimeCalibrationFocus;
                    created.CalibrationInitialPositionCompiler =
                        trace.RuntimeCalibrationInitialPositionCompiler;
                }
                // Example: the first request (reuse false) with a grid plan sets pending to 1;
                // every repeat sets it to 0.
                created.PreferMatchingTrialCorrection = !reuseCorrection;
                correctionPending = !reuseCorrection &&
                    created.DeviceCorrectionGridPlan is not null ? 1 : 0;
                if (service is not null)
                {
                    // Observations are attached first, and the summary callback is then chained:
                    // the previously attached observer runs, then the trial flags are updated.
                    service.AttachExecutionObservations(created);
                    var observeStatus = created.SummaryStatusObserved;
                    created.SummaryStatusObserved = summary =>
                    {
                        observeStatus(summary);
                        temporaryCorrectionConfirmed = true;
                        Interlocked.Exchange(ref correctionPending, 0);
                    };
                }
                return created;
            }
            // Handed to the safety transport as its gate. It fails when the service is not
            // SOLROVIA, the connection is stale, the configuration is not ready, the service is
            // unauthenticated or dump-only, or the captured safety state reports a failure for
            // this mode; a pending trial correction is passed into that check.
            bool BuildSafety()
            {
                if (board.Service is not SOLROVIALaserHardwareService || !IsCurrentConnection())
                    return false;
                if (_configurationReady?.Invoke() == false ||
                    !board.Service.IsAuthenticated || board.Service.DumpOnly) return false;
                var state = NormalThreeDCc3dSafetyState.Capture(board.Service);
                return state.GetFailureReason(
                    mode, Volatile.Read(ref correctionPending) != 0) is null;
            }
            // Each call wraps a fresh transport from the factory with BuildSafety and a
            // motion-input check; laser readiness is required only when marking.
            ICC3DUsbTransport guarded() => new CC3DTiledSafetyTransport(
                _transportFactory(), BuildSafety,
                inputs => service is not null && service.IsTiledMotionInputSafe(inputs,
                    requireLaserReady: !preview));
            // The request must exist before the first safety check, because BuildSafety reads the
            // correctionPending value that BuildRequest sets.
            var request = BuildRequest(reuseCorrection: false);
            if (!BuildSafety()) throw new InvalidOperationException("The active board or safety inputs are not ready.");
            // Lease capability follows the mode; the lease is disposed in the outer finally after
            // the executor scope ends.
            var ownership = preview ? LaserOperationCapability.Preview : LaserOperationCapability.Emission;
            if (!LaserOperationLaunchGate.TryAcquire(
                "SOLROVIA calibration trial", ownership, out var lease))
                throw new InvalidOperationException("Another hardware operation owns the board.");
            try
            {
                // The executor is disposed when this try block ends, after the inner finally has
                // stopped it and attempted the restore.
                using var executor = new CC3DHardwareExecutor(guarded, _auditFactory);
                _active = executor;
                // Canceling the caller's token stops the executor; the registration is disposed
                // before the executor.
                using var registration = cancellationToken.Register(() => executor.StopAsync());
                Exception? failure = null;
                try
                {
                    if (automatic is null)
                    {
                        await executor.ExecuteAsync(request, lease, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // The sequence invokes this delegate once per copy; copy 0 runs the
                        // initial request unchanged.
                        await Mm3dCalibrationTrialSequence.RunAsync(async (copy, token) =>
                        {
                            if (copy > 0)
                            {
                                // Before each repeat, an optional fresh trace is fetched. The
                                // connection, the applied configuration revision (only when
                                // settings existed) and the device's correction plan must all
                                // still match the first request.
                                var fresh = refresh is null ? null : await refresh(token).ConfigureAwait(false);
                                token.ThrowIfCancellationRequested();
                                if (!IsCurrentConnection() ||
                                    settings is not null &&
                                    !BoardConfigProfileStore.IsAppliedConfigurationCurrent(board, appliedRevision) ||
                                    !CC3DAppliedCorrection.Matches(
                                        board.DevicePath, request.DeviceCorrectionGridPlan))
                                    throw new InvalidOperationException(
                                        "The calibration connection or configuration changed; the repeated trial stopped.");
                                if (fresh is not null)
                                {
                                    // The fresh trace must reference the same correction table
                                    // hash (case-insensitive, two nulls counting as equal). It
                                    // inherits the original first-pulse suppression, then replaces
                                    // trace, which BuildRequest and the final restore comparison
                                    // read.
                                    if (!string.Equals(fresh.RuntimeDeviceCorrectionGrid?.SourceSha256,
                                        trace.RuntimeDeviceCorrectionGrid?.SourceSha256,
                                        StringComparison.OrdinalIgnoreCase))
                                        throw new InvalidOperationException(
                                            "The correction table changed; the repeated trial stopped.");
                                    fresh.RuntimeFirstPulseSuppressionUs =
                                        trace.RuntimeFirstPulseSuppressionUs;
                                    trace = fresh;
                                }
                                request = BuildRequest(reuseCorrection: true);
                            }
                            await executor.ExecuteAsync(request, lease, token).ConfigureAwait(false);
                        }, automatic, completed, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Recorded so the cleanup can tell success, cancellation and other failures
                    // apart; the original exception still propagates.
                    failure = ex;
                    throw;
                }
                finally
                {
                    try
                    {
                        // The executor is stopped before the correction table is touched.
                        await executor.StopAsync().ConfigureAwait(false);
                        // A restore is attempted only when a summary confirmed the trial's table,
                        // a snapshot exists and its hash differs from the trial table's hash;
                        // equal hashes mean the device already holds the operator's table.
                        if (temporaryCorrectionConfirmed && restoreCor is not null &&
                            !string.Equals(restoreCor.SourceSha256,
                                trace.RuntimeDeviceCorrectionGrid?.SourceSha256,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // A started laser must already have reached a terminal state. Restore the
                            // operator's live table outside the user's startup timeout and roll back on failure.
                            bool cleanFinish = failure is null or OperationCanceledException;
                            // The restore also requires the same connection, the trial's plan
                            // still applied, an unchanged configuration revision and a red-light
                            // preview safety state with no pending correction.
                            if (cleanFinish && IsCurrentConnection() &&
                                CC3DAppliedCorrection.Matches(
                                    board.DevicePath, request.DeviceCorrectionGridPlan) &&
                                BoardConfigProfileStore.IsAppliedConfigurationCurrent(board, appliedRevision) &&
                                NormalThreeDCc3dSafetyState.Capture(service!).GetFailureReason(
                                    CC3DExecutionMode.RedLightPreview, false) is null)
                            {
                                // The restore gets its own 20-second limit, independent of the
                                // caller's token, which may already be canceled.
                                using var restoreCts = new CancellationTokenSource(
                                    TimeSpan.FromSeconds(20));
                                try
                                {
                                    await CC3DHardwareExecutor.ApplyCorrectionAsync(
                                            board.DevicePath, restoreCor, _transportFactory, IsCurrentConnection,
                                            summary => service!.ObserveExecutionSummary(board.DevicePath, summary),
                                            false, restoreCts.Token)
                                        .ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    // The recorded applied correction is invalidated so later
                                    // checks treat the device table as unknown; the error is
                                    // wrapped with the original as inner exception.
                                    CC3DAppliedCorrection.Invalidate(board.DevicePath);
                                    throw new InvalidOperationException(
                                        "试刻已结束，但原镜头校正表未能恢复。请重新应用镜头档后再打标：" + ex.Message, ex);
                                }
                            }
                            else
                            {
                                // The device table is now unknown. A new exception is thrown only
                                // after a successful trial; after a cancellation or another
                                // failure, that original exception keeps propagating.
                                CC3DAppliedCorrection.Invalidate(board.DevicePath);
                                if (failure is null)
                                    throw new InvalidOperationException(
                                        "试刻已结束，但板卡连接或配置已改变，原镜头校正表尚未恢复。请重新应用镜头档后再打标。");
                            }
                        }
                    }
                    finally
                    {
                        // Cleared even when the restore throws, so StopAsync never reaches a
                        // disposed executor through this field.
                        _active = null;
                    }
                }
            }
            finally
            {
                lease.Dispose();
            }
        }
        finally
        {
            // Released last, after the lease, so a new trial cannot start while cleanup is still
            // running.
            _gate.Release();
        }
    }

    /// <summary>
    /// With no trial active this completes immediately without touching hardware.
    /// </summary>
    public Task StopAsync() => _active?.StopAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Start position and dot events of one spray curve; Compile's callbacks index these by curve,
    /// in the same order as the tracks built from them.
    /// </summary>
    internal sealed record NativeSprayCurve(
        CC3DNativeCalibrationDotPoint Start,
        IReadOnlyList<CC3DNativeCalibrationDotPoint> Dots);

    /// <summary>
    /// Validates settings, builds tracks and per-point proofs from the plan, collects saturation
    /// warnings and fixed focus planes, then passes a single pen group and callbacks to the trace
    /// exporter.
    /// </summary>
    internal static CC3DProtocolTraceDocument Compile(
        Mm3dWizardTrialPlan plan, Mm3dWizardTrialSettings settings, byte[] corBytes,
        double addressSpanMm, string revision, bool preview,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> transform,
        LaserPhysicalType laserType = LaserPhysicalType.Fiber1064,
        CC3DEncodedPosition? initialCommandPosition = null,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)>? nativeSamplingTransform = null,
        CC3DCalibrationFocusSettings? nativeCurveFocus = null,
        (double X, double Y, double Z)? nativeReturnTarget = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan); ArgumentNullException.ThrowIfNull(settings);
        if (!Enum.IsDefined(settings.SpeedMode))
            throw new ArgumentException("Unknown calibration speed mode.");
        // Spray applies only when marking; a preview in spray mode follows the stroke path at mark
        // speed.
        bool spray = !preview && settings.SpeedMode == Mm3dWizardSpeedMode.Spray;
        // UV in legacy power-duty mode; independent UV pulses or CW take the other timing modes
        // chosen at the end.
        bool uvPower = laserType == LaserPhysicalType.UV && settings.UvPowerDuty &&
            !settings.ContinuousWave;
        double selectedSpeed = spray ? settings.JumpSpeedMmPerSecond :
            settings.MarkSpeedMmPerSecond;
        int count = plan.Points.Count;
        // Point count must lie between 1 and 2,000,000. Power is validated only when marking with
        // a non-UV laser or with UV power-duty, because independent UV output uses a fixed 100
        // percent.
        if (count is < 1 or > 2_000_000 || settings.RepeatCount < 1 ||
            !preview && (laserType != LaserPhysicalType.UV || uvPower) &&
            (!double.IsFinite(settings.PowerPercent) || settings.PowerPercent is < 0 or > 100) ||
            !double.IsFinite(selectedSpeed) || selectedSpeed <= 0 ||
            !double.IsFinite(settings.JumpSpeedMmPerSecond) ||
            settings.JumpSpeedMmPerSecond <= 0 ||
            !double.IsFinite(settings.FrequencyKhz) || settings.FrequencyKhz <= 0)
            throw new ArgumentException("Invalid trial geometry or laser parameters.");
        if (laserType is LaserPhysicalType.CO2 or LaserPhysicalType.GreenOpticalModule)
            throw new NotSupportedException(
                "CC3D calibration output for this laser type is not implemented.");
        if (settings.ContinuousWave && laserType != LaserPhysicalType.UV)
            throw new ArgumentException("Independent CW calibration requires UV mode.");
        var cor = Mm3dCorGrid.Parse(corBytes);
        bool fiber = laserType is LaserPhysicalType.FiberMopa or
            LaserPhysicalType.Fiber1064;
        // Pulse width is skipped for UV power-duty, CW and fiber continuous PRR. Otherwise
        // non-fiber pulses must be whole microseconds of at least 1,000 ns: 1,500 ns is rejected,
        // 2,000 ns accepted.
        if (!uvPower && !settings.ContinuousWave &&
            (!fiber || !settings.FiberPrrContinuous) &&
            (!double.IsFinite(settings.PulseWidthNs) || settings.PulseWidthNs <= 0 ||
             !fiber && (settings.PulseWidthNs < 1_000 || settings.PulseWidthNs % 1_000 != 0)))
            throw new ArgumentException("Invalid CC3D trial pulse width; UV independent pulses require whole microseconds.");

        // A null delay takes its fallback; only the laser on and off delays may be negative.
        // Rounded values feed both spray and stroke tracks.
        int laserOn = ResolveDelay(settings.LaserOnDelayUs, 0, signed: true);
        int laserOff = ResolveDelay(settings.LaserOffDelayUs, 100, signed: true);
        int jump = ResolveDelay(settings.JumpDelayUs, 200);
        int poly = ResolveDelay(settings.PolygonDelayUs, 50);
        int end = ResolveDelay(settings.EndWaitUs, 0);
        var tracks = new List<LaserTrack>();
        LaserTrack? track = null;
        bool clippedGeometry = false;
        bool saturatedFocus = false;
        // Half the address span, used to flag mapped XY that falls outside the field.
        double maximumXY = addressSpanMm / 2;
        // Maps a rail Z to a single fixed focus S when every stroke reaching that rail keeps one
        // constant S; conflicting or varying strokes store null. ResolveExplicitFixedFocusDac
        // reads it.
        var fixedFocusPlanes = new Dictionary<double, short?>();
        double strokeFocusDesign = 0;
        double strokeMappedS = 0;
        Mm3dWizardTrialPoint? previousPoint = null;
        (double X, double Y, double Z)? previousMapped = null;
        bool strokeHasFixedFocus = false;
        // Command Z values produced when S is clamped to the signed 16-bit rails. Example: span
        // 100 gives -50 and about 49.998 mm.
        double minimumFocusZ = -32768 * addressSpanMm / 65536;
        double maximumFocusZ = 32767 * addressSpanMm / 65536;
        // Records, for each point on a rail, the stroke's truncated S when the whole stroke kept
        // one design Z and one mapped Z, otherwise null.
        void FinishStroke()
        {
            if (track is null) return;
            short? strokeMappedFocus = strokeHasFixedFocus
                ? (short)Math.Clamp(Math.Truncate(strokeMappedS), short.MinValue, short.MaxValue) : null;
            foreach (var transformedPoint in track.Points)
            {
                if (transformedPoint.Z != minimumFocusZ && transformedPoint.Z != maximumFocusZ) continue;
                if (!fixedFocusPlanes.TryGetValue(transformedPoint.Z, out var existing))
                    fixedFocusPlanes[transformedPoint.Z] = strokeMappedFocus;
                else if (!strokeMappedFocus.HasValue ||
                         existing != strokeMappedFocus) fixedFocusPlanes[transformedPoint.Z] = null;
            }
        }
        // Rails map exactly to -32768 and 32767; other Z values scale by 65536/span. Example: span
        // 100 and Z 10 give 6553.6.
        double FocusSignal(Pnt p) =>
            p.Z == minimumFocusZ ? -32768 : p.Z == maximumFocusZ ? 32767 : p.Z * 65536 / addressSpanMm;
        // A generated sample may be merged only when X, Y and its focus signal are finite, XY lie
        // within plus or minus half the span, and the signal fits a signed 16-bit value.
        bool CanMergeGeneratedSample(Pnt p)
        {
            double signal = FocusSignal(p);
            return double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(signal) &&
                p.X >= -addressSpanMm / 2 && p.X <= addressSpanMm / 2 &&
                p.Y >= -addressSpanMm / 2 && p.Y <= addressSpanMm / 2 &&
                signal >= short.MinValue && signal <= short.MaxValue;
        }
        IReadOnlyList<NativeSprayCurve>? sprayCurves = null;
        // One list per track and one proof per point, in the same order as the tracks and their
        // points.
        var nativeProofs = new List<List<CC3DNativeCalibrationDotPoint>>();
        if (spray)
        {
            var cornerTable = settings.SprayCornerTable;
            // With no table in the settings, the default native corner table is used, together
            // with the force and suppress reset flags.
            var cornerPolicy = new Mm3dNativeSprayCornerPolicy(
                cornerTable ?? Mm3dNativeSprayCornerPolicy.DefaultNative411.AngleTable,
                settings.SprayForceCornerReset,
                settings.SpraySuppressCornerReset);
            sprayCurves = PrepareNativeSpray(plan, settings.SprayStepMm,
                addressSpanMm, transform, nativeSamplingTransform,
                cornerPolicy);
            foreach (var curve in sprayCurves)
            {
                tracks.Add(new LaserTrack
                {
                    Points = curve.Dots.Select(p => p.CommandPositionMm).ToList(),
                    IsPointCloud = true, DotDurationMs = settings.SprayDelayMilliseconds,
                    MarkSpeed = selectedSpeed, JumpSpeed = settings.JumpSpeedMmPerSecond, Passes = settings.RepeatCount,
                    LaserOnDelay = laserOn, LaserOffDelay = laserOff, JumpDelay = jump,
                    PolyDelay = poly, MarkDelay = settings.EndWaitUs is { } endWait ? end : 100
                });
                // Saturation is judged on unclamped mapped Z for the curve start and every dot.
                saturatedFocus |= curve.Start.MappedPosition.Z is < short.MinValue or > short.MaxValue ||
                    curve.Dots.Any(p => p.MappedPosition.Z is < short.MinValue or > short.MaxValue);
            }
        }

        // In spray mode the stroke loop sees no points; the tracks already hold the curves.
        var points = spray ? Array.Empty<Mm3dWizardTrialPoint>() : (IReadOnlyList<Mm3dWizardTrialPoint>)plan.Points;
        for (int index = 0; index < points.Count; index++)
        {
            var point = points[index];
            var mapped = transform(point);
            if (!double.IsFinite(mapped.Z))
                throw new InvalidOperationException("The requested focus must be finite.");
            // Under native continuous marking with a single pass, a stroke start that repeats the
            // previous point exactly, in both design and mapped coordinates, is skipped so the
            // current track continues.
            if (plan.NativeContinuousMarkAtSharedEndpoints && plan.NativeMm3dDac && !preview &&
                settings.NativeZeroJumpBypass && settings.SpeedMode == Mm3dWizardSpeedMode.Normal &&
                settings.RepeatCount == 1 && point.StartStroke && track is not null &&
                previousPoint is not null && point.X == previousPoint.X &&
                point.Y == previousPoint.Y && point.Z == previousPoint.Z &&
                mapped.X == previousMapped!.Value.X && mapped.Y == previousMapped.Value.Y &&
                mapped.Z == previousMapped.Value.Z) continue;
            // A new track opens at each stroke start. Its capacity counts points up to the next
            // stroke start: flags T,F,F,T at index 0 give 3.
            if (point.StartStroke || track is null)
            {
                FinishStroke();
                int endpoints = 1;
                while (index + endpoints < points.Count &&
                       !points[index + endpoints].StartStroke) endpoints++;
                track = new LaserTrack
                {
                    Points = new List<Pnt>(endpoints),
                    MarkSpeed = settings.MarkSpeedMmPerSecond, JumpSpeed = settings.JumpSpeedMmPerSecond,
                    Passes = settings.RepeatCount, LaserOnDelay = laserOn,
                    LaserOffDelay = laserOff,
                    JumpDelay = jump, PolyDelay = poly, MarkDelay = settings.EndWaitUs is { } endWait ? end : 100
                };
                tracks.Add(track);
                nativeProofs.Add(new List<CC3DNativeCalibrationDotPoint>(endpoints));
            }
            // The first point of a stroke sets the reference design and mapped Z; each later point
            // must equal both for the stroke to keep a fixed focus.
            if (track.Points.Count == 0)
            {
                strokeFocusDesign = point.Z; strokeMappedS = mapped.Z;
                strokeHasFixedFocus = double.IsFinite(point.Z);
            }
            else strokeHasFixedFocus &= point.Z == strokeFocusDesign && mapped.Z == strokeMappedS;
            // Truncates toward zero: 12.7 gives 12 and -12.7 gives -12. The value is then clamped
            // to the short range and stored as millimetres through span/65536.
            double signedS = Math.Truncate(mapped.Z);
            clippedGeometry |= mapped.X < -maximumXY || mapped.X > maximumXY ||
                mapped.Y < -maximumXY || mapped.Y > maximumXY;
            saturatedFocus |= signedS is < short.MinValue or > short.MaxValue;
            double storedS = Math.Clamp(signedS, short.MinValue, short.MaxValue);
            var commandPoint = new Pnt(mapped.X, mapped.Y,
                storedS * addressSpanMm / 65536);
            track.Points.Add(commandPoint);
            // Binds the command point to its design and mapped coordinates; ClipNativeTracks and
            // the exporter callbacks rely on this pairing.
            nativeProofs[^1].Add(new CC3DNativeCalibrationDotPoint(commandPoint,
                new Pnt(point.X, point.Y, point.Z),
                new Pnt(mapped.X, mapped.Y, mapped.Z)));
            previousPoint = point;
            previousMapped = mapped;
        }
        FinishStroke();
        // Only native non-spray output is clipped here; spray curves drop out-of-range dots in
        // PrepareNativeSpray.
        if (plan.NativeMm3dDac && !spray && clippedGeometry)
            ClipNativeTracks(tracks, nativeProofs, addressSpanMm);
        if (plan.NativeMm3dDac && tracks.Count == 0)
            throw new CC3DClippedFieldEmptyException();

        // One pen group carries all tracks. Preview uses power 0 and independent UV uses 100; kHz
        // becomes Hz and ns becomes µs.
        var group = new TELVIBEXPenGroup
        {
            Label = "Calibration", SourcePenNumber = null,
            PowerPercent = preview ? 0 : laserType == LaserPhysicalType.UV && !uvPower ?
                100 : settings.PowerPercent,
            SpeedMmPerS = selectedSpeed,
            JumpSpeedMmPerS = settings.JumpSpeedMmPerSecond, FrequencyHz = settings.FrequencyKhz * 1000,
            PulseWidthUs = settings.PulseWidthNs / 1000.0, ContinuousWave = settings.ContinuousWave,
            Tracks = tracks, PointTimeMs = spray ? settings.SprayDelayMilliseconds : 0.1,
            LaserOnDelayUs = laserOn,
            EndWaitUs = end,
        };
        var warnings = new List<string>();
        // The native DAC drops geometry outside the field, while other output saturates it; the
        // warning text follows that difference.
        if (clippedGeometry)
            warnings.Add(plan.NativeMm3dDac
                ? "CALIBRATION XY CLIPPED: Only the part inside the configured scanner range is output; outside strokes are skipped."
                : "CALIBRATION XY SATURATION ACTIVE: Mapped XY exceeded the configured DAC span; output is saturated to its signed 16-bit rails.");
        if (saturatedFocus)
            warnings.Add("CALIBRATION FOCUS S SATURATION ACTIVE: Explicit integral focus S exceeded the signed 16-bit output range and was saturated.");
        Pnt? nativeReturnPoint = null; CC3DNativeCalibrationDotPoint? nativeReturnProof = null;
        // Unless a target is given, the return point is the plan's first point moved to XY 0 and
        // transformed; its S is truncated and clamped like stroke points, and its proof's source
        // is the configured home.
        if (plan.NativeMm3dDac)
        {
            var returnPoint = plan.Points[0] with { X = 0, Y = 0, StartStroke = false };
            var mappedReturn = nativeReturnTarget ?? transform(returnPoint);
            if (!double.IsFinite(mappedReturn.X) || !double.IsFinite(mappedReturn.Y) ||
                !double.IsFinite(mappedReturn.Z))
                throw new InvalidDataException("The native return position must be finite.");
            double returnS = Math.Clamp(Math.Truncate(mappedReturn.Z), short.MinValue, short.MaxValue);
            nativeReturnPoint = new Pnt(mappedReturn.X, mappedReturn.Y,
                returnS * addressSpanMm / 65536);
            nativeReturnProof = new CC3DNativeCalibrationDotPoint(
                nativeReturnPoint.Value,
                new Pnt(settings.NativeHomeXmm, settings.NativeHomeYmm, settings.NativeHomeZmm),
                new Pnt(mappedReturn.X, mappedReturn.Y, mappedReturn.Z));
        }
        var encoder = new Mm3dCalibrationPositionEncoder(
            cor, addressSpanMm, plan.NativeMm3dDac);
        // Native dot callbacks are supplied only when marking and index the spray curves or
        // nativeProofs by track. The initial XY divides native DAC values by 65535, matching
        // EncodeNativeMillimetres, and Z by 65536. Fixed focus resolves only for segments whose
        // start and end Z are equal.
        return CC3DProtocolTraceExporter.Build([group], new CC3DCompilationOptions
        {
            CancellationToken = cancellationToken,
            NativeCalibrationDotOrder = spray,
            NativeCalibrationSymmetricXy = plan.NativeMm3dDac,
            NativeCalibrationCurveFocus =
                !preview && (plan.NativeMm3dDac || spray)
                    ? nativeCurveFocus ?? new CC3DCalibrationFocusSettings(983025, 800)
                    : null,
            NativeCalibrationZeroJumpBypass =
                !preview && (plan.NativeMm3dDac || spray)
                    ? settings.NativeZeroJumpBypass : null,
            NativeCalibrationReturnPoint =
                preview ? null : nativeReturnProof,
            NativeCalibrationReturnFocusPreparation =
                !preview && plan.NativeReturnFocusPreparation,
            NativeCalibrationDotDwellMilliseconds =
                spray ? settings.SprayDelayMilliseconds : null,
            NativeCalibrationDotPulseCount = spray ? settings.SprayPulseCount : 1,
            NativeCalibrationDotIntervalMilliseconds =
                spray ? settings.SprayIntervalMilliseconds : 0,
            NativeCalibrationDotCurveStart =
                spray ? (_, index) => sprayCurves![index].Start :
                !preview && plan.NativeMm3dDac ? (_, index) => nativeProofs[index][0] : null,
            NativeCalibrationDotPoint =
                spray ? (_, i, p) => sprayCurves![i].Dots[p] :
                !preview && plan.NativeMm3dDac ? (_, i, p) => nativeProofs[i][p] : null,
            InitialSourcePositionMm = initialCommandPosition is { } start
                ? new Pnt(
                    start.X * addressSpanMm / (plan.NativeMm3dDac ? 65535.0 : 65536.0),
                    start.Y * addressSpanMm / (plan.NativeMm3dDac ? 65535.0 : 65536.0),
                    start.Z * addressSpanMm / 65536.0)
                : new Pnt(0, 0, 0),
            FinalDarkPositionMm = nativeReturnPoint,
            FinalDarkJumpSpeedMmPerS = settings.JumpSpeedMmPerSecond,
            FieldSizeMm = addressSpanMm, DeviceCorrectionGrid = cor,
            LaserType = laserType, InitialWarnings = warnings,
            FiberPrrContinuous = fiber && settings.FiberPrrContinuous,
            FiberPrrPulseWidthUs = fiber ? settings.PulseWidthNs / 1000.0 : null,
            FiberSignal = fiber && !preview
                ? new CC3DFiberSignalSettings(settings.FiberMoOpenDelayMilliseconds,
                    settings.FiberPowerLatchMicroseconds)
                : null,
            UvTimingMode = uvPower ? CC3DUvTimingMode.LegacyPowerDuty :
                settings.ContinuousWave ? CC3DUvTimingMode.IndependentCw :
                CC3DUvTimingMode.IndependentPulse,
            DeviceCorrectionProfileHash = cor.SourceSha256,
            CalibrationProfileId = revision, HostCalibrationHash = revision,
            CorrectionOwner = "CALIBRATION_SESSION__DEVICE_COR",
            EncodingProfile = "CALIBRATION_EXPLICIT_DAC_SPAN_AND_FOCUS_S",
            CalibrationReady = true, ReplayZPolicy = "SOURCE_Z_IS_DAC_EQUIVALENT_LENGTH__WIRE_Z_IS_EXPLICIT_FOCUS_S",
            MaxNonlinearSourceSegmentMm = 2 * addressSpanMm,
            EvaluatePlanarPositionMm = p => (p.X, p.Y),
            EvaluateFocusSignal = FocusSignal,
            CanMergeGeneratedSubResolutionSample = CanMergeGeneratedSample,
            CanMergeGeneratedXyBoundarySample = CanMergeGeneratedSample,
            ResolveExplicitFixedFocusDac = (start, end) => start.Z == end.Z &&
                fixedFocusPlanes.TryGetValue(start.Z, out var focus) ? focus : null,
            EncodePosition = encoder.Encode
        });
    }

    /// <summary>
    /// Scales value/span, clamped to plus or minus 0.5, by 65535 before quantizing. Example: 25 mm
    /// in a 100 mm span gives 16383.75; 80 mm clamps to 32767.5.
    /// </summary>
    internal static short EncodeNativeMillimetres(double value, double span)
    {
        if (!double.IsFinite(value) || !double.IsFinite(span) || span <= 0)
            throw new ArgumentException("A finite MM3D coordinate and positive span are required.");
        return CC3DProtocolTraceExporter.QuantizeSignedDac(
            Math.Clamp(value / span, -0.5, 0.5) * 65535, nameof(value));
    }

    /// <summary>
    /// Splits the plan into strokes at each StartStroke, samples each multi-point stroke into dots
    /// and binds every dot through transform. In native mode, dots outside the span are dropped and
    /// curves left empty are skipped, so the curve count may be lower than the stroke count.
    /// </summary>
    internal static IReadOnlyList<NativeSprayCurve> PrepareNativeSpray(
        Mm3dWizardTrialPlan plan, double stepMm, double addressSpanMm,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> transform,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)>? samplingTransform,
        Mm3dNativeSprayCornerPolicy? cornerPolicy = null)
    {
        if (!double.IsFinite(stepMm) || stepMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(stepMm), "喷点步长必须是有效正数。");
        // Without a sampling transform, sampling runs on the design XY.
        samplingTransform ??= p => (p.X, p.Y, p.Z);
        var curves = new List<NativeSprayCurve>();
        // Budget shared by all curves, reduced by each curve's dot count before out-of-range dots
        // are removed.
        int budget = 2_000_000;
        for (int i = 0; i < plan.Points.Count;)
        {
            int end = i + 1;
            while (end < plan.Points.Count && !plan.Points[end].StartStroke) end++;
            var first = plan.Points[i];
            var native = new List<Mm3dNativeSprayPoint>(end - i);
            var predictedNative = new List<Mm3dNativeSprayPoint>(end - i);
            for (int p = i; p < end; p++)
            {
                var sourcePoint = plan.Points[p];
                // Every point of a stroke must share the first point's design height and Z.
                if (sourcePoint.DesignZMm != first.DesignZMm || sourcePoint.Z != first.Z)
                    throw new InvalidDataException("A native calibration curve must be split at a design-height or focus change.");
                // Sampling uses the mapped XY with design height, while corner detection gets the
                // raw design XY from predictedNative.
                var mapped = samplingTransform(sourcePoint);
                native.Add(new Mm3dNativeSprayPoint(mapped.X, mapped.Y, sourcePoint.DesignZMm));
                predictedNative.Add(new Mm3dNativeSprayPoint(
                    sourcePoint.X, sourcePoint.Y, sourcePoint.DesignZMm));
            }
            var dots = new List<CC3DNativeCalibrationDotPoint>();
            // A one-point stroke becomes one dot at that point, without sampling.
            if (native.Count == 1)
            {
                dots.Add(At(first));
            }
            else
            {
                foreach (var sample in Mm3dNativeSpraySampler.SampleCurve(
                    native, stepMm, budget, curves.Count,
                    cornerPolicy: cornerPolicy ?? Mm3dNativeSprayCornerPolicy.DefaultNative411,
                    cornerSourcePoints: predictedNative))
                {
                    var point = sample.Position;
                    // Each sample becomes a non-starting trial point carrying the stroke's Z and
                    // Id, with the sample's Z as design height, before being mapped through
                    // transform.
                    dots.Add(At(new Mm3dWizardTrialPoint(point.X, point.Y, first.Z, first.Id,
                        false, point.Z)));
                }
            }
            if (dots.Count == 0)
                throw new InvalidDataException("The native spray curve produced no dot events.");
            budget -= dots.Count;
            if (budget < 0)
                throw new InvalidDataException("The spray pattern exceeds the CC3D point budget.");
            // The start is always computed from the stroke's first point, even when that point was
            // not sampled.
            var start = At(first);
            if (plan.NativeMm3dDac)
            {
                // Dots outside the scanner range are dropped; an out-of-range start falls back to the first kept dot.
                dots.RemoveAll(dot => !NativeFitsAddressSpan(dot));
                if (dots.Count == 0) { i = end; continue; }
                if (!NativeFitsAddressSpan(start)) start = dots[0];
            }
            curves.Add(new NativeSprayCurve(start, dots.AsReadOnly()));
            i = end;
        }

        // Maps a trial point, rejects non-finite results, and stores the truncated S clamped to
        // the 16-bit range as command Z, keeping the unclamped mapped value in the proof.
        CC3DNativeCalibrationDotPoint At(Mm3dWizardTrialPoint point)
        {
            var mapped = transform(point);
            if (!double.IsFinite(mapped.X) || !double.IsFinite(mapped.Y) ||
                !double.IsFinite(mapped.Z))
                throw new InvalidDataException("The mapped spray point must be finite.");
            double roundedS = Math.Clamp(Math.Truncate(mapped.Z),
                short.MinValue, short.MaxValue);
            return new CC3DNativeCalibrationDotPoint(
                new Pnt(mapped.X, mapped.Y, roundedS * addressSpanMm / 65536),
                new Pnt(point.X, point.Y, point.Z),
                new Pnt(mapped.X, mapped.Y, mapped.Z));
        }

        // Uses unclamped mapped XY with inclusive bounds at plus or minus half the span.
        bool NativeFitsAddressSpan(CC3DNativeCalibrationDotPoint point)
        {
            var position = point.MappedPosition;
            return Math.Abs(position.X) <= addressSpanMm / 2 &&
                   Math.Abs(position.Y) <= addressSpanMm / 2;
        }
        return curves.AsReadOnly();
    }

    /// <summary>
    /// Converts an optional microsecond delay to an int: null gives the fallback, and non-finite
    /// values or negatives for unsigned delays throw.
    /// </summary>
    internal static int ResolveDelay(double? value, int fallback,
        bool signed = false)
    {
        if (!value.HasValue) return fallback;
        if (!double.IsFinite(value.Value) || (!signed && value.Value < 0))
            throw new ArgumentException("Invalid copied pen delay.");
        // Rounds half away from zero, so 2.5 gives 3 and -2.5 gives -3; values beyond int range
        // throw OverflowException.
        return checked((int)Math.Round(value.Value, MidpointRounding.AwayFromZero));
    }
}

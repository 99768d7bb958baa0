/*
 * Runs the executor's owned board operations: output writes, input waits, test-laser runs, optical
 * captures, correction downloads and full trace executions. Most entry points check their request
 * and lease, then take `_runGate` (directly or through `RunOwnedAsync`) and publish the active
 * stop source, transport and list session under `_activeGate`, where cleanup code reads them back.
 * `ExecuteAsync` opens and authenticates the board, prepares it through
 * `PrepareNewOperationAsync`, drives the outputs dark, settles the correction grid and calls
 * `RunTraceAsync`. `RunTraceAsync` sorts trace statements into direct control frames and LIST
 * records and hands them to a Polygon or list run scope. Failures are held until cleanup has
 * darkened the outputs and released every lock.
 */
using System.Runtime.ExceptionServices;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// Checks an output write before anything is retained or sent: it must select at least one
    /// output, and a per-bit write reaches only outputs 0 to 7 (a higher output takes a whole-port
    /// write).
    /// </summary>
    internal static void ValidateOutputWrite(CC3DOutputWriteRequest request)
    {
        // Runs before any lease or gate is touched, so a malformed write never waits on
        // `_runGate`.
        ArgumentNullException.ThrowIfNull(request);
        // A zero mask is refused first, even for a whole-port write.
        if (request.Mask == 0)
            throw new ArgumentOutOfRangeException(nameof(request), "The CC3D output write selects no output.");
        // Per-bit writes keep the mask in the low byte: mask 0x0080 passes, while 0x0100 without
        // WholePort has 0x0100 & 0xFF00 nonzero and is refused.
        if (!request.WholePort && (request.Mask & 0xFF00) != 0)
            throw new NotSupportedException(
                $"A per-bit CC3D output write reaches outputs 0 to 7 only (mask 0x{request.Mask:X4}); use a whole-port write.");
    }

    /// <summary>Writes one output request under the current lease and returns its receipt.</summary>
    internal Task<CC3DOutputWriteReceipt> WriteOutputsAsync(CC3DOutputWriteRequest request, IDisposable lease, CancellationToken ct)
    {
        // The mask is checked before the device path, so a request with both faults reports the
        // mask.
        ValidateOutputWrite(request);
        if (string.IsNullOrWhiteSpace(request.DevicePath))
            throw new ArgumentException("未选择 CC3D 板卡。", nameof(request));
        // Once the scope's task exists, `RunOwnedAsync` no longer releases the gate or the stop
        // source; that is left to the worker.
        return RunOwnedAsync(lease, request.Capability, ct,
            stop => new OutputWriteLaneScope { owner = this, request = request, operationLease = lease, stop = stop }.RunAsync());
    }

    /// <summary>Waits for (or samples) the board inputs under the current lease.</summary>
    internal Task<ushort?> WaitForInputsAsync(CC3DInputWaitRequest request, IDisposable lease, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DevicePath))
            throw new ArgumentException("未选择 CC3D 板卡。", nameof(request));
        // Zero is accepted; only a negative timeout is refused.
        if (request.TimeoutMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Input timeout cannot be negative.");
        // Input waits always ask the lease for Hardware, while output writes use the capability
        // carried by the request.
        const LaserOperationCapability capability = LaserOperationCapability.Hardware;
        return RunOwnedAsync(lease, capability, ct, stop => new InputWaitInvocation
        {
            executor = this, request = request, operationLease = lease, capability = capability, stop = stop,
        }.RunAsync());
    }

    /// <summary>Runs a test-laser request with the timing its own validation gives.</summary>
    internal Task<CC3DListRunResult> TestLaserAsync(CC3DTestLaserRequest request, IDisposable lease, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // `Validate` is evaluated here, before `ExecuteAsync` checks the lease or takes the run
        // gate.
        return ExecuteAsync(request, request.Validate(), lease, ct);
    }

    /// <summary>Reads the current optical command position twice under the same checks.</summary>
    internal async Task<CC3DEncodedPosition> CaptureOpticalCommandAsync(CC3DOpticalCaptureRequest request, IDisposable lease, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The lease is authorized here for OpticalFocusPreflight. This method does not take
        // `_runGate` itself, and the lease's revocation token goes to the scope.
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.OpticalFocusPreflight, out var revoked))
            throw new UnauthorizedAccessException("The optical capture lease is no longer current.");
        return await new OpticalCaptureLaneScope
        {
            ct = ct, revoked = revoked, executor = this, request = request, operationLease = lease,
        }.RunAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a correction grid to the board outside any run: with the endpoint's table channel
    /// held (waiting for it, or refused at once when it is busy and wait is false), the board
    /// authenticated, idle and with an empty pool, the applied correction is invalidated, the
    /// grid downloaded and read back as active, and only then confirmed for this endpoint.
    /// Within an operation (a lease given) the lease must stay current with the connection, the
    /// inputs pass inputCheck before and after the board is prepared, and the board is prepared
    /// as for an explicit start, under the lease's idle recovery.
    /// </summary>
    internal static async Task ApplyCorrectionAsync(
        string devicePath,
        Mm3dCorGrid grid,
        Func<ICC3DUsbTransport> transportFactory,
        Func<bool> connectionCurrent,
        Action<CC3DSummaryStatus>? observed,
        bool wait,
        CancellationToken ct,
        IDisposable? lease = null,
        Func<ushort, bool>? inputCheck = null,
        CC3DStartRecovery? recovery = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(transportFactory);
        // With a lease, currency is the explicit-start check. Without one, a null
        // `connectionCurrent` also throws, because `?.Invoke()` yields null, which is not `true`.
        void EnsureCurrent()
        {
            if (lease is not null)
                CheckExplicitStartCurrent(connectionCurrent, lease, ct);
            else if (connectionCurrent?.Invoke() != true)
                throw new InvalidOperationException("板卡连接已改变，本次操作已取消。");
        }
        // The plan is built before any channel, lock or transport, so a grid the builder rejects
        // costs no device access.
        var plan = Mm3dCorrectionGridProtocol.BuildPlan(grid);
        EnsureCurrent();
        // Locks are taken in the same order as in `ExecuteAsync`: correction channel, then the
        // firmware device lock (2 s), then the transport. The `using` declarations release them in
        // reverse.
        using var channel = await CC3DAppliedCorrection.AcquireAsync(devicePath, ct, wait).ConfigureAwait(false);
        using var deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(devicePath, TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        using var transport = transportFactory() ?? throw new IOException("CC3D transport is unavailable.");
        // Checked again because acquiring the channel may have waited while the connection or
        // lease changed.
        EnsureCurrent();
        if (!await transport.OpenAsync(devicePath, ct).ConfigureAwait(false))
            throw new IOException("Unable to open the selected CC3D channel.");
        await DrainInitialRepliesAsync(transport, ct).ConfigureAwait(false);
        // The firmware version is kept so `Confirm` can tie the applied grid to it.
        uint firmware = await RequireRuntimeAuthorizationAsync(transport, ct).ConfigureAwait(false);
        // Without a lease the board must simply be idle. With a lease, a known idle latch may be
        // cleared by the recovery below.
        if (lease is null)
        {
            await RequireIdleBeforeConfigurationAsync(transport, ct).ConfigureAwait(false);
        }
        else
        {
            // The inputs are checked before preparation and again after it, in case the recovery
            // changed them.
            await CheckIdleRecoveryInputsAsync(transport, lease, inputCheck, EnsureCurrent, ct, null).ConfigureAwait(false);
            // Set by the callback that `PrepareNewOperationAsync` invokes just before it writes
            // the abort frame. A failure earlier than that leaves the board untouched.
            bool owned = false;
            try
            {
                // The check runs `CheckExplicitStartCurrent` on the thread pool with the
                // recovery's token. `knownFirstBoundary` is left false, so the recovery object
                // decides whether this is the first boundary.
                await PrepareNewOperationAsync(transport, recovery,
                    c => Task.Run(() => CheckExplicitStartCurrent(connectionCurrent, lease, c), c),
                    () => owned = true, ct: ct).ConfigureAwait(false);
                await CheckIdleRecoveryInputsAsync(transport, lease, inputCheck, EnsureCurrent, ct, null).ConfigureAwait(false);
            }
            catch when (owned)
            {
                // As at an explicit start: once the recovery owns the board, a failure leaves it aborted.
                try { await transport.WriteEp2Async(Frame(CC3DOpcode.Abort, W().I16(0)), CancellationToken.None).ConfigureAwait(false); }
                catch (Exception cleanup) { HardwareRuntimeLog.Write("CC3D.IdleRecovery.CleanupFailed", exception: cleanup); }
                // The cleanup abort uses `CancellationToken.None` so a cancelled operation still
                // aborts. A cleanup failure is only logged, and `throw;` rethrows the original
                // failure.
                throw;
            }
        }
        // `identityRequired` is false, so the write pointer only has to be a multiple of 10000,
        // not zero.
        await RequireEmptyCorrectionPoolAsync(transport, false, ct).ConfigureAwait(false);
        EnsureCurrent();
        // The applied correction is invalidated before the download. If the download or readback
        // fails, this endpoint stays unconfirmed, and `Confirm` later gets this generation.
        long generation = CC3DAppliedCorrection.Invalidate(devicePath);
        await DownloadCorrectionGridAsync(transport, plan, ct).ConfigureAwait(false);
        var status = await RequireCorrectionActiveAfterCommitAsync(transport, ct: ct).ConfigureAwait(false);
        observed?.Invoke(status);
        // Checked once more after the readback: a connection change during the download leaves the
        // grid unconfirmed, although `observed` has already seen the status.
        if (!connectionCurrent())
            throw new InvalidOperationException("板卡连接已改变，本次确认已失效。");
        CC3DAppliedCorrection.Confirm(devicePath, generation, plan, firmware);
    }

    /// <summary>
    /// Takes the run gate and a stop owner linked to the caller and to the lease, and hands both
    /// to a worker that releases them; if the worker never starts they are released here.
    /// </summary>
    private async Task<T> RunOwnedAsync<T>(
        IDisposable lease,
        LaserOperationCapability capability,
        CancellationToken ct,
        Func<CancellationTokenSource, Task<T>> worker)
    {
        // Cancellation while waiting here throws before anything is held, so there is nothing to
        // release.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        CancellationTokenSource? stop = null;
        Task<T>? task = null;
        try
        {
            // Disposal is checked here and again under `_activeGate`, because `Dispose` may run
            // between the two checks.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out var leaseToken))
                throw new UnauthorizedAccessException("The CC3D operation lease is no longer current.");
            // The stop source fires on either the caller's cancellation or the lease's revocation.
            stop = CancellationTokenSource.CreateLinkedTokenSource(ct, leaseToken);
            // Resets the shared active state so the previous operation's transport, list session
            // and control permissions are not seen by this one.
            lock (_activeGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _activeStop = stop;
                _activeTransport = null;
                _activeListSession = null;
                _activeControlAllowed = false;
                _activeConcurrentRotary = false;
            }
            // If the worker throws synchronously, `task` stays null and the finally block releases
            // everything.
            task = worker(stop);
        }
        finally
        {
            // `task` is null on every path that failed before the worker returned: disposed, lease
            // revoked, or the worker's own throw.
            if (task is null)
            {
                ClearBetweenSubmissionOwner(stop);
                stop?.Dispose();
                _runGate.Release();
            }
        }
        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one protocol trace on the board. Nothing is configured before the board's own
    /// authentication passes and the board is idle with an empty pool; then the correction grid is
    /// confirmed or downloaded, the outputs are driven dark, the trace's control frames are
    /// written and its LIST records run (as power batches, Polygon settings runs or a compiled
    /// stream where the trace asks for them). Every path ends with the outputs dark and the
    /// channel, device lock and run gate released.
    /// </summary>
    internal async Task<CC3DExecutionResult> ExecuteAsync(CC3DExecutionRequest request, IDisposable lease, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DevicePath))
            throw new ArgumentException("未选择 CC3D 板卡。", nameof(request));
        var trace = request.Trace ?? throw new ArgumentException("The CC3D execution has no protocol trace.", nameof(request));
        // Example: a Mark request while `IsHardwareDarkRun` is set gets forceDark, so it asks for
        // Motion capability and runs with effective mode RedLightPreview.
        bool forceDark = request.Mode == CC3DExecutionMode.RotaryConcurrentDarkRun || MarkPipelineTimingLog.IsHardwareDarkRun;
        var capability = request.Mode == CC3DExecutionMode.Mark && !forceDark
            ? LaserOperationCapability.Mark : LaserOperationCapability.Motion;
        // The lease is checked before waiting on the run gate, so a stale lease never queues.
        EnsureCurrentOperationLease(lease, capability, ct);
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        // Unlike `RunOwnedAsync`, this stop source is linked only to the caller's token; the lease
        // is rechecked explicitly instead.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = stop.Token;
        // `darkStreaming` needs all three: forced dark, a finite streamed job and a runtime binary
        // stream.
        var scope = new ExecutionScope
        {
            executor = this,
            request = request,
            operationLease = lease,
            capability = capability,
            stop = stop,
            cancellationToken = token,
            safetyFailures = new OwnedSafetyFailures(),
            binaryStream = trace.RuntimeBinaryStream,
            analog = request.AnalogPowerOutput,
            forceDark = forceDark,
            darkStreaming = forceDark && request.StreamFiniteJob && trace.RuntimeBinaryStream is not null,
            concurrentRotary = request.ConcurrentRotaryMotion is not null,
            effectiveMode = forceDark ? CC3DExecutionMode.RedLightPreview : request.Mode,
        };
        // The audit may be null; every audit use below is null-conditional.
        scope.audit = _auditFactory is null ? CC3DMarkingAudit.TryCreate(request) : _auditFactory(request);
        IDisposable? channel = null;
        CC3DFirmwareDeviceLock? deviceLock = null;
        Exception? failure = null;
        CC3DListRunResult? run = null;
        uint firmware = 0;
        bool controlled = false;
        try
        {
            try
            {
                lock (_activeGate)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    _activeStop = stop;
                    _activeTransport = null;
                    _activeListSession = null;
                    _activeControlAllowed = false;
                    _activeConcurrentRotary = false;
                    // The Fiber mode bit is kept only for a non-mark run using the built-in red
                    // light. The finally block reads it back as the dark flags.
                    _activePreviewDarkModeFlags = scope.effectiveMode != CC3DExecutionMode.Mark && request.UseBuiltinFiberRedLight
                        ? FiberModeBit : null;
                }
                channel = await CC3DAppliedCorrection.AcquireAsync(request.DevicePath, token).ConfigureAwait(false);
                deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(request.DevicePath, TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                ICC3DUsbTransport inner = _transportFactory() ?? throw new IOException("CC3D transport is unavailable.");
                // The safety wrapper is outermost, so audited writes also pass through it and
                // record into the shared `safetyFailures`.
                scope.transport = OwnedSafetyTransport.Wrap(
                    scope.audit is null ? inner : new CC3DMarkingAuditTransport(inner, scope.audit), scope.safetyFailures);
                // The transport is published before it is opened, so the active state already
                // refers to it during open and authorization.
                lock (_activeGate) _activeTransport = scope.transport;
                if (!await scope.transport.OpenAsync(request.DevicePath, token).ConfigureAwait(false))
                    throw new IOException("Unable to open the selected CC3D channel.");
                await DrainInitialRepliesAsync(scope.transport, token).ConfigureAwait(false);
                firmware = await RequireRuntimeAuthorizationAsync(scope.transport, token).ConfigureAwait(false);
                // A firmware mismatch is refused before any preparation or write.
                if (request.ExpectedFirmwareVersion is { } expectedFirmware && expectedFirmware != firmware)
                    throw new CC3DProtocolException("The connected CC3D firmware differs from the requested version.");
                // The currency check runs synchronously. Once the recovery reaches its abort, the
                // owned callback marks the safety failures as owned.
                await PrepareNewOperationAsync(
                    scope.transport,
                    CC3DStartRecovery.ForLease(lease, request.DevicePath),
                    c => { EnsureCurrentOperationLease(lease, capability, c); return Task.CompletedTask; },
                    () => scope.safetyFailures.Owned = true,
                    scope.audit,
                    token).ConfigureAwait(false);
                // The pool is checked before the idle status. That status is kept to decide
                // whether a blank correction is needed first.
                await RequireEmptyCorrectionPoolAsync(scope.transport, false, token).ConfigureAwait(false);
                var initialStatus = await RequireIdleBeforeConfigurationAsync(scope.transport, token).ConfigureAwait(false);
                if (scope.concurrentRotary)
                    await RequireRotaryEngineIdleAsync(scope.transport, token).ConfigureAwait(false);
                EnsureCurrentOperationLease(lease, capability, token);
                // From here on the cleanup drives the outputs dark.
                controlled = true;
                // Owned is set even when no recovery ran, because from here on every write is this
                // run's responsibility.
                scope.safetyFailures.Owned = true;
                lock (_activeGate)
                {
                    _activeControlAllowed = true;
                    _activeConcurrentRotary = scope.concurrentRotary;
                }
                // A dark write that fails returns false; the failure recorded by the safety
                // wrapper is thrown.
                if (!await WriteDarkGatesAsync(scope.transport, _activePreviewDarkModeFlags, force: true).ConfigureAwait(false))
                    throw scope.safetyFailures.CreateException()!;
                // An applied correction must already match this plan and firmware. Otherwise the
                // grid is invalidated, initialized blank when the status showed CorrectionInvalid,
                // downloaded, read back as active and only then confirmed.
                bool useAppliedCorrection = request.RequireAppliedCorrection;
                if (useAppliedCorrection)
                    CC3DAppliedCorrection.Require(request.DevicePath, request.DeviceCorrectionGridPlan, firmware);
                else
                {
                    long generation = CC3DAppliedCorrection.Invalidate(request.DevicePath);
                    await InitializeBlankLegacyCorrectionAsync(scope.transport, initialStatus, scope.audit, token).ConfigureAwait(false);
                    await DownloadCorrectionGridAsync(scope.transport, request.DeviceCorrectionGridPlan, token).ConfigureAwait(false);
                    await RequireCorrectionActiveAfterCommitAsync(scope.transport, scope.audit, token).ConfigureAwait(false);
                    CC3DAppliedCorrection.Confirm(request.DevicePath, generation, request.DeviceCorrectionGridPlan, firmware);
                }
                // Frames from the rotary diagnostic accumulate in `scope.framesWritten` and are
                // added to the run's own count in the result.
                if (scope.concurrentRotary)
                    scope.framesWritten += await RunConcurrentRotaryDiagnosticAsync(
                        scope.transport, request.ConcurrentRotaryMotion!, token, scope.audit).ConfigureAwait(false);
                run = await RunTraceAsync(scope, trace, firmware, useAppliedCorrection).ConfigureAwait(false);
                // The final rotary pulse count is required only after a completed run; an
                // incomplete run stops the rotary in cleanup instead.
                if (scope.concurrentRotary && run.Completed)
                    await RequireRotaryOutputCountAsync(scope.transport, request.ConcurrentRotaryMotion!.ExpectedFinalOutputPulseCount,
                        scope.audit, "rotary_final_output_count", token).ConfigureAwait(false);
                // Retaining the origin return and returning immediately exclude each other. The
                // immediate return also needs an origin, a runtime grid, and a
                // `ReturnOriginRequested` that does not say false (a null delegate counts as yes).
                if (run.Completed && request.RetainOriginReturnBetweenSubmissions)
                {
                    var context = CaptureBetweenSubmissionOriginReturn(request, lease, capability, scope.audit?.FilePath, xyOnly: false);
                    lock (_activeGate) _betweenSubmissionOriginReturn = context is null ? null : context with { FirmwareVersion = firmware };
                }
                else if (run.Completed && request.ReturnOriginOnCompletion && request.StopOrigin is { } origin &&
                    request.ReturnOriginRequested?.Invoke() != false && trace.RuntimeDeviceCorrectionGrid is { } grid)
                {
                    try
                    {
                        // A null `CanReturnOrigin` allows the move.
                        await MoveDarkPositionAsync(scope.transport, origin, grid, request.CanReturnOrigin ?? (() => true),
                            scope.audit, "origin_return_confirmed", token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed origin return is reported but does not fail the completed run.
                        // Cancellation still reaches the outer catch.
                        request.OriginReturnFailed?.Invoke(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is held rather than thrown so the finally block can darken and
                // release first. It is rethrown with its original stack below.
                failure = ex;
                // Any non-cancellation failure after the transport existed may have left the grid
                // in doubt, so the applied correction is invalidated.
                if (scope.transport is not null && ex is not OperationCanceledException)
                    CC3DAppliedCorrection.Invalidate(request.DevicePath);
                if (ex is IOException or TimeoutException)
                    request.TransportFailureObserved?.Invoke(ex);
            }
        }
        finally
        {
            // Awaited without a token so that cleanup itself cannot be cancelled.
            await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                CC3DListSession? session;
                bool ownsPolygon;
                uint? darkFlags;
                // Session, Polygon ownership and dark flags are snapshotted under the lock and
                // used after it.
                lock (_activeGate)
                {
                    session = _activeListSession;
                    ownsPolygon = ReferenceEquals(_polygonConfigurationOwner, stop);
                    darkFlags = _activePreviewDarkModeFlags;
                }
                // Outputs are driven dark only once this run took control and the transport is
                // still open. A failure before `controlled` leaves the board as preparation left
                // it.
                if (controlled && scope.transport?.IsOpen == true)
                {
                    // A completed run counts as stopped. Otherwise the session is stopped, and it
                    // counts as stopped only when no wire state is uncertain. Stop errors are
                    // recorded, not thrown.
                    bool listStopped = run?.Completed == true;
                    if (!listStopped && session is not null)
                    {
                        try { await session.StopAsync(CancellationToken.None).ConfigureAwait(false); listStopped = !session.HasUncertainWire; }
                        catch (Exception ex) { scope.safetyFailures.RecordCleanup(ex); }
                    }
                    if (scope.concurrentRotary && run?.Completed != true)
                        await StopConcurrentRotaryAsync(scope.transport).ConfigureAwait(false);
                    // The dark write is told whether the list is known stopped and whether this
                    // run owns the Polygon configuration.
                    await WriteDarkGatesAsync(scope.transport, darkFlags, listStopped, ownsPolygon).ConfigureAwait(false);
                }
                lock (_activeGate)
                {
                    // The Polygon owner is cleared only if it is still this run's stop source.
                    if (ReferenceEquals(_polygonConfigurationOwner, stop)) _polygonConfigurationOwner = null;
                    _activePreviewDarkModeFlags = null;
                }
                ClearBetweenSubmissionOwner(stop);
                // Each disposal has its own try, so one failure does not skip the rest; their
                // errors join the safety failures.
                try { scope.transport?.Dispose(); }
                catch (Exception ex) { scope.safetyFailures.RecordCleanup(ex); }
                try { deviceLock?.Dispose(); }
                catch (Exception ex) { scope.safetyFailures.RecordCleanup(ex); }
                channel?.Dispose();
            }
            finally
            {
                // The shutdown gate is released before the run gate, and both are released even if
                // cleanup threw.
                _shutdownGate.Release();
                _runGate.Release();
            }
            // A safety failure invalidates the correction. It becomes the failure, or it is
            // attached to an existing one under a Data key.
            if (scope.safetyFailures.CreateException() is { } safety)
            {
                CC3DAppliedCorrection.Invalidate(request.DevicePath);
                if (failure is null) failure = safety;
                else failure.Data["CC3D.Optical.StopFailure"] = safety;
            }
            if (failure is not null)
            {
                scope.audit?.Write("execution_failed", null, failure);
                // Failures carry the audit file path in their Data so callers can find the
                // evidence.
                if (scope.audit is not null) failure.Data["CC3D.Marking.EvidencePath"] = scope.audit.FilePath;
            }
            else
                scope.audit?.Write("execution_completed", new { run?.Completed, run?.StartRequests, physicalOutputVerified = false });
            scope.audit?.Dispose();
        }
        // Rethrows the held failure with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return new CC3DExecutionResult
        {
            FramesWritten = scope.framesWritten + run!.FramesWritten,
            RecordsWritten = run.RecordsWritten,
            StartRequests = run.StartRequests,
            FirmwareVersion = firmware,
            MarkEnded = run.Completed,
            CompletedCopies = run.CompletedCopies,
            ExplicitDynamicFocusZ = run.Completed && trace.Statements
                .Where(s => s.Opcode is 0x3C or 0x3E).All(s => s.ZDac.HasValue),
            Mode = scope.effectiveMode,
        };
    }

    /// <summary>
    /// Writes the trace's control frames (the delays at once, the galvo control mode as an
    /// exchange, a Fiber timing frame at the start) and runs its LIST records. The segment, mode
    /// and start frames of the trace are the list session's own. A calibration trace is first
    /// bound to the board's current command position and its focus preparation put ahead of the
    /// records.
    /// </summary>
    private async Task<CC3DListRunResult> RunTraceAsync(ExecutionScope scope, CC3DProtocolTraceDocument trace, uint firmware, bool useAppliedCorrection)
    {
        var token = scope.cancellationToken;
        var request = scope.request;
        var executionTrace = trace;
        CC3DCalibrationFocusPreludePlan? calibrationFocus = null;
        // A calibration trace is recompiled from the board's current command position. Its focus
        // prelude runs from that position to the Z of the first calibration jump.
        if (request.CalibrationFocus is { } focus)
        {
            var initial = await ReadOpticalCommandPositionAsync(scope.transport, token).ConfigureAwait(false);
            var compiler = request.CalibrationInitialPositionCompiler ?? trace.RuntimeCalibrationInitialPositionCompiler
                ?? throw new InvalidDataException("A calibration trace needs its initial-position compiler.");
            executionTrace = compiler(initial);
            ValidateCalibrationRecompile(trace, executionTrace, initial);
            calibrationFocus = CC3DCalibrationFocusPrelude.Build(initial, InitialCalibrationJumpEnd(executionTrace).Z,
                focus.SpeedDacPerSecond, focus.DelayMicroseconds, firstNativeEvent: true,
                zeroJumpBypass: executionTrace.NativeCalibrationZeroJumpBypass ?? true);
        }
        byte[]? fiberTimingFrame = null;
        var records = new List<CC3DListCommand>();
        // Prelude records go ahead of every trace record.
        if (calibrationFocus is not null) records.AddRange(calibrationFocus.Records);
        foreach (var statement in executionTrace.Statements)
        {
            token.ThrowIfCancellationRequested();
            switch (statement.Opcode)
            {
                // Delay frames are written immediately, not queued as LIST records.
                case (byte)CC3DOpcode.LaserSetDelays or (byte)CC3DOpcode.GalvoSetScannerDelays:
                    scope.framesWritten += await WriteAsync(scope.transport, statement.CopyFrame(), token).ConfigureAwait(false);
                    break;
                case (byte)CC3DOpcode.GalvoSetControlMode:
                    byte[] reply = await ExchangeAsync(scope.transport, statement.CopyFrame(), token).ConfigureAwait(false);
                    CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.GalvoSetControlMode, reply, reply.Length);
                    // The exchange counts as two frames toward `framesWritten`.
                    scope.framesWritten += 2;
                    break;
                case (byte)CC3DOpcode.LaserSetTimingExtra:
                    // The Fiber timing frame is kept for the run scopes rather than sent here; a
                    // later one replaces an earlier one.
                    fiberTimingFrame = statement.CopyFrame();
                    break;
                // Execute, mode and buffer-select frames are dropped because the list session
                // sends its own.
                case (byte)CC3DOpcode.ExecuteCurrentList or (byte)CC3DOpcode.SetListMode or (byte)CC3DOpcode.SelectListBuffer:
                    break;
                default:
                    records.Add(CC3DListProtocol.FromCompiledFrame(statement.CopyFrame(), 1));
                    break;
            }
        }
        var listSession = new CC3DListSession(scope.transport);
        scope.listSession = listSession;
        // Published so that the finally block in `ExecuteAsync` can stop this session if the run
        // fails.
        lock (_activeGate) _activeListSession = listSession;
        ushort? uniformDelay = executionTrace.UniformPolygonDelayMicroseconds;
        // Without a uniform Polygon delay, the records are split into Polygon settings runs, or
        // streamed when a binary stream exists.
        if (uniformDelay is null)
        {
            var polygon = new PolygonRunScope
            {
                execution = scope,
                executionTrace = executionTrace,
                calibrationFocus = calibrationFocus,
                fiberTimingFrame = fiberTimingFrame,
                useAppliedCorrection = useAppliedCorrection,
                firmwareVersion = firmware,
            };
            if (scope.binaryStream is not null)
                return await polygon.RunBinaryPolygonAsync().ConfigureAwait(false);
            polygon.settingRuns = CC3DPolygonDelayPlanner.Build(records, executionTrace.Statements, null, scope.analog is not null);
            // Powers are split whenever the planner returned more than one settings run.
            polygon.splitPowers = polygon.settingRuns.Count > 1;
            return await polygon.RunPolygonRunsAsync().ConfigureAwait(false);
        }
        // With no analog output, or with a binary stream, all records form one batch at power 0.
        // Otherwise the analog planner splits them by power.
        IReadOnlyList<CC3DAnalogPowerBatch> batches = scope.analog is null || scope.binaryStream is not null
            ? [new CC3DAnalogPowerBatch(0, records)]
            : CC3DAnalogPowerPlanner.Build(records, executionTrace.Statements);
        var list = new ListRunScope
        {
            execution = scope,
            executionTrace = executionTrace,
            calibrationFocus = calibrationFocus,
            fiberTimingFrame = fiberTimingFrame,
            splitPowers = batches.Count > 1,
            useAppliedCorrection = useAppliedCorrection,
            firmwareVersion = firmware,
            activePolygonDelay = uniformDelay.Value,
            completionTimeoutMilliseconds = request.CompletionTimeoutMilliseconds,
            lastPreviewJump = request.PositionPreviewAtFirstPoint ? LastPreviewJump(executionTrace, request.PreviewXyOnly) : -1,
        };
        // A binary stream bypasses the batches and streams blocks with the scope's final timeout.
        if (scope.binaryStream is not null)
            return await listSession.RunBlocksAsync(scope.binaryStream.ReadBlocks(token), list.CreateListOptions(),
                scope.forceDark, scope.FinalTimeoutMillisecondsAsync, token).ConfigureAwait(false);
        CC3DListRunResult? total = null;
        for (list.analogBatchIndex = 0; list.analogBatchIndex < batches.Count; list.analogBatchIndex++)
        {
            list.analogPower = batches[list.analogBatchIndex].PowerPercent;
            var one = await listSession.RunAsync(batches[list.analogBatchIndex].Commands, list.CreateListOptions(), token).ConfigureAwait(false);
            // An incomplete batch ends the run, returning that batch's result rather than the
            // running total.
            if (!one.Completed) return one;
            list.completedFirstRun = true;
            // Counts are summed across batches, but copies take the maximum: two batches each
            // reporting one copy give `CompletedCopies` 1.
            total = total is null ? one : new CC3DListRunResult(total.FramesWritten + one.FramesWritten,
                total.RecordsWritten + one.RecordsWritten, total.RecordsSubmitted + one.RecordsSubmitted,
                total.StartRequests + one.StartRequests, true)
            {
                UsbFramesWritten = total.UsbFramesWritten + one.UsbFramesWritten,
                CompletedCopies = Math.Max(total.CompletedCopies, one.CompletedCopies),
            };
        }
        return total!;
    }

    /// <summary>The last dark 3D jump before the first mark, where a preview starts; -1 when there is none.</summary>
    private static int LastPreviewJump(CC3DProtocolTraceDocument trace, bool xyOnly)
    {
        // The scan stops at the first 0x31 or 0x3E statement. It keeps the last 0x3C whose LaserOn
        // is not true (null counts as dark) and has X, Y and, unless `xyOnly`, Z. Example: dark
        // 0x3C with XYZ, dark 0x3C with XY only, then 0x3E gives 0, or 1 with `xyOnly`.
        int last = -1;
        for (int index = 0; index < trace.Statements.Count; index++)
        {
            var statement = trace.Statements[index];
            if (statement.Opcode is 0x31 or 0x3E) break;
            if (statement.Opcode == 0x3C && statement.LaserOn != true && statement.XDac.HasValue &&
                statement.YDac.HasValue && (xyOnly || statement.ZDac.HasValue))
                last = index;
        }
        return last;
    }
}

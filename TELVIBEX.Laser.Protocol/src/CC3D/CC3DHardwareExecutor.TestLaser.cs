/*
 * Runs one test-laser operation on a CC3D board along one of four paths: an analog-only hold, a
 * fiber signal-sequence list, a continuous loop, or a single timed list. _runGate serializes runs.
 * The transport, the stop source and the list session are published under _activeGate so that
 * other members of the class can reach the active run. Authorization, idle state, an empty
 * correction pool and the operation lease are checked before the run takes ownership of safety.
 * After that point the finally block drives the gates dark and zeroes the DA outputs, collecting
 * any cleanup errors in an OwnedSafetyFailures instance.
 */
using System.Security.Cryptography;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// Only the two list paths return a result. The analog-only and continuous paths loop until
    /// cancellation or a failed check, so they always end with an exception.
    /// </summary>
    public async Task<CC3DListRunResult> ExecuteAsync(
        CC3DTestLaserRequest request,
        (uint SkyWriting, uint Grid, uint Laser) timing,
        IDisposable lease,
        CancellationToken token)
    {
        // The wait happens before the try, so the release in the inner finally follows only a
        // successful wait.
        await _runGate.WaitAsync(token).ConfigureAwait(false);
        // The audit may be null, so every audit call is null-conditional. It is disposed in the
        // outermost finally, after the end record is written.
        CC3DMarkingAudit? audit = CC3DMarkingAudit.TryCreateTestLaser(request);
        try
        {
            // From here on, token is the linked token. Both caller cancellation and cancelling
            // stop, which is published as _activeStop, end every wait below. Because stop lives
            // until this try block ends, the end audit can still read its state.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            token = stop.Token;
            ICC3DUsbTransport? transport = null;
            CC3DFirmwareDeviceLock? deviceLock = null;
            CC3DListSession? listSession = null;
            // This flag decides whether the finally block touches the hardware. It turns true only
            // after every pre-run check has passed.
            var ownedSafety = false;
            var completed = false;
            // The same failures instance is shared with the OwnedSafetyTransport wrapper and with
            // the cleanup code, so errors from both end up in one aggregate.
            var failures = new OwnedSafetyFailures();
            Exception? primaryFailure = null;
            try
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                CC3DHardwareExecutor.EnsureCurrentOperationLease(
                    lease, LaserOperationCapability.Test, token);
                deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(
                    request.DevicePath,
                    TimeSpan.FromSeconds(5),
                    token).ConfigureAwait(false);
                // The wrappers nest as factory transport, then the analog hold guard (analog-only
                // runs only), then the audit transport (only when auditing), with
                // OwnedSafetyTransport outermost.
                ICC3DUsbTransport inner = _transportFactory();
                if (request.AnalogOnly)
                {
                    inner = new CC3DAnalogHoldGuardTransport(inner);
                }
                transport = OwnedSafetyTransport.Wrap(
                    audit is not null ? new CC3DMarkingAuditTransport(inner, audit) : inner,
                    failures);
                // The transport and stop source are published before the open call, so the active
                // run can be reached while it is still connecting.
                lock (_activeGate)
                {
                    _activeTransport = transport;
                    _activeStop = stop;
                }
                // A failed open throws while ownedSafety is still false, so cleanup does not write
                // to an endpoint that never opened.
                if (!await transport.OpenAsync(request.DevicePath, token).ConfigureAwait(false))
                {
                    throw new IOException("无法打开 CC3D USB 端点。");
                }
                // Stale replies are drained first so that the authorization, idle and
                // correction-pool queries read answers to their own requests.
                await DrainInitialRepliesAsync(transport, token).ConfigureAwait(false);
                _ = await RequireRuntimeAuthorizationAsync(transport, token).ConfigureAwait(false);
                _ = await RequireIdleBeforeConfigurationAsync(transport, token).ConfigureAwait(false);
                await RequireEmptyCorrectionPoolAsync(
                    transport, false, token).ConfigureAwait(false);
                // The lease is checked again because the exchanges above may have taken time.
                CC3DHardwareExecutor.EnsureCurrentOperationLease(
                    lease, LaserOperationCapability.Test, token);
                // From this point on, a failure anywhere triggers dark gates, DAC and DA zeroing
                // in the finally block.
                ownedSafety = true;
                failures.Owned = true;
                lock (_activeGate)
                {
                    _activeControlAllowed = true;
                }
                // The dark gates are forced before any output is configured. A false result means
                // the wrapper has recorded failures, which are thrown as the collected exception.
                if (!await WriteDarkGatesAsync(
                    transport, null, force: true).ConfigureAwait(false))
                {
                    throw failures.CreateException();
                }
                // Both DA channels are zeroed before any mode is chosen, so a run never starts
                // from leftover voltages.
                if (request.AnalogPowerOutput is not null)
                {
                    await WriteAnalogPairAsync(
                        transport, 0, 0, token).ConfigureAwait(false);
                }
                // A dark run still executes its whole sequence, but with zero power codes and
                // without LaserEnable. An explicit request, the global dark-run switch, or 0 %
                // power each make the run dark.
                bool dark = request.DarkVerification
                    || MarkPipelineTimingLog.IsHardwareDarkRun
                    || request.PowerPercent == 0;
                if (request.AnalogOnly)
                {
                    await CheckTestInputsAsync(transport, request, token).ConfigureAwait(false);
                    // In analog-only mode the standby timing carries the sky-writing value and a
                    // zero, and the DAC output is set to 0 before the idle check.
                    await WriteAsync(transport, Frame(
                        CC3DOpcode.LaserSetStandbyTiming,
                        W().U32(timing.SkyWriting).U32(0)), token).ConfigureAwait(false);
                    await WriteAsync(transport, Frame(
                        CC3DOpcode.DacWriteOutput, W().U16(1).U16(0)), token).ConfigureAwait(false);
                    await RequireIdleBeforeConfigurationAsync(transport, token).ConfigureAwait(false);
                    CC3DHardwareExecutor.EnsureCurrentOperationLease(
                        lease, LaserOperationCapability.Test, token);
                    // When the run is not dark, AnalogPowerOutput must be set, because its Code
                    // method supplies the codes for channels 2 and 3.
                    ushort analog2 = dark
                        ? (ushort)0
                        : request.AnalogPowerOutput!.Code(2, request.PowerPercent);
                    ushort analog3 = dark
                        ? (ushort)0
                        : request.AnalogPowerOutput!.Code(3, request.PowerPercent);
                    await WriteAnalogPairAsync(
                        transport, analog2, analog3, token).ConfigureAwait(false);
                    // The callback receives the codes that were actually written, not the
                    // requested percentage.
                    request.AnalogOutputCodesApplied?.Invoke(analog2, analog3);
                    audit?.Write("test_laser_analog_hold_started", new
                    {
                        dark,
                        laserGateEnabled = false,
                        prrHighMicroseconds = 0,
                        listStarted = false,
                        physicalVoltageVerified = false
                    });
                    // The board is polled about every 50 ms. The loop has no break, so it ends
                    // only through cancellation (for example in Task.Delay), a lease failure or a
                    // failed input or idle check.
                    while (true)
                    {
                        CC3DHardwareExecutor.EnsureCurrentOperationLease(
                            lease, LaserOperationCapability.Test, token);
                        await CheckTestInputsAsync(
                            transport, request, token).ConfigureAwait(false);
                        CC3DSummaryStatus analogHoldSummary = await RequireIdleBeforeConfigurationAsync(
                            transport, token).ConfigureAwait(false);
                        request.SummaryStatusObserved?.Invoke(analogHoldSummary);
                        // The update delegate is read again on each pass. A null delegate keeps
                        // the current codes, while a delegate that returns null throws
                        // ArgumentException.
                        Func<CC3DAnalogPowerOutput?>? update = request.AnalogPowerOutputUpdate;
                        if (update is not null)
                        {
                            CC3DAnalogPowerOutput next = update()
                                ?? throw new ArgumentException("DA 电压参数缺失。");
                            next.Validate();
                            ushort next2 = dark ? (ushort)0 : next.Code(2, request.PowerPercent);
                            ushort next3 = dark ? (ushort)0 : next.Code(3, request.PowerPercent);
                            // Codes are written only when they change. A dark run always computes
                            // 0, so it never rewrites them.
                            if (next2 != analog2 || next3 != analog3)
                            {
                                token.ThrowIfCancellationRequested();
                                await WriteAnalogPairAsync(
                                    transport, next2, next3, token).ConfigureAwait(false);
                                analog2 = next2;
                                analog3 = next3;
                                request.AnalogOutputCodesApplied?.Invoke(analog2, analog3);
                            }
                        }
                        await Task.Delay(50, token).ConfigureAwait(false);
                    }
                }
                // This path runs a single list built by BuildFiberTestSignalRecords and returns
                // its result.
                if (request.UsesFiberSignalSequence)
                {
                    listSession = new CC3DListSession(transport);
                    lock (_activeGate)
                    {
                        _activeListSession = listSession;
                    }
                    CC3DListRunResult fiberResult = await listSession.RunAsync(
                        BuildFiberTestSignalRecords(request, timing, dark),
                        new CC3DListSessionOptions
                        {
                            Mode = CC3DListMode.Single,
                            DiscardOwnedQueue = true,
                            RequireValidCorrection = false,
                            PollIntervalMilliseconds = 50,
                            CompletionTimeoutMilliseconds = checked((int)(
                                42_949_672d +
                                Math.Ceiling(request.FiberMoOpenDelayMilliseconds) +
                                Math.Ceiling(request.FiberPowerLatchMicroseconds / 1000d) * 2d +
                                30_000d)),
                            InputSafetyCheck = request.InputSafetyCheck,
                            BeforeFirstRecord = async cancellationToken =>
                            {
                                // Power is scaled to 0–1023 and rounded away from zero. For
                                // example, 50 % gives 511.5, which becomes 512; a dark run sends
                                // 0.
                                await WriteAsync(
                                    transport,
                                    Frame((CC3DOpcode)0xAE,
                                        W().U16(1).U16(dark
                                            ? (ushort)0
                                            : (ushort)Math.Round(
                                                request.PowerPercent * 1023d / 100d,
                                                MidpointRounding.AwayFromZero))),
                                    cancellationToken).ConfigureAwait(false);
                                _ = await RequireIdleBeforeConfigurationAsync(
                                    transport, cancellationToken).ConfigureAwait(false);
                                await CheckTestInputsAsync(
                                    transport, request, cancellationToken).ConfigureAwait(false);
                                CC3DHardwareExecutor.EnsureCurrentOperationLease(
                                    lease, LaserOperationCapability.Test, cancellationToken);
                                // LaserEnable is sent only after the power frame, the idle check,
                                // the input check and the lease check have all passed, and never
                                // for a dark run.
                                if (!dark)
                                {
                                    await WriteAsync(transport, Frame(
                                        CC3DOpcode.LaserEnable, W().U16(1)), cancellationToken).ConfigureAwait(false);
                                }
                                audit?.Write("test_laser_continuous_started",
                                    new { dark });
                            },
                            BeforeFirstStart = async cancellationToken =>
                            {
                                // The inputs are checked on both sides of the idle query, so a
                                // change during that query still stops the start.
                                await CheckTestInputsAsync(
                                    transport, request, cancellationToken).ConfigureAwait(false);
                                _ = await RequireIdleBeforeConfigurationAsync(
                                    transport, cancellationToken).ConfigureAwait(false);
                                await CheckTestInputsAsync(
                                    transport, request, cancellationToken).ConfigureAwait(false);
                            },
                            Progress = p =>
                            {
                                // Raw state bytes go to the control-input observer only when the
                                // summary reports an input signal error.
                                request.SummaryStatusObserved?.Invoke(p.Status);
                                if (p.SummaryStatus.InputSignalError)
                                {
                                    request.ControlInputStatusObserved?.Invoke(
                                        p.SummaryStatus.RawStateByte);
                                }
                            }
                        },
                        token).ConfigureAwait(false);
                    // Recording completion lets the finally block skip StopAsync for a list that
                    // has already finished.
                    completed = fiberResult.Completed;
                    return fiberResult;
                }
                if (request.Continuous)
                {
                    // ConfigureTestLaserAsync receives the shared failures instance and the dark
                    // flag before power is set.
                    await ConfigureTestLaserAsync(
                        transport,
                        request,
                        timing,
                        lease,
                        failures,
                        dark,
                        token).ConfigureAwait(false);
                    // This uses the same 0–1023 scaling as above. The checked cast throws
                    // OverflowException if the code would exceed 65535.
                    await WriteAsync(
                        transport,
                        Frame((CC3DOpcode)0xAE, W().U16(1).U16(dark
                            ? (ushort)0
                            : checked((ushort)Math.Round(
                                request.PowerPercent * 1023d / 100d,
                                MidpointRounding.AwayFromZero)))),
                        token).ConfigureAwait(false);
                    _ = await RequireIdleBeforeConfigurationAsync(transport, token).ConfigureAwait(false);
                    await CheckTestInputsAsync(
                        transport, request, token).ConfigureAwait(false);
                    CC3DHardwareExecutor.EnsureCurrentOperationLease(
                        lease, LaserOperationCapability.Test, token);
                    if (!dark)
                    {
                        await WriteAsync(transport, Frame(
                            CC3DOpcode.LaserEnable, W().U16(1)), token).ConfigureAwait(false);
                    }
                    audit?.Write("test_laser_continuous_started", new { dark });
                    // This loop behaves like the analog hold loop: it runs until cancellation or a
                    // failed lease, input or idle check.
                    while (true)
                    {
                        CC3DHardwareExecutor.EnsureCurrentOperationLease(
                            lease, LaserOperationCapability.Test, token);
                        await CheckTestInputsAsync(
                            transport, request, token).ConfigureAwait(false);
                        CC3DSummaryStatus continuousSummary = await RequireIdleBeforeConfigurationAsync(
                            transport, token).ConfigureAwait(false);
                        request.SummaryStatusObserved?.Invoke(continuousSummary);
                        await Task.Delay(50, token).ConfigureAwait(false);
                    }
                }
                else
                {
                    listSession = new CC3DListSession(transport);
                    lock (_activeGate)
                    {
                        _activeListSession = listSession;
                    }
                    // Each run starts with a preview loop of 0, then request 8 with the
                    // sky-writing and grid timings, then an ordered power record.
                    var records = new List<CC3DListCommand>
                    {
                        CC3DListProtocol.FromCompiledFrame(Frame(
                            CC3DOpcode.ListPreviewLoop, W().U32(0)), 1),
                        CC3DListProtocol.FromCompiledFrame(CC3DFrameCodec.EncodeRequest(
                            8,
                            W().U32(timing.SkyWriting).U32(timing.Grid).ToArray()), 1),
                        CC3DListProtocol.OrderedPower(1, dark
                            ? (ushort)0
                            : checked((ushort)Math.Round(
                                request.PowerPercent * 1023d / 100d, MidpointRounding.AwayFromZero)))
                    };
                    // A dark run turns the laser signal off explicitly after setting zero power.
                    if (dark)
                    {
                        records.Add(CC3DListProtocol.LaserSignalOff());
                    }
                    // The laser time is split into delays of at most 65535 each. For example,
                    // 150000 becomes 65535, 65535 and 18930.
                    if (dark)
                    {
                        uint remaining = timing.Laser;
                        while (remaining > 0)
                        {
                            ushort chunk = (ushort)Math.Min(remaining, ushort.MaxValue);
                            records.Add(CC3DListProtocol.Delay(chunk));
                            remaining -= chunk;
                        }
                    }
                    else
                    {
                        // A lit run uses a single request 49 record that carries the full 32-bit
                        // laser time.
                        records.Add(CC3DListProtocol.FromCompiledFrame(
                            CC3DFrameCodec.EncodeRequest(
                                49,
                                W().I16(0).U32(timing.Laser).ToArray()), 1));
                    }
                    CC3DListRunResult result = await listSession.RunAsync(records, new CC3DListSessionOptions
                    {
                        Mode = CC3DListMode.Single,
                        DiscardOwnedQueue = true,
                        CompletionTimeoutMilliseconds = checked((int)Math.Ceiling(
                            request.DurationMilliseconds) + 15_000),
                        RequireValidCorrection = false,
                        InputSafetyCheck = request.InputSafetyCheck,
                        Progress = p => request.SummaryStatusObserved?.Invoke(p.Status),
                        BeforeFirstStart = async cancellationToken =>
                        {
                            await CheckTestInputsAsync(
                                transport, request, cancellationToken).ConfigureAwait(false);
                            _ = await RequireIdleBeforeConfigurationAsync(
                                transport, cancellationToken).ConfigureAwait(false);
                            await CheckTestInputsAsync(
                                transport, request, cancellationToken).ConfigureAwait(false);
                        }
                    }, token).ConfigureAwait(false);
                    completed = result.Completed;
                    return result;
                }
            }
            catch (Exception first)
            {
                // The first failure is kept so that cleanup errors can be attached to it. The
                // exception is rethrown unchanged.
                primaryFailure = first;
                audit?.Write("test_laser_failed", null, first);
                throw;
            }
            finally
            {
                // CancellationToken.None is used because cleanup must still take the shutdown gate
                // after the run was cancelled.
                await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    if (ownedSafety)
                    {
                        // An unfinished list is stopped before the gates are darkened. A stop
                        // error is recorded, so the dark writes still run.
                        if (!completed && listSession is not null)
                        {
                            try
                            {
                                await listSession.StopAsync(CancellationToken.None)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception stopReadingFailure)
                            {
                                failures.RecordCleanup(stopReadingFailure);
                            }
                        }
                        // The forced dark-gate write runs again in cleanup. Its result is
                        // discarded here.
                        _ = await WriteDarkGatesAsync(
                            transport!, null, force: true).ConfigureAwait(false);
                        // Only the continuous and analog-only paths write DAC output 0 and then
                        // read the detailed status to confirm the board shows no error after
                        // switching off.
                        if (request.Continuous || request.AnalogOnly)
                        {
                            try
                            {
                                await WriteAsync(transport!, Frame(
                                    CC3DOpcode.DacWriteOutput,
                                    W().U16(1).U16(0)), CancellationToken.None).ConfigureAwait(false);
                                byte[] statusReply = await ExchangeAsync(
                                    transport!,
                                    CC3DListProtocol.QueryDetailedStatus(),
                                    CancellationToken.None).ConfigureAwait(false);
                                CC3DListDetailedStatus status = CC3DListProtocol.DecodeDetailedStatus(
                                    statusReply, statusReply.Length);
                                // A board error after switching off becomes an exception. The
                                // catch below records it as a cleanup failure instead of throwing
                                // it.
                                if (status.HasError)
                                {
                                    throw new CC3DListSessionException(
                                        "测试激光关光后读取到板卡错误。",
                                        new[] { status },
                                        new byte[] { 0x84, 0xAE, 0x9F });
                                }
                            }
                            catch (Exception exception)
                            {
                                failures.RecordCleanup(exception);
                            }
                        }
                        if (request.AnalogPowerOutput is not null)
                        {
                            try
                            {
                                // Errors while zeroing DA are wrapped in an IOException before
                                // being recorded, and the original is kept as the inner exception.
                                await WriteAnalogPairAsync(
                                    transport!, 0, 0, CancellationToken.None).ConfigureAwait(false);
                            }
                            catch (Exception exception)
                            {
                                failures.RecordCleanup(
                                    new IOException("DA1/DA2 归零未确认。", exception));
                            }
                        }
                    }
                }
                finally
                {
                    // The active-run fields are cleared together, and control is disallowed,
                    // before the transport is disposed.
                    lock (_activeGate)
                    {
                        _activeTransport = null;
                        _activeStop = null;
                        _activeListSession = null;
                        _activeControlAllowed = false;
                    }
                    // The transport is disposed before the device lock. Each dispose error is
                    // recorded rather than thrown, so both gates are still released.
                    try { transport?.Dispose(); }
                    catch (Exception exception) { failures.RecordCleanup(exception); }
                    try { deviceLock?.Dispose(); }
                    catch (Exception exception) { failures.RecordCleanup(exception); }
                    // The shutdown gate is released before the run gate, the reverse of the order
                    // in which they were taken.
                    _shutdownGate.Release();
                    _runGate.Release();
                    AggregateException? safetyFailure = failures.CreateException();
                    // The end record shows whether the list completed, whether the linked token
                    // was cancelled, and whether cleanup produced no failures.
                    audit?.Write("test_laser_end", new { completed, cancelled = token.IsCancellationRequested, cleanupConfirmed = safetyFailure is null });
                    // With no primary failure, a cleanup failure is thrown. On a completed list
                    // run this replaces the returned result. Otherwise the cleanup failure is
                    // attached to the primary exception's Data, and the primary exception keeps
                    // propagating.
                    if (safetyFailure is not null)
                    {
                        if (primaryFailure is null)
                        {
                            throw safetyFailure;
                        }
                        primaryFailure.Data["CC3D.Optical.StopFailure"] = safetyFailure;
                    }
                }
            }
        }
        finally
        {
            // The audit is disposed last, after the end record and after any exception thrown by
            // the inner finally.
            audit?.Dispose();
        }
    }

}

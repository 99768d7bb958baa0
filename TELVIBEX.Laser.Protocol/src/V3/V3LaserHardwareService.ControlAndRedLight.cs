/*
 * Drives the board's GPIO lines and control frames around marking, red-light walks, galvo parking
 * and test firing. Output writes turn a role's logical state into a physical level through
 * ActiveHigh, then into a protocol set or release frame through the board IO map. Each write is
 * bracketed by an EP2 output reservation, and a failed write clears the cached output bit.
 * Operations that use the laser or the red light first stop the status monitor, and restart it
 * only after the EP4 reader is confirmed released. Shared flags in _ctsLock decide which of these
 * operations may start, and transition epochs tie a queued park to the red-light state it came
 * from.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Laser.Usb.ILaserProtocol;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// V3 协议实现 ILaserHardwareService。
/// 内部复用 V3SessionExecutor 执行标刻会话。
/// </summary>
public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
{
    /// <summary>
    /// Sets one configured output role to its active or inactive level and waits for the EP2 write.
    /// Returns false when there is nothing to write, the port is not configured, the board refuses
    /// the port as an output, the reservation is denied or the write throws. Example: with
    /// ActiveHigh false and active true, the physical level is low.
    /// </summary>
    private bool DriveOutputRole(
        PortMonitorPortConfig? role,
        bool active,
        bool allowActiveHardwareOperation = false)
    {
        // Preview or a missing transport cannot write anything, so this counts as a failure rather
        // than a no-op.
        if (DumpOnly || !HasRealTransport) return false;

        int? idx = role?.PortIndex;
        var ioMap = BoardIoMap.ForBoardCode(_boardModelCode);
        // Unlike PulseOutputRole, an unconfigured role returns false here.
        if (!idx.HasValue || !ioMap.AllowsOutput(idx.Value)) return false;

        // role is non-null here because idx has a value only when role does.
        bool high = role!.ActiveHigh ? active : !active;
        // Failing to reserve returns before the try block, so EndStandaloneEp2OutputWrite runs
        // only after a successful begin.
        if (!TryBeginStandaloneEp2OutputWrite(
            allowActiveHardwareOperation,
            "configured output idx=" + idx.Value))
            return false;

        byte portIndex = (byte)idx.Value;
        // Some boards invert a port, so the physical level is mapped to the protocol level before
        // choosing a set frame (protocol high) or a release frame (protocol low).
        bool protocolHigh = ioMap.ProtocolHighForPhysical(portIndex, high);
        byte[] frame = protocolHigh
            ? _proto.EncodeGpioSet(portIndex)
            : _proto.EncodeGpioRelease(portIndex);
        try
        {
            // Blocks the caller until the async write completes, so the result reflects the
            // finished transfer.
            _transport!.WriteEp2Async(frame, CancellationToken.None)
                .GetAwaiter().GetResult();
            // The shadow records the physical level, not the protocol level that was sent.
            TrackGpioOut(portIndex, high);
            return true;
        }
        catch (Exception)
        {
            // The frame may have reached the board before the write timed out.
            // Discard the cached bit so the host no longer trusts it.
            InvalidateGpioOutputShadowBit(
                portIndex,
                "configured output write failed");
            return false;
        }
        finally
        {
            // Releases the reservation on success and on failure.
            EndStandaloneEp2OutputWrite();
        }
    }

    /// <summary>
    /// Emits one pulse on a role: the active frame, a sleep of the pulse width, then the inactive
    /// frame. A caller that already holds the EP2 reservation passes reservationAlreadyHeld so the
    /// reservation is neither taken nor released here.
    /// </summary>
    private bool PulseOutputRole(
        PortMonitorPortConfig? role,
        int pulseWidthMs,
        bool reservationAlreadyHeld = false)
    {
        int? idx = role?.PortIndex;
        // The unconfigured check runs before the preview check, so an unset role returns true even
        // in DumpOnly mode.
        if (!idx.HasValue) return true; // 未配置等同关闭
        if (DumpOnly || !HasRealTransport) return false;

        var ioMap = BoardIoMap.ForBoardCode(_boardModelCode);
        if (!ioMap.AllowsOutput(idx.Value)) return false;

        // The reservation requested here always allows active hardware operations, unlike manual
        // output writes.
        if (!reservationAlreadyHeld
            && !TryBeginStandaloneEp2OutputWrite(
                true,
                "configured pulse idx=" + idx.Value))
            return false;

        byte portIndex = (byte)idx.Value;
        bool activeHigh = role!.ActiveHigh;
        // Both levels go through the board map separately, because the active and inactive frames
        // may each be a set or a release.
        bool processActiveHigh = ioMap.ProtocolHighForPhysical(portIndex, activeHigh);
        bool processInactiveHigh = ioMap.ProtocolHighForPhysical(portIndex, !activeHigh);
        byte[] activeFrame = processActiveHigh
            ? _proto.EncodeGpioSet(portIndex)
            : _proto.EncodeGpioRelease(portIndex);
        byte[] inactiveFrame = processInactiveHigh
            ? _proto.EncodeGpioSet(portIndex)
            : _proto.EncodeGpioRelease(portIndex);
        // Zero or negative widths are raised to 1 ms. Example: pulseWidthMs = 0 sleeps 1 ms.
        int width = Math.Max(1, pulseWidthMs);
        try
        {
            _transport!.WriteEp2Async(activeFrame, CancellationToken.None)
                .GetAwaiter().GetResult();
            TrackGpioOut(portIndex, activeHigh);
            // The calling thread blocks for the whole pulse, and the line stays active during the
            // sleep plus the write latency.
            Thread.Sleep(width);
            _transport.WriteEp2Async(inactiveFrame, CancellationToken.None)
                .GetAwaiter().GetResult();
            // The shadow returns to the inactive level only after the second frame is written.
            TrackGpioOut(portIndex, !activeHigh);
            return true;
        }
        catch (Exception)
        {
            // Either frame may have completed before the timeout. Keep the
            // shadow unknown until a fresh status/GPIO frame proves the line.
            InvalidateGpioOutputShadowBit(portIndex, "configured pulse write failed");
            return false;
        }
        finally
        {
            // Only a reservation taken by this call is released here.
            if (!reservationAlreadyHeld)
                EndStandaloneEp2OutputWrite();
        }
    }

    /// <summary>
    /// Reserves the EP2 outputs for a background completion pulse. Wait(0) returns at once instead
    /// of blocking. The pulse starts only when no session, red light, test laser, EP4 operation,
    /// other pulse, standalone write, faulted handoff or pending red-light park is active. On
    /// success _deferredCompletionPulseRunning is set and the reservation stays held until
    /// EndDeferredCompletionPulse.
    /// </summary>
    private bool TryBeginDeferredCompletionPulse()
    {
        if (!_ep2OutputReservation.Wait(0)) return false;

        bool started;
        lock (_ctsLock)
        {
            // Any one of these conditions means another operation owns or may soon write the
            // outputs.
            if (_isProcessing || _sessionFinishing || _redLightStarting || IsRedLightRunning
                || _isTestLaserRunning || _auxiliaryEp4OperationRunning
                || _deferredCompletionPulseRunning
                || _standaloneEp2OutputWriteCount != 0 || _ep4ReaderHandoffFaulted
                || Volatile.Read(ref _redLightExitParkCount) > 0)
            {
                started = false;
            }
            else
            {
                _deferredCompletionPulseRunning = true;
                started = true;
            }
        }

        // A refused start gives the reservation back, so it is not leaked.
        if (!started) _ep2OutputReservation.Release();
        return started;
    }

    /// <summary>
    /// Clears the running flag before releasing the reservation. A caller that next wins the
    /// reservation therefore sees the flag already cleared.
    /// </summary>
    private void EndDeferredCompletionPulse()
    {
        lock (_ctsLock)
        {
            _deferredCompletionPulseRunning = false;
        }
        _ep2OutputReservation.Release();
    }

    /// <summary>
    /// Starts the configured mark-end pulse in the background once no other
    /// hardware operation owns the outputs.
    /// </summary>
    public Task<bool> PulseDeferredMarkEndOutputAsync()
    {
        // One snapshot of the configuration serves every later read in this method.
        var output = _portMonitorConfig;
        // No mark-end port means there is nothing to pulse, which counts as success.
        if (output?.MarkEndOutput?.PortIndex == null)
            return Task.FromResult(true);

        // A hardware-dark run reports success without touching any output.
        if (MarkPipelineTimingLog.IsHardwareDarkRun)
            return Task.FromResult(true);

        // A busy device returns false and nothing is queued, so the pulse is not retried here.
        if (!TryBeginDeferredCompletionPulse())
            return Task.FromResult(false);

        // The background task uses this clone and the width read here, not later values of
        // _portMonitorConfig.
        var role = output.MarkEndOutput.Clone();
        int pulseWidthMs = output.MarkEndPulseWidthMs;
        return Task.Run(() =>
        {
            try
            {
                // TryBeginDeferredCompletionPulse already holds the reservation, so
                // PulseOutputRole must neither take it again nor release it.
                bool pulsed = PulseOutputRole(role, pulseWidthMs, reservationAlreadyHeld: true);
                LogHardwareRuntime(
                    pulsed ? "V3.Mark.DeferredMarkEndCompleted"
                           : "V3.Mark.DeferredMarkEndFailed",
                    pulsed ? null : "The configured completion pulse could not be written.",
                    parameters: new Dictionary<string, object?>
                    {
                        ["port"] = role.PortIndex,
                        ["activeHigh"] = role.ActiveHigh,
                        ["pulseWidthMs"] = pulseWidthMs
                    });
                return pulsed;
            }
            finally
            {
                // Runs even if the pulse or the logging throws, so the flag and the reservation
                // are always returned.
                EndDeferredCompletionPulse();
            }
        });
    }

    /// <summary>
    /// Sets the marking output from the session state and, when marking ends, may pulse the
    /// mark-end output. Returns true when no port configuration is loaded.
    /// </summary>
    private bool DriveMarkingStateOutputs(
        bool marking = false,
        bool completedOk = false,
        bool continuous = false,
        bool deriveRequested = false,
        bool markEnd = false)
    {
        var output = _portMonitorConfig;
        if (output == null) return true;
        // deriveRequested: the requested level follows the live processing state instead of the
        // caller's value.
        if (deriveRequested)
            marking = _isProcessing && !_sessionFinishing;
        // A continuous run keeps the marking output held between its parts; only the end of the
        // whole run releases it.
        if (continuous && !marking && _continuousMarking)
            return true;

        try
        {
            // Starts as true, so a missing marking port does not block the end pulse.
            bool markingHeld = true;
            // In a hardware-dark run the marking output is only ever driven inactive, and no end
            // pulse is sent.
            if (MarkPipelineTimingLog.IsHardwareDarkRun)
            {
                if (output.MarkingOutput?.PortIndex is not null)
                    markingHeld = DriveOutputRole(
                        output.MarkingOutput,
                        false,
                        allowActiveHardwareOperation: true);
                return markingHeld;
            }

            if (output.MarkingOutput?.PortIndex is not null)
                markingHeld = DriveOutputRole(
                    output.MarkingOutput,
                    marking,
                    allowActiveHardwareOperation: true);

            // The end pulse is sent only when marking is switched off, the job completed OK (or
            // markEnd asks for it) and the marking output write succeeded (or no marking port is
            // configured).
            if (marking || !(completedOk || markEnd) || !markingHeld)
                return markingHeld;

            // This pulse takes its own EP2 reservation, because reservationAlreadyHeld is left
            // false.
            bool pulsed = PulseOutputRole(
                output.MarkEndOutput,
                output.MarkEndPulseWidthMs);
            return markingHeld && pulsed;
        }
        catch (Exception)
        {
            // Any exception from the output writes is reported as a plain false.
            return false;
        }
    }

    /// <summary>
    /// Queues a session control frame behind the previously queued ones, so pause and resume frames
    /// reach EP2 in call order. The name means callers hold _ctsLock, which protects
    /// _sessionEp2ControlTail and the generation snapshot. A missing transport or a null frame
    /// queues nothing.
    /// </summary>
    private void QueueSessionControlEp2Locked(byte[] frame)
    {
        var transport = _transport;
        if (transport is null || frame is null) return;
        // The generation captured now lets the continuation drop a frame that belongs to an
        // earlier session.
        long generation = _processingGeneration;
        var previous = _sessionEp2ControlTail;
        // TaskContinuationOptions.None runs the continuation whatever the previous task's outcome,
        // so one failed frame does not block the rest of the chain.
        _sessionEp2ControlTail = previous.ContinueWith(_ =>
        {
            lock (_ctsLock)
            {
                // At send time the frame is skipped if the session was replaced, ended, is
                // finishing or has a stop requested.
                if (generation != _processingGeneration || !_isProcessing
                    || _sessionFinishing || _cancelRequested)
                    return;
            }

            try
            {
                transport.WriteEp2Async(frame, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Pauses a running session. The gate and flag change under _ctsLock, and the pause frame is
    /// queued for real hardware. Notifications run outside the lock. Without a real transport no
    /// hardware can confirm the pause, so the confirmed pause state is published here at once.
    /// </summary>
    public void PauseProcessing()
    {
        lock (_ctsLock)
        {
            // Repeated, late or stopped-session pause requests return before any frame or
            // notification.
            if (!_isProcessing || _sessionFinishing || _cancelRequested || _isPaused) return;
            _isPaused = true;
            // Closes the pause gate. ResumeProcessing and an accepted stop reopen it with Set.
            _pauseGate.Reset();

            if (!DumpOnly && HasRealTransport)
            {
                QueueSessionControlEp2Locked(_proto.EncodePause());
            }
        }
        LogHardwareDarkRunControl("PauseRequested", "Accepted");
        NotifyProcessingStateChanged(true, true);
        if (DumpOnly || !HasRealTransport)
            PublishConfirmedProcessingPauseState(true);
    }

    /// <summary>
    /// Reverses PauseProcessing under the same rules: the flag is cleared, the gate reopened and a
    /// resume frame queued. Immediate confirmation happens only without a real transport.
    /// </summary>
    public void ResumeProcessing()
    {
        lock (_ctsLock)
        {
            if (!_isProcessing || _sessionFinishing || _cancelRequested || !_isPaused) return;
            _isPaused = false;
            _pauseGate.Set();

            if (!DumpOnly && HasRealTransport)
            {
                QueueSessionControlEp2Locked(_proto.EncodeResume());
            }
        }
        LogHardwareDarkRunControl("ResumeRequested", "Accepted");
        NotifyProcessingStateChanged(true, false);
        if (DumpOnly || !HasRealTransport)
            PublishConfirmedProcessingPauseState(false);
    }

    /// <summary>
    /// Normal stop; it is accepted only while a session is processing and not finishing.
    /// </summary>
    public void StopProcessing()
    {
        RequestProcessingStop(assertSafetyStop: false, reason: null);
    }

    /// <summary>
    /// Safety stop, which also latches the DB25 stop interlock.
    /// </summary>
    private void StopProcessingForSafety(string reason)
    {
        RequestProcessingStop(assertSafetyStop: true, reason: reason);
    }

    /// <summary>
    /// Records a stop under _ctsLock and then cancels the snapshotted run token outside the lock.
    /// Because CancellationTokenSource.Cancel runs its callbacks synchronously, cancelling outside
    /// the lock keeps those callbacks from running while _ctsLock is held.
    /// </summary>
    private void RequestProcessingStop(bool assertSafetyStop, string? reason)
    {
        CancellationTokenSource? cts = null;
        bool wasProcessing = false;
        lock (_ctsLock)
        {
            if (assertSafetyStop)
            {
                if (!ShouldAcceptSafetyStopRequest(
                    _isProcessing,
                    _isTestLaserRunning,
                    _sessionFinishing))
                    return;
            }
            else if (_sessionFinishing || !_isProcessing)
                return;

            // Can be false only for a safety stop accepted while a test laser runs without a
            // session.
            wasProcessing = _isProcessing;

            if (assertSafetyStop)
            {
                // The safety flag and interlock latch come before the _cancelRequested check, so a
                // safety stop after a normal stop still latches.
                Interlocked.Exchange(ref _safetyStopRequested, 1);
                LatchDb25StopInterlock(reason ?? "safety input requested stop");
            }

            // A second request after cancellation adds nothing further.
            if (_cancelRequested) return;
            _cancelRequested = true;
            if (wasProcessing)
            {
                // Keep the stop pending until the hardware acknowledges it,
                // and release the pause gate so the session can observe the stop.
                _stopAckPending = true;
                _pauseGate.Set();
            }
            // The token source is read under the lock so that it matches the state checked above.
            cts = _runCts;
        }

        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The session owner may complete and dispose this source between
            // snapshot and cancellation. A completed executor is safely stopped.
        }

        LogHardwareDarkRunControl(
            assertSafetyStop ? "SafetyStopRequested" : "StopRequested",
            "Accepted");
    }

    /// <summary>
    /// Example: (true, false) accepts the stop; (true, true) or (false, false) rejects it.
    /// </summary>
    internal static bool ShouldAcceptStopRequest(
        bool isProcessing,
        bool alreadyCancelled)
    {
        return isProcessing && !alreadyCancelled;
    }

    /// <summary>
    /// Example: no session, a test laser running and not finishing returns true; any call with
    /// sessionFinishing true returns false.
    /// </summary>
    internal static bool ShouldAcceptSafetyStopRequest(
        bool isProcessing,
        bool isTestLaserRunning,
        bool sessionFinishing)
    {
        return !sessionFinishing && (isProcessing || isTestLaserRunning);
    }

    /// <summary>
    /// 开始连续打标模式：标记 _continuousMarking=true，并暂停驱动级状态监控。
    /// </summary>
    public void BeginContinuousMarking()
    {
        if (_continuousMarking) return; // 重入幂等
        // The flag is set before the monitor stops. DriveMarkingStateOutputs reads it to keep the
        // marking output held between the parts of a run.
        _continuousMarking = true;

        // 连续打标期间不运行本类状态监控。
        if (DumpOnly)
        {
            return;
        }
        try
        {
            // Failures are swallowed, so continuous mode stays entered even if the monitor did not
            // stop cleanly.
            StopStatusMonitor();
        }
        catch (Exception)
        {
        }
    }

    public void EndContinuousMarking()
    {
        if (!_continuousMarking) return;
        _continuousMarking = false;
        // Clears the recorded auth reset time that executors set to UtcNow through OnAuthReset.
        // The segmented batch methods clear it the same way.
        _lastAuthResetUtc = DateTime.MinValue;

        // 恢复驱动级状态监控。
        if (DumpOnly)
        {
            return;
        }
        try
        {
            // As when stopping, a failed restart is swallowed, and the flag is already cleared.
            StartStatusMonitor();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Marks the start of a segmented V3 marking batch.
    /// </summary>
    public void BeginSegmentedMarkingBatch()
    {
        // The parameterless form never reuses the handshake within the batch.
        BeginSegmentedMarkingBatch(false);
    }

    /// <summary>
    /// Calling this again while a batch is open just overwrites the reuse setting.
    /// </summary>
    public void BeginSegmentedMarkingBatch(bool reuseHandshakeWithinBatch)
    {
        _segmentedMarkingBatch = true;
        _segmentedReuseHandshakeWithinBatch = reuseHandshakeWithinBatch;
        _lastAuthResetUtc = DateTime.MinValue;
    }

    public void EndSegmentedMarkingBatch()
    {
        // Ending without an open batch changes nothing, including the auth timestamp.
        if (!_segmentedMarkingBatch)
            return;

        _segmentedMarkingBatch = false;
        _segmentedReuseHandshakeWithinBatch = false;
        _lastAuthResetUtc = DateTime.MinValue;
    }

    /// <summary>
    /// 把振镜送到收尾坐标，坐标由 PostProcessChoice 决定：
    ///   0=待定（直接返回）/ 1=振镜原点（DAC 32768,32768）/ 6=自定义（PostProcessXMm/YMm）。
    /// 收尾矢量为一个 Jump 点，通过 V3 标刻会话发送。
    /// 预览（DumpOnly）时视为已到位返回 true。
    /// </summary>
    public Task<bool> ParkGalvoToHomeAsync() =>
        ParkGalvoToHomeCoreAsync(requiredRedLightTransitionEpoch: null);

    /// <summary>
    /// Runs a one-point jump session that moves the galvo to the post-process position. Returns
    /// false if marking or continuous marking is active or the processing session cannot be
    /// started. The red-light park passes a transition epoch, which is forwarded with the flag set
    /// only when it has a value. Every path that started a session ends in FinishProcessingSession
    /// with the final success value.
    /// </summary>
    private async Task<bool> ParkGalvoToHomeCoreAsync(long? requiredRedLightTransitionEpoch)
    {
        bool success = false;
        if (_isProcessing || _continuousMarking)
            return false;
        if (!TryBeginProcessingSession(
            out var runToken,
            requiredRedLightTransitionEpoch,
            requiredRedLightTransitionEpoch.HasValue))
        {
            return false;
        }

        try
        {
            NotifyProcessingStateChanged(true, false);

            // The DAC midpoint 32768 on both axes is the default target.
            ushort targetDacX = 32768, targetDacY = 32768;
            switch (_postProcessChoice)
            {
                // Returning here still runs the finally block, so the session finishes with
                // success true.
                case 0:
                    // 待定：无需位移，维持标刻结束位置
                    success = true;
                    return true;
                case 6:
                    // 自定义坐标
                    targetDacX = ILaserProtocol.MmToDac(_postProcessXMm, _fieldSizeMm);
                    targetDacY = ILaserProtocol.MmToDac(_postProcessYMm, _fieldSizeMm);
                    break;
                // Any choice other than 0 or 6 also parks at the origin.
                case 1:
                default:
                    // 振镜原点
                    break;
            }

            // The jump delay is clamped to 65535 so the cycle count fits the ushort parameter.
            var tailPoints = new List<V3Point>
            {
                V3Point.Jump(targetDacX, targetDacY, (ushort)Math.Min(ILaserProtocol.MsToCycles(1.0), 65535), 0)
            };

            // DumpOnly 不发任何 USB
            if (!DumpOnly)
            {
                // The monitor is stopped before the executor takes over the transport.
                StopStatusMonitor();
                V3SessionExecutor? tailExec = null;
                try
                {
                    bool tailHardwareDark = MarkPipelineTimingLog.IsHardwareDarkRun;
                    // Hardware-dark runs add bit 0 to the session flags for this jump.
                    uint tailFlags = tailHardwareDark ? (_flags | 1u) : _flags;
                    tailExec = new V3SessionExecutor(_transport!, _proto,
                        new System.Action(LatchDb25StopInterlock),
                        new System.Action<bool>(RecordDb25StopOutput),
                        new System.Action<bool>(RecordRedPointerOutput),
                        sparseMdEnabled: true)
                    {
                        IsCancelRequested = () => _cancelRequested,
                        IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                        OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                        OnAuthInvalidated = InvalidateCachedAuth,
                        RequireSessionInactiveAfterEnd = true
                    };
                    success = tailExec.ExecuteSession(tailPoints, mergedSegments: null, runToken, _pwmPeriod, _laserType, _qPulseCycles, tailFlags,
                        ownershipToken: null);
                    LogHardwareDarkRunExecutorResult("galvo-park", success, tailExec.LastError);
                    return success;
                }
                finally
                {
                    // The monitor restarts only if the executor's EP4 reader is confirmed
                    // released. tailExec is null if construction threw, and the check receives it
                    // as it is.
                    if (ConfirmExecutorEp4ReaderReleased(tailExec, "galvo park"))
                        StartStatusMonitor();
                }
            }
            else
            {
                success = true;
                return true;
            }
        }
        catch (Exception)
        {
            // success is still false here, so the finally block finishes the session as failed.
            return false;
        }
        finally
        {
            FinishProcessingSession(success, false, false);
        }
    }

    // ====================================================================
    // 空跑 / 红光
    // ====================================================================

    public bool StartRedLight(System.Collections.Generic.IReadOnlyList<Pnt> outline, bool useMainLaserSim = true) =>
        StartRedLight(outline, useMainLaserSim, loop: true);

    /// <summary>
    /// Defaults to looping, as does the shorter overload.
    /// </summary>
    public bool StartRedLight(System.Collections.Generic.IReadOnlyList<Pnt> outline, bool useMainLaserSim,
        bool loop) =>
        StartRedLight(outline, useMainLaserSim, loop, 5000.0);

    /// <summary>
    /// Starts a red-light outline walk, replacing any existing runner. The old runner is stopped
    /// with a 7000 ms wait. If it times out, the red-light output is released, and a runner still
    /// on the transport turns this call into an EP4 handoff fault. The status monitor is stopped
    /// before the new runner starts and restarted if the start fails. The red-light output goes on
    /// only if the started runner is still the current one.
    /// </summary>
    public bool StartRedLight(System.Collections.Generic.IReadOnlyList<Pnt> outline, bool useMainLaserSim,
        bool loop, double speedMmPerSec)
    {
        if (DumpOnly || !HasRealTransport) return false;
        if (MarkLoopBusy) return false;
        if (!CanAcquireEp4Reader("red light")) return false;

        // The start reservation taken here is released in the finally block on every path.
        if (!TryReserveRedLightStart()) return false;

        V3RedLightRunner? runner;
        int stopIntent;
        bool started;
        try
        {
            // Any park queued before this point now carries a stale epoch.
            Interlocked.Increment(ref _redLightTransitionEpoch);
            Interlocked.Exchange(ref _parkCenterAfterRedLightStopRequested, 0);
            var existing = _redLight;
            if (existing is not null)
            {
                // Unsubscribing first keeps the old runner's Stopped event from driving outputs,
                // restarting the monitor or queuing a park during the restart.
                existing.Stopped -= OnRedLightStopped;
                if (!existing.StopAndWait(7000))
                {
                    // StopAndWait 超时时，上一发红光可能仍占用红光指示输出；先释放该输出。
                    lock (_redLightOutputLock)
                    {
                        try { DriveOutputRole(_portMonitorConfig?.RedLightOutput, false, allowActiveHardwareOperation: true); }
                        catch { /* 强停路径已 Best-Effort */ }
                    }
                    // The returned value of FaultEp4ReaderHandoff becomes this call's result, and
                    // no new runner is created.
                    if (existing.UsesTransport(_transport!))
                    {
                        // A timed-out worker still owns the EP7/EP4 link.
                        started = FaultEp4ReaderHandoff("red-light restart");
                        return started;
                    }
                }
                if (!ConfirmRedLightEp4ReaderReleased(existing, "red-light restart"))
                    return false;
            }
            StopStatusMonitor();
            runner = new V3RedLightRunner(_transport!, _proto,
                () => LatchDb25StopInterlock(),
                RecordDb25StopOutput,
                RecordRedPointerOutput);
            runner.Stopped += OnRedLightStopped;
            lock (_ctsLock)
            {
                // Clearing the handoff marker makes the new runner count as current for the output
                // checks and stop requests.
                _redLight = runner;
                _redLightHandoffRunner = null;
                // 在同一 _ctsLock 区域内读取 stopIntent，与启动期间的 StopRedLight 互斥。
                stopIntent = _redLightStopIntentDuringStart;
            }

            // A non-zero intent means StopRedLight (1) or StopRedLightForMarking (2) ran during
            // the start. The runner is stopped without starting, and the call returns false.
            if (stopIntent != 0)
            {
                runner.Stop();
                started = false;
            }
            else
            {
                started = runner.Start(outline, _fieldSizeMm, loop, speedMmPerSec,
                    _laserType, _calibration, 4, useMainLaserSim);
            }

            // A failed start leaves the output inactive and hands the transport back to the status
            // monitor.
            if (!started)
            {
                lock (_redLightOutputLock)
                {
                    try { DriveOutputRole(_portMonitorConfig?.RedLightOutput, false, allowActiveHardwareOperation: true); }
                    catch { }
                }
                StartStatusMonitor();
            }
            // 红光确认已启动且仍为当前 runner 时才拉起红光指示输出。
            if (started)
            {
                lock (_redLightOutputLock)
                {
                    // A stop racing with Start may already have replaced, handed off or ended the
                    // runner. In that case the output stays off.
                    if (ReferenceEquals(_redLight, runner)
                        && !ReferenceEquals(_redLightHandoffRunner, runner)
                        && runner is not null
                        && runner.IsRunning)
                    {
                        try { DriveOutputRole(_portMonitorConfig?.RedLightOutput, true, allowActiveHardwareOperation: true); }
                        catch { }
                    }
                }
            }
        }
        finally
        {
            ReleaseRedLightStartReservation();
        }

        return started;
    }

    /// <summary>
    /// Handles a runner's Stopped event. The runner is marked as handed off, its EP4 release is
    /// confirmed, and, if it was current, the red-light output is released and the monitor
    /// restarted once the release is confirmed. A park is queued only for a current runner with a
    /// pending park request, no marking stop and a confirmed release.
    /// </summary>
    private void OnRedLightStopped(V3RedLightRunner runner)
    {
        bool wasCurrent;
        lock (_ctsLock)
        {
            wasCurrent = ReferenceEquals(_redLight, runner);
            // Marking the runner as handed off stops StartRedLight from switching the output on
            // and stops later StopRedLight calls from requesting a park for it.
            if (wasCurrent) _redLightHandoffRunner = runner;
        }

        // The release check runs even for a replaced runner; only the output and monitor steps are
        // skipped for it.
        bool status = ConfirmRedLightEp4ReaderReleased(runner, "red light");
        if (!wasCurrent) return;

        lock (_redLightOutputLock)
        {
            try { DriveOutputRole(_portMonitorConfig?.RedLightOutput, false, allowActiveHardwareOperation: true); }
            catch { }
        }
        if (status)
        {
            try { StartStatusMonitor(); } catch { }
        }

        lock (_ctsLock)
        {
            // The lock was released above, so a newer runner may have taken over in the meantime.
            if (!ReferenceEquals(_redLight, runner))
                return;
            // Exchange consumes both flags, so each request applies to one stop only.
            bool stopForMarking = Interlocked.Exchange(
                ref _redLightStopForMarkingPending, 0) == 1;
            int shouldPark = Interlocked.Exchange(ref _parkCenterAfterRedLightStopRequested, 0);
            long epoch = Volatile.Read(ref _redLightTransitionEpoch);
            if (!stopForMarking && shouldPark == 1 && status)
                QueueParkCenterAfterRedLight(runner, epoch);
        }
    }

    /// <summary>
    /// Stops the current red-light runner. A park is requested only when post-processing choice 1
    /// is set, the runner is running and owned, and no marking stop is pending. The Stop call runs
    /// outside _ctsLock because OnRedLightStopped takes that lock.
    /// </summary>
    public void StopRedLight()
    {
        V3RedLightRunner? rr;
        lock (_ctsLock)
        {
            Interlocked.Increment(ref _redLightTransitionEpoch);
            rr = _redLight;
            // Math.Max keeps a pending marking intent of 2 from being lowered to 1.
            if (_redLightStarting)
                _redLightStopIntentDuringStart = Math.Max(_redLightStopIntentDuringStart, 1);
            bool stoppingHandedOffRunner = ReferenceEquals(_redLightHandoffRunner, rr);
            if (Volatile.Read(ref _redLightStopForMarkingPending) == 0
                && _postProcessChoice == 1
                && rr?.IsRunning == true && !stoppingHandedOffRunner)
                Interlocked.Exchange(ref _parkCenterAfterRedLightStopRequested, 1);
        }

        rr?.Stop();
    }

    /// <summary>
    /// Stops the red-light walk for an upcoming mark without queuing a park return.
    /// </summary>
    public void StopRedLightForMarking()
    {
        // Like StopRedLight, but it clears any park request and records the marking stop. This
        // lets OnRedLightStopped skip the park and lets a concurrent start see intent 2.
        V3RedLightRunner? rr;
        lock (_ctsLock)
        {
            Interlocked.Increment(ref _redLightTransitionEpoch);
            Interlocked.Exchange(ref _parkCenterAfterRedLightStopRequested, 0);
            rr = _redLight;
            bool stoppingHandedOffRunner = ReferenceEquals(_redLightHandoffRunner, rr);
            bool ownsRunner = rr?.IsRunning == true && !stoppingHandedOffRunner;
            if (_redLightStarting)
                _redLightStopIntentDuringStart = 2;
            // The pending flag is set only if there is an owned running runner or a start in
            // progress to stop.
            Interlocked.Exchange(
                ref _redLightStopForMarkingPending,
                (ownsRunner || _redLightStarting) ? 1 : 0);
        }

        rr?.Stop();
    }

    /// <summary>
    /// Queues a background park after a red-light runner ends. The incremented
    /// _redLightExitParkCount blocks deferred completion pulses until the park task finishes.
    /// </summary>
    private void QueueParkCenterAfterRedLight(V3RedLightRunner completedRunner, long transitionEpoch)
    {
        Interlocked.Increment(ref _redLightExitParkCount);
        _ = Task.Run(async () =>
        {
            try
            {
                // 等红光线程结束后再复位，避免争用端口。
                while (completedRunner?.IsRunning == true)
                    await Task.Delay(1).ConfigureAwait(false);
                // Polls every 1 ms until the runner is no longer running. It then parks with the
                // epoch read when queued; every red-light start or stop since then has incremented
                // _redLightTransitionEpoch.
                await ParkGalvoToHomeCoreAsync(transitionEpoch).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // starting a new session owns the device. intentionally ignored.
            }
            finally
            {
                // Decremented in finally, so a failed park does not hold back later completion
                // pulses.
                Interlocked.Decrement(ref _redLightExitParkCount);
            }
        });
    }

    // ====================================================================
    // 测试激光（非阻断式）
    // ====================================================================

    /// <summary>
    /// V3 测试激光：在中心点 Jump 后按 onTimeMs 发出若干 Mark 段，
    /// 通过 V3 标刻会话在后台执行，完成后触发 TestLaserCompleted。
    /// </summary>
    public bool FireTestLaser(int freqKHz, double powerPct, double pulseWidthUs, double onTimeMs)
    {
        // Starts a test-laser session and returns true as soon as the background task is queued.
        // Failures are published as hardware errors, and TestLaserCompleted is raised at the end.
        // The session ends, and the status monitor is restarted when the release is confirmed,
        // only after the executor finishes, whatever the outcome.
        if (DumpOnly || !HasRealTransport)
            return false;
        if (!CanAcquireEp4Reader("test laser")) return false;

        // 单次测试激光，也占用 _runCts，阻止主标刻并发启动。
        if (!TryBeginTestLaserSession(out var runToken))
        {
            return false;
        }

        // 进入激光操作前必须先暂停状态查询。
        try { StopStatusMonitor(); } catch (Exception) { EndTestLaserSession(); return false; }
        // EP4/EP7 必须在激光真正停止后才释放。
        _ = Task.Run(() =>
        {
            V3SessionExecutor? exec = null;
            try
            {
                byte dacPower = ILaserProtocol.PowerPctToDac(powerPct);
                // Example: onTimeMs = 2.5 gives 120000 cycles.
                double onTimeCycles = onTimeMs * 48000.0; // 48 MHz = 48000 cycles/ms
                // Zero or negative times become 0, and values too large for uint saturate at
                // uint.MaxValue.
                uint cntX = onTimeCycles <= 0 ? 0u :
                            onTimeCycles >= uint.MaxValue ? uint.MaxValue : (uint)onTimeCycles;
                if (cntX == 0) cntX = 480; // 10 µs 兜底

                // PWM 频率：KHz → V3Protocol 内部换算为 period
                if (freqKHz > 0)
                {
                    // freqKHz of 0 or less keeps the current period. This write changes the shared
                    // _pwmPeriod that later sessions also use.
                    uint newPeriod = V3TrackConverter.FreqToClampedPeriod(
                        freqKHz * 1000.0, _minPwmKHz, _maxPwmKHz, _pwmPeriod);
                    _pwmPeriod = newPeriod;
                }

                // Laser types 0 and 3 derive the pulse cycles from the fiber PRR width. Other
                // types use 48 cycles per µs, for example 2.5 µs gives 120, and 0 when no width is
                // given. The result stays in _qPulseCycles.
                _qPulseCycles = _laserType == 0
                    || _laserType == 3
                        ? ComputeFiberPrrHighCycles(_pwmPeriod, _fiberPrrHighWidthUs)
                        : pulseWidthUs > 0 ? (uint)(pulseWidthUs * 48) : 0u;

                // 点序列：Jump 到 DAC 32768（中心）→ Mark(cntX, dacPower)
                var pts = new List<V3Point>
                {
                    V3Point.Jump(32768, 32768, 5280, 0),
                };
                // 长 onTime 拆成多段 Mark（uint16 cap 65535 cycles ≈ 1.4 ms/段），避免单 cnt 溢出。
                uint remaining = cntX;
                // Example: cntX = 120000 becomes two Mark points, 65535 and 54465 cycles.
                while (remaining > 0)
                {
                    ushort take = (ushort)Math.Min(remaining, 65535u);
                    pts.Add(V3Point.Mark(32768, 32768, take, dacPower, 0));
                    remaining -= take;
                }
                pts.Add(V3Point.Jump(32768, 32768, 500, 0)); // 内部短跳转；不是新激光会话

                // Unlike the park executor, this one also feeds status frames to AcceptStatus.
                exec = new V3SessionExecutor(_transport!, _proto,
                    () => LatchDb25StopInterlock(),
                    RecordDb25StopOutput,
                    RecordRedPointerOutput,
                    sparseMdEnabled: true)
                {
                    IsCancelRequested = () => _cancelRequested,
                    IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                    OnStatusFrame = AcceptStatus,
                    OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                    OnAuthInvalidated = InvalidateCachedAuth
                };
                // ── 光纤/IPG 会话参数 ──
                var fiberConfig = (_laserType == 0
                    || _laserType == 3)
                    ? BuildFiberSessionConfiguration() : null;
                // A single normalized MOPA pulse value is sent only when the fiber configuration
                // uses the MOPA auxiliary parameter.
                ushort[]? mopaPulses = fiberConfig?.UsesMopaAux == true
                    ? [V3FiberProfileCatalog.NormalizeMopaPulseParameter(pulseWidthUs)]
                    : null;
                    
                if (!exec.ExecuteSession(pts, mergedSegments: null, cancelToken: runToken,
                        pwmPeriod: _pwmPeriod, laserType: _laserType, qPulseCycles: _qPulseCycles,
                        flags: _flags, ownershipToken: null,
                        fiberConfig: fiberConfig, fiberMopaPerPoint: mopaPulses))
                {
                    // 测试激光失败且非用户取消时，上报失败原因。
                    if (!_cancelRequested)
                    {
                        // An empty executor error falls back to the localized generic command
                        // failure text.
                        string msgTest = string.IsNullOrWhiteSpace(exec.LastError)
                            ? Tr.T("Err_CmdFailed_Main")
                            : exec.LastError!;
                        PublishTechnicalHardwareError("TestLaser", msgTest, HardwareEventLevel.Fault);
                    }
                }
            }
            catch (Exception ex)
            {
                PublishTechnicalHardwareError("TestLaserException", ex.Message, HardwareEventLevel.Fault);
            }
            finally
            {
                // The completion event fires after the session has ended, so handlers can start a
                // new operation.
                if (ConfirmExecutorEp4ReaderReleased(exec, "test laser"))
                    try { StartStatusMonitor(); } catch { }
                EndTestLaserSession();
                try { TestLaserCompleted?.Invoke(); } catch { }
            }
        });
        return true;
    }

    // ====================================================================
    // GPIO 输出控制
    // ====================================================================

    /// <summary>
    /// Manual V3 GPIO output. Rejected while marking, red light, test laser or
    /// another EP4 operation is running, and for ports 4 and 5; other ports
    /// follow the board's IO map.
    /// </summary>
    public bool SetGpioOutput(int idx, bool on)
    {
        // Writes one GPIO output on request, blocking until the EP2 write completes.
        if (DumpOnly || !HasRealTransport) return false;
        if (_isProcessing || MarkLoopBusy || IsRedLightRunning
            || _isTestLaserRunning || _auxiliaryEp4OperationRunning) return false;
        if (idx is 4 or 5)
        {
            return false;
        }
        var ioMap = BoardIoMap.ForBoardCode(_boardModelCode);
        if (!ioMap.AllowsOutput(idx)) return false;
        // Passes false, so the reservation does not allow this write during an active hardware
        // operation.
        if (!TryBeginStandaloneEp2OutputWrite(
            false,
            "manual output idx=" + idx))
            return false;
        try
        {
            // The requested level is physical and is mapped per board to a set or a release frame.
            bool protocolHigh = ioMap.ProtocolHighForPhysical(idx, on);
            byte[] frame = protocolHigh
                ? _proto.EncodeGpioSet((byte)idx)
                : _proto.EncodeGpioRelease((byte)idx);
            _transport!.WriteEp2Async(frame, CancellationToken.None)
                .GetAwaiter().GetResult();
            // The shadow keeps the requested physical level, not the protocol level.
            TrackGpioOut(idx, on);
            return true;
        }
        catch (Exception)
        {
            // A write timeout may have ambiguous hardware completion.
            InvalidateGpioOutputShadowBit(idx, "manual output write failed");
            return false;
        }
        finally
        {
            EndStandaloneEp2OutputWrite();
        }
    }

    /// <summary>
    /// Switches the red pointer with its own encoded frame, without the board IO map. The recorded
    /// state is updated only after the write succeeds, and the EP2 reservation is released in
    /// finally.
    /// </summary>
    private bool TryWriteRedPointer(bool enabled, string context)
    {
        if (DumpOnly || !HasRealTransport) return false;
        if (!TryBeginStandaloneEp2OutputWrite(
            true,
            "red pointer (" + context + ")"))
            return false;
        try
        {
            byte[] frame = _proto.EncodeRedPointer(enabled);
            _transport!.WriteEp2Async(frame, CancellationToken.None)
                .GetAwaiter().GetResult();
            RecordRedPointerOutput(enabled);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            EndStandaloneEp2OutputWrite();
        }
    }
}

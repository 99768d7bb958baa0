/*
 * Guards and tears down exclusive use of the board's EP4 reader and EP2 control path: a processing
 * session, an auxiliary EP4 operation and a red-light start each reserve ownership under _ctsLock,
 * and each refuses to start while another owner, a pending standalone EP2 write or a latched EP4
 * handoff fault is present. TryBeginProcessingSession runs the address-space, DB25 and emission
 * checks, then resets per-session state and hands out a fresh run token. FinishProcessingSession
 * drains the EP2 control tail, drives the end outputs and stop acknowledgement, and always ends
 * through EndProcessingSession and a state notification. The dark-run helpers act only while a
 * dark-run operation id is set, forcing PWM and every point off and logging each step. The fiber
 * helpers split a mark into validated group ranges, run them as consecutive executor sessions,
 * repeat them for continuous copies, and report mark start and completion once per copy or split
 * mark.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3
{
    public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
    {
        /// <summary>
        /// Reserves the single processing slot and returns its run token, or returns false with a
        /// default token. The cheap global gates (address space, DB25 STOP, optional emission
        /// safety) run before the lock. The epoch comparison, busy checks and state reset all
        /// happen under _ctsLock, so a red-light start or auxiliary EP4 operation cannot slip in
        /// between the check and _isProcessing becoming true.
        /// </summary>
        private bool TryBeginProcessingSession(
            out CancellationToken runToken,
            long? requiredRedLightTransitionEpoch = null,
            bool allowRedLightExitPark = false,
            bool requireLaserEmissionSafety = true,
            bool forbidNonMarkingLightWhileBusy = false)
        {
            // Only rejects in a 32-bit process with real transport; every other configuration
            // passes straight through.
            if (!EnsureProcessAddressSpaceForHardwareOperation(
                    "processing"))
            {
                runToken = default;
                return false;
            }
            // requireLaserEmissionSafety lets a caller skip the emission check, but the DB25 STOP
            // check is never skipped.
            if (!Db25StopAllowsOperation(
                    "processing",
                    diagnostic: true) ||
                requireLaserEmissionSafety &&
                !LaserEmissionSafetyAllowsStart(
                    "processing",
                    diagnostic: true))
            {
                LogHardwareRuntime(
                    "V3.ProcessingSession.Rejected",
                    "DB25 STOP interlock rejected the processing session.",
                    null,
                    null,
                    new Dictionary<string, object>
                    {
                        ["reason"] =
                            "Db25StopInterlock"
                    });
                runToken = default;
                return false;
            }
            lock (_ctsLock)
            {
                // A caller that captured _redLightTransitionEpoch before stopping or parking the
                // red light passes it here; any red-light transition since then bumps the epoch,
                // and the session is refused rather than starting against a light state the caller
                // never saw.
                if (requiredRedLightTransitionEpoch.HasValue &&
                    requiredRedLightTransitionEpoch.Value !=
                    Volatile.Read(ref _redLightTransitionEpoch))
                {
                    LogHardwareRuntime(
                        "V3.ProcessingSession.Rejected",
                        "The red-light transition epoch changed before the session could start.",
                        null,
                        null,
                        new Dictionary<string, object>
                        {
                            ["reason"] =
                                "RedLightTransitionEpochChanged",
                            ["requiredEpoch"] =
                                requiredRedLightTransitionEpoch.Value,
                            ["currentEpoch"] =
                                Volatile.Read(
                                    ref _redLightTransitionEpoch)
                        });
                    runToken = default;
                    return false;
                }
                // The red light counts as busy while it is starting or running, and also while an
                // exit-park is in progress unless allowRedLightExitPark is set; the latter lets
                // the caller that is itself parking the red light start its session.
                var redLightBusyForProcessing =
                    _redLightStarting ||
                    (_redLight?.IsRunning ??
                     false) ||
                    (!allowRedLightExitPark &&
                     Volatile.Read(
                        ref _redLightExitParkCount) > 0);
                // Any other EP4/EP2 owner, including a non-zero count of standalone EP2 output
                // writes, blocks the session. A latched handoff fault also blocks it, and that
                // fault is reported ahead of every other reason.
                if (_isProcessing ||
                    redLightBusyForProcessing ||
                    _isTestLaserRunning ||
                    _auxiliaryEp4OperationRunning ||
                    _deferredCompletionPulseRunning ||
                    _standaloneEp2OutputWriteCount != 0 ||
                    _ep4ReaderHandoffFaulted)
                {
                    LogHardwareRuntime(
                        "V3.ProcessingSession.Rejected",
                        _ep4ReaderHandoffFaulted
                            ? "EP4 reader handoff fault requires reconnect."
                            : "Another EP4 owner or processing session is still active.",
                        null,
                        null,
                        new Dictionary<string, object>
                        {
                            ["reason"] =
                                _ep4ReaderHandoffFaulted
                                    ? "Ep4ReaderHandoffFault"
                                    : redLightBusyForProcessing
                                        ? "RedLightBusy"
                                        : _isTestLaserRunning
                                            ? "TestLaserBusy"
                                            : _auxiliaryEp4OperationRunning
                                                ? "AuxiliaryEp4Busy"
                                                : _deferredCompletionPulseRunning
                                                    ? "DeferredCompletionPulseBusy"
                                                    : "AlreadyProcessing"
                        });
                    runToken = default;
                    return false;
                }
                // The previous session's token source is disposed only here, when a new session
                // replaces it; EndProcessingSession leaves it alive, so FinishProcessingSession
                // can still cancel it.
                _runCts?.Dispose();
                _runCts = new CancellationTokenSource();
                // The flags below mirror the reset in EndProcessingSession, so a session never
                // inherits pause, cancel, stop or finishing state from the previous one.
                _isPaused = false;
                _cancelRequested = false;
                _safetyStopRequested = 0;
                _sessionFinishing = false;
                _stopAckPending = false;
                // A completed task as the tail lets FinishProcessingSession wait on it
                // unconditionally even if no EP2 control write was queued.
                _sessionEp2ControlTail = Task.CompletedTask;
                // While set, TryReserveRedLightStart refuses any red-light start for the life of
                // this session.
                _nonMarkingLightForbidden = forbidNonMarkingLightWhileBusy;
                // The generation number is written into dark-run logs, so entries from consecutive
                // sessions can be told apart.
                _processingGeneration++;
                // A dark-run operation id is created only when MarkPipelineTimingLog reports a
                // hardware dark run; every dark-run helper below is a no-op while this stays null.
                _hardwareDarkRunOperationId =
                    MarkPipelineTimingLog
                        .IsHardwareDarkRun
                        ? MarkPipelineTimingLog
                            .NewOperationId(
                                "hardware-dark-run")
                        : null;
                _hardwareDarkRunPauseState = -1;
                // -1 is neither 0 nor 1, so the first PublishConfirmedProcessingPauseState call of
                // the session always raises its event, whichever state it confirms.
                Interlocked.Exchange(
                    ref _confirmedProcessingPauseState,
                    -1);
                // 复位暂停信号；供本次作业在 EP2 边界等待。
                _pauseGate.Set();
                // Set last, after every field is reset, so anything that sees _isProcessing under
                // the lock also sees the fresh session state.
                _isProcessing = true;
                runToken = _runCts.Token;
                LogHardwareRuntime(
                    "V3.ProcessingSession.Accepted",
                    data: new Dictionary<string, object>
                    {
                        ["requiredRedLightEpoch"] =
                            requiredRedLightTransitionEpoch?.ToString() ??
                                "<none>",
                        ["allowRedLightExitPark"] =
                            allowRedLightExitPark
                    });
            }

            return true;
        }

        /// <summary>
        /// Returns true when the hardware operation may proceed. Only a 32-bit process driving real
        /// transport is inspected; dump-only runs, runs without real transport and 64-bit processes
        /// always pass. A failed inspection is treated like a denial.
        /// </summary>
        private bool EnsureProcessAddressSpaceForHardwareOperation(
            string operation)
        {
            if (DumpOnly || !HasRealTransport ||
                IntPtr.Size != 4)
            {
                return true;
            }

            var snapshotReady =
                ProcessAddressSpaceGuard
                    .TryEvaluateCurrent(
                        out var snapshot,
                        out var decision,
                        out var inspectionError);
            if (snapshotReady && decision.Allowed)
            {
                return true;
            }

            // The log reason is either the guard's own denial reason or the inspection error
            // prefixed with a fixed text.
            var reason = snapshotReady
                ? decision.Reason
                : "Address-space inspection failed: " +
                  inspectionError;
            // Localized user message ending with error code TELVIBEX-1010, shown through
            // PortStatusChanged.
            var user =
                "32 位进程可用地址空间不足或无法验证，" +
                "已在出光前阻止本次操作。" +
                "请保存文件并重启程序。" +
                Environment.NewLine +
                "错误代码：TELVIBEX-1010";
            // When inspection failed, the snapshot fields logged here are whatever the guard put
            // into the out value.
            LogHardwareRuntime(
                "V3.AddressSpace.Rejected",
                reason,
                null,
                null,
                new Dictionary<string, object>
                {
                    ["operation"] = operation,
                    ["inspectionSucceeded"] =
                        snapshotReady,
                    ["addressSpaceLimitBytes"] =
                        snapshot.AddressSpaceLimitBytes,
                    ["totalFreeBytes"] =
                        snapshot.TotalFreeBytes,
                    ["largestFreeRegionBytes"] =
                        snapshot.LargestFreeRegionBytes
                });
            try
            {
                PortStatusChanged?.Invoke(
                    user,
                    HardwareEventLevel.Error);
            }
            catch
            {
                // UI 通知不能单独构成拦截保证；
            }
            // The refusal comes from this return value, whether or not the UI notification
            // succeeded.
            return false;
        }

        /// <summary>结束本次作业会话。</summary>
        private void EndProcessingSession()
        {
            lock (_ctsLock)
            {
                _isProcessing = false;
                _isPaused = false;
                _cancelRequested = false;
                _safetyStopRequested = 0;
                _sessionFinishing = false;
                _stopAckPending = false;
                _sessionEp2ControlTail = Task.CompletedTask;
                _nonMarkingLightForbidden = false;
                _hardwareDarkRunOperationId = null;
                _hardwareDarkRunPauseState = -1;
                Interlocked.Exchange(
                    ref _confirmedProcessingPauseState,
                    -1);
                _pauseGate.Set();   // 唤醒可能阻塞在 Wait() 的执行器
            }
        }

        /// <summary>前向收尾状态</summary>
        /// <remarks>deferRedPointer: a deferred completion owns the end outputs (the mark-end pulse and
        /// the red pointer), so neither is driven here. restoreLightState releases a red pointer the
        /// session left on; restoreIdleMonitor restarts the status monitor; stopGalvoMotion cancels
        /// the run token of an unfinished run.</remarks>
        private bool FinishProcessingSession(
            bool completedOk,
            bool driveMarkingOutputs = true,
            bool deferMarkEndOutput = false,
            bool restoreLightState = false,
            bool restoreIdleMonitor = false,
            bool deferRedPointer = false,
            bool stopGalvoMotion = false)
        {
            // stopped records whether a stop acknowledgement was pending when finishing began; it
            // both forces a failed result and triggers the stop-ack pulse.
            bool stopped;
            Task tail;
            bool outputsOk = true;

            // Setting _sessionFinishing and taking the pending stop ack in one locked step
            // consumes the flag, so a stop ack is pulsed at most once per finish.
            lock (_ctsLock)
            {
                _sessionFinishing = true;
                stopped = _stopAckPending;
                _stopAckPending = false;
                tail = _sessionEp2ControlTail;
            }

            try
            {
                try
                {
                    // The queued EP2 control tail is awaited synchronously before any end output
                    // is driven, so the end outputs are not written while a control write is still
                    // in flight. Its failure is ignored here because the finish must still run.
                    if (tail != null)
                    {
                        tail.GetAwaiter().GetResult();
                    }
                }
                catch (Exception)
                {
                }

                if (stopped)
                    completedOk = false;
                // An unfinished run cancels its run token, so no dispatch loop keeps the galvo moving.
                if (stopGalvoMotion && !completedOk)
                {
                    lock (_ctsLock)
                    {
                        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
                    }
                }
                // completedOk is forwarded only when neither the mark-end output nor the red
                // pointer is deferred; a deferred completion writes them later. For example,
                // completedOk true with deferMarkEndOutput true drives the outputs as not
                // completed.
                if (driveMarkingOutputs)
                {
                    // MarkLoopBusy already covers the next run.  Do not force it
                    // false until after the terminal state mailbox has been
                    // submitted, otherwise a continuous submission can enter
                    // normal ARMED before the stop completion is recorded.
                    outputsOk =
                        DriveMarkingStateOutputs(
                            markEnd: false,
                            completedOk: completedOk && !deferMarkEndOutput && !deferRedPointer);
                }
                if (stopped &&
                    _portMonitorConfig is { } stopAckConfig)
                {
                    // PulseOutputRole is evaluated before the && with outputsOk, so the stop
                    // acknowledgement is pulsed even when the marking outputs already failed.
                    outputsOk =
                        PulseOutputRole(
                            stopAckConfig.StopAckOutput,
                            stopAckConfig.StopAckPulseWidthMs) &&
                        outputsOk;
                }
            }
            finally
            {
                // The finally block always logs, ends the session and notifies observers, even if
                // the tail wait, an output write or the pulse throws.
                LogHardwareDarkRunControl(
                    "SessionFinished",
                    completedOk
                        ? "Success"
                        : stopped
                            ? "Stopped"
                            : "Failed");
                EndProcessingSession();
                // Publishes the inactive, unpaused state only after EndProcessingSession, so
                // observers that react by starting new work find the slot already free.
                NotifyProcessingStateChanged(
                    false,
                    false);
                // The status monitor is restarted only after the session has ended, when the
                // caller asks for it.
                if (restoreIdleMonitor)
                    StartStatusMonitor();
            }

            // A red pointer left on by the session returns to released, unless the deferred
            // completion still owns the outputs.
            if (restoreLightState && !deferRedPointer &&
                Volatile.Read(ref _redPointerExpected) == 1)
                TryWriteRedPointer(false, "processing finish");

            // The result reports only whether the end-output writes succeeded, not whether the run
            // itself completed.
            return outputsOk;
        }

        private void NotifyProcessingStateChanged(
            bool active,
            bool isPaused)
        {
            // ProcessingStateChanged drives long-running actions. Missing the
            // EP4 idle edge can leave loop/sequence execution waiting on an
            // action that hardware already completed.
            try
            {
                // Exceptions from any handler are swallowed, so one faulty handler cannot stop
                // FinishProcessingSession from finishing.
                ProcessingStateChanged?.Invoke(active, isPaused);
            }
            catch (Exception)
            {
                // Observer exceptions must not alter the EP4 protocol state.
            }
        }

        /// <summary>
        /// Raises ProcessingPauseStateConfirmed only when the confirmed state changes. Starting
        /// from -1 after a session reset, confirming paused raises the event (-1 to 1); confirming
        /// paused again is ignored (1 to 1); confirming running raises it again (1 to 0).
        /// </summary>
        private void PublishConfirmedProcessingPauseState(bool paused)
        {
            var value = paused ? 1 : 0;
            var previous = Interlocked.Exchange(
                ref _confirmedProcessingPauseState,
                value);
            if (previous == value)
            {
                return;
            }

            try
            {
                ProcessingPauseStateConfirmed?.Invoke(paused);
            }
            catch (Exception)
            {
                // Observer exceptions must not alter EP2/MC_PAUSE safety state.
            }
        }

        /// <summary>
        /// Applies to a dark-run session only. It sets bit 0 of the caller's session flags through
        /// the ref parameter, so the caller's own copy is changed, and it logs that zero emission
        /// is enforced.
        /// </summary>
        private void ArmHardwareDarkRunSession(
            ref V3TrackConverter.V3SessionParams sessionParams,
            string dispatchMode)
        {
            var operationId =
                Volatile.Read(
                    ref _hardwareDarkRunOperationId);
            if (string.IsNullOrWhiteSpace(operationId))
            {
                return;
            }

            sessionParams.Flags |= 1u; // PWM off
            MarkPipelineTimingLog.Write(
                operationId,
                "SessionArmed",
                "Mark.HardwareDarkRun",
                null,
                "ZeroEmissionEnforced",
                new Dictionary<string, object>
                {
                    ["dispatchMode"] = dispatchMode,
                    ["pwmOff"] = true,
                    ["protocolPointGuard"] = true,
                    ["markingOutputSuppressed"] = true
                });
        }

        /// <summary>
        /// In a dark-run session, clears LaserEn and Power on every point in place before dispatch,
        /// and logs how many points had emission requested. Example: three points where one has
        /// LaserEn set with power 0, one has power 50 with LaserEn clear, and one has both off give
        /// originallyEnabledPointCount 2.
        /// </summary>
        private void ForceHardwareDarkRunPoints(
            List<ILaserProtocol.V3Point> points,
            string dispatchMode)
        {
            var operationId =
                Volatile.Read(
                    ref _hardwareDarkRunOperationId);
            if (string.IsNullOrWhiteSpace(operationId) ||
                points is null)
            {
                return;
            }

            var enabled = 0;
            for (var index = 0;
                 index < points.Count;
                 index++)
            {
                var point = points[index];
                if (point.LaserEn || point.Power != 0)
                {
                    enabled++;
                }

                // The point is cleared and stored back at the same index, so the list holds the
                // cleared value.
                point.LaserEn = false;
                point.Power = 0;
                points[index] = point;
            }

            MarkPipelineTimingLog.Write(
                operationId,
                "PointStreamForcedOff",
                "Mark.HardwareDarkRun",
                null,
                "AllPointsLaserOff",
                new Dictionary<string, object>
                {
                    ["dispatchMode"] = dispatchMode,
                    ["pointCount"] = points.Count,
                    ["originallyEnabledPointCount"] = enabled,
                    ["laserEnabledPointCount"] = 0,
                    ["nonZeroPowerPointCount"] = 0
                });
        }

        /// <summary>
        /// Writes a session-control event to the dark-run timing log together with the current
        /// processing generation; it is silent outside a dark run.
        /// </summary>
        private void LogHardwareDarkRunControl(
            string eventName,
            string status)
        {
            var operationId =
                Volatile.Read(
                    ref _hardwareDarkRunOperationId);
            if (string.IsNullOrWhiteSpace(operationId))
            {
                return;
            }

            MarkPipelineTimingLog.Write(
                operationId,
                eventName,
                "Mark.Control",
                null,
                status,
                new Dictionary<string, object>
                {
                    ["processingGeneration"] =
                        Interlocked.Read(
                            ref _processingGeneration)
                });
        }

        /// <summary>
        /// Records the executor's outcome in a dark run. A failure counts as Cancelled only when a
        /// cancel was requested for the session, otherwise as Failed; a null error is logged as an
        /// empty string.
        /// </summary>
        private void LogHardwareDarkRunExecutorResult(
            string dispatchMode,
            bool success,
            string error)
        {
            var operationId =
                Volatile.Read(
                    ref _hardwareDarkRunOperationId);
            if (string.IsNullOrWhiteSpace(operationId))
            {
                return;
            }

            var cancelled = !success &&
                            _cancelRequested;
            MarkPipelineTimingLog.Write(
                operationId,
                "ExecutorCompleted",
                "Mark.HardwareDarkRun",
                null,
                success
                    ? "Success"
                    : cancelled
                        ? "Cancelled"
                        : "Failed",
                new Dictionary<string, object>
                {
                    ["dispatchMode"] = dispatchMode,
                    ["error"] = error ?? string.Empty,
                    ["cancelRequested"] = _cancelRequested,
                    ["processingGeneration"] =
                        Interlocked.Read(
                            ref _processingGeneration)
                });
        }

        /// <summary>
        /// Returns true when the executor's EP4 reader is known to be released: there is no
        /// executor, its reader has stopped, or it never used this service's transport. Otherwise
        /// it latches a handoff fault and returns false.
        /// </summary>
        private bool ConfirmExecutorEp4ReaderReleased(
            V3SessionExecutor executor,
            string context)
        {
            if (executor == null ||
                executor.IsEp4ReaderStopped)
            {
                return true;
            }

            // Test executors can intentionally carry a null transport.  They
            // never opened EP4, so do not turn that isolation mechanism into a
            // real-hardware fault.
            if (!executor.UsesTransport(_transport))
            {
                return true;
            }

            return FaultEp4ReaderHandoff(context);
        }

        private bool ConfirmRedLightEp4ReaderReleased(
            V3RedLightRunner runner,
            string context)
        {
            // The cached authentication is dropped whenever this service's runner reset its
            // cipher, before and regardless of whether the reader release check below passes.
            if (runner != null &&
                runner.CipherWasReset &&
                runner.UsesTransport(_transport))
            {
                // A persisted RED_LIGHT cycle reset the AES pair to the
                // authentication-negotiated build boundary.  Drop the service
                // session cache so both handshake styles begin again at 17/17.
                InvalidateCachedAuth();
            }

            // For a red-light runner, release requires both a stopped EP4 reader and confirmed
            // hardware idle; either one alone is treated as a handoff fault when the runner shares
            // this service's transport.
            if (runner == null ||
                (runner.IsEp4ReaderStopped &&
                 runner.IsHardwareIdleConfirmed))
            {
                return true;
            }
            if (!runner.UsesTransport(_transport))
            {
                return true;
            }
            return FaultEp4ReaderHandoff(context);
        }

        /// <summary>
        /// Latches the handoff fault, invalidates status and cached authentication, latches a DB25
        /// protocol fault and publishes a technical error. While _ep4ReaderHandoffFaulted is set,
        /// processing sessions, auxiliary EP4 operations, red-light starts and CanAcquireEp4Reader
        /// are all refused. It always returns false, so callers can return its result directly.
        /// </summary>
        private bool FaultEp4ReaderHandoff(string context)
        {
            _ep4ReaderHandoffFaulted = true;
            _hasStatus = false;
            InvalidateCachedAuth();
            LatchDb25ProtocolFault(
                "EP4 reader handoff fault after " + context);
            var message =
                "EP4 reader handoff failed after " +
                context +
                "; reconnect the board before marking again.";
            PublishTechnicalHardwareError(
                "Ep4ReaderHandoff",
                message,
                HardwareEventLevel.Error);
            return false;
        }

        /// <summary>
        /// Returns false only while an EP4 reader handoff fault is latched.
        /// </summary>
        private bool CanAcquireEp4Reader(string operation)
        {
            if (_ep4ReaderHandoffFaulted)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Claims EP4 for a short auxiliary operation under _ctsLock. It is refused while a
        /// processing session, a red-light start or run, the test laser, another auxiliary
        /// operation, a deferred completion pulse, a standalone EP2 write or a latched handoff
        /// fault is active. After a true result, the caller must call EndAuxiliaryEp4Operation, or
        /// every later EP4 owner stays refused.
        /// </summary>
        private bool TryBeginAuxiliaryEp4Operation(string operation)
        {
            lock (_ctsLock)
            {
                if (_isProcessing ||
                    _redLightStarting ||
                    IsRedLightRunning ||
                    _isTestLaserRunning ||
                    _auxiliaryEp4OperationRunning ||
                    _deferredCompletionPulseRunning ||
                    _standaloneEp2OutputWriteCount != 0 ||
                    _ep4ReaderHandoffFaulted)
                {
                    return false;
                }
                _auxiliaryEp4OperationRunning = true;
                return true;
            }
        }

        private void EndAuxiliaryEp4Operation()
        {
            lock (_ctsLock)
            {
                _auxiliaryEp4OperationRunning = false;
            }
        }

        /// <summary>
        /// Reserves a red-light start. It is stricter than the processing gate: it also refuses
        /// while the mark loop is busy, while the session forbids non-marking light, while a
        /// red-light exit-park is counted, and while a stop-for-marking is pending. The DB25 check
        /// runs before the lock.
        /// </summary>
        private bool TryReserveRedLightStart()
        {
            if (!Db25StopAllowsOperation(
                    "red light",
                    diagnostic: true))
            {
                return false;
            }
            lock (_ctsLock)
            {
                if (MarkLoopBusy ||
                    _isProcessing ||
                    _nonMarkingLightForbidden ||
                    _redLightStarting ||
                    _isTestLaserRunning ||
                    _auxiliaryEp4OperationRunning ||
                    _deferredCompletionPulseRunning ||
                    _standaloneEp2OutputWriteCount != 0 ||
                    _ep4ReaderHandoffFaulted ||
                    Volatile.Read(
                        ref _redLightExitParkCount) > 0 ||
                    Volatile.Read(
                        ref _redLightStopForMarkingPending) != 0)
                {
                    return false;
                }

                // _redLightStarting also makes TryBeginProcessingSession and
                // TryBeginAuxiliaryEp4Operation refuse until ReleaseRedLightStartReservation
                // clears it; any stop intent left from an earlier start is cleared.
                _redLightStarting = true;
                _redLightStopIntentDuringStart = 0;
                return true;
            }
        }

        /// <summary>
        /// Drops the start reservation. A pending stop-for-marking request is cleared only when no
        /// red-light runner is running; against a running runner it stays pending and keeps
        /// blocking new red-light starts.
        /// </summary>
        private void ReleaseRedLightStartReservation()
        {
            lock (_ctsLock)
            {
                _redLightStarting = false;
                _redLightStopIntentDuringStart = 0;
                if (_redLight == null ||
                    !_redLight.IsRunning)
                {
                    Interlocked.Exchange(
                        ref _redLightStopForMarkingPending,
                        0);
                }
            }
        }

        /// <summary>
        /// Runs each fiber session range as its own executor session over the slice of points its
        /// groups cover, translating group indices, point offsets and progress between local and
        /// whole-mark numbering. It returns false for no ranges, on the first failed session, or
        /// when every range was empty. Only the first non-empty range can run the pre-transport
        /// prelude, and only if initialSkipHandshake is false.
        /// </summary>
        private bool ExecuteBufferedFiberSessionRanges(
            V3SessionExecutor executor,
            List<ILaserProtocol.V3Point> points,
            Action<int, int>? progressCallback,
            Action<int, int, bool>? executionProgressCallback,
            CancellationToken ct,
            V3TrackConverter.V3SessionParams sessionParams,
            int[] groupEndIndices,
            string?[] groupLabels,
            Action<int, string?>? groupCompletedCallback,
            uint[] groupPwm,
            uint[] groupQ,
            ushort[]? groupMopa,
            V3FiberSessionRange[] sessionRanges,
            bool initialSkipHandshake)
        {
            if (sessionRanges is null || sessionRanges.Length == 0)
            {
                return false;
            }

            var copyPreTransportIntroduced = false;

            foreach (var range in sessionRanges)
            {
                // Throws ArgumentOutOfRangeException for a malformed range, so the indexing of
                // groupEndIndices below stays in bounds.
                CheckFiberSessionRange(
                    range,
                    groupEndIndices.Length);
                // groupEndIndices holds cumulative exclusive end points. With [3, 7, 10] and a
                // range over groups 1 and 2, pointStart is 3, pointEnd is 10 and the slice has 7
                // points.
                var pointStart =
                    range.StartGroup == 0
                        ? 0
                        : groupEndIndices[range.StartGroup - 1];
                var pointEnd =
                    groupEndIndices[range.EndGroupExclusive - 1];
                var rangePointCount = pointEnd - pointStart;
                // A range whose groups hold no points still reports each of its groups as
                // completed, so group-completion observers see every group; no executor session is
                // started for it.
                if (rangePointCount <= 0)
                {
                    // Empty groups must not create pre-transport sessions.
                    for (var group = range.StartGroup;
                         group < range.EndGroupExclusive;
                         group++)
                    {
                        var label =
                            groupLabels != null &&
                            group < groupLabels.Length
                                ? groupLabels[group]
                                : null;
                        groupCompletedCallback?.Invoke(group, label);
                    }
                    continue;
                }
                var rangePoints = points.GetRange(
                    pointStart,
                    rangePointCount);
                var rangePwm = new uint[range.GroupCount];
                var rangeQ = new uint[range.GroupCount];
                var rangeMopa =
                    groupMopa is null
                        ? null
                        : new ushort[range.GroupCount];
                // Group ends are rebased to the slice: with the example above, the local ends
                // become 4 and 7.
                var rangeEnds = new int[range.GroupCount];
                var rangeLabels = new string?[range.GroupCount];
                for (var localIndex = 0;
                     localIndex < range.GroupCount;
                     localIndex++)
                {
                    var sourceIndex = range.StartGroup + localIndex;
                    rangePwm[localIndex] = groupPwm[sourceIndex];
                    rangeQ[localIndex] = groupQ[sourceIndex];
                    rangeEnds[localIndex] =
                        groupEndIndices[sourceIndex] - pointStart;
                    rangeLabels[localIndex] =
                        groupLabels != null &&
                        sourceIndex < groupLabels.Length
                            ? groupLabels[sourceIndex]
                            : null;
                    if (groupMopa is not null &&
                        rangeMopa is not null)
                    {
                        rangeMopa[localIndex] =
                            groupMopa[sourceIndex];
                    }
                }

                // Once one range has run, later ranges reuse the open transport and skip the
                // pre-transport prelude.
                var skipPreTransport =
                    copyPreTransportIntroduced || initialSkipHandshake;

                // The first group's PWM and Q values seed the session; a valid range has at least
                // one group, so index 0 exists. Progress and group callbacks are shifted back to
                // whole-mark positions and totals.
                var completed = executor.ExecuteSession(
                    rangePoints,
                    (sent, _) => progressCallback?.Invoke(
                        pointStart + sent,
                        points.Count),
                    ct,
                    rangePwm[0],
                    sessionParams.LaserType,
                    rangeQ[0],
                    sessionParams.Flags,
                    rangeEnds,
                    rangeLabels,
                    (localGroup, label) =>
                        groupCompletedCallback?.Invoke(
                            range.StartGroup + localGroup,
                            label),
                    rangePwm,
                    rangeQ,
                    skipPreTransport,
                    sessionParams.FiberConfiguration,
                    rangeMopa,
                    (done, _, confirmed) =>
                        executionProgressCallback?.Invoke(
                            pointStart + done,
                            points.Count,
                            confirmed));
                // Set even when the session fails, although a failure returns immediately.
                copyPreTransportIntroduced = true;
                if (!completed)
                    return false;
            }

            // True here means at least one non-empty range actually ran.
            return copyPreTransportIntroduced;
        }

        /// <summary>
        /// Repeats the whole set of fiber ranges copyCount times, or until a copy fails when
        /// copyCount is zero or negative. For each copy it temporarily rewires the executor's start
        /// and completion callbacks, so the caller's handlers fire once per copy rather than once
        /// per range session. The finally block always restores them.
        /// </summary>
        private bool ExecuteContinuousFiberSessionRanges(
            V3SessionExecutor executor,
            List<ILaserProtocol.V3Point> points,
            Action<int, int>? progressCallback,
            CancellationToken ct,
            V3TrackConverter.V3SessionParams sessionParams,
            int[] groupEndIndices,
            string?[] groupLabels,
            Action<int, string?>? groupCompletedCallback,
            uint[] groupPwm,
            uint[] groupQ,
            ushort[]? groupMopa,
            V3FiberSessionRange[] sessionRanges,
            int copyCount,
            Action<int>? onCopyCompleted)
        {
            var infinite = copyCount <= 0;
            var completedCount = 0;
            // The ready frame to FPK owns beam-on latency.  Individual
            // bounded copies are state convergence, not additional optical
            // open intervals.
            var reportCopyStarted =
                executor.OnMarkExecutionStarted;
            var reportCopyCompleted =
                executor.OnMarkExecutionCompleted;
            try
            {
                // A non-positive count means loop until Stop is latched.  The
                // executor itself skips first-session pre-transport on each
                // later iteration while retaining EP2 as the timing owner.
                for (var iteration = 0;
                     infinite || iteration < copyCount;
                     iteration++)
                {
                    // copyStarted and copyClock are fresh for each iteration, so each copy's
                    // elapsed time is measured from that copy's own first execution start.
                    var copyStarted = false;
                    Stopwatch? copyClock = null;
                    // Do not cross the protocol's MCF_START/MCF_CANCEL open
                    // guard with another copy. End and start boundaries are
                    // supplied by the exact EP4 ONLINE/IDLE observations.
                    executor.OnMarkExecutionStarted = () =>
                    {
                        if (copyStarted) return;
                        copyStarted = true;
                        copyClock = Stopwatch.StartNew();
                        reportCopyStarted?.Invoke();
                    };
                    // Per-session completions are swallowed; one completion per copy is reported
                    // after the whole copy succeeds.
                    executor.OnMarkExecutionCompleted = _ => { };
                    // The execution-progress callback is not forwarded in continuous mode; only
                    // sent-point progress is reported.
                    var success = ExecuteBufferedFiberSessionRanges(
                        executor,
                        points,
                        progressCallback,
                        null,
                        ct,
                        sessionParams,
                        groupEndIndices,
                        groupLabels,
                        groupCompletedCallback,
                        groupPwm,
                        groupQ,
                        groupMopa,
                        sessionRanges,
                        // The next copy differs from the completed one only
                        // by its old handshake id.  Reuse the already
                        // open/configured transport and suppress every
                        // model-specific pre-transport prelude.
                        iteration > 0);
                    // A failed copy ends the loop at once and returns false without a completion
                    // report or onCopyCompleted for that copy; this return is the only way out of
                    // an infinite loop.
                    if (!success)
                        return false;
                    if (copyStarted)
                    {
                        copyClock?.Stop();
                        reportCopyCompleted?.Invoke(
                            copyClock?.Elapsed ?? TimeSpan.Zero);
                    }
                    completedCount++;
                    // The callback receives the running count of finished copies, starting at 1.
                    onCopyCompleted?.Invoke(completedCount);
                }
            }
            finally
            {
                // Restoring the caller's callbacks here means a later use of the same executor
                // does not keep the per-copy wrappers.
                executor.OnMarkExecutionStarted = reportCopyStarted;
                executor.OnMarkExecutionCompleted = reportCopyCompleted;
            }
            return true;
        }

        /// <summary>
        /// Accepts only a non-empty half-open range inside the group list. With 3 groups, [0, 3)
        /// passes, while [2, 2), [-1, 1) and [1, 4) throw.
        /// </summary>
        private static void CheckFiberSessionRange(
            V3FiberSessionRange range,
            int groupCount)
        {
            if (range.StartGroup < 0 ||
                range.EndGroupExclusive <= range.StartGroup ||
                range.EndGroupExclusive > groupCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(range),
                    $"Invalid fiber session range " +
                    $"[{range.StartGroup}, " +
                    $"{range.EndGroupExclusive}) for " +
                    $"{groupCount} groups.");
            }
        }

        /// <summary>
        /// Splits an already streaming mark at protocol-proven fiber-parameter
        /// boundaries.  The same handshake id and running host/device pair are
        /// used for all native sessions, so no repeated start/open occurs.
        /// </summary>
        private bool RunStreamingMark(
            List<TELVIBEXPenGroup> groups,
            V3TrackConverter.V3SessionParams sessionParams,
            CancellationToken runToken,
            System.Diagnostics.Stopwatch? swStartLatency)
        {
            // Each group's PWM period and the MOPA pulse parameters feed the catalog planner,
            // which decides where the stream must split.
            var groupPwm =
                new uint[groups.Count];
            var groupMopa =
                BuildGroupMopaPulseParameters(
                    groups,
                    sessionParams.FiberConfiguration);
            for (var index = 0;
                 index < groups.Count;
                 index++)
            {
                groupPwm[index] =
                    ComputeGroupRegs(groups[index]).pwmPeriod;
            }

            // The clean native stream cannot reacquire EP4 between segments.
            // A four-gradient wobble therefore arrives as four ordered
            // segments while MarkEnd is deferred to the single ready frame.
            var plan =
                V3FiberProfileCatalog.PlanSessionRanges(
                    sessionParams.FiberConfiguration,
                    groupPwm,
                    groupMopa);
            // A plan of zero or one range runs the mark unsplit: first group 0, plan index -1, not
            // following an earlier range, last range, and the service's start and completion
            // events forwarded directly.
            if (plan.Length <= 1)
            {
                return RunStreamingMarkCore(
                    groups,
                    sessionParams,
                    runToken,
                    swStartLatency,
                    0,
                    -1,
                    false,
                    true,
                    () => MarkExecutionStarted?.Invoke(),
                    elapsed => MarkExecutionCompleted?.Invoke(elapsed));
            }

            // For a split mark, the start event and clock are taken from whichever range first
            // reports execution start, and the per-range completions are discarded.
            var markStartedReported = false;
            Stopwatch? splitMarkClock = null;
            for (var index = 0; index < plan.Length; index++)
            {
                var range = plan[index];
                CheckFiberSessionRange(range, groups.Count);
                var rangeGroups =
                    groups.GetRange(
                        range.StartGroup,
                        range.GroupCount);
                // Each range runs on its own slice of groups with its starting group offset and
                // plan index; ranges after the first are flagged as following an earlier one, and
                // only the final range is flagged as last. The first failing range stops the mark
                // and returns false, and no completion event is raised.
                if (!RunStreamingMarkCore(
                        rangeGroups,
                        sessionParams,
                        runToken,
                        swStartLatency,
                        range.StartGroup,
                        index,
                        index > 0,
                        index == plan.Length - 1,
                        () =>
                        {
                            if (markStartedReported) return;
                            markStartedReported = true;
                            splitMarkClock =
                                Stopwatch.StartNew();
                            MarkExecutionStarted?.Invoke();
                        },
                        _ => { }))
                {
                    return false;
                }
            }
            // One completion event covers the whole split mark, timed from the first range's
            // start; if no range reported a start, none is raised.
            if (markStartedReported)
            {
                splitMarkClock?.Stop();
                MarkExecutionCompleted?.Invoke(
                    splitMarkClock?.Elapsed ?? TimeSpan.Zero);
            }
            return true;
        }
    }
}

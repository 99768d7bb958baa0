/*
 * Runs one streaming marking session from start to finish. It checks its inputs, sets up optional
 * diagnostics (a point trace, a flight recorder and a pipeline census), configures the laser and
 * commits SESSION_START. It then takes messages from a producer's blocking channel and passes
 * point data to a StreamingLoopState, which batches the points onto EP2. Boundary, segment and IO
 * messages interleave register changes, drains with rotary moves, and GPIO waits or pulses. Once
 * End arrives, it verifies the exact point accounting, waits for the device to consume every
 * point, then sends SESSION_END. Failures go through an emergency abort, and the finally block
 * stops the EP4 reader, restores thread priority and releases the flight recorder slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3
{
    internal sealed partial class V3SessionExecutor
    {
        /// <summary>
        /// Streaming-session executor. Reads Points/Boundary/End messages
        /// off <paramref name="channel"/> and writes V3 points directly to
        /// the device as they arrive.
        /// </summary>
        public bool ExecuteSessionStreaming(
            BlockingCollection<V3StreamMsg> channel,
            V3StreamingProducerState producerState,
            Action<int, int> progressCallback,
            CancellationToken ct,
            uint pwmPeriod = 2400,
            byte laserType = 0,
            uint qPulseCycles = 0,
            uint flags = 0x4000,
            uint[] groupPwmPeriods = null,
            uint[] groupQPulseCycles = null,
            string[] groupLabels = null,
            // Fired once, after the first batch of points has been accepted on EP2: the number of
            // points in that batch and a short note.
            Action<int, string> onFirstBatchSent = null,
            // When true, the crypto handshake is skipped. Caller asserts that
            // another session ran crypto on this connection earlier and the
            // device has stayed powered + USB-bound the whole time.
            bool skipHandshake = false,
            // When non-null, segmented-rotary moves are committed inside this session.
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig rotaryConfig = null,
            // Fired after each segmented-rotary move is committed:
            // lets the UI bind the GCode view to the angle the axis actually moved to.
            Action<double> rotaryMoveCommittedCallback = null,
            // Receives this session's executor log lines (untimestamped) while it runs.
            Action<string> logWriter = null,
            // Fired when a queued-IO pulse writes a GPIO line, so the Live UI lamps
            // track trajectory-embedded frames too.
            Action<int, bool> ioGpioWritten = null,
            V3FiberSessionConfig fiberConfiguration = null,
            ushort[] groupMopaPulseParameters = null,
            double initialRotaryCommandAngleDegrees = 0.0,
            long initialRotaryPositionPulses = 0,
            Action<int, int, bool> executionProgressCallback = null,
            bool denseTwoFrameActive = false,
            Action<int, string> groupCompletedCallback = null,
            Action<string> ioNotify = null)
        {
            // These null guards return false before any diagnostics are created and before the
            // device is touched. LastError is not set on these two paths, so only the log records
            // why the call failed.
            if (channel == null) { Log("[V3Stream] channel == null."); return false; }
            if (producerState == null) { Log("[V3Stream] producerState == null."); return false; }

            // TryCreate can return null, and the check below depends on that. The using
            // declaration disposes the trace writer on every exit from this method, including the
            // early returns and the exception handlers further down.
            using var pointTrace = V3PointTraceWriter.TryCreate(
                PointTracePath, "streaming", PointTraceFieldSizeMm,
                pwmPeriod, qPulseCycles, laserType, flags);
            if (pointTrace is not null)
            {
                Log("[V3PointTrace] 实际下发点监控已开启: " + pointTrace.FilePath);
            }

            // refillProgressLock guards refillPhysicalRanges, which is handed to the scope, and
            // the logical total published at End. logicalProgressTotal stays -1 until the End
            // message arrives and is only written under this lock.
            object refillProgressLock = new();
            var refillPhysicalRanges = new List<(long Start, long End)>();
            long logicalProgressTotal = -1;

            // Each diagnostic switch is on only when its environment variable is exactly "1",
            // compared ordinally. Any other value, such as "true" or " 1", leaves the switch off.
            var fifoGuardRequested = string.Equals(
                Environment.GetEnvironmentVariable("TELVIBEX_V3_FIFO_GUARD"),
                "1", StringComparison.Ordinal);
            var fifoGuardInitialOnly = string.Equals(
                Environment.GetEnvironmentVariable("TELVIBEX_V3_FIFO_GUARD_INITIAL_ONLY"),
                "1", StringComparison.Ordinal);
            var fifoGuardSham = string.Equals(
                Environment.GetEnvironmentVariable("TELVIBEX_V3_FIFO_GUARD_SHAM"),
                "1", StringComparison.Ordinal);
            // The sham and initial-only guard modes are refused unless the session is a hardware
            // dark run. Refusal happens before the try block, so no EP4 reader has started yet and
            // there is nothing to clean up.
            if (!IsFifoGuardDiagnosticModeAllowed(
                    fifoGuardSham,
                    fifoGuardInitialOnly,
                    MarkPipelineTimingLog.IsHardwareDarkRun))
            {
                LastError = "TELVIBEX_V3_FIFO_GUARD_SHAM=1 and TELVIBEX_V3_FIFO_GUARD_INITIAL_ONLY=1 are restricted to hardware-dark-run sessions.";
                Log("[V3Stream][FIFO-GUARD] REFUSED: " + LastError);
                return false;
            }
            // Guard compatibility depends on whether a rotary config is present, on the laser type
            // and on the fiber model id. An incompatible request is silently downgraded to
            // disabled, but the log at the start of consumption reports requested, compatible and
            // enabled separately, so the downgrade can still be seen.
            var fifoGuardCompatible = IsFifoGuardCompatible(
                rotaryConfig is not null,
                laserType,
                fiberConfiguration?.ModelId);
            var fifoGuardEnabled = fifoGuardRequested && fifoGuardCompatible;
            // The lead thresholds are in milliseconds: refill triggers below 60, refill targets
            // 85, transitions need 90. In initial-only mode the guard may refill at most once and
            // for no more than 90 ms in total. Otherwise the count and total caps are int.MaxValue
            // and double.MaxValue, so these settings place no limit on them.
            var fifoGuardSettings = new V3StreamingDeliveryGuardSettings(
                fifoGuardEnabled,
                targetLeadMilliseconds: 85.0,
                refillTriggerLeadMilliseconds: 60.0,
                transitionGuardLeadMilliseconds: 90.0,
                maxRefillCount: fifoGuardInitialOnly ? 1 : int.MaxValue,
                maxTotalRefillMilliseconds: fifoGuardInitialOnly
                    ? 90.0
                    : double.MaxValue);
            var fifoGuard = new V3StreamingDeliveryGuard(fifoGuardSettings);
            // The loop state carries every counter the batch writer, the watchdog and the FIFO
            // guard share with this method; the locals below alias its fields.
            var scope = new StreamingSessionScope
            {
                executor = this, ct = ct, channel = channel, producerState = producerState,
                progressCallback = progressCallback, pointTrace = pointTrace,
                groupPwmPeriods = groupPwmPeriods, groupQPulseCycles = groupQPulseCycles,
                groupMopaPulseParameters = groupMopaPulseParameters,
                fiberConfiguration = fiberConfiguration, laserType = laserType,
                fifoGuard = fifoGuard, fifoGuardSettings = fifoGuardSettings,
                fifoGuardEnabled = fifoGuardEnabled, fifoGuardSham = fifoGuardSham,
                fifoGuardInitialOnly = fifoGuardInitialOnly,
                refillProgressLock = refillProgressLock, refillPhysicalRanges = refillPhysicalRanges,
            };
            // StreamingLoopState wraps the scope and owns the batch writer and the per-session
            // counters. The ref locals declared further down alias its fields, so writes made here
            // and writes made inside loop methods land in the same storage.
            var loop = new StreamingLoopState(scope);
            // These local forwarders let the lambdas and the message dispatch below call the
            // scope's safety and transport checks with a short name.
            void ThrowIfLaserOutputUnsafe(string context) => scope.ThrowIfLaserOutputUnsafe(context);
            void ThrowIfTransportFailed(string context) => scope.ThrowIfTransportFailed(context);
            // These per-connection flags are cleared so that a re-handshake request, a completed
            // register read or a MOPA fallback left over from an earlier session does not carry
            // into this one.
            _regReadDone = false;
            _needsReHandshake = false;
            _ipgMopaFallbackActive = false;
            // Reset cross-stream ack state: each stream opens a fresh FPGA
            // processing chain, so residual _ackedCount / _sentPoints from a
            // previous stream would immediately satisfy the first
            // WaitForPointsConsumed. _statusTick is intentionally NOT reset —
            // it's monotonic since connect and consumers use deltas.
            _ackedCount = 0;
            _sentPoints = 0;
            // LastError is cleared here so that the general catch, which uses ??=, records this
            // session's failure and not one left over from an earlier call.
            LastError = null;
            // Default-zero vars declared up-front so the finally block and
            // early RETURN paths can reference them without triggering
            // CS0165 ("use of unassigned local").
            var pipelineCensus = default(PipelineCensus);
            // preStreamCensusOk becomes true only when the optional pre-point census read
            // succeeds. The error path passes it to AbortBeforePostFailureDiagnostics so that
            // pipelineCensus is treated as a real snapshot only in that case.
            bool preStreamCensusOk = false;
            // These ref locals point into the scope. Assigning flightRecorder below therefore
            // stores it in scope.flightRecorder, where the loop state can reach it too.
            ref bool ep2SubmissionFailureDetected = ref scope.ep2SubmissionFailureDetected;
            ref V3StreamingFlightRecorder flightRecorder = ref scope.flightRecorder;
            // alreadyCompleted is set to true only on the successful return path. The finally
            // block passes it to the flight recorder, and the block resets it to false if the EP4
            // reader fails to stop.
            bool alreadyCompleted = false;
            // The current priority is captured before it is raised, so the finally block can put
            // the thread back to its previous priority on every exit path.
            var originalThreadPriority = Thread.CurrentThread.Priority;
            // Both session callbacks are stored on instance fields for the duration of the call
            // and set back to null in the finally block.
            _sessionLogSink = logWriter;
            _sessionFirstBatchSent = onFirstBatchSent;
            try
            {
                // The EP4 reader starts as the first step inside the try, so every later return or
                // exception reaches the StopEp4Reader call in the finally block.
                StartEp4Reader(ct);
                // TryCreate returns null when flight recording is off. The recorder captures the
                // point format mode, the flags, the transport type name and whether dense
                // two-frame mode is active.
                flightRecorder = V3StreamingFlightRecorder.TryCreate(
                    V3Protocol.PointOnlyMode,
                    flags,
                    _transport.GetType().FullName,
                    denseTwoFrameActive);
                if (flightRecorder is not null)
                {
                    // The recorder claims the shared slot only if the slot is empty. If another
                    // recorder already holds it, this session returns false. The finally block's
                    // CompareExchange clears the slot only when it still holds this session's
                    // recorder, so the other session's recorder is left in place.
                    if (Interlocked.CompareExchange(
                            ref _activeStreamingFlightRecorder,
                            flightRecorder,
                            null) is not null)
                    {
                        LastError = "A streaming flight recorder is already active; refusing overlapping session diagnostics.";
                        LogDiagnosticNonThrowing("[V3StreamFlight] " + LastError);
                        return false;
                    }
                    flightRecorder.RecordSessionBegin();
                    LogDiagnosticNonThrowing(
                        "[V3StreamFlight] in-memory recorder enabled: "
                        + $"session={flightRecorder.SessionId}, "
                        + $"output={flightRecorder.FilePath}");
                }
                try
                {
                    // Raising the priority can throw depending on platform and permissions. A
                    // failure only means the session runs at its existing priority.
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                }
                catch
                {
                    // ignore; default priority is acceptable.
                }
                // With skipHandshake the crypto exchange is skipped and only alarm detection is
                // armed. Otherwise a failed handshake returns false, and the finally block still
                // stops the EP4 reader.
                if (skipHandshake)
                {
                    ArmAlarmDetection();
                }
                else
                {
                    if (!PerformCryptoHandshake(ct))
                    {
                        Log("[V3Stream] Crypto handshake failed.");
                        LogFiberRuntime(
                            "V3.Executor.HandshakeFailed",
                            fiberConfiguration,
                            "stream",
                            extra: new Dictionary<string, object>
                            {
                                ["skipHandshake"] = skipHandshake,
                            });
                        return false;
                    }
                }

                // Per-group registers are used only when both arrays are present, have equal
                // length and are non-empty. For example, periods [2400, 3000] with cycles [0, 10]
                // enable it and start with 2400 and 0. Arrays of length 2 and 3 disable it, and
                // the scalar pwmPeriod and qPulseCycles are used instead.
                bool perGroupRegs = loop.perGroupRegs = groupPwmPeriods != null
                    && groupQPulseCycles != null
                    && groupPwmPeriods.Length == groupQPulseCycles.Length
                    && groupPwmPeriods.Length > 0;
                ref int loadedRegGroup = ref loop.loadedRegGroup;
                uint initialPwm = perGroupRegs ? groupPwmPeriods[0] : pwmPeriod;
                uint initialQ = perGroupRegs ? groupQPulseCycles[0] : qPulseCycles;
                // The starting MOPA pulse comes from the fiber configuration and the per-group
                // parameters, using the group count. A null groupPwmPeriods counts as zero groups.
                var initialMopaPulse = ResolveInitialMopaPulse(
                    fiberConfiguration,
                    groupMopaPulseParameters,
                    groupPwmPeriods?.Length ?? 0);
                // The fiber transition plan is validated before any laser register is written. A
                // rejected plan returns false without configuring the laser.
                if (!ValidateSingleSessionFiberTransitions(
                        fiberConfiguration,
                        groupPwmPeriods,
                        groupMopaPulseParameters,
                        perGroupRegs,
                        "stream"))
                    return false;
                // The laser is configured with group 0's values, or the scalars, before
                // SESSION_START, so the first points run with the first group's settings.
                if (!ConfigureLaserBeforeSession(
                        initialPwm, laserType, initialQ, flags,
                        fiberConfiguration, initialMopaPulse,
                        "stream-init", ct)) return false;

                // The point-integrity state and the laser output check must both pass before the
                // session is committed. A throw from either one reaches the general catch and its
                // abort path.
                EnsurePointIntegrityClear("before streaming SESSION_START", ct);
                ThrowIfLaserOutputUnsafe("before SESSION_START commit");
                // The ack session is prepared with a total of -1 because the physical point count
                // is unknown until End; SetBatchProgressTotal supplies it later. The adapter
                // lambda is created only when the caller gave a progress callback, so null passes
                // through unchanged.
                PrepareBatchAckSession(
                    -1,
                    executionProgressCallback is null
                        ? null
                        : (sent, logical, finished) =>
                            executionProgressCallback(sent, logical, finished));
                // SESSION_START depends on the producer state. If conversion fails first, the
                // returned exception's type and message become LastError, and nothing has been
                // sent to the device yet.
                if (!TryWriteStreamingSessionStart(
                        producerState,
                        ct,
                        out var streamingStartFailure))
                {
                    LastError = "Streaming conversion failed before SESSION_START: "
                        + streamingStartFailure.GetType().Name + ": " + streamingStartFailure.Message;
                    Log("[V3Stream] " + LastError + "; no SESSION_START or POINT was submitted.");
                    return false;
                }
                // An unconfirmed start throws after 800 ms. The throw is caught by the general
                // catch, which aborts the session.
                if (!TryWaitForSessionActive(800, ct))
                    throw new TimeoutException("Streaming SESSION_START was not confirmed active within 800 ms; no POINT was submitted.");
                // The moved counter read after the start is confirmed becomes the baseline. Every
                // later WaitForPointsConsumed call measures consumption relative to it, so points
                // moved in an earlier session do not count.
                int movedBaseline = loop.movedBaseline = ReadStableMovedBaselineAfterSessionStartOrThrow(
                    "streaming session", ct);
                // Batch acking is activated only after the baseline is read, and before the first
                // point is written.
                ActivateBatchAckSession();
                // The census is read only when a log writer, the mark monitor or
                // TELVIBEX_STREAM_CENSUS=1 is active. A failed read is logged and ignored, leaving
                // preStreamCensusOk false.
                if (LogWriter is not null || V3MarkMonitor.Active
                    || string.Equals(
                        Environment.GetEnvironmentVariable("TELVIBEX_STREAM_CENSUS"),
                        "1", StringComparison.Ordinal))
                {
                    // Only mark-performance diagnostics need this extra bounded
                    // control-plane read. It is gated so production streaming
                    // still sends points immediately after SESSION_START commit.
                    try
                    {
                        pipelineCensus = ReadCensus(ct);
                        preStreamCensusOk = true;
                        LogCensusSnapshot(
                            $"stream before first point (skipHandshake={skipHandshake})",
                            pipelineCensus);
                    }
                    catch (Exception censusEx)
                    {
                        Log($"[V3Stream] pre-point census read failed: {censusEx.Message}");
                    }
                }

                // The segment buffer holds one full batch of encoded points, MaxBatchPoints ×
                // BytesPerPoint bytes, and is reused for every write. The trace arrays are
                // allocated only when a point trace or flight recorder needs the decoded points.
                int bpp = loop.bpp = V3Protocol.BytesPerPoint;
                int MaxBatchPoints = loop.MaxBatchPoints = V3Protocol.MaximumPointsPerBatch;
                var segBuf = loop.segBuf = new byte[MaxBatchPoints * bpp];
                var traceSegPoints = loop.traceSegPoints = (pointTrace is not null || flightRecorder is not null)
                    ? new ILaserProtocol.V3Point[MaxBatchPoints] : null;
                var traceSegRefill = loop.traceSegRefill = pointTrace is null ? null : new bool[MaxBatchPoints];
                var segEffectiveCycles = loop.segEffectiveCycles = new long[MaxBatchPoints];
                ref int segCount = ref loop.segCount;
                ref int segLogicalCount = ref loop.segLogicalCount;
                ref bool segAllEffectivePointsDark = ref loop.segAllEffectivePointsDark;

                ref long globalIdx = ref loop.globalIdx;
                ref long logicalIdx = ref loop.logicalIdx;
                ref long sentPoints = ref loop.sentPoints;
                ref long sentLogicalPoints = ref loop.sentLogicalPoints;
                ref long total = ref loop.total;
                long physicalHoldSumAtEnd = 0;
                ref long logicalTotal = ref loop.logicalTotal;
                long holdSumFromMsg = 0;
                ref long physicalHoldSum = ref loop.physicalHoldSum;
                ref long submittedPhysicalCycles = ref loop.submittedPhysicalCycles;
                // The outstanding-cycle ledger, with capacity 256, exists only when the FIFO guard
                // is enabled; otherwise the loop receives null.
                var submittedTiming = loop.submittedTiming = fifoGuardEnabled ? new V3OutstandingCycleLedger(256) : null;
                ref long laserOnPoints = ref loop.laserOnPoints;
                ref long laserOnHoldCycles = ref loop.laserOnHoldCycles;
                ref long firstLaserOnIndex = ref loop.firstLaserOnIndex;
                ref long firstLaserOnLogicalIndex = ref loop.firstLaserOnLogicalIndex;
                ref ushort firstLaserX = ref loop.firstLaserX;
                ref ushort firstLaserY = ref loop.firstLaserY;
                ref uint firstLaserHold = ref loop.firstLaserHold;
                ref byte firstLaserPower = ref loop.firstLaserPower;
                ref ushort lastPointX = ref loop.lastPointX;
                ref ushort lastPointY = ref loop.lastPointY;
                ref uint lastPointHold = ref loop.lastPointHold;
                ref bool lastPointLaser = ref loop.lastPointLaser;
                ref byte lastPointPower = ref loop.lastPointPower;
                ref bool firstLaserBatchLogged = ref loop.firstLaserBatchLogged;
                ref Stopwatch markExecutionClock = ref loop.markExecutionClock;
                int fifoHighWater = loop.FifoHighWater = FifoHighWaterPoints;
                // The low-water mark is capped at 500 points below the high-water mark. For
                // example, with both configured as 6000 the low mark becomes 5500; with a high of
                // 6000 and a low of 4000 it stays 4000.
                int fifoLowWater = loop.FifoLowWater = Math.Min(FifoLowWaterPoints, fifoHighWater - 500);
                ref int ep2Timeouts = ref loop.ep2Timeouts;
                ref bool firstBatchSubmitted = ref loop.firstBatchSubmitted;
                ref long fullBatchWriteCount = ref loop.fullBatchWriteCount;
                ref long partialBatchWriteCount = ref loop.partialBatchWriteCount;
                ref long safeBoundaryCount = ref loop.safeBoundaryCount;
                ref long safeBoundaryNoFlushCount = ref loop.safeBoundaryNoFlushCount;
                ref long safeBoundaryLowLeadFlushCount = ref loop.safeBoundaryLowLeadFlushCount;
                ref long safeBoundaryRecoveredAfterFlushCount = ref loop.safeBoundaryRecoveredAfterFlushCount;
                ref double minimumObservedGuardLeadMilliseconds = ref loop.minimumObservedGuardLeadMilliseconds;
                ref long postRefillMeasurementCount = ref loop.postRefillMeasurementCount;
                ref long postRefillFreshAckFailureCount = ref loop.postRefillFreshAckFailureCount;
                ref long postRefillContinuityFailureCount = ref loop.postRefillContinuityFailureCount;
                ref long postRefillMeasuredLeadFailureCount = ref loop.postRefillMeasuredLeadFailureCount;
                ref double minimumMeasuredPostRefillLeadMilliseconds = ref loop.minimumMeasuredPostRefillLeadMilliseconds;
                ref double minimumRefillContinuityLeadMilliseconds = ref loop.minimumRefillContinuityLeadMilliseconds;
                ref long fifoGuardClockObservationTicks = ref loop.fifoGuardClockObservationTicks;

                ref double lastFlushMs = ref loop.lastFlushMs; // 本批写 EP2 耗时
                ref int forcedPushes = ref loop.forcedPushes;
                ref DateTime lastHeartbeatUtc = ref loop.lastHeartbeatUtc;
                ref DateTime lastForcedLogUtc = ref loop.lastForcedLogUtc;
                ref DateTime lastReHandshakeUtc = ref loop.lastReHandshakeUtc;
                // These timestamps start at the session start, so the first re-handshake and
                // watchdog intervals are measured from now and not from DateTime.MinValue.
                lastReHandshakeUtc = DateTime.UtcNow;
                ref DateTime lastWatchdogCheck = ref loop.lastWatchdogCheck;
                lastWatchdogCheck = DateTime.UtcNow;

                // Pending boundary state — set when we see a Boundary
                // message in the channel.
                ref int pendingRegGroup = ref loop.pendingRegGroup;       // -1 = no pending register write
                ref long pendingRegBoundaryTotal = ref loop.pendingRegBoundaryTotal;
                ref int pendingRegBoundaryTimeoutMs = ref loop.pendingRegBoundaryTimeoutMs;
                ref ushort? pendingRegBoundaryX = ref loop.pendingRegBoundaryX;
                ref ushort? pendingRegBoundaryY = ref loop.pendingRegBoundaryY;
                // The Boundary case keeps its own physical and hold baselines in
                // rotaryPreviousPhysical and rotaryPreviousHold. The segment and IO cases share
                // rotaryPrevHold, so the two kinds of delta are measured from different previous
                // events.
                long rotaryPreviousPhysical = 0;
                long rotaryPreviousHold = 0;
                ref bool certifiedIdleRestartPending = ref loop.certifiedIdleRestartPending;
                long rotaryPrevHold = 0;

                // The rotary angle and pulse position start from the caller's values.
                // RotateAxisInsideActiveSession updates them by ref, so later segments build on
                // where the axis actually moved.
                double rotaryCommandAngleDegrees = initialRotaryCommandAngleDegrees;
                long rotaryPositionPulses = initialRotaryPositionPulses;
                // needResumeFlush is set after a rotary move. The next Points message logs the
                // resume diagnostics and clears the flag; no write depends on it.
                bool needResumeFlush = false;

                Log("[V3Stream] 开始流式消费点流。");
                // The configuration line always reports buildDefault as false, along with the
                // guard's trigger, target and per-refill limits, so delivery summaries can be
                // matched to the settings in force.
                Log(
                    $"[V3Stream][FIFO-GUARD] config requested={fifoGuardRequested}, " +
                    $"enabled={fifoGuardEnabled}, compatible={fifoGuardCompatible}, " +
                    $"buildDefault={false}, " +
                    $"buildFlavor={FifoGuardBuildFlavorMarker}, sham={fifoGuardSham}, " +
                    $"initialOnly={fifoGuardInitialOnly}, " +
                    $"trigger={fifoGuardSettings.RefillTriggerLeadMilliseconds:F0}ms, " +
                    $"target={fifoGuardSettings.TargetLeadMilliseconds:F0}ms, " +
                    $"maxPerRefill={fifoGuardSettings.MaxRefillMilliseconds:F0}ms, " +
                    $"budgetMode={(fifoGuardInitialOnly ? "initial-only" : "original-duration-credit")}, " +
                    $"maxRefills={(fifoGuardInitialOnly ? "1" : "unbounded-by-duration-credit")}, " +
                    $"startupCredit={500.0:F0}ms, " +
                    $"originalCreditRatio={0.2:P0}, " +
                    $"format={(V3Protocol.PointOnlyMode ? "12B" : "36B")}, laserType={laserType}, " +
                    $"fiberModel={fiberConfiguration?.ModelName ?? "<none>"}, rotary={rotaryConfig is not null}, " +
                    $"pointTraceEnabled={pointTrace is not null}, dumpEnabled={LogWriter is not null}");
                if (V3MarkMonitor.Active)
                {
                    Log($"[V3Stream] 会话配置: flags=0x{flags:X4}, laser={laserType}, pwm={pwmPeriod}, q={qPulseCycles}, " +
                         $"流控={(FlowControlEnabled ? $"开 (高水位 {fifoHighWater} / 低水位 {fifoLowWater} 点)" : "关")}, " +
                         $"看门狗={(FirmwareWatchdogEnabled ? "启用" : "关闭")}, " +
                         $"skipHandshake={skipHandshake}, 批={MaxBatchPoints} 点/写");
                }

                // The loop runs until TryTakeNextStreamingMessage returns false. A failure the
                // producer reports comes back through producerFailure, and the check after the
                // loop turns it, or a missing End, into an abort.
                Exception producerFailure = null;
                while (TryTakeNextStreamingMessage(
                    channel,
                    producerState.ReadFailure,
                    ct,
                    out V3StreamMsg msg,
                    out producerFailure))
                {
                    // Laser safety and transport health are checked before each message, so a
                    // fault stops the session at the next message instead of after the whole
                    // channel has been consumed.
                    ThrowIfLaserOutputUnsafe("before queued message dispatch");
                    ThrowIfTransportFailed("before queued message consumption");
                    switch (msg.Type)
                    {
                        case V3StreamMsg.Kind.Points:
                            {
                                // EnterCertifiedIdleCycleContinuation is always called, because it
                                // comes first in the && expression. Its result marks a restart
                                // pending only when the FIFO guard is enabled.
                                if (loop.EnterCertifiedIdleCycleContinuation()
                                    && fifoGuardEnabled)
                                {
                                    certifiedIdleRestartPending = true;
                                }
                                var chunk = msg.Chunk;

                                if (needResumeFlush)
                                {
                                    Log($"[V3Stream] resume points after rotary: nextChunk={chunk.Length}, " +
                                        $"globalIdx={globalIdx}, sentBefore={sentPoints}, {LatestStatusDiag()}");
                                    needResumeFlush = false;
                                }

                                int chunkPos = 0;
                                var boundaries = msg.SafeRefillBoundaries ?? Array.Empty<V3SafeRefillBoundary>();
                                // After a certified idle restart, every point up to the chunk's
                                // first refill boundary must pass the dark-prefix check. For
                                // example, with 100 points and a first boundary at offset 40,
                                // points 0–39 are checked; with no boundaries, all 100 are.
                                if (certifiedIdleRestartPending)
                                {
                                    int firstBoundaryOffset = boundaries.Length == 0
                                        ? chunk.Length
                                        : boundaries[0].Offset;
                                    if (!IsCertifiedIdleRestartDarkPrefixSafe(
                                            chunk.AsSpan(0, firstBoundaryOffset),
                                            MarkPipelineTimingLog.IsHardwareDarkRun))
                                    {
                                        throw new InvalidOperationException(
                                            "A certified idle restart encountered a bright point before its next laser-off refill boundary.");
                                    }
                                }
                                // Boundary offsets must be non-decreasing and within the chunk.
                                // The points before each offset are written one at a time, then a
                                // SafeRefillBoundary marker is processed at exactly that position.
                                // For example, in a 10-point chunk with boundaries at 3 and 3,
                                // points 0–2 are written, both markers run, then points 3–9. An
                                // offset of 2 after 3 throws.
                                for (int boundaryIndex = 0; boundaryIndex < boundaries.Length; boundaryIndex++)
                                {
                                    var boundary = boundaries[boundaryIndex];
                                    if (boundary.Offset < chunkPos || boundary.Offset > chunk.Length)
                                        throw new InvalidOperationException(
                                            $"Invalid in-chunk FIFO refill boundary offset {boundary.Offset} for {chunk.Length} points.");
                                    while (chunkPos < boundary.Offset)
                                        loop.WriteOne(in chunk[chunkPos++]);
                                    var markerMsg = V3StreamMsg.SafeRefillBoundary(
                                        boundary.X,
                                        boundary.Y,
                                        boundary.Total,
                                        boundary.HoldSum);
                                    loop.MaybeProcessSafeRefillBoundary(in markerMsg);
                                }
                                // Points after the last boundary, or the whole chunk when there
                                // are none, are written here.
                                while (chunkPos < chunk.Length)
                                    loop.WriteOne(in chunk[chunkPos++]);
                                // The watchdog is checked once per chunk. A false result returns
                                // false directly, which goes through the finally block but not the
                                // catch blocks' abort calls.
                                if (!loop.CheckWatchdog()) return false;
                            }
                            break;

                        case V3StreamMsg.Kind.SafeRefillBoundary:
                            // A standalone boundary message uses the same handling as boundaries
                            // embedded inside a chunk.
                            loop.MaybeProcessSafeRefillBoundary(in msg);
                            break;

                        case V3StreamMsg.Kind.Boundary:
                            {
                                // The group-completed callback fires when the producer's boundary
                                // is taken from the channel, and points may still be in flight on
                                // the device. The label is null when the labels are missing or too
                                // short.
                                if (groupCompletedCallback != null)
                                {
                                    string groupLabel = groupLabels != null && msg.GroupIndex < groupLabels.Length
                                        ? groupLabels[msg.GroupIndex]
                                        : null;
                                    groupCompletedCallback(msg.GroupIndex, groupLabel);
                                }

                                // The deltas since the previous Boundary set the drain timeout for
                                // the register change. For example, moving from 1000 points and
                                // hold 500000 to 1600 and 800000 gives deltaPhysical 600 and
                                // deltaHold 300000. The register write itself is deferred:
                                // pendingRegGroup names the next group and the loop applies it
                                // later.
                                long sentAtBoundary = Math.Max(0, globalIdx);
                                long physicalHoldAtBoundary = Math.Max(0, physicalHoldSum);
                                long deltaPhysical = Math.Max(0, sentAtBoundary - rotaryPreviousPhysical);
                                long deltaHold = Math.Max(0, physicalHoldAtBoundary - rotaryPreviousHold);
                                rotaryPreviousPhysical = sentAtBoundary;
                                rotaryPreviousHold = physicalHoldAtBoundary;
                                pendingRegBoundaryTotal = sentAtBoundary;
                                pendingRegBoundaryTimeoutMs = EstimatePointDrainTimeoutMs(
                                    deltaHold, deltaPhysical);
                                // The last target coordinates are recorded only when at least one
                                // point has been sent; before that they are null.
                                pendingRegBoundaryX = sentAtBoundary > 0 ? lastPointX : null;
                                pendingRegBoundaryY = sentAtBoundary > 0 ? lastPointY : null;
                                pendingRegGroup = msg.GroupIndex + 1;
                            }
                            break;

                        case V3StreamMsg.Kind.SegmentBoundary:
                            {
                                // Buffered points are submitted and EP2 is drained, so that every
                                // point before the rotary move has actually reached the device.
                                loop.SubmitBufferedSegment();
                                _transport.DrainEp2();
                                long sentAtBoundary = Math.Max(0, globalIdx);
                                long physicalHoldAtBoundary = Math.Max(0, physicalHoldSum);
                                long deltaHold = Math.Max(0, physicalHoldAtBoundary - rotaryPrevHold);
                                rotaryPrevHold = physicalHoldAtBoundary;
                                // The drain budget is the larger of the hold delta and 500 cycles
                                // per cumulative point, divided by 48000, plus PointDrainBufferMs,
                                // with an 8000 ms minimum. For example, 20000 points with a hold
                                // delta of 4000000 gives max(4e6, 1e7) / 48000 = 208 ms, so the
                                // 8000 ms minimum applies unless the buffer exceeds 7792 ms.
                                long drainEstimateCycles = Math.Max(
                                    deltaHold,
                                    Math.Max(1, sentAtBoundary) * 500);
                                int drainTimeoutMs = Math.Max(8_000,
                                    (int)(drainEstimateCycles / 48_000)
                                    + PointDrainBufferMs);

                                Log($"[V3Stream] Segment {msg.GroupIndex + 1} boundary: " +
                                    $"points={sentAtBoundary}, moveAfter={msg.MoveAfterDegrees:F6}deg, label={msg.Label}");
                                // The axis may only move after all points up to this boundary are
                                // consumed and the FPGA reports idle within 2000 ms. A timeout
                                // throws and goes to the general catch.
                                WaitForPointsConsumed(movedBaseline, sentAtBoundary, drainTimeoutMs, ct,
                                    "准备段间旋转", true, lastPointX, lastPointY, null,
                                    () => ThrowIfLaserOutputUnsafe("while draining before segmented rotary"), false);
                                bool segmentedRotaryDrained = WaitForFpgaIdle(2000, ct, false, null,
                                    () => ThrowIfLaserOutputUnsafe("while waiting for idle before segmented rotary"));
                                ThrowIfLaserOutputUnsafe("after segmented-rotary idle wait");
                                if (!segmentedRotaryDrained)
                                {
                                    throw new TimeoutException(
                                        "FPGA did not confirm idle before segmented rotary motion.");
                                }

                                Log($"[V3Stream] segment {msg.GroupIndex + 1} drained before rotary: " +
                                    $"globalIdx={globalIdx}, sentBefore={sentPoints}, {LatestStatusDiag()}");

                                // Moves of 1e-9 degrees or less are skipped, so zero-angle
                                // segments only drain and do not command the axis.
                                if (Math.Abs(msg.MoveAfterDegrees) > 1e-9)
                                {
                                    RotateAxisInsideActiveSession(
                                        msg.MoveAfterDegrees,
                                        rotaryConfig,
                                        ref rotaryCommandAngleDegrees,
                                        ref rotaryPositionPulses,
                                        ct);
                                    // Exceptions from the UI callback are swallowed so they cannot
                                    // abort a session after the axis has already moved.
                                    try { rotaryMoveCommittedCallback?.Invoke(msg.MoveAfterDegrees); }
                                    catch { /* UI binding must never disturb execution */ }
                                    Log($"[V3Stream] segment {msg.GroupIndex + 1} rotary completed, before next points: " +
                                        $"cmdAngle={rotaryCommandAngleDegrees:F9}, posPulses={rotaryPositionPulses}, {LatestStatusDiag()}");
                                    // EP2 is drained again after the move, before the next points
                                    // are written.
                                    _transport.DrainEp2();
                                    needResumeFlush = true;
                                }
                            }
                            break;
                        case V3StreamMsg.Kind.IoOp:
                            {
                                // Queued IO runs on the execution thread once all
                                // in-flight points have been drained.
                                loop.SubmitBufferedSegment();
                                _transport.DrainEp2();
                                long sentAtBoundary = Math.Max(0, globalIdx);
                                long physicalHoldAtBoundary = Math.Max(0, physicalHoldSum);
                                long deltaHold = Math.Max(0, physicalHoldAtBoundary - rotaryPrevHold);
                                rotaryPrevHold = physicalHoldAtBoundary;
                                long drainEstimateCycles = Math.Max(deltaHold,
                                    Math.Max(1, sentAtBoundary) * 500);
                                int drainTimeoutMs = Math.Max(8_000,
                                    (int)(drainEstimateCycles / 48_000)
                                    + PointDrainBufferMs);
                                Log($"[V3Stream] 队列IO {(msg.Io.IsInput ? "输入等待" : "输出写入")} @累计{sentAtBoundary}点: 排空在途…");
                                WaitForPointsConsumed(movedBaseline, (int)Math.Min(sentAtBoundary, int.MaxValue),
                                    drainTimeoutMs, ct, "队列IO", true, null, null, null,
                                    () => ThrowIfLaserOutputUnsafe("while draining before queued I/O"), false);
                                bool queuedOpDrained = WaitForFpgaIdle(2000, ct, false, null,
                                    () => ThrowIfLaserOutputUnsafe("while waiting for idle before queued I/O"));
                                ThrowIfLaserOutputUnsafe("after queued-I/O idle wait");
                                if (!queuedOpDrained)
                                {
                                    throw new TimeoutException(
                                        "FPGA did not confirm idle before queued I/O.");
                                }
                                var op = msg.Io;
                                if (op.IsInput)
                                {
                                    // Before waiting on inputs, the IO's optional message goes to
                                    // the UI, and mask bits the board cannot read are removed. For
                                    // example, with mask 0x00FF and off-board bits 0x00C0, the
                                    // wait mask becomes 0x003F and the user is told about 0xC0.
                                    if (op.MessageEnabled && !string.IsNullOrEmpty(op.Message))
                                        ioNotify?.Invoke(op.Message);
                                    // Strip input bits the board cannot read.
                                    var badIn = V3QueueIo.InputMaskBitsOutsideBoard(op.InputMask,
                                        BoardIoMap.Current);
                                    if (badIn != 0)
                                    {
                                        ioNotify?.Invoke(
                                            string.Format(Tr.T("QueueIo_InBitsOffBoardFmt"), $"0x{badIn:X2}"));
                                        Log($"[V3Stream] 队列IO 输入掩码板外位 0x{badIn:X2} 已裁掉 (原 mask=0x{op.InputMask:X4})。");
                                        op = op.WithInputMask((ushort)(op.InputMask & ~badIn));
                                    }
                                    Log($"[V3Stream] 队列IO 等输入: mask=0x{op.InputMask:X4} expect=0x{op.InputExpected:X4} timeout={op.TimeoutMs}ms");
                                    // A mask of zero triggers a notice that no wait is configured,
                                    // and WaitForInput is still called with that mask.
                                    if (op.InputMask == 0)
                                        ioNotify?.Invoke(Tr.T("QueueIo_NoWaitConfigured"));
                                    DateTime lastWaitNotifyUtc = DateTime.MinValue;
                                    byte? lastNotifiedGpio = null;
                                    // WaitForInput polls the cartridge input bitmap through the
                                    // loop state, sleeps with cancellation between polls and is
                                    // given the loop's watchdog check. Cancellation therefore
                                    // reaches the outer OperationCanceledException handler.
                                    V3QueueIo.WaitForInput(
                                        in op,
                                        () => loop.GetCartridgeInputLinesBitmap(),
                                        () => SleepWithCancel(5, ct),
                                        loop.CheckWatchdog,
                                        ms => SleepWithCancel(ms, ct),
                                        () => DateTime.UtcNow,
                                        30,
                                        5);
                                    Log("[V3Stream] 队列IO 输入条件满足 → 续流。");
                                    ioNotify?.Invoke(Tr.T("QueueIo_InputSatisfied"));
                                }
                                else
                                {
                                    // Drop output bits the board cannot drive.
                                    var planSkipped = new List<int>();
                                    var map = BoardIoMap.Current;
                                    // PlanOutput turns the operation into GPIO frames and adds any
                                    // disallowed output indexes to planSkipped. Each skipped index
                                    // is logged and reported, and the remaining frames still run.
                                    var frames = V3QueueIo.PlanOutput(in op, map, planSkipped);
                                    foreach (var bad in planSkipped)
                                    {
                                        Log($"[V3Stream] 队列IO 输出位 {bad} 不在板卡允许集 (系列={map.Series}) → 跳过并提示。");
                                        ioNotify?.Invoke(string.Format(Tr.T("QueueIo_OutBitBlockedFmt"), bad));
                                    }
                                    int pendingRestoreIdx = -1;
                                    bool pendingRestoreHigh = false;
                                    try
                                    {
                                        foreach (var s in frames)
                                        {
                                            ThrowIfLaserOutputUnsafe("while executing queued output");
                                            // ProtocolHighForPhysical maps the requested physical
                                            // level to protocol terms, and that result chooses
                                            // between a set frame and a release frame. Each frame
                                            // is written synchronously before the next one.
                                            var gpio = map.ProtocolHighForPhysical(s.Idx, s.High)
                                                ? _proto.EncodeGpioSet((byte)s.Idx)
                                                : _proto.EncodeGpioRelease((byte)s.Idx);
                                            _transport.WriteEp2Async(gpio).GetAwaiter().GetResult();
                                            ioGpioWritten?.Invoke(s.Idx, s.High);
                                            if (s.HoldMsAfter > 0)
                                            {
                                                // The opposite level is recorded as the pending
                                                // restore before the hold begins, so the catch block
                                                // knows which line to return if the hold is
                                                // interrupted.
                                                pendingRestoreIdx = s.Idx;
                                                pendingRestoreHigh = !s.High;
                                                // The hold runs in slices of at most 50 ms, with a
                                                // safety check before each slice. For example, 120
                                                // ms becomes 50, 50 and 20. The watchdog is checked
                                                // only after slices that leave time remaining, so
                                                // here after the first two.
                                                for (int rem = s.HoldMsAfter; rem > 0;)
                                                {
                                                    ThrowIfLaserOutputUnsafe("during queued-output pulse hold");
                                                    int chunk = Math.Min(rem, 50);
                                                    SleepWithCancel(chunk, ct);
                                                    rem -= chunk;
                                                    if (rem > 0 && !loop.CheckWatchdog())
                                                        throw new TimeoutException(Tr.T("Laser_WatchdogFail"));
                                                }
                                                // Once the hold completes, the pending restore is
                                                // cleared, so the catch block sends no extra frame
                                                // for this line.
                                                pendingRestoreIdx = -1;
                                            }
                                        }
                                    }
                                    catch (Exception pulseEx)
                                    {
                                        // A failed output pulse aborts at once. SESSION_END is
                                        // included unless the failure came from the producer.
                                        // After the restore attempt the exception is rethrown, and
                                        // the outer handlers run their own abort and logging.
                                        bool abortOk = EmergencyAbort(
                                            "stream-queue-io-failure",
                                            includeSessionEnd: pulseEx is not StreamingProducerFailureException);
                                        // HoldMsAfter>0 path: the wait above threw, so the
                                        // pending GPIO restore frame was NOT sent. A pulsed line
                                        // presets HIGH so restore = LOW, and vice versa — otherwise
                                        // the line stays parked in the opposite state. Reuse the
                                        // same protocol encoding as queued output, sent after the abort.
                                        if (pendingRestoreIdx >= 0)
                                        {
                                            try
                                            {
                                                var restore = map.ProtocolHighForPhysical(pendingRestoreIdx, pendingRestoreHigh)
                                                    ? _proto.EncodeGpioSet((byte)pendingRestoreIdx)
                                                    : _proto.EncodeGpioRelease((byte)pendingRestoreIdx);
                                                // The restore frame is written after the abort, and
                                                // a failure to write it is only logged, so the
                                                // original exception is still the one rethrown.
                                                _transport.WriteEp2Async(restore).GetAwaiter().GetResult();
                                                ioGpioWritten?.Invoke(pendingRestoreIdx, pendingRestoreHigh);
                                                Log($"[V3Stream] 队列IO 脉冲被中断；EmergencyAbort "
                                                    + $"confirmed={abortOk} 后已补发 idx{pendingRestoreIdx} 反相帧。");
                                            }
                                            catch (Exception pendEx)
                                            {
                                                Log($"[V3Stream] 队列IO 脉冲中断补发失败: {pendEx.Message}");
                                            }
                                        }
                                        throw;
                                    }
                                    Log($"[V3Stream] 队列IO 输出完成 ({frames.Count} 帧) → 续流。");
                                }
                                // After queued IO, the next chunk must pass the certified-idle
                                // dark-prefix check, but only when the FIFO guard is enabled.
                                if (fifoGuardEnabled)
                                    certifiedIdleRestartPending = true;
                            }
                            break;

                        case V3StreamMsg.Kind.End:
                            // End fixes the physical total at the number of points written so far.
                            // The logical total and hold sum come from the message. The physical
                            // total is also given to the ack session in place of the -1 set at
                            // preparation.
                            logicalTotal = msg.Total;
                            holdSumFromMsg = msg.HoldSum;
                            total = globalIdx;
                            physicalHoldSumAtEnd = physicalHoldSum;
                            lock (refillProgressLock)
                            {
                                logicalProgressTotal = logicalTotal;
                            }
                            SetBatchProgressTotal(total);
                            break;
                    }
                }
                // A producer failure, or a total that is still negative because no End arrived,
                // aborts without SESSION_END and returns false. With no exception, the reason is
                // the localized missing-End message.
                var streamingFailure = producerFailure ?? loop.TakeProducerFailure();
                if (streamingFailure is not null || total < 0 || logicalTotal < 0)
                {
                    string reason = streamingFailure?.Message
                        ?? Tr.T("Laser_ProducerNoEndMarker");
                    LastError = reason;
                    bool abortOk = EmergencyAbort("stream-producer-error", includeSessionEnd: false);
                    LogSafetyCritical($"[V3Stream] Producer failed after immediate ABORT " +
                                      $"(confirmed={abortOk}): {reason}");
                    return false;
                }
                // The final partial batch is submitted and EP2 is drained before accounting, so
                // sentPoints covers every point written.
                loop.SubmitBufferedSegment();

                _transport.DrainEp2();
                // The sent physical and logical counts are compared with the End totals, together
                // with the last point's laser flag and power. A mismatch throws into the general
                // catch, which aborts, so SESSION_END is never sent for an inexact stream.
                if (!HasExactStreamingTerminalAccounting(
                    sentPoints,
                    total,
                    sentLogicalPoints,
                    logicalTotal,
                    lastPointLaser,
                    lastPointPower))
                {
                    throw new InvalidOperationException(
                        $"Streaming terminal accounting mismatch: physical={sentPoints}/{total}, " +
                        $"logical={sentLogicalPoints}/{logicalTotal}, " +
                        $"lastLaser={lastPointLaser}, lastPower={lastPointPower}. " +
                        "SESSION_END is blocked.");
                }
                Log($"[V3Stream] 全部物理点 {sentPoints} 已交板卡 " +
                    $"(physicalTotal={total}, logicalSent={sentLogicalPoints}, logicalTotal={logicalTotal})。等执行完。");

                // The checked addition throws OverflowException instead of wrapping. The average
                // is zero when nothing was written; for example, 10000 points in 40 writes gives
                // 250.000.
                long writeCount = checked(fullBatchWriteCount + partialBatchWriteCount);
                double averagePointsPerWrite = writeCount == 0 ? 0.0
                    : (double)sentPoints / writeCount;
                // The original execution time excludes the guard's refill cycles and is clamped at
                // zero. The refill limit is 90 ms in initial-only mode and is otherwise derived
                // from submitted and refill cycles.
                double originalExecutionMilliseconds =
                    V3StreamingDeliveryGuard.CyclesToMilliseconds(
                        Math.Max(0, submittedPhysicalCycles - fifoGuard.TotalRefillPhysicalCycles));
                double dynamicRefillLimitMilliseconds = fifoGuardInitialOnly
                    ? 90.0
                    : V3StreamingDeliveryGuard
                        .ComputeProductionAdaptiveTotalLimitMilliseconds(
                            submittedPhysicalCycles,
                            fifoGuard.TotalRefillPhysicalCycles);
                // A minimum that is still positive infinity is logged as unobserved. Otherwise it
                // uses invariant-culture F3, so the summary reads the same in any locale.
                string minimumLeadToken = double.IsPositiveInfinity(minimumObservedGuardLeadMilliseconds)
                    ? "unobserved"
                    : minimumObservedGuardLeadMilliseconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                string minimumPostRefillLeadToken = double.IsPositiveInfinity(minimumMeasuredPostRefillLeadMilliseconds)
                    ? "unobserved"
                    : minimumMeasuredPostRefillLeadMilliseconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                string minimumRefillContinuityLeadToken = double.IsPositiveInfinity(minimumRefillContinuityLeadMilliseconds)
                    ? "unobserved"
                    : minimumRefillContinuityLeadMilliseconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                Log(
                    $"[V3Stream][DELIVERY-SUMMARY] format={(V3Protocol.PointOnlyMode ? "12B" : "36B")}, " +
                    $"physicalPoints={sentPoints}, logicalPoints={sentLogicalPoints}, pointWrites={writeCount}, " +
                    $"fullWrites={fullBatchWriteCount}, partialWrites={partialBatchWriteCount}, " +
                    $"avgPointsPerWrite={averagePointsPerWrite:F3}, safeBoundaries={safeBoundaryCount}, " +
                    $"boundaryNoFlush={safeBoundaryNoFlushCount}, " +
                    $"boundaryLowLeadFlush={safeBoundaryLowLeadFlushCount}, " +
                    $"boundaryRecoveredAfterFlush={safeBoundaryRecoveredAfterFlushCount}, " +
                    $"minLeadMs={minimumLeadToken}, refills={fifoGuard.RefillCount}, " +
                    $"refillMs={fifoGuard.TotalRefillMilliseconds:F3}, " +
                    $"postRefillMeasurements={postRefillMeasurementCount}, " +
                    $"postRefillFreshAckFailures={postRefillFreshAckFailureCount}, " +
                    $"postRefillContinuityFailures={postRefillContinuityFailureCount}, " +
                    $"postRefillMeasuredLeadFailures={postRefillMeasuredLeadFailureCount}, " +
                    $"minMeasuredPostRefillLeadMs={minimumPostRefillLeadToken}, " +
                    $"minRefillContinuityLeadMs={minimumRefillContinuityLeadToken}, " +
                    $"originalExecutionMs={originalExecutionMilliseconds:F3}, " +
                    $"dynamicRefillLimitMs={dynamicRefillLimitMilliseconds:F3}");

                // Physical points beyond the logical total are refill points. For example, 12500
                // physical and 12000 logical gives refillPoints = 500.
                Log($"[V3Stream] 开光点统计: laserOnPoints={laserOnPoints}, " +
                    $"laserOnHoldCycles={laserOnHoldCycles}, firstLaserPhysicalIndex={firstLaserOnIndex}, " +
                    $"firstLaserLogicalIndex={firstLaserOnLogicalIndex}, logicalTotal={logicalTotal}, " +
                    $"physicalTotal={total}, refillPoints={total - logicalTotal}");
                // A trajectory with no laser-on points is only logged as a warning; the session
                // still continues to SESSION_END.
                if (laserOnPoints <= 0)
                {
                    Log("[V3Stream] WARNING: 本次流式轨迹没有任何开光点（可能是纯延时/控制任务）。");
                }

                Log($"[V3Boundary][stream][before-wait] physicalTotal={total}, physicalSent={sentPoints}, " +
                    $"logicalTotal={logicalTotal}, logicalSent={sentLogicalPoints}, " +
                    $"physicalHoldSum={physicalHoldSumAtEnd}, logicalHoldSum={holdSumFromMsg}, " +
                    $"firstLaserPhysicalIndex={firstLaserOnIndex}, firstLaserLogicalIndex={firstLaserOnLogicalIndex}, " +
                    $"laserOnPoints={laserOnPoints}, " +
                    $"lastTarget=({lastPointX},{lastPointY}), lastHold={lastPointHold}, " +
                    $"lastLaser={lastPointLaser}, lastPower={lastPointPower}, " +
                    $"acked={Interlocked.Read(in _ackedCount)}, movedBaseline={movedBaseline}, {LatestStatusDiag()}");

                // Drain budget uses the per-point hold sum rather than a flat
                // per-point assumption.
                long estCycles = Math.Max(physicalHoldSumAtEnd, total * 500);
                // For example, 10000 points with a hold sum of 3000000 gives max(3e6, 5e6) / 48000
                // = 104, plus 500 gives 604 ms. PointDrainBufferMs is then added, and the result
                // is raised to at least 8000 ms.
                int estMs = (int)(estCycles / 48_000) + 500;
                int endDrainTimeoutMs = Math.Max(8_000, estMs + PointDrainBufferMs);
                // Reset the stall baseline now, immediately before the consume-wait.
                long lastFallbackProgressTick = long.MinValue;
                // Progress pulse of the final wait: the first pulse sets the baseline, then the
                // feed diagnostics are logged at most every 5 s while the tail runs.
                void LogStarveDiagThrottled()
                {
                    long now = Environment.TickCount64;
                    if (lastFallbackProgressTick == long.MinValue) { lastFallbackProgressTick = now; return; }
                    if (now - lastFallbackProgressTick < 5000) return;
                    lastFallbackProgressTick = now;
                    // The diagnostic is passed the loop's current sent count, capped to int.
                    LogStarveDiag((int)Math.Min(loop.sentPoints, int.MaxValue), ct);
                }
                // The final wait targets the full physical total relative to the start-of-session
                // baseline. The throttled diagnostic runs as its progress pulse, and a
                // laser-safety check runs during the wait.
                WaitForPointsConsumed(
                    movedBaseline,
                    total,
                    endDrainTimeoutMs,
                    ct,
                    "发 SESSION_END",
                    true,
                    lastPointX,
                    lastPointY,
                    LogStarveDiagThrottled,
                    () => ThrowIfLaserOutputUnsafe("while waiting for streaming completion"),
                    true);
                ThrowIfLaserOutputUnsafe("after streaming execution completion");
                // Safety and point integrity are checked again once execution has finished, before
                // progress is reported as complete.
                EnsurePointIntegrityClear("after streaming point stream", ct);
                // Completion is reported with the logical total as both the done and total counts,
                // so the caller sees 100% in logical points.
                executionProgressCallback?.Invoke(
                    (int)Math.Min(logicalTotal, int.MaxValue),
                    (int)Math.Min(logicalTotal, int.MaxValue),
                    true);
                TimeSpan? measuredExecutionDuration = null;
                // The mark clock is null unless the loop started it. In that case no duration is
                // measured, and no completion report is made after SESSION_END.
                if (markExecutionClock is not null)
                {
                    markExecutionClock.Stop();
                    measuredExecutionDuration = markExecutionClock.Elapsed;
                }

                Log($"[V3Boundary][stream][before-end] physicalTotal={total}, physicalSent={sentPoints}, " +
                    $"logicalTotal={logicalTotal}, logicalSent={sentLogicalPoints}, " +
                    $"firstLaserPhysicalIndex={firstLaserOnIndex}, firstLaserLogicalIndex={firstLaserOnLogicalIndex}, " +
                    $"laserOnPoints={laserOnPoints}, " +
                    $"lastTarget=({lastPointX},{lastPointY}), acked={Interlocked.Read(in _ackedCount)}, " +
                    $"movedBaseline={movedBaseline}, {LatestStatusDiag()}");

                ThrowIfLaserOutputUnsafe("before SESSION_END");
                // The final batch is armed with the physical total before SESSION_END is written.
                // The status tick read right after the write is handed to both waits, so only
                // status updates after that tick count toward the end confirmation.
                ArmBatchFinal(total);
                _transport.WriteEp2Async(_proto.EncodeSessionEnd(), ct).GetAwaiter().GetResult();
                int termObserved = Volatile.Read(ref _statusTick);
                WaitForBatchFinalOrInactive(350, ct, termObserved);
                // FinishSessionEnd can return false without throwing. The method then returns
                // false, skipping the fiber wait and the completion report.
                if (!FinishSessionEnd("stream", ct, termObserved))
                    return false;
                // The fiber post-session wait runs only after SESSION_END has finished
                // successfully.
                RunPostSessionFiberWait(fiberConfiguration, "stream", ct);
                if (measuredExecutionDuration.HasValue)
                {
                    ReportMarkExecutionCompleted(CompleteBatchAckSession(
                        measuredExecutionDuration.Value,
                        "stream",
                        finishSession: true));
                }
                Log($"[V3Boundary][stream][after-end] physicalTotal={total}, physicalSent={sentPoints}, " +
                    $"logicalTotal={logicalTotal}, logicalSent={sentLogicalPoints}, " +
                    $"firstLaserPhysicalIndex={firstLaserOnIndex}, firstLaserLogicalIndex={firstLaserOnLogicalIndex}, " +
                    $"laserOnPoints={laserOnPoints}, " +
                    $"lastTarget=({lastPointX},{lastPointY}), acked={Interlocked.Read(in _ackedCount)}, " +
                    $"movedBaseline={movedBaseline}, {LatestStatusDiag()}");
                LogStarveDiag((int)Math.Min(total, int.MaxValue), ct);
                Log("[V3Stream] Session completed successfully.");
                // alreadyCompleted is set just before the successful return, so the flight
                // recorder records success unless the EP4 reader fails to stop.
                alreadyCompleted = true;
                return true;
            }
            catch (StreamingProducerFailureException ex)
            {
                // Producer failures carry the inner exception. The abort skips SESSION_END, as on
                // the post-loop producer path.
                LastError = ex.ProducerFailure.Message;
                bool abortOk = EmergencyAbort("stream-producer-error", includeSessionEnd: false);
                LogSafetyCritical($"[V3Stream] Producer failed after immediate ABORT " +
                                  $"(confirmedSafeReturn={abortOk}; physical STOP policy is recorded in flight evidence): " +
                                  $"{ex.ProducerFailure.GetType().Name}: {ex.ProducerFailure.Message}");
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts with EmergencyAbort's default options and does not change
                // LastError.
                bool abortOk = EmergencyAbort("stream-cancel");
                LogSafetyCritical($"[V3Stream] Session cancelled after immediate ABORT " +
                                  $"(confirmedSafeReturn={abortOk}; physical STOP policy is recorded in flight evidence).");
                return false;
            }
            catch (FiberExecutorNotReadyException fnrEx)
            {
                // A fiber precondition failure aborts without SESSION_END and records a formatted
                // message as LastError.
                LastError = FormatFiberExecutorNotReady(fnrEx);
                bool abortOk = EmergencyAbort("stream-fiber-precondition", includeSessionEnd: false);
                LogSafetyCritical($"[V3Stream] Fiber executor precondition failed after immediate ABORT " +
                                  $"(confirmed={abortOk}): {fnrEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // ??= keeps any message already set during this session, since LastError was
                // cleared at the start. The abort helper also uses the census snapshot when
                // preStreamCensusOk is true, and the sent count capped to int.
                LastError ??= ex.Message;
                bool abortOk = AbortBeforePostFailureDiagnostics(
                    "stream-error", preStreamCensusOk, pipelineCensus,
                    (int)Math.Min(_sentPoints, int.MaxValue), "V3Stream");
                _ = ep2SubmissionFailureDetected;
                LogSafetyCritical($"[V3Stream] Session error after immediate EmergencyAbort " +
                                  $"(confirmed={abortOk}): {ex.Message}");
                LogFiberRuntime("V3.Executor.StreamingException", fiberConfiguration, "stream", exception: ex);
                return false;
            }
            finally
            {
                // The ack session is abandoned on every exit path, including after a successful
                // completion.
                AbandonBatchAckSession();
                // Restoring priority may throw, as raising it could; the failure is ignored.
                try { Thread.CurrentThread.Priority = originalThreadPriority; } catch { }
                Exception ep4HandoffFailure = null;
                // A failure to stop the EP4 reader clears alreadyCompleted and sets LastError if
                // it is empty. The return value is already decided and is unchanged; only the
                // recorder and the logs reflect the failure.
                try
                {
                    StopEp4Reader();
                }
                catch (Exception ex)
                {
                    ep4HandoffFailure = ex;
                }
                if (ep4HandoffFailure is not null)
                {
                    alreadyCompleted = false;
                    LastError ??= "EP4 reader stop failed: " + ep4HandoffFailure.Message;
                    LogDiagnosticNonThrowing(
                        "[V3Stream] EP4 reader handoff failed; reconnect is required: " +
                        ep4HandoffFailure.GetType().Name + ": " + ep4HandoffFailure.Message);
                }
                if (flightRecorder is not null)
                {
                    // The slot is released only if it still holds this recorder. The recorder then
                    // writes its file with the completion flag and LastError, and the log shows
                    // where it was saved or why saving failed.
                    Interlocked.CompareExchange(
                        ref _activeStreamingFlightRecorder,
                        null,
                        flightRecorder);
                    flightRecorder.CompleteAndWrite(alreadyCompleted, LastError);
                    if (flightRecorder.WriterError is null)
                    {
                        LogDiagnosticNonThrowing(
                            $"[V3StreamFlight] saved: {flightRecorder.FilePath}; " +
                            $"records={flightRecorder.WrittenRecordCount}, " +
                            $"overwritten={flightRecorder.DroppedRecordCount}");
                    }
                    else
                    {
                        LogDiagnosticNonThrowing(
                            "[V3StreamFlight] save failed: " +
                            flightRecorder.WriterError.GetType().Name + ": " +
                            flightRecorder.WriterError.Message);
                    }
                }
                // Clearing the session sinks stops later executor logging and first-batch events
                // from reaching this call's callbacks.
                _sessionFirstBatchSent = null;
                _sessionLogSink = null;
            }
        }

    }
}

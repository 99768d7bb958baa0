/*
 * Runs streaming mark jobs on the V3 board. A background producer task converts pen groups into
 * stream messages on a bounded BlockingCollection, and a V3SessionExecutor drains that queue and
 * drives the session over the transport. The plain path waits for the producer to preheat the
 * queue before the executor starts. The segmented rotary path plans fiber session ranges, slices
 * the rotary segments per range and runs one executor session per range, carrying the rotary angle
 * from one to the next. Cancellation, safety stop, the pause gate and the status monitor are
 * shared across these calls, and the status monitor is stopped before each executor runs and
 * restarted afterwards only under set conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3
{
    public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
    {
        /// <summary>
        /// Returns the executor's accepted completion flag. It returns false without contacting the
        /// board when the run is cancelled or the producer fails during preheat, and it rethrows
        /// V3PointBudgetExceededException whether that happens during preheat or during the run.
        /// markStarted and markCompleted are handed to the executor unchanged, so the caller
        /// controls how start and end are reported for split parts.
        /// </summary>
        private bool RunStreamingMarkCore(
            List<TELVIBEXPenGroup> groups,
            V3TrackConverter.V3SessionParams sessionParams,
            CancellationToken runToken,
            Stopwatch swStartLatency,
            int groupIndexOffset,
            int splitPartIndex,
            bool forceSkipHandshake,
            bool restartStatusMonitorAfter,
            Action markStarted,
            Action<TimeSpan> markCompleted)
        {
            // These three arrays run parallel to groups, so index i in each describes groups[i]; a
            // null group gets a null label.
            var groupLabels = new string[groups.Count];
            var groupRegs = new uint[groups.Count];
            var groupRegs3 = new uint[groups.Count];
            // MOPA pulse parameters are built once and shared by the plan log, the producer and
            // the executor, so all three see the same per-group values.
            var groupMopaPulseParameters = BuildGroupMopaPulseParameters(groups, sessionParams.FiberConfiguration);
            for (int i = 0; i < groups.Count; i++)
            {
                groupLabels[i] = groups[i]?.Label;
                var (r, r3) = ComputeGroupRegs(groups[i]);
                groupRegs[i] = r;
                groupRegs3[i] = r3;
            }

            // The plan is logged under a split-specific event name when this call is one part of a
            // multi-session job, which is when splitPartIndex is 0 or more.
            LogFiberJobParameters(
                splitPartIndex >= 0 ? "V3.Fiber.StreamingSplitDispatchPlan" : "V3.Fiber.StreamingDispatchPlan",
                groups,
                sessionParams,
                groupRegs,
                groupRegs3,
                groupMopaPulseParameters,
                V3FiberProfileCatalog.PlanSessionRanges(
                    sessionParams.FiberConfiguration,
                    groupRegs,
                    groupMopaPulseParameters));

            // t0 is the producer start time on the caller's latency clock. The two -1 values are
            // sentinels that mean "not reached" in the timing summary.
            var t0 = swStartLatency.ElapsedMilliseconds;
            long latHandshakeDoneMs = -1;
            long latFirstBatchSentMs = -1;

            // An optional runtime log is written only when a dump path is set. Any failure while
            // creating it disposes the partial writer and leaves logWriter null, and the mark
            // still runs, just without a log.
            StreamWriter? logWriter = null;
            if (!string.IsNullOrEmpty(DumpSessionPath))
            {
                try
                {
                    if (!Directory.Exists(DumpSessionPath!)) Directory.CreateDirectory(DumpSessionPath!);
                    string sessStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The split suffix is 1-based, so splitPartIndex 0 produces "_part1" and -1
                    // (not split) produces no suffix.
                    string part = splitPartIndex >= 0 ? $"_part{splitPartIndex + 1}" : string.Empty;
                    logWriter = new StreamWriter(Path.Combine(DumpSessionPath!, "session_stream_" + sessStr + part + ".log"), false, Encoding.UTF8) { AutoFlush = true };
                    logWriter.WriteLine("# ===== Streaming Executor Runtime Log (逐点 dump 在流式下不支持) =====");
                }
                catch (Exception) { try { logWriter?.Dispose(); } catch { } logWriter = null; }
            }

            // The bounded capacity of 128 makes the producer block once the executor falls behind.
            // The preheat loop below treats 96 queued messages, three quarters of this capacity,
            // as enough head start.
            var channel = new BlockingCollection<V3StreamMsg>(boundedCapacity: 128);
            // This event is set only in the producer's finally block, so it signals that
            // conversion has ended, whether it finished normally or threw.
            var producerPreheatReady = new ManualResetEventSlim(false);
            try
            {
                long producerPreheatVisiblePoints = 0L;
                Exception? producerError = null;
                var producerState = new V3StreamingProducerState();
                // A linked source lets the producer stop when runToken is cancelled and also when
                // the cleanup cancels it explicitly.
                var producerCts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
                var producer = Task.Run(() =>
                {
                    try
                    {
                        V3TrackConverter.ConvertStreaming(
                            channel,
                            groups,
                            () => _cancelRequested,
                            producerCts.Token,
                            ct => _pauseGate.Wait(ct),
                            (int byteCount) =>
                            {
                                // Before computing a safety time, this callback checks that the
                                // model supports MOPA and rotary. UnsupportedModelException is
                                // rewrapped as V3StreamingUnsupportedException so it surfaces as a
                                // streaming failure, and the return value is
                                // ComputeDefaultSafetyMs for the given byte count.
                                try { _proto.RequireV3ForMopa(); _proto.RequireV3ForRotary(); }
                                catch (TELVIBEX.Core.Errors.UnsupportedModelException ex) { throw new V3TrackConverter.V3StreamingUnsupportedException(ex.Message, ex); }
                                return V3TrackConverter.ComputeDefaultSafetyMs(byteCount);
                            },
                            sessionParams.PwmPeriod,
                            sessionParams.LaserType,
                            sessionParams.QPulseCycles,
                            sessionParams.Flags,
                            groupRegs,
                            groupRegs3,
                            swStartLatency,
                            producerState,
                            sessionParams.FiberConfiguration,
                            groupMopaPulseParameters,
                            groupVisiblePointBase: 0L,
                            pointTracePath: PointTracePath,
                            pointTraceFieldSizeMm: _fieldSizeMm,
                            modAmplitudeScale: 2048,
                            markingFlowControl: NormalizeMarkingFlowControl(sessionParams.MarkingFlowControl),
                            isSafetyStopRequested: () => Volatile.Read(ref _safetyStopRequested) != 0,
                            sessionParams: sessionParams,
                            fieldSizeMm: _fieldSizeMm);
                    }
                    catch (Exception ex)
                    {
                        // The error is kept in two places: the local copy feeds the logging and
                        // rethrow after the run, and producerState exposes it to the preheat check
                        // and the executor.
                        producerError = ex;
                        producerState.PublishFailure(ex);
                    }
                    finally
                    {
                        // The outer finally can dispose this event while the producer is still
                        // running, because the wait for the producer is bounded by StatusFreshMs.
                        // In that case Set throws ObjectDisposedException, which is ignored here.
                        try { producerPreheatReady.Set(); } catch (ObjectDisposedException) { }
                    }
                });

                // The loop polls every 10 ms. It exits when the producer ends, when a cancel
                // arrives, or when 96 messages are queued. For a short job the producer finishes
                // first; for a large job the executor starts with 96 of the 128 slots already
                // filled.
                while (!producerPreheatReady.Wait(10))
                {
                    if (runToken.IsCancellationRequested || _cancelRequested || channel.Count >= 96) break;
                }

                // A cancel during preheat ends the run here, before any session command is sent,
                // and tears the producer down.
                if (runToken.IsCancellationRequested || _cancelRequested)
                {
                    StopStreamingProducerForImmediateCancel(
                        channel,
                        producer,
                        producerCts,
                        logWriter);
                    return false;
                }

                // A failure seen at this point occurred before the session started. It is
                // published and logged, and the producer is then stopped.
                var producerStartupFailure = producerState.ReadFailure();
                if (producerStartupFailure != null)
                {
                    var message = "Streaming conversion failed before session start: " +
                        $"{producerStartupFailure.GetType().Name}: {producerStartupFailure.Message}";
                    PublishTechnicalHardwareError(
                        "StreamingProducerPreheat",
                        message,
                        HardwareEventLevel.Error);
                    LogHardwareRuntime(
                        "V3.Mark.StreamingPreheatRejected",
                        message,
                        groups,
                        producerStartupFailure,
                        new Dictionary<string, object?>
                        {
                            ["producerCompleted"] = producer.IsCompleted,
                            ["queuedMessages"] = channel.Count,
                            ["visiblePointsAtReady"] = Interlocked.Read(ref producerPreheatVisiblePoints),
                            ["sessionStarted"] = false,
                            ["pointSubmissionStarted"] = false
                        });
                    StopStreamingProducerForImmediateCancel(
                        channel,
                        producer,
                        producerCts,
                        logWriter);
                    // Only a point-budget overrun is rethrown so the caller can report it
                    // specifically. Every other preheat failure just yields false.
                    if (producerStartupFailure is V3TrackConverter.V3PointBudgetExceededException)
                    {
                        throw producerStartupFailure;
                    }
                    return false;
                }

                var ok = false;
                V3SessionExecutor? executor = null;
                // The status monitor is paused while the executor runs; in the meantime the
                // executor forwards status frames and register reads through AcceptStatus and
                // AcceptRegisterRead.
                StopStatusMonitor();
                try
                {
                    // Both progress handlers are read once, so the executor uses the handlers that
                    // were set when the session started.
                    var progressCb = ProcessingProgress;
                    var executionProgressCb = ExecutionProgress;
                    // OnAuthReset clears the cached vendor cipher metadata and identity proof
                    // under their lock. OnFirstBatchSubmitted records when the first batch went
                    // out and turns on the transmission light only after the first EP2 batch is
                    // accepted. Every callback swallows its own exceptions, so a logging fault
                    // cannot abort the session.
                    executor = new V3SessionExecutor(_transport!, _proto, LatchDb25StopInterlock, RecordDb25StopOutput, RecordRedPointerOutput, true)
                    {
                        IsCancelRequested = () => _cancelRequested,
                        IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                        PauseGate = _pauseGate,
                        IsPauseRequested = () => _isPaused,
                        LogWriter = logWriter,
                        PointTracePath = PointTracePath,
                        PointTraceFieldSizeMm = _fieldSizeMm,
                        OnStatusFrame = AcceptStatus,
                        OnRegisterRead = AcceptRegisterRead,
                        OnAuthReset = () => { try { lock (_vendorCipherMetadataLock) { _vendorCipherMetadata = null; _vendorIdentityProof = null; } PipelineDesktopLog.Log("[V3->ExecutorAuth] reset executor retry auth"); } catch { } },
                        OnAuthInvalidated = InvalidateCachedAuth,
                        OnMarkExecutionStarted = markStarted,
                        OnFirstBatchSubmitted = () => { try { latFirstBatchSentMs = swStartLatency.ElapsedMilliseconds; _ = TryDriveLightOutputForTransmission(); V3DesktopLog.Log("V3.Mark.LightTransmissionStartDeferred", "Deferred until first EP2 batch is successfully accepted"); } catch { } },
                        OnMarkExecutionCompleted = markCompleted,
                        RequireSessionInactiveAfterEnd = true
                    };

                    // The handshake is skipped when the caller forces it, as later split parts do,
                    // or when ShouldSkipMarkSessionHandshake says so for streaming.
                    var skipHandshake = forceSkipHandshake || ShouldSkipMarkSessionHandshake("streaming");
                    // The (fi, msg) callback records the handshake time. If no first batch has
                    // been recorded yet, it also tags the send context and stamps the first-batch
                    // time, logging the send latency when that exceeds 20 ms, and then logs the
                    // executor message.
                    ok = executor.ExecuteSessionStreaming(
                        channel,
                        producerState,
                        progressCb,
                        runToken,
                        sessionParams.PwmPeriod,
                        sessionParams.LaserType,
                        sessionParams.QPulseCycles,
                        sessionParams.Flags,
                        groupRegs,
                        groupRegs3,
                        groupLabels,
                        (fi, msg) => { try { latHandshakeDoneMs = swStartLatency.ElapsedMilliseconds; if (latFirstBatchSentMs < 0) { var tBeforeFb = swStartLatency.ElapsedMilliseconds; TELVIBEX.Laser.Protocol.Usb.LaserLogger.TagSendCtx($"[V3->Executor session start] sessionFlag={sessionParams.Flags}"); latFirstBatchSentMs = swStartLatency.ElapsedMilliseconds; if (latFirstBatchSentMs - tBeforeFb > 20) V3SessionExecutor.ExecutorLog($"[V3->EP2Session] EP2SessionStart send latency={latFirstBatchSentMs - tBeforeFb}ms"); } V3SessionExecutor.ExecutorLog($"[V3->ExecutorErr] fi={fi}: {msg}"); } catch { } },
                        skipHandshake: skipHandshake,
                        rotaryConfig: null,
                        rotaryMoveCommittedCallback: null,
                        logWriter: line => { try { logWriter?.WriteLine(line); } catch { } },
                        ioGpioWritten: TrackGpioOut,
                        fiberConfiguration: sessionParams.FiberConfiguration,
                        groupMopaPulseParameters: groupMopaPulseParameters,
                        initialRotaryCommandAngleDegrees: 0.0,
                        initialRotaryPositionPulses: 0L,
                        executionProgressCallback: executionProgressCb,
                        sessionParams.TwoFrameDenseVectorMode);

                    // The executor's true result counts only if
                    // IsStreamingExecutorCompletionAccepted also accepts the EP4 reader state.
                    ok = IsStreamingExecutorCompletionAccepted(ok, executor.IsEp4ReaderStopped);
                    // A hardware error is published only for failures the user did not cancel and
                    // only when the executor reported a message.
                    if (!ok && !_cancelRequested && !string.IsNullOrEmpty(executor.LastError))
                    {
                        PublishTechnicalHardwareError(
                            "StreamingMark",
                            executor.LastError!,
                            HardwareEventLevel.Error);
                    }
                    LogHardwareRuntime(
                        "V3.Mark.StreamingExecutorResult",
                        ok ? "Streaming executor completed." : "Streaming executor returned false.",
                        groups,
                        null,
                        new Dictionary<string, object?>
                        {
                            ["success"] = ok,
                            ["executorLastError"] = executor.LastError ?? "<empty>",
                            ["producerError"] = producerError?.ToString() ?? "<none>",
                            ["cancelRequested"] = _cancelRequested,
                            ["splitPartIndex"] = splitPartIndex
                        });
                    // When no handshake time was recorded, t0 becomes the reference point. For
                    // example, with t0 = 40, handshake = 120 and first batch = 150, the summary
                    // shows a 80 ms handshake, 30 ms to the first batch and 150 ms in total.
                    long handshakeAt = latHandshakeDoneMs >= 0 ? latHandshakeDoneMs : t0;
                    string hsStr = latHandshakeDoneMs >= 0 ? $"{latHandshakeDoneMs - t0}ms" : "skip";
                    string fbStr = latFirstBatchSentMs >= 0 ? $"{latFirstBatchSentMs - handshakeAt}ms" : "n/a";
                    string sendAbsStr = latFirstBatchSentMs >= 0 ? $"{latFirstBatchSentMs}ms" : "n/a";
                    string timingSummary = $"[V3Service][TIMING-STREAM] 起生产者={t0}ms 握手={hsStr} 首批EP2写成功={fbStr} | 到首批总计={sendAbsStr} (streaming, skipHandshake={skipHandshake}; 首个开光点另见V3Stream诊断)";
                    try { logWriter?.WriteLine("# " + timingSummary); } catch { }
                }
                finally
                {
                    // Cleanup runs in a fixed order. The EP4 reader release is confirmed first;
                    // the producer is then cancelled and awaited for at most StatusFreshMs, and
                    // finally the CTS, the channel and the log are disposed. Each step sits in its
                    // own try so that a failure in one does not skip the rest.
                    bool markerCleanupCompleted = ConfirmExecutorEp4ReaderReleased(executor, "streaming mark");
                    try { producerCts.Cancel(); } catch { }
                    try { producer.Wait(StatusFreshMs); } catch { }
                    try { producerCts.Dispose(); } catch { }
                    try { channel.Dispose(); } catch { }
                    try { logWriter?.Dispose(); } catch { }
                    // The monitor is restarted only after confirmed cleanup. It also requires that
                    // the caller asked for a restart or the run failed, and it stays off when a
                    // cancel hit a continuous marking run. For example, a successful middle split
                    // part with restartStatusMonitorAfter false leaves the monitor stopped.
                    if (markerCleanupCompleted &&
                        (restartStatusMonitorAfter || !ok) &&
                        (!_cancelRequested || !_continuousMarking))
                    {
                        StartStatusMonitor();
                    }
                }

                // Producer errors are handled only after cleanup. A point-budget overrun on a
                // failed run propagates; any other producer error on a failed run is only logged.
                if (producerError != null && !ok && producerError is V3TrackConverter.V3PointBudgetExceededException)
                    throw producerError;
                if (producerError != null && !ok)
                    LogHardwareRuntime("V3.Mark.StreamingProducerException", null, groups, producerError);

                return ok;
            }
            finally
            {
                // The preheat event is disposed last, after the producer has been cancelled and
                // awaited.
                producerPreheatReady.Dispose();
            }
        }

        /// <summary>
        /// Teardown for a streaming run that ends before its session starts: the same producer
        /// cleanup as the session's finally (cancel, a wait bounded by StatusFreshMs, dispose),
        /// with nothing sent to the board.
        /// </summary>
        private void StopStreamingProducerForImmediateCancel(
            BlockingCollection<V3StreamMsg> channel,
            Task producer,
            CancellationTokenSource producerCts,
            StreamWriter? logWriter)
        {
            // Each step is wrapped separately so that a failing cancel or dispose does not leave
            // the channel or the log open.
            try { producerCts.Cancel(); } catch { }
            try { producer.Wait(StatusFreshMs); } catch { }
            try { producerCts.Dispose(); } catch { }
            try { channel.Dispose(); } catch { }
            try { logWriter?.Dispose(); } catch { }
        }

        /// <summary>
        /// Flattens all segments into one list of groups that have tracks and plans fiber session
        /// ranges over it. A single range runs as one session; several ranges each run as their own
        /// executor session, in order.
        /// </summary>
        private bool RunSegmentedRotaryStreamingMark(
            IReadOnlyList<SegmentedRotaryMarkSegment> segments,
            V3TrackConverter.V3SessionParams sessionParams,
            ExtensionAxisConfig rotaryConfig,
            CancellationToken runToken,
            Stopwatch swStartLatency,
            Action<double>? onMoveCommitted = null)
        {
            var groups = segments
                .SelectMany(s => s?.Groups ?? new List<TELVIBEXPenGroup>())
                .Where(g => g?.Tracks != null)
                .ToList();
            // With no markable groups, nothing is started and the method returns false.
            if (groups.Count == 0) return false;

            var groupRegs = new uint[groups.Count];
            var groupMopaPulseParameters = BuildGroupMopaPulseParameters(groups, sessionParams.FiberConfiguration);
            for (int i = 0; i < groups.Count; i++)
            {
                // Planning needs only the first register word per group, so the second one is
                // discarded.
                var (r, _) = ComputeGroupRegs(groups[i]);
                groupRegs[i] = r;
            }
            var plannedFiberSessions = V3FiberProfileCatalog.PlanSessionRanges(
                sessionParams.FiberConfiguration,
                groupRegs,
                groupMopaPulseParameters);
            // With several sessions, MarkExecutionStarted fires only once, on the first session
            // that starts. Completion events from the individual sessions are suppressed, and one
            // MarkExecutionCompleted is raised after all of them with the elapsed time measured
            // from that first start.
            if (plannedFiberSessions.Length > 1)
            {
                var rotaryMarkStartedReported = false;
                Stopwatch? rotaryMarkClock = null;
                double sessionInitialRotaryCommandAngle = 0.0;
                long sessionInitialRotaryPositionPulses = 0;
                for (int sessionIndex = 0; sessionIndex < plannedFiberSessions.Length; sessionIndex++)
                {
                    var range = plannedFiberSessions[sessionIndex];
                    // The range is validated against the flattened group count before slicing.
                    CheckFiberSessionRange(range, groups.Count);
                    var rangeSegments = SliceRotarySegments(segments, range);
                    // The session index becomes the split part index. Every session after the
                    // first skips the handshake, and only the last one may restart the status
                    // monitor.
                    if (!RunSegmentedRotaryStreamingMarkCore(
                            rangeSegments,
                            sessionParams,
                            rotaryConfig,
                            runToken,
                            swStartLatency,
                            onMoveCommitted,
                            sessionIndex,
                            sessionIndex > 0,
                            sessionIndex == plannedFiberSessions.Length - 1,
                            () =>
                            {
                                if (rotaryMarkStartedReported) return;
                                rotaryMarkStartedReported = true;
                                rotaryMarkClock = Stopwatch.StartNew();
                                MarkExecutionStarted?.Invoke();
                            },
                            _ => { },
                            sessionInitialRotaryCommandAngle,
                            sessionInitialRotaryPositionPulses))
                    {
                        // A failed session stops the remaining sessions, and no completion event
                        // is raised.
                        return false;
                    }

                    // The starting angle of the next session is the sum of the moves of the slices
                    // already run. Because only a slice that reaches its source segment's end
                    // carries that segment's move, a segment split across ranges moves only once.
                    // The pulse position is then recomputed from the accumulated absolute angle.
                    sessionInitialRotaryCommandAngle += rangeSegments.Sum(segment => segment.MoveAfterDegrees);
                    sessionInitialRotaryPositionPulses = V3SessionExecutor.RotaryAngleToAbsolutePulses(
                        sessionInitialRotaryCommandAngle,
                        rotaryConfig);
                }
                if (rotaryMarkStartedReported)
                {
                    rotaryMarkClock?.Stop();
                    MarkExecutionCompleted?.Invoke(rotaryMarkClock?.Elapsed ?? TimeSpan.Zero);
                }
                return true;
            }

            // In the single-range case, the original segments run as one session with the normal
            // start, completion and monitor-restart behaviour.
            return RunSegmentedRotaryStreamingMarkCore(
                segments,
                sessionParams,
                rotaryConfig,
                runToken,
                swStartLatency,
                onMoveCommitted,
                splitPartIndex: -1,
                forceSkipHandshake: false,
                restartStatusMonitorAfter: true,
                markStarted: () => MarkExecutionStarted?.Invoke(),
                markCompleted: elapsed => MarkExecutionCompleted?.Invoke(elapsed),
                initialRotaryCommandAngleDegrees: 0.0,
                initialRotaryPositionPulses: 0);
        }

        /// <summary>
        /// Maps a range given in flattened group indices back onto the segments. Groups are
        /// filtered by the same Tracks check used when flattening, so the indices line up. For
        /// example, with S0 holding 3 groups and a 10° move, S1 holding 2 groups and a 20° move,
        /// and range [2,4), the result is S0 group 2 with 10° and S1 group 0 with 0°.
        /// </summary>
        internal static List<SegmentedRotaryMarkSegment> SliceRotarySegments(
            IReadOnlyList<SegmentedRotaryMarkSegment> segments,
            V3FiberSessionRange range)
        {
            var result = new List<SegmentedRotaryMarkSegment>();
            int groupStart = 0;
            foreach (var source in segments)
            {
                // A null segment contributes no groups, so its empty span is skipped before its
                // properties are used.
                var sourceGroups = (source?.Groups ?? new List<TELVIBEXPenGroup>())
                    .Where(g => g?.Tracks != null)
                    .ToList();
                int sourceStart = groupStart;
                int sourceEndExclusive = sourceStart + sourceGroups.Count;
                groupStart = sourceEndExclusive;
                int start = Math.Max(range.StartGroup, sourceStart);
                int end = Math.Min(range.EndGroupExclusive, sourceEndExclusive);
                // A segment that lies entirely outside the range produces no slice.
                if (start >= end) continue;

                int localStart = start - sourceStart;
                int count = end - start;
                bool reachesSourceEnd = end == sourceEndExclusive;
                result.Add(new SegmentedRotaryMarkSegment
                {
                    Groups = sourceGroups.GetRange(localStart, count),
                    MoveAfterDegrees = reachesSourceEnd ? source.MoveAfterDegrees : 0.0,
                    Label = source?.Label
                });
            }
            // A range that hits no groups is reported as an error rather than run as an empty
            // session.
            if (result.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Fiber session range [{range.StartGroup}, {range.EndGroupExclusive}) contains no rotary groups.");
            }
            return result;
        }

        /// <summary>
        /// The rotary variant of the streaming core. There is no preheat wait here, so the executor
        /// starts right after the producer task is launched. The rotary config, the move callback
        /// and the starting angle and pulse position go to the executor, while the segments go to
        /// the producer. Point-budget overruns are rethrown after cleanup.
        /// </summary>
        private bool RunSegmentedRotaryStreamingMarkCore(
            IReadOnlyList<SegmentedRotaryMarkSegment> segments,
            V3TrackConverter.V3SessionParams sessionParams,
            ExtensionAxisConfig rotaryConfig,
            CancellationToken runToken,
            Stopwatch swStartLatency,
            Action<double>? onMoveCommitted,
            int splitPartIndex,
            bool forceSkipHandshake,
            bool restartStatusMonitorAfter,
            Action? markStarted,
            Action<TimeSpan>? markCompleted,
            double initialRotaryCommandAngleDegrees,
            long initialRotaryPositionPulses)
        {
            var groups = segments
                .SelectMany(s => s?.Groups ?? new List<TELVIBEXPenGroup>())
                .Where(g => g?.Tracks != null)
                .ToList();
            if (groups.Count == 0) return false;

            var groupRegs = new uint[groups.Count];
            var groupRegs3 = new uint[groups.Count];
            var groupMopaPulseParameters = BuildGroupMopaPulseParameters(groups, sessionParams.FiberConfiguration);
            for (int i = 0; i < groups.Count; i++)
            {
                var (r, r3) = ComputeGroupRegs(groups[i]);
                groupRegs[i] = r;
                groupRegs3[i] = r3;
            }

            // A smaller queue of 32 messages keeps the producer only a few messages ahead of the
            // executor.
            var channel = new BlockingCollection<V3StreamMsg>(boundedCapacity: 32);
            Exception? producerError = null;
            var producerState = new V3StreamingProducerState();
            var producerCts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
            // The producer starts before the log file is opened. Any failure is passed to the
            // executor through producerState, and the local copy is kept for the rethrow check
            // after the run.
            var producer = Task.Run(() =>
            {
                try
                {
                    V3TrackConverter.ConvertStreaming(
                        channel,
                        groups,
                        () => _cancelRequested,
                        producerCts.Token,
                        ct => _pauseGate.Wait(ct),
                        (byteCount) => { try { _proto.RequireV3ForMopa(); _proto.RequireV3ForRotary(); } catch (TELVIBEX.Core.Errors.UnsupportedModelException ex) { throw new V3TrackConverter.V3StreamingUnsupportedException(ex.Message, ex); } return V3TrackConverter.ComputeDefaultSafetyMs(byteCount); },
                        sessionParams.PwmPeriod,
                        sessionParams.LaserType,
                        sessionParams.QPulseCycles,
                        sessionParams.Flags,
                        groupRegs,
                        groupRegs3,
                        swStartLatency,
                        producerState,
                        sessionParams.FiberConfiguration,
                        groupMopaPulseParameters,
                        isSafetyStopRequested: () => Volatile.Read(ref _safetyStopRequested) != 0,
                        sessionParams: sessionParams,
                        fieldSizeMm: _fieldSizeMm,
                        segments: segments);
                }
                catch (Exception ex)
                {
                    producerError = ex;
                    producerState.PublishFailure(ex);
                }
            });

            // This is the same optional dump log as in the plain path, but with a rotary file
            // prefix; if opening it fails, the run continues without a log.
            StreamWriter? logWriter = null;
            if (!string.IsNullOrEmpty(DumpSessionPath))
            {
                try
                {
                    if (!Directory.Exists(DumpSessionPath!)) Directory.CreateDirectory(DumpSessionPath!);
                    string sessStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string part = splitPartIndex >= 0 ? $"_part{splitPartIndex + 1}" : string.Empty;
                    logWriter = new StreamWriter(Path.Combine(DumpSessionPath!, "session_rotary_segments_" + sessStr + part + ".log"), false, Encoding.UTF8) { AutoFlush = true };
                    logWriter.WriteLine("# ===== Segmented Rotary Executor Runtime Log =====");
                }
                catch (Exception) { try { logWriter?.Dispose(); } catch { } logWriter = null; }
            }

            bool ok = false;
            long latHandshakeDoneMs = -1;
            long latFirstPointMs = -1;
            V3SessionExecutor? executor = null;
            StopStatusMonitor();
            try
            {
                var progressCb = ProcessingProgress;
                var executionProgressCb = ExecutionProgress;
                // Unlike the plain path, OnFirstBatchSubmitted here only drives the transmission
                // light and does not record any timing.
                executor = new V3SessionExecutor(_transport!, _proto, LatchDb25StopInterlock, RecordDb25StopOutput, RecordRedPointerOutput, true)
                {
                    IsCancelRequested = () => _cancelRequested,
                    IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                    PauseGate = _pauseGate,
                    IsPauseRequested = () => _isPaused,
                    LogWriter = logWriter,
                    PointTracePath = PointTracePath,
                    PointTraceFieldSizeMm = _fieldSizeMm,
                    OnStatusFrame = AcceptStatus,
                    OnRegisterRead = AcceptRegisterRead,
                    OnAuthReset = () => { try { lock (_vendorCipherMetadataLock) { _vendorCipherMetadata = null; _vendorIdentityProof = null; } PipelineDesktopLog.Log("[V3->ExecutorAuth] reset executor retry auth"); } catch { } },
                    OnAuthInvalidated = InvalidateCachedAuth,
                    OnMarkExecutionStarted = markStarted,
                    OnFirstBatchSubmitted = () => { try { _ = TryDriveLightOutputForTransmission(); V3DesktopLog.Log("V3.Mark.LightTransmissionStartDeferred", "Rotary deferred until first EP2 batch is successfully accepted"); } catch { } },
                    OnMarkExecutionCompleted = markCompleted,
                    RequireSessionInactiveAfterEnd = true
                };
                // The handshake is skipped only when the caller forces it;
                // ShouldSkipMarkSessionHandshake is not consulted here. The executor receives no
                // first-batch callback and no line logger.
                ok = executor.ExecuteSessionStreaming(
                    channel,
                    producerState,
                    progressCb,
                    runToken,
                    sessionParams.PwmPeriod,
                    sessionParams.LaserType,
                    sessionParams.QPulseCycles,
                    sessionParams.Flags,
                    groupRegs,
                    groupRegs3,
                    groupLabels: null,
                    onFirstBatchSent: null,
                    skipHandshake: forceSkipHandshake,
                    rotaryConfig: rotaryConfig,
                    rotaryMoveCommittedCallback: onMoveCommitted,
                    logWriter: null,
                    ioGpioWritten: TrackGpioOut,
                    fiberConfiguration: sessionParams.FiberConfiguration,
                    groupMopaPulseParameters: groupMopaPulseParameters,
                    initialRotaryCommandAngleDegrees: initialRotaryCommandAngleDegrees,
                    initialRotaryPositionPulses: initialRotaryPositionPulses,
                    executionProgressCallback: executionProgressCb,
                    false);
                // As in the plain path, true counts only if IsStreamingExecutorCompletionAccepted
                // accepts the EP4 reader state as well.
                ok = IsStreamingExecutorCompletionAccepted(ok, executor.IsEp4ReaderStopped);
                var totalElapsed = swStartLatency.ElapsedMilliseconds;
                var seg = $"[V3Service][TIMING-ROTARY-SEG] segments={segments.Count}, " +
                    $"handshake={(latHandshakeDoneMs >= 0 ? $"{latHandshakeDoneMs}ms" : "n/a")}, " +
                    $"firstPoint={(latFirstPointMs >= 0 ? $"{latFirstPointMs}ms" : "n/a")}, " +
                    $"elapsed={totalElapsed}ms";
                try { if (logWriter != null) logWriter.WriteLine("# " + seg); }
                catch { }
            }
            finally
            {
                // Cleanup uses the same order as the plain streaming path. The monitor restart
                // follows the same three conditions.
                bool markerCleanupCompleted = ConfirmExecutorEp4ReaderReleased(executor, "segmented rotary mark");
                try { producerCts.Cancel(); } catch { }
                try { producer.Wait(StatusFreshMs); } catch { }
                try { producerCts.Dispose(); } catch { }
                try { channel.Dispose(); } catch { }
                try { logWriter?.Dispose(); } catch { }
                if (markerCleanupCompleted &&
                    (restartStatusMonitorAfter || !ok) &&
                    (!_cancelRequested || !_continuousMarking))
                {
                    StartStatusMonitor();
                }
            }
            // Only a point-budget overrun on a failed run propagates from here; any other producer
            // error leaves just the false result.
            if (producerError != null && !ok && producerError is V3TrackConverter.V3PointBudgetExceededException)
                throw producerError;
            return ok;
        }

        /// <summary>
        /// The public entry for segmented rotary marking. Every precheck failure returns false
        /// before a processing session is opened. After that, marking outputs are driven and the
        /// mark runs on a worker thread. The final result is true only if the mark succeeded and
        /// the session's outputs were finished successfully.
        /// </summary>
        public async Task<bool> StartSegmentedRotaryProcessingAsync(
            IReadOnlyList<SegmentedRotaryMarkSegment> segments,
            double? fieldSize,
            object? sessionConfig,
            ExtensionAxisConfig rotaryConfig,
            int ackTimeoutMs = 3000,
            CancellationToken ct = default,
            Action<double>? onMoveCommitted = null)
        {
            if (_isProcessing) return false;
            // Null segments and an empty segment list are both rejected up front.
            if (segments == null || segments.Count == 0) return false;

            // Groups here are filtered only for null, so groups without tracks still reach
            // BuildSessionParams. RunSegmentedRotaryStreamingMark drops them later, and returns
            // false if none are left.
            var groups = segments
                .SelectMany(s => s?.Groups ?? new List<TELVIBEXPenGroup>())
                .Where(g => g != null)
                .ToList();
            if (groups.Count == 0) return false;

            // Segmented marking requires a config that is marked as a rotary axis.
            if (rotaryConfig == null || !rotaryConfig.IsRotaryAxis) return false;
            if (DumpOnly) return false;
            // Door and ready-input failures are reported through PortStatusChanged; exceptions
            // thrown by handlers are swallowed so the method can still return false.
            if (IsDoorOpen)
            {
                try { PortStatusChanged?.Invoke(TELVIBEX.Resources.Localization.Tr.T("Laser_DoorNotClosedCannotStart"), HardwareEventLevel.Error); }
                catch { }
                return false;
            }
            if (!IsLaserReadyInputOk)
            {
                try { PortStatusChanged?.Invoke(TELVIBEX.Resources.Localization.Tr.T("Laser_NotReady"), HardwareEventLevel.Error); }
                catch { }
                return false;
            }
            if (!IsLaserReady)
            {
                try { PortStatusChanged?.Invoke(TELVIBEX.Resources.Localization.Tr.T("Laser_NotReady"), HardwareEventLevel.Error); }
                catch { }
                return false;
            }

            // The latency clock starts after the prechecks, so all timing logs measure from this
            // point.
            var swStartLatency = Stopwatch.StartNew();

            // A positive calibration work size overrides the field size passed in. For example,
            // fieldSize 110 together with a WorkSizeMm of 150 leaves _fieldSizeMm at 150.
            if (fieldSize.HasValue) _fieldSizeMm = fieldSize.Value;
            if (_calibration != null && _calibration.WorkSizeMm > 0)
                _fieldSizeMm = _calibration.WorkSizeMm;
            
            // A sessionConfig that is not a TELVIBEXMarkingConfig is passed on as null.
            ApplySessionConfig(sessionConfig as TELVIBEXMarkingConfig);

            var sessionParams = BuildSessionParams(groups);

            if (!TryBeginProcessingSession(out var parentToken, null, false, forbidNonMarkingLightWhileBusy: true))
                return false;
            CancellationTokenSource? linkedCtsLifetime = null;
            try
            {
                // Inside this block, any exception, including a failure to drive the marking
                // outputs, closes the session with restored light state and returns false, so the
                // point stream is never started.
                linkedCtsLifetime = CancellationTokenSource.CreateLinkedTokenSource(parentToken, ct);
                // The pause gate is opened so that a pause left over from an earlier run cannot
                // block the producer or the executor.
                _pauseGate.Set();
                NotifyProcessingStateChanged(true, isPaused: false);
                if (!DriveMarkingStateOutputs(true, continuous: false))
                    throw new InvalidOperationException("标刻中输出置位失败，已阻止点流下发。");
            }
            catch (Exception)
            {
                FinishProcessingSession(false, restoreLightState: true);
                return false;
            }
            // The using declaration disposes the linked source only after the awaited task
            // completes.
            using var linkedCts = linkedCtsLifetime!;
            var runToken = linkedCts.Token;
            // This flag is assigned in the task's finally block. Because && evaluates the awaited
            // result first, the flag is read only after that block has run.
            bool finishOutputOk = true;
            return await Task.Run(() =>
            {
                bool success = false;
                try
                {
                    var opts = $"[F2Trace][START] segmented rotary streaming mark: segments={segments.Count}, " +
                        $"field={(fieldSize.HasValue ? fieldSize.Value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) : "auto")}, " +
                        $"calibration={_calibration != null}, diameter={rotaryConfig.WorkDiameter:F6}, " +
                        $"invert={rotaryConfig.InvertDirection}, ppr={rotaryConfig.PulsesPerRevolution}, " +
                        $"reduction={rotaryConfig.ReductionRatio:F6}, scale={rotaryConfig.ScaleCompensation:F6}, " +
                        $"settleMs={rotaryConfig.SettleTimeMs}";
                    RotaryAxisDesktopLog.Log(opts);
                    success = RunSegmentedRotaryStreamingMark(
                        segments,
                        sessionParams,
                        rotaryConfig,
                        runToken,
                        swStartLatency,
                        onMoveCommitted);
                    RotaryAxisDesktopLog.Log(
                        $"[F2Trace][END] ok={success}, mode=streaming, " +
                        $"segments={segments.Count}, elapsedMs={swStartLatency.ElapsedMilliseconds}");
                    return success;
                }
                catch (OperationCanceledException)
                {
                    RotaryAxisDesktopLog.Log("[F2Trace][END] canceled=True, mode=streaming");
                    return false;
                }
                catch (V3TrackConverter.V3PointBudgetExceededException ex)
                {
                    RotaryAxisDesktopLog.Log($"[F2Trace][END] point-budget-exceeded: {ex.Message}");
                    PublishTechnicalHardwareError(
                        "SegmentedRotaryPointBudget",
                        ex.Message,
                        HardwareEventLevel.Error);
                    return false;
                }
                catch (Exception ex)
                {
                    RotaryAxisDesktopLog.Log($"[F2Trace][END] failed: {ex.Message}, mode=streaming");
                    return false;
                }
                finally
                {
                    // The finally block always clears the current label and finishes the
                    // processing session with the mark's success flag, and its return value
                    // becomes the output part of the final result.
                    CurrentGroupLabel = null;
                    finishOutputOk = FinishProcessingSession(success, restoreLightState: true);
                }
            }) && finishOutputOk;
        }
    }
}

/*
 * Runs one marking job on the V3 hardware. It builds session parameters from the pen groups, then
 * either hands the job to the streaming path or converts it to a point list and drives a buffered
 * USB session executor, optionally writing a replayable dump file first. The nested
 * ExecuteMarkAsync makes the dispatch decision and, in its finally block, calls
 * FinishProcessingSession and stores the result in the captured finishOutputOk flag.
 * CompleteMarkAsync then combines that flag with the dispatch result and may park the galvo
 * afterwards. The status monitor is stopped while the buffered executor uses the transport and is
 * restarted afterwards when its conditions hold.
 */
using System.Diagnostics;
using System.Text.Json;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
{
    // Status monitor instance that already carries the mark-debug handlers.
    private object _markMonitorHookedTo;
    /// <inheritdoc />
    public Task<bool> RunMarkingEngineAsync(
        List<TELVIBEX.Core.Laser.TELVIBEXPenGroup> groups,
        CancellationToken runToken)
    {
        // Every latency figure below is measured from this point, so the build and conversion time
        // is included in the "build" figure.
        var swStartLatency = Stopwatch.StartNew();
        MarkPipelineTimingLog.BeginSession("V3");
        MarkPipelineTimingLog.EmitSummary("submit->laser-on");

        // Mark-session telemetry (dev-OFF, Debug-only): gauge storms / retry forcing.
        if (global::TELVIBEX.Occt.Protocol.MarkDebug.On)
        {
            V3MarkMonitor.Begin(BuildMarkMonitorTitle());
            // Handlers are attached once for each status monitor instance: repeated runs against
            // the same monitor skip this block, and a replaced monitor gets its own set.
            if (!ReferenceEquals(_markMonitorHookedTo, _statusMonitor))
            {
                _markMonitorHookedTo = _statusMonitor;
                _statusMonitor.LayerInfoUpdated += l => V3MarkMonitor.LayerInfo = l;
                _statusMonitor.SessionStatusUpdated += s => V3MarkMonitor.SessionStatus = s;
                _statusMonitor.PhaseUpdated += p => { V3MarkMonitor.Phase = p; _pointTrace.Add("mark", "monitor.phase", "Status monitor phase changed", new { phase = p }); };
                // 运行日志：量测「点阵结束」与「出光真正同步停止」之间的拖尾。
                _statusMonitor.OutputOnChanged += on => _pointTrace.Add("mark", "monitor.output", "Status monitor OutputOn changed", new { on });
            }
        }

        var sessionParams = BuildSessionParams(groups);

        // 端到端分段计时
        bool finishOutputOk = true;
        // Both flags are read once at entry, so changing the fields while the job runs does not
        // affect how this run finishes or whether it parks.
        bool deferMarkEndOutput = _deferMarkEndOutput;
        bool runPostProcess = _runPostProcess;

        // ExecuteMarkAsync contains no await, so it runs to completion, including its finally
        // block, before CompleteMarkAsync reads finishOutputOk.
        return CompleteMarkAsync(ExecuteMarkAsync());

        async Task<bool> ExecuteMarkAsync()
        {
            bool success = false;
            try
            {
                // The first cancellation check happens before any conversion, so a stop that is
                // already pending costs no work; FinishProcessingSession still runs through the
                // finally block.
                if (runToken.IsCancellationRequested || _cancelRequested)
                {
                    LogHardwareRuntime("V3.Mark.CancelledBeforeDispatch", null, groups);
                    return false;
                }

                bool usedStreamingMarkDispatch = false;
                int estimatedPoints = 0;
                bool hasQueueIo = _HasQueueIoTracks(groups);
                // Hardware counts as lit unless this is a dark run without a streaming request; a
                // dark run that is not lit never considers streaming.
                bool runHardwareLightsLit = !MarkPipelineTimingLog.IsHardwareDarkRun
                                            || IsHardwareDarkRunStreamingRequested;
                // The estimate only runs when streaming is possible. It fills estimatedPoints,
                // which is later passed to ConvertGroups; otherwise that value stays 0.
                if (V3SessionExecutor.StreamingConvert && !DumpOnly && runHardwareLightsLit)
                {
                    bool likelyLargeJob = V3TrackConverter.EstimateExceedsStreamingThreshold(
                        groups,
                        sessionParams,
                        V3SessionExecutor.StreamingPointThreshold,
                        out estimatedPoints);
                    usedStreamingMarkDispatch = ShouldUseStreamingDispatch(
                        V3SessionExecutor.StreamingConvert,
                        DumpOnly,
                        likelyLargeJob,
                        hasQueueIo);
                }

                if (usedStreamingMarkDispatch)
                {
                    bool runLooksLikeConfocalMarker = V3TrackConverter.ResolveTwoFrameDenseVectorModeForCurrentProtocol();
                    bool hasTwoFrameEligibleTrack = HasTwoFrameEligibleDenseVectorTrack(
                        groups,
                        sessionParams);
                    // The streaming path always passes rotarySession and framePacingRequested as
                    // false here, so only the protocol mode, laser and fiber model, and track
                    // eligibility decide the two-frame dense mode.
                    bool twoFrameDenseRequested = ShouldEnableTwoFrameDenseVectorStreaming(
                        runLooksLikeConfocalMarker,
                        useStreaming: true,
                        sessionParams.LaserType,
                        sessionParams.FiberConfiguration?.ModelId,
                        rotarySession: false,
                        hasTwoFrameEligibleTrack,
                        framePacingRequested: false);
                    // The flag is written into the shared sessionParams before RunStreamingMark,
                    // which receives the same object.
                    sessionParams.TwoFrameDenseVectorMode = twoFrameDenseRequested;
                    success = RunStreamingMark(groups, sessionParams, runToken, swStartLatency);
                    LogHardwareRuntime("V3.Mark.StreamingResult", success ? "Streaming mark completed." : "Streaming mark returned false.", groups, data: new Dictionary<string, object>
                    {
                        ["success"] = success
                    });
                    // The streaming path returns here, yet the outer finally still runs
                    // FinishProcessingSession for it.
                    return success;
                }
                // Queue I/O tracks only produce an informational notice on the buffered path. Any
                // exception thrown by a subscriber is swallowed so the notice cannot abort the
                // job.
                if (hasQueueIo)
                {
                    try { PortStatusChanged?.Invoke(Tr.T("QueueIo_LegacyPathSkipped"), HardwareEventLevel.Info); }
                    catch { }
                }
                var points = V3TrackConverter.ConvertGroups(
                    groups,
                    _fieldSizeMm,
                    sessionParams,
                    out var endDelays,
                    0.01,
                    0.1,
                    estimatedPoints);
                ForceHardwareDarkRunPoints(points, "single");
                // A second cancellation check means a stop requested during conversion ends the
                // run before any dump is written or hardware is dispatched.
                if (runToken.IsCancellationRequested || _cancelRequested)
                {
                    LogHardwareRuntime("V3.Mark.CancelledAfterConversion", null, groups);
                    return false;
                }
                if (points.Count == 0)
                {
                    LogHardwareRuntime("V3.Mark.Rejected", "Track conversion generated zero points.", groups, data: new Dictionary<string, object>
                    {
                        ["reason"] = "NoPointsGenerated"
                    });
                    return false;
                }

                // Labels are indexed by group, and a null group yields a null label.
                var groupLabels = new string[groups.Count];
                for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    groupLabels[groupIndex] = groups[groupIndex]?.Label;
                }

                // Frequency register pairs and MOPA pulse parameters are built per group index,
                // and these arrays are what the fiber range planner splits on.
                var groupFreqRegLow = new uint[groups.Count];
                var groupFreqRegHigh = new uint[groups.Count];
                var groupMopaPulseParameters = BuildGroupMopaPulseParameters(groups, sessionParams.FiberConfiguration);
                for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    var (freqRegLow, freqRegHigh) = ComputeGroupRegs(groups[groupIndex]);
                    groupFreqRegLow[groupIndex] = freqRegLow;
                    groupFreqRegHigh[groupIndex] = freqRegHigh;
                }
                var fiberSessionRanges = V3FiberProfileCatalog.PlanSessionRanges(
                    sessionParams.FiberConfiguration,
                    groupFreqRegLow,
                    groupMopaPulseParameters);
                // When the planner returns more than one range, the job runs as several buffered
                // sessions in sequence, and the start and complete events are merged across them.
                bool splitFiberSessions = fiberSessionRanges.Length > 1;
                LogFiberJobParameters(
                    "V3.Fiber.BufferedDispatchPlan",
                    groups,
                    sessionParams,
                    groupFreqRegLow,
                    groupFreqRegHigh,
                    groupMopaPulseParameters,
                    fiberSessionRanges);

                // -1 means the event was never observed. That keeps "not reached" apart from a
                // genuine 0 ms reading.
                long latHandshakeDoneMs = -1, latFirstPointMs = -1;
                long latConvertMs = swStartLatency.ElapsedMilliseconds; // 构建 + 点序扩展耗时

                // 1) 先建流式日志并写入本次下发的全部指令，作为当前点序的可重放 TXT。
                StreamWriter dumpSessionWriter = null;
                // The dump is optional. If it cannot be created, the partial writer is disposed
                // and the run continues without logging.
                if (!string.IsNullOrEmpty(DumpSessionPath))
                {
                    try
                    {
                        if (!Directory.Exists(DumpSessionPath))
                            Directory.CreateDirectory(DumpSessionPath);

                        // The file name has seconds resolution and is opened without append, so an
                        // existing file with the same name is overwritten.
                        var fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        var filePath = Path.Combine(DumpSessionPath, $"session_{fileName}.log");
                        // AutoFlush stays off during the bulk point dump and is switched on after
                        // the explicit Flush, so runtime events logged later reach disk as they
                        // happen.
                        dumpSessionWriter = new StreamWriter(filePath, false, System.Text.Encoding.UTF8) { AutoFlush = false };
                        DumpV3SessionToWriter(dumpSessionWriter, points, endDelays, groups, sessionParams);
                        dumpSessionWriter.WriteLine();
                        dumpSessionWriter.WriteLine("# ===== Executor Runtime Log =====");
                        dumpSessionWriter.Flush();
                        dumpSessionWriter.AutoFlush = true; // 执行期后续运行时日志按事件实时落盘
                    }
                    catch (Exception)
                    {
                        try { dumpSessionWriter?.Dispose(); } catch { }
                        dumpSessionWriter = null;
                    }
                }

                // 2) 正式出光才下发硬件会话
                if (!DumpOnly)
                {
                    // 停止状态监视
                    StopStatusMonitor();
                    // executor stays null if construction throws, and the finally block still
                    // receives it in that case.
                    V3SessionExecutor executor = null;
                    try
                    {
                        // These locals are captured by the executor callbacks, and they let split
                        // fiber sessions report a single start and a single completion.
                        var bufferedMarkStartedForFrames = false;
                        Stopwatch aggregateMarkClock = null;
                        var usbExecutor = new V3SessionExecutor(_transport, _proto, LatchDb25StopInterlock, RecordDb25StopOutput, RecordRedPointerOutput, registerRecoveryEnabled: true)
                        {
                            IsCancelRequested = () => _cancelRequested,
                            IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                            PauseGate = _pauseGate,
                            IsPauseRequested = () => _isProcessing && _isPaused,
                            LogWriter = dumpSessionWriter,
                            PointTracePath = PointTracePath,
                            PointTraceFieldSizeMm = _fieldSizeMm,
                            OnStatusFrame = AcceptStatus,
                            OnRegisterRead = AcceptRegisterRead,
                            OnAuthReset = () => { _lastAuthResetUtc = DateTime.UtcNow; if (latHandshakeDoneMs < 0) latHandshakeDoneMs = swStartLatency.ElapsedMilliseconds; },
                            OnAuthInvalidated = InvalidateCachedAuth,
                            OnMarkExecutionStarted = () =>
                            {
                                // In split mode, only the first sub-session raises
                                // MarkExecutionStarted, and it also starts the aggregate clock.
                                if (splitFiberSessions && bufferedMarkStartedForFrames)
                                    return;
                                bufferedMarkStartedForFrames = true;
                                if (splitFiberSessions)
                                    aggregateMarkClock = Stopwatch.StartNew();
                                MarkExecutionStarted?.Invoke();
                            },
                            // Wall-clock: process launch (swStartLatency) → first submitted batch.
                            // Fires once per run.
                            OnFirstBatchSubmitted = () => { if (latFirstPointMs < 0) latFirstPointMs = swStartLatency.ElapsedMilliseconds; },
                            OnMarkExecutionCompleted = elapsed =>
                            {
                                // In split mode, per-session completion is suppressed; a single
                                // event with the aggregate time is raised after all ranges
                                // succeed.
                                if (!splitFiberSessions)
                                    MarkExecutionCompleted?.Invoke(elapsed);
                            },
                            RequireSessionInactiveAfterEnd = true
                        };
                        executor = usbExecutor;
                        bool noStartSession = ShouldSkipMarkSessionHandshake("buffered");
                        Action<int, string> bufferedSessionBoundary = OnBufferedSessionBoundary;
                        success = splitFiberSessions
                            ? ExecuteBufferedFiberSessionRanges(
                                executor,
                                points,
                                ProcessingProgress,
                                ExecutionProgress,
                                runToken,
                                sessionParams,
                                endDelays,
                                groupLabels,
                                bufferedSessionBoundary,
                                groupFreqRegLow,
                                groupFreqRegHigh,
                                groupMopaPulseParameters,
                                fiberSessionRanges,
                                noStartSession)
                            : executor.ExecuteSession(
                                points,
                                ProcessingProgress,
                                runToken,
                                sessionParams.PwmPeriod,
                                sessionParams.LaserType,
                                sessionParams.QPulseCycles,
                                sessionParams.Flags,
                                endDelays,
                                groupLabels,
                                bufferedSessionBoundary,
                                groupFreqRegLow,
                                groupFreqRegHigh,
                                noStartSession,
                                sessionParams.FiberConfiguration,
                                groupMopaPulseParameters,
                                ExecutionProgress);
                        // The aggregate completion is raised only on success, and only if some
                        // sub-session actually started marking.
                        if (success && splitFiberSessions && bufferedMarkStartedForFrames)
                        {
                            aggregateMarkClock?.Stop();
                            MarkExecutionCompleted?.Invoke(aggregateMarkClock?.Elapsed ?? TimeSpan.Zero);
                        }
                        // A technical error is published only for a failure that was not cancelled
                        // and that left a non-empty executor error.
                        if (!success && !_cancelRequested && !string.IsNullOrEmpty(executor.LastError))
                            PublishTechnicalHardwareError("BufferedMark", executor.LastError, HardwareEventLevel.Alarm);
                        LogHardwareRuntime("V3.Mark.BufferedExecutorResult", success ? "Buffered executor completed." : "Buffered executor returned false.", groups, data: new Dictionary<string, object>
                        {
                            ["success"] = success,
                            ["executorLastError"] = executor.LastError ?? "<empty>",
                            ["pointCount"] = points.Count,
                            ["cancelRequested"] = _cancelRequested
                        });

                        // 端到端分段计时（下发缓冲区 → 握手 → 首个点）
                        long __latHandshakeMs = latHandshakeDoneMs >= 0 ? latHandshakeDoneMs : latConvertMs;
                        // -1 与「0ms」的区分：
                        string __handshakeCost = latHandshakeDoneMs < 0 ? "skip" : $"{latHandshakeDoneMs - latConvertMs}ms";
                        // Example: build 120, handshake at 180 and first batch at 250 give
                        // handshake 60ms, first point 70ms and total 250ms. Without a handshake,
                        // the first-point figure becomes 250 - 120 = 130ms and the handshake shows
                        // "skip".
                        string __tFirst = latFirstPointMs < 0 ? "n/a" : $"{latFirstPointMs - __latHandshakeMs}ms";
                        string __totalFirst = latFirstPointMs < 0 ? "n/a" : $"{latFirstPointMs}ms";
                        string __timing = $"[V3Service][TIMING] 下发→出光: 构建={latConvertMs}ms 握手={__handshakeCost} 首点={__tFirst} "
                            + $"| 到首次出光总计={__totalFirst} (points={points.Count}, laser={sessionParams.LaserType}, skipHandshake={noStartSession})";
                        // The timing line goes only to the dump file, if there is one.
                        try { dumpSessionWriter?.WriteLine("# " + __timing); } catch { }
                    }
                    finally
                    {
                        // This check runs even when the executor was never created, and its result
                        // gates the monitor restart below.
                        bool protocolDisposalVerified = ConfirmExecutorEp4ReaderReleased(executor, "buffered mark");

                        // 关流（显式 Dispose 保证文件落盘）
                        try { dumpSessionWriter?.Dispose(); } catch { }

                        // The monitor is left stopped only when both a cancel was requested and
                        // continuous marking is on, or when the release could not be verified.
                        if (protocolDisposalVerified && (!_cancelRequested || !_continuousMarking))
                        {
                            StartStatusMonitor();
                        }
                    }
                }
                else
                {
                    // A dump-only run reports full progress and succeeds without touching the
                    // hardware.
                    ProcessingProgress?.Invoke(points.Count, points.Count);
                    try { dumpSessionWriter?.Dispose(); } catch { }
                    success = true;
                }
                return success;
            }
            catch (V3TrackConverter.V3PointBudgetExceededException pex)
            {
                LogHardwareRuntime("V3.Mark.PointBudgetExceeded", null, groups, exception: pex);
                PublishTechnicalHardwareError("BufferedPointBudget", pex.Message, HardwareEventLevel.Alarm);
                return false;
            }
            catch (Exception ex)
            {
                LogHardwareRuntime("V3.Mark.UnhandledExecutionException", null, groups, exception: ex);
                return false;
            }
            finally
            {
                // This runs on every exit from the try, including early returns and caught
                // exceptions, so each job ends its processing session exactly once.
                CurrentGroupLabel = null;
                finishOutputOk = FinishProcessingSession(
                    success,
                    stopGalvoMotion: true,
                    deferMarkEndOutput: deferMarkEndOutput);
            }
        }

        async Task<bool> CompleteMarkAsync(Task<bool> task)
        {
            // The non-short-circuit & awaits the task first and then reads the flag. For example,
            // a dispatch result of true with finishOutputOk false returns false.
            bool result = await task & finishOutputOk;

            // v2 Post Process：持续打标不回零。
            if (result
                && !DumpOnly
                && _postProcessChoice != 0
                && !_continuousMarking
                && runPostProcess)
            {
                // A failure while parking is ignored and does not change the returned result.
                try { await ParkGalvoToHomeAsync(); }
                catch (Exception) { }
            }

            return result;
        }
    }
}

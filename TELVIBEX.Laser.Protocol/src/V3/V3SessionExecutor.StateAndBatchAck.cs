/*
 * Tracks the device's asynchronous BATCH_ACK progress reports for one execution at a time and
 * turns them into progress callbacks, a cumulative completed-point count and an end-of-session
 * timing. PrepareBatchAckSession resets the state with acceptance off, ActivateBatchAckSession
 * opens it, ArmBatchFinal opens the window for the final ACK, and WaitForBatchFinalOrInactive then
 * CompleteBatchAckSession (or AbandonBatchAckSession) close it. HandleBatchAck validates each
 * frame under _batchAckLock, changes nothing on a rejected frame, and invokes callbacks only after
 * the lock is released. The ACK timestamps and _ackedCount are written with Interlocked outside
 * the lock. Static predicates decide FIFO-guard lead and freshness, completion acceptance,
 * status-tick ordering and idle-status checks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using V3BatchAck = TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3BatchAck;
using V3Point = TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point;
using V3Status = TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Status;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor : IDisposable
{
    /// <summary>
    /// Upper bound, inclusive, on ACK age for both freshness checks below: 250.0 ms counts as
    /// fresh, 250.1 ms does not.
    /// </summary>
    internal const double FifoGuardMaximumAckAgeMilliseconds = 250.0;
    internal const int FifoGuardFreshAckWaitMilliseconds = 25;
    internal const bool FifoGuardBuildDefault = false;
    internal const string FifoGuardBuildFlavorMarker = "TELVIBEX_FIFO_GUARD_STANDARD_DEFAULT_OFF";

    private readonly IXD2DUsbTransport _transport;
    private readonly V3Protocol _proto;
    private readonly bool _pointOnlyMode;
    private readonly int _bytesPerPoint;
    private readonly Action? _onSafetyStopLatched;
    private readonly Action<bool>? _onStopOutputWritten;
    private readonly Action<bool>? _onRedPointerOutputWritten;
    private readonly bool _statusMonitoringEnabled;
    private readonly bool _assertAuthForStrobe;
    private readonly bool _sparseMdEnabled;
    /// <summary>
    /// When true, Dispose also disposes _transport after stopping the EP4 reader.
    /// </summary>
    private readonly bool _ownsTransport;
    private readonly bool _registerRecoveryEnabled;
    // Receives this session's log lines while a streaming session that was given one runs.
    private Action<string>? _sessionLogSink;
    // Fired once after the first accepted batch of a streaming session that was given one.
    private Action<int, string>? _sessionFirstBatchSent;
    private const int GatePollSliceMs = 25;
    private const int IdleConfirmMs = 200;
    private const int StalledIdleGraceMs = 6000;
    /// <summary>
    /// These fields are static and writable, so a change affects every executor in the process, not
    /// just one session.
    /// </summary>
    public static int FifoHighWaterPoints = V3StreamingWaterMark.DefaultHighWaterPoints;
    public static int FifoLowWaterPoints = V3StreamingWaterMark.DefaultLowWaterPoints;
    public static bool StreamingConvert;
    public static int StreamingPointThreshold = 1000;
    /// <summary>
    /// Tolerance used by IsCompletionPointCountAccepted. With expected 500, a moved count of 499 or
    /// 500 is accepted, but 498 is not.
    /// </summary>
    private const int AllowedMissingCompletionPoints = 1;
    internal const string CryptoVerifyTimeoutCode = "E_VERIFY_TIMEOUT";
    internal const string CryptoTtlCode = "E_TTL";
    internal const string CryptoAuthGateCode = "E_AUTH_GATE";
    internal const string CryptoResponseMismatchCode = "E_RESPONSE_MISMATCH";
    internal static bool FirmwareWatchdogEnabled => false;


    public System.Func<bool>? IsCancelRequested { get; set; }
    public System.Func<bool>? IsSafetyStopRequested { get; set; }
    public System.Threading.ManualResetEventSlim? PauseGate { get; set; }
    public System.Func<bool>? IsPauseRequested { get; set; }
    public System.IO.StreamWriter? LogWriter { get; set; }

    public string? PointTracePath { get; set; }

    public double PointTraceFieldSizeMm { get; set; }

    public System.Action? OnAuthReset { get; set; }
    public System.Action? OnAuthInvalidated { get; set; }
    public System.Action<V3Status>? OnStatusFrame { get; set; }
    public System.Action<byte, uint>? OnRegisterRead { get; set; }
    /// <summary>Mark Execution 完成：参数为 Mark Execution 总耗时。</summary>
    public Action<TimeSpan>? OnMarkExecutionCompleted { get; set; }
    public Action? OnMarkExecutionStarted { get; set; }
    public System.Action? OnFirstBatchSubmitted { get; set; }

    public string? LastError { get; private set; }
    public bool EchoVerifyEnabled { get; set; } = false;


    // ===== Reader Thread (EP4 IN) =====
    private Thread? _ep4ReaderThread;
    private volatile bool _ep4ReaderStop;
    private CancellationTokenSource? _ep4ReaderCts;
    private V3Status _latestStatus;
    private volatile bool _hasStatus;
    private long _latestStatusUtcTicks;
    private int _statusTick;
    private int _fatalAlarmFlags;
    private volatile bool _alarmDetectionArmed;
    /// <summary>
    /// Read with Volatile.Read. Its Tick is compared with a boundary tick to tell whether a status
    /// frame arrived after a given write.
    /// </summary>
    private PublishedStatusSnapshot? _publishedStatus;

    // ===== 窗口化查水位 =====
    private long _ackedCount;
    /// <summary>
    /// Read with Interlocked.Read as the upper bound for any accepted ACK total, because the device
    /// cannot complete more points than were sent.
    /// </summary>
    private long _sentPoints;
    private List<V3Point>? _allSentPoints;
    private int _ackExpectIdx;
    private int _echoCheckedCount;
    private int _echoMismatchCount;


    // ===== BATCH_ACK 异步确认 (format_05 §13) =====
    // 固件 FPGA 时间(ElapsedMilliseconds) 是执行终点时钟; 不可用时回退到宿主计时。
    private bool _batchAccepting;
    private bool _batchSeen;
    private bool _batchTotalInitialized;
    /// <summary>
    /// Passed by ref to V3Protocol.TryExtendBatchCompleted together with the initialized flag and
    /// the extended total. Local copies are used, and they are committed only after the result also
    /// passes the sent-points check.
    /// </summary>
    private uint _batchPreviousRawTotal;
    private long _batchExtendedCompleted;
    private long _batchLatestElapsedMs;
    private long _batchAckUtcTicks;
    private long _batchAckMonotonicTicks;
    /// <summary>
    /// Incremented by one per accepted ACK, with checked arithmetic. Zero means no ACK has been
    /// accepted since PrepareBatchAckSession, which TryGetFifoGuardBatchAckSnapshot treats as
    /// having no snapshot.
    /// </summary>
    private long _batchAckGeneration;
    /// <summary>
    /// Stopwatch timestamp taken when the accepted ACK arrived. It is paired with the generation so
    /// FIFO-guard code can age the snapshot.
    /// </summary>
    private long _batchAckSnapshotReceiveMonotonicTicks;
    /// <summary>
    /// Read with Volatile.Read in HandleBatchAck. When null, no ACKs are recorded.
    /// </summary>
    private V3StreamingFlightRecorder? _activeStreamingFlightRecorder;
    private int _emergencyAbortOperationOrdinal;
    /// <summary>
    /// Final-ACK state: awaiting opens the window, and then exactly one of seen or rejected is set
    /// when a final ACK is accepted. The completed count and elapsed time are kept for
    /// CompleteBatchAckSession.
    /// </summary>
    private bool _batchAwaitingFinal;
    private bool _batchFinalSeen;
    private bool _batchFinalRejected;
    private long _batchFinalCompleted;
    private long _batchFinalElapsedMs;
    private System.Action<int, int, bool>? _batchProgressCallback;
    /// <summary>
    /// Count of consecutive frames that were rejected as protocol faults. Any accepted ACK resets
    /// it, and reaching 3 ends the session.
    /// </summary>
    private int _batchInvalidStreak;
    /// <summary>
    /// Set at most once per session. While set, CompleteBatchAckSession throws it instead of
    /// returning a timing.
    /// </summary>
    private string? _batchProtocolFault;

    private PipelineCensus _diagCensus0;
    private bool _diagCensusOk;
    private int _diagTotalPoints;

    // ===== 寄存器同步读隔离 (ID0A/0B) =====
    // 请求地址必须匹配。
    private byte _regReadExpectedAddr;
    private byte _regReadAddr;
    private uint _regReadValue;
    private volatile bool _regReadDone;
    /// <summary>
    /// Together with _regReadExpectedAddr, a response counts only when a request is pending and the
    /// addresses match (see IsMatchingRegisterResponse).
    /// </summary>
    private bool _regReadPending;
    private int _regReadResponseTick;

    // watchdog_warn (仅在 FirmwareWatchdogEnabled 时) 标记需要重握手.
    private volatile bool _needsReHandshake;
    private bool _ipgMopaFallbackActive;

    private volatile bool _focusAxisInterleavingEnabled;

    // ---------- 转台常量 ----------
    private const double RotaryFclk = 48_000_000.0;
    private const double RotaryHalfClk = 24_000_000.0;
    private const uint RotaryHalfPeriodMin = 240;
    private const uint RotaryHalfPeriodMax = 1_048_575;
    private const uint RotaryPulsesPerSegmentMax = 8_388_607;
    private const int RotaryVelocityTickMs = 6;
    private const int RotaryStatusPollEvery = 12;
    private const int RotaryDoneConfirmTimeoutMs = 5000;

    /// <summary>
    /// Writes to up to three sinks without catching anything, so an exception from any sink
    /// propagates to the caller. The wrappers below exist to contain that.
    /// </summary>
    private void Log(string msg)
    {
        // The timestamp is in local time and is added only to the LogWriter line; the session sink
        // and desktop log receive the bare message.
        LogWriter?.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
        _sessionLogSink?.Invoke(msg);
        TELVIBEX.Core.ExtensionAxis.RotaryAxisDesktopLog.Log(msg);
    }

    /// <summary>Executor log line from outside a session (no writer): the desktop log only.</summary>
    internal static void ExecutorLog(string msg)
    {
        TELVIBEX.Core.ExtensionAxis.RotaryAxisDesktopLog.Log(msg);
    }

    /// <summary>Stops the EP4 reader; an executor built with ownsTransport also disposes the
    /// transport it was given.</summary>
    public void Dispose()
    {
        // The reader is stopped first, so an owned transport is disposed only after StopEp4Reader
        // returns.
        StopEp4Reader();
        if (_ownsTransport) _transport.Dispose();
    }

    /// <summary>
    /// Swallows any exception from Log so diagnostics cannot interrupt the calling path.
    /// </summary>
    private void LogDiagnosticNonThrowing(string msg)
    {
        try { Log(msg); } catch (Exception) { }
    }

    private void LogSafetyCritical(string msg)
    {
        try { Log(msg); } catch (Exception) { }
    }

    /// <summary>
    /// A negative elapsed time is clamped to zero before reporting. A callback exception is logged,
    /// not rethrown.
    /// </summary>
    private void ReportMarkExecutionCompleted(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        try { OnMarkExecutionCompleted?.Invoke(elapsed); }
        catch (Exception ex) { Log("[V3Executor] MarkExecutionCompleted callback failed: " + ex.Message); }
    }

    private void ReportMarkExecutionStarted()
    {
        try { OnMarkExecutionStarted?.Invoke(); }
        catch (Exception ex) { Log("[V3Executor] MarkExecutionStarted callback failed: " + ex.Message); }
    }

    /// <summary>
    /// batchPoints reaches only the session sink. Each callback is guarded separately, so a
    /// throwing OnFirstBatchSubmitted does not prevent _sessionFirstBatchSent from running.
    /// </summary>
    private void ReportFirstBatchSubmitted(int batchPoints = 0)
    {
        try { OnFirstBatchSubmitted?.Invoke(); }
        catch (Exception ex) { Log("[V3Executor] FirstBatchSubmitted callback failed: " + ex.Message); }
        try { _sessionFirstBatchSent?.Invoke(batchPoints, "first batch sent"); }
        catch (Exception ex) { Log("[V3Executor] FirstBatchSent callback failed: " + ex.Message); }
    }

    /// <summary>Prepare the newly selected execution. Acceptance stays off until
    /// ActivateBatchAckSession.</summary>
    private void PrepareBatchAckSession(long expectedPoints, Action<int, int, bool>? executionProgressCallback = null)
    {
        // Every field is reset under the lock, so HandleBatchAck never sees a mix of old and new
        // session state.
        lock (_batchAckLock)
        {
            _batchAccepting = false;
            _batchSeen = false;
            _batchTotalInitialized = false;
            _batchPreviousRawTotal = 0;
            _batchExtendedCompleted = 0;
            _batchLatestElapsedMs = 0;
            _batchAckGeneration = 0;
            _batchAckSnapshotReceiveMonotonicTicks = 0;
            // These two are also written outside the lock by HandleBatchAck, so they are reset
            // with Interlocked as well.
            Interlocked.Exchange(ref _batchAckUtcTicks, 0);
            Interlocked.Exchange(ref _batchAckMonotonicTicks, 0);

            _batchExpectedPoints = expectedPoints;
            _batchProgressCallback = executionProgressCallback;

            _batchAwaitingFinal = false;
            _batchFinalSeen = false;
            _batchFinalRejected = false;
            _batchFinalCompleted = 0;
            _batchFinalElapsedMs = 0;
            _batchInvalidStreak = 0;
            _batchProtocolFault = null;
            // Without this Reset, a Set left over from the previous session would make the next
            // wait return immediately.
            _batchFinalArrived.Reset();
        }
    }

    /// <summary>
    /// Until this runs, every ACK is ignored, so call it only after PrepareBatchAckSession and once
    /// the session's first data may be acknowledged.
    /// </summary>
    private void ActivateBatchAckSession()
    {
        lock (_batchAckLock)
        {
            _batchAccepting = true;
        }
    }

    /// <summary>
    /// Updates the expected total, with negatives clamped to 0, and re-reports progress if an ACK
    /// has already been accepted. The target is max(expected, completed) capped at int.MaxValue:
    /// with 1200 completed and 1000 expected, the callback gets (1200, 1200, true).
    /// </summary>
    private void SetBatchProgressTotal(long expectedPoints)
    {
        Action<int, int, bool>? callback = null;
        var completed = 0;
        var target = 0;
        lock (_batchAckLock)
        {
            _batchExpectedPoints = Math.Max(0L, expectedPoints);
            if (_batchSeen && _batchProgressCallback is not null)
            {
                callback = _batchProgressCallback;
                completed = (int)Math.Min(_batchExtendedCompleted, int.MaxValue);
                target = (int)Math.Min(Math.Max(_batchExpectedPoints, _batchExtendedCompleted), int.MaxValue);
            }
        }

        // The callback runs outside the lock so it cannot block or deadlock ACK handling.
        if (callback is not null)
        {
            try { callback(completed, target, true); }
            catch (Exception ex) { Log("[V3BatchAck] Progress callback failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Before this call, a final ACK is logged and ignored. Calling it clears any earlier final
    /// result and resets the wait event.
    /// </summary>
    private void ArmBatchFinal(long expectedPoints)
    {
        lock (_batchAckLock)
        {
            _batchExpectedPoints = expectedPoints;
            _batchAwaitingFinal = true;
            _batchFinalSeen = false;
            _batchFinalRejected = false;
            _batchFinalArrived.Reset();
        }
    }

    /// <summary>A late ACK must degrade to an unsolicited frame, not update a
    /// callback that no execution still owns.</summary>
    private void AbandonBatchAckSession()
    {
        // Setting the event releases any thread still waiting for the final ACK.
        lock (_batchAckLock)
        {
            _batchAccepting = false;
            _batchAwaitingFinal = false;
            _batchProgressCallback = null;
            _batchFinalArrived.Set();
        }
    }

    private bool BatchAckSeen
    {
        get { lock (_batchAckLock) return _batchSeen; }
    }

    private void GetBatchAckProgressSnapshot(out bool seen, out long completed, out string? protocolFault)
    {
        lock (_batchAckLock)
        {
            seen = _batchSeen;
            // Preserve the device's cumulative total.
            completed = _batchExtendedCompleted;
            protocolFault = _batchProtocolFault;
        }
    }

    /// <summary>
    /// The out values are filled in even when the method returns false. It returns true only after
    /// at least one ACK has been accepted with a receive timestamp since the last prepare.
    /// </summary>
    private bool TryGetFifoGuardBatchAckSnapshot(
        out long generation, out long completed, out long fpgaElapsedMilliseconds,
        out long receiveMonotonicTicks)
    {
        lock (_batchAckLock)
        {
            generation = _batchAckGeneration;
            completed = _batchExtendedCompleted;
            fpgaElapsedMilliseconds = _batchLatestElapsedMs;
            receiveMonotonicTicks = _batchAckSnapshotReceiveMonotonicTicks;
            return _batchSeen && generation > 0 && receiveMonotonicTicks > 0;
        }
    }

    /// <summary>Routes one decoded BATCH_ACK frame into the session's progress state.</summary>
    private void HandleBatchAck(V3BatchAck ack)
    {
        // The timestamp is taken before the lock, so it reflects arrival time rather than time
        // spent waiting on the lock.
        var receiveMonotonicTicks = Stopwatch.GetTimestamp();
        string? diagnostic = null;
        Action<int, int, bool>? progressCallback = null;
        var progressCompleted = 0;
        var progressTarget = 0;
        // -1 marks "no total accepted". Later steps use it to decide whether to update _ackedCount
        // and fire progress.
        var acceptedTotal = -1L;
        var publishedGeneration = 0L;
        var publishedPoints = 0L;
        var publishedFpgaElapsedMilliseconds = 0L;
        var protocolFault = false;
        var acceptedSnapshot = false;
        var terminalProtocolFault = false;

        lock (_batchAckLock)
        {
            if (!ack.Valid)
            {
                diagnostic = $"[V3BatchAck] Ignore invalid frame seq={ack.BatchSeq}, status=0x{ack.Status:X2}.";
                // An invalid frame counts toward the fault streak only while a session is
                // accepting.
                protocolFault = _batchAccepting;
            }
            else if (!_batchAccepting)
            {
                // Non-final ACKs outside a session are dropped without logging; only a stray final
                // ACK is logged.
                diagnostic = ack.Final
                    ? $"[V3BatchAck] Ignore final outside active session/end window seq={ack.BatchSeq}."
                    : null;
            }
            else if (ack.Final && !_batchAwaitingFinal)
            {
                // A final ACK before ArmBatchFinal is ignored but is not counted as a protocol
                // fault.
                diagnostic = $"[V3BatchAck] Ignore final before SESSION_END window seq={ack.BatchSeq}.";
            }
            else
            {
                // Local copies ensure that a stale or impossible total leaves the session state
                // untouched.
                var initialized = _batchTotalInitialized;
                var previousRaw = _batchPreviousRawTotal;
                var extended = _batchExtendedCompleted;
                if (!V3Protocol.TryExtendBatchCompleted(
                        ref initialized,
                        ref previousRaw,
                        ref extended,
                        ack.TotalCompleted))
                {
                    protocolFault = true;
                    diagnostic =
                        $"[V3BatchAck] Ignore stale/backward total raw={ack.TotalCompleted}, " +
                        $"previous={_batchPreviousRawTotal}, seq={ack.BatchSeq}.";
                }
                else
                {
                    var sent = Interlocked.Read(ref _sentPoints);
                    // For example, with 800 points sent, an extended total of 900 is rejected and
                    // counted as a fault.
                    if (extended > sent)
                    {
                        protocolFault = true;
                        diagnostic =
                            $"[V3BatchAck] Ignore impossible total {extended} > sent {sent}, " +
                            $"seq={ack.BatchSeq}.";
                    }
                    else
                    {
                        _batchTotalInitialized = initialized;
                        _batchPreviousRawTotal = previousRaw;
                        _batchExtendedCompleted = extended;
                        _batchLatestElapsedMs = ack.ElapsedMilliseconds;
                        // checked makes an overflow throw instead of wrapping the generation back
                        // to a value callers would treat as old.
                        _batchAckGeneration = checked(_batchAckGeneration + 1L);
                        _batchAckSnapshotReceiveMonotonicTicks = receiveMonotonicTicks;
                        _batchSeen = true;
                        acceptedTotal = extended;
                        acceptedSnapshot = true;

                        _batchInvalidStreak = 0;
                        // Progress is reported only while the expected total is non-negative.
                        if (_batchExpectedPoints >= 0L)
                        {
                            progressCallback = _batchProgressCallback;
                            progressCompleted = (int)Math.Min(extended, int.MaxValue);
                            progressTarget = (int)Math.Min(
                                Math.Max(_batchExpectedPoints, extended),
                                int.MaxValue);
                        }

                        // A final ACK closes the window and records its count and time. It is
                        // marked seen only if IsCompletionPointCountAccepted passes; otherwise it
                        // is rejected and host timing is used. The event is set in both cases.
                        if (ack.Final)
                        {
                            _batchAwaitingFinal = false;
                            _batchAccepting = false;
                            _batchFinalCompleted = extended;
                            _batchFinalElapsedMs = ack.ElapsedMilliseconds;
                            if (_batchExpectedPoints >= 0L &&
                                IsCompletionPointCountAccepted(extended, _batchExpectedPoints))
                            {
                                _batchFinalSeen = true;
                            }
                            else
                            {
                                _batchFinalRejected = true;
                                diagnostic =
                                    $"[V3BatchAck] Reject final total={extended}, " +
                                    $"expected={_batchExpectedPoints}, seq={ack.BatchSeq}; use host timing.";
                            }

                            _batchFinalArrived.Set();
                        }
                    }
                }

                // Non-zero reserved bits are only logged. They do not reject an ACK that was
                // otherwise accepted.
                if (ack.ReservedBits != 0)
                {
                    var reserved = $"[V3BatchAck] Reserved status bits non-zero: 0x{ack.ReservedBits:X2}, seq={ack.BatchSeq}.";
                    diagnostic = diagnostic is null ? reserved : diagnostic + " " + reserved;
                }
            }

            if (protocolFault)
            {
                _batchInvalidStreak++;
                // On the third consecutive fault, the session stops accepting and waiters are
                // released. The fault message is set only once.
                if (_batchInvalidStreak >= 3 && _batchProtocolFault is null)
                {
                    _batchProtocolFault = "连续收到无法通过完整性校验的 BATCH_ACK，疑似 ACK nonce/密钥错位；已停止本次会话。";
                    _batchAccepting = false;
                    _batchAwaitingFinal = false;
                    _batchFinalArrived.Set();
                    terminalProtocolFault = true;
                    diagnostic = diagnostic is null
                        ? "[V3BatchAck] " + _batchProtocolFault
                        : diagnostic + " [V3BatchAck] " + _batchProtocolFault;
                }
            }
            // These values are read after every branch, so a rejected frame publishes the last
            // accepted state rather than its own values.
            publishedGeneration = _batchAckGeneration;
            publishedPoints = _batchExtendedCompleted;
            publishedFpgaElapsedMilliseconds = _batchLatestElapsedMs;
        }
        var activeFlightRecorder = Volatile.Read(ref _activeStreamingFlightRecorder);
        // Only accepted or faulting frames are recorded; benign ignored frames are not.
        if (activeFlightRecorder != null && (acceptedSnapshot || protocolFault || terminalProtocolFault))
        {
            activeFlightRecorder.RecordBatchAck(
                acceptedSnapshot,
                ack.BatchSeq,
                ack.Status,
                ack.TotalCompleted,
                publishedGeneration,
                publishedPoints,
                publishedFpgaElapsedMilliseconds,
                receiveMonotonicTicks);
        }
        // These are written outside the lock with Interlocked, which is why PrepareBatchAckSession
        // resets them the same way.
        if (acceptedTotal >= 0)
        {
            Interlocked.Exchange(ref _ackedCount, acceptedTotal);
            Interlocked.Exchange(ref _batchAckUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _batchAckMonotonicTicks, receiveMonotonicTicks);
        }
        if (FirmwareWatchdogEnabled && acceptedSnapshot && ack.WatchdogWarn && !ack.Final)
            _needsReHandshake = true;
        if (acceptedSnapshot && ack.WatchdogWarn && ack.Final)
            Log($"[V3BatchAck] watchdog_warn on final seq={ack.BatchSeq}; session is already finishing.");
        if (acceptedSnapshot && ack.Coalesced)
            Log($"[V3BatchAck] EP4 summary windows coalesced at total={ack.TotalCompleted}; cumulative progress remains valid.");
        // On a terminal fault, this method neither logs nor fires progress. The fault is reported
        // through _batchProtocolFault, which CompleteBatchAckSession throws.
        if (diagnostic is not null && !terminalProtocolFault) Log(diagnostic);
        if (terminalProtocolFault) return;

        // Runs outside the lock, and only for an accepted ACK that captured a callback.
        if (progressCallback is not null && acceptedTotal >= 0)
        {
            try { progressCallback(progressCompleted, progressTarget, true); }
            catch (Exception ex) { Log("[V3BatchAck] Progress callback failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Polls every 2 ms until the final ACK event is set, a newer status frame shows the session
    /// inactive, or the timeout passes. A timeout returns silently, so callers must check the ACK
    /// state themselves. A negative timeout is treated as 0.
    /// </summary>
    private void WaitForBatchFinalOrInactive(int timeoutMs, CancellationToken ct, int statusTickAfterEndWrite)
    {
        var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (Environment.TickCount64 < deadline)
        {
            ThrowIfCancellationOrTerminalFault(ct);
            if (_batchFinalArrived.IsSet)
            {
                ThrowIfCancellationOrTerminalFault(ct);
                return;
            }

            var curStatus = Volatile.Read(ref _publishedStatus);
            // The status frame must be newer than statusTickAfterEndWrite, so a frame captured
            // before SESSION_END cannot count as the session having ended.
            if (curStatus is not null &&
                HasStatusFrameAdvanced(statusTickAfterEndWrite, curStatus.Tick) &&
                !curStatus.Status.SessionActive)
            {
                RejectAlarmStatus(curStatus.Status, "SESSION_END completion");
                ThrowIfCancellationOrTerminalFault(ct);
                return;
            }

            Thread.Sleep(2);
        }

    }

    /// <summary>
    /// finishSession false reads the timing without closing the acceptance window, so ACKs of the
    /// running session still count. completedBatchAckReceived false lets a session whose final ACK
    /// never arrived take the latest accepted summary's FPGA time instead of host time.
    /// </summary>
    private TimeSpan CompleteBatchAckSession(TimeSpan hostElapsed, string context, bool reportWholeSessionTime = true,
        bool finishSession = true, bool completedBatchAckReceived = true)
    {
        bool seen, finalSeen, finalRejected;
        long finalCompleted, finalElapsed, latestElapsed, expected;
        string? protocolFault;
        lock (_batchAckLock)
        {
            seen = _batchSeen;
            finalSeen = _batchFinalSeen;
            finalRejected = _batchFinalRejected;
            finalCompleted = _batchFinalCompleted;
            finalElapsed = _batchFinalElapsedMs;
            latestElapsed = _batchLatestElapsedMs;
            expected = _batchExpectedPoints;
            protocolFault = _batchProtocolFault;
            if (finishSession)
            {
                _batchAccepting = false;
                _batchAwaitingFinal = false;
                _batchProgressCallback = null;
            }
        }

        // A protocol fault takes priority over any timing. LastError keeps an earlier message if
        // one is already set.
        if (!string.IsNullOrEmpty(protocolFault))
        {
            LastError ??= protocolFault;
            throw new InvalidOperationException(protocolFault);
        }
        // With 1000 expected and a final total of 999, the FPGA time is accepted and missing=1 is
        // logged.
        if (finalSeen && IsCompletionPointCountAccepted(finalCompleted, expected))
        {
            var result = TimeSpan.FromMilliseconds(finalElapsed);
            var remaining = expected - finalCompleted;
            Log(
                $"[V3BatchAck] {context} final accepted: total={finalCompleted}/{expected}, " +
                $"missing={remaining}, fpgaElapsed={finalElapsed}ms" +
                (reportWholeSessionTime ? "." : " (whole-session diagnostic only)."));
            return result;
        }
        // This fallback applies only when the caller says no final ACK was received, at least one
        // summary was accepted, and no final ACK was rejected.
        if (!completedBatchAckReceived && seen && !finalRejected && latestElapsed > 0)
        {
            Log($"[V3BatchAck] {context} no final ACK; use latest summary fpgaElapsed={latestElapsed}ms.");
            return TimeSpan.FromMilliseconds(latestElapsed);
        }
        // The host-elapsed fallback is logged only when some ACK evidence existed; otherwise host
        // time is returned without comment.
        if (seen || finalRejected)
            Log($"[V3BatchAck] {context} final unavailable/invalid (latestSummaryElapsed={latestElapsed}ms); " +
                $"use host elapsed={hostElapsed.TotalMilliseconds:F1}ms.");
        return hostElapsed;
    }

    /// <summary>
    /// Diagnostic mode is allowed unless the run is sham or initial-only. A hardware dark run is
    /// always allowed.
    /// </summary>
    internal static bool IsFifoGuardDiagnosticModeAllowed(bool sham, bool initialOnly, bool hardwareDarkRun) =>
        (!sham && !initialOnly) || hardwareDarkRun;

    /// <summary>
    /// A null fiber model is not compatible, because null compared with 0 is false for a nullable
    /// byte.
    /// </summary>
    internal static bool IsFifoGuardCompatible(bool rotarySession, byte laserType, byte? fiberModelId) =>
        !rotarySession && laserType == 0 && fiberModelId == 0;

    /// <summary>
    /// Reports the ACK age in ms. With no ACK or no timestamps, the age is +infinity and the result
    /// is false. If the clock went backwards, the age is negative and the result is false.
    /// </summary>
    internal static bool IsFifoGuardAckClockFresh(
        bool batchAckSeen, long ackUtcTicks, long nowUtcTicks, out double ackAgeMilliseconds)
    {
        if (!batchAckSeen || ackUtcTicks <= 0 || nowUtcTicks <= 0)
        {
            ackAgeMilliseconds = double.PositiveInfinity;
            return false;
        }
        if (nowUtcTicks < ackUtcTicks)
        {
            ackAgeMilliseconds = -(ackUtcTicks - nowUtcTicks) / (double)TimeSpan.TicksPerMillisecond;
            return false;
        }
        ackAgeMilliseconds = (nowUtcTicks - ackUtcTicks) / (double)TimeSpan.TicksPerMillisecond;
        return ackAgeMilliseconds <= FifoGuardMaximumAckAgeMilliseconds;
    }

    /// <summary>
    /// Same rules using a timestamp frequency. A difference of 5,000,000 at a frequency of
    /// 10,000,000 gives 500 ms, which is not fresh.
    /// </summary>
    internal static bool IsFifoGuardAckMonotonicClockFresh(
        bool batchAckSeen, long ackTimestamp, long nowTimestamp, long timestampFrequency,
        out double ackAgeMilliseconds)
    {
        if (!batchAckSeen || ackTimestamp <= 0 || nowTimestamp <= 0 || timestampFrequency <= 0)
        {
            ackAgeMilliseconds = double.PositiveInfinity;
            return false;
        }
        if (nowTimestamp < ackTimestamp)
        {
            ackAgeMilliseconds = -(ackTimestamp - nowTimestamp) * 1000.0 / timestampFrequency;
            return false;
        }
        ackAgeMilliseconds = (nowTimestamp - ackTimestamp) * 1000.0 / timestampFrequency;
        return ackAgeMilliseconds <= FifoGuardMaximumAckAgeMilliseconds;
    }

    /// <summary>
    /// Sham runs never abort. Once the budget is exhausted, the run aborts if the lead is below 60
    /// ms, or below 0 ms in initial-only mode.
    /// </summary>
    internal static bool MustAbortAfterFifoGuardBudgetExhausted(
        bool sham, bool initialOnly, double leadMilliseconds, bool budgetExhausted)
    {
        if (sham || !budgetExhausted)
            return false;
        var minimumLead = initialOnly ? 0.0 : 60.0;
        return leadMilliseconds < minimumLead;
    }

    /// <summary>
    /// After a limited refill, a non-sham, non-initial-only run aborts when the remaining lead is
    /// under 60 ms.
    /// </summary>
    internal static bool MustAbortAfterLimitedFifoGuardRefill(bool sham, bool initialOnly, double leadAfterMilliseconds) =>
        !sham && !initialOnly && leadAfterMilliseconds < 60.0;

    /// <summary>
    /// A negative barrier means none is set and the result is false. Otherwise the snapshot must be
    /// strictly newer than the barrier.
    /// </summary>
    internal static bool IsFifoGuardAckGenerationAfterDeliveryBarrier(long snapshotGeneration, long barrierGeneration) =>
        barrierGeneration >= 0 && snapshotGeneration > barrierGeneration;

    /// <summary>
    /// Lead is the earlier lead plus the delivered cycles converted to ms, minus the time that has
    /// passed. For example, 40 + 30 − 10 = 60. Invalid input gives −infinity, which fails every
    /// lead threshold.
    /// </summary>
    internal static double ComputeFifoGuardLinearLeadMilliseconds(
        double leadBeforeMilliseconds, long deliveredRefillCycles, double elapsedSinceObservationMilliseconds)
    {
        if (!double.IsFinite(leadBeforeMilliseconds) || deliveredRefillCycles < 0 ||
            !double.IsFinite(elapsedSinceObservationMilliseconds) || elapsedSinceObservationMilliseconds < 0)
            return double.NegativeInfinity;
        return leadBeforeMilliseconds +
            V3StreamingDeliveryGuard.CyclesToMilliseconds(deliveredRefillCycles) -
            elapsedSinceObservationMilliseconds;
    }

    /// <summary>
    /// Takes the smaller of the two estimates, so the lower lead governs. A non-finite estimate
    /// gives −infinity.
    /// </summary>
    internal static double ComputeMeasuredPostRefillLeadMilliseconds(
        double freshAckLedgerLeadMilliseconds, double linearDeliveryLeadMilliseconds)
    {
        if (!double.IsFinite(freshAckLedgerLeadMilliseconds) || !double.IsFinite(linearDeliveryLeadMilliseconds))
            return double.NegativeInfinity;
        return Math.Min(freshAckLedgerLeadMilliseconds, linearDeliveryLeadMilliseconds);
    }

    internal static bool MustAbortBeforeFifoGuardRefillDelivery(
        bool sham, bool hasPriorBrightEmission, double continuityLeadMilliseconds,
        bool certifiedIdleRestart = false, int deliveredPacketCount = 0)
    {
        // The check applies only to a non-sham run that has already emitted. A certified idle
        // restart with zero delivered packets is exempt. Otherwise any negative or non-finite lead
        // aborts.
        if (!sham && hasPriorBrightEmission && (!certifiedIdleRestart || deliveredPacketCount != 0))
            return !double.IsFinite(continuityLeadMilliseconds) || continuityLeadMilliseconds < 0;
        return false;
    }

    /// <summary>
    /// Every point in the prefix must have the laser off and zero power. An empty prefix passes,
    /// and a hardware dark run skips the check.
    /// </summary>
    internal static bool IsCertifiedIdleRestartDarkPrefixSafe(ReadOnlySpan<V3Point> prefix, bool hardwareDarkRun)
    {
        if (hardwareDarkRun)
            return true;
        for (var i = 0; i < prefix.Length; i++)
        {
            if (prefix[i].LaserEn || prefix[i].Power != 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A non-finite measurement always aborts a non-sham run. Otherwise the minimum lead is 60 ms,
    /// or 0 ms in initial-only mode.
    /// </summary>
    internal static bool MustAbortAfterMeasuredFifoGuardRefill(bool sham, bool initialOnly, double measuredLeadMilliseconds)
    {
        if (sham)
            return false;
        if (!double.IsFinite(measuredLeadMilliseconds))
            return true;
        var minimumLead = initialOnly ? 0.0 : 60.0;
        return measuredLeadMilliseconds < minimumLead;
    }

    internal bool TryWriteStreamingSessionStart(
        V3StreamingProducerState producerState, CancellationToken cancellationToken, out Exception? producerError)
    {
        ArgumentNullException.ThrowIfNull(producerState);
        // The async EP2 write is blocked on inside the producer's TrySubmit, so any failure is
        // reported through producerError.
        return producerState.TrySubmit(
            () => _transport.WriteEp2Async(_proto.EncodeSessionStart(), cancellationToken).GetAwaiter().GetResult(),
            out producerError);
    }

    internal static bool TryTakeNextStreamingMessage(
        BlockingCollection<V3StreamMsg> channel, Func<Exception?>? readProducerError,
        CancellationToken cancellationToken, out V3StreamMsg message, out Exception? producerError)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // Takes in 10 ms slices so cancellation and producer errors are noticed between attempts.
        // The producer error is checked again after a take, so an item dequeued after a failure is
        // not returned. The method returns false once the channel is completed and empty.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            producerError = readProducerError?.Invoke();
            if (producerError is not null)
            {
                message = default;
                return false;
            }
            if (channel.TryTake(out message, 10, cancellationToken))
            {
                producerError = readProducerError?.Invoke();
                if (producerError is not null)
                {
                    message = default;
                    return false;
                }
                return true;
            }
        } while (!channel.IsCompleted);
        producerError = readProducerError?.Invoke();
        message = default;
        return false;
    }

    internal static bool MustAbortBufferedSessionAfterRenewFailure() => true;

    internal static bool MayApplyGroupParametersAfterIdleWait(bool idleConfirmed) => idleConfirmed;

    /// <summary>
    /// The moved counter is 16-bit, so the difference is masked. For example, baseline 65530 and
    /// now 4 give (4 − 65530) &amp; 0xFFFF = 10. Expected must be below 0xFFFF so the counter
    /// cannot lap, and progress must not go below the last accepted value.
    /// </summary>
    internal static bool TryAcceptBufferedMovedProgress(
        int movedBaseline, int movedNow, long lastAccepted, long expectedPoints, out long accepted)
    {
        accepted = lastAccepted;
        if (expectedPoints < 0 || expectedPoints >= 0xFFFF)
            return false;
        long moved = (movedNow - movedBaseline) & 0xFFFF;
        if (moved < lastAccepted || moved > expectedPoints)
            return false;
        accepted = moved;
        return true;
    }

    /// <summary>
    /// Exact counts are accepted, and so is one point short when more than one point is expected.
    /// With expected 1, moved 0 is rejected; with expected 2, moved 1 is accepted.
    /// </summary>
    internal static bool IsCompletionPointCountAccepted(long movedPoints, long expectedPoints)
    {
        if (movedPoints < 0 || expectedPoints < 0 || movedPoints > expectedPoints)
            return false;
        if (movedPoints == expectedPoints)
            return true;
        return expectedPoints > 1 && expectedPoints - movedPoints <= AllowedMissingCompletionPoints;
    }

    internal static bool IsExactCompletionPointCountAccepted(long movedPoints, long expectedPoints) =>
        movedPoints >= 0 && expectedPoints >= 0 && movedPoints == expectedPoints;

    /// <summary>
    /// Without an accepted ACK the result is always false. Otherwise the exact or tolerant rule is
    /// applied.
    /// </summary>
    internal static bool IsBatchCompletionPointCountAccepted(
        bool batchAckSeen, long batchCompleted, long expectedPoints, bool requireExactCompletion = false)
    {
        if (!batchAckSeen)
            return false;
        return requireExactCompletion
            ? IsExactCompletionPointCountAccepted(batchCompleted, expectedPoints)
            : IsCompletionPointCountAccepted(batchCompleted, expectedPoints);
    }

    internal static bool IsMatchingRegisterResponse(bool requestPending, byte expectedAddress, byte responseAddress) =>
        requestPending && expectedAddress == responseAddress;

    /// <summary>
    /// All conditions must hold, including at least two progress confirmations, an empty FIFO,
    /// marking stopped and a fresh status. Each final coordinate is compared only when it is
    /// supplied.
    /// </summary>
    internal static bool HasBufferedCompletionEvidence(
        long movedPoints, long expectedPoints, int progressConfirmations,
        bool sessionActive, bool markingActive, int fifoFill, bool statusFresh,
        ushort currentX, ushort currentY,
        ushort? expectedFinalX, ushort? expectedFinalY,
        bool requireExactCompletion = false)
    {
        bool pointComplete = requireExactCompletion
            ? IsExactCompletionPointCountAccepted(movedPoints, expectedPoints)
            : IsCompletionPointCountAccepted(movedPoints, expectedPoints);
        var finalMatches = (!expectedFinalX.HasValue || currentX == expectedFinalX.Value) &&
            (!expectedFinalY.HasValue || currentY == expectedFinalY.Value);
        return pointComplete && progressConfirmations >= 2 &&
            sessionActive && !markingActive && fifoFill == 0 &&
            statusFresh && finalMatches;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the last point must be dark unless there were no
    /// physical points at all.
    /// </summary>
    internal static bool HasExactStreamingTerminalAccounting(
        long physicalSent, long physicalTotal,
        long logicalSent, long logicalTotal,
        bool lastPointLaser, byte lastPointPower)
        => physicalSent >= 0 && physicalSent == physicalTotal &&
            logicalSent >= 0 && logicalSent == logicalTotal &&
            (physicalTotal == 0 || !lastPointLaser && lastPointPower == 0);

    /// <summary>
    /// Returns the same array when the size matches exactly; otherwise returns a trimmed copy.
    /// checked makes an oversized product throw OverflowException.
    /// </summary>
    internal static byte[] CreateExactPointBatchPayload(
        byte[] batchBuffer, int pointCount, int bytesPerPoint)
    {
        ArgumentNullException.ThrowIfNull(batchBuffer);
        if (pointCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(pointCount));
        if (bytesPerPoint <= 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerPoint));
        var length = checked(pointCount * bytesPerPoint);
        if (length > batchBuffer.Length)
            throw new ArgumentException(
                "Point payload exceeds the encoded batch buffer.",
                nameof(pointCount));
        if (length == batchBuffer.Length) return batchBuffer;

        var exact = new byte[length];
        Buffer.BlockCopy(batchBuffer, 0, exact, 0, length);
        return exact;
    }

    /// <summary>
    /// Ticks wrap. With boundary int.MaxValue and current int.MinValue, the distance is 1, so the
    /// frame has advanced. An equal tick does not count as advanced.
    /// </summary>
    internal static bool HasStatusFrameAdvanced(int boundaryTick, int currentTick)
    {
        // A single-step wraparound is the correct future edge. Exactly half the
        // modulo space is ambiguous and is rejected.
        var distance = unchecked((uint)(currentTick - boundaryTick));
        return distance is not 0 and < 0x8000_0000u;
    }

    /// <summary>
    /// Every activity flag must be clear, the FIFO empty, no alarms set, and the GPIO input valid.
    /// </summary>
    internal static bool IsSafeAbortIdleStatus(V3Status status) =>
        !status.SessionActive && !status.MarkingActive && !status.Paused &&
        status.FifoFill == 0 && status.AlarmFlags == 0 && status.GpioInputValid;

    internal static bool IsStructurallyValidStatus(V3Status status) => status.GpioInputValid;

    /// <summary>
    /// Adds authentication to the idle checks; the AlarmFlags test is the same as in
    /// IsSafeAbortIdleStatus.
    /// </summary>
    internal static bool IsCipherActivationReadyStatus(V3Status status) =>
        IsStructurallyValidStatus(status) && status.Authenticated &&
        !status.SessionActive && !status.MarkingActive && !status.Paused &&
        status.FifoFill == 0 && status.AlarmFlags == 0;

    /// <summary>
    /// Idle status counts only if it comes from a frame newer than the boundary tick.
    /// </summary>
    internal static bool IsFreshAbortIdleStatus(
        int boundaryTick, int currentTick, V3Status status) =>
        HasStatusFrameAdvanced(boundaryTick, currentTick) && IsSafeAbortIdleStatus(status);

    internal static bool ShouldAcceptSessionEndAbortRecovery(
        bool cancellationRequested,
        bool abortConfirmed) => false;

    /// <summary>
    /// An auth-scramble failure maps to the auth-gate code; any other failure maps to the
    /// response-mismatch code.
    /// </summary>
    internal static string GetCryptoResponseFailureCode(bool isAuthScramble) =>
        isAuthScramble ? CryptoAuthGateCode : CryptoResponseMismatchCode;
}

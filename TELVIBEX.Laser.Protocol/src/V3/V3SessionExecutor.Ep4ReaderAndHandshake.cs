/*
 * Runs a USB laser session's background EP4 status reader, its register reads, its cryptographic
 * handshake and its emergency abort. A dedicated reader thread is the only place EP4 frames are
 * consumed. It publishes each status frame as a snapshot stamped with a rising tick, matches
 * register-read responses, and tracks point and batch acknowledgements. Other methods write
 * commands on EP2 and then either poll the published snapshot for a tick newer than a baseline
 * they captured, or wait on the register-read monitor. Register reads and the status waits used by
 * the handshake and the abort can therefore only succeed while the reader is running.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Laser.Usb.ILaserProtocol;


namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// Starts the reader thread under the reader lock and refuses if a previous reader is still
    /// alive. It clears any leftover EP4 IN transfer, replaces the token source, and clears the
    /// stop flag and fatal alarm flags. It also disarms alarm detection, so a fresh reader records
    /// no fatal alarm until ArmAlarmDetection runs. The thread watches its own token source, which
    /// StopEp4Reader cancels.
    /// </summary>
    private void StartEp4Reader(CancellationToken ct)
    {
        CancellationTokenSource? readerCts;
        // The whole handoff happens under the lock, so StopEp4Reader never sees a token source and
        // a thread that belong to different readers.
        lock (_ep4ReaderLock)
        { if (_ep4ReaderThread?.IsAlive == true) throw new InvalidOperationException("EP4 reader handoff incomplete; refusing to start a second reader."); try { _transport.ResetEp4InPipe(); } catch (Exception ex) { } _ep4ReaderCts?.Dispose(); readerCts = new CancellationTokenSource(); _ep4ReaderCts = readerCts; _ep4ReaderStop = false; Volatile.Write(ref _fatalAlarmFlags, 0); _alarmDetectionArmed = false;
            // The reader is a background thread, so it does not hold the process open. Its raised
            // priority keeps status frames flowing while other threads block on EP2 writes.
            _ep4ReaderThread = new Thread(() => Ep4ReaderLoop(readerCts.Token)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "V3Ep4Reader" };  // v9：线程抬高优先级
            _ep4ReaderThread.Start(); }
    }

    /// <summary>
    /// Stops the reader in up to two 500 ms joins. The first join follows the stop flag and
    /// cancellation. If the thread is still inside a blocking read, the EP4 IN pipe is reset to
    /// release it and a second join follows.
    /// </summary>
    private void StopEp4Reader()
    {
        lock (_ep4ReaderLock)
        {
            var t = _ep4ReaderThread;
            if (t is null) return;
            _ep4ReaderStop = true;
            try { _ep4ReaderCts?.Cancel(); } catch { }
            bool stopped = false;
            try { stopped = t.Join(500); } catch { }
            if (!stopped)
            {
                // 若线程在 BeginRead/EndDataXfer 型 IO 中，Join 短超时会失败。reset 被阻塞 IO 后再 Join 一次。
                try { _transport.ResetEp4InPipe(); } catch (Exception ex) { LogDiagnosticNonThrowing("[V3Ep4Reader] handoff reset failed: " + ex.Message); }
                try { stopped = t.Join(500); } catch { }
            }
            // The thread and token source fields stay set when this throws, so a later
            // StartEp4Reader sees the live thread and refuses to start a second reader beside it.
            if (!stopped) throw new InvalidOperationException("EP4 reader did not stop after reset; refusing unsafe reader handoff.");
            _ep4ReaderThread = null;
            _ep4ReaderCts?.Dispose();
            _ep4ReaderCts = null;
        }
    }

    /// <summary>
    /// The callback's exceptions are swallowed so the reason is still logged.
    /// </summary>
    private void InvalidateAuth(string reason)
    {
        try { OnAuthInvalidated?.Invoke(); } catch { }
        Log("[V3Executor] Auth invalidated: " + reason);
    }

    /// <summary>
    /// STOP is asserted unless cancellation alone was requested. For example: (cancel=true,
    /// safety=false) gives false, (false, false) gives true, and (true, true) gives true.
    /// </summary>
    internal static bool ShouldAssertSafetyStopAfterCancellation(bool cancellationRequested, bool safetyStopRequested)
        => safetyStopRequested || !cancellationRequested;

    /// <summary>
    /// Merges the token with the IsCancelRequested callback. Any exception from either callback
    /// returns true, so a failing callback leads to asserting STOP rather than skipping it.
    /// </summary>
    private bool ShouldAssertSafetyStopAfterCancellation(CancellationToken ct)
    {
        bool cancellationRequested = ct.IsCancellationRequested;
        if (IsCancelRequested is not null)
        {
            try { cancellationRequested |= IsCancelRequested(); }
            catch { return true; }
        }

        bool safetyStopRequested;
        try { safetyStopRequested = IsSafetyStopRequested?.Invoke() == true; }
        catch { return true; }
        return ShouldAssertSafetyStopAfterCancellation(cancellationRequested, safetyStopRequested);
    }

    /// <summary>
    /// Forwards one record to whichever flight recorder is active at that moment. The recorder is
    /// read with Volatile because another thread can swap it. Recorder exceptions are swallowed so
    /// recording can never interrupt an abort.
    /// </summary>
    private void RecordEmergencyAbortFlightEvidence(
        int operation,
        int attempt,
        bool resetAttempted,
        bool resetSucceeded,
        bool stopSupported,
        bool stopRequested,
        bool stopAttempted,
        bool stopWriteSucceeded,
        bool abortAttempted,
        bool abortWriteSucceeded,
        bool idleConfirmed,
        bool redReleaseAttempted,
        bool redReleaseSucceeded,
        bool terminal,
        bool success)
    {
        try
        {
            Volatile.Read(in _activeStreamingFlightRecorder)?.RecordEmergencyAbort(
                operation,
                attempt,
                resetAttempted,
                resetSucceeded,
                stopSupported,
                stopRequested,
                stopAttempted,
                stopWriteSucceeded,
                abortAttempted,
                abortWriteSucceeded,
                idleConfirmed,
                redReleaseAttempted,
                redReleaseSucceeded,
                terminal,
                success);
        }
        catch { }
    }

    /// <summary>
    /// Writes the terminal record and hands the success flag back, so each exit of EmergencyAbort
    /// can return this call directly.
    /// </summary>
    private bool CompleteEmergencyAbortEvidence(
        int operation,
        int terminalAttempt,
        bool resetAttempted,
        bool resetSucceeded,
        bool stopSupported,
        bool stopRequested,
        bool stopAttempted,
        bool stopWriteSucceeded,
        bool abortAttempted,
        bool abortWriteSucceeded,
        bool idleConfirmed,
        bool redReleaseAttempted,
        bool redReleaseSucceeded,
        bool success)
    {
        RecordEmergencyAbortFlightEvidence(
            operation,
            terminalAttempt,
            resetAttempted,
            resetSucceeded,
            stopSupported,
            stopRequested,
            stopAttempted,
            stopWriteSucceeded,
            abortAttempted,
            abortWriteSucceeded,
            idleConfirmed,
            redReleaseAttempted,
            redReleaseSucceeded,
            terminal: true,
            success);
        return success;
    }

    /// <summary>
    /// Makes up to 3 attempts. Each one resets EP2 OUT, drives STOP if requested, writes ABORT,
    /// then polls up to 300 ms for a fresh idle status. Returns true only when idle is confirmed
    /// and the red pointer is released. Every exit writes one terminal flight record.
    /// includeSessionEnd writes SESSION_END ahead of the first ABORT, closing the board's session
    /// framing as a normal end would. exactFlushConfirmed states that the host's sent count is
    /// exactly what reached the board, so the confirmed abort reports how many sent points had not
    /// been acknowledged as executed. unsafeToConfirm states that the link's cipher state cannot be
    /// trusted to confirm the abort: an encrypting transport then sends the plain recovery ABORT,
    /// which resets the cipher state at once instead of holding it for a confirmation.
    /// </summary>
    private bool EmergencyAbort(string ctx, bool assertSafetyStopInitially = true,
        bool includeSessionEnd = false, bool exactFlushConfirmed = false, bool unsafeToConfirm = false)
    {
        AbandonBatchAckSession();
        // Snapshotted before any write, while the sent and acknowledged counts still describe the
        // stream being aborted.
        long sentBeforeAbort = Interlocked.Read(ref _sentPoints);
        long ackedBeforeAbort = Interlocked.Read(ref _ackedCount);
        // The ordinal ties together every record written by one call, whether non-terminal or
        // terminal. Interlocked keeps concurrent callers from sharing a number.
        int operation = Interlocked.Increment(ref _emergencyAbortOperationOrdinal);
        // Starts from the caller's choice. From attempt 2 onward this is forced to true, and the
        // REDPT failure path may also force it.
        bool safetyStopRequested = assertSafetyStopInitially;
        bool stopSupported = false;
        bool stopLatchPublished = false;
        bool stopOutputPublished = false;
        bool authInvalidationPublished = false;

        // The local publishers are guarded by flags, so auth invalidation and the STOP latch each
        // fire at most once per call, even across three attempts.
        void PublishAuthInvalidation()
        {
            if (authInvalidationPublished) return;
            authInvalidationPublished = true;
            try { OnAuthInvalidated?.Invoke(); } catch { }
            LogSafetyCritical("[V3Executor] Auth invalidated: abort:" + ctx);
        }

        void PublishStopLatch(string reason)
        {
            if (stopLatchPublished) return;
            stopLatchPublished = true;
            try { _onSafetyStopLatched?.Invoke(); }
            catch (Exception cb)
            { LogSafetyCritical("[V3] EmergencyAbort(" + ctx + ") STOP latch callback failed: " + cb.Message); }
            LogSafetyCritical($"[V3] EmergencyAbort({ctx}) STOP latched: {reason}.");
        }

        void PublishStopOutputWritten()
        {
            if (stopOutputPublished) return;
        }

        // These hold the last attempt's facts, so the final terminal record after three
        // unconfirmed attempts describes attempt 3.
        int terminalAttempt = 0;
        bool terminalResetAttempted = false;
        bool terminalResetSucceeded = false;
        bool terminalStopRequested = false;
        bool terminalStopAttempted = false;
        bool terminalStopWriteSucceeded = false;
        bool terminalAbortAttempted = false;
        bool terminalAbortWriteSucceeded = false;
        bool terminalIdleConfirmed = false;
        bool terminalRedReleaseAttempted = false;
        bool terminalRedReleaseSucceeded = false;
        // v11 blue flash fix: EMG_STOP is write-only & non-resetting. Pipe reset above does NOT touch
        // FPGA state — running/FIFO/laser continue. So after ABORT, actively BLOCK until status
        // confirms marking_active=0 && fifo_fill=0 && !session_active (or timeout), else next
        // BEGIN hits residue → TX_FIFO_FULL → abort (blue flash).
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            if (attempt > 1 && !safetyStopRequested)
            {
                // Repeated ABORT is lower priority than testing newly captured STOP intent.
                safetyStopRequested = true;
            }
            // STOP intent is frozen per attempt for the records, because safetyStopRequested can
            // still change later in the same attempt when the red pointer release fails.
            bool stopAssertedThisAttempt = safetyStopRequested;
            bool stopWriteSucceededThisAttempt = stopAssertedThisAttempt && stopSupported;
            Exception? ep2Exception = null;
            // A reset failure is kept rather than thrown, so STOP and ABORT still go out and the
            // failure shows only in logs and records.
            try { _transport.ResetEp2OutPipe(); } catch (Exception ex) { ep2Exception = ex; } // 清 EP2 读线程残留bulk，避免窗口关闭时口堵死
            Exception? stopWriteException = null;
            if (safetyStopRequested)
            {
                // STOP is written before ABORT. A failed STOP write is captured, and ABORT is
                // still sent.
                try { SetStopOutput(false, CancellationToken.None); }
                catch (Exception ex) { stopWriteException = ex; }
            }
            bool stopWriteSucceeded = stopWriteSucceededThisAttempt && stopWriteException is null;
            // SESSION_END goes out only on the first attempt, so retries do not repeat it.
            if (includeSessionEnd && attempt == 1)
            {
                // A failed SESSION_END is only logged; the ABORT below goes out regardless.
                try { _transport.WriteEp2Async(_proto.EncodeSessionEnd(), CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception ex) { LogSafetyCritical("[V3] EmergencyAbort(" + ctx + ") SESSION_END 写入异常: " + ex.Message); }
            }
            // Stays 0 unless the write succeeds. Then it takes the status tick read right after
            // the ABORT write, so only a status frame published after that point can confirm idle.
            int baseline = 0;
            bool abortWriteSucceeded = false;
            EncryptingTELVIBEXUsbTransport? encryptedAbortTransport = _transport as EncryptingTELVIBEXUsbTransport;
            Exception? abortWriteException = null;
            try
            {
                // There are three routes. An encrypting transport with unsafeToConfirm sends the
                // plain recovery ABORT. An encrypting transport otherwise sends a confirmation
                // ABORT, which must later be closed by CompleteAbortConfirmation with true or
                // false. Any other transport gets a raw EP2 write.
                if (encryptedAbortTransport is not null && unsafeToConfirm)
                    encryptedAbortTransport.WritePlainAbortForRecoveryAsync(_proto.EncodeAbort(), CancellationToken.None).GetAwaiter().GetResult();
                else if (encryptedAbortTransport is not null)
                    encryptedAbortTransport.WriteAbortForConfirmationAsync(_proto.EncodeAbort(), CancellationToken.None).GetAwaiter().GetResult();
                else
                    _transport.WriteEp2Async(_proto.EncodeAbort(), CancellationToken.None).GetAwaiter().GetResult();   // 必达
                abortWriteSucceeded = true;
                baseline = Volatile.Read(ref _statusTick);
            } catch (Exception ex)
            {
                // Closes the pending confirmation as unconfirmed so the encrypting transport is
                // not left waiting on an ABORT that never went out.
                encryptedAbortTransport?.CompleteAbortConfirmation(confirmed: false);
                abortWriteException = ex;
            }
            // Overwritten on every attempt. Idle and red-release facts are reset here and set only
            // on the idle path below.
            terminalAttempt = attempt;
            terminalResetAttempted = true;
            terminalResetSucceeded = ep2Exception == null;
            terminalStopRequested = stopAssertedThisAttempt;
            terminalStopAttempted = stopWriteSucceededThisAttempt;
            terminalStopWriteSucceeded = stopWriteSucceeded;
            terminalAbortAttempted = true;
            terminalAbortWriteSucceeded = abortWriteSucceeded;
            terminalIdleConfirmed = false;
            terminalRedReleaseAttempted = false;
            terminalRedReleaseSucceeded = false;
            if (safetyStopRequested && stopWriteException is null)
            {
                // The STOP line is killed before the ABORT write.
                // If ABORT then fails, the permanent STOP latch prevents old keys being applied and reused.
                PublishStopOutputWritten();
            }
            // Invoked on every attempt, but the guard makes it take effect on the first one only,
            // whatever that attempt's outcome.
            PublishAuthInvalidation();   // v13：只失效本轮链路密钥；W1会重新handshake
            // Chooses the first applicable reason: ABORT failure, then STOP failure, then retry,
            // then the initial request. Example: attempt 2 with both writes succeeding gives
            // "ABORT was not confirmed idle". Because retries force STOP intent, a second attempt
            // always reaches this call, though only the first call publishes.
            if (safetyStopRequested || stopWriteException is not null || abortWriteException is not null)
                PublishStopLatch(abortWriteException is not null
                    ? "ABORT delivery failed"
                    : stopWriteException is not null
                    ? "STOP output delivery failed; ABORT attempted"
                    : attempt > 1 ? "ABORT was not confirmed idle" : "safety request or protocol fault");
            if (ep2Exception != null) LogSafetyCritical("[V3] EmergencyAbort(" + ctx + ") 复位管道异常: " + ep2Exception.Message);
            if (stopWriteException != null) LogSafetyCritical("[V3] EmergencyAbort(" + ctx + ") STOP 写入异常: " + stopWriteException.Message);
            if (abortWriteException != null) LogSafetyCritical($"[V3] EmergencyAbort({ctx}) 发 ABORT 异常: {abortWriteException.Message}; host cipher 已保留，链路仍按失败关闭。");
            // A failed ABORT write ends the call at once, with no retry. It writes a non-terminal
            // record, then the terminal one with success false.
            if (!abortWriteSucceeded)
            {
                RecordEmergencyAbortFlightEvidence(
                    operation,
                    attempt,
                    resetAttempted: true,
                    resetSucceeded: ep2Exception == null,
                    stopSupported,
                    stopAssertedThisAttempt,
                    stopWriteSucceededThisAttempt,
                    stopWriteSucceeded,
                    abortAttempted: true,
                    abortWriteSucceeded: false,
                    idleConfirmed: false,
                    redReleaseAttempted: false,
                    redReleaseSucceeded: false,
                    terminal: false,
                    success: false);
                return CompleteEmergencyAbortEvidence(
                    operation,
                    attempt,
                    resetAttempted: true,
                    resetSucceeded: ep2Exception == null,
                    stopSupported,
                    stopAssertedThisAttempt,
                    stopWriteSucceededThisAttempt,
                    stopWriteSucceeded,
                    abortAttempted: true,
                    abortWriteSucceeded: false,
                    idleConfirmed: false,
                    redReleaseAttempted: false,
                    redReleaseSucceeded: false,
                    success: false);
            }
            // v13：须先看到板卡回发（status_tick 前进）再确认空闲，避免初始旧回包。
            var deadline = DateTime.UtcNow.AddMilliseconds(300);   // 收紧 400→300：防固件掉线后 ~1s 超时+CRYPTO_ACK 撞车（每线程独立读挂起，撞车致两管道都口堵死）
            while (DateTime.UtcNow < deadline)
            {
                var snapshot = Volatile.Read(in _publishedStatus);
                // A snapshot counts only when IsFreshAbortIdleStatus accepts it against the
                // baseline tick taken right after the ABORT write.
                if (abortWriteSucceeded
                    && snapshot is not null
                    && IsFreshAbortIdleStatus(baseline, snapshot.Tick, snapshot.Status))
                {
                    // The encrypted ABORT is confirmed before the red pointer release is tried.
                    encryptedAbortTransport?.CompleteAbortConfirmation(confirmed: true);
                    bool redOff = TryReleaseRedPointerAfterAbort(ctx);
                    LogSafetyCritical($"[V3] EmergencyAbort({ctx}) ✓ fresh safe idle " +
                                      $"(第 {attempt} 次, sent={abortWriteSucceeded}, redOff={redOff})");
                    // Example: 1000 points sent and 940 acknowledged logs "60 of 1000". Math.Max
                    // reports 0 when the acknowledged count is larger than the sent count.
                    if (exactFlushConfirmed)
                        LogSafetyCritical($"[V3] EmergencyAbort({ctx}) {Math.Max(0, sentBeforeAbort - ackedBeforeAbort)} " +
                                          $"of {sentBeforeAbort} sent points were not acknowledged as executed before ABORT.");
                    terminalIdleConfirmed = true;
                    terminalRedReleaseAttempted = true;
                    terminalRedReleaseSucceeded = redOff;
                    // This is the only path that returns true: idle is confirmed and the red
                    // pointer is off.
                    if (redOff)
                    {
                        RecordEmergencyAbortFlightEvidence(
                            operation,
                            attempt,
                            resetAttempted: true,
                            resetSucceeded: ep2Exception == null,
                            stopSupported,
                            stopAssertedThisAttempt,
                            stopWriteSucceededThisAttempt,
                            stopWriteSucceeded,
                            abortAttempted: true,
                            abortWriteSucceeded,
                            idleConfirmed: true,
                            redReleaseAttempted: true,
                            redReleaseSucceeded: true,
                            terminal: false,
                            success: true);
                        return CompleteEmergencyAbortEvidence(
                            operation,
                            attempt,
                            resetAttempted: true,
                            resetSucceeded: ep2Exception == null,
                            stopSupported,
                            stopAssertedThisAttempt,
                            stopWriteSucceededThisAttempt,
                            stopWriteSucceeded,
                            abortAttempted: true,
                            abortWriteSucceeded,
                            idleConfirmed: true,
                            redReleaseAttempted: true,
                            redReleaseSucceeded: true,
                            success: true);
                    }

                    // Idle is confirmed but the red pointer stayed on. The latch is published,
                    // STOP is forced if not yet asserted, and the call returns false without
                    // further attempts.
                    PublishStopLatch("REDPT release failed after ABORT");
                    if (!safetyStopRequested)
                    {
                        // Force-assert STOP before returning for recovery/rehandshake.
                        safetyStopRequested = true;
                        stopAssertedThisAttempt = true;
                        stopWriteSucceededThisAttempt = stopSupported;
                        try { SetStopOutput(false, CancellationToken.None); PublishStopOutputWritten(); stopWriteSucceeded = stopWriteSucceededThisAttempt; }
                        catch (Exception ex)
                        {
                            stopWriteException = ex;
                            stopWriteSucceeded = false;
                            LogSafetyCritical("[V3] EmergencyAbort(" + ctx + ") protocol-fault STOP write failed: " + ex.Message);
                        }
                    }
                    // Terminal fields are refreshed so the terminal record includes the STOP
                    // forced in this branch.
                    terminalStopRequested = stopAssertedThisAttempt;
                    terminalStopAttempted = stopWriteSucceededThisAttempt;
                    terminalStopWriteSucceeded = stopWriteSucceeded;
                    RecordEmergencyAbortFlightEvidence(
                        operation,
                        attempt,
                        resetAttempted: true,
                        resetSucceeded: ep2Exception == null,
                        stopSupported,
                        stopAssertedThisAttempt,
                        stopWriteSucceededThisAttempt,
                        stopWriteSucceeded,
                        abortAttempted: true,
                        abortWriteSucceeded,
                        idleConfirmed: true,
                        redReleaseAttempted: true,
                        redReleaseSucceeded: false,
                        terminal: false,
                        success: false);
                    return CompleteEmergencyAbortEvidence(
                        operation,
                        attempt,
                        resetAttempted: true,
                        resetSucceeded: ep2Exception == null,
                        stopSupported,
                        stopAssertedThisAttempt,
                        stopWriteSucceededThisAttempt,
                        stopWriteSucceeded,
                        abortAttempted: true,
                        abortWriteSucceeded,
                        idleConfirmed: true,
                        redReleaseAttempted: true,
                        redReleaseSucceeded: false,
                        success: false);
                }
                Thread.Sleep(5);
            }
            // No fresh idle arrived within 300 ms. The encrypted confirmation is closed as failed,
            // a non-terminal record is written, and the loop moves to the next attempt.
            encryptedAbortTransport?.CompleteAbortConfirmation(confirmed: false);
            RecordEmergencyAbortFlightEvidence(
                operation,
                attempt,
                resetAttempted: true,
                resetSucceeded: ep2Exception == null,
                stopSupported,
                stopAssertedThisAttempt,
                stopWriteSucceededThisAttempt,
                stopWriteSucceeded,
                abortAttempted: true,
                abortWriteSucceeded,
                idleConfirmed: false,
                redReleaseAttempted: false,
                redReleaseSucceeded: false,
                terminal: false,
                success: false);
            LogSafetyCritical($"[V3] EmergencyAbort({ctx}) 第 {attempt} 次后未确认 fresh safe idle, 重试");
        }
        // All three attempts ended without fresh idle. The latch is published and the terminal
        // record is built from the last attempt's values.
        PublishStopLatch("ABORT could not be confirmed idle");
        LogSafetyCritical($"[V3] ⚠ EmergencyAbort({ctx}) 3 次仍未确认停；链路状态未知，必须复位板卡后再加工。");
        return CompleteEmergencyAbortEvidence(
            operation,
            terminalAttempt,
            terminalResetAttempted,
            terminalResetSucceeded,
            stopSupported,
            terminalStopRequested,
            terminalStopAttempted,
            terminalStopWriteSucceeded,
            terminalAbortAttempted,
            terminalAbortWriteSucceeded,
            terminalIdleConfirmed,
            terminalRedReleaseAttempted,
            terminalRedReleaseSucceeded,
            success: false);
    }

    /// <summary>
    /// Aborts first, then takes a post-abort census only when one is available and idle was
    /// confirmed. Without a census it returns the abort result directly. With a census it returns
    /// false when idle was not confirmed, and true otherwise, even if the census read fails.
    /// </summary>
    private bool AbortBeforePostFailureDiagnostics(
        string context,
        bool censusAvailable,
        PipelineCensus censusBaseline,
        int pointsSent,
        string logPrefix)
    {
        bool safeIdle = EmergencyAbort(context);
        if (!censusAvailable) return safeIdle;
        if (!safeIdle)
        {
            LogSafetyCritical("[" + logPrefix + "] post-abort census skipped because safe idle was not confirmed.");
            return false;
        }

        using var censusTimeout = new CancellationTokenSource();
        // The census read is capped at 250 ms so diagnostics cannot hold the caller after a
        // failure.
        censusTimeout.CancelAfter(250);
        try
        {
            LogSafetyCritical("[" + logPrefix + "] safe idle confirmed; capturing bounded post-abort census.");
            LogCensusDelta(censusBaseline, ReadCensus(censusTimeout.Token), pointsSent);
        }
        catch (Exception ex)
        {
            LogSafetyCritical($"[{logPrefix}] bounded post-abort census unavailable: " +
                              $"{ex.GetType().Name}: {ex.Message}");
        }
        return true;
    }

    /// <summary>
    /// Sends a bare CRYPTO_ACK to renew the watchdog. A write taking 4500 ms or more counts as
    /// failed, and then the auth reset and watchdog timestamp are left untouched; for example, a
    /// 4600 ms write returns false. Cancellation propagates and any other exception returns false.
    /// </summary>
    private bool RenewWatchdogBareAck(CancellationToken ct)
    {
        try
        {
            var start = DateTime.UtcNow;
            _transport.WriteEp2Async(_proto.EncodeCryptoAck(), ct).GetAwaiter().GetResult();
            double elapsedMs = (DateTime.UtcNow - start).TotalMilliseconds;
            if (elapsedMs >= 4500.0) return false;
            OnAuthReset?.Invoke();
            _lastWatchdogResetUtc = DateTime.UtcNow;
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Reads fixed-size frames of RotaryStatusPollEvery bytes and dispatches on the first byte.
    /// Status frames are published. 0x04 frames carry point acknowledgements, batch
    /// acknowledgements or register-read responses. Other frames are dropped.
    /// </summary>
    private void Ep4ReaderLoop(CancellationToken ct)
    {
        var buf = new byte[RotaryStatusPollEvery];
        while (!_ep4ReaderStop && !ct.IsCancellationRequested)
        {
            try
            {
                var n = _transport.ReadEp4Async(buf, 0, RotaryStatusPollEvery, ct).GetAwaiter().GetResult();
                // Short reads are dropped rather than joined to the next read, so a frame is only
                // handled when it arrives whole.
                if (n < RotaryStatusPollEvery) continue;

                byte b0 = buf[0];

                if (b0 == 0x5A)                                                     // 0x5A 状态帧
                {
                    V3Status status;
                    // An undecodable status frame is skipped without touching any published state.
                    try { status = _proto.DecodeStatus(buf); }
                    catch (Exception) { continue; }
                    if (!IsStructurallyValidStatus(status))
                    {
                        Log($"[V3Executor] Ignoring malformed status frame: " +
                            $"session=0x{status.SessionStatus:X2}, " +
                            $"alarm=0x{status.AlarmFlags:X2}, " +
                            $"laserType={status.LaserType}.");
                        continue;
                    }
                    // Publish order is latest status, then observed time, then tick, then
                    // snapshot. This thread is the only one incrementing the tick, so the
                    // read-plus-one-write does not race with another writer. Waiters compare this
                    // tick against baselines they captured earlier.
                    long observedStatusTicks = DateTime.UtcNow.Ticks;
                    int publishedStatusTick = Volatile.Read(ref _statusTick) + 1;
                    _latestStatus = status; _hasStatus = true;
                    Volatile.Write(ref _latestStatusUtcTicks, observedStatusTicks);
                    Volatile.Write(ref _statusTick, publishedStatusTick);
                    // Any nonzero alarm flags count as fatal, but only after alarm detection was
                    // armed.
                    bool fatalAlarm = _alarmDetectionArmed && status.AlarmFlags != 0;
                    if (fatalAlarm) Volatile.Write(ref _fatalAlarmFlags, (int)status.AlarmFlags);
                    Volatile.Write(ref _publishedStatus,
                        new PublishedStatusSnapshot(status, observedStatusTicks, publishedStatusTick));
                    Volatile.Read(in _activeStreamingFlightRecorder)?.RecordStatus(
                        status,
                        publishedStatusTick);
                    // Fatal frames are published but not raised to OnStatusFrame, and nothing is
                    // raised while status monitoring is off. Subscriber exceptions are swallowed
                    // so the reader keeps running.
                    if (fatalAlarm || !_statusMonitoringEnabled) continue;
                    try { OnStatusFrame?.Invoke(status); } catch { }
                    continue;
                }
                if (b0 == 0x04)
                {
                    byte sub = buf[1];
                    if (sub == 0x80)                                                // 0x80 逐点回发
                    {
                        try
                        {
                            var ack = _proto.DecodePointAck(buf);
                            // The per-point count rises only while BatchAckSeen is false. Once
                            // batch acknowledgements appear, they carry progress instead.
                            bool firstAcknowledgement = !BatchAckSeen;
                            if (firstAcknowledgement) Interlocked.Increment(ref _ackedCount);
                            // P6：首次写入错(低，fatal=1) → 置 _needsReHandshake 走 SET_PHASE_WRITE(0x11)+CRYPTO_READ 重握手，再原地补发（始终启用，零时序成本）。
                            if (FirmwareWatchdogEnabled && (ack.Status & 0x04) != 0) _needsReHandshake = true;
                            // 方案A逐点比对：比较码流回发 SeqEcho + Echo 字段 vs 主机记录（同点位=无Seq漂漏查点位丢包；固件跳重传改走盘点判丢）
                            var list = _allSentPoints;
                            // Echo comparison runs only on acknowledgements received after a batch
                            // acknowledgement was seen, with echo checking enabled and a non-empty
                            // sent list.
                            if (!firstAcknowledgement && EchoVerifyEnabled && list is not null && list.Count > 0)
                            {
                                int echoSeq = ack.SeqEcho;
                                // The 8-bit echo sequence is unwrapped forward only from the
                                // expected index. Example: expected index 300 (300 & 255 = 44) and
                                // echo 46 give diff 2, so index 302. An echo of 40 gives diff 252,
                                // so index 552.
                                int diff = (echoSeq - (_ackExpectIdx & 255)) & 255;
                                int idx = _ackExpectIdx + diff;
                                // An index past the sent list is ignored and the cursor stays
                                // where it was.
                                if (idx < list.Count)
                                {
                                    var sent = list[idx];
                                    _echoCheckedCount++;
                                    if (ack.LaserEnEcho != sent.LaserEn || ack.PowerEcho != sent.Power ||
                                        ack.HoldEcho != sent.HoldCycles || ack.XEcho != sent.X || ack.YEcho != sent.Y)
                                    {
                                        _echoMismatchCount++;
                                        Log($"[V3Executor] ★回发不符 #{idx} seq={echoSeq}: " +
                                            $"sent[X={sent.X} Y={sent.Y} L={sent.LaserEn} pwr={sent.Power} hold={sent.HoldCycles}] " +
                                            $"!= echo[X={ack.XEcho} Y={ack.YEcho} L={ack.LaserEnEcho} pwr={ack.PowerEcho} hold={ack.HoldEcho}]");
                                    }
                                    // The cursor moves past the compared point, so points the echo
                                    // skipped over are never compared.
                                    _ackExpectIdx = idx + 1;
                                }
                            }
                        }
                        catch (Exception) { }
                        continue;
                    }
                    else if (sub == 0x81)                                           // 0x81 批消耗确认
                    {
                        // Decode or handler exceptions are swallowed so one bad batch frame does
                        // not stop the reader.
                        try { HandleBatchAck(_proto.DecodeBatchAck(buf)); }      // C1 响应 = 该批已被 MFD 消费 + 头 AIO 已载入，推进回放发下一批
                        catch (Exception) { }
                    }
                    else if (sub == 0x02)                                           // 0x02 REG_READ 响应
                    {
                        var readValid = _proto.DecodeRegReadResponse(buf, out var readAddr, out var readValue);
                        if (readValid)
                        {
                            // The response tick counts every valid response, including ones no
                            // reader is waiting for.
                            Interlocked.Increment(ref _regReadResponseTick);
                            lock (_regReadLock)
                            {
                                // A value is delivered only to a pending read whose expected
                                // address matches. PulseAll wakes ReadRegisterOnce, which waits on
                                // this lock.
                                if (IsMatchingRegisterResponse(_regReadPending, _regReadExpectedAddr, readAddr))
                                {
                                    _regReadAddr = readAddr; _regReadValue = readValue; _regReadDone = true; _regReadPending = false;
                                    Monitor.PulseAll(_regReadLock);
                                }
                            }
                            // The event fires for every valid response, outside the lock, so
                            // subscribers cannot stall a waiting register read.
                            try { OnRegisterRead?.Invoke(readAddr, readValue); } catch { }
                        }
                    }
                    continue;
                }
            }
            catch (Exception) { if (_ep4ReaderStop) break; }
        }
    }

    /// <summary>等待会话真正激活：须观察到至少两帧状态稳定 active。</summary>
    /// <returns>是否在 timeout 内确认为激活；false 表示超时未确认。</returns>
    private bool TryWaitForSessionActive(int timeoutMs, CancellationToken ct)
    {
        // Frames are told apart by FrameSeq. The sequence seen on entry is the baseline, and only
        // later sequences count. Active-idle frames with distinct sequences are counted, and any
        // other frame resets the count. Example: baseline 7, then 8 active, 8 again (not counted),
        // 9 active returns true.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        bool hadBaseline = _hasStatus;
        byte baseSeq = hadBaseline ? _latestStatus.FrameSeq : (byte)0;
        V3Status lastStatus = default;
        int freshActiveCount = 0;
        byte lastActiveSeq = 0;
        bool haveLastActiveSeq = false;
        while (DateTime.UtcNow < deadline)
        {
            CheckCancel(ct);
            if (_hasStatus)
            {
                lastStatus = _latestStatus;
                if (hadBaseline && lastStatus.FrameSeq == baseSeq)
                {
                    Thread.Sleep(2);
                    continue;
                }

                if (lastStatus.SessionActive
                    && !lastStatus.MarkingActive
                    && lastStatus.FifoFill == 0
                    && lastStatus.AlarmFlags == 0)
                {
                    if (!haveLastActiveSeq || lastStatus.FrameSeq != lastActiveSeq)
                    {
                        freshActiveCount++;
                        lastActiveSeq = lastStatus.FrameSeq;
                        haveLastActiveSeq = true;
                    }
                    if (freshActiveCount >= 2) return true;
                }
                else
                {
                    freshActiveCount = 0;
                    haveLastActiveSeq = false;
                }
                // A nonzero alarm on a fresh frame ends the wait with a TimeoutException rather
                // than a false return.
                if (lastStatus.AlarmFlags != 0)
                    throw new TimeoutException(Tr.F("V3_SessionStartAlarm", lastStatus.AlarmFlags));
            }
            Thread.Sleep(2);
        }
        return false;
    }

    /// <summary>
    /// Disarms first and then clears the flags, so clearing does not race with a newly armed reader
    /// recording an alarm.
    /// </summary>
    private void DisarmAlarmDetection()
    {
        _alarmDetectionArmed = false;
        Volatile.Write(ref _fatalAlarmFlags, 0);
    }

    /// <summary>
    /// Clears first and then arms, so no fatal flag recorded before arming survives into the armed
    /// state.
    /// </summary>
    private void ArmAlarmDetection()
    {
        Volatile.Write(ref _fatalAlarmFlags, 0);
        _alarmDetectionArmed = true;
    }

    /// <summary>
    /// Needs two status frames, each newer than the previous one counted, that report
    /// cipher-activation ready. A fresh non-ready frame resets the count. Moving the cursor keeps
    /// one snapshot from being counted twice. Success arms alarm detection.
    /// </summary>
    private bool WaitForCipherActivationBarrier(
        int statusTickBeforeCryptoAck,
        int timeoutMs,
        CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        int cursorTick = statusTickBeforeCryptoAck;
        int idleConfirmations = 0;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // A cancelled/disconnected operation must not keep blocking on the activation barrier.
            if (IsCancelRequested?.Invoke() == true)
                throw new OperationCanceledException("Cancel requested during cipher activation.");

            PublishedStatusSnapshot? snapshot = Volatile.Read(in _publishedStatus);
            if (snapshot is not null && HasStatusFrameAdvanced(cursorTick, snapshot.Tick))
            {
                cursorTick = snapshot.Tick;
                if (IsCipherActivationReadyStatus(snapshot.Status))
                {
                    idleConfirmations++;
                    if (idleConfirmations >= 2)
                    {
                        ArmAlarmDetection();
                        Log($"[V3Executor] Cipher activation confirmed by fresh idle status " +
                            $"(tick={snapshot.Tick}, seq={snapshot.Status.FrameSeq}, " +
                            $"confirmations={idleConfirmations}).");
                        return true;
                    }
                }
                else
                {
                    // Require two fresh idle frames; a stale 0x5A broadcast cannot advance tick.
                    idleConfirmations = 0;
                }
            }
            Thread.Sleep(1);
        }

        // An earlier LastError is kept, so the first failure reason is the one reported.
        if (LastError == null)
        {
            LastError =
                "CRYPTO_ACK 后未确认板卡加密状态稳定，拒绝启动本轮会话。" + LatestStatusDiag();
        }
        Log("[V3Executor] " + LastError);
        return false;
    }

    /// <summary>
    /// Waits for a status frame newer than the given tick that reports the board authenticated.
    /// </summary>
    private bool WaitForAuthenticatedStatus(int statusTickBeforeCryptoAck, int timeoutMs, CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            PublishedStatusSnapshot? snapshot = Volatile.Read(in _publishedStatus);
            if (snapshot is not null && HasStatusFrameAdvanced(statusTickBeforeCryptoAck, snapshot.Tick)
                && snapshot.Status.Authenticated)
                return true;
            Thread.Sleep(1);
        }
        // As with the activation barrier, an earlier LastError is not overwritten.
        if (LastError == null)
            LastError = "CRYPTO_ACK 后板卡状态未报告已认证。" + LatestStatusDiag();
        Log("[V3Executor] " + LastError);
        return false;
    }

    /// <summary>
    /// 加密握手：4 次 CRYPTO_WRITE（TIME/RAND_A/RAND_B/VERIFY）→ 读寄存器 84 等 bit0=1 → 读寄存器 80..83 → 写 CRYPTO_ACK。
    /// </summary>
    /// <returns>握手是否最终成功。</returns>
    private bool PerformCryptoHandshake(CancellationToken ct)
    {
        // The staged cipher session is cancelled at the start and on every exception, so a failed
        // handshake never leaves a staged session behind.
        IV3CipherSessionControl? cipherControl = _transport as IV3CipherSessionControl;
        try
        {
            EncryptingTELVIBEXUsbTransport? encryptingTransport = _transport as EncryptingTELVIBEXUsbTransport;
            // Activation is confirmed through status frames only on an encrypting transport whose
            // session is not already active. Alarm detection stays disarmed until that
            // confirmation.
            bool shouldConfirmCipherActivation = encryptingTransport is not null
                && !encryptingTransport.IsSessionActiveForTest;
            cipherControl?.CancelStagedSession();
            if (shouldConfirmCipherActivation) DisarmAlarmDetection();

            // The challenge lease is disposed when the using block ends, on the return paths as
            // well as on exceptions.
            using (V3Crypto.ChallengeLease challenge = V3Crypto.BeginChallenge())
            {
                ulong timestamp = challenge.Timestamp;
                ulong randHigh = challenge.RandHigh;
                ulong randLow = challenge.RandLow;

                _transport.WriteEp2Async(_proto.EncodeCryptoTime(timestamp), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoRandA(randHigh), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoRandB(randLow), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoVerify(), ct).GetAwaiter().GetResult();

                // 等寄存器 84 bit0=1（VERIFY_COMPLETE，又名 crypto_ok）
                const int verifyBudgetMs = 300;
                uint lastStatusWord = 0;
                bool verifyComplete = false;
                // Up to 150 polls with 2 ms sleeps. Each read can itself wait up to 2000 ms, so
                // the loop is bounded by poll count, not by the 300 ms budget.
                for (int i = 0; i < verifyBudgetMs / 2; i++)
                {
                    CheckCancel(ct);
                    lastStatusWord = ReadRegister(84, ct);
                    // A word is accepted only if it is not the failure value uint.MaxValue, bit
                    // 0x04 is clear, and bit 0 is set.
                    if (lastStatusWord != uint.MaxValue && (lastStatusWord & 0x04) == 0
                        && (lastStatusWord & 0x01) != 0)
                    { verifyComplete = true; break; }
                    Thread.Sleep(2);
                }
                if (!verifyComplete)
                {
                    LogCryptoFailDiag(CryptoVerifyTimeoutCode, lastStatusWord);
                    return false;
                }
                // A completed verify with bit 0x02 clear fails with CryptoTtlCode.
                if ((lastStatusWord & 0x02) == 0)
                {
                    LogCryptoFailDiag(CryptoTtlCode, lastStatusWord);
                    return false;
                }

                var responses = new uint[4];
                // Registers 80 to 83 are read in order into responses[0..3], each up to five
                // times. A register that never answers stays uint.MaxValue and goes to
                // verification as is.
                for (int i = 0; i < responses.Length; i++)
                {
                    CheckCancel(ct);
                    responses[i] = uint.MaxValue;
                    // Some boards briefly answer busy/NACK immediately after VERIFY_COMPLETE;
                    // retry that exact register a bounded number of times.
                    for (int readAttempt = 0;
                         readAttempt < 5 && responses[i] == uint.MaxValue;
                         readAttempt++)
                    {
                        CheckCancel(ct);
                        responses[i] = ReadRegister((byte)(80 + i), ct);
                    }
                }

                // With cipher control, the result is verified and staged on the transport.
                // Otherwise the challenge is finished without opening a session.
                V3Crypto.VerificationResult verification = cipherControl is not null
                    ? cipherControl.VerifyAndStage(challenge, responses)
                    : V3Crypto.FinishChallenge(
                        challenge,
                        responses,
                        openSession: false,
                        out _);
                if (verification != V3Crypto.VerificationResult.Accepted)
                {
                    // The AuthGate result selects its own failure code, and every other rejection
                    // shares the other code.
                    string code = GetCryptoResponseFailureCode(
                        verification == V3Crypto.VerificationResult.AuthGate);
                    LogCryptoFailDiag(code, lastStatusWord);
                    return false;
                }

                // The tick is captured before the ACK write, so the later waits accept only frames
                // published after it.
                int ackBaseline = Volatile.Read(ref _statusTick);
                _transport.WriteEp2Async(_proto.EncodeCryptoAck(), ct).GetAwaiter().GetResult();
                if (shouldConfirmCipherActivation)
                {
                    if (!WaitForCipherActivationBarrier(
                            ackBaseline,
                            600,
                            ct))
                    {
                        return false;
                    }
                }
                else
                {
                    // Without the barrier, alarm detection is armed here unless it already is.
                    if (!_alarmDetectionArmed) ArmAlarmDetection();
                }
                // With assertAuthForStrobe the board must also report itself authenticated in a
                // status frame published after the ACK (the barrier above already needs that).
                if (_assertAuthForStrobe && !WaitForAuthenticatedStatus(ackBaseline, 600, ct))
                    return false;
                // Only a complete handshake reports the auth reset and restarts the watchdog
                // clock.
                OnAuthReset?.Invoke();
                _lastWatchdogResetUtc = DateTime.UtcNow;
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            cipherControl?.CancelStagedSession();
            return false;
        }
        catch (Exception)
        {
            cipherControl?.CancelStagedSession();
            return false;
        }
    }

    /// <summary>仅用于 header-only crypto ACK；活动 cipher 中不能插入直接寄存器读。</summary>
    private uint ReadRegister(byte regAddr, CancellationToken ct, int timeoutMs = 2000)
    {
        uint value = ReadRegisterOnce(regAddr, ct, timeoutMs);
        // With register recovery a failed read is issued once more.
        if (value == uint.MaxValue && _registerRecoveryEnabled)
        {
            Log($"[V3Executor] REG_READ {regAddr} failed; reading it once more.");
            value = ReadRegisterOnce(regAddr, ct, timeoutMs);
        }
        // uint.MaxValue is returned when both reads fail.
        return value;
    }

    /// <summary>
    /// The outer lock allows one outstanding request at a time. The inner lock guards the fields
    /// shared with the reader thread, which fills them from EP4 responses.
    /// </summary>
    private uint ReadRegisterOnce(byte regAddr, CancellationToken ct, int timeoutMs)
    {
        lock (_regReadRequestLock)
        {
            try
            {
                // Request state is armed before the EP2 write, so a response arriving immediately
                // after the write still finds a pending read.
                lock (_regReadLock)
                {
                    _regReadDone = false;
                    _regReadPending = true;
                    _regReadExpectedAddr = regAddr;
                    _regReadAddr = 0xFF;
                    _regReadValue = uint.MaxValue;
                }

                _transport.WriteEp2Async(_proto.EncodeRegRead(regAddr), ct).GetAwaiter().GetResult();
                // TickCount64 is monotonic, so wall-clock changes do not stretch or shorten the
                // timeout.
                long deadline = Environment.TickCount64 + timeoutMs;
                lock (_regReadLock)
                {
                    while (!_regReadDone)
                    {
                        ct.ThrowIfCancellationRequested();
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0) break;
                        // Waits in slices of at most 50 ms so cancellation is noticed. A 2000 ms
                        // timeout means about 40 slices.
                        Monitor.Wait(_regReadLock, (int)Math.Min(remaining, 50));
                    }
                    // The address is checked again before use. Clearing the pending flag on
                    // failure stops a late response from filling the next request.
                    if (_regReadDone && _regReadAddr == regAddr) return _regReadValue;
                    _regReadPending = false; // 迟到/错地址响应不得污染下一次读取
                    return uint.MaxValue;
                }
            }
            catch (OperationCanceledException)
            {
                // The pending flag is cleared before rethrowing, so the reader ignores the
                // response to this abandoned request.
                lock (_regReadLock) _regReadPending = false;
                throw;
            }
            catch (Exception)
            {
                lock (_regReadLock) _regReadPending = false;
                return uint.MaxValue;
            }
        }
    }

    /// <summary>
    /// Checks cancellation, encodes and writes one register write on EP2. Frames for register 0x41
    /// are also logged in hex.
    /// </summary>
    private void SendRegWrite(byte regAddr, uint value, CancellationToken ct)
    {
        CheckCancel(ct);
        byte[] frame = _proto.EncodeRegWrite(regAddr, value);
        if (regAddr == 0x41)
        {
            Log($"[V3RotaryInSession] REG write frame: reg=0x{regAddr:X2}, value=0x{value:X8}, bytes={HexBytes(frame)}");
        }
        _transport.WriteEp2Async(frame, ct).GetAwaiter().GetResult();
    }

    private void LogFiberRuntime(
        string eventName,
        V3FiberSessionConfig? configuration,
        string context,
        ushort? pulseParameter = null,
        Exception? exception = null,
        IReadOnlyDictionary<string, object?>? extra = null)
    {
        // Missing configuration or transport values are logged as "<null>", 0xFF, 0 or false, so
        // every event has the same key set.
        var fields = new Dictionary<string, object?>
        {
            ["context"] = context ?? "<null>",
            ["transport"] = _transport?.GetType().Name ?? "<null>",
            ["transportOpen"] = _transport?.IsOpen ?? false,
            ["model"] = configuration?.ModelName ?? "<null>",
            ["modelId"] = configuration?.ModelId ?? 0xFF,
            ["laserType"] = configuration?.LaserType ?? 0xFF,
            ["profile"] = configuration is null ? "<null>" : $"0x{configuration.ProfileValue:X8}",
            ["usesMopaAux"] = configuration?.UsesMopaAux ?? false,
            ["auxTiming"] = configuration is null ? "<null>" : $"0x{configuration.AuxTiming:X8}",
            ["latchTiming"] = configuration is null ? "<null>" : $"0x{configuration.LatchTiming:X8}",
            ["frequencySettleUs"] = configuration?.FrequencySettleUs ?? 0,
            ["mopaSettleUs"] = configuration?.MopaSettleUs ?? 0,
            ["postSessionSettleUs"] = configuration?.PostSessionSettleUs ?? 0,
            ["pulseParameter"] = pulseParameter.HasValue ? pulseParameter.Value : "<null>",
            ["lastError"] = LastError ?? "<empty>"
        };
        // Caller-supplied entries overwrite base keys of the same name; for example, an extra
        // "lastError" replaces the computed one.
        if (extra is not null)
            foreach (KeyValuePair<string, object?> field in extra) fields[field.Key] = field.Value;

        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(eventName, context, fields, exception);
    }
}

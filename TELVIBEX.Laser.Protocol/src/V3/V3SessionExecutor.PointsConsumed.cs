using System;
using System.Threading;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// The only normal exit is a confirmed completion. Every other exit is a TimeoutException or
    /// the exception thrown by CheckCancel. In conservation mode, progress is points sent minus the
    /// FIFO fill. Otherwise it comes from the 16-bit 0x5B counter relative to movedBaseline.
    /// exactFlushConfirmed states that the sent count is exactly what reached the board, which is
    /// what conservation needs, so it selects conservation mode. requireIdleConfirmation lets a
    /// run of 65,535 points or more, whose 16-bit count cannot be told from a wrapped partial one,
    /// complete on a count that matches modulo 65,536 once the idle evidence confirms it.
    /// </summary>
    private void WaitForPointsConsumed(int movedBaseline, long expectedPoints, int timeoutMs,
        System.Threading.CancellationToken ct, string completionAction,
        bool useConservation = false,
        ushort? expectedFinalX = null, ushort? expectedFinalY = null,
        Action? progressPulse = null, Action? terminalProbe = null,
        bool requireExactCompletion = false,
        bool exactFlushConfirmed = false, bool requireIdleConfirmation = false)
    {
        useConservation |= exactFlushConfirmed;
        // The deadline is on wall-clock time and covers everything in the loop, including register
        // reads that may each block for up to 2000 ms.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        long lastMoved = 0;
        int lastLoggedDecile = -1;           // last logged 10% decile
        var lastDiagLog = DateTime.UtcNow;   // periodic diag tick
        DateTime? idleSinceUtc = null; // 进入 marking-inactive+fifo-empty 的时刻；未完成就重置
        var lastIdleGraceDiag = DateTime.MinValue;
        var lastWatchdogRenewUtc = DateTime.MinValue;
        var lastHb = DateTime.MinValue;
        var lastMovedChangeUtc = DateTime.UtcNow;
        long lastMovedLocal = -1;
        var lastStallDiag = DateTime.MinValue;
        var lastProgressFailDiag = DateTime.MinValue;
        var lastDiscardDiag = DateTime.MinValue;
        var lastFastProbe = DateTime.MinValue;

        // Consecutive accepted idle samples and their own firmware status ticks.
        var cleanIdleSamples = 0;
        // These separate tick baselines keep the register path's streak from mixing with the
        // batch-ACK streak.
        var lastAcceptedIdleTick = 0;
        var hasAcceptedIdleTick = false;
        // Separate counter for the batch-ACK fast path with its own status tick baseline.
        var cleanIdleSamplesByAck = 0;
        var lastAcceptedAckTick = 0;
        var hasAcceptedAckTick = false;

        while (DateTime.UtcNow < deadline)
        {
            // terminalProbe sits outside the try, so its exceptions end the wait. Exceptions from
            // progressPulse are only logged.
            terminalProbe?.Invoke();
            CheckCancel(ct);
            try { progressPulse?.Invoke(); }
            catch (Exception ex) { Log("[V3Executor] Execution progress callback failed: " + ex.Message); }
            // Execution-stage watchdog renewal. The proven 75 PSU idles at about 8 s
            // and resumes normally, so do not issue a VendorCommand on every idle
            // spell. Only renew on the 20 s cadence or after a stale-status warning.
            bool lostStatusAuthority = _needsReHandshake;
            // Renewal runs on lost status authority or when 20 s have passed since the last reset,
            // not on every idle spell.
            if (FirmwareWatchdogEnabled
                && (lostStatusAuthority
                    || (DateTime.UtcNow - _lastWatchdogResetUtc).TotalMilliseconds >= 20_000))
            {
                // Renewal attempts are throttled to one per 2 s, even while status authority stays
                // lost.
                if ((DateTime.UtcNow - lastWatchdogRenewUtc).TotalMilliseconds >= 2000)
                {
                    lastWatchdogRenewUtc = DateTime.UtcNow;
                    // The flag is cleared before the attempt. A failed renewal throws instead of
                    // retrying, so the flag never causes a second try in this call.
                    _needsReHandshake = false;
                    bool renewed = WatchdogRenewBareAck
                        ? RenewWatchdogBareAck(ct)
                        : PerformCryptoHandshake(ct);
                    if (!renewed)
                        // Independent execution-stage confirmation: keep committed FIFO
                        // labour bounded, then abort so diagnostics do not inherit a
                        // still-running monitor while disconnect cleanup is resetting
                        // the board.
                        throw new TimeoutException(
                            "Execution-stage watchdog renewal failed; session must abort before diagnostics.");
                    Log($"[V3Executor] ⟳ 等执行阶段看门狗续期: ✓ OK " +
                        $"(moved={lastMoved}/{expectedPoints}, 触发=" +
                        $"{(lostStatusAuthority ? "warn" : "定时")}, 方式=" +
                        $"{(WatchdogRenewBareAck ? "裸ACK" : "完整握手")})");
                }
            }

            if (useConservation)
            {
                // 守恒模式: moved(0x5B) 在全程序列化下停在绝对值, 不可作进度/完成依据.
                // 用累计发送量 − FIFO 余量 = 实际执行量; fifo=0 即全部执行完。
                int fifoRemain = System.Threading.Volatile.Read(ref _publishedStatus)?.Status.FifoFill ?? 0;
                // Clamp to 0: a frame whose FIFO count is larger than _sentPoints would otherwise
                // make progress negative.
                long consumed = _sentPoints - fifoRemain;
                lastMoved = consumed < 0 ? 0 : consumed;
            }
            else
            {
                var filled = ReadRegister(0x5B, ct, 2000);
                if (filled == 0xFFFFFFFF)
                {
                    // A failed read breaks the idle streak, so completion needs two fresh accepted
                    // samples after the failure.
                    cleanIdleSamples = 0;
                    hasAcceptedIdleTick = false;
                    var snapshot = System.Threading.Volatile.Read(ref _publishedStatus);
                    long progressStatusTicks = snapshot?.UtcTicks ?? 0;
                    double statusAgeMs = snapshot is null || progressStatusTicks <= 0
                        ? double.MaxValue
                        : Math.Max(0,
                            (DateTime.UtcNow - new DateTime(progressStatusTicks, DateTimeKind.Utc))
                                .TotalMilliseconds);
                    // 2 s is the same freshness limit used by the idle and completion checks
                    // below.
                    if (statusAgeMs >= 2_000)
                    {
                        // The optional 0x5b progress read is an
                        // additional consumer waiting behind the monitor's
                        // 2-byte status read and stateful auth on the same
                        // single-channel IN pipe.  Under the
                        // 500-step pipeline it timed out at 200 ms while the
                        // monitor had fresher status in flight (180→215 ms).
                        // Treat the read as best-effort instead of noise:
                        // missing one optional progress byte is harmless when
                        // status is fresh.
                        // A genuinely missing status control path is still
                        // bounded by this stale-status guard, which
                        // keeps firing because ReadRegister does not update
                        // _publishedStatus.
                        throw new TimeoutException(Tr.F(
                            "V3_ProgressControlUnavailable",
                            statusAgeMs, LatestStatusDiag()));
                    }
                    if ((DateTime.UtcNow - lastProgressFailDiag).TotalMilliseconds >= 2000)
                    {
                        lastProgressFailDiag = DateTime.UtcNow;
                        Log($"[V3Executor] 0x5B 进度读瞬态失败 " +
                            $"(状态帧仍新鲜 {statusAgeMs:F0}ms, 板卡在打) — 忽略本轮继续。"
                            + LatestStatusDiag());
                    }
                    // Skipping the rest of the pass also skips idle evaluation, heartbeat and
                    // decile logging until a read succeeds. The deadline still bounds the loop.
                    Thread.Sleep(2);
                    continue;
                }
                // The moved counter is 16 bits and wraps, so every comparison with movedBaseline
                // is done modulo 0x10000. For example, baseline 65000 and sample 1464 give (1464 -
                // 65000) & 0xFFFF = 2000 points moved.
                int realMoved = unchecked((int)filled) & 0xFFFF;
                bool progressAccepted = TryAcceptBufferedMovedProgress(
                    movedBaseline, realMoved, lastMoved, expectedPoints, out long monotonicMoved);
                // Past 65,534 points a count matching modulo 65,536 stands for the whole run; the
                // idle evidence below (two advancing frames, marking stopped, FIFO empty) must
                // then prove the stream has stopped.
                if (!progressAccepted && requireIdleConfirmation
                    && expectedPoints >= 0xFFFF
                    && (requireExactCompletion
                        ? IsMovedModuloExactlyComplete(movedBaseline, realMoved, expectedPoints)
                        : IsMovedModuloWithinCompletionTolerance(movedBaseline, realMoved, expectedPoints)))
                {
                    progressAccepted = true;
                    monotonicMoved = expectedPoints;
                }
                if (progressAccepted)
                {
                    lastMoved = monotonicMoved;
                    // Architecture: compare against the raw full-mode drain
                    // count, not the old Star-only expected heartbeat point count.
                    if (requireExactCompletion
                            ? IsExactCompletionPointCountAccepted(monotonicMoved, expectedPoints)
                            : IsCompletionPointCountAccepted(monotonicMoved, expectedPoints))
                    {
                        // One optional progress read is not status authority.  In
                        // Row/Column v1.1.1 completion is still signalled by
                        // SessionActive=1, N=1, drain=0, so never require Byte3
                        // bit0 here; anchor acceptance to fresh 0x03/0x04 frames.
                        int progressStatusTick = System.Threading.Volatile.Read(ref _publishedStatus)?.Tick
                            ?? System.Threading.Volatile.Read(ref _statusTick);
                        // The first accepted sample always counts. Later ones count only if the
                        // status frame has advanced, so rereading one frame can never supply both
                        // of the two required samples. A repeated tick neither adds to nor resets
                        // the streak.
                        if (!hasAcceptedIdleTick
                            || HasStatusFrameAdvanced(lastAcceptedIdleTick, progressStatusTick))
                        {
                            // The streak is capped at 2 because 2 is all the completion checks
                            // need. Keeping it small means one bad sample resets it at once.
                            cleanIdleSamples = Math.Min(2, cleanIdleSamples + 1);
                            lastAcceptedIdleTick = progressStatusTick;
                            hasAcceptedIdleTick = true;
                        }
                    }
                    else
                    {
                        // A short count clears the streak, so the two accepted samples must be
                        // consecutive.
                        cleanIdleSamples = 0;
                        hasAcceptedIdleTick = false;
                    }
                }
                else
                {
                    // A rejected sample (late or out of range) breaks the streak the same way a
                    // short count does.
                    cleanIdleSamples = 0;
                    hasAcceptedIdleTick = false;
                    if ((DateTime.UtcNow - lastDiscardDiag).TotalMilliseconds >= 1000)
                    {
                        lastDiscardDiag = DateTime.UtcNow;
                        int discardedCandidate = (realMoved - movedBaseline) & 0xFFFF;
                        Log("[V3Executor] 忽略迟到/越界的 0x5B 进度: " +
                            $"baseline={movedBaseline}, sample={realMoved}, candidate={discardedCandidate}, " +
                            $"accepted={lastMoved}, expected={expectedPoints}。");
                    }
                }
            }

            // 用 _publishedStatus (status 通道) 读取当前状态
            // 这样即使 vendor IN 通道在执行期持续返回 0xFFFFFFFF, 完成检测照常工作。
            var snap = System.Threading.Volatile.Read(ref _publishedStatus);
            if (snap is not null)
            {
                var cmd = snap.Status;
                // Idle means not marking and an empty FIFO in the latest published frame. Both
                // must hold for the completion paths to run.
                if (!cmd.MarkingActive && cmd.FifoFill == 0)
                {
                    // ??= keeps the moment idle began. The timer restarts only when marking
                    // resumes or the FIFO refills.
                    idleSinceUtc ??= DateTime.UtcNow;
                    var idleFor = DateTime.UtcNow - idleSinceUtc.Value;
                    var idleMs = idleFor.TotalMilliseconds;
                    // A frame that was never stamped (UtcTicks ≤ 0) gets infinite age and so
                    // counts as stale.
                    double statusAgeMs = snap.UtcTicks <= 0
                        ? double.MaxValue
                        : Math.Max(0,
                            (DateTime.UtcNow - new DateTime(snap.UtcTicks, DateTimeKind.Utc)).TotalMilliseconds);
                    bool statusFresh = statusAgeMs < 2000;

                    if (useConservation)
                    {
                        // The fast probe waits until the board has been idle 200 ms, then runs at
                        // most every 100 ms.
                        if (idleMs >= 200)
                        {
                            if ((DateTime.UtcNow - lastFastProbe).TotalMilliseconds >= 100)
                            {
                                lastFastProbe = DateTime.UtcNow;
                                // ack 快路径：firmware 终端 complete(rc==70) 是更强的进度证据。
                                // Ringing/finalize 后偶发无法完成 91-byte ACK exchange 时，
                                // 不能丢弃该证据退回只依赖常规状态/限时回读，否则没有下一次
                                // watchdog renewal 时整段会直接超时。仍要求同一个断言中的
                                // 计数/坐标/状态新鲜/状态帧推进，避免把旧状态误当成最新完成。
                                GetBatchAckProgressSnapshot(out bool ackSeen, out long ackUnits, out string ackFaultVector);
                                bool ackOk = string.IsNullOrEmpty(ackFaultVector)
                                    && IsBatchCompletionPointCountAccepted(
                                        ackSeen, ackUnits, expectedPoints, requireExactCompletion);
                                // Consume the state frame already carried by this 50 ms ACK
                                // exchange.  An isolated ACK-drain/finalize tail read miss must
                                // neither waste the overall execution timeout nor be mistaken
                                // for firmware corruption; dedicated periodic 0x5B reads remain.
                                // The board validated the count and fault vector above, so the
                                // only moved/bit0-dependent authority comes from this supporting
                                // progress snapshot rather than an unconditional second read.
                                uint fastMoved = ackOk
                                    ? uint.MaxValue
                                    : ReadRegister(0x5B, ct, 2000);
                                // When ackOk is true, fastMoved is uint.MaxValue, which equals
                                // 0xFFFFFFFF. So fastReadOk and fastMovedDeltaOk are false, and
                                // the count evidence rests on the batch ACK alone. The 0x5B
                                // register is read only when the ACK does not already prove the
                                // count.
                                bool fastReadOk = fastMoved != 0xFFFFFFFF;
                                int fastRealMoved = fastReadOk
                                    ? (unchecked((int)fastMoved) & 0xFFFF)
                                    : -1;
                                bool fastMovedDeltaOk = fastReadOk &&
                                    (requireExactCompletion
                                        ? IsMovedModuloExactlyComplete(
                                            movedBaseline, fastRealMoved, expectedPoints)
                                        : IsMovedModuloWithinCompletionTolerance(
                                            movedBaseline, fastRealMoved, expectedPoints));
                                var fastSnap = System.Threading.Volatile.Read(ref _publishedStatus);
                                var fastCmd = fastSnap?.Status ?? default;
                                long fastStatusUtc = fastSnap?.UtcTicks ?? 0;
                                double fastAgeMs = fastStatusUtc <= 0
                                    ? double.MaxValue
                                    : Math.Max(0,
                                        (DateTime.UtcNow - new DateTime(fastStatusUtc, DateTimeKind.Utc))
                                            .TotalMilliseconds);
                                bool fastStatusFresh = fastAgeMs < 2000;
                                bool fastStatusOk = fastSnap is not null
                                    && (!expectedFinalX.HasValue || fastCmd.CurrentX == expectedFinalX.Value)
                                    && (!expectedFinalY.HasValue || fastCmd.CurrentY == expectedFinalY.Value);
                                // Strong evidence needs three things from the same probe: a count
                                // (ACK or moved delta), a final XY matching any given target, and
                                // a status frame younger than 2 s.
                                bool strongCompletionEvidence = (ackOk || fastMovedDeltaOk)
                                    && fastStatusOk
                                    && fastStatusFresh;

                                // This condition takes the session, marking and FIFO state from
                                // fastSnap, which is read after the probe. That can be a newer
                                // frame than cmd, which opened this idle branch.
                                if (strongCompletionEvidence
                                    && fastCmd.SessionActive
                                    && !fastCmd.MarkingActive
                                    && fastCmd.FifoFill == 0)
                                {
                                    // This applies the same two-distinct-frames rule as the
                                    // register path. It uses its own tick baseline so that ACK
                                    // samples and 0x5B samples never vouch for each other.
                                    if (!hasAcceptedAckTick
                                        || HasStatusFrameAdvanced(lastAcceptedAckTick, fastSnap!.Tick))
                                    {
                                        cleanIdleSamplesByAck = Math.Min(
                                            2, cleanIdleSamplesByAck + 1);
                                        // fastSnap cannot be null here, because fastStatusOk
                                        // already requires it to be non-null.
                                        lastAcceptedAckTick = fastSnap!.Tick;
                                        hasAcceptedAckTick = true;
                                    }
                                }
                                else
                                {
                                    // Any failing probe resets the ACK streak and its tick
                                    // baseline.
                                    cleanIdleSamplesByAck = 0;
                                    hasAcceptedAckTick = false;
                                }
                                // The v1.0.4 whole-board ACK bridges missed old-firmware idle
                                // frames, but only after done/expected XY and fresh/advancing
                                // state have all been asserted by the same sample.
                                if (cleanIdleSamplesByAck >= 2)
                                {
                                    // The missing value is computed modulo 0x10000. For example,
                                    // expectedPoints 70000 has modulo 4464, so a delta of 4463
                                    // reports missing=1.
                                    string evidence = ackOk
                                        ? $"batch={ackUnits}/{expectedPoints} (本会话累计)"
                                        : $"moved16 Δ={((fastRealMoved - movedBaseline) & 0xFFFF)}/" +
                                          $"{unchecked((int)(expectedPoints & 0xffff))}, " +
                                          $"missing={(unchecked((int)(expectedPoints & 0xffff)) - ((fastRealMoved - movedBaseline) & 0xffff)) & 0xffff}";
                                    Log($"[V3Executor] FPGA 完成确认: idle={idleMs:F0}ms, {evidence}, " +
                                        $"xy=({fastCmd.CurrentX},{fastCmd.CurrentY}) target=({expectedFinalX},{expectedFinalY}) → {completionAction}。");
                                    return;
                                }
                                // A stale frame is fatal even while the board looks idle. Idle
                                // flags from an old frame cannot prove that the board stopped.
                                if (fastAgeMs >= 2000)
                                    throw new TimeoutException(Tr.F(
                                        "V3_IdleStatusStale", fastAgeMs, LatestStatusDiag()));

                                if ((DateTime.UtcNow - lastIdleGraceDiag).TotalMilliseconds >= 1000)
                                {
                                    lastIdleGraceDiag = DateTime.UtcNow;
                                    string batchDiag = ackSeen ? $"{ackUnits}/{expectedPoints}" : "not-seen";
                                    if (!string.IsNullOrEmpty(ackFaultVector)) batchDiag += $", fault={ackFaultVector}";
                                    Log($"[V3Executor] FPGA 暂时空闲但完成证据不足: idle={idleMs:F0}ms, " +
                                        $"moved16={(fastReadOk ? fastRealMoved.ToString() : "read-failed")} " +
                                        $"(基线={movedBaseline}, Δ={(fastReadOk ? ((fastRealMoved - movedBaseline) & 0xFFFF).ToString() : "?")}), " +
                                        $"expectedModulo={unchecked((int)(expectedPoints & 0xffff))}, batch={batchDiag}, 守恒={lastMoved}/{expectedPoints}, targetOk={fastStatusOk} " +
                                        $"(xy=({cmd.CurrentX},{cmd.CurrentY}) vs target=({expectedFinalX?.ToString() ?? "-"},{expectedFinalY?.ToString() ?? "-"})), " +
                                        $"statusAgeMs={statusAgeMs:F0}；继续等待。");
                                }
                            }
                        }
                        // In conservation mode, reaching the stall grace always throws. Nothing
                        // here rescues the wait, whether or not a fast probe ran.
                        if (idleMs >= StalledIdleGraceMs)
                        {
                            // 6s 还卡着。状态帧或证据没有收齐都视为失败,不走救援路径。
                            bool finalPositionReached = (!expectedFinalX.HasValue || cmd.CurrentX == expectedFinalX.Value)
                                                     && (!expectedFinalY.HasValue || cmd.CurrentY == expectedFinalY.Value);

                            GetBatchAckProgressSnapshot(out bool batchSeen, out long batchUnits, out string batchFaultVec);
                            string batchDiag = batchSeen ? $"{batchUnits}/{expectedPoints}" : "not-seen";
                            if (!string.IsNullOrEmpty(batchFaultVec))
                                batchDiag += $", fault={batchFaultVec}";

                            // This read only feeds the exception message, and a failed read is
                            // reported as read-failed.
                            uint fastMoved = ReadRegister(0x5B, ct, 2000);
                            // In C#, '-' binds tighter than '&', so the delta below is (moved -
                            // baseline) & 0xFFFF, the same modulo as elsewhere.
                            string fastDiag = fastMoved == 0xFFFFFFFF
                                ? $"moved16=read-failed (基线={movedBaseline}, 期望模数={expectedPoints & 0xffff})"
                                : $"moved16={(unchecked((int)fastMoved) & 0xFFFF)} (基线={movedBaseline}, Δ={(unchecked((int)fastMoved) & 0xFFFF) - movedBaseline & 0xFFFF}, 期望模数={expectedPoints & 0xffff})";

                            throw new TimeoutException(
                                $"FPGA 空闲 {StalledIdleGraceMs}ms 仍无法同时满足执行计数模数和最终坐标，" +
                                $"不能确认 {expectedPoints} 点完整执行。{fastDiag}" +
                                $", batch={batchDiag}, 守恒={lastMoved}/{expectedPoints}, " +
                                $"targetOk={finalPositionReached} (xy=({cmd.CurrentX},{cmd.CurrentY}) vs target=({expectedFinalX?.ToString() ?? "-"},{expectedFinalY?.ToString() ?? "-"}))。" +
                                LatestStatusDiag());
                        }
                    }
                    else
                    {
                        // The register path also requires 200 ms of continuous idle on top of the
                        // buffered evidence, which includes the two-sample streak.
                        if (HasBufferedCompletionEvidence(
                                lastMoved, expectedPoints, cleanIdleSamples,
                                cmd.SessionActive, cmd.MarkingActive, cmd.FifoFill, statusFresh,
                                cmd.CurrentX, cmd.CurrentY, expectedFinalX, expectedFinalY,
                                requireExactCompletion)
                            && idleMs >= 200)
                        {
                            long missing = expectedPoints - lastMoved;
                            Log($"[V3Executor] FPGA 执行确认: moved={lastMoved}/{expectedPoints}, missing={missing}, " +
                                $"sessionActive=True, idle={idleMs:F0}ms, xy=({cmd.CurrentX},{cmd.CurrentY}) → {completionAction}。");
                            return;
                        }
                        // After the stall grace, missing evidence is a failure, not something to
                        // keep waiting for.
                        if (idleMs >= StalledIdleGraceMs)
                        {
                            string idleFailure =
                                $"FPGA 空闲 {StalledIdleGraceMs}ms 后仍无完整执行证据: " +
                                $"moved={lastMoved}/{expectedPoints}, sessionActive={cmd.SessionActive}, " +
                                $"xy=({cmd.CurrentX},{cmd.CurrentY}), target=({expectedFinalX},{expectedFinalY}), " +
                                $"statusAgeMs={statusAgeMs:F0}。";
                            string tolerance = requireExactCompletion
                                ? $"流式末尾要求点数严格达到 {expectedPoints}/{expectedPoints}。"
                                : $"旧路径最多允许尾部缺 {1} 点。";
                            throw new TimeoutException(idleFailure + tolerance);
                        }
                        if ((DateTime.UtcNow - lastIdleGraceDiag).TotalMilliseconds >= 1000)
                        {
                            lastIdleGraceDiag = DateTime.UtcNow;
                            Log($"[V3Executor] FPGA 空闲但完成证据不足: moved={lastMoved}/{expectedPoints}, " +
                                $"sessionActive={cmd.SessionActive}, xy=({cmd.CurrentX},{cmd.CurrentY}), " +
                                $"target=({expectedFinalX},{expectedFinalY}), statusAgeMs={statusAgeMs:F0}；继续等待。");
                        }
                    }
                }
                else
                {
                    idleSinceUtc = null;
                }
            }
            // Raw firmware/resource diagnostic is periodic.  Completion counting,
            // finalization and heartbeat/age liveness remain prompt in the loop.
            if (LogWriter != null && (DateTime.UtcNow - lastDiagLog).TotalMilliseconds >= 500)
            {
                lastDiagLog = DateTime.UtcNow;
                // This diagnostic read runs at most every 500 ms. A value of -1 marks a failed
                // read.
                var ringFill = ReadRegister(0x55, ct, 2000);
                var rf = ringFill == 0xFFFFFFFF ? -1 : unchecked((int)(ringFill & 0xffff));
                Log($"[V3Executor] DIAG ring_fill(0x55)={rf}  moved={lastMoved}/{expectedPoints}  " +
                    $"(>0=执行卡死/ring满 ; =0=点没进ring/还在丢)");
            }

            // Heartbeat to StatusMonitor + burn-position / stall watchdog.
            if (V3MarkMonitor.Active)
            {
                // The stall timer restarts whenever the accepted progress changes.
                if (lastMoved != lastMovedLocal) { lastMovedLocal = lastMoved; lastMovedChangeUtc = DateTime.UtcNow; }
                if ((DateTime.UtcNow - lastHb).TotalMilliseconds >= 2000)
                {
                    lastHb = DateTime.UtcNow;
                    V3MarkMonitor.SessionStatus = $"♥ 等执行({completionAction}): moved={lastMoved}/{expectedPoints}, {LatestStatusDiag()}, " +
                        $"wd龄={(DateTime.UtcNow - _lastWatchdogResetUtc).TotalSeconds:F0}s";
                }
                // A stall needs 6 s with no progress while the FIFO still holds points. It is only
                // logged, never thrown, and the log is limited to once per 5 s.
                double idleSec = (DateTime.UtcNow - lastMovedChangeUtc).TotalSeconds;
                // 停滞 = moved 长时间不动 + fifo 还有残留 (没被消费)。
                // 这是下位机停转/看门狗超时/满缓冲停摆的铁证场景：running 算法必须见到它。
                if (idleSec >= 6.0 && _hasStatus && _latestStatus.FifoFill > 0)
                {
                    if ((DateTime.UtcNow - lastStallDiag).TotalSeconds >= 5.0)
                    {
                        lastStallDiag = DateTime.UtcNow;
                        Log($"[V3Executor] ★★ 执行停滞 {idleSec:F0}s: moved 卡在 {lastMoved}/{expectedPoints} 而 fifo 仍有点 — " +
                            $"下位机停止消费 (看门狗到期? 满缓冲停摆? 板卡挂死?)。{LatestStatusDiag()}, " +
                            $"wd龄={(DateTime.UtcNow - _lastWatchdogResetUtc).TotalSeconds:F0}s, " +
                            $"本任务续期累计={V3MarkMonitor.WatchdogRenews}次(失败{V3MarkMonitor.WatchdogRenewFails})");
                    }
                }
            }

            // Math.Max avoids dividing by zero when expectedPoints is 0. For example, 4500 of
            // 10000 gives decile 4.
            int decile = (int)((lastMoved * 10) / Math.Max(1, expectedPoints));
            if (decile != lastLoggedDecile)
            {
                if (LogWriter != null)
                {
                    // These extra register reads happen only when a log writer is attached. A
                    // value of -1 marks a failed read.
                    var starveR = ReadRegister(0x61, ct, 2000);
                    var ringFill = ReadRegister(0x55, ct, 2000);
                    var starveCount = starveR == 0xFFFFFFFF ? -1 : unchecked((int)(starveR & 0xffff));
                    var rf = ringFill == 0xFFFFFFFF ? -1 : unchecked((int)(ringFill & 0xffff));
                    Log($"[V3Executor] 等点执行: {lastMoved}/{expectedPoints} ({decile * 10}%)  starve={starveCount}次 ring_fill={rf}");
                }
                else
                {
                    Log($"[V3Executor] 等点执行: {lastMoved}/{expectedPoints} ({decile * 10}%)");
                }
                lastLoggedDecile = decile;
            }
            Thread.Sleep(2);
        }

        // This is reached only after the deadline has passed without either completion path
        // returning.
        throw new TimeoutException(
            $"等待点执行超时 ({lastMoved}/{expectedPoints}, {timeoutMs}ms)，"
            + (requireExactCompletion
                ? $"流式末尾未达到严格完整点数，拒绝继续{completionAction}。"
                : $"未达到允许的尾部缺 {1} 点范围，拒绝继续{completionAction}。")
            + LatestStatusDiag());
    }

}

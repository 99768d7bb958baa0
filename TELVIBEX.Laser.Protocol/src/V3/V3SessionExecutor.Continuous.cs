/*
 * Runs one continuous marking session: one handshake, laser configuration and SESSION_START, then
 * the same encoded point sequence is streamed copy after copy until copyCount copies are fed, or
 * until cancellation when copyCount is zero or less. Points go out over EP2 in batches of at most
 * MaximumPointsPerBatch, paced against the FIFO fill from status reports and against estimated
 * marking time. The local PumpConsumedCopies turns sent points minus FIFO fill into finished
 * copies for timing and onCopyFed. Group boundaries with a different laser setup wait for the
 * board to consume the earlier points, then reconfigure. After the last copy it drains, sends
 * SESSION_END and checks the end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser.Usb;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// 连续标刻 (一次交互会话) — 在一次 握手→配置→点数据 上下文中喂入 <paramref name="copyCount"/> 份
    /// 同一 <paramref name="points"/> 序列; <paramref name="copyCount"/> ≤ 0 时持续喂入直到取消。
    /// 取消或出错时立即中止 (EmergencyAbort) 并返回 false。
    /// </summary>
    public bool ExecuteContinuousSession(
        System.Collections.Generic.List<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points,
        System.Action<int, int> progressCallback,
        System.Threading.CancellationToken ct,
        uint pwmPeriod = 2400u,
        byte laserType = 0,
        uint qPulseCycles = 0u,
        uint flags = 16384u,
        int[]? groupEndIndices = null,
        string?[]? groupLabels = null,
        System.Action<int, string?>? groupCompletedCallback = null,
        uint[]? groupPwmPeriods = null,
        uint[]? groupQPulseCycles = null,
        int copyCount = 0,
        System.Action<int>? onCopyFed = null,
        V3FiberSessionConfig? fiberConfiguration = null,
        ushort[]? groupMopaPulseParameters = null)
    {
        // An empty or null point list returns before the EP4 reader is started or any session
        // state is touched.
        if (points == null || points.Count == 0) { return false; }
        using var pointTrace = V3PointTraceWriter.TryCreate(PointTracePath, "continuous", PointTraceFieldSizeMm, pwmPeriod, qPulseCycles, laserType, flags);
        if (pointTrace is not null)
            Log($"[V3PointTrace] 实际下发点监控已开启: {pointTrace.FilePath}");
        {
            // Per-session state is reset before the EP4 reader starts, so no flag or counter from
            // an earlier session leaks into this one; every later return or throw passes through
            // the finally block, which stops the reader again.
            _regReadDone = false;
            _needsReHandshake = false;
            _ipgMopaFallbackActive = false;
            _ackedCount = 0;
            _sentPoints = 0;
            LastError = null;
            StartEp4Reader(ct);
            var prev = System.Threading.Thread.CurrentThread.Priority;
            try
            {
                try
                {
                    // A raised priority is best effort; a failure is swallowed and the previous
                    // priority is still restored in finally.
                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.AboveNormal;
                }
                catch { }

                if (!PerformCryptoHandshake(ct))
                {
                    LogFiberRuntime("V3.Executor.HandshakeFailed", fiberConfiguration, "continuous");
                    return false;
                }

            // Per-group PWM and Q-pulse values are used only when both arrays are present, match
            // groupEndIndices in length and are non-empty; otherwise the single pwmPeriod and
            // qPulseCycles apply to the whole run. groupMopaPulseParameters is not part of this
            // check.
            bool useGroupConfigs = groupEndIndices is not null && groupPwmPeriods is not null
                                   && groupQPulseCycles is not null
                                   && groupPwmPeriods.Length == groupEndIndices.Length
                                   && groupQPulseCycles.Length == groupEndIndices.Length
                                   && groupEndIndices.Length > 0;
            int currentGroup = 0;
            uint activePwmPeriod = useGroupConfigs ? groupPwmPeriods![0] : pwmPeriod;
            uint activeQPulseCycles = useGroupConfigs ? groupQPulseCycles![0] : qPulseCycles;
            var activeMopaPulse = ResolveInitialMopaPulse(
                fiberConfiguration, groupMopaPulseParameters, groupEndIndices?.Length ?? 0);
            // Group transitions are validated before any configuration is written, so a rejected
            // plan returns false without touching the laser.
            if (!ValidateSingleSessionFiberTransitions(
                    fiberConfiguration, groupPwmPeriods, groupMopaPulseParameters, useGroupConfigs, "continuous"))
                return false;
            if (!ConfigureLaserBeforeSession(
                    activePwmPeriod, laserType, activeQPulseCycles, flags,
                    fiberConfiguration, activeMopaPulse, "continuous-init", ct))
            {
                return false;
            }
            EnsurePointIntegrityClear("before continuous SESSION_START", ct);

            CheckCancel(ct);
            // The batch-ack session is prepared before SESSION_START and activated only after the
            // session is confirmed active and a baseline of the moved counter is read; that
            // baseline anchors every later consumption check.
            PrepareBatchAckSession(-1L);
            _transport.WriteEp2Async(_proto.EncodeSessionStart(), ct).GetAwaiter().GetResult();
            if (!TryWaitForSessionActive(800, ct))
                throw new TimeoutException(
                    "Continuous SESSION_START was not confirmed active within 800 ms; no POINT was submitted.");
            var continuousStatusBaseline = ReadStableMovedBaselineAfterSessionStartOrThrow(
                "continuous session", ct);
            ActivateBatchAckSession();

            int totalPoints = points.Count;
            int bpp = _bytesPerPoint;
            // The whole copy is encoded once and reused for every copy; only the sequence fields
            // are rewritten per copy.
            byte[] batchBytes = _proto.EncodeBatchPoints(points, _pointOnlyMode);
            _allSentPoints = points;
            _ackExpectIdx = 0;
            _echoCheckedCount = 0;
            _echoMismatchCount = 0;
            int batchMax = V3Protocol.MaximumPointsPerBatch;
            var lastStatusLogTime = DateTime.UtcNow;
            var lastHandshakeTime = DateTime.UtcNow;
            int ep2Timeouts = 0;
            int FifoHighWater = FifoHighWaterPoints;
            // The low-water mark is kept at least 500 points under the high-water mark, e.g. a
            // high water of 4000 and a low-water setting of 3800 give 3500.
            int FifoLowWater = System.Math.Min(FifoLowWaterPoints, FifoHighWater - 500);
            int batchStart = 0;
            double lastFlushMs = 0;
            // Sized for exactly one full batch; FlushBatch reuses it only when a flush fills it
            // completely.
            byte[] segBuf = new byte[batchMax * bpp];
            System.Diagnostics.Stopwatch? markExecutionClock = null;
            TimeSpan lastCompletedBoundary = TimeSpan.Zero;
            bool markExecutionActive = false;

            bool infiniteCopies = copyCount <= 0;
            long copiesFed = 0;

            var sessionStart = System.DateTime.UtcNow;
            long pointHoldCyclesTotal = 0;
            long pointHoldMsInt = 0;
            foreach (var p in points)
            {
                // Each point counts as at least one 500-cycle unit, rounded up: HoldCycles 1200
                // gives (1200+499)/500 = 3, and HoldCycles 0 still gives 1.
                pointHoldCyclesTotal += System.Math.Max(1, (p.HoldCycles + 499) / 500);
                pointHoldMsInt += p.HoldCycles;
            }
            // Each 500-cycle unit is multiplied by 500/48000, matching the 48000-per-millisecond
            // conversion used for the drain timeout; the result is compared against elapsed
            // milliseconds below.
            double oneCopyMarkSec = pointHoldCyclesTotal * 0.010416666666666666;

            // This timeout is derived from one copy's hold cycles and point count, and is used for
            // the waits at group switches.
            int ep2BatchTimeoutMs = EstimatePointDrainTimeoutMs(pointHoldMsInt, totalPoints);
            Log($"[V3Cont] 连续给送开始: 每份 {totalPoints} 点, 目标 {(infiniteCopies ? "直到停止" : copyCount + " 份")}。固件看门狗关闭。");

            long markedCopies = 0;

            // The stopwatch starts on the first flush. A later call with resetBoundary moves the
            // copy boundary to now, so idle time between copies is not billed to the next copy.
            // Calls while a copy is already timed do nothing.
            void StartCurrentCopyTiming(bool resetBoundary)
            {
                if (markExecutionActive) return;
                if (markExecutionClock is null)
                    markExecutionClock = System.Diagnostics.Stopwatch.StartNew();
                else if (resetBoundary)
                    lastCompletedBoundary = markExecutionClock.Elapsed;
                markExecutionActive = true;
                ReportMarkExecutionStarted();
            }

            // Sends points batchStart up to flushEnd (exclusive) of the current copy and advances
            // batchStart; queued focus-axis commands are drained on every call, even when there is
            // nothing to send.
            void FlushBatch(int flushEnd)
            {
                DrainFocusAxisCommands(ct);
                if (flushEnd <= batchStart) return;

                // With flow control on, a FIFO above the high-water mark blocks until it falls to
                // the low-water mark or 3 s pass; the loop keeps serving focus commands and copy
                // accounting meanwhile. Without a status report yet, no waiting happens.
                if (FlowControlEnabled && _hasStatus && _latestStatus.FifoFill > FifoHighWater) {
                    var flushDeadline = DateTime.UtcNow.AddMilliseconds(3000);
                    while (_hasStatus && _latestStatus.FifoFill > FifoLowWater
                           && DateTime.UtcNow < flushDeadline)
                    {
                        CheckCancel(ct);
                        DrainFocusAxisCommands(ct);
                        PumpConsumedCopies();
                        Thread.Sleep(2);
                    }
                }

                int start = batchStart;
                int beginByte = start * bpp;
                int len = (flushEnd - start) * bpp;
                // The length is clamped to the encoded buffer, so a flushEnd past the last point
                // cannot read beyond it.
                if (beginByte + len > batchBytes.Length)
                    len = batchBytes.Length - beginByte;
                var data = len == segBuf.Length ? segBuf : new byte[len];
                System.Array.Copy(batchBytes, beginByte, data, 0, len);

                StartCurrentCopyTiming(resetBoundary: true);
                var flushT0 = DateTime.UtcNow;
                var flushPointCount = flushEnd - batchStart;
                // Points are counted as sent before the write, so the trace below derives the
                // pre-flush count by subtracting them again.
                Interlocked.Add(ref _sentPoints, flushPointCount);
                _transport.WriteEp2Async(data, ct).GetAwaiter().GetResult();
                double flushMs = (DateTime.UtcNow - flushT0).TotalMilliseconds;
                lastFlushMs = flushMs;
                // A write taking 4500 ms or more counts as a timeout; two in a row abort by
                // throwing, and any faster write resets the count.
                if (flushMs >= 4500)
                {
                    if (++ep2Timeouts >= 2)
                        throw new System.TimeoutException(
                            $"板卡连续 {ep2Timeouts} 次未接收点数据 (EP2 超时), 判定为无响应 — 已中止打标。" +
                            "可能原因: 看门狗到期 / 板卡掉线 / USB 异常。");
                    Log($"[V3Cont] WARNING: EP2 写超时 #{ep2Timeouts} (耗时 {(int)flushMs}ms, 板卡未消费点)。");
                }
                else
                {
                    ep2Timeouts = 0;
                }

                long currentSentPoints = Interlocked.Read(ref _sentPoints);
                long sentBeforeFlush = currentSentPoints - flushPointCount;
                pointTrace?.RecordBatch(points, start, flushPointCount, sentBeforeFlush,
                    _hasStatus ? _latestStatus.FifoFill : -1, flushMs);

                batchStart = flushEnd;
            }

            // Copies whose points have left the FIFO are counted: consumed = sent minus FIFO fill,
            // capped by copiesFed. For example, with 1000 points per copy, 2500 sent and a fill of
            // 300, 2200 are consumed, so two copies are done. Several new copies share the time
            // since the last boundary evenly: two copies over 10 s to 14 s complete at 12 s and 14
            // s, each reported as 2 s.
            void PumpConsumedCopies()
            {
                // Without any status report the FIFO is treated as empty, so every sent point
                // counts as consumed.
                int fifoFill = _hasStatus ? _latestStatus.FifoFill : 0;
                long consumedPoints = _sentPoints - fifoFill;
                if (consumedPoints < 0) consumedPoints = 0;
                long fedCopiesSoFar = System.Math.Min(copiesFed, consumedPoints / totalPoints);
                if (fedCopiesSoFar <= markedCopies) return;
                long newlyFed = fedCopiesSoFar - markedCopies;
                TimeSpan nowElapsed = markExecutionClock?.Elapsed ?? lastCompletedBoundary;
                long deltaTicks = Math.Max(0, (nowElapsed - lastCompletedBoundary).Ticks);
                long previousTicks = lastCompletedBoundary.Ticks;
                for (long fedIndex = 1; fedIndex <= newlyFed; fedIndex++)
                {
                    markedCopies++;
                    long interpolatedTicks = previousTicks + deltaTicks * fedIndex / newlyFed;
                    TimeSpan copyCompletedAt = TimeSpan.FromTicks(interpolatedTicks);
                    ReportMarkExecutionCompleted(copyCompletedAt - lastCompletedBoundary);
                    markExecutionActive = false;
                    lastCompletedBoundary = copyCompletedAt;
                    onCopyFed?.Invoke((int)Math.Min(markedCopies, int.MaxValue));
                    // Timing restarts right away when more copies in this pass remain or when
                    // points beyond the counted copies are already sent.
                    if (fedIndex < newlyFed || _sentPoints > markedCopies * totalPoints)
                    {
                        markExecutionActive = true;
                        ReportMarkExecutionStarted();
                    }
                }
                // The boundary ends at the current stopwatch time even when the interpolated span
                // was clamped to zero.
                lastCompletedBoundary = nowElapsed;
            }

            // The status tick lets the point loop call PumpConsumedCopies only when a new status
            // report has arrived.
            int statusBaselineTick = Volatile.Read(ref _statusTick);
            byte compatSeqSeed = 0;
            // One pass per copy; copiesFed is raised only after a copy's last batch is flushed.
            for (long c = 0; infiniteCopies || c < copyCount; c++)
            {
                CheckCancel(ct);
                // compatSeqSeed is passed by ref so sequence numbering continues across copies
                // instead of restarting each pass.
                V3Protocol.RewritePointSequences(batchBytes, bpp, ref compatSeqSeed);

                // Feeding stays no more than 1500 ms ahead of the estimated marking time. With
                // 2000 ms per copy and three copies fed, desired is 6000 ms; at 3000 ms elapsed it
                // waits 1500 ms, in slices of at most 50 ms.
                if (oneCopyMarkSec > 0)
                {
                    double desiredAheadMs = copiesFed * oneCopyMarkSec;
                    double sleepMs = desiredAheadMs - (System.DateTime.UtcNow - sessionStart).TotalMilliseconds - 1500;
                    while (sleepMs > 0)
                    {
                        CheckCancel(ct);
                        PumpConsumedCopies();
                        System.Threading.Thread.Sleep((int)System.Math.Min(50, System.Math.Max(1, sleepMs)));
                        sleepMs = desiredAheadMs - (System.DateTime.UtcNow - sessionStart).TotalMilliseconds - 1500;
                    }
                }

                var currentGroupPulse = GetGroupMopaPulse(
                    fiberConfiguration, groupMopaPulseParameters, currentGroup);
                var firstGroupPulse = GetGroupMopaPulse(
                    fiberConfiguration, groupMopaPulseParameters, 0);
                // Each copy restarts at group 0, so when the previous copy ended in a group whose
                // laser setup differs from group 0, the switch is made at the copy boundary. It
                // waits until all points of earlier copies (c times totalPoints) are consumed,
                // using the last point of the copy as the expected position.
                if (useGroupConfigs && currentGroup != 0
                    && GroupLaserConfigurationDiffers(
                        groupPwmPeriods![currentGroup], groupQPulseCycles![currentGroup], currentGroupPulse,
                        groupPwmPeriods[0], groupQPulseCycles[0], firstGroupPulse))
                {
                    long copyBoundaryCommandIndex = c * totalPoints;
                    var copyBoundaryContext = points[points.Count - 1];
                    RequireGroupSwitchCompletion(
                        continuousStatusBaseline, copyBoundaryCommandIndex, ep2BatchTimeoutMs,
                        copyBoundaryContext.X, copyBoundaryContext.Y, ct,
                        $"continuous copy group {currentGroup}->0");
                    ApplyGroupLaserConfiguration(
                        groupPwmPeriods[currentGroup], groupQPulseCycles[currentGroup],
                        currentGroupPulse, groupPwmPeriods[0], groupQPulseCycles[0],
                        firstGroupPulse, laserType, fiberConfiguration,
                        $"copy-boundary group {currentGroup}->0", ct);
                }
                // Set to 0 on every pass, whether or not a reconfiguration was needed.
                currentGroup = 0;

                // Batch offsets index into batchBytes, which restarts for every copy.
                batchStart = 0;
                var nextGroupCompletion = 0;

                for (int i = 0; i < totalPoints; i++)
                {
                    CheckCancel(ct);

                    if (useGroupConfigs)
                    {
                        int nextGroup = currentGroup;
                        // groupEndIndices are exclusive ends: with ends [100, 250], point 100
                        // moves to group 1 and point 250 to group 2, which is out of range.
                        while (nextGroup < groupEndIndices!.Length && i >= groupEndIndices[nextGroup])
                            nextGroup++;
                        // Moving past the last end does not switch groups, so trailing points stay
                        // on the current group's configuration.
                        if (nextGroup < groupEndIndices.Length && nextGroup != currentGroup)
                        {
                            var previousGroupPulse = GetGroupMopaPulse(
                                fiberConfiguration, groupMopaPulseParameters, currentGroup);
                            var nextGroupPulse = GetGroupMopaPulse(
                                fiberConfiguration, groupMopaPulseParameters, nextGroup);
                            if (GroupLaserConfigurationDiffers(
                                    groupPwmPeriods![currentGroup], groupQPulseCycles![currentGroup], previousGroupPulse,
                                    groupPwmPeriods[nextGroup], groupQPulseCycles[nextGroup], nextGroupPulse))
                            {
                                // Points of the old group are flushed first so the board can
                                // consume them up to this command index before the laser is
                                // reconfigured; with a matching configuration the group changes
                                // without waiting.
                                FlushBatch(i);
                                long currentCommandIndex = c * totalPoints + i;
                                // The switch position is the previous point's target, or none when
                                // the switch falls on the first point.
                                var switchX = i > 0 ? points[i - 1].X : (ushort?)null;
                                var switchY = i > 0 ? points[i - 1].Y : (ushort?)null;
                                RequireGroupSwitchCompletion(
                                    continuousStatusBaseline, currentCommandIndex, ep2BatchTimeoutMs,
                                    switchX, switchY, ct, $"continuous group {currentGroup}->{nextGroup}");
                                ApplyGroupLaserConfiguration(
                                    groupPwmPeriods[currentGroup], groupQPulseCycles[currentGroup],
                                    previousGroupPulse, groupPwmPeriods[nextGroup], groupQPulseCycles[nextGroup],
                                    nextGroupPulse, laserType, fiberConfiguration,
                                    $"continuous group {currentGroup}->{nextGroup}", ct);
                            }
                            currentGroup = nextGroup;
                        }
                    }

                    // A batch is sent as soon as batchMax points have accumulated since
                    // batchStart.
                    if ((i + 1 - batchStart) >= batchMax)
                        FlushBatch(i + 1);

                    if (progressCallback != null)
                        progressCallback.Invoke(i + 1, totalPoints);
                    if (groupEndIndices != null && groupCompletedCallback != null)
                    {
                        // A group counts as completed when point i+1 reaches its end index; any
                        // groups not reached in the loop are reported after the final flush, so
                        // the callbacks fire once per group in every copy.
                        while (nextGroupCompletion < groupEndIndices.Length && (i + 1) >= groupEndIndices[nextGroupCompletion])
                        {
                            string? completedLabel =
                                groupLabels != null && nextGroupCompletion < groupLabels.Length
                                    ? groupLabels[nextGroupCompletion] : null;
                            groupCompletedCallback(nextGroupCompletion, completedLabel);
                            nextGroupCompletion++;
                        }
                    }

                    var now = System.DateTime.UtcNow;
                    int observedTick = Volatile.Read(ref _statusTick);
                    if (observedTick != statusBaselineTick)
                    {
                        statusBaselineTick = observedTick;
                        PumpConsumedCopies();
                    }

                    // Status is logged at most once per second, and the watchdog renewal check
                    // runs in the same slot, so renewal timing has one-second resolution.
                    if ((now - lastStatusLogTime).TotalMilliseconds >= 1000)
                    {
                        lastStatusLogTime = now;
                        var dS = _latestStatus; var dH = _hasStatus;
                        Log($"[V3Cont][t={(now - sessionStart).TotalSeconds:F0}s] copiesFed={copiesFed} pt={i}/{totalPoints} " +
                            $"距上次握手={(now - lastHandshakeTime).TotalSeconds:F0}s needReHS={_needsReHandshake} | " +
                            $"fifo={(dH ? dS.FifoFill : -1)} marking={(dH && dS.MarkingActive)} alarm=0x{(dH ? dS.AlarmFlags : 0):X2}" +
                            $"{(dH && dS.WatchdogExpire ? " ★WATCHDOG_EXPIRE" : "")}{(dH && dS.AuthError ? " ★AUTH_ERR" : "")}" +
                            $"{(dH && dS.RingDiagnostic != 0 ? $" ★RING_DIAG=0x{dS.RingDiagnostic:X1}" : "")}{(dH && dS.FifoUnderflow ? " ★FIFO_UNDERFLOW" : "")}" +
                            $"{(dH && dS.IoAbort ? " ★IO_ABORT" : "")}");

                        // 续签走完整质询-应答 (或裸 ACK), 不只重发 SESSION_START。
                        bool proactive = (now - lastHandshakeTime).TotalMilliseconds >= 20000;
                        // Renewal runs only with the firmware watchdog enabled, either when
                        // flagged or 20 s after the last handshake.
                        if (FirmwareWatchdogEnabled && (_needsReHandshake || proactive))
                        {
                            _needsReHandshake = false;
                            Log($"[V3Cont] ⟳ 重握手 (proactive={proactive}, 距上次 {(now - lastHandshakeTime).TotalSeconds:F0}s)");

                            var rhT0 = System.DateTime.UtcNow;
                            // Before renewing, pending points are flushed and the FIFO is drained
                            // toward max(1500, fill − 2500) for up to 5 s: a fill of 6000 targets
                            // 3500, a fill of 3000 targets 1500.
                            FlushBatch(i + 1);
                            int fifoBegin = _hasStatus ? _latestStatus.FifoFill : 0;
                            int fifoTarget = Math.Max(1500, fifoBegin - 2500);
                            var dead = System.DateTime.UtcNow.AddMilliseconds(5000);
                            while (_hasStatus && _latestStatus.FifoFill > fifoTarget
                                   && System.DateTime.UtcNow < dead)
                            {
                                CheckCancel(ct);
                                PumpConsumedCopies();
                                Thread.Sleep(3);
                            }
                            Log($"[V3Cont] ⟳ 续期腾空间: fifo {fifoBegin}→{(_hasStatus ? _latestStatus.FifoFill : -1)} (target {fifoTarget})");

                            var renewMethodTickMs = WatchdogRenewBareAck ? RenewWatchdogBareAck(ct)
                                                                          : PerformCryptoHandshake(ct);
                            // A failed renewal aborts the session at once and returns false; the
                            // finally block still restores the thread and stops the reader.
                            if (!renewMethodTickMs)
                            {
                                LastError = TELVIBEX.Resources.Localization.Tr.T("Laser_WatchdogFailContinuous");
                                bool watchdogSafeReturn = EmergencyAbort("renew-failed", exactFlushConfirmed: true);
                                LogSafetyCritical(
                                    $"[V3Cont] Watchdog renewal failed after immediate EmergencyAbort " +
                                    $"(confirmed={watchdogSafeReturn}, method={(WatchdogRenewBareAck ? "bare-ack" : "full-handshake")}, " +
                                    $"elapsedMs={(DateTime.UtcNow - rhT0).TotalMilliseconds:F0}).");
                                return false;
                            }

                            Log($"[V3Cont] ⟳ 续期结束: ✓ OK 方式={(WatchdogRenewBareAck ? "裸ACK" : "完整握手")} 总耗时 {(DateTime.UtcNow - rhT0).TotalMilliseconds:F0}ms");
                            lastHandshakeTime = System.DateTime.UtcNow;
                        }
                    }
                }

                // Sends whatever remains of the copy after the last full batch.
                FlushBatch(totalPoints);

                if (groupEndIndices != null && groupCompletedCallback != null)
                {
                    while (nextGroupCompletion < groupEndIndices.Length)
                    {
                        string? completedLabel = groupLabels != null && nextGroupCompletion < groupLabels.Length
                            ? groupLabels[nextGroupCompletion] : null;
                        groupCompletedCallback(nextGroupCompletion, completedLabel);
                        nextGroupCompletion++;
                    }
                }

                // copiesFed advances only here, after the copy's last flush; it caps
                // PumpConsumedCopies and drives the pacing above.
                Interlocked.Add(ref copiesFed, 1);
            }

            // The drain timeout is based on one copy's hold time: 96,000,000 hold cycles give 2000
            // + 500 = 2500 ms, times 3 plus 2000 = 9500 ms, and never less than 8000 ms.
            int fullHoldTotalCyclesMs = (int)(pointHoldMsInt / 48000L) + 500;
            int dynamicDrainTimeoutMs = System.Math.Max(8000,
                fullHoldTotalCyclesMs * 3
                + 2000);
            long expectedConsumedPoints = totalPoints * copiesFed;
            var drainDeadline = System.DateTime.UtcNow.AddMilliseconds(dynamicDrainTimeoutMs);
            var finalMatchingPoint = points[points.Count - 1];
            Log($"[V3Boundary][continuous][before-wait] copiesFed={copiesFed}, totalPointsPerCopy={totalPoints}, " +
                $"expectedPoints={expectedConsumedPoints}, sent={_sentPoints}, markedCopies={markedCopies}, " +
                $"acked={Interlocked.Read(ref _ackedCount)}, lastTarget=({finalMatchingPoint.X},{finalMatchingPoint.Y}), " +
                $"lastLaser={finalMatchingPoint.LaserEn}, {LatestStatusDiag()}");
            // Waiting for all copies to be counted only produces a warning on timeout; the strict
            // check is WaitForPointsConsumed against the moved-counter baseline below.
            while (markedCopies < copiesFed && System.DateTime.UtcNow < drainDeadline)
            {
                CheckCancel(ct);
                PumpConsumedCopies();
                if (markedCopies >= copiesFed) break;
                Thread.Sleep(2);
            }
            if (markedCopies < copiesFed)
            {
                Log($"[V3Cont] WARNING: 等输入 FIFO 排空超时 (进入执行器 {markedCopies}/{copiesFed} 份, " +
                    $"fifo={(_hasStatus ? _latestStatus.FifoFill : -1)}, {dynamicDrainTimeoutMs}ms)。");
            }

            WaitForPointsConsumed(continuousStatusBaseline, expectedConsumedPoints, dynamicDrainTimeoutMs, ct, "发 SESSION_END", exactFlushConfirmed: true,
                expectedFinalX: finalMatchingPoint.X, expectedFinalY: finalMatchingPoint.Y);
            EnsurePointIntegrityClear("after continuous point stream", ct);

            CheckCancel(ct);
            PumpConsumedCopies();
            Log($"[V3Cont] FPGA 已空闲, 本次共喂入 {expectedConsumedPoints} 点, 计件 {markedCopies}/{copiesFed} 份 → 发 SESSION_END。");
            Log($"[V3Boundary][continuous][before-end] copiesFed={copiesFed}, expectedPoints={expectedConsumedPoints}, " +
                $"sent={_sentPoints}, markedCopies={markedCopies}, acked={Interlocked.Read(ref _ackedCount)}, " +
                $"lastTarget=({finalMatchingPoint.X},{finalMatchingPoint.Y}), {LatestStatusDiag()}");
            CheckCancel(ct);
            // The command end is taken from the stopwatch before SESSION_END, so the time spent on
            // ending the session is left out of the completed batch timing.
            var continuousCommandEnd = markExecutionClock?.Elapsed ?? TimeSpan.Zero;
            // The final expected point count is armed before SESSION_END is written, and the
            // status tick read after the write is passed to both end-of-session waits.
            ArmBatchFinal(expectedConsumedPoints);
            _transport.WriteEp2Async(_proto.EncodeSessionEnd(), ct).GetAwaiter().GetResult();
            var sessionEndReportSeq = Volatile.Read(ref _statusTick);
            WaitForBatchFinalOrInactive(
                350, ct, sessionEndReportSeq);
            // Post-session fiber waits and ack completion run only when the session end was
            // confirmed.
            if (!FinishSessionEnd("continuous", ct, sessionEndReportSeq))
            {
                return false;
            }
            RunPostSessionFiberWait(fiberConfiguration, "continuous", ct);
            CompleteBatchAckSession(continuousCommandEnd, "continuous");
            Log($"[V3Boundary][continuous][after-end] copiesFed={copiesFed}, expectedPoints={expectedConsumedPoints}, " +
                $"sent={_sentPoints}, markedCopies={markedCopies}, acked={Interlocked.Read(ref _ackedCount)}, " +
                $"lastTarget=({finalMatchingPoint.X},{finalMatchingPoint.Y}), {LatestStatusDiag()}");
            Log($"[V3Cont] 连续打标完成: 共发 {copiesFed} 份。");
            return true;

            }
            catch (OperationCanceledException)
            {
                // Cancellation at any point, including during drains and renewal waits, aborts
                // immediately and returns false.
                bool canceledSafe = EmergencyAbort("continuous-cancel", exactFlushConfirmed: true);
                LogSafetyCritical(
                    $"[V3Cont] Cancelled after immediate ABORT " +
                    $"(confirmedSafeReturn={canceledSafe}; physical STOP policy is recorded in flight evidence).");
                return false;
            }
            catch (FiberExecutorNotReadyException fiberNotReady)
            {
                LastError = FormatFiberExecutorNotReady(fiberNotReady);
                // A fiber precondition failure aborts with exactFlushConfirmed false, unlike the
                // cancel and general error paths.
                bool fiberSafe = EmergencyAbort("continuous-fiber-precondition", exactFlushConfirmed: false);
                LogSafetyCritical(
                    $"[V3Cont] Fiber executor precondition failed after immediate ABORT " +
                    $"(confirmed={fiberSafe}): {fiberNotReady.Message}");
                return false;
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                bool errorSafe = EmergencyAbort("continuous-error", exactFlushConfirmed: true);
                LogSafetyCritical(
                    $"[V3Cont] Error after immediate EmergencyAbort " +
                    $"(confirmed={errorSafe}): {ex.Message}");
                LogFiberRuntime("V3.Executor.ContinuousException", fiberConfiguration, "continuous", null, ex);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false returns after the handshake,
                // validation or configuration.
                AbandonBatchAckSession();
                try { System.Threading.Thread.CurrentThread.Priority = prev; } catch { }
                StopEp4Reader();
            }
        }
    }
}

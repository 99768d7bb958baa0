/*
 * Packs streamed laser points into POINT batches and sends them to the board over EP2, while
 * keeping the firmware watchdog renewed and the board FIFO from overflowing. AddPointWithStatus
 * encodes each point into segBuf and calls SubmitBufferedSegment once the batch is full.
 * SubmitBufferedSegment waits on FIFO fill, submits through the producer commit gate, then updates
 * counters, the point trace, the flight recorder and the submitted-cycle ledger. CheckWatchdog and
 * HandleGroupRegBoundary flush the partial batch before talking to the board. The two TryPoll
 * methods turn the latest batch acknowledgement into acknowledged physical cycles and a
 * conservative age.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3
{
    internal sealed partial class V3SessionExecutor
    {
        private sealed partial class StreamingLoopState
        {
            /// <summary>
            /// Sends the points buffered in segBuf as one EP2 POINT batch, then resets the buffer.
            /// Every path that touches the board mid-stream calls this first, so buffered points
            /// keep their order.
            /// </summary>
            internal void SubmitBufferedSegment()
            {
                // An empty buffer is a no-op, so callers such as CheckWatchdog can flush without
                // checking first.
                if (segCount == 0) return;
                // The safety check runs before any waiting or submission, so an unsafe laser state
                // stops the batch before it reaches the board.
                session.ThrowIfLaserOutputUnsafe("before POINT batch submission");
                // Flow control applies only once a status report exists. It starts above
                // FifoHighWater and then waits down to FifoLowWater, which gives hysteresis
                // instead of one wait per batch.
                if (session.executor.FlowControlEnabled && session.executor._hasStatus
                    && session.executor._latestStatus.FifoFill > FifoHighWater)
                {
                    // bestFifo is the lowest fill seen so far. progressAt moves only when the fill
                    // drops below it, so a fill that holds steady or rises counts as no progress.
                    int bestFifo = session.executor._latestStatus.FifoFill;
                    DateTime progressAt = DateTime.UtcNow;
                    // The wait also ends if status stops being available. A fill that never drops
                    // for 6000 ms breaks out early, and the batch is then pushed anyway.
                    while (session.executor._hasStatus && session.executor._latestStatus.FifoFill > FifoLowWater)
                    {
                        session.ThrowIfHostWaitUnsafe("during FIFO flow-control wait");
                        Thread.Sleep(2);
                        int f = session.executor._latestStatus.FifoFill;
                        // Example: fill readings of 8000, 7990, 7990 leave progressAt at the 7990
                        // reading. If the fill stays there for 6 s, the loop exits.
                        if (f < bestFifo) { bestFifo = f; progressAt = DateTime.UtcNow; } // still consuming
                        else if ((DateTime.UtcNow - progressAt).TotalMilliseconds >= 6000.0)
                            break;
                        DateTime fcNow = DateTime.UtcNow;
                        // Renews the watchdog inside the wait when a re-handshake is flagged or 20
                        // s have passed since the last one, at most once per second. Unlike
                        // CheckWatchdog, a failure here throws TimeoutException and does not
                        // return false.
                        if (FirmwareWatchdogEnabled && (session.executor._needsReHandshake || (fcNow - lastReHandshakeUtc).TotalMilliseconds >= 20000.0) && (fcNow - lastWatchdogCheck).TotalMilliseconds >= 1000.0)
                        {
                            lastWatchdogCheck = fcNow;
                            session.executor._needsReHandshake = false;
                            if (!(session.executor.WatchdogRenewBareAck ? session.executor.RenewWatchdogBareAck(session.ct) : session.executor.PerformCryptoHandshake(session.ct)))
                            {
                                session.executor.LastError = Tr.T("Laser_WatchdogFail");
                                throw new TimeoutException(session.executor.LastError);
                            }
                            session.executor.Log($"[V3Stream] ⟳ 流控等待中看门狗续期: ✓ OK (fifo={session.executor._latestStatus.FifoFill}, sent={sentPoints})");
                            lastReHandshakeUtc = DateTime.UtcNow;
                        }
                        // The monitor heartbeat is throttled to one update every 2 s.
                        if (V3MarkMonitor.Active && (DateTime.UtcNow - lastHeartbeatUtc).TotalMilliseconds >= 2000.0)
                        {
                            lastHeartbeatUtc = DateTime.UtcNow;
                            V3MarkMonitor.SessionStatus = $"♥ 流控等待: sent={sentPoints}, {session.executor.LatestStatusDiag()}, "
                                + $"wd龄={(DateTime.UtcNow - session.executor._lastWatchdogResetUtc).TotalSeconds:F0}s, 强灌={forcedPushes}";
                        }
                    }
                    // Still above low water means the loop broke on the stall timeout. The batch
                    // is force-pushed so that the EP2 submission itself times out and produces the
                    // diagnostic. forcedPushes counts these pushes, and the log is throttled to
                    // once per second.
                    if (session.executor._hasStatus && session.executor._latestStatus.FifoFill > FifoLowWater)
                    {
                        forcedPushes++;
                        if ((DateTime.UtcNow - lastForcedLogUtc).TotalMilliseconds >= 1000.0)
                        {
                            lastForcedLogUtc = DateTime.UtcNow;
                            session.executor.Log($"[V3Stream] ★ 板卡停止消费: fifo={session.executor._latestStatus.FifoFill} 连续 {StalledIdleGraceMs}ms 无任何下降 "
                                + $"(低水位 {FifoLowWater}) — 强灌本批以触发 EP2 超时诊断, sent={sentPoints}, 强灌#{forcedPushes}");
                        }
                    }
                }
                // A batch that holds exactly MaxBatchPoints counts as full. Shorter flushes
                // (watchdog, group switch, end of stream) count as partial.
                int points = segCount;
                if (points == MaxBatchPoints) fullBatchWriteCount++; else partialBatchWriteCount++;
                int logicalPoints = segLogicalCount;
                long effectiveCycles = 0;
                // Sums the per-point physical cycles with overflow checking. This total feeds the
                // flight recorder and submittedPhysicalCycles.
                for (int i = 0; i < points; i++)
                    effectiveCycles = checked(effectiveCycles + segEffectiveCycles[i]);
                // The payload is sized to segCount points of bpp bytes each. It is not the full
                // capacity of segBuf.
                byte[] seg = CreateExactPointBatchPayload(segBuf, segCount, bpp);
                int segLen = seg.Length;
                DateTime t0 = DateTime.UtcNow;
                long submitStartedTicks = 0;
                long submitReturnedTicks = 0;
                Exception? ep2SubmissionException = null;
                try
                {
                    // The mark execution clock starts right before the first POINT submission.
                    if (markExecutionClock is null)
                    {
                        // Starts only once per session, at the first batch. The TryPoll methods
                        // measure board ages against this clock.
                        markExecutionClock = Stopwatch.StartNew();
                        session.executor.ReportMarkExecutionStarted();
                    }
                    // The executor's sent counter includes this batch before the transport call.
                    // It already counts the batch while the submit blocks, and still counts it if
                    // the submit throws.
                    Interlocked.Exchange(ref session.executor._sentPoints, sentPoints + segCount);
                    submitStartedTicks = Stopwatch.GetTimestamp();
                    try
                    {
                        // The EP2 write runs inside the producer state's commit gate. A refused
                        // commit surfaces as StreamingProducerFailureException carrying the gate's
                        // exception. That exception and cancellation propagate unchanged, while
                        // any other exception is kept and turned into a timeout below.
                        if (!session.producerState.TrySubmit(() =>
                        {
                            session.executor._transport.SubmitEp2Async(seg, session.ct).GetAwaiter().GetResult();
                        }, out Exception? submissionException))
                            throw new StreamingProducerFailureException("at the POINT submission commit gate", submissionException);
                    }
                    finally
                    {
                        // The return timestamp is taken in finally, so the flight recorder gets
                        // both ticks even when the submit throws.
                        submitReturnedTicks = Stopwatch.GetTimestamp();
                    }
                }
                catch (StreamingProducerFailureException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ep2Ex)
                {
                    // EP2 底层异常(USB 错误/包号错乱/断连)降级成超时同路径: 计数后抛出超时异常。
                    ep2SubmissionException = ep2Ex;
                }
                // flushMs is wall time around the whole submit, including the commit gate. It is
                // kept in lastFlushMs for the heartbeat text.
                var flushSpan = DateTime.UtcNow - t0;
                double flushMs = flushSpan.TotalMilliseconds;
                lastFlushMs = flushMs;
                // The batch ordinal is full plus partial writes, counted after this batch. The
                // last argument marks success with the same test used just below.
                session.flightRecorder?.RecordEp2Batch(
                    checked(fullBatchWriteCount + partialBatchWriteCount),
                    sentPoints,
                    points,
                    segLen,
                    effectiveCycles,
                    submitStartedTicks,
                    submitReturnedTicks,
                    session.channel.Count,
                    session.executor._hasStatus ? session.executor._latestStatus.FifoFill : -1,
                    traceSegPoints[0],
                    traceSegPoints[points - 1],
                    ep2SubmissionException == null && flushMs < 4500.0);

                // A transport exception, or a write that took 4500 ms or more, both count as an
                // EP2 timeout. Example: a 4600 ms write with no exception still throws
                // TimeoutException.
                if (ep2SubmissionException != null || flushMs >= 4500.0)
                {
                    // ep2Timeouts counts consecutive failures. It resets to zero on the next
                    // successful batch.
                    ep2Timeouts++;
                    // Latch immediately, before any later wrapping or logging.
                    session.ep2SubmissionFailureDetected = true;
                    string ep2Msg = $"板卡未接收点数据 (EP2 超时 #{ep2Timeouts}, {flushMs:F1}ms), 本批 {points} 点未确认送达; "
                        + $"len={segLen}B, sentBefore={sentPoints}, "
                        + $"globalIdx={globalIdx}, pointOnly={V3Protocol.PointOnlyMode}, bpp={bpp}, "
                        + $"acked={Interlocked.Read(ref session.executor._ackedCount)}";
                    // The original transport exception is attached as the inner exception when
                    // there was one.
                    throw ep2SubmissionException == null
                        ? new TimeoutException(ep2Msg)
                        : new TimeoutException(ep2Msg, ep2SubmissionException);
                }
                // Reached only on success, so the counters below move only for batches the
                // transport accepted.
                ep2Timeouts = 0;

                if (!firstBatchSubmitted)
                {
                    firstBatchSubmitted = true;
                    session.executor.ReportFirstBatchSubmitted(segCount);
                }

                // Record trace with cmdTotal = sentPoints BEFORE this batch's increment.
                session.pointTrace?.RecordBatch(traceSegPoints, 0, segCount, sentPoints,
                    session.executor._hasStatus ? session.executor._latestStatus.FifoFill : -1, flushMs, traceSegRefill);
                // Appends this batch's per-point cycles to the ledger, starting at the pre-batch
                // sentPoints offset.
                submittedTiming?.Append(
                    sentPoints,
                    segEffectiveCycles.AsSpan(0, points));
                // Once any batch acknowledgement has a timestamp, the ledger is advanced to the
                // acknowledged command count. Consumed cycles then leave the outstanding total.
                if (submittedTiming != null
                    && Interlocked.Read(ref session.executor._batchAckMonotonicTicks) > 0)
                {
                    long ackObservedCommandConsumption =
                        Interlocked.Read(ref session.executor._ackedCount);
                    submittedTiming.TryAdvanceTo(
                        ackObservedCommandConsumption,
                        out _);
                }
                // Checked addition, so an overflow of the cumulative cycle count throws instead of
                // wrapping.
                submittedPhysicalCycles =
                    checked(submittedPhysicalCycles + effectiveCycles);

                sentPoints += segCount;
                sentLogicalPoints += logicalPoints;
                // Progress is reported in logical points, clamped to int. Example: logicalTotal
                // 3,000,000,000 is shown as int.MaxValue.
                if (total > 0)
                {
                    int displayTotal = (int)Math.Min(logicalTotal, int.MaxValue);
                    int displayProgress = (int)Math.Min(sentLogicalPoints, int.MaxValue);
                    session.progressCallback?.Invoke(displayProgress, displayTotal);
                }

                // Log once the first laser-on point has been handed to the board.
                if (!firstLaserBatchLogged && firstLaserOnIndex >= 0 && firstLaserOnIndex < sentPoints)
                {
                    // EP2 is drained before the log line. The first laser-on point is logged after
                    // the transfer holding it has completed.
                    session.executor._transport.DrainEp2();
                    firstLaserBatchLogged = true;
                    session.executor.Log($"[V3Stream] 首个开光点已交板卡: index={firstLaserOnIndex}, " +
                        $"xy=({firstLaserX},{firstLaserY}), hold={firstLaserHold}cyc, " +
                        $"power={firstLaserPower}, sent={sentPoints}");
                }

                // Resetting here lets the next AddPointWithStatus write from segBuf offset 0. The
                // all-dark flag starts true again for the new batch.
                segCount = 0;
                segLogicalCount = 0;
                segAllEffectivePointsDark = true;
            }

            /// <summary>
            /// Appends one point to the current batch. logical marks points that count toward job
            /// progress and logical indexes; refill marks inserted dark dwell points. A point that
            /// fills the batch triggers an immediate submit.
            /// </summary>
            internal void AddPointWithStatus(in ILaserProtocol.V3Point p, bool logical, bool refill)
            {
                // The budget check runs before the point is added. Example: with a budget of 1000
                // and globalIdx already 1000, the point is rejected.
                if (globalIdx >= V3TrackConverter.CurrentMaxTotalPoints)
                    throw new V3TrackConverter.V3PointBudgetExceededException(
                        $"Physical streaming point budget exceeded after refill insertion: {globalIdx}.");
                // A refill point must be dark both in laser enable and in power, otherwise it is
                // rejected.
                if (refill && (p.LaserEn || p.Power != 0))
                    throw new InvalidOperationException(
                        "PREFILL_OFF_DWELL must have laser_en=false and power=0.");

                long physicalIndex = globalIdx;
                long logicalIndex = logicalIdx;
                // Laser-on statistics and the first laser-on capture use the source point p, so
                // they are recorded even when a hardware dark run blanks the emitted point.
                if (logical && p.LaserEn)
                {
                    laserOnPoints++;
                    laserOnHoldCycles += p.HoldCycles;
                    // firstLaserOnIndex is a physical index. SubmitBufferedSegment compares it
                    // with sentPoints to tell when that point has been sent.
                    if (firstLaserOnIndex < 0)
                    {
                        firstLaserOnIndex = physicalIndex;
                        firstLaserOnLogicalIndex = logicalIndex;
                        firstLaserX = p.X;
                        firstLaserY = p.Y;
                        firstLaserHold = p.HoldCycles;
                        firstLaserPower = p.Power;
                    }
                }

                // End-to-end dark modes must make no point able to emit light regardless
                // of the source gate. This includes refill, boundary dwell and frame jumps.
                var effective = p;
                if (MarkPipelineTimingLog.IsHardwareDarkRun)
                {
                    effective.LaserEn = false;
                    effective.Power = 0;
                }
                // The flag stays true only while every point placed in the batch so far is dark
                // after the override.
                segAllEffectivePointsDark &= !effective.LaserEn && effective.Power == 0;
                if (traceSegPoints != null)
                {
                    traceSegPoints[segCount] = effective;
                    if (traceSegRefill != null) traceSegRefill[segCount] = refill;
                }
                // Each point occupies bpp bytes at offset segCount * bpp. The last argument is the
                // low byte of the physical index: globalIdx 300 gives 44.
                V3Protocol.EncodePointInto(segBuf.AsSpan(segCount * bpp), in effective, (byte)(globalIdx & 0xFF));
                // Stores the physical cycles the guard computes for this point. This is the value
                // summed per batch and appended to the ledger.
                segEffectiveCycles[segCount] =
                    V3StreamingDeliveryGuard.ComputeEffectivePhysicalCycles(effective.HoldCycles);
                physicalHoldSum = checked(physicalHoldSum + effective.HoldCycles);
                lastPointX = effective.X; lastPointY = effective.Y; lastPointHold = effective.HoldCycles;
                lastPointLaser = effective.LaserEn; lastPointPower = effective.Power;
                // globalIdx counts every point, refill points included. logicalIdx counts only
                // logical points.
                globalIdx++;
                segCount++;
                if (logical) { logicalIdx++; segLogicalCount++; }

                // A batch is submitted as soon as it reaches MaxBatchPoints, so segBuf never holds
                // more than one batch.
                if (segCount >= MaxBatchPoints)
                {
                    SubmitBufferedSegment();
                }
            }

            /// <summary>
            /// Adds a logical, non-refill point.
            /// </summary>
            internal void AddPoint(in ILaserProtocol.V3Point p)
            {
                AddPointWithStatus(in p, true, false);
            }

            /// <summary>
            /// Renews the firmware watchdog when it is due and reports whether streaming may
            /// continue. It returns true when the watchdog is disabled or no renewal is needed. It
            /// returns false only after a failed renewal, once an emergency abort has been issued.
            /// </summary>
            internal bool CheckWatchdog()
            {
                if (!FirmwareWatchdogEnabled) return true;
                DateTime now = DateTime.UtcNow;
                // Rate-limits the whole check to once per second. lastWatchdogCheck moves even
                // when no renewal follows.
                if ((now - lastWatchdogCheck).TotalMilliseconds < 1000.0) return true;
                lastWatchdogCheck = now;
                if (V3MarkMonitor.Active && (now - lastHeartbeatUtc).TotalMilliseconds >= 2000.0)
                {
                    lastHeartbeatUtc = now;
                    V3MarkMonitor.SessionStatus = $"♥ 喂点: sent={sentPoints}, acked={Interlocked.Read(ref session.executor._ackedCount)}, "
                        + $"{session.executor.LatestStatusDiag()}, wd龄={(now - session.executor._lastWatchdogResetUtc).TotalSeconds:F0}s, "
                        + $"批写={lastFlushMs:F0}ms, 强灌={forcedPushes}";
                }
                // Renewal is due when a re-handshake is flagged, or proactively 20 s after the
                // last one.
                bool proactive = (now - lastReHandshakeUtc).TotalMilliseconds >= 20000.0;
                if (!session.executor._needsReHandshake && !proactive) return true;
                session.executor._needsReHandshake = false;
                session.executor.Log($"[V3Stream] ⟳ 看门狗续期 (proactive={proactive}, 距上次 {(now - lastReHandshakeUtc).TotalSeconds:F0}s)");
                // Buffered points go out before the FIFO drain and the renewal exchange.
                SubmitBufferedSegment();
                int fifoBefore = session.executor._hasStatus ? session.executor._latestStatus.FifoFill : 0;
                // Drains at least 2500 points below the current fill, but never below 1500.
                // Example: fill 6000 gives target 3500; fill 3000 gives 1500. Without status the
                // target is 1500 and the loop does not wait.
                int drainTarget = Math.Max(1500, fifoBefore - 2500);
                DateTime drainDeadline = DateTime.UtcNow.AddMilliseconds(5000.0);
                while (session.executor._hasStatus && session.executor._latestStatus.FifoFill > drainTarget && DateTime.UtcNow < drainDeadline)
                {
                    session.ThrowIfHostWaitUnsafe("while draining for watchdog renewal");
                    Thread.Sleep(3);
                }
                // The drain gives up after 5 s, and the renewal runs either way.
                if (!(session.executor.WatchdogRenewBareAck ? session.executor.RenewWatchdogBareAck(session.ct) : session.executor.PerformCryptoHandshake(session.ct)))
                {
                    session.executor.LastError = Tr.T("Laser_WatchdogFail");
                    bool confirmed = session.executor.EmergencyAbort("stream-renew-failed", true);
                    session.executor.LogSafetyCritical($"[V3Stream] Watchdog renewal failed after immediate EmergencyAbort (confirmed={confirmed}).");
                    return false;
                }
                // Updated only after a successful renewal, so a failure keeps the proactive
                // deadline expired.
                lastReHandshakeUtc = DateTime.UtcNow;
                return true;
            }

            /// <summary>
            /// Runs at a SET-count boundary where a register group change is pending. It returns
            /// true only when the laser configuration of the new group had to be written to the
            /// board.
            /// </summary>
            internal bool HandleGroupRegBoundary()
            {
                if (!perGroupRegs || pendingRegGroup < 0) return false;
                int toGroup = pendingRegGroup;
                // The pending group is cleared before validation, so an out-of-range group is
                // dropped, not retried.
                pendingRegGroup = -1; // consume; at most one group switch per *total* SET-count boundary
                // loadedRegGroup is used unchecked as an index below, so it must already hold a
                // valid group.
                if (toGroup < 0 || toGroup >= session.groupPwmPeriods.Length) return false;
                bool appliedLaserConfiguration = false;
                ushort? fromMopaPulse =
                    GetGroupMopaPulse(session.fiberConfiguration, session.groupMopaPulseParameters, loadedRegGroup);
                ushort? toMopaPulse =
                    GetGroupMopaPulse(session.fiberConfiguration, session.groupMopaPulseParameters, toGroup);
                // Board work happens only when the group changes and the PWM period, Q pulse
                // cycles or MOPA pulse differ. Otherwise only the loaded group index moves.
                if (toGroup != loadedRegGroup
                    && GroupLaserConfigurationDiffers(
                        session.groupPwmPeriods[loadedRegGroup],
                        session.groupQPulseCycles[loadedRegGroup],
                        fromMopaPulse,
                        session.groupPwmPeriods[toGroup],
                        session.groupQPulseCycles[toGroup],
                        toMopaPulse))
                {
                    // Order matters: flush the buffered points, drain EP2, and wait for the board
                    // to reach the boundary. Only then are the new registers applied, so points of
                    // the old group never run with the new settings.
                    SubmitBufferedSegment();
                    session.executor._transport.DrainEp2();
                    session.executor.RequireGroupSwitchCompletion(
                        movedBaseline,
                        pendingRegBoundaryTotal,
                        pendingRegBoundaryTimeoutMs,
                        pendingRegBoundaryX,
                        pendingRegBoundaryY,
                        session.ct,
                        $"stream group {loadedRegGroup}->{toGroup}");
                    appliedLaserConfiguration = true;
                    session.executor.ApplyGroupLaserConfiguration(
                        session.groupPwmPeriods[loadedRegGroup],
                        session.groupQPulseCycles[loadedRegGroup],
                        fromMopaPulse,
                        session.groupPwmPeriods[toGroup],
                        session.groupQPulseCycles[toGroup],
                        toMopaPulse,
                        session.laserType,
                        session.fiberConfiguration,
                        $"stream group {loadedRegGroup}->{toGroup}",
                        session.ct);
                }
                // Updated whether or not registers were written, so the next comparison starts
                // from the new group.
                loadedRegGroup = toGroup;
                return appliedLaserConfiguration;
            }
            /// <summary>
            /// Reports the acknowledged physical cycles and a conservative age for the FIFO guard.
            /// It returns false with a reason in source when no usable acknowledgement exists.
            /// </summary>
            internal bool TryPollLegacyWatchdog(out long availablePhysicalCycles, out double elapsedSinceObservationMs, out string source)
            {
                long frequency = Stopwatch.Frequency;
                long observationTicks = Stopwatch.GetTimestamp();
                fifoGuardClockObservationTicks = observationTicks;
                // Before any refill and before any laser-on point, the host clock stands in for
                // the board. Every submitted cycle counts as available, and the age is the mark
                // clock's elapsed time, or 0 before the first batch.
                if (session.fifoGuard.RefillCount == 0 && firstLaserOnIndex < 0)
                {
                    availablePhysicalCycles = submittedPhysicalCycles;
                    elapsedSinceObservationMs = markExecutionClock?.Elapsed.TotalMilliseconds ?? 0;
                    source = "initial-host-clock";
                    return true;
                }
                // Otherwise a batch acknowledgement snapshot is required. Without one, the age is
                // infinite and the call fails.
                if (!session.executor.TryGetFifoGuardBatchAckSnapshot(
                        out long ordinal,
                        out long exactSampleCommands,
                        out long exactReceiptTicks,
                        out long exactMonotonicTicks))
                {
                    availablePhysicalCycles = 0;
                    elapsedSinceObservationMs = double.PositiveInfinity;
                    source = "batch-ack-unavailable";
                    return false;
                }
                // source tells apart a missing timestamp (zero or negative), a receipt dated after
                // the observation (negative age), and a stale receipt.
                if (!IsFifoGuardAckMonotonicClockFresh(
                        true,
                        exactMonotonicTicks,
                        observationTicks,
                        frequency,
                        out double receiptAgeMs))
                {
                    availablePhysicalCycles = 0;
                    elapsedSinceObservationMs = Math.Max(0, receiptAgeMs);
                    source = exactMonotonicTicks <= 0
                        ? "batch-ack-timestamp-unavailable"
                        : receiptAgeMs < 0
                        ? $"batch-ack-clock-future-{receiptAgeMs:F1}ms"
                        : $"batch-ack-stale-{receiptAgeMs:F1}ms";
                    return false;
                }
                double observationAgeMs =
                    markExecutionClock?.Elapsed.TotalMilliseconds ?? 0;
                // Board age is the mark clock's elapsed milliseconds minus exactReceiptTicks,
                // floored at zero. Example: 1200 minus 1150 gives 50.
                double boardAgeMs =
                    Math.Max(0, observationAgeMs - exactReceiptTicks);
                double conservativeAgeMs = Math.Max(receiptAgeMs, boardAgeMs);
                // The ledger must cover the acknowledged command count. A count beyond the
                // submitted points fails with both numbers in source.
                if (submittedTiming == null
                    || !submittedTiming.TryAdvanceTo(exactSampleCommands, out availablePhysicalCycles))
                {
                    availablePhysicalCycles = 0;
                    elapsedSinceObservationMs = conservativeAgeMs;
                    source = submittedTiming == null
                        ? "outstanding-cycle-ledger-unavailable"
                        : $"batch-ack-outside-submitted-range-{exactSampleCommands}-of-{submittedTiming.SubmittedPointCount}";
                    return false;
                }
                elapsedSinceObservationMs = conservativeAgeMs;
                source = $"coherent-batch-ack-receipt-{receiptAgeMs:F3}ms-"
                    + $"board-{boardAgeMs:F3}ms";
                return true;
            }

            /// <summary>
            /// Accepts only an acknowledgement whose generation comes after the refill delivery
            /// barrier. The caller supplies the observation timestamp used for the freshness check.
            /// </summary>
            internal bool TryPollFreshPostRefillWatchdog(
                long barrierGeneration,
                long observationTicks,
                out long availablePhysicalCycles,
                out double effectiveAckAgeMilliseconds,
                out double receiptAckAgeMilliseconds,
                out double boardAckAgeMilliseconds,
                out long acceptedGeneration,
                out string source)
            {
                // All outputs start pessimistic, so every early false return leaves infinite ages
                // and zero cycles, except for acceptedGeneration.
                availablePhysicalCycles = 0;
                effectiveAckAgeMilliseconds = double.PositiveInfinity;
                receiptAckAgeMilliseconds = double.PositiveInfinity;
                boardAckAgeMilliseconds = double.PositiveInfinity;
                acceptedGeneration = 0;
                if (!session.executor.TryGetFifoGuardBatchAckSnapshot(
                        out long generation,
                        out long exactSampleCommands,
                        out long exactReceiptTicks,
                        out long exactMonotonicTicks))
                {
                    source = "post-refill-batch-ack-unavailable";
                    return false;
                }
                // acceptedGeneration is set as soon as a snapshot exists, so the caller sees it
                // even when the barrier check rejects it.
                acceptedGeneration = generation;
                if (!IsFifoGuardAckGenerationAfterDeliveryBarrier(generation, barrierGeneration))
                {
                    source = $"batch-ack-not-after-refill-delivery-{generation}-of-{barrierGeneration}";
                    return false;
                }
                if (!IsFifoGuardAckMonotonicClockFresh(
                        true,
                        exactMonotonicTicks,
                        observationTicks,
                        Stopwatch.Frequency,
                        out receiptAckAgeMilliseconds))
                {
                    source = $"post-refill-batch-ack-stale-{receiptAckAgeMilliseconds:F3}ms";
                    return false;
                }
                if (submittedTiming == null
                    || !submittedTiming.TryAdvanceTo(
                        exactSampleCommands,
                        out availablePhysicalCycles))
                {
                    source = submittedTiming == null
                        ? "post-refill-outstanding-cycle-ledger-unavailable"
                        : $"post-refill-batch-ack-outside-submitted-range-{exactSampleCommands}-of-{submittedTiming.SubmittedPointCount}";
                    return false;
                }
                // Same age rule as the legacy poll: the effective age is the larger of the receipt
                // age and the board age.
                double observationAgeMs =
                    markExecutionClock?.Elapsed.TotalMilliseconds ?? 0.0;
                boardAckAgeMilliseconds =
                    Math.Max(0.0, observationAgeMs - exactReceiptTicks);
                effectiveAckAgeMilliseconds =
                    Math.Max(receiptAckAgeMilliseconds, boardAckAgeMilliseconds);
                source = "fresh-post-refill-batch-ack";
                return true;
            }
        }
    }
}

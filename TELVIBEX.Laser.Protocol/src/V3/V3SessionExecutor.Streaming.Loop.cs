using System;
using System.Diagnostics;
using System.Threading;
using TELVIBEX.Core.Laser.Usb;
using static TELVIBEX.Laser.Protocol.V3.V3StreamingFlightRecorder;

namespace TELVIBEX.Laser.Protocol.V3
{
    internal sealed partial class V3SessionExecutor
    {
        private sealed partial class StreamingLoopState
        {
            /// <summary>
            /// Writes one producer point. A pending group switch takes effect before the first
            /// point at or after its boundary, so that point already runs with the new settings.
            /// </summary>
            internal void WriteOne(in ILaserProtocol.V3Point p)
            {
                if (perGroupRegs && pendingRegGroup >= 0 && globalIdx >= pendingRegBoundaryTotal)
                    HandleGroupRegBoundary();
                AddPoint(in p);
            }

            /// <summary>
            /// The producer's published failure, read again after the channel ended without one.
            /// </summary>
            internal Exception TakeProducerFailure() => session.producerState.ReadFailure();

            /// <summary>
            /// The input lines of the latest status frame, or null while there is no frame, the
            /// frame is older than 2 s, or its input byte is not valid.
            /// </summary>
            internal byte? GetCartridgeInputLinesBitmap()
            {
                var snapshot = Volatile.Read(ref session.executor._publishedStatus);
                if (snapshot is null || !snapshot.Status.GpioInputValid || snapshot.UtcTicks <= 0)
                    return null;
                double ageMs = (DateTime.UtcNow - new DateTime(snapshot.UtcTicks, DateTimeKind.Utc)).TotalMilliseconds;
                return ageMs >= 0 && ageMs < 2000 ? snapshot.Status.GpioIn : null;
            }

            /// <summary>
            /// True when a Points message starts a new execution cycle from a certified idle board:
            /// points were sent before, the board has acknowledged all of them, and the latest fresh
            /// status shows marking stopped with an empty FIFO. Each idle spell is entered once.
            /// </summary>
            internal bool EnterCertifiedIdleCycleContinuation()
            {
                if (sentPoints <= 0 || segCount != 0) return false;
                long acked = Interlocked.Read(ref session.executor._ackedCount);
                if (acked < sentPoints || acked == certifiedIdleAckedAt) return false;
                var snapshot = Volatile.Read(ref session.executor._publishedStatus);
                if (snapshot is null || snapshot.UtcTicks <= 0) return false;
                double ageMs = (DateTime.UtcNow - new DateTime(snapshot.UtcTicks, DateTimeKind.Utc)).TotalMilliseconds;
                if (ageMs < 0 || ageMs >= FifoGuardMaximumAckAgeMilliseconds
                    || snapshot.Status.MarkingActive || snapshot.Status.FifoFill != 0)
                    return false;
                certifiedIdleAckedAt = acked;
                session.executor.Log($"[V3Stream] certified idle before next points: sent={sentPoints}, acked={acked}, {session.executor.LatestStatusDiag()}");
                return true;
            }

            /// <summary>
            /// Lead of the points already on the board, in ms; negative infinity when no usable
            /// observation exists.
            /// </summary>
            private double ProbeGuardLead(out long availablePhysicalCycles, out double elapsedMs, out string source)
            {
                if (!TryPollLegacyWatchdog(out availablePhysicalCycles, out elapsedMs, out source))
                    return double.NegativeInfinity;
                double lead = V3StreamingDeliveryGuard.ComputeLeadMilliseconds(availablePhysicalCycles, elapsedMs);
                minimumObservedGuardLeadMilliseconds = Math.Min(minimumObservedGuardLeadMilliseconds, lead);
                return lead;
            }

            /// <summary>
            /// A laser-off refill boundary: with the FIFO guard on, the board's lead is measured
            /// here, and when it falls under the trigger, laser-off dwell points at the boundary
            /// position are inserted to restore it. Without the guard the marker writes nothing.
            /// </summary>
            internal void MaybeProcessSafeRefillBoundary(in V3StreamMsg msg)
            {
                if (!session.fifoGuardEnabled) return;
                safeBoundaryCount++;
                var settings = session.fifoGuardSettings;
                // Points resuming after an idle board must reach the transition lead.
                double requiredLead = certifiedIdleRestartPending
                    ? settings.TransitionGuardLeadMilliseconds
                    : settings.RefillTriggerLeadMilliseconds;
                double lead = ProbeGuardLead(out long available, out double elapsedMs, out string source);
                session.flightRecorder?.RecordGuard(EventKind.GuardProbe, leadBeforeMilliseconds: lead,
                    success: double.IsFinite(lead));
                if (lead >= requiredLead)
                {
                    safeBoundaryNoFlushCount++;
                    certifiedIdleRestartPending = false;
                    return;
                }
                // Buffered points count toward the lead only once they are on the board.
                safeBoundaryLowLeadFlushCount++;
                SubmitBufferedSegment();
                session.executor._transport.DrainEp2();
                lead = ProbeGuardLead(out available, out elapsedMs, out source);
                if (lead >= requiredLead)
                {
                    safeBoundaryRecoveredAfterFlushCount++;
                    certifiedIdleRestartPending = false;
                    return;
                }
                if (!double.IsFinite(lead))
                {
                    // Without an observation no refill can be planned.
                    session.executor.Log($"[V3Stream][FIFO-GUARD] boundary #{safeBoundaryCount} unmeasured ({source}); no refill.");
                    session.flightRecorder?.RecordGuard(EventKind.GuardFailure, success: false);
                    certifiedIdleRestartPending = false;
                    return;
                }
                long observationTicks = fifoGuardClockObservationTicks;
                double ElapsedSinceObservationMs() =>
                    (Stopwatch.GetTimestamp() - observationTicks) * 1000.0 / Stopwatch.Frequency;

                // One packet per planned action, until a plan reaches its target or nothing more
                // can be planned. Each plan starts from the linear lead left by the packets before.
                long delivered = 0;
                int packets = 0;
                int refillPoints = 0;
                while (true)
                {
                    double limitMs = session.fifoGuardInitialOnly
                        ? 90.0
                        : V3StreamingDeliveryGuard.ComputeProductionAdaptiveTotalLimitMilliseconds(
                            submittedPhysicalCycles, session.fifoGuard.TotalRefillPhysicalCycles);
                    var plan = session.fifoGuard.PlanRefill(
                        checked(available + delivered), elapsedMs + ElapsedSinceObservationMs(), limitMs);
                    session.flightRecorder?.RecordGuard(EventKind.GuardPlan,
                        leadBeforeMilliseconds: plan.LeadBeforeMilliseconds,
                        plannedLeadMilliseconds: plan.LeadAfterMilliseconds,
                        packetOrdinal: packets,
                        deliveredCycles: plan.PlannedPhysicalCycles,
                        success: plan.HasRefill);
                    if (!plan.HasRefill)
                    {
                        if (MustAbortAfterFifoGuardBudgetExhausted(session.fifoGuardSham, session.fifoGuardInitialOnly,
                                plan.LeadBeforeMilliseconds, session.fifoGuard.IsBudgetExhausted(limitMs)))
                            throw new TimeoutException(
                                $"FIFO guard refill budget exhausted with lead {plan.LeadBeforeMilliseconds:F1} ms ({source}).");
                        break;
                    }
                    double continuity = ComputeFifoGuardLinearLeadMilliseconds(lead, delivered, ElapsedSinceObservationMs());
                    minimumRefillContinuityLeadMilliseconds = Math.Min(minimumRefillContinuityLeadMilliseconds, continuity);
                    if (MustAbortBeforeFifoGuardRefillDelivery(session.fifoGuardSham, firstLaserOnIndex >= 0,
                            continuity, certifiedIdleRestartPending, packets))
                    {
                        postRefillContinuityFailureCount++;
                        session.flightRecorder?.RecordGuard(EventKind.GuardFailure,
                            continuityBeforeMilliseconds: continuity, packetOrdinal: packets, success: false);
                        throw new TimeoutException(
                            $"FIFO guard lead ran out before refill delivery ({continuity:F1} ms).");
                    }

                    long refillStart = globalIdx;
                    var holds = plan.GetHoldCycles(session.fifoGuardSham);
                    for (int i = 0; i < holds.Count; i++)
                    {
                        var dwell = ILaserProtocol.V3Point.Jump(msg.X, msg.Y, holds[i]);
                        AddPointWithStatus(in dwell, false, true);
                        delivered += V3StreamingDeliveryGuard.ComputeEffectivePhysicalCycles(holds[i]);
                    }
                    refillPoints += holds.Count;
                    lock (session.refillProgressLock)
                    {
                        session.refillPhysicalRanges.Add((refillStart, globalIdx));
                    }
                    SubmitBufferedSegment();
                    session.executor._transport.DrainEp2();
                    packets++;
                    double continuityAfter = ComputeFifoGuardLinearLeadMilliseconds(lead, delivered, ElapsedSinceObservationMs());
                    minimumRefillContinuityLeadMilliseconds = Math.Min(minimumRefillContinuityLeadMilliseconds, continuityAfter);
                    session.flightRecorder?.RecordGuard(EventKind.GuardPacketDelivered,
                        continuityBeforeMilliseconds: continuity,
                        continuityAfterMilliseconds: continuityAfter,
                        packetOrdinal: packets,
                        deliveredCycles: delivered);
                    if (!plan.WasLimited) break;
                    // A limited plan that the remaining budget cannot follow up ends the refill
                    // short of its target.
                    if (session.fifoGuard.IsBudgetExhausted(limitMs))
                    {
                        if (MustAbortAfterLimitedFifoGuardRefill(
                                session.fifoGuardSham, session.fifoGuardInitialOnly, plan.LeadAfterMilliseconds))
                            throw new TimeoutException(
                                $"FIFO guard refill limited to {plan.LeadAfterMilliseconds:F1} ms of lead ({source}).");
                        break;
                    }
                }
                if (packets == 0)
                {
                    certifiedIdleRestartPending = false;
                    return;
                }
                // The delivery barrier, taken once the refill is drained to the board: only
                // acknowledgements newer than this generation may measure it.
                long barrierGeneration = session.executor.TryGetFifoGuardBatchAckSnapshot(
                    out long generation, out _, out _, out _) ? generation : 0;
                session.flightRecorder?.RecordGuard(EventKind.GuardBarrier, barrierGeneration: barrierGeneration);
                // The refill is measured by the first acknowledgement after the barrier, waited
                // for at most FifoGuardFreshAckWaitMilliseconds; without one the linear estimate
                // stands alone.
                postRefillMeasurementCount++;
                bool fresh = false;
                long outstanding = 0;
                double effectiveAgeMs = double.PositiveInfinity;
                long waitUntil = Stopwatch.GetTimestamp()
                    + FifoGuardFreshAckWaitMilliseconds * Stopwatch.Frequency / 1000;
                while (true)
                {
                    fresh = TryPollFreshPostRefillWatchdog(barrierGeneration, Stopwatch.GetTimestamp(),
                        out outstanding, out effectiveAgeMs, out _, out _, out _, out source);
                    if (fresh || Stopwatch.GetTimestamp() >= waitUntil) break;
                    session.ThrowIfHostWaitUnsafe("while waiting for the post-refill acknowledgement");
                    Thread.Sleep(1);
                }
                double linear = ComputeFifoGuardLinearLeadMilliseconds(lead, delivered, ElapsedSinceObservationMs());
                double measured = linear;
                if (fresh)
                    measured = ComputeMeasuredPostRefillLeadMilliseconds(
                        V3StreamingDeliveryGuard.CyclesToMilliseconds(outstanding) - effectiveAgeMs, linear);
                else
                    postRefillFreshAckFailureCount++;
                minimumMeasuredPostRefillLeadMilliseconds = Math.Min(minimumMeasuredPostRefillLeadMilliseconds, measured);
                bool abort = MustAbortAfterMeasuredFifoGuardRefill(session.fifoGuardSham, session.fifoGuardInitialOnly, measured);
                session.flightRecorder?.RecordGuard(abort ? EventKind.GuardFailure : EventKind.GuardRelease,
                    measuredLeadMilliseconds: measured,
                    effectiveAckAgeMilliseconds: effectiveAgeMs,
                    barrierGeneration: barrierGeneration,
                    deliveredCycles: delivered,
                    success: !abort);
                session.executor.Log($"[V3Stream][FIFO-GUARD] refill #{session.fifoGuard.RefillCount}: lead {lead:F1} ms, "
                    + $"{packets} packets, {refillPoints} points / {delivered} cyc, measured {measured:F1} ms ({source}).");
                if (abort)
                {
                    postRefillMeasuredLeadFailureCount++;
                    throw new TimeoutException(
                        $"FIFO guard lead after refill is {measured:F1} ms ({source}).");
                }
                certifiedIdleRestartPending = false;
            }
        }
    }
}

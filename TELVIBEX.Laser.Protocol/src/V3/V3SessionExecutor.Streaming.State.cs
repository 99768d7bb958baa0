using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3
{
    internal sealed partial class V3SessionExecutor
    {
        /// <summary>
        /// What one streaming session shares with its loop state: the executor, the token, the
        /// session's inputs and sinks, and the two checks its waits run.
        /// </summary>
        private sealed class StreamingSessionScope
        {
            internal V3SessionExecutor executor;
            internal CancellationToken ct;
            internal BlockingCollection<V3StreamMsg> channel;
            internal V3StreamingProducerState producerState;
            internal Action<int, int> progressCallback;
            internal V3PointTraceWriter pointTrace;
            internal V3StreamingFlightRecorder flightRecorder;
            // Latched by the first failed or slow EP2 batch, before any wrapping of the failure.
            internal bool ep2SubmissionFailureDetected;
            internal uint[] groupPwmPeriods;
            internal uint[] groupQPulseCycles;
            internal ushort[] groupMopaPulseParameters;
            internal V3FiberSessionConfig fiberConfiguration;
            internal byte laserType;
            internal V3StreamingDeliveryGuard fifoGuard;
            internal V3StreamingDeliveryGuardSettings fifoGuardSettings;
            internal bool fifoGuardEnabled;
            internal bool fifoGuardSham;
            internal bool fifoGuardInitialOnly;
            // Physical index ranges of inserted refill points; written under refillProgressLock.
            internal object refillProgressLock;
            internal List<(long Start, long End)> refillPhysicalRanges;

            /// <summary>
            /// Laser-output safety: cancellation, a latched batch protocol fault or alarm, and the
            /// caller's safety-stop request all end the session here.
            /// </summary>
            internal void ThrowIfLaserOutputUnsafe(string context)
            {
                executor.ThrowIfCancellationOrTerminalFault(ct);
                bool safetyStop;
                // A failing callback counts as a safety request.
                try { safetyStop = executor.IsSafetyStopRequested?.Invoke() == true; }
                catch { safetyStop = true; }
                if (safetyStop)
                {
                    executor.LastError ??= $"Safety stop requested {context}.";
                    throw new OperationCanceledException(executor.LastError);
                }
            }

            /// <summary>
            /// The check run on every pass of a host-side wait: laser-output safety first, then
            /// transport health, since the wait depends on status frames still arriving.
            /// </summary>
            internal void ThrowIfHostWaitUnsafe(string context)
            {
                ThrowIfLaserOutputUnsafe(context);
                ThrowIfTransportFailed(context);
            }

            /// <summary>
            /// The device must still be open, its EP4 status reader running, and no EP2 batch may
            /// have failed.
            /// </summary>
            internal void ThrowIfTransportFailed(string context)
            {
                string failure = !executor._transport.IsOpen
                    ? "USB transport is no longer open"
                    : ep2SubmissionFailureDetected
                    ? "an EP2 point batch was not accepted"
                    : executor._ep4ReaderThread?.IsAlive != true
                    ? "the EP4 status reader has stopped"
                    : null;
                if (failure is null) return;
                executor.LastError ??= $"Transport failed {context}: {failure}.";
                throw new InvalidOperationException(executor.LastError);
            }
        }

        private sealed partial class StreamingLoopState
        {
            internal readonly StreamingSessionScope session;

            // Point batch being assembled.
            internal int bpp;
            internal int MaxBatchPoints;
            internal byte[] segBuf;
            internal ILaserProtocol.V3Point[] traceSegPoints;
            internal bool[] traceSegRefill;
            internal long[] segEffectiveCycles;
            internal int segCount;
            internal int segLogicalCount;
            internal bool segAllEffectivePointsDark = true;

            // Physical counts include refill points; logical counts only producer points.
            internal long globalIdx;
            internal long logicalIdx;
            internal long sentPoints;
            internal long sentLogicalPoints;
            internal long total = -1;
            internal long logicalTotal = -1;
            internal long physicalHoldSum;
            internal long submittedPhysicalCycles;
            internal V3OutstandingCycleLedger submittedTiming;
            internal long laserOnPoints;
            internal long laserOnHoldCycles;
            internal long firstLaserOnIndex = -1;
            internal long firstLaserOnLogicalIndex = -1;
            internal ushort firstLaserX;
            internal ushort firstLaserY;
            internal uint firstLaserHold;
            internal byte firstLaserPower;
            internal ushort lastPointX;
            internal ushort lastPointY;
            internal uint lastPointHold;
            internal bool lastPointLaser;
            internal byte lastPointPower;
            internal bool firstLaserBatchLogged;
            internal bool firstBatchSubmitted;
            internal Stopwatch markExecutionClock;

            // Flow control and EP2 accounting.
            internal int FifoHighWater;
            internal int FifoLowWater;
            internal int ep2Timeouts;
            internal long fullBatchWriteCount;
            internal long partialBatchWriteCount;
            internal double lastFlushMs;
            internal int forcedPushes;
            internal DateTime lastHeartbeatUtc = DateTime.MinValue;
            internal DateTime lastForcedLogUtc = DateTime.MinValue;
            internal DateTime lastReHandshakeUtc = DateTime.UtcNow;
            internal DateTime lastWatchdogCheck = DateTime.UtcNow;

            // Group register switching.
            internal bool perGroupRegs;
            internal int loadedRegGroup;
            internal int movedBaseline;
            internal int pendingRegGroup = -1;
            internal long pendingRegBoundaryTotal;
            internal int pendingRegBoundaryTimeoutMs = 8000;
            internal ushort? pendingRegBoundaryX;
            internal ushort? pendingRegBoundaryY;

            // FIFO guard accounting.
            internal long fifoGuardClockObservationTicks;
            internal bool certifiedIdleRestartPending;
            internal long safeBoundaryCount;
            internal long safeBoundaryNoFlushCount;
            internal long safeBoundaryLowLeadFlushCount;
            internal long safeBoundaryRecoveredAfterFlushCount;
            internal double minimumObservedGuardLeadMilliseconds = double.PositiveInfinity;
            internal long postRefillMeasurementCount;
            internal long postRefillFreshAckFailureCount;
            internal long postRefillContinuityFailureCount;
            internal long postRefillMeasuredLeadFailureCount;
            internal double minimumMeasuredPostRefillLeadMilliseconds = double.PositiveInfinity;
            internal double minimumRefillContinuityLeadMilliseconds = double.PositiveInfinity;

            // Idle-cycle bookkeeping: the acknowledged count at the last certified idle entry.
            private long certifiedIdleAckedAt = -1;

            internal StreamingLoopState(StreamingSessionScope scope)
            {
                session = scope;
            }
        }
    }
}

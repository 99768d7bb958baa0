/*
 * Guards and helpers for a V3 laser marking session. Before a start, they check whether adjacent
 * fiber groups may share one session. After SESSION_START, they read back configuration registers,
 * wait for a stable moved_cnt baseline and check POINT_INTEGRITY. They also drive the STOP and
 * red-pointer GPIOs and run a rotary axis inside an active session: the accumulated command angle
 * becomes absolute pulses, the move is split into segments, and the FPGA half-period register is
 * rewritten every few milliseconds from a host-side ramp model until the status register reports
 * idle. Every register read here treats uint.MaxValue as a failed read, and most waits pass
 * through CheckCancel, which enforces cancellation, latched faults, alarms and the soft pause
 * gate.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3
{
    internal sealed partial class V3SessionExecutor
    {
        /// <summary>
        /// Returns false, and sets LastError, at the first pair of adjacent groups that
        /// V3FiberProfileCatalog says needs its own session. The groups are walked in order 0→1,
        /// 1→2, and so on. Returning true means the whole batch may run under one SESSION_START.
        /// </summary>
        private bool ValidateSingleSessionFiberTransitions(
            V3FiberSessionConfig? configuration,
            uint[] groupPwmPeriods,
            ushort[]? groupMopaPulseParameters,
            bool perGroupRegs,
            string context)
        {
            // The check is skipped when there is no fiber configuration, when it does not apply,
            // or when registers are not set per group. In those cases nothing can change between
            // groups inside a session.
            if (configuration == null || !configuration.Applies || !perGroupRegs)
                return true;

            // A null period array gives a count of zero, so the loop never runs and the method
            // returns true.
            int groupCount = groupPwmPeriods?.Length ?? 0;
            for (int groupIndex = 1; groupIndex < groupCount; groupIndex++)
            {
                // MOPA pulse values are compared only when there is exactly one per group.
                // Otherwise both sides are null, so they compare equal and only a frequency change
                // can force a boundary.
                ushort? pulse0 =
                    groupMopaPulseParameters != null &&
                    groupMopaPulseParameters.Length == groupCount
                        ? groupMopaPulseParameters[groupIndex - 1]
                        : null;
                ushort? pulse1 =
                    groupMopaPulseParameters != null &&
                    groupMopaPulseParameters.Length == groupCount
                        ? groupMopaPulseParameters[groupIndex]
                        : null;
                // The two flags below only feed the log message. Whether the session is blocked is
                // decided by the catalog call that follows.
                bool frequencyChanged =
                    configuration.RequiresSessionBoundaryForFrequencyChange &&
                    groupPwmPeriods[groupIndex] != groupPwmPeriods[groupIndex - 1];
                bool mopaChanged =
                    configuration.RequiresSessionBoundaryForMopaChange &&
                    pulse0 != pulse1;
                if (!V3FiberProfileCatalog.RequiresSessionBoundary(
                        configuration,
                        groupPwmPeriods[groupIndex - 1],
                        groupPwmPeriods[groupIndex],
                        pulse0,
                        pulse1))
                {
                    continue;
                }

                LastError = TELVIBEX.Resources.Localization.Tr.T(
                    "Laser_FiberSessionBoundaryRequired");
                Log(
                    $"[V3Executor] {context}: model={configuration.ModelName}, " +
                    $"group={groupIndex - 1}->{groupIndex}, frequencyChanged={frequencyChanged}, " +
                    $"mopaPulseChanged={mopaChanged}; SESSION_START blocked.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the STOP GPIO frame on EP2 and notifies _onStopOutputWritten. When normalRun is
        /// false it returns before anything is sent. Because of that, the encoded emergency flag
        /// passed on is false on every path that reaches the write.
        /// </summary>
        private void SetStopOutput(bool normalRun, CancellationToken ct)
        {
            if (!normalRun)
                return;

            var bEmergencyStopActive = !normalRun;
            var out5 = _proto.EncodeStop(bEmergencyStopActive);

            // This is a blocking wait on the async EP2 write. Any transport exception propagates
            // to the caller before the callback or the safety log runs.
            _transport.WriteEp2Async(out5, ct).GetAwaiter().GetResult();

            if (normalRun)
            {
                // Exceptions from the listener are swallowed so that a faulty observer cannot stop
                // the safety log line from being written.
                try { _onStopOutputWritten?.Invoke(bEmergencyStopActive); }
                catch { }
            }
            LogSafetyCritical(
                $"[V3Executor] STOP GPIO {5} " +
                $"{(normalRun ? "SET(normal)" : "RELEASE(stop)")} sent.");
        }

        /// <summary>
        /// Sends a red-pointer-off frame after an emergency abort. It returns true only when the
        /// EP2 write completed without throwing. Failures are logged and reported as false, never
        /// thrown, so the abort path can continue.
        /// </summary>
        private bool TryReleaseRedPointerAfterAbort(string context)
        {
            try
            {
                // CancellationToken.None is used because the abort has usually already cancelled
                // the session token. The release frame must still go out.
                _transport
                    .WriteEp2Async(_proto.EncodeRedPointer(false), CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                try { _onRedPointerOutputWritten?.Invoke(false); } catch { }
                LogSafetyCritical(
                    $"[V3] EmergencyAbort({context}) REDPT GPIO " +
                    $"{4} RELEASE sent after ABORT.");
                return true;
            }
            catch (Exception ex)
            {
                LogSafetyCritical(
                    $"[V3] EmergencyAbort({context}) REDPT RELEASE failed after ABORT: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs two phases before any POINT is sent. First it waits until the REG_READ response
        /// stream has been quiet. Then it samples moved_cnt (0x5B) until three reads in a row
        /// agree. It returns the low 16 bits of that register as the baseline and throws
        /// TimeoutException if either phase fails.
        /// </summary>
        private int ReadStableMovedBaselineAfterSessionStartOrThrow(string context, CancellationToken ct)
        {
            // _regReadResponseTick is treated as a generation counter. Any change means a register
            // response arrived, and the quiet timer restarts.
            int barrierGeneration = Volatile.Read(ref _regReadResponseTick);
            long queueQuietSince = Environment.TickCount64;
            // Quiet means 30 ms with no new response, and the wait gives up after 300 ms overall.
            // For example, if responses keep arriving every 20 ms, the quiet window never reaches
            // 30 ms and the timeout below is thrown.
            long queueBarrierDeadline = queueQuietSince + 300;
            while (Environment.TickCount64 < queueBarrierDeadline)
            {
                CheckCancel(ct);
                int latestGeneration = Volatile.Read(ref _regReadResponseTick);
                if (latestGeneration != barrierGeneration)
                {
                    barrierGeneration = latestGeneration;
                    queueQuietSince = Environment.TickCount64;
                }
                else if (Environment.TickCount64 - queueQuietSince >= 30)
                    break;
                Thread.Sleep(2);
            }
            // This re-check separates a real quiet exit from the loop simply running out of time
            // at the deadline.
            if (Environment.TickCount64 - queueQuietSince < 30)
            {
                throw new TimeoutException(
                    $"REG_READ response queue did not settle before moved_cnt baseline for {context}; no POINT was submitted.");
            }
            // The integrity flags must be clear before a baseline is taken. Otherwise the count
            // would be based on a frame stream that has already desynced.
            EnsurePointIntegrityClear($"after {context} start / REG_READ barrier", ct);

            uint? lastRawMoved = null;
            int stableMovedSampleCount = 0;
            // There are at most nine reads. A failed read resets the run of matching samples, and
            // a changed value restarts the count at one. Example: reads A, B, B, B give a baseline
            // on attempt 4.
            for (int attempt = 1; attempt <= 9; attempt++)
            {
                CheckCancel(ct);
                uint rawMoved = ReadRegister(
                    0x5B, ct, timeoutMs: 2000);
                if (rawMoved == uint.MaxValue)
                {
                    lastRawMoved = null;
                    stableMovedSampleCount = 0;
                    Thread.Sleep(10);
                    continue;
                }
                if (lastRawMoved.HasValue && lastRawMoved.Value == rawMoved)
                    stableMovedSampleCount++;
                else
                    stableMovedSampleCount = 1;
                if (stableMovedSampleCount >= 3)
                {
                    // Only the low 16 bits are the moved count. The upper half of 0x5B is the ack
                    // counter, as ReadCensus also splits it.
                    int baseline = (int)(rawMoved & 0xFFFF);
                    Log($"[V3Executor] stable moved_cnt baseline after SESSION_START " +
                        $"for {context}: {baseline}, raw=0x{rawMoved:X8} " +
                        $"(attempt={attempt}, samples={stableMovedSampleCount}).");
                    return baseline;
                }
                if (lastRawMoved.HasValue && lastRawMoved.Value != rawMoved)
                {
                    Log($"[V3Executor] moved_cnt baseline changed while settling {context}: " +
                        $"0x{lastRawMoved.Value:X8}->0x{rawMoved:X8}; resampling.");
                }
                lastRawMoved = rawMoved;
                Thread.Sleep(5);
            }

            throw new TimeoutException(
                $"Unable to obtain a stable moved_cnt baseline after SESSION_START for {context}; no POINT was submitted.");
        }

        /// <summary>
        /// Reads POINT_INTEGRITY (0x5C), retrying once after 20 ms if the read fails. It throws
        /// TimeoutException when both reads fail and InvalidOperationException when either of the
        /// low two flag bits is set.
        /// </summary>
        private void EnsurePointIntegrityClear(string context, CancellationToken ct)
        {
            uint integrity = ReadRegister(
                0x5C, ct, timeoutMs: 2000);
            if (integrity == uint.MaxValue)
            {
                Thread.Sleep(20);
                integrity = ReadRegister(
                    0x5C, ct, timeoutMs: 2000);
            }
            if (integrity == uint.MaxValue)
                throw new TimeoutException(
                    $"Unable to read POINT_INTEGRITY {context}.");
            // Bit 0 is reported as a header error and bit 1 as a sequence error. Higher bits are
            // ignored by this check.
            uint flags = integrity & 3u;
            if (flags != 0)
                throw new InvalidOperationException(
                    $"POINT_INTEGRITY {context}: value=0x{integrity:X8}, " +
                    $"headerError={(flags & 1u) != 0}, " +
                    $"sequenceError={(flags & 2u) != 0}.");
        }

        /// <summary>
        /// Post-start register read-back. EP2 writes are fire-and-forget, so a dropped/garbled
        /// REGW — or one the FPGA ignores while SESSION_ARMED/EXECUTING (cfg_writable=0) — would
        /// go unnoticed and the whole batch would burn with the OLD pwm/flags. This makes that
        /// failure visible. Returns false if any critical register didn't take the intended value.
        /// </summary>
        private bool VerifyConfigRegs(uint pwm, byte laserType, uint q, bool qApplies,
            uint flags, CancellationToken ct)
        {
            // The local function R captures allOk and clears it on any mismatch. The interpolated
            // string below evaluates the R calls left to right, so registers are checked in the
            // order pwm, q, laser type, flags.
            bool allOk = true;

            // Makes up to three reads. After each of the first two mismatches it re-sends the
            // intended REGW and reads again. It returns a log fragment and leaves allOk false if
            // the third read still differs or fails.
            string R(byte addr, uint want, string name)
            {
                uint got = uint.MaxValue;
                for (int tries = 0; tries < 3; tries++)
                {
                    got = ReadRegister(addr, ct, timeoutMs: 2000);
                    if (got == want)
                        return tries == 0 ? $"{name}=OK({want})"
                                          : $"{name}=重写{tries}次后OK({want})";
                    if (tries < 2)
                        SendRegWrite(addr, want, ct);   // REGW 未落地 → 补发再读
                }
                allOk = false;
                return got == uint.MaxValue
                    ? $"{name}=失败(读回超时,期望{want})"
                    : $"{name}=失败(读{got},期望{want})";
            }

            string line;
            try
            {
                // When qApplies is false, register 0x12 is neither read nor rewritten, and it
                // cannot fail the check.
                line = $"{R(0x10, pwm, "pwm0x10")}  " +
                       $"{(qApplies ? R(0x12, q, "q0x12") : "q0x12=不适用")}  " +
                       $"{R(0x14, laserType, "laser0x14")}  " +
                       $"{R(0x20, flags, "flags0x20")}";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { allOk = false; line = $"校验异常: {ex.Message}"; }

            if (!allOk)
                LastError = TELVIBEX.Resources.Localization.Tr.T("V3_CriticalRegistersNotApplied");
            Log($"[V3Executor] cfg-verify: {line}");
            return allOk;
        }

        /// <summary>
        /// Formats bytes as space-separated hex pairs for logs, for example { 0x01, 0xA2 } becomes
        /// "01 A2".
        /// </summary>
        private static string HexBytes(byte[]? bytes)
        {
            if (bytes == null)
                return "<null>";
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Moves the rotary axis by angleDeg relative to the accumulated command angle while a
        /// marking session stays open. The ref values cmdAngleDeg and posPulses are the caller's
        /// running position. They are committed only after every segment has been confirmed, so an
        /// exception leaves them at their old values.
        /// </summary>
        private void RotateAxisInsideActiveSession(
            double angleDeg,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config,
            ref double cmdAngleDeg,
            ref long posPulses,
            CancellationToken ct)
        {
            CheckCancel(ct);
            if (config == null)
                throw new InvalidOperationException("Rotary config is required for segmented rotary marking.");

            double pulsesPerRev = RotaryPulsesPerRev(config);
            double newCmdAngleDeg = cmdAngleDeg + angleDeg;
            // The target is computed from the total commanded angle, not from the increment, so
            // rounding does not build up. Example: with 6400 pulses per revolution, each 0.01°
            // step is 0.18 pulses. The first two calls round to 0 pulses, and the third reaches
            // 0.03°, which rounds to 1 pulse.
            long targetPosPulses = RotaryAngleToAbsolutePulses(newCmdAngleDeg, config);
            long deltaPulseSigned = targetPosPulses - posPulses;
            var sw = Stopwatch.StartNew();
            Log($"[V3RotaryInSession] move request: angle={angleDeg:F9}deg, cmdAngle={cmdAngleDeg:F9}->{newCmdAngleDeg:F9}, " +
                $"ppr={pulsesPerRev:F6}, pos={posPulses}, target={targetPosPulses}, deltaPulses={deltaPulseSigned}");
            // When no whole pulse is due, the command angle still advances. The fraction carries
            // into the next call instead of being lost.
            if (deltaPulseSigned == 0)
            {
                cmdAngleDeg = newCmdAngleDeg;
                Log("[V3RotaryInSession] skipped: accumulated delta is less than one pulse.");
                return;
            }

            bool forward = deltaPulseSigned >= 0;
            // InvertDirection flips only the direction bit sent to the FPGA. forward and the pulse
            // arithmetic stay in logical terms.
            bool fpgaDir = config.InvertDirection ? !forward : forward;
            uint pulses = (uint)Math.Min(Math.Abs(deltaPulseSigned), uint.MaxValue);
            double estimatedMoveMs = RotaryEstimateMoveMilliseconds((double)pulses, config);
            Log($"[V3RotaryInSession] move plan: forward={forward}, fpgaDir={fpgaDir}, totalPulses={pulses}, " +
                $"startSpeed={config.StartSpeed:F3}, minSpeed={config.MinSpeed:F3}, runSpeed={config.RunSpeed:F3}, maxSpeed={config.MaxSpeed:F3}, " +
                $"accelMs={config.AccelTime:F3}, decelMs={config.DecelTime:F3}, settleMs={config.SettleTimeMs}, estimatedMoveMs={estimatedMoveMs:F1}");

            uint remainingPulses = pulses;
            uint grandTotalEmitted = 0;

            // The move is split into chunks of at most RotaryPulsesPerSegmentMax pulses. The total
            // and the pulses emitted so far are passed on, so each segment's ramp continues the
            // single profile planned for the whole move.
            while (remainingPulses > 0)
            {
                CheckCancel(ct);
                uint segPulses = Math.Min(remainingPulses, RotaryPulsesPerSegmentMax);
                RunRotarySegmentInsideActiveSession(fpgaDir, segPulses, pulses, grandTotalEmitted, config, ct);
                remainingPulses -= segPulses;
                grandTotalEmitted += segPulses;
            }

            posPulses = targetPosPulses;
            cmdAngleDeg = newCmdAngleDeg;
            Log($"[V3RotaryInSession] committed: cmdAngle={cmdAngleDeg:F9}, posPulses={posPulses}, " +
                $"motionElapsedMs={sw.ElapsedMilliseconds}, estimatedMoveMs={estimatedMoveMs:F1}");

            // The settle delay runs after the position is committed and goes through CheckCancel,
            // so a pause or cancel can interrupt it.
            if (config.SettleTimeMs > 0)
            {
                Log($"[V3RotaryInSession] settling {config.SettleTimeMs}ms.");
                SleepWithCancel(config.SettleTimeMs, ct);
            }
            Log($"[V3RotaryInSession] move completed: totalElapsedMs={sw.ElapsedMilliseconds}, settleMs={config.SettleTimeMs}");
        }

        /// <summary>
        /// Runs one segment. It writes the start speed (0x40) and then the move command (0x41),
        /// then ramps the speed open-loop from a host estimate of pulses emitted. Completion is
        /// confirmed only when status register 0x42 reports not busy, and the method throws if that
        /// is not seen within RotaryDoneConfirmTimeoutMs.
        /// </summary>
        private void RunRotarySegmentInsideActiveSession(
            bool dir,
            uint segPulses,
            double grandTotal,
            double doneBase,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config,
            CancellationToken ct)
        {
            var profile = RotaryMotionProfile(config);

            double startPps = profile.startPps;
            uint startHp = RotarySpeedToHalfPeriod(startPps);
            double estimatedSegMs = RotaryEstimateMoveMilliseconds((double)segPulses, config);
            Log($"[V3RotaryInSession] REG speed start: hp={startHp}, freq={RotaryHalfPeriodToFreq(startHp):F3}pps, " +
                $"estimatedSegMs={estimatedSegMs:F1}, frame={HexBytes(_proto.EncodeRegWrite(0x40, startHp))}");
            // The start half-period is written before the move command, so the first pulses run at
            // the profile's start speed.
            SendRegWrite(0x40, startHp, ct);

            // The top bit carries the direction and the low 23 bits carry the pulse count.
            uint moveArg = ((dir ? 0x80000000u : 0) | (segPulses & 0x7FFFFF));
            SendRegWrite(0x41, moveArg, ct);
            Log($"[V3RotaryInSession] REG move: dir={dir}, pulses={segPulses}, value=0x{moveArg:X8}, startHp={startHp}, startFreq={RotaryHalfPeriodToFreq(startHp):F3}pps");
            ProbeRotaryStartInsideActiveSession(segPulses, startPps, ct);

            var sw = Stopwatch.StartNew();
            double done = 0;
            double cur = startPps;
            long prevMs = 0;
            int pollN = 0;
            bool doneOK = false;

            // Each pass of about 6 ms estimates the progress as the current speed times the
            // elapsed time, capped at segPulses. It then asks RotaryVelocityAt for the speed at
            // that point in the whole move and writes the matching half-period.
            while (done < segPulses)
            {
                CheckCancel(ct);
                SleepWithCancel(6, ct);
                long now = sw.ElapsedMilliseconds;
                double dtSec = Math.Max(0, now - prevMs) / 1000.0;
                prevMs = now;
                done += cur * dtSec;
                if (done > segPulses)
                    done = segPulses;
                cur = RotaryVelocityAt(doneBase + done, grandTotal, config);
                uint hp = RotarySpeedToHalfPeriod(cur);
                SendRegWrite(0x40, hp, ct);

                pollN++;
                // The status register is read only every RotaryStatusPollEvery passes, which keeps
                // register reads off most ramp iterations. A not-busy status ends the ramp early.
                if (pollN % RotaryStatusPollEvery == 0 &&
                    TryReadRotaryStatus(ct, out bool busy, out uint rem))
                {
                    if (!busy)
                    {
                        Log($"[V3RotaryInSession] ramp status done: elapsed={sw.ElapsedMilliseconds}ms, remaining={rem}, doneEst={done:F1}/{segPulses}");
                        doneOK = true;
                        break;
                    }
                }
            }

            // Once the estimate reaches the segment length, the hardware may still be pulsing.
            // This loop polls 0x42 every 6 ms and logs the first three polls, every tenth poll and
            // the final one.
            if (!doneOK)
            {
                long waitDeadlineMs = sw.ElapsedMilliseconds + RotaryDoneConfirmTimeoutMs;
                int pollCount = 0;
                while (sw.ElapsedMilliseconds <= waitDeadlineMs)
                {
                    CheckCancel(ct);
                    pollCount++;
                    if (TryReadRotaryStatus(ct, out bool busy, out uint rem))
                    {
                        if (pollCount <= 3 || pollCount % 10 == 0 || !busy)
                            Log($"[V3RotaryInSession] done status: busy={busy}, remaining={rem}, elapsed={sw.ElapsedMilliseconds}ms, poll={pollCount}");
                        if (!busy)
                        {
                            doneOK = true;
                            break;
                        }
                    }
                    SleepWithCancel(6, ct);
                }
            }
            if (!doneOK)
            {
                throw new InvalidOperationException(
                    $"旋转轴到位确认超时 (session 内): {RotaryDoneConfirmTimeoutMs}ms 内未读到 busy=false (REG 0x42)。" +
                    "已中止本次打标, 请检查连接/固件后回零重试。");
            }
            Log($"[V3RotaryInSession] segment finished: emitted=true, elapsed={sw.ElapsedMilliseconds}ms, " +
                $"estimatedSegMs={estimatedSegMs:F1}, segPulses={segPulses}");
        }

        /// <summary>
        /// Makes a diagnostic check after the move command. It reads 0x42 up to three times, 10 ms
        /// apart, and stops at the first read that shows busy or pulses remaining. It only logs and
        /// never throws.
        /// </summary>
        private void ProbeRotaryStartInsideActiveSession(uint segPulses, double startPps, CancellationToken ct)
        {
            // This is the shortest possible duration, found by running every pulse at the start
            // speed. Example: 4 pulses at 100 pps give 40 ms.
            double expectedMinMs = startPps > 1e-6
                ? segPulses * 1000.0 / startPps
                : double.PositiveInfinity;
            bool observedMotion = false;
            uint lastRaw = 0;
            bool lastBusy = false;
            uint lastRemaining = 0;

            for (int poll = 0; poll < 3; poll++)
            {
                CheckCancel(ct);
                if (poll > 0)
                    SleepWithCancel(10, ct);

                if (!TryReadRotaryStatusRaw(ct, out uint raw, out bool busy, out uint rem))
                {
                    Log($"[V3RotaryInSession] start probe {poll + 1}: REG 0x42 read failed after REG 0x41.");
                    break;
                }

                lastRaw = raw;
                lastBusy = busy;
                lastRemaining = rem;
                Log($"[V3RotaryInSession] start probe {poll + 1}: raw=0x{raw:X8}, busy={busy}, remaining={rem}, expectedMin={expectedMinMs:F1}ms");
                if (busy || rem > 0)
                {
                    observedMotion = true;
                    break;
                }
            }

            // The warning is skipped for moves shorter than 80 ms. Such a move may finish before
            // the first read, so seeing no motion proves nothing.
            if (!observedMotion && expectedMinMs > 80.0)
            {
                Log($"[V3RotaryInSession] WARNING: REG 0x41 accepted by USB path but REG 0x42 never showed motion " +
                    $"(pulses={segPulses}, startPps={startPps:F3}, lastRaw=0x{lastRaw:X8}, busy={lastBusy}, remaining={lastRemaining}). " +
                    "If the motor is still, check FPGA rotary output support, PUL/DIR wiring, driver enable level, and pulse polarity.");
            }
        }

        private bool TryReadRotaryStatus(CancellationToken ct, out bool busy, out uint remainingPulses)
        {
            return TryReadRotaryStatusRaw(ct, out _, out busy, out remainingPulses);
        }

        /// <summary>
        /// Decodes 0x42: bit 0 is busy, and bits 1 to 24 hold remaining microsteps, which are
        /// halved to give pulses. Example: raw 0xC81 gives busy=true, 0x640 = 1600 microsteps, and
        /// 800 pulses. It returns false with all outputs zeroed when the read fails.
        /// </summary>
        private bool TryReadRotaryStatusRaw(
            CancellationToken ct,
            out uint raw,
            out bool busy,
            out uint remainingPulses)
        {
            raw = 0;
            busy = false;
            remainingPulses = 0;
            raw = ReadRegister(0x42, ct, timeoutMs: 2000);
            if (raw == uint.MaxValue)
                return false;

            busy = (raw & 1) != 0;
            uint remainingMicrosteps = (raw >> 1) & 0xFFFFFF;
            remainingPulses = remainingMicrosteps / 2;
            return true;
        }

        /// <summary>
        /// A reduction ratio or scale compensation at or below 1e-9 counts as 1. Example: 3200
        /// pulses per revolution × reduction 2 × scale 1 = 6400.
        /// </summary>
        internal static double RotaryPulsesPerRev(TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            double red = config.ReductionRatio > 1e-9 ? config.ReductionRatio : 1.0;
            double scale = config.ScaleCompensation > 1e-9 ? config.ScaleCompensation : 1.0;
            return config.PulsesPerRevolution * red * scale;
        }

        internal static long RotaryAngleToAbsolutePulses(
            double commandAngleDegrees,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            // The position is rounded to the nearest whole pulse. Example: 90° at 6400 pulses per
            // revolution gives 1600.
            return (long)Math.Round(commandAngleDegrees / 360.0 * RotaryPulsesPerRev(config));
        }

        // velocity_pps = 24,000,000 / half_period.
        private static uint RotarySpeedToHalfPeriod(double pulsesPerSec)
        {
            // Speeds below 1e-6 are lifted to 1e-6 to avoid dividing by zero. The result is
            // rounded and clamped to the RotaryHalfPeriodMin to RotaryHalfPeriodMax range, so very
            // low or very high speeds saturate.
            if (pulsesPerSec < 1e-6) pulsesPerSec = 1e-6;
            double hp = RotaryHalfClk / pulsesPerSec;
            return (uint)Math.Clamp(Math.Round(hp), RotaryHalfPeriodMin, RotaryHalfPeriodMax);
        }

        /// <summary>
        /// This is the inverse of RotarySpeedToHalfPeriod. It is used only for logs, and a zero
        /// half-period is reported as 0 pps.
        /// </summary>
        private static double RotaryHalfPeriodToFreq(uint hp) =>
            hp == 0 ? 0 : RotaryHalfClk / hp;

        /// <summary>
        /// Normalises the configuration so that 1 ≤ min ≤ start ≤ run ≤ max. An unset run speed
        /// falls back to max, and an unset start speed falls back to min. Accel and decel times are
        /// in milliseconds and are converted to seconds, with negative values treated as 0.
        /// </summary>
        private static (double startPps, double runPps, double accelSec, double decelSec) RotaryMotionProfile(
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            double minPps = Math.Max(1u, config.MinSpeed);
            double maxPps = Math.Max(minPps, config.MaxSpeed);
            double runPps = Math.Clamp(config.RunSpeed > 0 ? config.RunSpeed : maxPps, minPps, maxPps);
            double startPps = Math.Clamp(config.StartSpeed > 0 ? config.StartSpeed : minPps, minPps, runPps);
            double accelSec = Math.Max(0, config.AccelTime) / 1000.0;
            double decelSec = Math.Max(0, config.DecelTime) / 1000.0;
            return (startPps, runPps, accelSec, decelSec);
        }

        /// <summary>
        /// Returns the planned speed at pulse position done out of totalN using
        /// constant-acceleration ramps, where v² = v0² + 2·a·distance. Example: v0=100, v1=1100 and
        /// accel=decel=1 s give a=1000 pps² and ramps of 600 pulses each. With totalN=2000 the move
        /// cruises between 600 and 1400, and at done=150 the speed is √310000 ≈ 557 pps.
        /// </summary>
        private static double RotaryVelocityAt(
            double done,
            double totalN,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            var (v0, v1, tAccel, tDecel) = RotaryMotionProfile(config);
            // When start and run speed are equal there is no ramp, and the run speed is used
            // throughout.
            if (totalN <= 0 || v1 - v0 < 1e-6)
                return v1;

            // A ramp time of zero makes that ramp instant. This is modelled as infinite
            // acceleration over zero pulses.
            double a1 = tAccel > 1e-6 ? (v1 - v0) / tAccel : double.PositiveInfinity;
            double a2 = tDecel > 1e-6 ? (v1 - v0) / tDecel : double.PositiveInfinity;
            double n1 = double.IsInfinity(a1) ? 0 : (v1 * v1 - v0 * v0) / (2.0 * a1);
            double n2 = double.IsInfinity(a2) ? 0 : (v1 * v1 - v0 * v0) / (2.0 * a2);
            if (totalN >= n1 + n2)
            {
                if (n1 > 0 && done < n1)
                    return Math.Sqrt(v0 * v0 + 2.0 * a1 * done);
                if (done < totalN - n2)
                    return v1;
                if (n2 > 0)
                {
                    double remaining = Math.Max(0, totalN - done);
                    return Math.Sqrt(v0 * v0 + 2.0 * a2 * remaining);
                }
                return v1;
            }

            // From here the move is too short to reach the run speed. The profile becomes a
            // triangle, or a single ramp when one side is instant.
            if (double.IsInfinity(a1) && double.IsInfinity(a2))
                return v1;
            if (double.IsInfinity(a1))
            {
                double remaining = Math.Max(0, totalN - done);
                return Math.Sqrt(v0 * v0 + 2.0 * a2 * remaining);
            }
            if (double.IsInfinity(a2))
                return Math.Sqrt(v0 * v0 + 2.0 * a1 * Math.Max(0, done));

            // This finds the peak where the acceleration and deceleration distances sum to totalN,
            // capped at the run speed. Example from above with totalN=600: v² = 10000 +
            // 600/(1/2000 + 1/2000) = 610000, so the peak is about 781 pps, reached at pulse 300.
            double vSq = v0 * v0 + totalN / ((1.0 / (2.0 * a1)) + (1.0 / (2.0 * a2)));
            double vMax = Math.Min(v1, Math.Sqrt(Math.Max(v0 * v0, vSq)));
            double accelN = (vMax * vMax - v0 * v0) / (2.0 * a1);
            if (done < accelN)
                return Math.Sqrt(v0 * v0 + 2.0 * a1 * Math.Max(0, done));

            double decelRemaining = Math.Max(0, totalN - done);
            return Math.Sqrt(v0 * v0 + 2.0 * a2 * decelRemaining);
        }

        /// <summary>
        /// Estimates the duration of a move with the same profile as RotaryVelocityAt. It is used
        /// for logs and the probe threshold only. Example: 2000 pulses with the profile above give
        /// 1 s + 800/1100 s + 1 s ≈ 2727 ms.
        /// </summary>
        private static double RotaryEstimateMoveMilliseconds(
            double pulses,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            if (pulses <= 0)
                return 0;

            var (v0, v1, tAccel, tDecel) = RotaryMotionProfile(config);
            if (v1 - v0 < 1e-6)
                return pulses / v1 * 1000.0;

            double a1 = tAccel > 1e-6 ? (v1 - v0) / tAccel : double.PositiveInfinity;
            double a2 = tDecel > 1e-6 ? (v1 - v0) / tDecel : double.PositiveInfinity;
            double n1 = double.IsInfinity(a1) ? 0 : (v1 * v1 - v0 * v0) / (2.0 * a1);
            double n2 = double.IsInfinity(a2) ? 0 : (v1 * v1 - v0 * v0) / (2.0 * a2);
            if (pulses >= n1 + n2)
            {
                double cruise = pulses - n1 - n2;
                return (tAccel + cruise / v1 + tDecel) * 1000.0;
            }

            if (double.IsInfinity(a1) && double.IsInfinity(a2))
                return pulses / v1 * 1000.0;
            if (double.IsInfinity(a1))
                return ((Math.Sqrt(v0 * v0 + 2.0 * a2 * pulses) - v0) / a2) * 1000.0;
            if (double.IsInfinity(a2))
                return ((Math.Sqrt(v0 * v0 + 2.0 * a1 * pulses) - v0) / a1) * 1000.0;

            double peakSq = v0 * v0 + pulses / ((1.0 / (2.0 * a1)) + (1.0 / (2.0 * a2)));
            double vMax = Math.Sqrt(Math.Max(v0 * v0, peakSq));
            return (((vMax - v0) / a1) + ((vMax - v0) / a2)) * 1000.0;
        }

        /// <summary>
        /// Sleeps in slices of at most 10 ms and runs CheckCancel before each slice. The deadline
        /// is wall-clock time, so any time spent blocked in the pause gate counts against it.
        /// </summary>
        private void SleepWithCancel(int milliseconds, CancellationToken ct)
        {
            if (milliseconds <= 0)
                return;

            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                CheckCancel(ct);
                int remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                Thread.Sleep(Math.Min(10, Math.Max(1, remainingMs)));
            }
        }

        /// <summary>
        /// Returns true for laser types 0, 2, 3 and 4, and false for any other value.
        /// </summary>
        private static bool QPulseApplies(byte laserType)
        {
            return laserType switch
            {
                0 => true,
                2 => true,
                3 => true,
                4 => true,
                _ => false,
            };
        }

        internal static bool RequiresLaserParameterSettle(
            uint previousPwm,
            uint previousQ,
            uint nextPwm,
            uint nextQ,
            byte laserType,
            bool previousKnown)
        {
            // When the previous parameters are unknown, a settle is always required.
            if (!previousKnown)
                return true;
            // Q is compared only for laser types where QPulseApplies is true; for other types
            // only a PWM change triggers a settle.
            return previousPwm != nextPwm ||
                   (QPulseApplies(laserType) && previousQ != nextQ);
        }

        /// <summary>
        /// Sleeps LaserParameterSettleDelayMs through SleepWithCancel when
        /// RequiresLaserParameterSettle says the PWM or Q changed. A delay of zero or less disables
        /// it. The log line is written only after the sleep completes.
        /// </summary>
        private void WaitForLaserParameterSettle(
            uint previousPwm,
            uint previousQ,
            uint nextPwm,
            uint nextQ,
            byte laserType,
            bool previousKnown,
            string context,
            CancellationToken ct)
        {
            int delayMs = LaserParameterSettleDelayMs;
            if (delayMs <= 0 || !RequiresLaserParameterSettle(
                previousPwm, previousQ, nextPwm, nextQ, laserType, previousKnown))
            {
                return;
            }

            SleepWithCancel(delayMs, ct);
            Log($"[V3Executor] laser parameter settle {delayMs}ms " +
                $"({context}, pwm={nextPwm}, q={nextQ}).");
        }

        // ====================== Living pipeline census (diagnostics) ======================

        /// <summary>
        /// Snapshot of the CURRENT FPGA diagnostic registers, read at thread-safe command
        /// boundaries only.
        /// </summary>
        private V3SessionExecutor.PipelineCensus ReadCensus(CancellationToken ct)
        {
            // Register 0x5B holds moved in its low half and ack in its high half, and 0x5C holds
            // the header-reject count in its low 9 bits. 0x55 gives the ring fill level, and 0x61
            // holds the starve count in its low half and starve cycles in its high half.
            uint r5B = ReadRegister(0x5B, ct, timeoutMs: 2000);
            uint r5C = ReadRegister(0x5C, ct, timeoutMs: 2000);
            uint r55 = ReadRegister(0x55, ct, timeoutMs: 2000);
            uint r61 = ReadRegister(0x61, ct, timeoutMs: 2000);
            return new PipelineCensus
            {
                Moved = (ushort)(r5B & 0xFFFF),
                Ack = (ushort)(r5B >> 16),
                HdrReject = (ushort)(r5C & 0x1FF),
                FifoFill = (ushort)(r55 & 0xFFFF),
                StarveCnt = (ushort)(r61 & 0xFFFF),
                StarveCyc = (ushort)(r61 >> 16),
            };
        }

        /// <summary>
        /// Interpret a before/after census delta for a session that sent pointsSent points.
        /// </summary>
        private void LogCensusDelta(PipelineCensus before, PipelineCensus after, int pointsSent)
        {
            // Shows "ok" when at least the expected count arrived, and otherwise shows the
            // shortfall.
            string Verdict(int got, int exp) => got >= exp ? "ok" : $"← 少 {exp - got}!";

            int n = pointsSent;
            // The 16-bit counters may wrap during a session, so the deltas are taken modulo 65536.
            // Example: before 65530 and after 4 give a delta of 10. The header-reject count is a
            // 9-bit counter and wraps modulo 512 instead.
            int dMoved = unchecked((ushort)(after.Moved - before.Moved));
            int dAck = unchecked((ushort)(after.Ack - before.Ack));
            int dHdr = (after.HdrReject - before.HdrReject) & 0x1FF;
            Log("[V3Executor] ════════ FPGA 现有诊断寄存器 census (Δ across session) ════════");
            Log($"[V3Executor]   发出点数 N={n}, PointOnly={_pointOnlyMode}, bpp={_bytesPerPoint}, ringWordsPerPoint={V3Protocol.WordsPerPoint}");
            Log($"[V3Executor]   注: 当前 FPGA 已删除 0x57/0x58/0x59/0x5D/0x5E，无法直接区分 " +
                $"FX2→demux→ring 的前端级别。");
            Log($"[V3Executor]   1) moved_cnt (executor执行点) Δ={dMoved,-6} 期望 {n,-6} {Verdict(dMoved, n)}");
            Log($"[V3Executor]   2) ack_cnt   (POINT_ACK推送)  Δ={dAck,-6} 期望 {n,-6} {Verdict(dAck, n)}");
            Log($"[V3Executor]   3) hdr_reject(帧重同步次数)   Δ={dHdr,-6} 期望 0      {(dHdr > 0 ? "← >0! 有字丢失/错位到达 executor" : "ok 无错位")}");
            int dStarve = unchecked((ushort)(after.StarveCnt - before.StarveCnt));
            int dStarveCyc = unchecked((ushort)(after.StarveCyc - before.StarveCyc));
            // Starve cycles are divided by 48 to give the microseconds shown. A final reading of
            // 0xFFFF is flagged as saturated, meaning the true stall is larger.
            double dStarveUs = dStarveCyc / 48.0;
            string satMin = after.StarveCyc == 0xFFFF ? " (饱和!实际更大)" : "";
            Log($"[V3Executor]   ★) starve    (撞空环停顿)     次数={dStarve,-6} 累计={dStarveCyc} cyc ≈ {dStarveUs:F1}µs{satMin}  ← 越大=供给越饿=节拍越抖(漏点根因)");
            if (dStarve > 0)
                Log("[V3Executor]   ★★ starve>0 → 漏点/不匀根因 = 【喂点饥饿】(host 供点跟不上, ring 空 → 振镜停顿等点), 【不是】激光/振镜模拟问题! "
                  + "治法 = 提喂点速度 (POINT-only / 重叠写 / 降点数), 别去调激光功率/振镜整定。");
            Log($"[V3Executor]   现存 ring fill={after.FifoFill} 点  (若 EP2 超时时 ring_fill≈0 且 moved 不涨，卡点更靠近 FX2/demux/cipher 前端；若 ring_fill>0 且 moved 不涨，卡点在 executor/会话状态)");
            Log($"[V3Executor] ═══════════════════════════════════════════════");
        }

        /// <summary>
        /// Log a census snapshot under the given title.
        /// </summary>
        private void LogCensusSnapshot(string title, PipelineCensus s)
        {
            Log($"[V3Executor] ── census snapshot: {title} ──");
            Log($"[V3Executor]   pointOnly={_pointOnlyMode}, wordsPerPoint={V3Protocol.WordsPerPoint}");
            Log($"[V3Executor]   moved={s.Moved}, ack={s.Ack}");
            Log($"[V3Executor]   hdr_reject={s.HdrReject}, ring_fill={s.FifoFill}, " +
                $"starve={s.StarveCnt}/{s.StarveCyc}cyc");
        }

        /// <summary>
        /// The checks run in a fixed order: the token, then a latched batch protocol fault, then
        /// latched fatal alarm flags, then the caller's IsCancelRequested callback. LastError is
        /// set only if it is still empty, so the first recorded cause is kept.
        /// </summary>
        private void ThrowIfCancellationOrTerminalFault(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            string? fault = Volatile.Read(ref _batchProtocolFault);
            if (!string.IsNullOrEmpty(fault))
            {
                LastError ??= fault;
                throw new InvalidOperationException(fault);
            }
            int alarmFlags = Volatile.Read(ref _fatalAlarmFlags);
            if (alarmFlags != 0)
            {
                LastError ??= $"FPGA reported ALARM_FLAGS=0x{alarmFlags:X2}.";
                throw new InvalidOperationException(LastError);
            }
            if (IsCancelRequested?.Invoke() == true)
                throw new OperationCanceledException("Cancel requested by caller.");
        }

        /// <summary>
        /// Latches nonzero alarm flags into _fatalAlarmFlags before throwing. Every later
        /// CheckCancel or ThrowIfCancellationOrTerminalFault in the session then fails too, even if
        /// the caller catches this exception.
        /// </summary>
        private void RejectAlarmStatus(
            TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Status status,
            string context)
        {
            if (status.AlarmFlags == 0)
                return;

            Volatile.Write(ref _fatalAlarmFlags, status.AlarmFlags);
            LastError ??=
                $"FPGA reported ALARM_FLAGS=0x{status.AlarmFlags:X2} during {context}.";
            throw new InvalidOperationException(LastError);
        }

        // Cooperative cancel + soft-pause gate.
        private void CheckCancel(CancellationToken ct)
        {
            // When PauseGate is closed, the method blocks in 25 ms waits and repeats the fault
            // checks after each wait. It reopens the gate itself if IsPauseRequested no longer
            // reports a pause. It throws after MaxPauseStallMs of pause, unless that limit is zero
            // or less.
            ThrowIfCancellationOrTerminalFault(ct);
            var gate = PauseGate;
            if (gate != null && !gate.IsSet)
            {
                var pausedSince = DateTime.UtcNow;
                while (!gate.Wait(25, ct))
                {
                    ThrowIfCancellationOrTerminalFault(ct);

                    bool servicePausePending = IsPauseRequested?.Invoke() == true;
                    if (!servicePausePending)
                    {
                        gate.Set();
                        Log("[V3Executor] PauseGate 去同步自愈: 服务未暂停却门关着 → 放行继续给点。");
                        break;
                    }

                    if (MaxPauseStallMs > 0 &&
                        (DateTime.UtcNow - pausedSince).TotalMilliseconds >= MaxPauseStallMs)
                    {
                        throw new OperationCanceledException(
                            "Pause exceeded MaxPauseStallMs without resume.");
                    }
                }
                // Faults and cancellation are checked once more after the gate opens, so a cancel
                // raised during the pause is not missed before work resumes.
                ThrowIfCancellationOrTerminalFault(ct);
            }
        }
    }
}

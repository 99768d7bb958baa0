/*
 * Drives a rotary axis through a transport by writing a half-period speed value (0x40) and a
 * direction-plus-count move (0x41), then reading busy/remaining status (0x42). Angle commands
 * accumulate in _cmdAngleDeg, and each move targets a rounded absolute pulse count, so fractions
 * of a pulse carry into later moves instead of being lost per call. A move is split into segments.
 * Inside each segment a timed loop estimates progress, takes a speed from the shared profile in
 * VelocityAt and rewrites the speed register until status reports idle or a confirm window ends.
 * With no connected transport, segments and homing are simulated with delays and position reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// 旋转轴 V3 FPGA 驱动（0x40 速度半周期 / 0x41 运动 / 0x42 状态）。
    ///
    /// - 累计-绝对：角度 Θ 累计后按绝对脉冲取整，
    ///   绝对脉冲 = round(Θ/360*PulsesPerRev)。
    /// - 每段 ≤ PULSES_PER_SEGMENT_MAX，自动拆段；段内按剖面更新速度，轮询 0x42 直到停止，
    ///   确认超时 5s → 报错。
    /// - 运动剖面：Start → Run 按 AccelTime 匀加速，Run → Start 按 DecelTime 匀减速，
    ///   速度按当前进度换算成写进 0x40 的半周期值。
    /// </summary>
    public sealed class RotaryAxisV3Driver : IRotaryAxisDriver
    {
        /// <summary>
        /// Divider clock in Hz; every speed conversion in this class goes through half of it.
        /// </summary>
        public const double FCLK = 48_000_000.0;   // 分频时钟 48MHz
        /// <summary>
        /// A half-period value hp gives HALF_CLK / hp pulses per second, with HALF_CLK =
        /// 24,000,000. For example, hp = 2400 gives 10,000 pps.
        /// </summary>
        private const double HALF_CLK = FCLK / 2.0;
        /// <summary>
        /// Lowest writable half-period, which caps the speed at 24,000,000 / 240 = 100,000 pps;
        /// faster requests are clamped to it.
        /// </summary>
        public const uint HALF_PERIOD_MIN = 240;   // 0x40 允许写入的最小分频值
        /// <summary>
        /// Highest writable half-period, which sets the slowest speed at about 24,000,000 /
        /// 1,048,575 ≈ 22.9 pps; slower requests are clamped to it.
        /// </summary>
        public const uint HALF_PERIOD_MAX = 0xFFFFF;
        /// <summary>
        /// Equals 2^23 − 1. It splits long moves into segments and also acts as the count mask in
        /// BuildMoveValue, so the count can never reach bit 31, which carries the direction.
        /// </summary>
        public const uint PULSES_PER_SEGMENT_MAX = 8_388_607; // 0x41 每段最大脉冲数

        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// When null, Online is false and TransportOffline is false, so moves and homing always run
        /// the simulated path.
        /// </summary>
        private readonly IRotaryAxisTransport? _io;
        /// <summary>
        /// Unrounded commanded angle. Rounding is applied to this running total, not to each step,
        /// so repeated small rotations do not drift.
        /// </summary>
        private double _cmdAngleDeg;   // 指令累计角度（度）
        /// <summary>
        /// Absolute pulse position after the last completed move. Moves compute their delta against
        /// it.
        /// </summary>
        private long _posPulses;             // FPGA 绝对脉冲
        /// <summary>
        /// Only consulted when a transport exists but is disconnected. In that case it decides
        /// between throwing and simulating.
        /// </summary>
        public bool AllowOfflineSimulation;

        /// <summary>
        /// Period of the ramp loop, which rewrites the speed register once per tick.
        /// </summary>
        private const int VELOCITY_TICK_MS = 6;
        /// <summary>
        /// With 6 ms ticks, status is read about every 72 ms while ramping.
        /// </summary>
        private const int STATUS_POLL_EVERY = 12;  // 每隔多少个速度周期查询一次 0x42
        /// <summary>
        /// Length of the window, after the ramp loop ends, in which status must report not busy
        /// before the segment is treated as failed.
        /// </summary>
        private const int DONE_CONFIRM_TIMEOUT_MS = 5000;

        /// <summary>
        /// Carries absolute pulse positions. Progress reports come from MoveByPulsesAsync ticks,
        /// simulated segments and homing; RotateByAsync passes no progress callback.
        /// </summary>
        public event Action<long>? PositionPulsesChanged;

        private void ReportPosition(long absPulses)
        {
            // Exceptions from subscribers are swallowed, so a handler error cannot interrupt a
            // ramp or homing loop that reports mid-motion.
            try { PositionPulsesChanged?.Invoke(absPulses); } catch { /* advisory callback must not affect motion */ }
        }

        public RotaryAxisV3Driver(ExtensionAxisConfig config, IRotaryAxisTransport? io)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _io = io;
        }

        /// <summary>
        /// Both properties are false when _io is null. Only a present but disconnected transport
        /// counts as offline, which is what gates the offline exceptions.
        /// </summary>
        private bool Online => _io != null && _io.IsConnected;
        // Physical transport is absent. AllowOfflineSimulation is the explicit demo/test mode.
        private bool TransportOffline => _io != null && !_io.IsConnected;

        /// <summary>恢复已知的绝对脉冲位置并上报。</summary>
        public void RestorePosition(long pulses)
        {
            // The pulse position is restored and _cmdAngleDeg is set to match it, so the next
            // RotateByAsync computes its delta against these pulses.
            _posPulses = pulses;
            // Back-computes the angle so that the rounded target of the next rotation starts
            // exactly at the restored pulses. For example, 900 pulses at 3600 pulses/rev gives
            // 90°. A zero scale leaves the angle at 0.
            _cmdAngleDeg = PulsesPerRev > 1e-9 ? pulses / PulsesPerRev * 360.0 : 0.0;
            ReportPosition(pulses);
        }

        private static void Log(string message)
        {
            RotaryAxisDesktopLog.Log(message);
        }

        public long PositionPulses => _posPulses;

        public void ResetPosition()
        {
            // Clears both anchors together so later deltas are measured from zero. No position
            // event is raised here.
            _cmdAngleDeg = 0;
            _posPulses = 0;
        }

        /// <summary>把一段已发到 FPGA 的旋转结算进软锚点。
        /// 本方法只记账、不动板卡。</summary>
        public void CommitExternalRotation(double angleDeg)
        {
            // Uses the same accumulate-then-round rule as RotateByAsync, so a later RotateByAsync
            // continues from this bookkeeping without a rounding jump. No event is raised.
            var newAngle = _cmdAngleDeg + angleDeg;
            var absTarget = (long)Math.Round(newAngle / 360.0 * PulsesPerRev);
            _cmdAngleDeg = newAngle;
            _posPulses = absTarget;
            Log($"[RotaryV3] External rotation committed: angle={angleDeg:F9}, cmdAngle={_cmdAngleDeg:F9}, posPulses={_posPulses}");
        }

        /// <summary>折算后的脉冲/圈</summary>
        public double PulsesPerRev =>
            _config.PulsesPerRevolution
            * (_config.ReductionRatio > 1e-9 ? _config.ReductionRatio : 1.0)
            * (_config.ScaleCompensation > 1e-9 ? _config.ScaleCompensation : 1.0);

        /// <summary>
        /// Converts a relative angle on its own, without the accumulated angle. Direction honours
        /// InvertDirection, and the count is rounded and cast to uint, so it wraps if it exceeds
        /// the uint range.
        /// </summary>
        public (bool dir, uint pulses) AngleToPulses(double angleDeg)
        {
            var dir = angleDeg >= 0;
            if (_config.InvertDirection) dir = !dir;
            var pulses = (uint)Math.Round(Math.Abs(angleDeg) / 360.0 * PulsesPerRev);
            return (dir, pulses);
        }

        /// <summary>速度(脉冲/秒) → 0x40 半周期</summary>
        public uint SpeedToHalfPeriod(double pulsesPerSec)
        {
            // The floor avoids division by zero. A near-zero speed then yields a huge value that
            // the clamp reduces to HALF_PERIOD_MAX.
            if (pulsesPerSec < 1e-6) pulsesPerSec = 1e-6;
            // For example, 10,000 pps gives 24,000,000 / 10,000 = 2400, which lies inside the
            // clamp range.
            var hp = Math.Round(HALF_CLK / pulsesPerSec);
            return (uint)Math.Clamp(hp, HALF_PERIOD_MIN, HALF_PERIOD_MAX);
        }

        /// <summary>0x40 半周期 → 实际脉冲频率 (pps)；hp=0 → 0。公开给视图显示用。</summary>
        public static double HalfPeriodToFreq(uint hp)
        {
            // Inverse of SpeedToHalfPeriod, used here for log and view output. The zero guard
            // avoids division by zero.
            return hp > 0 ? HALF_CLK / hp : 0.0;
        }

        /// <summary>MinSpeed/MaxSpeed/RunSpeed/StartSpeed 映射为起始速度与运行速度
        /// (脉冲/秒)，以及加速、减速时间(秒)。</summary>
        private (double start, double run, double acc1, double acc2) MotionProfile()
        {
            // The floor speed is at least 1 pps, and the maximum is never below it. For example,
            // MinSpeed 100, MaxSpeed 5000, RunSpeed 0 and StartSpeed 0 give run 5000 and start
            // 100. Start is clamped between the floor and run, and millisecond times become
            // seconds with negatives raised to 0.
            double from = Math.Max(1u, _config.MinSpeed);
            var max = Math.Max(from, (double)_config.MaxSpeed);
            var run = Math.Clamp(_config.RunSpeed > 0 ? _config.RunSpeed : max, from, max);
            var start = Math.Clamp(_config.StartSpeed > 0 ? _config.StartSpeed : from, from, run);
            var acc1S = Math.Max(0f, _config.AccelTime / 1000.0);
            var acc2S = Math.Max(0f, _config.DecelTime / 1000.0);
            return (start, run, acc1S, acc2S);
        }

        /// <summary>
        /// Bit 31 is the direction and the low 23 bits are the count. For example, dir true with
        /// 1000 pulses gives 0x800003E8. Here it is only used to log the value passed to Move.
        /// </summary>
        public static uint BuildMoveValue(bool dir, uint pulses)
        {
            return (dir ? 0x8000_0000u : 0u) | (pulses & PULSES_PER_SEGMENT_MAX);
        }

        /// <summary>
        /// 当前瞬时速度 v(done)：加速边 Start→Run 用 AccelTime，减速边 Run→Start 用 DecelTime，
        /// 每条边内 v² 随脉冲数线性变化 (v²=v0²+2·a·d)。done/totalN 为总进度/总步数。
        /// 段过短时取两条边的交点为峰值；单速时 v=Run。
        /// </summary>
        public double VelocityAt(double done, double totalN)
        {
            // If start and run are nearly equal, or no total is given, there is nothing to ramp
            // and the run speed is returned.
            var (vs, vr, a1S, a2S) = MotionProfile();
            if (totalN <= 0 || (vr - vs) < 1e-6) return vr;   // 单速：无区间可加速
            // 各边时间：加速边=acc1，减速边=acc2
            var r1 = a1S > 1e-6 ? (vr - vs) / a1S : double.PositiveInfinity;   // vs→vr 加速率
            var r2 = a2S > 1e-6 ? (vr - vs) / a2S : double.PositiveInfinity;   // vr→vs 减速率
            // 加速度是常数时，速度的平方在每个加/减速边内线性变化。
            var d1 = double.IsInfinity(r1) ? 0.0 : (vr * vr - vs * vs) / (2.0 * r1);
            var d2 = double.IsInfinity(r2) ? 0.0 : (vr * vr - vs * vs) / (2.0 * r2);

            // The move is long enough to reach run speed, giving the usual accelerate, cruise,
            // decelerate shape.
            if (totalN >= d1 + d2)
            {
                if (d1 > 0 && done < d1)                                    // vs→vr 加速段
                    return Math.Sqrt(vs * vs + 2.0 * r1 * done);
                if (done < totalN - d2) return vr;                          // 巡航
                if (d2 > 0)                                                 // vr→vs 减速段
                {
                    // The deceleration edge is mirrored by measuring from the end of the move, so
                    // the speed falls back to vs as done reaches totalN.
                    var remDecel = Math.Max(0.0, totalN - done);
                    return Math.Sqrt(vs * vs + 2.0 * r2 * remDecel);
                }
                return vr;
            }

            // 段不足以达到运行速度；求解连接两条平方线性边的峰值。
            if (double.IsInfinity(r1) && double.IsInfinity(r2)) return vr; // 只有单速
            // With only one edge present, speed is computed from that edge alone, measured from
            // the end or from the start as appropriate.
            if (double.IsInfinity(r1))  // 无加速边：只有减速边
            {
                var rem0 = Math.Max(0.0, totalN - done);
                return Math.Sqrt(vs * vs + 2.0 * r2 * rem0);
            }
            if (double.IsInfinity(r2))  // 无减速边：只有加速边
                return Math.Sqrt(vs * vs + 2.0 * r1 * Math.Max(0.0, done));
            // 两条边都未满速：峰值连接 = start² + totalN/(1/(2·r1) + 1/(2·r2))
            var vpSq = vs * vs + totalN / (1.0 / (2.0 * r1) + 1.0 / (2.0 * r2));
            // The peak is where both edges meet: vs² + 2·r1·d1 = vs² + 2·r2·(N − d1). For example,
            // r1 = r2 = 9800 with N = 1000 gives vp² = 10,000 + 9,800,000, so vp ≈ 3132. The
            // result is clamped between vs and vr.
            var vp = Math.Min(vr, Math.Sqrt(Math.Max(vs * vs, vpSq)));
            // Recomputes the acceleration length for the lowered peak, which is where the
            // accelerating edge hands over to the decelerating one.
            d1 = (vp * vp - vs * vs) / (2.0 * r1);
            if (done < d1) return Math.Sqrt(vs * vs + 2.0 * r1 * Math.Max(0.0, done));
            var rem = Math.Max(0.0, totalN - done);
            return Math.Sqrt(vs * vs + 2.0 * r2 * rem);
        }

        /// <summary>按与 VelocityAt 相同的剖面估计时间，不替代实际板卡进度。</summary>
        private double EstimateMoveMilliseconds(double pulses)
        {
            // Time estimate for the same shape as VelocityAt, using whole pulses as the full move.
            // In this class its result is only logged.
            if (pulses <= 0) return 0;
            var (vs, vr, a1S, a2S) = MotionProfile();
            var span = vr - vs;
            // At a single speed, the time is just distance over speed.
            if (span < 1e-6) return pulses / vr * 1000.0;
            var r1 = a1S > 1e-6 ? span / a1S : double.PositiveInfinity;
            var r2 = a2S > 1e-6 ? span / a2S : double.PositiveInfinity;
            var d1 = double.IsInfinity(r1) ? 0.0 : (vr * vr - vs * vs) / (2.0 * r1);
            var d2 = double.IsInfinity(r2) ? 0.0 : (vr * vr - vs * vs) / (2.0 * r2);
            if (pulses >= d1 + d2)
            {
                var cruise = pulses - d1 - d2;
                // Each ramp takes exactly its configured time, and cruise covers the remaining
                // pulses at vr.
                return (a1S + cruise / vr + a2S) * 1000.0;
            }
            if (double.IsInfinity(r1) && double.IsInfinity(r2)) return pulses / vr * 1000.0;  // 单速
            if (double.IsInfinity(r1))          // 只有减速边
                return (Math.Sqrt(vs * vs + 2.0 * r2 * pulses) - vs) / r2 * 1000.0;
            if (double.IsInfinity(r2))          // 只有加速边
                return (Math.Sqrt(vs * vs + 2.0 * r1 * pulses) - vs) / r1 * 1000.0;
            var vpSq = vs * vs + pulses / (1.0 / (2.0 * r1) + 1.0 / (2.0 * r2));
            var vp = Math.Sqrt(Math.Max(vs * vs, vpSq));
            // In the triangular case, the time is the rise to the peak plus the fall back to vs.
            return ((vp - vs) / r1 + (vp - vs) / r2) * 1000.0;
        }

        /// <summary>
        /// 转动 angleDeg（度，正负）。
        /// 速度按本次总脉冲数的加减速剖面处理，而不是固定角速度。
        /// 角度先累计，再按绝对脉冲取整，差值作为本次发送的脉冲数。
        /// </summary>
        public async Task RotateByAsync(double angleDeg, CancellationToken ct = default)
        {
            // For example, at 1000 pulses/rev, two 0.1° calls give 0.28 pulses (rounds to 0, so
            // nothing is sent) and then 0.56 pulses (rounds to 1), so one pulse is sent on the
            // second call.
            var newAngle = _cmdAngleDeg + angleDeg;
            var absTarget = (long)Math.Round(newAngle / 360.0 * PulsesPerRev);
            var signedPulses = absTarget - _posPulses;
            Log($"[RotaryV3] RotateByAsync enter: angle={angleDeg:F9}deg, cmdAngle={_cmdAngleDeg:F9}->{newAngle:F9}, " +
                $"pulsesPerRev={PulsesPerRev:F6}, posPulses={_posPulses}, absTarget={absTarget}, " +
                $"deltaPulses={signedPulses}, online={Online}, hasIo={_io != null}, invertWire={_config.InvertDirection}");
            var rotateSw = System.Diagnostics.Stopwatch.StartNew();
            // The commanded angle still advances here, so the fraction is kept for later calls
            // while the pulse position stays put.
            if (signedPulses == 0)
            {
                _cmdAngleDeg = newAngle;                // 太小，累积不出一个脉冲
                Log("[RotaryV3] Rotate skipped: accumulated delta is less than one pulse.");
                return;
            }
            var forward = signedPulses >= 0;
            var dir = _config.InvertDirection ? !forward : forward;      // 方向极性：线反相这里翻
            // The magnitude is capped at uint.MaxValue before the segments are split.
            var totalPulses = (uint)Math.Min(Math.Abs(signedPulses), uint.MaxValue);
            var estimatedMoveMs = EstimateMoveMilliseconds(totalPulses);
            Log($"[RotaryV3] Rotate plan: forward={forward}, fpgaDir={dir}, totalPulses={totalPulses}, " +
                $"segmentMax={PULSES_PER_SEGMENT_MAX}, startSpeed={_config.StartSpeed:F3}, minSpeed={_config.MinSpeed:F3}, " +
                $"runSpeed={_config.RunSpeed:F3}, maxSpeed={_config.MaxSpeed:F3}, " +
                $"accelMs={_config.AccelTime:F3}, decelMs={_config.DecelTime:F3}, settleMs={_config.SettleTimeMs}, " +
                $"estimatedMoveMs={estimatedMoveMs:F1}");
            // Checked before the handshake. A present but disconnected transport only continues
            // when simulation is explicitly allowed.
            if (TransportOffline && !AllowOfflineSimulation)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryHardwareNotConnected"));

            // 发脉冲前先握手；握手失败则不发送、位置不变。
            if (Online)
            {
                var ok = _io!.EnsureReady();
                Log($"[RotaryV3] EnsureReady result={ok}");
                if (!ok)
                {
                    AxisTrafficLog.Log("[Drv] ABORT rotate: handshake FAILED - nothing sent, position unchanged");
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryHandshakeFailed"));
                }
            }

            // Passing the pulses already sent as doneBase lets each segment keep following one
            // profile built over totalPulses.
            var remainingToSend = totalPulses;
            while (remainingToSend > 0 && !ct.IsCancellationRequested)
            {
                var seg = Math.Min(remainingToSend, PULSES_PER_SEGMENT_MAX);
                Log($"[RotaryV3] RunSegment request: dir={dir}, segPulses={seg}, sent={totalPulses - remainingToSend}, total={totalPulses}");
                await RunSegmentAsync(dir, seg, totalPulses, totalPulses - remainingToSend, ct);
                remainingToSend -= seg;
            }
            // Cancellation returns normally without raising, and leaves both anchors at their
            // values from before the move.
            if (ct.IsCancellationRequested) return;     // 取消则位置状态不更新
            _posPulses = absTarget;                     // 绝对脉冲
            _cmdAngleDeg = newAngle;
            Log($"[RotaryV3] Rotate committed: cmdAngle={_cmdAngleDeg:F9}, posPulses={_posPulses}, " +
                $"motionElapsedMs={rotateSw.ElapsedMilliseconds}, estimatedMoveMs={estimatedMoveMs:F1}");

            // 到位后等待稳定
            if (Online && _config.SettleTimeMs > 0)
            {
                Log($"[RotaryV3] Settling {_config.SettleTimeMs}ms...");
                // Settling is skipped in simulation. Because ct is passed, cancelling during the
                // settle throws after the position has already been committed.
                await Task.Delay(_config.SettleTimeMs, ct);
            }
            Log($"[RotaryV3] Rotate completed: totalElapsedMs={rotateSw.ElapsedMilliseconds}, settleMs={_config.SettleTimeMs}");
        }

        /// <summary>
        /// 直接给脉冲数（非角度）。
        /// 方向口径同 RotateByAsync。
        /// </summary>
        public Task MoveByPulsesAsync(long signedPulses, CancellationToken ct = default)
        {
            // The plain overload always performs the handshake.
            return MoveByPulsesAsync(signedPulses, reuseActiveSession: false, ct);
        }

        /// <summary>按脉冲数移动；reuseActiveSession 为 true 时沿用已有会话，不再握手。</summary>
        public async Task MoveByPulsesAsync(long signedPulses, bool reuseActiveSession, CancellationToken ct = default)
        {
            // A zero request returns before any logging, handshake or position report.
            if (signedPulses == 0) return;
            var forward = signedPulses >= 0;
            var dir = _config.InvertDirection ? !forward : forward;
            var total = (uint)Math.Min(Math.Abs(signedPulses), uint.MaxValue);
            double vmin = Math.Max(1u, _config.MinSpeed);
            var vmax = Math.Max(vmin, (double)_config.MaxSpeed);
            // Same clamping as MotionProfile's run speed; here it is only used for the log line.
            var cruise = Math.Clamp(_config.RunSpeed > 0 ? _config.RunSpeed : vmax, vmin, vmax);
            // Length per pulse is derived from PulsesPerRevolution and LengthPerRevolution only,
            // and is used just to add millimetre figures to the log.
            double mm = _config.PulsesPerRevolution > 0 && _config.LengthPerRevolution > 1e-9
                ? _config.LengthPerRevolution / (float)_config.PulsesPerRevolution : 0f;
            AxisTrafficLog.Log($"[Drv] MoveByPulses {(signedPulses >= 0 ? "+" : "")}{signedPulses}p"
                + (mm > 0 ? $" (~{signedPulses * mm:+0.####;-0.####}mm)" : "")
                + $" | vmin={vmin:F0} cruise={cruise:F0} max={vmax:F0}pps accel={_config.AccelTime}ms"
                + (mm > 0 ? $" -> cruise~{cruise * mm:F3}mm/s" : "")
                + $" | PPR={_config.PulsesPerRevolution} LPR={_config.LengthPerRevolution}"
                + $" invert={_config.InvertDirection} online={Online}");
            var swMove = System.Diagnostics.Stopwatch.StartNew();

            // Same offline gate as RotateByAsync, but it uses an axis-level message key.
            if (TransportOffline && !AllowOfflineSimulation)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_AxisHardwareNotConnected"));
            var start = _posPulses;
            var sign = signedPulses >= 0 ? 1L : -1L;
            // Maps the cumulative progress reported by segments to an absolute position. For
            // example, start 500, a request of −200 and progress 50 give 450.
            Action<double> report = cumDone => ReportPosition(start + (long)(sign * cumDone));

            // When reuseActiveSession is true, the handshake is skipped and the caller's session
            // is assumed to be ready.
            if (Online && !reuseActiveSession && !_io!.EnsureReady())
            {
                AxisTrafficLog.Log("[Drv] ABORT MoveByPulses: handshake FAILED - nothing sent, position unchanged");
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_AxisHandshakeFailed"));
            }
            var remaining = total;
            while (remaining > 0 && !ct.IsCancellationRequested)
            {
                var seg = Math.Min(remaining, PULSES_PER_SEGMENT_MAX);
                await RunSegmentAsync(dir, seg, total, total - remaining, ct, report);
                remaining -= seg;
            }
            // Unlike RotateByAsync, a cancelled pulse move throws, because the board may have
            // emitted an unknown part of the segment.
            if (ct.IsCancellationRequested)
            {
                AxisTrafficLog.Log($"[Drv] MoveByPulses CANCELED @{swMove.ElapsedMilliseconds}ms (position unknown, re-home required)");
                throw new OperationCanceledException(
                    "Axis motion was cancelled; physical position is unknown and homing is required.",
                    ct);
            }
            // The position moves by the signed request rather than by rounding an angle, and the
            // final value is reported once more after the per-tick estimates.
            _posPulses += signedPulses;
            ReportPosition(_posPulses);
            if (Online && _config.SettleTimeMs > 0)
                await Task.Delay(_config.SettleTimeMs, ct);
            AxisTrafficLog.Log($"[Drv] MoveByPulses done in {swMove.ElapsedMilliseconds}ms pos={_posPulses}p");
        }

        /// <param name="grandTotal">整次动作总脉冲数（梯形剖面全程共用，不随段变）。</param>
        /// <param name="doneBase">本段之前已完成的脉冲数；剖面取 doneBase + 段内进度。</param>
        /// <param name="onCumDone">每个速度周期上报当前**累计**进度（跨整次动作）。</param>
        private async Task RunSegmentAsync(bool dir, uint segPulses, double grandTotal, double doneBase,
                                           CancellationToken ct, Action<double>? onCumDone = null)
        {
            if (Online)
            {
                // 段首先写起始速度 (0x40)，再下发运动 (0x41)
                var estimatedSegMs = EstimateMoveMilliseconds(segPulses);
                // Every segment starts by writing the profile's start speed before the move is
                // armed. The ramp loop then switches to the speed for the overall progress.
                var startSpeed = MotionProfile().start;
                var hp0 = SpeedToHalfPeriod(startSpeed);
                var speedOk = _io!.SetSpeed(hp0);
                Log($"[RotaryV3] REG 0x40 start speed: hp={hp0}, freq={HalfPeriodToFreq(hp0):F3}pps, ok={speedOk}, estimatedSegMs={estimatedSegMs:F1}");
                if (!speedOk) throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotarySpeedWriteFailed"));

                var moveOk = _io.Move(dir, segPulses);
                Log($"[RotaryV3] REG 0x41 move: dir={dir}, pulses={segPulses}, value=0x{BuildMoveValue(dir, segPulses):X8}, ok={moveOk}");
                if (!moveOk) throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryMoveWriteFailed"));
                // Only logs a warning when status shows no motion, and lets the segment continue.
                await ProbeRotaryStartAsync(segPulses, startSpeed, ct);

                // 边走边按剖面写速度；累计量用 double，以免丢掉不足一个脉冲的步进。
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Progress is dead-reckoned, not read from the board. Each tick adds speed ×
                // elapsed time. For example, 1000 pps over 6 ms adds 6 pulses.
                double done = 0;                // 本段内累计脉冲(小数，精算 VelocityAt)
                var v = startSpeed;
                long lastMs = 0;
                var tick = 0;
                var emitted = false;
                while (!ct.IsCancellationRequested && done < segPulses)
                {
                    await Task.Delay(VELOCITY_TICK_MS, ct);
                    var now = sw.ElapsedMilliseconds;
                    var step = (now - lastMs) / 1000.0;          // s
                    lastMs = now;
                    done += v * step;                            // 按上周期末速度外推本期脉冲
                    // Capped at the segment size, so reported progress never runs past the
                    // segment.
                    if (done > segPulses) done = segPulses;
                    // The profile sees progress across the whole move, so deceleration happens
                    // only near the end of the final segment.
                    v = VelocityAt(doneBase + done, grandTotal);
                    var hp = SpeedToHalfPeriod(v);
                    var rampSpeedOk = _io.SetSpeed(hp);
                    // A failed speed update during the ramp is only logged, and the loop keeps
                    // going.
                    if (!rampSpeedOk)
                        Log($"[RotaryV3] WARNING: REG 0x40 speed update failed during ramp: hp={hp}, done={done:F1}/{segPulses}");
                    onCumDone?.Invoke(doneBase + done);
                    // Reading status every STATUS_POLL_EVERY ticks lets the loop end as soon as
                    // the board reports idle, even if the estimate has not reached the segment
                    // size.
                    if (++tick % STATUS_POLL_EVERY == 0)
                    {
                        var statusOk = _io.ReadStatus(out var busy, out var remaining);
                        Log($"[RotaryV3] Ramp status: ok={statusOk}, busy={busy}, remaining={remaining}, " +
                            $"elapsed={sw.ElapsedMilliseconds}ms, doneEst={done:F1}/{segPulses}, speed={v:F1}pps, hp={hp}");
                        if (statusOk && !busy) { emitted = true; break; }
                    }
                }
                // 走完后轮询 0x42 确认停止，超时窗口 DONE_CONFIRM_TIMEOUT_MS
                if (!emitted && !ct.IsCancellationRequested)
                {
                    // The window starts when the ramp loop ends, not when the segment started.
                    var deadline = sw.ElapsedMilliseconds + DONE_CONFIRM_TIMEOUT_MS;
                    var polls = 0;
                    var readFailures = 0;
                    while (!ct.IsCancellationRequested)
                    {
                        polls++;
                        if (_io.ReadStatus(out var busy, out var remaining))
                        {
                            // Log output is limited to the first three polls, every tenth poll and
                            // the idle result. Read failures use the same throttling.
                            if (polls <= 3 || polls % 10 == 0 || !busy)
                                Log($"[RotaryV3] Done status: busy={busy}, remaining={remaining}, elapsed={sw.ElapsedMilliseconds}ms, poll={polls}");
                            if (!busy) { emitted = true; break; }
                        }
                        else
                        {
                            readFailures++;
                            if (readFailures <= 3 || readFailures % 10 == 0)
                                Log($"[RotaryV3] WARNING: REG 0x42 status read failed, elapsed={sw.ElapsedMilliseconds}ms, failures={readFailures}");
                        }
                        // The deadline is checked after each read, so at least one status read
                        // happens even if the window has already passed.
                        if (sw.ElapsedMilliseconds > deadline) break;
                        await Task.Delay(VELOCITY_TICK_MS, ct);
                    }
                }
                Log($"[RotaryV3] Segment finished: emitted={emitted}, elapsed={sw.ElapsedMilliseconds}ms, estimatedSegMs={estimatedSegMs:F1}, segPulses={segPulses}");
                // 段完成确认：取消时静默；否则报停/超时
                if (!ct.IsCancellationRequested)
                    AxisTrafficLog.Log(!emitted
                        ? $"[Drv] WARN segment done-confirm timeout {DONE_CONFIRM_TIMEOUT_MS}ms (seg={segPulses}p) - status read failing or board still moving"
                        : $"[Drv] segment done, busy=0 confirmed @{sw.ElapsedMilliseconds}ms (seg={segPulses}p)");
                if (!emitted && !ct.IsCancellationRequested)
                    throw new InvalidOperationException(string.Format(
                        TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryPositionConfirmTimeout"),
                        DONE_CONFIRM_TIMEOUT_MS));
            }
            else
            {
                // 模拟运动：按段中点速度估算本段耗时，约每 30ms 一步上报进度。
                var vMid = VelocityAt(doneBase + segPulses / 2.0, grandTotal);
                var secSeg = vMid > 1e-6 ? segPulses / vMid : 0.0;
                var hp0 = SpeedToHalfPeriod(VelocityAt(doneBase, grandTotal));
                AxisTrafficLog.Log($"[Drv][SIM] Move dir={(dir ? "+" : "-")} pulses={segPulses} "
                    + $"startHp={hp0} (~{HalfPeriodToFreq(hp0):F0}pps) ~{secSeg * 1000:F0}ms (not connected, nothing sent)");
                Log($"[Rotary][SIM] Move dir={(dir ? "+" : "-")} pulses={segPulses} "
                    + $"startHp={hp0} (~{HalfPeriodToFreq(hp0):F0}pps) ~{secSeg * 1000:F0}ms");
                // The simulated time is clamped between 1 ms and 10 s, so very long or very slow
                // segments still finish promptly.
                var simMs = (int)Math.Clamp(secSeg * 1000.0, 1.0, 10000.0);
                const int SIM_TICK_MS = 30;
                var simSteps = Math.Max(1, simMs / SIM_TICK_MS);
                for (var k = 1; k <= simSteps && !ct.IsCancellationRequested; k++)
                {
                    await Task.Delay(Math.Max(1, simMs / simSteps), ct);
                    // Reports evenly spaced cumulative progress, reaching doneBase + segPulses on
                    // the last step.
                    onCumDone?.Invoke(doneBase + segPulses * (double)k / simSteps);
                }
            }
        }

        private async Task ProbeRotaryStartAsync(uint segPulses, double startPps, CancellationToken ct)
        {
            // Minimum run time at start speed. For example, 100 pulses at 1000 pps gives 100 ms.
            var minExpectedMs = startPps > 1e-6 ? segPulses * 1000.0 / startPps : double.PositiveInfinity;
            var sawActive = false;
            var lastOk = false;
            var lastBusy = false;
            var lastRemaining = 0u;
            // Up to three reads, 10 ms apart, stopping at the first read failure or the first sign
            // of motion.
            for (var i = 0; i < 3; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (i > 0) await Task.Delay(10, ct);
                lastOk = _io!.ReadStatus(out lastBusy, out lastRemaining);
                Log($"[RotaryV3] Start probe {i + 1}: ok={lastOk}, busy={lastBusy}, remaining={lastRemaining}, expectedMin={minExpectedMs:F1}ms");
                if (!lastOk) break;
                if (lastBusy || lastRemaining > 0)
                {
                    sawActive = true;
                    break;
                }
            }
            // Only segments expected to last over 80 ms trigger the warning, because shorter ones
            // may finish before the first read.
            if (!sawActive && minExpectedMs > 80)
            {
                Log($"[RotaryV3] WARNING: REG 0x41 write returned OK but REG 0x42 never showed motion " +
                    $"(pulses={segPulses}, startPps={startPps:F3}, lastOk={lastOk}, busy={lastBusy}, remaining={lastRemaining}). " +
                    "If the motor is still, check FPGA rotary output support, PUL/DIR wiring, driver enable level, and pulse polarity.");
            }
        }

        /// <summary>读取输入位；无传输通道时为 false。</summary>
        public Task<bool> ReadInputAsync(int bit, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Completes synchronously. A null transport yields false without reading anything.
            return Task.FromResult(_io?.ReadInput(bit) == true);
        }

        /// <summary>停止：在线时下发停止，随后当前位置设为软原点。</summary>
        public void Abort()
        {
            // The disconnected path only logs. Both paths then zero the anchors, and no position
            // event is raised.
            if (Online)
                _io!.Abort();
            else
                Log("[Rotary][SIM] Abort");
            ResetPosition();                             // 急停点即软原点
        }

        /// <summary>
        /// 找物理零点：逐步（每步约 1°）转动并检测零点信号，命中所需次数后停止并设为原点，
        /// 再按 GetZeroOffsetDegrees() 经 RotateByAsync 补偿零位。超时返回 false。
        /// </summary>
        public async Task<bool> HomeAsync(CancellationToken ct = default)
        {
            // Without a zero sensor nothing moves, and the current spot becomes the origin.
            if (!_config.HasZeroSignal)
            {
                // 无零位：当前位置即软原点，不发脉冲
                AxisTrafficLog.Log("[Drv] Home SKIP: HasZeroSignal=false -> 当前位置直接设为原点, 未发任何脉冲 "
                    + "(要物理找零请在轴参数勾选\"零点\")");
                Log("[Rotary] Home skipped: no zero signal (current pos = origin)");
                ResetPosition();
                return true;
            }
            if (TransportOffline && !AllowOfflineSimulation)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryHomeHardwareNotConnected"));
            // Moves uses dir = true for forward when not inverted, so this picks the logical
            // negative direction.
            var dir = _config.InvertDirection;           // 逻辑反向找零
            // Homing uses one fixed speed with no ramp profile, and at least 1 pps.
            var hp = SpeedToHalfPeriod(Math.Max(1u, _config.HomeSpeed));
            var needed = _config.IsAccurateZero ? 3 : 1; // 精确零点需连续 3 次命中，否则 1 次
            // The timeout is never shorter than 1 s.
            var timeoutMs = (int)Math.Clamp((long)_config.HomeTimeout, 1000, int.MaxValue);
            // 步长约 1°：每段走完后检测零点信号，步长决定检测粒度
            var step = (uint)Math.Max(1, Math.Round(PulsesPerRev / 360.0));

            // The simulated homing report moves linearly to zero in 25 steps. For example, from
            // 1000, step 5 reports 800.
            if (!Online)
            {
                AxisTrafficLog.Log($"[Drv][SIM] Home (needed={needed}, hp={hp}, not connected, nothing sent)");
                Log($"[Rotary][SIM] Home (needed={needed}, hp={hp})");
                // 模拟归零：分 25 步平滑上报到 0，避免位置显示跳变
                var from = _posPulses;
                for (var k = 1; k <= 25 && !ct.IsCancellationRequested; k++)
                {
                    await Task.Delay(30, ct);
                    ReportPosition(from - from * k / 25);
                }
                ResetPosition();
                ReportPosition(0);
                return true;
            }

            // A failed handshake returns false instead of throwing, and the position is left
            // untouched.
            var homeReady = _io!.EnsureReady();          // 握手失败则不找零
            Log($"[Rotary] Home EnsureReady result={homeReady}");
            if (!homeReady)
            {
                AxisTrafficLog.Log("[Drv] ABORT home: handshake FAILED - nothing sent");
                return false;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var hits = 0;
            // 每段下发后即累计并上报位置
            long homePos = _posPulses;
            // The speed is written once, because every step reuses it.
            if (!_io.SetSpeed(hp)) throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryHomeSpeedWriteFailed"));
            AxisTrafficLog.Log($"[Drv] Home START dir={(dir ? "1" : "0")} hp={hp} (~{HalfPeriodToFreq(hp):F0}pps) "
                + $"step={step}p needed={needed} NC={_config.ZeroSignalNormallyClosed} timeout={timeoutMs}ms");
            // Each pass sends a step of about one degree, at least 1 pulse. For example, 3600
            // pulses/rev gives 10-pulse steps.
            while (sw.ElapsedMilliseconds < timeoutMs && !ct.IsCancellationRequested)
            {
                if (!_io.Move(dir, step)) throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("AxisCore_Error_RotaryHomeMoveWriteFailed"));
                // The reported position is only an estimate that assumes each step finished. It is
                // discarded once homing resets the position.
                homePos -= step;                         // 找零为逻辑反向，位置递减
                ReportPosition(homePos);

                // 本段运动期间持续检测零点信号，段走完再发下一段
                while (!ct.IsCancellationRequested)
                {
                    // A hit is when input bit 0 differs from the normally-closed flag, so a
                    // normally-closed sensor triggers when the input reads false.
                    var hit = _io.ReadInput(0) != _config.ZeroSignalNormallyClosed;
                    if (hit)
                    {
                        if (++hits >= needed)
                        {
                            // The board is stopped before the anchors are cleared, so the offset
                            // rotation starts from zero. After it, the anchors are reset again.
                            _io.Abort();
                            ResetPosition();
                            // 零位补偿：按角度经 RotateByAsync 转到补偿后的零位
                            var zo = _config.GetZeroOffsetDegrees();
                            if (Math.Abs(zo) > 1e-9)
                            {
                                Log($"[Rotary] Home zero hit, applying zeroOffset={_config.ZeroOffset:F6}mm ({zo:F9}deg)");
                                await RotateByAsync(zo, ct);
                                ResetPosition();       // 补偿后的零位即原点
                            }
                            ReportPosition(0);
                            AxisTrafficLog.Log($"[Drv] Home OK after {hits} signal(s), {sw.ElapsedMilliseconds}ms");
                            Log($"[Rotary] Home OK after {hits} signal(s), {sw.ElapsedMilliseconds}ms, zeroNC={_config.ZeroSignalNormallyClosed}");
                            return true;
                        }
                    }
                    else if (hits > 0)
                    {
                        // Any miss clears the count, so three hits must be consecutive reads, even
                        // across step boundaries.
                        hits = 0;                        // 精确零点要求连续命中
                    }
                    // 查询间隔 5 ms；状态读失败或已停止则发下一段
                    if (!_io.ReadStatus(out var busy, out _) || !busy) break;
                    await Task.Delay(5, ct);
                }
            }
            _io.Abort();                                 // 停电机
            // Even on timeout the current spot becomes the origin, and false tells the caller that
            // no zero signal was found.
            ResetPosition();                             // 找零失败也把当前位置设为原点
            ReportPosition(0);
            AxisTrafficLog.Log($"[Drv] Home TIMEOUT after {sw.ElapsedMilliseconds}ms (未检到零点信号: 查方向/极性/接线)");
            Log($"[Rotary] Home TIMEOUT after {sw.ElapsedMilliseconds}ms");
            return false;
        }
    }
}

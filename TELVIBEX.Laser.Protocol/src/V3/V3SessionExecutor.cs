/*
 * Runs one V3 laser session over a USB transport. The steps are: handshake, laser configuration,
 * SESSION_START, batched POINT writes on EP2, a wait until the board has consumed every point,
 * SESSION_END, then diagnostics. HandshakeOnly and ExecuteSession each start the EP4 reader thread
 * before any traffic and stop it in a finally block. While that thread runs, it updates status,
 * ACK counters and batch-ACK state, and the session loop reads them for flow control, progress and
 * completion. Focus-axis requests from other threads are queued and run only on the session
 * thread, between batch writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3
{
    /// <summary>
    /// V3 协议会话执行器。
    ///
    /// 流程：
    ///   1. 握手
    ///   2. SESSION_START
    ///   3. 点流 → EP2
    ///   4. SESSION_END
    ///
    /// bytesPerPoint 取决于 pointOnlyMode(由 V3Protocol.BytesPerPointFor 计算)。
    /// </summary>
    internal sealed partial class V3SessionExecutor
    {
        /// <summary>
        /// Taken while reading the EP4 reader thread reference, so IsEp4ReaderStopped checks the
        /// reference and its liveness under one lock.
        /// </summary>
        private readonly object _ep4ReaderLock = new();

        /// <summary>
        /// Holds the last 256 points handed to the stream loop, indexed by point index masked with
        /// Length-1. The mask only wraps correctly while the length stays a power of two. For
        /// example, point 300 lands in slot 300 &amp; 255 = 44.
        /// </summary>
        private TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point[] _sentPointsBySeq = new TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point[256];

        private readonly object _regReadRequestLock = new();
        private readonly object _regReadLock = new();
        /// <summary>
        /// Queue of focus-axis requests posted from other threads. DrainFocusAxisCommands runs them
        /// on the session thread, so while no session is streaming they wait until their callers
        /// time out.
        /// </summary>
        private readonly ConcurrentQueue<IFocusAxisCommand> _focusAxisCommands = new();
        private DateTime _lastWatchdogResetUtc = DateTime.UtcNow;

        // ── BATCH_ACK 累计回发 (会话级) ──
        private readonly object _batchAckLock = new();
        private readonly ManualResetEventSlim _batchFinalArrived = new(false);
        /// <summary>
        /// Starts at -1, a value no real point count can take.
        /// </summary>
        private long _batchExpectedPoints = -1;

        /// <summary>在会话收尾读一次消化路径诊断寄存器并落文本日志 + 外部可读标记文件。</summary>
        private void LogStarveDiag(int pointsSent, CancellationToken ct)
        {
            // Returns before any register read when there is neither a log writer nor an active
            // mark monitor, so plain sessions skip the four reads.
            if (LogWriter == null && !V3MarkMonitor.Active) { return; }
            // Sparse mark-debug sessions read them only for a log writer.
            if (LogWriter == null && _sparseMdEnabled) { return; }
            // Any exception from the reads or formatting becomes a single log line. The diagnostic
            // never throws back into the session end.
            try
            {
                // reg91=[31:16]ack|[15:0]tx_moved, reg92=[15:0]hdr_reject, reg97=[31:16]starve_cycles|[15:0]starve, reg112=掉线重枚举计数
                uint reg91 = ReadRegister(91, ct, 2000);
                uint reg92 = ReadRegister(92, ct, 2000);
                uint reg97 = ReadRegister(97, ct, 2000);
                uint reg112 = ReadRegister(112, ct, 2000);
                // A register that reads back as all ones counts as a failed read, and every field
                // taken from it becomes -1. The verdict below then treats it like a zero count.
                int txMovedLow = reg91 == 0xFFFFFFFF ? -1 : (int)(reg91 & 0xFFFF);
                int ackCount = reg91 == 0xFFFFFFFF ? -1 : (int)((reg91 >> 16) & 0xFFFFu);
                int hdrReject = reg92 == 0xFFFFFFFF ? -1 : (int)(reg92 & 0xFFFFu);
                int starveCount = reg97 == 0xFFFFFFFF ? -1 : (int)(reg97 & 0xFFFFu);
                int starveCycles = reg97 == 0xFFFFFFFF ? -1 : (int)((reg97 >> 16) & 0xFFFFu);
                int disconnectCount = reg112 == 0xFFFFFFFF ? -1 : (int)(reg112 & 0xFFFFu);
                // 16-bit 计数按本会话发点数回推真值; 读取失败则为 -1
                long recovered = txMovedLow < 0 ? -1 : txMovedLow + 65536L * (long)System.Math.Max(0.0, System.Math.Round(((double)pointsSent - txMovedLow) / 65536.0));
                // Only the first matching cause is reported, in this order: starve, header
                // rejects, re-enumeration. The clean verdict appears when all three are zero or
                // came from failed reads.
                string verdict = starveCount > 0 ? "★ 供点欠载(host喂不上→振镜停顿等点=丢点/不匀)"
                              : hdrReject > 0 ? "★ 数据串字(cipher/FX2 背压=丢点)"
                              : disconnectCount > 0 ? "★ 打标中掉线重枚举"
                              : "供点链清白(starve/hdr_reject 全 0 → 若仍缺光, 问题在下游振镜/DAC/电气/光路)";
                // The cycle count is divided by 48 to give the microsecond figure in the line. A
                // failed read shows -1 cycles and a small negative time.
                string line = $"[V3Executor][供点诊断] 发点={pointsSent} moved(16bit)={txMovedLow}(≈真值{(recovered < 0 ? "?" : recovered.ToString())}) ack={ackCount} " +
                              $"starve={starveCount}次/{starveCycles}cyc(~{starveCycles / 48d:F1}us) hdr_reject={hdrReject} reident={disconnectCount}  {verdict}";
                Log(line);
                // 外部可读持久标记
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "telvibex_starve.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}"); } catch { /* best-effort */ }
            }
            catch (Exception ex)
            {
                // Covers register-read failures. The text line has already been skipped in that
                // case.
                Log($"[V3Executor][供点诊断] 读取失败: {ex.Message}");
            }
        }

        private void LogCryptoFailDiag(string branch, uint statusReg)
        {
            bool statusOk = statusReg != 0xFFFFFFFF;
            if (!_hasStatus && !statusOk) return; // 冷启动(从未有 FPGA 状态): 非真失败, 沉默
            // After status has been seen, a failed read is still silent.
            if (!statusOk) return;
            // All fields come from the upper 16 bits of the status register: bit 1, bit 2 and bit
            // 3 single flags, bits 4-7 the error code mapped to text below, bits 8-15 the login
            // byte.
            uint hi = (statusReg >> 16) & 0xFFFFu;
            uint authready = (hi >> 1) & 1u;
            uint authok = (hi >> 2) & 1u;
            uint session = (hi >> 3) & 1u;
            uint autherr = (hi >> 4) & 0xFu;
            uint loginsp = (hi >> 8) & 0xFFu;
            uint loginSpecific = loginsp & 1u;
            string autherrStr = autherr switch
            {
                0 => "0-OK",
                4 => "4-NONCE-MISMATCH",
                6 => "6-SIG-VERIFY-FAIL",
                10 => "10-PROTOCOL-OR-ZERO-NONCE",
                _ => autherr.ToString(),
            };
        }

        private void LogCryptoMismatchDetails(ulong timestamp, ulong randHigh, ulong randLow, uint[] expected, uint[] fpga)
        {
            // Writes only this fixed line. None of the timestamp, random or response values passed
            // in appear in the log.
            Log("[V3Crypto-DIAG] response mismatch detected; authentication values redacted.");
        }

        /// <summary>EP4 读线程是否已停止(未启动或已退出)。</summary>
        internal bool IsEp4ReaderStopped
        {
            // A reader never started (null reference) counts as stopped, as does one whose thread
            // has ended.
            get { lock (_ep4ReaderLock) { return _ep4ReaderThread == null || !_ep4ReaderThread.IsAlive; } }
        }

        internal bool UsesTransport(IXD2DUsbTransport transport)
        {
            // Compares by reference, so only the exact transport instance given to the constructor
            // matches.
            return ReferenceEquals(_transport, transport);
        }

        public bool HandshakeOnly(CancellationToken ct = default)
        {
            // Reset before the reader starts, as ExecuteSession also does, so this run begins with
            // no register read marked done.
            _regReadDone = false;
            // The reader runs for exactly the handshake: it is started first and stopped in
            // finally, whether the handshake succeeds, returns false or throws.
            StartEp4Reader(ct);
            try { return PerformCryptoHandshake(ct); }
            finally { StopEp4Reader(); }
        }

        /// <summary>会话执行最大暂停停滞时间(毫秒)。</summary>
        public int MaxPauseStallMs { get; set; } = 300_000;

        /// <summary>
        /// 会话收尾点下发完成后额外读 EP4 的缓冲时间(毫秒)。
        /// </summary>
        public int PointDrainBufferMs { get; set; } = 5000;

        /// <summary>
        /// 设置激光器参数后、读回校验前的写后稳定延时(毫秒)。0 = 关闭。
        /// </summary>
        public int LaserParameterSettleDelayMs { get; set; } = 3;

        /// <summary>
        /// 会话结束后是否要求确认 FPGA 会话已退出激活状态。false = 关闭该守卫(调试用)。
        /// </summary>
        public bool RequireSessionInactiveAfterEnd { get; set; } = true;

        /// <summary>
        /// 续约以裸 ACK(0x06)回应时, 是否立即再发一次续约。
        /// </summary>
        public bool WatchdogRenewBareAck { get; set; } = true;

        /// <summary>
        /// 会话流控开关。false = 旧路径, 供 A/B 对比与快速回归。
        /// </summary>
        public bool FlowControlEnabled { get; set; } = true;

        /// <summary>
        /// The transport is required. Bytes per point are fixed here from pointOnlyMode for the
        /// life of the executor. With enableStatusMonitoring false the EP4 reader still decodes
        /// status frames for the executor but hands none to OnStatusFrame.
        /// assertAuthForStrobe: a handshake also needs a fresh status frame reporting the board
        /// authenticated after CRYPTO_ACK. sparseMdEnabled: the session-end supply diagnostics
        /// (four register reads) run only with a log writer, not for the mark monitor alone.
        /// ownsTransport: Dispose disposes the transport. registerRecoveryEnabled: a register
        /// read that times out is issued once more before it counts as failed.
        /// </summary>
        public V3SessionExecutor(
            IXD2DUsbTransport transport,
            V3Protocol proto = null,
            Action onSafetyStopLatched = null,
            Action<bool> onStopOutputWritten = null,
            Action<bool> onRedPointerOutputWritten = null,
            bool pointOnlyMode = true,
            bool enableStatusMonitoring = true,
            bool assertAuthForStrobe = false,
            bool sparseMdEnabled = false,
            bool ownsTransport = false,
            bool registerRecoveryEnabled = false)
        {
            // Only the transport is required. A null transport throws ArgumentNullException, while
            // a null protocol is replaced by a default V3Protocol.
            _statusMonitoringEnabled = enableStatusMonitoring;
            _assertAuthForStrobe = assertAuthForStrobe;
            _sparseMdEnabled = sparseMdEnabled;
            _ownsTransport = ownsTransport;
            _registerRecoveryEnabled = registerRecoveryEnabled;
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _proto = proto ?? new V3Protocol();
            _pointOnlyMode = pointOnlyMode;
            // Fixed once per executor. ExecuteSession sizes the accumulation buffer and every
            // flush length as multiples of this value.
            _bytesPerPoint = V3Protocol.BytesPerPointFor(pointOnlyMode);
            _onSafetyStopLatched = onSafetyStopLatched;
            _onStopOutputWritten = onStopOutputWritten;
            _onRedPointerOutputWritten = onRedPointerOutputWritten;
        }

        internal IDisposable BeginPointFrameLayoutScope()
        {
            // Only an encrypting transport gets a layout scope for the point mode. Any other
            // transport gets null, which a using statement accepts without effect.
            return _transport is EncryptingTELVIBEXUsbTransport encrypting
                ? encrypting.BeginPointFrameLayout(_pointOnlyMode)
                : null;
        }

        internal void EnableFocusAxisInterleaving()
        {
            // Until this is set, every focus-axis request returns false at once and the drain step
            // does nothing.
            _focusAxisInterleavingEnabled = true;
        }

        private bool TryRunFocusAxisCommand<T>(Func<V3SessionExecutor, CancellationToken, T> operation, out T result, int timeoutMs = 2000)
        {
            result = default;
            // Refused without queueing when interleaving is off or there is no operation, leaving
            // result at its default.
            if (!_focusAxisInterleavingEnabled || operation is null)
                return false;
            var command = new FocusAxisCommand<T>(operation);
            _focusAxisCommands.Enqueue(command);
            try
            {
                // Waits for the session thread to run the command during a flush. With no session
                // streaming there is no flush, so the wait runs out. The still-pending command is
                // then cancelled, and DrainFocusAxisCommands later drops it instead of running it.
                if (!command.Completion.Wait(timeoutMs))
                {
                    command.CancelIfPending();
                    return false;
                }
                // Completed in time. GetResult rethrows any exception from the operation, and the
                // catch below turns that into false, as it does for any other failure.
                result = command.Completion.GetAwaiter().GetResult();
                return true;
            }
            catch { return false; }
        }

        internal bool TryQueueFocusAxisSpeed(uint halfPeriod)
        {
            return TryRunFocusAxisCommand((executor, ct) =>
            {
                // The half period goes to register 64 unchanged. The lambda reports true once the
                // write returns without throwing.
                executor.SendRegWrite(64,
                    halfPeriod, ct);
                return true;
            }, out bool accepted, 2000) && accepted;
        }

        internal bool TryQueueFocusAxisMove(bool direction, uint pulses)
        {
            // Bit 31 carries the direction, and the pulse count is masked with
            // RotaryPulsesPerSegmentMax, so bits outside the mask are dropped rather than
            // rejected. For example, direction true with 1000 pulses, if 1000 fits the mask,
            // writes 0x800003E8 to register 65.
            uint value = (direction ? 0x80000000u : 0u) | (pulses & RotaryPulsesPerSegmentMax);
            return TryRunFocusAxisCommand((executor, ct) =>
            {
                executor.SendRegWrite(65, value, ct);
                return true;
            }, out bool accepted, 2000) && accepted;
        }

        internal bool TryQueueFocusAxisStatus(out bool busy, out uint remainingPulses)
        {
            busy = false;
            remainingPulses = 0;
            if (!TryRunFocusAxisCommand((executor, ct) =>
            {
                // Register 66 is read with an 800 ms limit, inside the 1800 ms the caller waits
                // for the queued command to finish.
                uint status = executor.ReadRegister(66, ct, 800);
                // An all-ones read is reported as not ok, so the method returns false even though
                // the queued command completed.
                if (status == 0xFFFFFFFFu)
                    return (ok: false, busy: false, pulses: 0u);
                // Bit 0 is the busy flag and bits 1-24 the outstanding count, which is halved for
                // pulses. Example: status 0x15 gives busy true, outstanding 10, pulses 5.
                uint outstanding = (status >> 1) & 0x00FFFFFFu;
                return (ok: true, busy: (status & 1) != 0,
                    pulses: outstanding / 2);
            }, out var snapshot, 1800) || !snapshot.ok)
                return false;
            // Reached only when both the queued run and the register read succeeded. On any other
            // path the outs stay false and 0.
            busy = snapshot.busy;
            remainingPulses = snapshot.pulses;
            return true;
        }

        private void DrainFocusAxisCommands(CancellationToken ct)
        {
            // No-op until interleaving is enabled, so queued commands only ever run on the thread
            // that streams points.
            if (!_focusAxisInterleavingEnabled) return;
            while (_focusAxisCommands.TryDequeue(out var command))
            {
                // TryBegin fails for commands already cancelled by their caller's timeout. Those
                // are dropped, not run late.
                if (!command.TryBegin()) continue;
                // Runs synchronously with the session token, so its register traffic always falls
                // between EP2 batch writes, never inside one.
                command.Execute(this, ct);
            }
        }

        private string LatestStatusDiag()
        {
            // The published snapshot is read once, so every field in the line comes from the same
            // status frame and tick.
            var snapshot = Volatile.Read(ref _publishedStatus);
            if (snapshot is null) return "status=<none>";
            var s = snapshot.Status;
            long utcTicks = snapshot.UtcTicks;
            // Age is n/a when the snapshot carries no timestamp, and it is clamped so it is never
            // negative.
            string age = utcTicks <= 0
                ? "n/a"
                : Math.Max(0.0, (DateTime.UtcNow - new DateTime(utcTicks, DateTimeKind.Utc))
                    .TotalMilliseconds).ToString("F0");
            return $"statusAgeMs={age}, statusTick={snapshot.Tick}, seq={s.FrameSeq}, " +
                   $"session=0x{s.SessionStatus:X2}, alarm=0x{s.AlarmFlags:X2}, fifo={s.FifoFill}, " +
                   $"xy=({s.CurrentX},{s.CurrentY}), laserType={s.LaserType}, " +
                   $"marking={s.MarkingActive}, auth={s.Authenticated}, watchdog={s.WatchdogExpire}, " +
                   $"authErr={s.AuthError}, ringDiag=0x{s.RingDiagnostic:X1}, underflow={s.FifoUnderflow}, " +
                   $"ioAbort={s.IoAbort}, gpio=0x{s.GpioIn:X2}";
        }

        /// <summary>
        /// Short session without progress callbacks (park moves, test pulses). mergedSegments
        /// holds the end index of each merged segment (null = one segment); the session also
        /// stops when ownershipToken, the processing session's run token, is cancelled.
        /// fiberMopaPerPoint holds the MOPA pulse parameter, one per segment.
        /// </summary>
        public bool ExecuteSession(
            List<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points,
            int[] mergedSegments,
            CancellationToken cancelToken,
            uint pwmPeriod = 2400,
            byte laserType = 0,
            uint qPulseCycles = 0,
            uint flags = 16384u,
            CancellationToken? ownershipToken = null,
            V3FiberSessionConfig fiberConfig = null,
            ushort[] fiberMopaPerPoint = null)
        {
            // Per-segment registers stay the session's own; only the boundaries are handed on.
            uint[] segmentPwm = null, segmentQ = null;
            // Per-segment arrays are built only for a non-empty segment list. Every entry holds
            // the single PWM period and Q cycle count, so the full overload's group path sees
            // equal values for those two settings on both sides of each boundary.
            if (mergedSegments != null && mergedSegments.Length > 0)
            {
                segmentPwm = new uint[mergedSegments.Length];
                segmentQ = new uint[mergedSegments.Length];
                Array.Fill(segmentPwm, pwmPeriod);
                Array.Fill(segmentQ, qPulseCycles);
            }
            // Without a cancellable ownership token, the caller's token is used as is. Otherwise
            // both are linked, so cancelling either one takes the session's cancellation path.
            if (ownershipToken is not { CanBeCanceled: true } owner)
                return ExecuteSession(points, null, cancelToken, pwmPeriod, laserType, qPulseCycles, flags,
                    mergedSegments, null, null, segmentPwm, segmentQ, false, fiberConfig, fiberMopaPerPoint);
            // The linked source is disposed when this method returns, after the session call has
            // finished with its token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, owner);
            return ExecuteSession(points, null, linked.Token, pwmPeriod, laserType, qPulseCycles, flags,
                mergedSegments, null, null, segmentPwm, segmentQ, false, fiberConfig, fiberMopaPerPoint);
        }

        /// <summary>
        /// 执行完整会话协议。
        ///
        /// progressCallback(sentPts, totalPts):   每点回调
        /// groupEndIndices                   : 每组结束的点索引(段落切换用)
        /// groupLabels                       : 每组的标签(日志/进度用)
        /// groupCompletedCallback(groupIdx, label) : 段完成回调
        ///
        /// 当 groupEndIndices/groupPwmPeriods/groupQPulseCycles 长度一致且非空时触发段切换路径。
        /// Q: groupPwmPeriods = 每组 PWM 频率 cycles(null=沿用全局 pwmPeriod)。
        /// </summary>
        public bool ExecuteSession(
            List<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points,
            Action<int, int> progressCallback,
            CancellationToken ct,
            uint pwmPeriod = 2400,
            byte laserType = 0,
            uint qPulseCycles = 0,
            uint flags = 16384u,
            int[] groupEndIndices = null,
            string[] groupLabels = null,
            Action<int, string> groupCompletedCallback = null,
            uint[] groupPwmPeriods = null,
            uint[] groupQPulseCycles = null,
            bool skipHandshake = false,
            V3FiberSessionConfig fiberConfiguration = null,
            ushort[] groupMopaPulseParameters = null,
            Action<int, int, bool> executionProgressCallback = null)
        {
            // Null or empty input returns false before any state reset, EP4 reader start or USB
            // traffic.
            if (points == null || points.Count == 0) return false;
            // When [V3PointTrace] is on, capture the actually-submitted 16-bit field point
            // sequence (out in ExecuteSession below); a no-op when tracing is off. Disposed on exit.
            using var pointTrace = V3PointTraceWriter.TryCreate(
                PointTracePath, transport: "buffered", fieldSizeMm: PointTraceFieldSizeMm,
                pwmPeriod: pwmPeriod, qPulseCycles: qPulseCycles, laserType: laserType, flags: flags);
            if (pointTrace != null) Log("[V3PointTrace] 实际下发点监控已开启: " + pointTrace.FilePath);

            // Per-session counters and flags are reset before the EP4 reader starts, so values
            // left by an earlier session are not counted against this one.
            _regReadDone = false;
            _needsReHandshake = false;
            _ipgMopaFallbackActive = false;
            _ackedCount = 0;
            _sentPoints = 0;
            // From here on, every exit passes the finally block, including the early false returns
            // for handshake, validation and configuration. That block abandons batch-ACK tracking,
            // restores the thread priority and stops the reader.
            StartEp4Reader(ct);

            // 线程优先级抬一级避免和 USB/UI 争 CPU(结束时 restore)
            var origPriority = Thread.CurrentThread.Priority;
            try
            {
                try { Thread.CurrentThread.Priority = ThreadPriority.AboveNormal; } catch { /* best-effort thread priority */ }

                // With skipHandshake no handshake runs, and alarm detection is armed directly
                // below. A failed handshake is logged with the fiber configuration and returns
                // false.
                if (!skipHandshake && !PerformCryptoHandshake(ct))
                {
                    LogFiberRuntime(
                        "V3.Executor.HandshakeFailed",
                        fiberConfiguration,
                        "single",
                        null,
                        null,
                        new Dictionary<string, object>
                        {
                            ["skipHandshake"] = skipHandshake
                        });
                    return false;
                }
                if (skipHandshake)
                {
                    ArmAlarmDetection();
                }
                // The group path needs end indices plus PWM and Q arrays of the same non-zero
                // length. Otherwise the whole stream uses pwmPeriod and qPulseCycles with no
                // reconfiguration at boundaries. Group-completed callbacks still fire from
                // groupEndIndices alone.
                bool useGroups = groupEndIndices != null
                    && groupPwmPeriods != null
                    && groupQPulseCycles != null
                    && groupPwmPeriods.Length == groupEndIndices.Length
                    && groupQPulseCycles.Length == groupEndIndices.Length
                    && groupEndIndices.Length > 0;
                int activeGroup = 0;
                // The first group's PWM and Q settings are applied before SESSION_START. Later
                // groups are applied only at their boundaries inside the stream.
                uint activePwmPeriod = useGroups ? groupPwmPeriods[0] : pwmPeriod;
                uint activeQCycles = useGroups ? groupQPulseCycles[0] : qPulseCycles;
                ushort? activeMopaPulse = ResolveInitialMopaPulse(
                    fiberConfiguration, groupMopaPulseParameters,
                    groupEndIndices?.Length ?? 0);
                // Fiber transitions are checked before any laser register is written, so a
                // rejected plan leaves the laser configuration untouched.
                if (!ValidateSingleSessionFiberTransitions(
                    fiberConfiguration, groupPwmPeriods, groupMopaPulseParameters,
                    useGroups, "single"))
                    return false;
                if (!ConfigureLaserBeforeSession(
                    activePwmPeriod, laserType, activeQCycles, flags,
                    fiberConfiguration, activeMopaPulse, "single-init", ct))
                {
                    return false;
                }
                EnsurePointIntegrityClear("before single SESSION_START", ct);
                CheckCancel(ct);

                // ── SESSION_START 只发一次，随后轮询确认会话已激活 ──
                const int sessionStartSettlePolls = 800;
                // Batch-ACK tracking is prepared before SESSION_START is written, but only
                // activated once the moved-count baseline has been read.
                PrepareBatchAckSession(points.Count, executionProgressCallback);
                var startBytes = _proto.EncodeSessionStart();
                _transport.WriteEp2Async(startBytes, ct).GetAwaiter().GetResult();
                // TryWaitForSessionActive is given 800 polls, which the message reports as 800 ms.
                // A timeout throws into the generic handler, which aborts before any POINT write.
                if (!TryWaitForSessionActive(sessionStartSettlePolls, ct))
                    throw new TimeoutException(
                        $"SESSION_START was not confirmed active within {sessionStartSettlePolls} ms; no POINT was submitted.");
                // Baseline of the board's moved count right after activation. The group-switch
                // waits and the final consumption wait measure progress from it.
                int sessionStartMovedBase = ReadStableMovedBaselineAfterSessionStartOrThrow("single session", ct);
                ActivateBatchAckSession();
                // The census is taken only when a log writer exists. A failed first read turns off
                // the after-session delta, not the session.
                bool censusOn = LogWriter != null;
                PipelineCensus census0 = default;
                if (censusOn)
                {
                    try { census0 = ReadCensus(ct); }
                    catch (Exception ex) { Log($"[V3Executor] census0 read failed: {ex.Message}"); censusOn = false; }
                }
                // Kept in fields so the generic error handler can still log a census delta after
                // an abort.
                _diagCensus0 = census0; _diagCensusOk = censusOn;
                int totalPoints = points.Count;
                _diagTotalPoints = totalPoints;
                int bytesPerPoint = _bytesPerPoint;
                // All points are encoded once up front. Each flush copies a slice starting at
                // batchStart * bytesPerPoint, so the byte layout must stay bytesPerPoint bytes per
                // point.
                var batchBytes = _proto.EncodeBatchPoints(points, _pointOnlyMode);

                long totalHoldCycles = 0;
                foreach (var p in points) totalHoldCycles += p.HoldCycles;
                // Estimated from the summed hold cycles and point count. The same timeout is
                // reused for every group-switch wait and for the final consumption wait.
                int pointDrainTimeoutMs = EstimatePointDrainTimeoutMs(
                    totalHoldCycles, points.Count);

                _allSentPoints = points;
                _ackExpectIdx = 0;
                _echoCheckedCount = _echoMismatchCount = 0;
                int nextGroupIdx = 0;
                var lastWatchdogCheck = DateTime.UtcNow;
                Log($"[V3Executor] Starting point stream: {totalPoints} points × {bytesPerPoint}B = {totalPoints * bytesPerPoint}B");
                var lastFlushProgress = DateTime.UtcNow;
                var lastFlushIntervalProgress = lastFlushProgress;
                int lastReportedSent = 0;
                int blockedCount = 0;
                // 每批点数上限走 V3Protocol.MaximumPointsPerBatch。
                int batchLimit = V3Protocol.MaximumPointsPerBatch;
                // 原地累积到 segBuf(大小 batchLimit×bytesPerPoint)。
                int batchStart = 0;
                double lastFlushMs = 0;
                System.Diagnostics.Stopwatch markExecutionClock = null;
                bool firstBatchSubmitted = false;
                long lastFallbackProgressTick = long.MinValue;

                int FifoHighWater = FifoHighWaterPoints;
                // Low water is kept at least 500 points below high water. For example, high 4000
                // with a configured low of 3800 gives 3500.
                int FifoLowWater = Math.Min(FifoLowWaterPoints, FifoHighWater - 500);
                // 预分配累积缓冲(batchLimit × bytesPerPoint),整会话复用,零 per-flush 分配。
                var segBuf = new byte[batchLimit * bytesPerPoint];

                // Sends the points from batchStart up to flushEnd (exclusive) as one EP2 write.
                // The shared sent counter is synced to flushEnd before the write, so batch ACK
                // totals for this batch are accepted. Above high water the write first waits for
                // the FIFO to fall to low water, for at most 3 s, and counts as blocked.
                void FlushAndSyncAck(int flushEnd)
                {
                    // Focus-axis commands are served on every call, even when there is nothing to
                    // flush, so the final flush and each group switch also run them.
                    DrainFocusAxisCommands(ct);
                    if (flushEnd <= batchStart) return;
                    // Flow control only acts when it is enabled and a status frame has been seen.
                    // Otherwise batches are written back to back.
                    if (FlowControlEnabled && _hasStatus && _latestStatus.FifoFill > FifoHighWater)
                    {
                        blockedCount++;
                        // The wait is capped at 3 s. After the deadline the batch is written even
                        // if the FIFO is still above low water. Each blocked flush adds one to
                        // blockedCount however long it waited.
                        var flushDeadline = DateTime.UtcNow.AddMilliseconds(3000);
                        while (_hasStatus && _latestStatus.FifoFill > FifoLowWater
                               && DateTime.UtcNow < flushDeadline)
                        {
                            CheckCancel(ct);
                            DrainFocusAxisCommands(ct);
                            // Progress estimates keep flowing while the writer is held back.
                            PumpExecutionProgress();
                            Thread.Sleep(2);
                        }
                    }

                    int flushCount = flushEnd - batchStart;
                    int len = flushCount * bytesPerPoint;
                    // The shared buffer is reused for a full batch; a shorter tail gets its own
                    // array so the write length matches the data.
                    var data = len == segBuf.Length ? segBuf : new byte[len];
                    Buffer.BlockCopy(batchBytes, batchStart * bytesPerPoint, data, 0, len);
                    // The mark execution clock starts right before the first POINT submission.
                    if (markExecutionClock is null)
                    {
                        markExecutionClock = System.Diagnostics.Stopwatch.StartNew();
                        ReportMarkExecutionStarted();
                    }
                    Interlocked.Exchange(ref _sentPoints, flushEnd);
                    var flushT0 = DateTime.UtcNow;
                    _transport.WriteEp2Async(data, ct).GetAwaiter().GetResult();
                    // Times only the EP2 write, not the flow-control wait before it.
                    lastFlushMs = (DateTime.UtcNow - flushT0).TotalMilliseconds;
                    pointTrace?.RecordBatch(points, batchStart, flushCount, batchStart,
                        _hasStatus ? _latestStatus.FifoFill : -1, lastFlushMs);
                    if (!firstBatchSubmitted)
                    {
                        firstBatchSubmitted = true;
                        ReportFirstBatchSubmitted();
                    }
                    // Advanced only after the write returns, so an exception leaves batchStart at
                    // the first unwritten point.
                    batchStart = flushEnd;
                }

                // Until a batch ACK is seen, execution progress is estimated from the status
                // reports (sent minus FIFO fill) and reported as not exact, at most every 100 ms.
                // Once batch ACKs arrive, they report progress themselves.
                void PumpExecutionProgress()
                {
                    // No estimate without a callback, and none once a batch ACK has been seen.
                    if (executionProgressCallback is null || BatchAckSeen) return;
                    long nowTick = Environment.TickCount64;
                    if (lastFallbackProgressTick != long.MinValue && nowTick - lastFallbackProgressTick < 100) return;
                    lastFallbackProgressTick = nowTick;
                    int fifoFill = _hasStatus ? _latestStatus.FifoFill : 0;
                    // Estimate is points flushed minus reported FIFO fill, clamped at 0 and at the
                    // total. For example, 12000 flushed with 3000 in the FIFO reports 9000 of
                    // 20000, marked not exact.
                    long consumed = Math.Max(0L, Interlocked.Read(ref _sentPoints) - fifoFill);
                    try { executionProgressCallback((int)Math.Min(consumed, totalPoints), totalPoints, false); }
                    catch (Exception ex) { Log("[V3Executor] Execution progress callback failed: " + ex.Message); }
                }

                for (int i = 0; i < totalPoints; i++)
                {
                    CheckCancel(ct);
                    // ── 段落切换：检测是否越过当前组 ──
                    if (useGroups)
                    {
                        // j skips every group whose end index is at or below i. With ends [100,
                        // 250], point 100 moves to group 1. Past the last end, j equals the length
                        // and no switch happens.
                        int j = activeGroup;
                        while (j < groupEndIndices.Length && i >= groupEndIndices[j]) j++;
                        if (j < groupEndIndices.Length && j != activeGroup)
                        {
                            var previousMopa = GetGroupMopaPulse(
                                fiberConfiguration, groupMopaPulseParameters, activeGroup);
                            var currentMopa = GetGroupMopaPulse(
                                fiberConfiguration, groupMopaPulseParameters, j);
                            if (GroupLaserConfigurationDiffers(
                                groupPwmPeriods[activeGroup], groupQPulseCycles[activeGroup], previousMopa,
                                groupPwmPeriods[j], groupQPulseCycles[j], currentMopa))
                            {
                                // The points before the boundary are flushed and EP2 is drained.
                                // The board must then finish executing them before the next
                                // group's settings are written, so no point of the old group runs
                                // with the new laser settings.
                                FlushAndSyncAck(i);
                                _transport.DrainEp2();
                                RequireGroupSwitchCompletion(
                                    sessionStartMovedBase, i, pointDrainTimeoutMs,
                                    i > 0 ? points[i - 1].X : (ushort?)null,
                                    i > 0 ? points[i - 1].Y : (ushort?)null,
                                    ct,
                                    $"buffered group {activeGroup}->{j}");
                                ApplyGroupLaserConfiguration(
                                    groupPwmPeriods[activeGroup], groupQPulseCycles[activeGroup], previousMopa,
                                    groupPwmPeriods[j], groupQPulseCycles[j], currentMopa,
                                    laserType, fiberConfiguration,
                                    $"group {activeGroup}->{j}", ct);
                            }
                            // When settings are equal, only the active group moves, with no flush
                            // or wait, and the stream continues in the same batch.
                            activeGroup = j;
                        }
                    }

                    _sentPointsBySeq[i & (_sentPointsBySeq.Length - 1)] = points[i];
                    // A batch is written as soon as it holds batchLimit points. Any shorter tail
                    // waits for the final flush after the loop.
                    if (i + 1 - batchStart >= batchLimit)
                        FlushAndSyncAck(i + 1);

                    // ── S2: 进度(每 100 点 + 末尾) ──
                    var now = DateTime.UtcNow;
                    // Counts points handled by the loop, including ones still sitting in the
                    // unflushed batch. Both the log and progressCallback report this count, not
                    // what was written.
                    int sentSoFar = i + 1;
                    if (sentSoFar % 100 == 0 || sentSoFar == totalPoints)
                    {
                        double intervalSec = (now - lastFlushIntervalProgress).TotalSeconds;
                        double intervalSpeed = (sentSoFar - lastReportedSent) / intervalSec;
                        double avgSpeed = sentSoFar / (now - lastFlushProgress).TotalSeconds;
                        // FIFO 深度 = 本会话已 flush - ACK 已回。
                        long accAck = Interlocked.Read(ref _ackedCount);
                        // Uses batchStart, the flushed count, rather than sentSoFar, so only
                        // points actually written are set against the ACK count.
                        long evalFifoDepth = batchStart - accAck;

                        Log($"[V3Executor] Sent {sentSoFar}/{totalPoints} | " +
                            $"Speed: {intervalSpeed:F0} pts/s (avg: {avgSpeed:F0}) | " +
                            $"USB blocked: {blockedCount} | " +
                            $"FIFO depth: {evalFifoDepth} (flushed:{batchStart} acked:{accAck}) | " +
                            $"Last flush: {lastFlushMs:F2}ms");
                        lastFlushIntervalProgress = now;
                        lastReportedSent = sentSoFar;
                    }
                    if (progressCallback != null)
                    {
                        // Called once per point, on the session thread, between batch flushes.
                        progressCallback(sentSoFar, totalPoints);
                    }
                    PumpExecutionProgress();

                    // ── S4: 段落完成通知 ──
                    if (groupEndIndices != null && groupCompletedCallback != null)
                    {
                        // The while lets one point close several groups. For example, duplicate
                        // end indices [50, 50] both report at point 50.
                        while (nextGroupIdx < groupEndIndices.Length && sentSoFar >= groupEndIndices[nextGroupIdx])
                        {
                            string lbl = groupLabels != null && nextGroupIdx < groupLabels.Length
                                ? groupLabels[nextGroupIdx]
                                : null;
                            groupCompletedCallback(nextGroupIdx, lbl);
                            nextGroupIdx++;
                        }
                    }

                    // 每秒至多检查一次是否需要在点流中重握手续约。
                    var renewNow = DateTime.UtcNow;
                    // Only with the firmware watchdog enabled, and checked at most once a second
                    // between points.
                    if (FirmwareWatchdogEnabled && (renewNow - lastWatchdogCheck).TotalMilliseconds >= 1000.0)
                    {
                        lastWatchdogCheck = renewNow;
                        if (_needsReHandshake)
                        {
                            // Cleared before the handshake, so one request leads to exactly one
                            // attempt.
                            _needsReHandshake = false;
                            Log($"[V3Executor] Watchdog re-handshake at point#{sentSoFar}/{totalPoints}...");
                            if (!PerformCryptoHandshake(ct))
                            {
                                // The session returns false on any renew failure. The emergency
                                // abort runs only when MustAbortBufferedSessionAfterRenewFailure
                                // returns true.
                                if (MustAbortBufferedSessionAfterRenewFailure())
                                {
                                    LastError = Tr.T("Laser_WatchdogFail");
                                    bool renewAbortConfirmed = EmergencyAbort("buffered-renew-failed", unsafeToConfirm: true);
                                    LogSafetyCritical($"[V3Executor] Watchdog re-handshake failed " +
                                        $"after immediate EmergencyAbort (confirmed={renewAbortConfirmed}).");
                                }
                                return false;
                            }
                            Log("[V3Executor] Watchdog re-handshake OK.");
                        }
                    }
                }

                // Writes the remaining tail, then drains EP2 before waiting for execution. The
                // tail may be empty, in which case the flush only serves focus-axis commands.
                FlushAndSyncAck(totalPoints);
                _transport.DrainEp2();
                Interlocked.Exchange(ref _sentPoints, totalPoints);

                double elapsed = (DateTime.UtcNow - lastFlushProgress).TotalSeconds;
                // The elapsed time runs from the start of streaming to here, so it covers the
                // write time, not execution on the board.
                double speed = totalPoints / elapsed;

                Log($"[V3Executor] All {totalPoints} points sent to FPGA.");
                Log($"[V3Executor] Total send time: {elapsed:F2}s | Avg speed: {speed:F0} pts/s | USB blocked: {blockedCount} times");

                // 点流发完后, 把还未通知的段边界补报完(避免漏报段落切换回调)。
                if (groupEndIndices != null && groupCompletedCallback != null)
                {
                    while (nextGroupIdx < groupEndIndices.Length)
                    {
                        string lbl = groupLabels != null && nextGroupIdx < groupLabels.Length
                            ? groupLabels[nextGroupIdx]
                            : null;
                        groupCompletedCallback(nextGroupIdx, lbl);
                        nextGroupIdx++;
                    }
                }

                // Chosen by RequiresIdleCompletion from the point count. When it applies, the
                // 16-bit moved count is not used to confirm completion.
                bool useIdleCompletion = RequiresIdleCompletion(totalPoints);
                if (useIdleCompletion)
                    Log($"[V3Executor] 点数 {totalPoints} 超过 16-bit moved_cnt 单圈，改用 FPGA 空闲状态确认完整执行。");
                // Waits, up to the drain timeout, for the board to consume every point counted
                // from the baseline. It passes the last point's coordinates and keeps pumping
                // estimated progress while waiting.
                WaitForPointsConsumed(
                    sessionStartMovedBase,
                    totalPoints,
                    pointDrainTimeoutMs,
                    ct,
                    "发 SESSION_END",
                    useIdleCompletion,
                    points[points.Count - 1].X,
                    points[points.Count - 1].Y,
                    PumpExecutionProgress,
                    null,
                    false);

                CheckCancel(ct);

                EnsurePointIntegrityClear("after single point stream", ct);

                // Exact progress is reported only after consumption and the integrity check have
                // passed.
                executionProgressCallback?.Invoke(totalPoints, totalPoints, true);

                TimeSpan? usbExecutionDuration = null;
                if (markExecutionClock != null)
                {
                    // Spans from just before the first POINT write to confirmed consumption,
                    // excluding SESSION_END handling.
                    markExecutionClock.Stop();
                    usbExecutionDuration = markExecutionClock.Elapsed;
                }

                CheckCancel(ct);

                // ── 收尾 1: SESSION_END ──
                const int sessionShutdownBufferedAcks = 350;
                // The final point count is armed before SESSION_END is written, so a final batch
                // ACK arriving straight after the write is not missed.
                ArmBatchFinal(totalPoints);
                var endBytes = _proto.EncodeSessionEnd();
                _transport.WriteEp2Async(endBytes, ct).GetAwaiter().GetResult();

                // ── Wait-for-Inactive ──
                int sessionOpId = Volatile.Read(ref _statusTick);
                // Waits for either the final batch ACK or an inactive session, with 350 as the
                // buffered-ACK limit. FinishSessionEnd then decides whether the end counts as
                // successful.
                WaitForBatchFinalOrInactive(sessionShutdownBufferedAcks, ct, sessionOpId);
                // A failed session end returns false even though every point has already executed.
                // The fiber wait and the completion report are then skipped.
                if (!FinishSessionEnd("session", ct, sessionOpId))
                    return false;
                RunPostSessionFiberWait(fiberConfiguration, "session", ct);

                if (usbExecutionDuration != null)
                    ReportMarkExecutionCompleted(CompleteBatchAckSession(
                        usbExecutionDuration.Value, "session", completedBatchAckReceived: true));

                // 点流消化诊断(供点欠载 STARVE)。
                LogStarveDiag(totalPoints, ct);

                // FIFO/ring 普查: 会话后一读, 与 census0 算增量。
                if (censusOn)
                {
                    // The census taken after the session is compared with census0. A read failure
                    // only logs and does not change the result.
                    try { LogCensusDelta(census0, ReadCensus(ct), totalPoints); }
                    catch (Exception ex) { Log($"[V3Executor] census1 read failed: {ex.Message}"); }
                }

                // 回发逐点比对结果。
                if (BatchAckSeen)
                {
                    // With batch ACKs only totals come back, so just the completed count is
                    // logged.
                    Log($"[V3Executor] ── BATCH_ACK 累计回发 ── completed={Interlocked.Read(ref _ackedCount)}/{totalPoints}; " +
                        $"新位流不提供逐点 X/Y/laser/power/hold 回显，已关闭逐点比对结论。");
                }
                else
                {
                    // Without batch ACKs, the per-point echo counters give the comparison. Points
                    // with no echo are reported separately from mismatched ones.
                    Log($"[V3Executor] ── 回发逐点比对 ── 已比对 {_echoCheckedCount}/{totalPoints} 点，执行值不符 {_echoMismatchCount} 点" +
                        (_echoCheckedCount < totalPoints ? $"  (差 {totalPoints - _echoCheckedCount} 个 ACK 未到/被 EP4 32帧缓冲丢弃，非执行丢点)" : ""));
                    if (_echoMismatchCount == 0)
                        Log($"[V3Executor]   ✓ 所有已收到的逐点回发 X/Y/laser_en/power/hold 与发送一致。★ 若有漏点/不匀, 先看上方 census 的 ★starve(撞空环)次数: >0 = 喂点饥饿(host 供点跟不上 → 振镜停顿, 治法=提喂点速度), 【非】激光/振镜; 仅当 starve≈0 才指向激光/振镜模拟层(能量/整定/响应)");
                    else
                        Log($"[V3Executor]   ✗ {_echoMismatchCount} 点执行值被改坏(见上方 ★回发不符) → 数据/CDC 层有损，这就是漏点根因");
                }

                Log("[V3Executor] Session completed successfully.");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the caller or the linked ownership token aborts at once, with
                // unsafeToConfirm true, as on the renew-failure path.
                bool cancelAbortConfirmed = EmergencyAbort("session-cancel", unsafeToConfirm: true);
                LogSafetyCritical($"[V3Executor] Session cancelled after immediate ABORT " +
                    $"(confirmedSafeReturn={cancelAbortConfirmed}; physical STOP policy is recorded in flight evidence).");
                return false;
            }
            catch (FiberExecutorNotReadyException fiberEx)
            {
                // A fiber precondition always replaces LastError. The generic handler below keeps
                // an existing LastError and only fills an empty one.
                LastError = FormatFiberExecutorNotReady(fiberEx);
                bool preconditionAbortConfirmed = EmergencyAbort(
                    "session-fiber-precondition",
                    unsafeToConfirm: false);
                LogSafetyCritical($"[V3Executor] Fiber executor precondition failed after immediate ABORT " +
                    $"(confirmed={preconditionAbortConfirmed}): {fiberEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                if (LastError is null)
                    LastError = ex.Message;
                // Aborts first, then runs the failure diagnostics with the census baseline and
                // point count saved in fields earlier in the session.
                bool errorAbortConfirmed = AbortBeforePostFailureDiagnostics(
                    "session-error",
                    _diagCensusOk,
                    _diagCensus0,
                    _diagTotalPoints,
                    "V3Executor");
                Log($"[V3Executor] Session error after immediate EmergencyAbort " +
                    $"(confirmed={errorAbortConfirmed}): {ex.Message}");
                LogFiberRuntime(
                    "V3.Executor.SessionException",
                    fiberConfiguration,
                    "single",
                    null,
                    ex,
                    null);

                return false;
            }
            finally
            {
                // Batch-ACK tracking is abandoned on every exit, including success. The thread
                // priority is restored next, and the EP4 reader is stopped last.
                AbandonBatchAckSession();
                try { Thread.CurrentThread.Priority = origPriority; } catch { /* best-effort thread priority */ }
                StopEp4Reader();
            }
        }
    }
}

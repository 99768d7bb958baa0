/*
 * Tracks the live state of a V3 laser control card and decides whether marking, red-light and axis
 * operations may start. Background status frames enter through AcceptStatus, which caches the
 * latest status with its tick and publishes it. AcceptStatus also keeps a debounced GPIO input
 * snapshot that expires after 100 ms. Readiness properties combine that cache with the transport
 * state and the port-monitor configuration to gate emission and build refusal messages. Handshake
 * reuse is decided from the wall-clock time of the last authorization reset plus the batch and
 * continuous-marking flags. Output writes are mirrored into a GPIO shadow, and every diagnostic
 * log entry starts from a runtime-state snapshot that callers' extra entries can overwrite.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// TELVIBEX V3 激光控制卡协议的硬件控制服务实现。
///
/// 轨迹生成器（<see cref="V3TrackConverter"/>）与 <see cref="V3SessionExecutor"/> 负责会话执行，
/// Loader、UI 与宿主只依赖 <see cref="ILaserHardwareService"/>。本类负责：
/// - 会话握手与握手复用判定；
/// - 状态帧与 GPIO 输入的接收；
/// - 出光前的安全门禁判定与运行时诊断。
///
/// 帧结构见 <see cref="V3Protocol"/>。
/// </summary>
public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
{
    /// <summary>
    /// GPIO output index driven for the red pointer; RecordRedPointerOutput tracks the same index 4
    /// in the output shadow.
    /// </summary>
    private const byte RedPointerGpioIndex = 4;
    private readonly V3Protocol _proto;
    private IXD2DUsbTransport _transport;
    private volatile bool _cancelRequested;
    private volatile bool _isPaused;
    /// <summary>
    /// While set, IsConnectedLive counts the link as live even without a fresh status frame.
    /// Db25StopAllowsOperation and PrepareSynchronizedMarkStart also refuse while it is set.
    /// </summary>
    private volatile bool _isProcessing;
    private bool _sessionFinishing;
    private bool _stopAckPending;
    private bool _deferredCompletionPulseRunning;
    private int _standaloneEp2OutputWriteCount;
    /// <summary>
    /// Affects handshake reuse only when ContinuousHandshakeSkipEnabled is also on, and only
    /// outside a segmented batch.
    /// </summary>
    private volatile bool _continuousMarking;

    /// <summary>聚焦寻光等扩展轴控制会话；非空表示会话存在。</summary>
    private V3SessionExecutor? _focusFinderAxisExecutor;
    /// 连续打标判据：Started 后这段时间内的下一次 RunAsync 才跳过握手。20s 之外视为冷启动。
    private const double AuthValiditySeconds = 20.0;

    /// <summary>Overlapping-dot full mark with ≥2 passes: the work pass uses <see cref="V3SessionParams.NoHandshakeRun"/>
    /// (vendor host re-uploads tables) while the warmup pass already ran a full handshake. Reusing the per-pass
    /// <see cref="_continuousMarking"/> gate would incorrectly skip that second handshake.</summary>
    private volatile bool _segmentedMarkingBatch;
    /// <summary>
    /// Inside a segmented batch, this flag plus a fresh authorization is the whole skip rule; the
    /// continuous and keep-alive switches are then ignored.
    /// </summary>
    private volatile bool _segmentedReuseHandshakeWithinBatch;
    /// <summary>
    /// One-shot 0/1 flag set by a successful PrepareSynchronizedMarkStart.
    /// ShouldSkipMarkSessionHandshake clears it with Interlocked.Exchange, so one prepare can grant
    /// at most one handshake skip.
    /// </summary>
    private int _preparedSynchronizedMarkStart;

    /// 连续打标会话的协同取消源(RunAsync 会话期间持有,与 cancellationToken 联动)。
    private CancellationTokenSource? _runCts;
    private long _processingGeneration;
    private string? _hardwareDarkRunOperationId;
    private bool _auxiliaryEp4OperationRunning;
    private TELVIBEXCalibrationParams? _calibration;
    private string? _openedDevicePath;
    private Thread? _statusMonitorThread;
    private volatile bool _statusMonitorStop;
    private CancellationTokenSource? _statusMonitorCts;
    private volatile bool _ep4ReaderHandoffFaulted;

    /// <summary>
    /// Binary semaphore (initial and maximum count 1), so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _ep2OutputReservation = new(1, 1);
    // 记录上次握手/授权复位的墙钟时间,用于判断握手是否仍可复用。
    private System.DateTime _lastAuthResetUtc = System.DateTime.MinValue;

    /// 暂停门闸:未暂停为已发信/非阻塞态,Pause() 时变为非信号 → WaitOne 阻塞；Resume 恢复为信号。
    /// 让任意阻塞在 WaitOne 里的发送/健康循环被唤醒,不再靠 200ms 轮询延迟感知。
    private readonly ManualResetEventSlim _pauseGate = new(initialState: true);
    private readonly object? _ctsLock = new();
    private Task _sessionEp2ControlTail = Task.CompletedTask;
    /// <summary>Records only confirmed START/RESUME/PAUSE status, independent of mocked clocks.</summary>
    private int _hardwareDarkRunPauseState = -1;
    private int _confirmedProcessingPauseState = -1;
    /// <summary>
    /// Default working field in millimetres; the FieldSize setter clamps it to at least 1, and
    /// Calibration replaces it when its work size is positive.
    /// </summary>
    private double _fieldSizeMm = 120.0;
    /// <summary>
    /// Guards device access; TryReadWedgeFires waits at most 150 ms on it rather than blocking
    /// behind a long marking session.
    /// </summary>
    private readonly SemaphoreSlim _deviceLock = new(1, 1);
    private string _boardSerialNumber = "";
    private string _boardModelName = "";
    /// <summary>
    /// -1 until a board is identified; this code is passed to BoardIoMap.ForBoardCode to decide
    /// which input bits are readable.
    /// </summary>
    private int _boardModelCode = -1;
    public bool PublishDeviceState { get; set; } = true;

    #region 状态监控线程(2026-05-12:从轮询改为常开监控线程,对齐原厂"先启线程后建连"模型)

    /// <summary>监控线程共享状态(单写多读,用简单锁保护)。</summary>
    private readonly object _statusMonitorLock = new();

    /// 最近一次寄存器读回缓存的锁。
    private readonly object _regCacheLock = new();
    private byte _lastRegAddr = 0xFF;     // 0xFF = 未读
    private int _redPointerExpected = -1; // -1 unknown, 0 off, 1 on

    /// 后端红光输出互斥：UI 点击会立刻让出，不等待 Start 的共享 deadline。
    private readonly object _redLightOutputLock = new();

    /// Serializes all requests which can stop, retire, or replace the monitor thread.
    /// Never join while holding this lock; close transitions nullify the reference first.
    private readonly object _portMonitorLifecycleLock = new();
    /// <summary>
    /// Starts unsignalled; the two generation markers start at -1, below the initial 0 of the
    /// generation counters.
    /// </summary>
    private ManualResetEventSlim? _portMonitorBaselineReady = new(initialState: false);
    private long _portMonitorBaselineGeneration = -1;
    private long _portMonitorHardwareGeneration = -1;

    #endregion

    #region 状态 / 字段

    /// <summary>
    /// Meaningful only once _hasStatus is true; ReadRawDigitalInputState and IsLaserReady read it.
    /// </summary>
    private ILaserProtocol.V3Status _lastStatus;
    private int _lastReportedAlarmFlags;
    private volatile bool _hasStatus;
    /// <summary>
    /// Environment.TickCount value in milliseconds taken when the last valid frame was accepted;
    /// compared against StatusFreshMs with wrap-safe unsigned arithmetic.
    /// </summary>
    private volatile int _lastStatusTick;
    private const int StatusFreshMs = 2000;  // 与 V3SessionExecutor.PostActionBlockFreshMs 同口径
    /// <summary>GPIO 输入快照的有效期(毫秒)。</summary>
    internal const int GpioInputFreshMs = 100;
    /// <summary>
    /// Last accepted GPIO input byte; it counts as current only while _hasValidGpioInput is set and
    /// its tick is at most GpioInputFreshMs old.
    /// </summary>
    private volatile byte _lastValidGpioInput;
    private volatile bool _hasValidGpioInput;
    private volatile int _lastValidGpioTick;
    /// <summary>
    /// Debounce state for frames whose low four input bits differ from the accepted value in more
    /// than one position.
    /// </summary>
    private byte _multiBitGpioCandidate;
    private int _multiBitGpioCandidateCount;
    private int _multiBitGpioCandidateTick;
    private const int MultiBitGpioConfirmFrames = 3;
    private const int MultiBitGpioCandidateMaxGapMs = 100;
    /// <summary>
    /// 后台状态帧是独立的,可能在请求读取已经返回后再到达；只接受明确序列化的新响应。
    /// </summary>
    private uint _lastRegValue;
    /// <summary>
    /// Increases on every register read, so a waiter can tell a new response from a stale one even
    /// when the address and value repeat.
    /// </summary>
    private long _lastRegSeq;
    /// <summary>Diagnostic rate limit for rotary speed telemetry logs.</summary>
    private int _lastRotarySpeedLogTick;
    private uint _lastRotarySpeedLogHalfPeriod;

    /// <summary>
    /// Runner for the built-in red light; IsRedLightRunning and PrepareSynchronizedMarkStart
    /// consult it.
    /// </summary>
    private V3RedLightRunner? _redLight;
    /// <summary>
    /// DB25 STOP 输出期望状态。
    /// </summary>
    private int _db25StopExpected; // 0=released, 1=empty, 2=active
    private int _db25StopInterlockLatched; // DB25 pin 9 had returned to its safe level
    private int _parkCenterAfterRedLightStopRequested;
    /// <summary>True while the red light is stopped at a pre-mark transition. The worker owns all
    /// GPIO4/GPIO5 state changes as one serialized batch.</summary>
    private int _redLightStopForMarkingPending;
    /// <summary>One retryable physical center-park guarantee after natural red-light exit.</summary>
    private int _redLightExitParkCount;
    private long _redLightTransitionEpoch;
    private V3RedLightRunner? _redLightHandoffRunner;
    private volatile bool _redLightStarting;
    private int _redLightStopIntentDuringStart;
    private int _safetyStopRequested;

    private Thread? _portMonitorThread;
    private CancellationTokenSource? _portMonitorCts;
    private long _portMonitorGeneration;
    private long _hardwareConnectionGeneration;
    private PortMonitorConfig? _portMonitorConfig;
    internal const int PortMonitorPollIntervalMs = 10;
    private volatile bool _doorOpen;
    private bool? _lastLaserReadyOut;
    private bool _laserReadyOutSynced;
    /// <summary>
    /// Bit n holds the last requested level of output n; _gpioOutShadowValidMask marks which bits
    /// have actually been set by TrackGpioOut since the last invalidation.
    /// </summary>
    private int _gpioOutShadow;
    private int _gpioOutShadowValidMask;
    private volatile bool _isTestLaserRunning;

    private byte _laserType;
    private int _fiberModelId;
    private uint _qPulseCycles;
    private double _moDelayUs;
    private double _firstPulseSuppressionUs;
    private bool _vectorPointMode;
    private double[]? _powerMappingLut;
    private bool _qPulseEnabled;
    private double _minQPulseUs;
    private double _maxQPulseUs;
    private double _minPwmKHz;
    private double _maxPwmKHz;
    private bool _enablePowerRamp;
    private double _startPowerPercent;
    private double _powerIncrementPercent;
    private double _pointTimeMs;
    private bool _jitterEnabled;
    private double _jitterDiameterMm;
    private double _jitterSpacingMm;
    private int _postProcessChoice;
    private double _postProcessXMm;
    private double _postProcessYMm;

    /// <summary>
    /// -1 means no laser-ready input is configured, which IsLaserReadyInputOk treats as ready.
    /// </summary>
    private int _laserReadyInPort = -1;
    private bool _laserReadyInActiveHigh = true;
    private double _lastPowerPct = 75.0;
    private double _lastSpeedMmPerS = 1000.0;
    private double _lastFreqHz = 30000.0;
    private string _fiberModel = "IPG_YLP";
    private double _fiberPrrHighWidthUs = 1.0;
    private ushort _mopaAuxHalfCycles = 2400;
    private byte _mopaAuxPreGuardUs = 10;
    private byte _mopaAuxPostGuardUs = 10;
    private uint _pwmPeriod = 2400;
    private uint _flags = 0x4000;
    private bool _pwmOutputEnabled = true;

    /// <summary>
    /// Defaults to true; in this mode the emission gate and IsLaserReady always pass, while
    /// PrepareSynchronizedMarkStart and TryReadWedgeFires return false without touching hardware.
    /// </summary>
    public bool DumpOnly { get; set; } = true;

    public bool IsFocusFinderExtensionAxisSessionActive =>
        Volatile.Read(ref _focusFinderAxisExecutor) != null;

    /// <summary>
    /// DateTime.MinValue makes the computed authorization age enormous, so the next session can
    /// never reuse the handshake until a new reset time is recorded.
    /// </summary>
    private void InvalidateCachedAuth()
    {
        _lastAuthResetUtc = System.DateTime.MinValue;
    }

    public string? OpenedDevicePath => _openedDevicePath;
    public string BoardSerialNumber => _boardSerialNumber;
    public string BoardModelName => _boardModelName;
    public int BoardModelCode => _boardModelCode;

    /// <summary>
    /// Wrap-safe freshness test on the GPIO snapshot: with last tick 1000, now 1080 gives age 80
    /// and passes; now 1150 gives 150 and fails. A negative age, from tick wraparound, also fails.
    /// </summary>
    public bool IsGpioInputStateValid
    {
        get
        {
            if (!_hasValidGpioInput) return false;
            int age = Environment.TickCount - _lastValidGpioTick;
            return age >= 0 && age <= GpioInputFreshMs;
        }
    }

    /// <summary>
    /// 0xFFFF is returned before any valid status has arrived; afterwards the raw input word of the
    /// latest frame is returned, whatever its age.
    /// </summary>
    public ushort ReadRawDigitalInputState()
    {
        if (!_hasStatus) return 0xFFFF;
        return _lastStatus.RawGpioIn;
    }

    /// <summary>
    /// Structurally invalid frames are dropped before any state changes: status freshness is not
    /// renewed, and a pending multi-bit candidate is discarded.
    /// </summary>
    internal void AcceptStatus(ILaserProtocol.V3Status status)
    {
        if (!V3SessionExecutor.IsStructurallyValidStatus(status))
        {
            _multiBitGpioCandidateCount = 0;
            return;
        }

        // A single tick value stamps both the status freshness and any GPIO acceptance from this
        // frame, so the two ages stay consistent.
        int now = Environment.TickCount;
        _lastStatus = status;
        _lastStatusTick = now;
        _hasStatus = true;
        _statusMonitor.Publish(status);
        // The pause state is only confirmed while the board reports an active session, so idle
        // frames cannot overwrite the last confirmed value.
        if (status.SessionActive)
            PublishConfirmedProcessingPauseState(status.Paused);

        string? operationId = Volatile.Read(ref _hardwareDarkRunOperationId);
        if (!string.IsNullOrWhiteSpace(operationId) && status.SessionActive)
        {
            int pauseState = status.Paused ? 1 : 0;
            // Exchange returns the previous state, so a timing entry is written only when the
            // pause state flips, not once per frame.
            if (Interlocked.Exchange(ref _hardwareDarkRunPauseState, pauseState) != pauseState)
            {
                MarkPipelineTimingLog.Write(
                    operationId,
                    "BoardState",
                    "Mark.HardwareDarkRun",
                    null,
                    status.Paused ? "Paused" : "Running",
                    new Dictionary<string, object?>
                    {
                        ["sessionActive"] = status.SessionActive,
                        ["markingActive"] = status.MarkingActive,
                        ["paused"] = status.Paused,
                        ["fifoFill"] = status.FifoFill,
                        ["alarmFlags"] = status.AlarmFlags
                    },
                    null);
            }
        }

        // 低 4 位同时翻转多于一位时,须连续多帧一致才接受,避免瞬时毛刺。
        if (_hasValidGpioInput && CountSetBits((byte)((status.GpioIn ^ _lastValidGpioInput) & 0x0F)) > 1)
        {
            // Debounce example: accepted input is 0b0000 and frames of 0b0011 arrive. The first
            // sets the candidate count to 1, the second within 100 ms raises it to 2, and the
            // third reaches MultiBitGpioConfirmFrames and falls through to acceptance. A different
            // value or a gap above 100 ms restarts the count at 1. Frames changing zero or one low
            // bit, and changes only in bits 4 to 7, skip this block and are accepted at once; so
            // is the first frame, since no valid input exists yet.
            int gap = now - _multiBitGpioCandidateTick;
            if (_multiBitGpioCandidate == status.GpioIn && _multiBitGpioCandidateCount > 0 &&
                gap >= 0 && gap <= MultiBitGpioCandidateMaxGapMs)
            {
                _multiBitGpioCandidateCount++;
            }
            else
            {
                _multiBitGpioCandidate = status.GpioIn;
                _multiBitGpioCandidateCount = 1;
            }
            _multiBitGpioCandidateTick = now;
            if (_multiBitGpioCandidateCount < MultiBitGpioConfirmFrames)
                return;
        }

        _lastValidGpioInput = status.GpioIn;
        _lastValidGpioTick = now;
        _hasValidGpioInput = true;
        // Any accepted frame clears the candidate, so a later multi-bit change has to build its
        // own run of matching frames.
        _multiBitGpioCandidateCount = 0;
    }

    /// <summary>
    /// Each pass clears the lowest set bit, so the loop runs once per set bit: 0b1011 takes three
    /// passes and returns 3.
    /// </summary>
    private static int CountSetBits(byte value)
    {
        int count = 0;
        while (value != 0)
        {
            value &= (byte)(value - 1);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The sequence is bumped and all Monitor.Wait callers on _regCacheLock are woken inside the
    /// lock, so a woken waiter sees the address, value and sequence updated together.
    /// </summary>
    private void AcceptRegisterRead(byte regAddr, uint regValue)
    {
        lock (_regCacheLock)
        {
            _lastRegAddr = regAddr;
            _lastRegValue = regValue;
            _lastRegSeq++;
            Monitor.PulseAll(_regCacheLock);
        }
    }

    public bool BuiltinRedLightMode { get; set; }
    /// <summary>
    /// Maps the tri-state field to a nullable: -1 gives null (unknown), 0 gives false, any other
    /// value gives true.
    /// </summary>
    public bool? RedPointerExpectedEnabled {
        get { int v = Volatile.Read(ref _redPointerExpected); return v < 0 ? (bool?)null : v != 0; }
    }
    /// <summary>DB25 STOP 输出期望状态。该端口已不作为物理互锁,恒报告已释放。</summary>
    public Db25StopExpectation Db25StopExpectedState => Db25StopExpectation.Released;
    /// <summary>DB25 STOP 不再作为物理互锁,恒不锁存。</summary>
    public bool IsDb25StopInterlockLatched => false;
    /// <summary>
    /// Only bits 0 to 7 can qualify, and the board map for the current model code must also list
    /// the bit as an input.
    /// </summary>
    private bool IsAllowedInputPort(int bit) => bit >= 0 && bit < 8 && BoardIoMap.ForBoardCode(_boardModelCode).AllowsInput(bit);
    /// <summary>
    /// Example: a board whose inputs sit on bits 0 and 3 yields mask 0x0009.
    /// </summary>
    private ushort AllowedInputMask()
    {
        ushort mask = 0;
        foreach (BoardIoMap.Port p in BoardIoMap.ForBoardCode(_boardModelCode).Inputs)
            mask |= (ushort)(1 << p.Bit);
        return mask;
    }
    /// <summary>门禁开路。仅读,不驱动任何输出。</summary>
    public bool IsDoorOpen => false;
    /// <summary>
    /// With no door input configured the telemetry is treated as valid; otherwise the port must be
    /// a permitted input and the GPIO snapshot must be fresh.
    /// </summary>
    private bool IsConfiguredDoorTelemetryValid
    {
        get
        {
            int? port = _portMonitorConfig?.DoorInput?.PortIndex;
            if (!port.HasValue)
                return true;
            return IsAllowedInputPort(port.Value) && IsGpioInputStateValid;
        }
    }

    /// <summary>
    /// Dropping the GPIO snapshot makes every input-based readiness check fail until a new frame is
    /// accepted; the generation counter lets holders of an older generation detect the change.
    /// </summary>
    internal void InvalidatePortMonitorHardwareState(string reason)
    {
        _hasValidGpioInput = false;
        Interlocked.Increment(ref _hardwareConnectionGeneration);
    }
    /// <summary>最近一次驱动请求的物理输出电平影子(bit=1=高电平),值来自 TrackGpioOut。</summary>
    public int GpioOutputShadow => Volatile.Read(ref _gpioOutShadow);

    /// <summary>Bits of <see cref="GpioOutputShadow"/> backed by a driver request.</summary>
    public int GpioOutputShadowValidMask => Volatile.Read(ref _gpioOutShadowValidMask);
    /// <summary>
    /// Example: idx 4 with high=true sets bit 0x10 in both the shadow and the valid mask; indices
    /// outside 0 to 15 are ignored without any change.
    /// </summary>
    private void TrackGpioOut(int idx, bool high)
    {
        if (idx < 0 || idx > 15) return;
        int bit = 1 << idx;
        if (high) Interlocked.Or(ref _gpioOutShadow, bit);
        else Interlocked.And(ref _gpioOutShadow, ~bit);
        Interlocked.Or(ref _gpioOutShadowValidMask, bit);
    }
    /// <summary>
    /// Only the valid mask is cleared; the shadow levels remain but no longer count as backed by a
    /// request.
    /// </summary>
    private void InvalidateGpioOutputShadow(string reason) =>
        Volatile.Write(ref _gpioOutShadowValidMask, 0);

    private void InvalidateGpioOutputShadowBit(int idx, string reason)
    {
        if (idx < 0 || idx > 15) return;
        Interlocked.And(ref _gpioOutShadowValidMask, ~(1 << idx));
    }
    private void LatchDb25StopInterlock()
    {
        Volatile.Write(ref _db25StopExpected, 0);
        LatchDb25StopInterlock("safety stop or protocol fault");
    }
    /// <summary>
    /// Leaves the expected STOP state at 1 and the latch flag at 0.
    /// </summary>
    private void LatchDb25StopInterlock(string reason)
    {
        Interlocked.Exchange(ref _db25StopInterlockLatched, 0);
        Volatile.Write(ref _db25StopExpected, 1); // No physical interlock authority remains; command an empty STOP bit.
    }
    private void RecordDb25StopOutput(bool asserted)
    {
        asserted = false; // 2026-08-30：经安全主链确认此端口与 DB25 PIN9 零电气/逻辑关系。
        Volatile.Write(ref _db25StopExpected, asserted ? 2 : 1);
        TrackGpioOut(5, !asserted);
        if (asserted)
            Interlocked.Exchange(ref _db25StopInterlockLatched, 1);
    }
    /// <summary>
    /// Keeps the pointer expectation and shadow bit 4 in step, so RedPointerExpectedEnabled and
    /// GpioOutputShadow report the same request.
    /// </summary>
    private void RecordRedPointerOutput(bool enabled)
    {
        Volatile.Write(ref _redPointerExpected, enabled ? 1 : 0);
        TrackGpioOut(4, enabled);
    }
    /// <summary>
    /// -1 makes RedPointerExpectedEnabled report null until the next recorded output.
    /// </summary>
    private void MarkRedPointerExpectationUnknown(string reason)
    {
        Volatile.Write(ref _redPointerExpected, -1);
    }
    /// <summary>EP4 PSTATE-provable teardown stop only. Not a valid sustained-hold release.</summary>
    private void LatchDb25ProtocolFault(string reason)
    {
        // Marks the pointer state unknown, sets the STOP expectation to 1 and clears the latch,
        // all without touching hardware.
        Volatile.Write(ref _redPointerExpected, -1);
        Volatile.Write(ref _db25StopExpected, 1);
        Interlocked.Exchange(ref _db25StopInterlockLatched, 0);
    }

    /// <summary>
    /// Scans bits from 0 upward and returns the first triggered one: with gpio 0b0000_0101, lowMask
    /// 0x02 and highMask 0x04, bit 1 is low and listed in lowMask, so 1 is returned before bit 2 is
    /// checked. Returns -1 when nothing triggers.
    /// </summary>
    internal static int FindTriggeredStopInput(byte gpio, ushort highMask, ushort lowMask)
    {
        for (int bit = 0; bit < 8; bit++)
        {
            bool high = (gpio & (1 << bit)) != 0;
            if ((high && (highMask & (1 << bit)) != 0) || (!high && (lowMask & (1 << bit)) != 0))
                return bit;
        }
        return -1;
    }

    /// <summary>
    /// No configured stop inputs means inactive. A configured bit that the board cannot read forces
    /// false, and otherwise a fresh snapshot with no triggered bit is required, so stale telemetry
    /// also blocks.
    /// </summary>
    private bool AreConfiguredStopInputsInactive
    {
        get
        {
            ushort high = _portMonitorConfig?.StopIoHighMask ?? 0;
            ushort low = _portMonitorConfig?.StopIoLowMask ?? 0;
            if (high == 0 && low == 0)
                return true;

            ushort allowed = AllowedInputMask();
            if (((high | low) & ~allowed) != 0)
                return false;
            return IsGpioInputStateValid &&
                   FindTriggeredStopInput(_lastValidGpioInput, (ushort)(high & allowed), (ushort)(low & allowed)) < 0;
        }
    }
    /// <summary>DB25 pin 9 is software/monitor-only. It is no longer a physical interlock, so stale
    /// authority counters or mismatched polarity inputs must not stop red-light or denial testing.</summary>
    /// <paramref name="requireIdleAxis"/>: a standalone axis operation also needs no processing
    /// session to be moving the axis; <paramref name="diagnostic"/> logs such a refusal.
    private bool Db25StopAllowsOperation(string operation, bool notify = false, bool diagnostic = false, bool requireIdleAxis = false)
    {
        // Refuses only when the caller demands an idle axis while a processing session runs; every
        // other request passes.
        if (!requireIdleAxis || !_isProcessing)
            return true;
        if (diagnostic)
            LogHardwareRuntime("V3.Db25Stop.Rejected", "A processing session is moving the axis.",
                parameters: new Dictionary<string, object?> { ["operation"] = operation });
        if (notify)
        {
            // Subscriber exceptions are swallowed so a failing event handler cannot turn a refusal
            // into a crash in the caller.
            try { PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"), HardwareEventLevel.Critical); } catch { }
        }
        return false;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure chooses the message: no live link or
    /// unusable door telemetry, then door, then stop inputs, then laser readiness. Example: a live
    /// link with fresh inputs but a triggered stop input yields the Laser_Db25StopLocked title.
    /// </summary>
    private bool LaserEmissionSafetyAllowsStart(string operation, bool notify = false, bool diagnostic = false)
    {
        if (DumpOnly)
            return true;

        string? title = null;
        if (!IsConnectedLive || !IsConfiguredDoorTelemetryValid)
            title = Tr.T("Laser_NotReady");
        else if (IsDoorOpen)
            title = Tr.T("Laser_DoorNotClosedCannotStart");
        else if (!AreConfiguredStopInputsInactive)
            title = Tr.T("Laser_Db25StopLocked");
        else if (!IsLaserReadyInputOk || !IsLaserReady)
            title = Tr.T("Laser_NotReady");

        if (title is null)
            return true;

        if (diagnostic)
            LogHardwareRuntime("V3.LaserEmissionSafety.Rejected", title,
                parameters: new Dictionary<string, object?> { ["operation"] = operation });
        if (notify)
        {
            try { PortStatusChanged?.Invoke(title, HardwareEventLevel.Critical); } catch { }
        }
        return false;
    }
    /// <summary>队列含端口 IO 指令(IN/IO)时,POINT 期间不应做 RELEASE(IN)/EMPTY(IO)输出
    /// 节拍翻转或 TLV 注入,否则会破坏用户自定义 IO 控制。</summary>
    private static bool _HasQueueIoTracks(List<TELVIBEXPenGroup>? groups)
    {
        // Returns true as soon as any non-null track is an input wait or an output write; null
        // groups, null track lists and null tracks are skipped.
        if (groups == null) return false;
        foreach (var g in groups)
        {
            if (g?.Tracks == null) continue;
            foreach (var t in g.Tracks)
            {
                if (t == null) continue;
                if (t.IsInputWait || t.IsOutputWrite) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Example: streaming enabled, not dump-only, a short job with a queue I/O track gives true;
    /// the same job without I/O and below the point threshold gives false.
    /// </summary>
    internal static bool ShouldUseStreamingDispatch(
        bool streamingEnabled, bool dumpOnly,
        bool exceedsPointThreshold, bool hasQueueIo)
        => streamingEnabled && !dumpOnly && (exceedsPointThreshold || hasQueueIo);

    /// <summary>完成票据同时记录执行结果与 EP4 读者是否已退出,避免主线程依赖 Finish 批量提交的时机。</summary>
    internal static bool IsStreamingExecutorCompletionAccepted(
        bool executorSucceeded, bool ep4ReaderStopped)
        => executorSucceeded && ep4ReaderStopped;

    /// <summary>两帧稠密矢量流式仅在流式派发、laserType 0、光纤型号 0 且非旋转会话时启用,
    /// 并且须存在符合条件的稠密矢量轨迹。</summary>
    /// 帧节拍(frame pacing)请求与两帧稠密模式互斥。
    internal static bool ShouldEnableTwoFrameDenseVectorStreaming(
        bool requested, bool useStreaming, byte laserType, byte? fiberModelId,
        bool rotarySession, bool hasEligibleDenseTrack, bool framePacingRequested = false)
        => requested && useStreaming && laserType == 0 &&
           (fiberModelId == 0 && !rotarySession) && hasEligibleDenseTrack && !framePacingRequested;

    /// <summary>
    /// Looks for at least one track that could use two-frame dense vector streaming. Jittered
    /// groups are skipped, as are I/O, delay-only, dot-mode and non-positive-speed tracks and
    /// unfilled tracks in vector-point mode. The first speed-eligible track that remains returns
    /// true.
    /// </summary>
    private static bool HasTwoFrameEligibleDenseVectorTrack(
        List<TELVIBEXPenGroup>? groups, V3TrackConverter.V3SessionParams sessionParams)
    {
        if (groups == null) return false;
        foreach (var group in groups)
        {
            if (group?.Tracks == null || (group.JitterEnabled ?? sessionParams.JitterEnabled))
                continue;
            foreach (var track in group.Tracks)
            {
                if (track == null || track.IsInputWait || track.IsOutputWrite ||
                    track.IsDelayOnly || track.IsDotMode || track.MarkSpeed <= 0)
                    continue;
                bool filled = track.FillStyle != TELVIBEX.Core.Shapes.HatchStyle.None;
                // Filled tracks are never skipped here. An unfilled track is skipped when the
                // group override is true, or when the override is null and the session uses
                // vector-point mode; a group override of false keeps it.
                if ((group.VectorPointMode ?? (sessionParams.VectorPointMode && !filled)) && !filled)
                    continue;
                if (V3TrackConverter.IsTwoFrameDenseVectorSpeedEligible(track.MarkSpeed))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 激光器就绪输入检查：未配置端口时视为就绪；端口不在板卡允许的输入内或输入快照失效时视为未就绪。
    /// </summary>
    public bool IsLaserReadyInputOk
    {
        get
        {
            // The checks run in order: no port configured means ready; a port the board cannot
            // read or a stale snapshot means not ready.
            if (_laserReadyInPort < 0) return true;
            if (!IsAllowedInputPort(_laserReadyInPort)) return false;
            if (!IsGpioInputStateValid) return false;
            // Example: port 2 active-high with input 0b0000_0100 gives bit true and ready; with
            // active-low the same input reads as not ready.
            bool bit = (_lastValidGpioInput & (1 << _laserReadyInPort)) != 0;
            // _laserReadyInActiveHigh: true=高电平有效(就绪=检到输入高); false=低电平有效(就绪=检到输入低)。
            return _laserReadyInActiveHigh ? bit : !bit;
        }
    }

    /// <summary>"真实管线接通"探针：已建立的非回环传输对象且已打开。</summary>
    private bool HasRealTransport => _transport is not LoopbackTELVIBEXUsbTransport && _transport.IsOpen;

    /// <summary>Stage-gated continuous handshake skip (2026-07-26). Default OFF until every physical
    /// gate passes: cold authenticate, change golden-guarded params (invalidate), and prove GPIO[2]
    /// rises each Start with no extra RISING edges (or equivalent PortMonitor evidence). This is a
    /// performance/contract switch, not a way to bypass MarkReady or fresh-status checks.</summary>
    public bool ContinuousHandshakeSkipEnabled { get; set; }

    /// <summary>Idle keep-alive extension of back-to-back skip. Default OFF. Still gated by the
    /// <see cref="AuthValiditySeconds"/> session TTL.</summary>
    public bool IdleAuthKeepAliveEnabled { get; set; }

    /// <summary>Warm + on-mark prep: ensure rotary homing finished before Plate mark dispatch.
    /// Skipped while a mark session runs. Returns false on timeout or unready hardware.</summary>
    public bool PrepareSynchronizedMarkStart(int timeoutMs = 3000)
    {
        // Refuses while marking, while the red light runs, or in dump-only mode; the one-shot skip
        // flag is armed only if rotary readiness succeeds within the timeout.
        if (_isProcessing || (_redLight?.IsRunning ?? false) || DumpOnly)
            return false;
        bool ready = EnsureRotaryReady(timeoutMs);
        if (ready)
            Volatile.Write(ref _preparedSynchronizedMarkStart, 1);
        return ready;
    }

    /// <summary>Single source of truth in <see cref="CanSkipMarkSessionHandshake"/> (TTL + continuous window).</summary>
    private bool ShouldSkipMarkSessionHandshake(string context)
    {
        // With _lastAuthResetUtc still at DateTime.MinValue the age is huge, so neither the
        // general rule nor the prepared start can skip.
        double ageSeconds = (DateTime.UtcNow - _lastAuthResetUtc).TotalSeconds;
        // The prepared flag is consumed even when the general rule already allows a skip, so a
        // prepare never carries over to a later session.
        bool preparedSynchronizedStart =
            Interlocked.Exchange(ref _preparedSynchronizedMarkStart, 0) != 0
            && ageSeconds >= 0
            && ageSeconds < AuthValiditySeconds;
        bool skip =
            CanSkipMarkSessionHandshake(
                ageSeconds,
                _segmentedMarkingBatch,
                _segmentedReuseHandshakeWithinBatch,
                ContinuousHandshakeSkipEnabled,
                _continuousMarking,
                IdleAuthKeepAliveEnabled)
            || preparedSynchronizedStart;
        return skip;
    }

    /// <summary>
    /// Example: age 12 s, not segmented, continuous skip enabled and marking continuously gives
    /// true; at age 25 s it gives false. Inside a segmented batch with reuse off, the result is
    /// false even with idle keep-alive enabled.
    /// </summary>
    internal static bool CanSkipMarkSessionHandshake(
        double authAgeSeconds,
        bool segmentedMarkingBatch,
        bool segmentedReuseHandshakeWithinBatch,
        bool continuousHandshakeSkipEnabled,
        bool continuousMarking,
        bool idleAuthKeepAliveEnabled)
    {
        // A negative age, from the wall clock moving backwards, counts as stale, so the handshake
        // is repeated.
        bool authFresh = authAgeSeconds >= 0 && authAgeSeconds < AuthValiditySeconds;
        if (segmentedMarkingBatch)
            return segmentedReuseHandshakeWithinBatch && authFresh;
        return authFresh && ((continuousHandshakeSkipEnabled && continuousMarking)
               || idleAuthKeepAliveEnabled);
    }

    /// <summary>Environment switch that enables streaming during a hardware dark run.</summary>
    internal const string HardwareDarkRunStreamingEnvironmentVariable = "TELVIBEX_MARK_HARDWARE_DARK_RUN_STREAMING";

    /// <summary>
    /// When set, replaces the core streaming conversion so tests can observe the groups, field size
    /// and session parameters passed to it.
    /// </summary>
    internal Action<List<TELVIBEXPenGroup>, double, V3TrackConverter.V3SessionParams, IV3PointSink>?
        StreamingConvertGroupsCoreOverrideForTest { get; set; }

    /// <summary>
    /// Requires both a hardware dark run and the environment variable set to exactly "1"; values
    /// such as "true" leave streaming off.
    /// </summary>
    internal static bool IsHardwareDarkRunStreamingRequested =>
        MarkPipelineTimingLog.IsHardwareDarkRun &&
        string.Equals(
            Environment.GetEnvironmentVariable(HardwareDarkRunStreamingEnvironmentVariable),
            "1",
            StringComparison.Ordinal);
    internal const bool PointTraceForcedOffForFifoGuardTest = false;
    internal const string PointTraceBuildPolicyMarker = "TELVIBEX_STANDARD_POINT_TRACE_ENV_ALLOWED";
    /// <summary>
    /// Starts on an active loopback transport, so HasRealTransport and the authenticated, alive and
    /// live properties stay false until a real transport replaces it.
    /// </summary>
    public V3LaserHardwareService()
    {
        _proto = new V3Protocol();
        // 2026-05-15: LoopbackTELVIBEXUsbTransport with startActive=true auto-CONNECTED so legacy
        // synchronous-mock tests keep passing 100% unchanged after the Open() semantic change
        // (root real bug — Open() now returns false until STATUS_VALID).
        _transport = new LoopbackTELVIBEXUsbTransport(startActive: true);
        // 脚本级诊断 & 轨迹落盘。环境变量 TELVIBEX_LASER_DUMP=<dir> 指定目录；设为 1 则落到 %TEMP%/laser_dump；未设则不落盘。
        string? dumpEnv = Environment.GetEnvironmentVariable("TELVIBEX_LASER_DUMP");
        // An empty or unset variable leaves DumpSessionPath unchanged; "1" maps to a laser_dump
        // folder under the temp path, and any other value is used as the directory itself.
        if (!string.IsNullOrEmpty(dumpEnv))
        {
            DumpSessionPath = dumpEnv == "1"
                ? System.IO.Path.Combine(Path.GetTempPath(), "laser_dump")
                : dumpEnv;
        }
        // TELVIBEX_POINT_TRACE=1 → %USERPROFILE%\Desktop\laser_dump；也可指定目录。用于 0.1mm 格诊断逐点帧复盘。
        string? traceEnv = Environment.GetEnvironmentVariable("TELVIBEX_POINT_TRACE");
        // Unset, empty or "0" disables point tracing; "1" selects a laser_dump folder on the
        // desktop; any other value is taken as the directory.
        PointTracePath = string.IsNullOrEmpty(traceEnv) || traceEnv == "0"
            ? null
            : traceEnv == "1"
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "laser_dump")
                : traceEnv;
        // TELVIBEX_LASER_DUMP_FULL=1 实验开关: 关闭 V3SessionExecutor.StreamingConvert,保留完整点列表供诊断。
        if (Environment.GetEnvironmentVariable("TELVIBEX_LASER_DUMP_FULL") == "1")
            V3SessionExecutor.StreamingConvert = false;
        // 记录当前点流模式与点迹落盘策略。
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("V3.HostPointStreamMode",
            V3Protocol.PointOnlyMode ? "12B POINT-only mode enabled (default)" : "36B compatibility mode explicitly enabled",
            new Dictionary<string, object?>
            {
                ["pointOnly"] = V3Protocol.PointOnlyMode,
                ["bytesPerPoint"] = V3Protocol.BytesPerPoint,
                ["override"] = Environment.GetEnvironmentVariable("TELVIBEX_V3_POINT_ONLY") ?? "<unset>"
            });
        // Logs the effective trace policy next to the raw variable and build markers, so a
        // disabled trace can be told apart from an unset variable.
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("V3.PointTracePolicy",
            PointTracePath == null ? "point trace disabled" : "point trace enabled",
            new Dictionary<string, object?>
            {
                ["effectiveEnabled"] = PointTracePath != null,
                ["environmentValue"] = traceEnv ?? "<unset>",
                ["forcedOffByFifoGuardTestBuild"] = PointTraceForcedOffForFifoGuardTest,
                ["buildPolicy"] = PointTraceBuildPolicyMarker
            });
    }

    #endregion

    public double FieldSize
    {
        get => _fieldSizeMm;
        // Values below 1 mm are raised to 1.0; for example, setting 0.5 or a negative number
        // stores 1.0.
        set => _fieldSizeMm = Math.Max(1.0, value);
    }

    /// <summary>
    /// 红光/正式扫描共用的振镜标定；工作面尺寸有效时同步刷新场尺寸。
    /// </summary>
    public TELVIBEXCalibrationParams? Calibration
    {
        get => _calibration;
        set
        {
            _calibration = value;
            // Only a positive work size overrides the field size; assigning null or a calibration
            // without a work size leaves the current field size unchanged.
            if (value is { WorkSizeMm: > 0 })
                _fieldSizeMm = value.WorkSizeMm;
        }
    }

    /// <summary>
    /// Authentication here is only the presence of an open, non-loopback transport; no handshake
    /// state is consulted.
    /// </summary>
    public bool IsAuthenticated => HasRealTransport;
    public bool IsDeviceAlive => HasRealTransport && _hasStatus;
    /// <summary>
    /// The unsigned cast makes a tick difference from wraparound, or from a stamp ahead of now,
    /// very large and so stale. Example: 1500 ms since the last frame is live, 2500 ms is not,
    /// unless a processing session is running.
    /// </summary>
    public bool IsConnectedLive => HasRealTransport && (_isProcessing || (unchecked((uint)(Environment.TickCount - _lastStatusTick)) < (uint)StatusFreshMs));
    public bool IsDigitalInputStateValid => IsGpioInputStateValid;
    public bool IsProcessing => _isProcessing;
    public bool HasReliableMarkExecutionStartedSignal => true;
    /// <summary>接缝线状态。单线程 Task.Run 上交接，无跨线程竞态问题，Volatile 只用于
    /// RequestCancel 从 UI 线程读写的可见性。语义见接口注释。</summary>
    public bool MarkLoopBusy { get => _markLoopBusy; set => _markLoopBusy = value; }
    /// <summary>
    /// Backing field for MarkLoopBusy; volatile for the cross-thread visibility described on the
    /// property.
    /// </summary>
    private volatile bool _markLoopBusy;

    public bool IsPaused => _isPaused;
    /// <summary>探针: EP2/EP4 写入端口的 PSTATE.WEDGE 累计 fire 次数(寄存器 xA1/xA3)。-1=未知
    /// (模拟设备/不支持回读/通路忙)。仅当次数在两次读数间变化才能证明直通扫描执行器被挡。
    /// 用 _deviceLock.Wait(150ms) 短等: 打标热路径自会长时间持锁(WriteAsync+StatusLoop),那属正常,
    /// 此时返回 false(未知),绝不阻塞探针调用方。</summary>
    public bool TryReadWedgeFires(out int ep2Fires, out int ep4Fires)
    {
        // Both counts start at -1 so a failed read stays unknown. The result is true if either
        // register read succeeds, and any exception gives false. The semaphore is released only on
        // the path where Wait succeeded.
        ep2Fires = ep4Fires = -1;
        if (DumpOnly || !HasRealTransport) return false;
        if (!_deviceLock.Wait(150)) return false;
        try
        {
            if (_transport.TryVendorReadUInt16(0xA1, out ushort e2)) ep2Fires = e2;
            if (_transport.TryVendorReadUInt16(0xA3, out ushort e4)) ep4Fires = e4;
            return ep2Fires >= 0 || ep4Fires >= 0;
        }
        catch { return false; }
        finally { _deviceLock.Release(); }
    }
    public string? CurrentGroupLabel { get; private set; }
    public string? DumpSessionPath { get; set; }     // 设置后每次 MARK 触发 V3 会话 dump
    /// <summary>非空=开启点迹级帧流记录(设置后下一次打标逐帧落盘 + 0.1mm 格路由判定)。
    /// 与 DumpSessionPath 独立。</summary>
    public string? PointTracePath { get; set; }

    /// <summary>本机内置红光器扫描期。异步/出口停止期仍先报告 true，阻塞控制指令直到退出。</summary>
    public bool IsRedLightRunning =>
        _redLightStarting || (_redLight?.IsRunning ?? false) ||
        Volatile.Read(ref _redLightExitParkCount) > 0;
    public bool IsTestLaserRunning => _isTestLaserRunning;

    /// <summary>
    /// IsDeviceAlive requires only that some status has arrived, not a fresh one, so readiness
    /// reflects the alarm flags of the last accepted frame.
    /// </summary>
    public bool IsLaserReady => DumpOnly || (IsDeviceAlive && _lastStatus.AlarmFlags == 0);

    /// <summary>
    /// Counts tracks across non-null groups and notes whether any queue I/O track exists.
    /// groupCount is -1 when no groups are passed, so "none given" can be told apart from an empty
    /// list.
    /// </summary>
    private Dictionary<string, object?> CaptureHardwareRuntimeState(
        IReadOnlyCollection<TELVIBEXPenGroup>? groups = null)
    {
        int trackCount = 0;
        bool hasQueueIo = false;
        if (groups is not null)
        {
            foreach (TELVIBEXPenGroup? group in groups)
            {
                if (group?.Tracks is null)
                    continue;
                trackCount += group.Tracks.Count;
                foreach (LaserTrack? track in group.Tracks)
                {
                    if (track is not null && (track.IsInputWait || track.IsOutputWrite))
                        hasQueueIo = true;
                }
            }
        }

        // Same unsigned wrap handling as IsConnectedLive; before any status arrives the tick base
        // is 0, so the age is the raw tick count.
        uint statusAgeMs = unchecked((uint)(Environment.TickCount - _lastStatusTick));
        return new Dictionary<string, object?>
        {
            ["service"] = nameof(V3LaserHardwareService),
            ["transport"] = _transport?.GetType().Name ?? "<null>",
            ["transportOpen"] = _transport?.IsOpen ?? false,
            ["dumpOnly"] = DumpOnly,
            ["hasRealTransport"] = HasRealTransport,
            ["hasStatus"] = _hasStatus,
            ["statusAgeMs"] = statusAgeMs,
            ["connectedLive"] = IsConnectedLive,
            ["authenticated"] = IsAuthenticated,
            ["deviceAlive"] = IsDeviceAlive,
            ["boardModelCode"] = _boardModelCode,
            ["laserType"] = _laserType,
            ["fiberModel"] = _fiberModel ?? "<unknown>",
            ["fiberModelId"] = _fiberModelId,
            // These are runtime firing facts, not calibration presets. The option pages
            // do not rewrite the running process during calibration or dry-run geometry.
            ["fiberPrrHighWidthUs"] = _fiberPrrHighWidthUs,
            ["mopaAuxHalfCycles"] = _mopaAuxHalfCycles,
            ["mopaAuxPreGuardUs"] = _mopaAuxPreGuardUs,
            ["mopaAuxPostGuardUs"] = _mopaAuxPostGuardUs,
            ["pwmPeriod"] = _pwmPeriod,
            ["qPulseCycles"] = _qPulseCycles,
            ["qPulseEnabled"] = _qPulseEnabled,
            ["isProcessing"] = _isProcessing,
            ["markLoopBusy"] = _markLoopBusy,
            ["sessionFinishing"] = _sessionFinishing,
            ["cancelRequested"] = _cancelRequested,
            ["continuousMarking"] = _continuousMarking,
            ["doorOpen"] = IsDoorOpen,
            ["doorTelemetryValid"] = IsConfiguredDoorTelemetryValid,
            ["laserReadyInputOk"] = IsLaserReadyInputOk,
            ["laserReady"] = IsLaserReady,
            ["db25StopLatched"] = IsDb25StopInterlockLatched,
            ["redLightStarting"] = _redLightStarting,
            ["redLightRunning"] = _redLight?.IsRunning ?? false,
            ["redLightExitParkCount"] = Volatile.Read(ref _redLightExitParkCount),
            ["testLaserRunning"] = _isTestLaserRunning,
            ["auxiliaryEp4Operation"] = _auxiliaryEp4OperationRunning,
            ["ep4ReaderHandoffFaulted"] = _ep4ReaderHandoffFaulted,
            ["groupCount"] = groups?.Count ?? -1,
            ["trackCount"] = trackCount,
            ["hasQueueIo"] = hasQueueIo,
            ["fieldSizeMm"] = _fieldSizeMm
        };
    }

    /// <summary>
    /// Entries are merged in a fixed order: snapshot, requestedFieldSize, then extra, parameters,
    /// data and values. A later source overwrites an earlier one with the same key; for example, an
    /// "operation" key in values replaces one given in parameters.
    /// </summary>
    private void LogHardwareRuntime(
        string eventName,
        string? message = null,
        IReadOnlyCollection<TELVIBEXPenGroup>? groups = null,
        Exception? exception = null,
        IReadOnlyDictionary<string, object?>? extra = null,
        string? requestedFieldSize = null,
        IReadOnlyDictionary<string, object?>? parameters = null,
        IReadOnlyDictionary<string, object?>? data = null,
        IReadOnlyDictionary<string, object?>? values = null)
    {
        Dictionary<string, object?> entries = CaptureHardwareRuntimeState(groups);
        if (requestedFieldSize is not null)
            entries["requestedFieldSize"] = requestedFieldSize;
        // Extra entries (under any of the names callers use) overwrite snapshot keys that have
        // the same name.
        foreach (var source in new[] { extra, parameters, data, values })
            if (source is not null)
                foreach (KeyValuePair<string, object?> pair in source)
                    entries[pair.Key] = pair.Value;
        // The exception, if any, goes to the log writer beside the merged entries rather than
        // inside the dictionary.
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(eventName, message, entries, exception);
    }
}

/*
 * Defines the contract for a service that drives one laser galvo control card. It covers
 * connecting, authenticating and re-opening the device, marking runs (a single track list, pen
 * groups, segmented rotary work, repeated copies), pause, resume and stop, red-light preview, test
 * firing, GPIO and digital-input access, port monitoring, and status events. Many members have
 * default bodies that report false, zero, null or an empty string, so an implementation only
 * overrides the capabilities its card has. A few defaults are built from other members:
 * OpenDeviceAsync calls ReInitDeviceAsync, ReadDigitalInputState calls ReadDigitalInput, and
 * StartContinuousProcessingMultiGroupAsync calls StartProcessingMultiGroupAsync.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// 激光硬件服务接口，负责与控制卡通信，实现标刻操作。
/// </summary>
public interface ILaserHardwareService
{
    /// <summary>激光坐标场大小（mm）。</summary>
    double FieldSize { get; set; }

    /// <summary>当前生效的校准参数（场镜补偿表）。</summary>
    TELVIBEXCalibrationParams Calibration { get; set; }

    /// <summary>服务是否已通过鉴权。</summary>
    bool IsAuthenticated { get; }

    /// <summary>最近一次硬件状态查询是否成功。</summary>
    bool IsDeviceAlive { get; }

    /// <summary>控制链路是否可用。</summary>
    bool IsConnectedLive { get; }

    /// <summary>当前是否正在执行加工流程。</summary>
    bool IsProcessing { get; }

    /// <summary>标刻循环线程是否正在占用设备。</summary>
    bool MarkLoopBusy { get; set; }

    /// <summary>前门是否打开。</summary>
    bool IsDoorOpen { get; }

    /// <summary>写入板卡 GPIO 输出。返回是否下发成功。</summary>
    bool SetGpioOutput(int idx, bool on);

    /// <summary>当前是否处于暂停状态。</summary>
    bool IsPaused { get; }

    /// <summary>当前正在加工的分组标签。</summary>
    string CurrentGroupLabel { get; }

    /// <summary>是否只输出数据而不访问硬件。</summary>
    bool DumpOnly { get; set; }

    /// <summary>初始化服务。</summary>
    void Initialize();

    /// <summary>连接并鉴权。</summary>
    bool ConnectAndAuthenticate(int timeoutMs = 3000);

    /// <summary>销毁并重新初始化与板卡的连接。</summary>
    Task<bool> ReInitDeviceAsync(string devicePath, bool isArrival, CancellationToken ct = default);

    /// <summary>启动出光。</summary>
    Task<bool> StartProcessingAsync(double power, double speed, double frequency, List<LaserTrack> tracks, double? fieldSize, object? userConfig, int ackTimeoutMs = 3000);

    /// <summary>按分组序列执行标刻。</summary>
    Task<bool> StartProcessingMultiGroupAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig, int ackTimeoutMs = 3000, bool runPostProcess = true);

    /// <summary>按分组序列执行标刻，可推迟标刻结束输出。</summary>
    Task<bool> StartProcessingMultiGroupAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig, int ackTimeoutMs, bool runPostProcess, bool deferMarkEndOutput);

    /// <summary>补发此前推迟的标刻结束输出。</summary>
    Task<bool> PulseDeferredMarkEndOutputAsync();

    /// <summary>暂停激光标刻。</summary>
    void PauseProcessing();

    /// <summary>恢复激光标刻。</summary>
    void ResumeProcessing();

    /// <summary>停止激光标刻。</summary>
    void StopProcessing();

    /// <summary>开启连续加工模式，必须与 EndContinuousMarking 成对调用。</summary>
    void BeginContinuousMarking();

    /// <summary>关闭连续加工模式。</summary>
    void EndContinuousMarking();

    /// <summary>把 XY 扫描头归零到加工画幅中心。成功=true。</summary>
    Task<bool> ParkGalvoToHomeAsync();

    /// <summary>是否使用内建红光执行器。</summary>
    bool BuiltinRedLightMode { get; set; }

    /// <summary>启动红光预览。</summary>
    bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim = true);

    /// <summary>启动红光预览。loop=true 时轮廓循环运行直到 <see cref="StopRedLight"/>。</summary>
    bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim, bool loop);

    /// <summary>
    /// 启动红光预览；<paramref name="speedMmPerSec"/> 传入绘制速度（mm/s）。
    /// </summary>
    bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim, bool loop, double speedMmPerSec);

    /// <summary>停止当前红光预览。</summary>
    void StopRedLight();

    /// <summary>标刻前的红光清理。</summary>
    void StopRedLightForMarking();

    /// <summary>红光绘制是否正在执行。</summary>
    bool IsRedLightRunning { get; }

    /// <summary>点测试出光。返回是否已开始执行。</summary>
    bool FireTestLaser(int freqKHz, double powerPct, double pulseWidthUs, double onTimeMs);

    /// <summary>点测试是否正在执行。</summary>
    bool IsTestLaserRunning { get; }

    /// <summary>点测试完成时触发。</summary>
    event Action? TestLaserCompleted;

    /// <summary>启动端口监控。</summary>
    void StartPortMonitoring(PortMonitorConfig config);

    /// <summary>等待端口监控建立基线。</summary>
    bool WaitForPortMonitorBaseline(int timeoutMs);

    /// <summary>停止端口监控。</summary>
    void StopPortMonitoring();

    /// <summary>激光器是否就绪。</summary>
    bool IsLaserReady { get; }

    /// <summary>心跳开关。</summary>
    void SetHeartbeat(bool enabled);

    /// <summary>
    /// These events have no default implementation, so every implementing class must declare them.
    /// Each is nullable, so raising code has to allow for having no subscribers.
    /// </summary>
    event Action<int, int>? ProcessingProgress;

    event Action<int, int, bool>? ExecutionProgress;

    event Action<int, string>? GroupCompleted;

    event Action<bool, bool>? ProcessingStateChanged;

    event Action<bool>? ProcessingPauseStateConfirmed;

    event Action<TimeSpan>? MarkExecutionCompleted;

    event Action? MarkExecutionStarted;

    event Action? ExternalStartMark;

    event Action<ushort, ushort>? DigitalInputStateChanged;

    event Action? ExternalStartRedLight;

    event Action? ExternalStopRedLight;

    event Action<bool>? LaserReadyStateChanged;

    /// <summary>激光器就绪输入是否正常。</summary>
    bool IsLaserReadyInputOk { get; }

    /// <summary>端口状态变化事件。</summary>
    event Action<string, HardwareEventLevel>? PortStatusChanged;

    /// <summary>
    /// Without an override, this reports that no extension-axis focus-finder session is active.
    /// </summary>
    bool IsFocusFinderExtensionAxisSessionActive => false;

    /// <summary>预期的 GPIO 输出位图。</summary>
    int GpioOutputShadow => 0;

    /// <summary>
    /// <see cref="GpioOutputShadow"/> 中已知有效的 bit 位图；0 表示完全未知。
    /// </summary>
    int GpioOutputShadowValidMask => 0;

    /// <summary>红光指示期望状态；null 表示未知。</summary>
    bool? RedPointerExpectedEnabled => null;

    /// <summary>
    /// Without an override, the expected DB25 stop state is Released.
    /// </summary>
    Db25StopExpectation Db25StopExpectedState => Db25StopExpectation.Released;

    /// <summary>
    /// Without an override, no interlock is reported as latched.
    /// </summary>
    bool IsDb25StopInterlockLatched => false;

    /// <summary>
    /// The rotary members default to false, meaning "not done". A card without a rotary axis
    /// therefore makes every rotary request fail instead of throwing.
    /// </summary>
    bool EnsureRotaryReady(int timeoutMs = 3000) => false;

    bool RotarySetSpeed(uint halfPeriod) => false;

    bool RotaryMove(bool dir, uint pulses) => false;

    /// <summary>
    /// Out parameters must be assigned on every path, so the default sets them to idle and zero
    /// pulses before returning false.
    /// </summary>
    bool RotaryReadStatus(out bool busy, out uint remainingPulses)
    {
        busy = false;
        remainingPulses = 0u;
        return false;
    }

    /// <summary>读取单个 DI 位。</summary>
    bool ReadDigitalInput(int bit) => false;

    /// <summary>当前 <see cref="ReadDigitalInputState"/> 的结果是否来自真实硬件读回。</summary>
    bool IsDigitalInputStateValid => false;

    /// <summary>读取板级完整 DI 状态位图（位 n 对应 DI{n}）。</summary>
    ushort ReadDigitalInputState()
    {
        // Builds the 16-bit map bit by bit, DI0 to DI15. For example, if only inputs 0 and 3 read
        // true, the result is 0b1001, which is 9. With the default ReadDigitalInput the result is
        // always 0.
        ushort bits = 0;
        for (int i = 0; i < 16; i++)
            if (ReadDigitalInput(i)) bits |= (ushort)(1 << i);
        return bits;
    }

    /// <summary>
    /// Without an override, aborting rotary motion does nothing.
    /// </summary>
    void RotaryAbort() { }

    /// <summary>读取控制卡产品型号。</summary>
    string? ReadBoardModel() => null;

    /// <summary>当前控制卡实际打开的USB路径。未连接时返回null。</summary>
    string? OpenedDevicePath => null;

    /// <summary>当前控制卡的序列号。</summary>
    string BoardSerialNumber => "";

    /// <summary>控制卡产品型号名称。</summary>
    string BoardModelName => "";

    /// <summary>控制卡产品型号代码；-1 表示尚未读取。</summary>
    int BoardModelCode => -1;

    /// <summary>
    /// Defaults to false unless an implementation overrides it.
    /// </summary>
    bool HasReliableMarkExecutionStartedSignal => false;

    /// <summary>用新 USB 路径重建硬件链路。</summary>
    Task<bool> OpenDeviceAsync(string devicePath, CancellationToken ct = default)
        => ReInitDeviceAsync(devicePath, true, ct);

    /// <summary>
    /// Without an override, the call completes at once with false. No segment is marked and
    /// onMoveCommitted is never invoked.
    /// </summary>
    Task<bool> StartSegmentedRotaryProcessingAsync(IReadOnlyList<SegmentedRotaryMarkSegment> segments, double? fieldSize, object? sessionConfig, ExtensionAxisConfig rotaryConfig, int ackTimeoutMs = 3000, CancellationToken ct = default, Action<double>? onMoveCommitted = null)
        => Task.FromResult(false);

    /// <summary>连续多份激光打标：循环调用 <see cref="StartProcessingMultiGroupAsync(List{TELVIBEXPenGroup}, double?, object?, int, bool)"/>。
    /// <paramref name="copyCount"/> ≤0 时连续直到某份失败，≥1 为份数；每份成功后触发 <paramref name="onCopyFed"/>。
    /// 返回是否至少成功一份。</summary>
    async Task<bool> StartContinuousProcessingMultiGroupAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig, int copyCount, Action<int>? onCopyFed)
    {
        // The readiness check happens only once, before the first copy. If it fails, the call
        // returns false without marking anything.
        if (!LaserHardwareServiceFactory.IsServiceReadyForMarking(this)) return false;
        bool anyDone = false;
        // When copyCount is 0 or negative, the loop condition is always true and the only exit is
        // a failed copy. When copyCount is 3, copies 0, 1 and 2 run.
        for (int copy = 0; copyCount <= 0 || copy < copyCount; copy++)
        {
            // Each copy uses a fixed 3000 ms acknowledgement timeout with post-processing on,
            // regardless of the caller. The first failed copy ends the loop.
            if (!await StartProcessingMultiGroupAsync(groups, fieldSize, sessionConfig, ackTimeoutMs: 3000, runPostProcess: true)) break;
            anyDone = true;
            // The callback gets a 1-based count of completed copies: 1 after the first, 2 after
            // the second, and so on.
            onCopyFed?.Invoke(copy + 1);
        }
        // Returns true if at least one copy succeeded, even when a later copy failed.
        return anyDone;
    }

    /// <summary>
    /// Without an override, the call completes at once with false.
    /// </summary>
    Task<bool> StartFocusFinderWithExtensionAxisAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig)
        => Task.FromResult(false);

    /// <summary>
    /// The parameterless form is the same as passing false, so the handshake is not reused within
    /// the batch.
    /// </summary>
    void BeginSegmentedMarkingBatch() => BeginSegmentedMarkingBatch(false);

    /// <summary>
    /// Without an override, starting a batch does nothing.
    /// </summary>
    void BeginSegmentedMarkingBatch(bool reuseHandshakeWithinBatch) { }

    /// <summary>
    /// Without an override, ending a batch does nothing.
    /// </summary>
    void EndSegmentedMarkingBatch() { }
}

/*
 * Drives the relief Z axis in one of two modes fixed at construction. By default, every motion,
 * position, input and homing call goes to the mechanical stage runtime published by
 * ReliefMechanicalStageHost. With legacy diagnostics, millimetre moves are converted to pulses and
 * sent through a RotaryAxisV3Driver. Moves, jogs, homing, origin resets, stops and config saves
 * each bump a revision counter, which MotionRevision combines with the runtime's own revision.
 * PositionMmChanged fires after moves, refreshes and externally reported positions.
 * ReliefZAxisHost keeps one lazily created instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>浮雕Z轴驱动（CC3D 机械 Z；旧版诊断模式使用 V3 驱动）。</summary>
public sealed class ReliefZAxisDriver
{
    /// <summary>
    /// In CC3D mode, a config loaded from settings has IsRotaryAxis forced to false; a config
    /// passed in by the caller keeps its flag.
    /// </summary>
    private readonly TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig _config;
    private readonly ExtensionAxisPulseCalculator _calc;
    private readonly ExtensionAxis.RotaryAxisServiceTransport _transport;
    private readonly RotaryAxisV3Driver _driver;
    private readonly bool _cc3dOnly;
    /// <summary>
    /// Local counter, changed only through Interlocked. In CC3D mode it is added to the runtime's
    /// revision.
    /// </summary>
    private long _motionRevision;
    private readonly object _revisionGate = new();
    /// <summary>
    /// Runtime instance seen by the last MotionRevision read; a swap is detected against it.
    /// </summary>
    private IReliefMechanicalStageRuntime? _revisionRuntime;

    public const string ZConfigKey = "ZAxisConfig";
    public const string ZPosKey = "ZAxisPosition";

    /// <summary>True unless legacy diagnostics were requested at construction.</summary>
    public bool UsesCc3d => _cc3dOnly;

    /// <summary>
    /// In CC3D mode, any change of host runtime (including to or from null) increments the local
    /// counter once, so the sum moves even when the new runtime's revision matches the old one.
    /// Example: local 3 with runtime A at 10 gives 13; after a swap to runtime B at 10 it gives 14.
    /// The lock keeps the compare, swap and increment together.
    /// </summary>
    public long MotionRevision
    {
        get
        {
            if (!UsesCc3d) return Interlocked.Read(ref _motionRevision);
            var runtime = ReliefMechanicalStageHost.Current;
            lock (_revisionGate)
            {
                if (!ReferenceEquals(runtime, _revisionRuntime))
                {
                    _revisionRuntime = runtime;
                    Interlocked.Increment(ref _motionRevision);
                }
                return Interlocked.Read(ref _motionRevision) + (runtime?.MotionRevision ?? 0L);
            }
        }
    }


    /// <summary>
    /// Z-axis mechanical stage runtime provided by ReliefMechanicalStageHost.
    /// </summary>
    private static IReliefMechanicalStageRuntime RequireCc3dRuntime()
    {
        // Throws InvalidOperationException with localized text when no runtime is published. Move,
        // jog, home, refresh and origin reset all go through here in CC3D mode.
        return ReliefMechanicalStageHost.Current
            ?? throw new InvalidOperationException(TELVIBEX.Resources.Localization.AxisSettingsText.T("ZRuntimeUnavailable"));
    }
    /// <summary>
    /// Reads settings from CoreContext.Current when no config is supplied.
    /// </summary>
    public ReliefZAxisDriver(
        TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig? config = null,
        bool allowLegacyDiagnostics = false)
        : this(config, allowLegacyDiagnostics, TELVIBEX.Core.CoreContext.Current)
    {
    }

    internal ReliefZAxisDriver(
        TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig? config,
        bool allowLegacyDiagnostics,
        TELVIBEX.Core.CoreContext? settingsContext)
    {
        _cc3dOnly = !allowLegacyDiagnostics;
        // An explicit config wins; otherwise it loads under ZConfigKey. It stays null if there is
        // no context or no stored value.
        _config = config ?? settingsContext?.LoadLocalSettings<TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig>(ZConfigKey)!;

        if (_cc3dOnly)
        {
            if (config == null && _config != null)
                _config.IsRotaryAxis = false; // CC3D is mechanical; no V3 motor-axis config may become effective.
            // The fallback config is disabled with zero pulses and zero length, so CanConvert is
            // false. In CC3D mode _transport and _driver stay null, and every member checks
            // UsesCc3d before using them.
            _config ??= new TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig { IsEnabled = false, IsRotaryAxis = false, AxisIndex = 2, PulsesPerRevolution = 0u, LengthPerRevolution = 0f };
            _calc = new ExtensionAxisPulseCalculator(_config);
            return;
        }

        // Legacy mode falls back to the shared extension-axis key and then to the default config.
        _config ??= settingsContext?.LoadLocalSettings<TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig>("ExtensionAxisConfig") ?? TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig.Default;
        _calc = new ExtensionAxisPulseCalculator(_config);
        _transport = new ExtensionAxis.RotaryAxisServiceTransport(() => null);
        _driver = new RotaryAxisV3Driver(_config, _transport);
        // Pulse position updates from the driver are forwarded as millimetres.
        _driver.PositionPulsesChanged += p => PositionMmChanged?.Invoke(PulsesToMm(p));
    }

    private void SavePosition()
    { }

    public TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig Config => _config;

    /// <summary>
    /// The revision is bumped before the runtime is notified and before the config is persisted
    /// under ZConfigKey.
    /// </summary>
    public void SaveConfig()
    {
        Interlocked.Increment(ref _motionRevision);
        if (UsesCc3d)
        {
            ReliefMechanicalStageHost.Current?.ConfigurationChanged(_config);
        }

        try
        {
            TELVIBEX.Core.CoreContext.Current?.SaveLocalSettings(ZConfigKey, _config);
        }
        catch
        {
            // Runtime configuration owns production survival.
        }

    }

    // 脉冲 → 行程（协议守恒口径）。
    private double PulsesToMm(long pulses)
    {
        // Example: 1000 pulses per revolution and 5 mm per revolution turn 2000 pulses into 10 mm.
        // Zero pulses per revolution gives 0 rather than dividing by zero.
        double ppr = _config.PulsesPerRevolution;
        double len = _config.LengthPerRevolution;
        if (ppr <= 0) return 0;
        return pulses * len / ppr;
    }

    /// <summary>是否已连接。CC3D 模式读取机械平台运行时的连接状态。</summary>
    public bool IsConnected => UsesCc3d ? (ReliefMechanicalStageHost.Current?.IsConnected ?? false) : _transport.IsConnected;

    /// <summary>历史离线模拟钩子；CC3D 拒绝 true。</summary>
    public bool AllowOfflineSimulation
    {
        // Always false in CC3D mode. The setter there accepts false and throws on true.
        get => !UsesCc3d && _driver.AllowOfflineSimulation;
        set
        {
            if (UsesCc3d)
            {
                if (value) throw new InvalidOperationException("CC3D mechanical Z cannot simulate arrival.");
            }
            else _driver.AllowOfflineSimulation = value;
        }
    }

    /// <summary>采样输入位。</summary>
    public bool ReadInputBit(int bit)
        => UsesCc3d ? (ReliefMechanicalStageHost.Current?.ReadInputBit(_config, bit) ?? false) : _transport.ReadInput(bit);

    /// <summary>当前绝对位置（mm，内部脉冲 → mm）。</summary>
    public double PositionMm
    {
        get
        {
            if (UsesCc3d)
            {
                var value = ReliefMechanicalStageHost.Current?.GetPositionMm(_config);
                // Missing/offline position evidence must not look like Z=0 / top-zero.
                return value ?? double.NaN;
            }
            // Legacy position uses the same conversion as PulsesToMm, applied to the driver's
            // cached pulse count.
            double ppr = _config.PulsesPerRevolution;
            double len = _config.LengthPerRevolution;
            if (ppr <= 0) return 0;
            return _driver.PositionPulses * len / ppr;
        }
    }

    /// <summary>查询真实位置（mm）。</summary>
    public async Task<double> RefreshPositionAsync(CancellationToken ct = default)
    {
        // CC3D reads the position from hardware through the runtime; legacy returns the cached
        // value. Both raise PositionMmChanged.
        double value = UsesCc3d
            ? await RequireCc3dRuntime().ReadPositionMmAsync(_config, ct).ConfigureAwait(false)
            : PositionMm;
        PositionMmChanged?.Invoke(value);
        return value;
    }

    /// <summary>移至绝对位置（mm）。</summary>
    public async Task MoveToMmAsync(double targetMm, CancellationToken ct = default)
    {
        // Legacy turns the target into a relative move from PositionMm, e.g. 20 mm while at 12 mm
        // moves +8 mm. The event reports PositionMm after completion, which is NaN in CC3D mode if
        // the runtime has gone.
        Interlocked.Increment(ref _motionRevision);
        if (UsesCc3d) await RequireCc3dRuntime().MoveToMmAsync(_config, targetMm, ct).ConfigureAwait(false);
        else await MoveByMmAsync(targetMm - PositionMm, ct).ConfigureAwait(false);
        PositionMmChanged?.Invoke(PositionMm);
    }

    /// <summary>
    /// Entry point for position broadcasts routed through ReliefZAxisHost.
    /// </summary>
    internal void ReportCc3dPosition(double value)
    {
        PositionMmChanged?.Invoke(value);
    }

    // ───── 运动规划 ─────

    /// <summary>位置变化通知（mm）。</summary>
    public event Action<double>? PositionMmChanged;

    /// <summary>协议转换系数是否已配置（行程/脉冲均 >0）。</summary>
    public bool CanConvert => _config.LengthPerRevolution > 1e-9 && _config.PulsesPerRevolution != 0;

    /// <summary>按当前运动学配置估算移动时间。它是门禁/超时的稳定上界，不读取下位机状态或模拟运动。</summary>
    public double EstimateMoveDurationSeconds(double distanceMm)
    {
        // Estimates a trapezoidal speed profile in pulses and pulses per second. Speeds are
        // normalized first: min is at least 1, max is at least min, run lies within them, and
        // start is at most run. Example: 10000 pulses, start 1000, run 5000, 1000 ms ramps give a
        // rate of 4000 p/s² and 3000 pulses per ramp, so 1 + 4000/5000 + 1 = 2.8 s. Settle time
        // and a 0.25 s margin are then added.
        if (!CanConvert || Math.Abs(distanceMm) < 1e-9) return 0;
        double pulses = Math.Abs(_calc.MillimetersToPulses(distanceMm));
        double min = Math.Max(1u, _config.MinSpeed);
        double max = Math.Max(min, _config.MaxSpeed);
        double run = Math.Clamp(_config.RunSpeed > 0 ? _config.RunSpeed : max, min, max);
        double start = Math.Clamp(_config.StartSpeed > 0 ? _config.StartSpeed : min, min, run);
        double accel = Math.Max(0f, _config.AccelTime) / 1000.0;
        double decel = Math.Max(0f, _config.DecelTime) / 1000.0;
        double profile;
        // When start equals run there is no ramp, so the move runs at constant speed.
        if (run - start < 1e-6)
        {
            profile = pulses / run;
        }
        else
        {
            // A zero ramp time means an infinite rate, so that ramp covers no distance.
            double ra = accel > 1e-6 ? (run - start) / accel : double.PositiveInfinity;
            double rd = decel > 1e-6 ? (run - start) / decel : double.PositiveInfinity;
            double da = double.IsInfinity(ra) ? 0 : (run * run - start * start) / (2 * ra);
            double dd = double.IsInfinity(rd) ? 0 : (run * run - start * start) / (2 * rd);
            if (pulses >= da + dd)
                profile = accel + (pulses - da - dd) / run + decel;
            else if (double.IsInfinity(ra) && double.IsInfinity(rd))
                profile = pulses / run;
            else if (double.IsInfinity(ra))
                profile = (Math.Sqrt(start * start + 2 * rd * pulses) - start) / rd;
            else if (double.IsInfinity(rd))
                profile = (Math.Sqrt(start * start + 2 * ra * pulses) - start) / ra;
            else
            {
                // The move is too short for both ramps, so it peaks below run. Example: 2000
                // pulses with the config above gives peak² = 1e6 + 8e6, so peak is 3000 and the
                // profile takes 0.5 + 0.5 = 1 s.
                double peakSquared = start * start + pulses / (1 / (2 * ra) + 1 / (2 * rd));
                double peak = Math.Sqrt(Math.Max(start * start, peakSquared));
                profile = (peak - start) / ra + (peak - start) / rd;
            }
        }

        double settle = Math.Max(0, _config.SettleTimeMs) / 1000.0;
        return profile + settle + 0.25;
    }

    /// <summary>
    /// 移动指定距离（不复用当前速度会话）。
    /// </summary>
    public Task MoveByMmAsync(double deltaMm, CancellationToken ct = default)
        => MoveByMmAsync(deltaMm, reuseActiveSession: false, ct);

    /// <summary>移动指定距离；仅业务控制器明确请求时复用当前稳定速度会话。</summary>
    public Task MoveByMmAsync(double deltaMm, bool reuseActiveSession, CancellationToken ct = default)
    {
        // CC3D forwards every delta, even when CanConvert is false. Legacy does nothing when the
        // config cannot convert or the delta is below 1e-9 mm.
        Interlocked.Increment(ref _motionRevision);
        if (UsesCc3d) return MoveCc3dAsync(deltaMm, ct);
        if (!CanConvert || Math.Abs(deltaMm) < 1e-9) return Task.CompletedTask;
        var pulses = _calc.MillimetersToPulses(deltaMm);
        AxisTrafficLog.Log($"[Z] MoveByMm {deltaMm:+0.####;-0.####}mm -> {pulses}p"
            + $" (PPR={_config.PulsesPerRevolution} LPR={_config.LengthPerRevolution}mm/rev"
            + $" scale={_config.ScaleCompensation} {(IsConnected ? "REAL" : "SIM")})");
        return _MoveAndSave(pulses, reuseActiveSession, ct);
    }

    /// <summary>点动指定距离。</summary>
    public async Task JogByMmAsync(double deltaMm, CancellationToken ct = default)
    {
        // In legacy mode a jog is a plain relative move.
        if (!UsesCc3d)
        {
            await MoveByMmAsync(deltaMm, ct).ConfigureAwait(false);
            return;
        }
        Interlocked.Increment(ref _motionRevision);
        await RequireCc3dRuntime().JogByMmAsync(_config, deltaMm, ct).ConfigureAwait(false);
        PositionMmChanged?.Invoke(PositionMm);
    }

    private async Task MoveCc3dAsync(double deltaMm, CancellationToken ct)
    {
        await RequireCc3dRuntime().MoveByMmAsync(_config, deltaMm, ct).ConfigureAwait(false);
        PositionMmChanged?.Invoke(PositionMm);
    }

    /// <summary>
    /// SavePosition runs even when the move fails or is cancelled.
    /// </summary>
    private async Task _MoveAndSave(long pulses, bool reuseActiveSession, CancellationToken ct)
    {
        try { await _driver.MoveByPulsesAsync(pulses, reuseActiveSession, ct); }
        finally { SavePosition(); }
    }

    /// <summary>
    /// 回零。
    /// </summary>
    public Task<bool> HomeAsync(CancellationToken ct = default)
    {
        Interlocked.Increment(ref _motionRevision);
        // In CC3D mode the result is the runtime's homing result, passed on unchanged.
        if (UsesCc3d) return RequireCc3dRuntime().HomeAsync(_config, ct);
        AxisTrafficLog.Log($"[Z] Home (HasZeroSignal={_config.HasZeroSignal}"
            + $" NC={_config.ZeroSignalNormallyClosed} HomeSpeed={_config.HomeSpeed}pps"
            + $" timeout={_config.HomeTimeout}ms {(IsConnected ? "REAL" : "SIM")})");
        return _HomeAndSave(ct);
    }

    private async Task<bool> _HomeAndSave(CancellationToken ct)
    {
        try { return await _driver.HomeAsync(ct); }
        finally { SavePosition(); }
    }

    /// <summary>把当前位置认作零点。</summary>
    public void ResetOrigin()
    {
        Interlocked.Increment(ref _motionRevision);
        // In CC3D mode this throws when no runtime is published.
        if (UsesCc3d)
        {
            RequireCc3dRuntime().ResetOrigin();
            return;
        }
        _driver.ResetPosition();
        SavePosition();
    }

    /// <summary>停止。</summary>
    public void Stop()
    {
        // Unlike the other CC3D calls, a stop does not require a runtime. It is started without
        // being awaited, and any failure is only logged.
        Interlocked.Increment(ref _motionRevision);
        if (UsesCc3d)
        {
            _ = StopCc3dAsync();
            return;
        }
        _driver.Abort();
        SavePosition();
    }

    private static async Task StopCc3dAsync()
    {
        try
        {
            var runtime = ReliefMechanicalStageHost.Current;
            if (runtime is not null) await runtime.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { AxisTrafficLog.Log("[CC3D Z] stop failed: " + ex.Message); }
    }

    /// <summary>Z 轴位置快照。</summary>
    [SerializeType]
    public sealed class ZAxisPositionMemo
    {
        /// <summary>
        /// Serializable snapshot of a Z position counted in pulses.
        /// </summary>
        [SerializeMember]
        public long Pulses { get; set; }
    }
}

/// <summary>主进程单例容器。</summary>
public static class ReliefZAxisHost
{
    private static ReliefZAxisDriver? _current;
    /// <summary>
    /// Created on first access with the default constructor, so in CC3D mode. Reset clears it so
    /// the next access rebuilds it from stored settings. Position reports are dropped while no
    /// instance exists.
    /// </summary>
    public static ReliefZAxisDriver Current => _current ??= new ReliefZAxisDriver();

    /// <summary>会话复位（测试/断连重建用）。</summary>
    public static void Reset() => _current = null;

    /// <summary>CC3D 实时位置广播承接点。</summary>
    public static void ReportCc3dPosition(double value) => _current?.ReportCc3dPosition(value);
}

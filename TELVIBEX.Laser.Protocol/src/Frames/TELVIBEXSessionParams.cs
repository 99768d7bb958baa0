using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// TELVIBEX session parameters.
/// </summary>
public class TELVIBEXSessionParams
{

    // ── Session configuration ────────────────────────────────────────────────
    /// <summary>Laser family. Selects the entry in <see cref="LaserConfigs.Map"/>.</summary>
    public LaserType LaserType { get; set; }
    /// <summary>Mark mode.</summary>
    public MarkMode Mode { get; set; }

    /// <summary>Laser 开光滞后 (μs)。</summary>
    public int LaserOnLagUs { get; set; }
    /// <summary>Laser 开光延时 (μs)。</summary>
    public int LaserOnDelayUs { get; set; }
    /// <summary>
    /// Sent in global config frame 1 of every session header.
    /// </summary>
    public int MoDelayUs { get; set; } = 8000;
    /// <summary>
    /// Duration of the trailing wait that the footer places before EOF.
    /// </summary>
    public int EndWaitUs { get; set; } = 50;

    /// <summary>
    /// Defaults to 20, so UV-family sessions emit the pulse-init frame unless this is set to null.
    /// Other families never read it.
    /// </summary>
    public int? FirstPulseSuppression { get; set; } = 20;

    /// <summary>首包压制结束时是否让光源提前出光。</summary>
    public bool QSwitchAtSuppressionEnd { get; set; }

    /// <summary>脉宽反转模式标志。</summary>
    public bool PulseWidthInversion { get; set; }

    /// <summary>
    /// Passed into global config frame 1, like the other header flags.
    /// </summary>
    public bool PwmOutputEnabled { get; set; } = true;

    public bool SkipLaserFeedbackCheck { get; set; } = true;

    /// <summary>
    /// 光源状态端口；null = 未设置。
    /// </summary>
    public int? LaserStatusPort { get; set; }

    public bool LaserStatusPortHighValid { get; set; } = true;

    public bool AntiLightLeak { get; set; }

    /// <summary>
    /// Microseconds added per mm of jump. When this is 0 or negative, MinJumpDelayUs and
    /// MaxJumpDelayUs are not applied.
    /// </summary>
    public double JumpDistanceFactor { get; set; }
    public double MinJumpDelayUs { get; set; }
    /// <summary>
    /// A value of 0 disables the jump-distance cap used for the delay.
    /// </summary>
    public double MaxJumpDistanceMm { get; set; }

    // ── Motion / speed ───────────────────────────────────────────────────────
    /// <summary>Home 位置 X（DAC）。标刻结束后振镜归位到此坐标。null = 不归位。</summary>
    public ushort? HomePositionX { get; set; } = 0x8000;
    /// <summary>Home 位置 Y（DAC）。标刻结束后振镜归位到此坐标。null = 不归位。</summary>
    public ushort? HomePositionY { get; set; } = 0x8000;
    /// <summary>
    /// Base jump delay before the distance term; for example, 500 + 10 μs/mm × 30 mm = 800 μs.
    /// </summary>
    public int JumpBaseUs { get; set; } = 500;
    /// <summary>
    /// The encoder caps every jump delay at 5000 μs, so larger values here have no effect.
    /// </summary>
    public double MaxJumpDelayUs { get; set; } = 5000.0;
    /// <summary>Mark 速度 (mm/s)</summary>
    public double MarkSpeedMmPerS { get; set; } = 1000.0;
    /// <summary>Jump 速度 (mm/s)</summary>
    public double JumpSpeedMmPerS { get; set; } = 5000.0;

    // ── UV-only params ──

    /// <summary>UV 仿真红光开关。</summary>
    public bool UvSimulateRedlight { get; set; }

    // ── Power mapping ────────────────────────────────────────────────────────

    /// <summary>用户→物理 各按 10 % 分段的线性插值表；空 = 1:1 传递。</summary>
    public double[]? PowerMappingTable { get; set; }

    // ── Frequency clamp ──────────────────────────────────────────────────────

    /// <summary>频率下钳（kHz）；0 = 禁用下钳。</summary>
    public double FrequencyMinKHz { get; set; }

    /// <summary>频率上钳（kHz）；0 = 禁用上钳。</summary>
    public double FrequencyMaxKHz { get; set; }

    /// <summary>Q 脉冲下钳（μs）；0 = 禁用。</summary>
    public double QPulseMinUs { get; set; }

    /// <summary>Q 脉冲上钳（μs）；0 = 禁用。</summary>
    public double QPulseMaxUs { get; set; }

    /// <summary>
    /// Clamped to FrequencyMinKHz/FrequencyMaxKHz and never below 1 before encoding.
    /// </summary>
    public int FrequencyKHz { get; set; } = 30;
    /// <summary>
    /// Mapped through PowerMappingTable when it has 11 points; otherwise only clamped to 0–100.
    /// </summary>
    public double PowerPercent { get; set; } = 75.0;
    /// <summary>
    /// Clamped by QPulseMinUs/QPulseMaxUs for the params frame; the MOPA init frame receives it
    /// unclamped.
    /// </summary>
    public double QPulseUs { get; set; } = 1.0;

    // ── POWER_RAMP / CO₂ pre-ionisation ──────────────────────────────────────

    /// <summary>
    /// POWER_RAMP 标志。
    /// </summary>
    public bool EnablePowerRamp { get; set; }

    /// <summary>每步功率增幅百分比。</summary>
    public double PowerIncrementPercent { get; set; }

    /// <summary>
    /// 启动功率百分比。默认 100 %。
    /// </summary>
    public double StartPowerPercent { get; set; } = 100.0;

    /// <summary>
    /// CO₂ 预电离开关 — 仅对 CO₂ 激光类型的初始化帧有效；
    /// Fiber / MOPA / UV 忽略。
    /// </summary>
    public bool EnableCo2PreIonization { get; set; }

    /// <summary>CO₂ 预电离脉冲宽度（μs）；默认 1 μs。</summary>
    public double Co2PreIonPulseWidthUs { get; set; } = 1.0;

    /// <summary>CO₂ 预电离脉冲频率（kHz）；默认 5 kHz。</summary>
    public double Co2PreIonPulseFreqKHz { get; set; } = 5.0;

    /// <summary>
    /// 每个点的脉冲数；默认 1。
    /// </summary>
    public int PulsesPerDot { get; set; } = 1;

    /// <summary>
    /// 矢量点模式是否同样作用于填充。
    /// </summary>
    public bool VectorPointModeAppliesToFill { get; set; }

    /// <summary>
    /// 输出坐标系校准参数 — 详见 <see cref="TELVIBEXCalibrationParams"/> 文档。
    /// null = 未校准。
    /// </summary>
    public TELVIBEXCalibrationParams? Calibration { get; set; }

    /// <summary>Mark 步距 (mm)，默认 0.01 mm (10 μm)。</summary>
    public double MarkStepMm { get; set; } = 0.01;

    /// <summary>场幅（mm）（DAC 65535 对应的物理尺度）。默认 120 mm。</summary>
    public double FieldSizeMm { get; set; } = 120.0;

    /// <summary>后处理坐标 X (mm)，默认 0。</summary>
    public double PostProcessXMm { get; set; }

    /// <summary>后处理坐标 Y (mm)，默认 0。</summary>
    public double PostProcessYMm { get; set; }

    /// <summary>后处理选择 (1/2)，默认 1。</summary>
    public int PostProcessChoice { get; set; } = 1;

    /// <summary>单点停留时间 (ms)，默认 0 = 不插入等待。</summary>
    public double PointTimeMs { get; set; }

    /// <summary>启用 Jitter，默认 false。</summary>
    public bool JitterEnabled { get; set; }

    /// <summary>Jitter 直径 (mm)，默认 1.0 mm。</summary>
    public double JitterDiameterMm { get; set; } = 1.0;

    /// <summary>Jitter 间距 (mm)，默认 0.5 mm。</summary>
    public double JitterSpacingMm { get; set; } = 0.5;
}

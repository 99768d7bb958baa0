/*
 * Turns one finished rotary move into a suggested rotary scale by comparing the signed output
 * pulses actually sent with the change between two settled encoder readings. Evaluate checks the
 * config, derives the frozen effective load pulses per revolution, and predicts the encoder travel
 * so that strokes near the 32-bit half range are refused. It then reads the wrapped delta through
 * GetSignedEncoderDelta and checks it against tolerance and direction. Only then does it compute
 * angle, effective load and scale. Nothing is stored between calls and the config is never
 * written, so the caller decides whether to adopt the result.
 */
using System;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 由一次已完成物理运动推导出的编码器划分校正建议。
/// </summary>
/// <param name="EncoderDeltaCounts">
/// 盘左与盘右编码器读数的带符号差值，单位为反馈计数。
/// </param>
/// <param name="PhysicalEncoderDeltaCounts">
/// 扣除用户额外反馈反向配置后的体轴方向编码器变化量。
/// </param>
/// <param name="MeasuredAngleDegrees">
/// 由编码器变化量和反馈分辨率换算出的实际旋转角度，单位为度。
/// </param>
/// <param name="EffectiveLoadPulsesPerRevolution">
/// 由编码器实际变化量反推出的每负载每圈非负输出脉冲数。
/// </param>
/// <param name="SuggestedRotaryScale">
/// 以冻结控制器负载为基准计算出的建议定制系数。
/// </param>
public sealed record RotaryEncoderCalibrationResult(
    long EncoderDeltaCounts,
    long PhysicalEncoderDeltaCounts,
    double MeasuredAngleDegrees,
    double EffectiveLoadPulsesPerRevolution,
    double SuggestedRotaryScale);

/// <summary>
/// 将编码器反馈校正划分误差为下一次定制系数建议。
/// </summary>
public static class RotaryEncoderCalibration
{
    /// <summary>
    /// 根据两端稳定编码器读数和刚完成的实际输出脉冲计算校正建议。
    /// </summary>
    /// <param name="completedSignedOutputPulses">
    /// 刚完成体轴相对运动中的带符号非零绝对脉冲数。
    /// </param>
    /// <param name="encoderBefore">
    /// 运动前稳定编码器读数，以反馈计数表示。
    /// </param>
    /// <param name="encoderAfter">
    /// 运动后稳定编码器读数，以反馈计数表示。
    /// </param>
    /// <param name="config">
    /// 包含反馈通道、分辨率、反向设置及两端容差的轴配置。
    /// </param>
    /// <param name="frozenPulsesPerRevolution">易失任务开始时冻结的软件圈脉冲数。</param>
    /// <param name="frozenReductionRatio">易失任务开始时冻结的减速比。</param>
    /// <param name="frozenRotaryScale">易失任务开始时冻结的控制器定制系数。</param>
    /// <returns>不修改配置的建议，供调用者本次显式采纳或拒绝。</returns>
    /// <exception cref="ArgumentNullException">配置为空。</exception>
    /// <exception cref="ArgumentOutOfRangeException">实际完成脉冲为零或位于精确范围外。</exception>
    /// <exception cref="ArgumentException">配置缺少有效编码器反馈。</exception>
    /// <exception cref="InvalidOperationException">
    /// 编码器方向相反、读数未超出容差，或跨越编码器半量程回绕边界。
    /// </exception>
    /// <remarks>
    /// 该方法仅使用刚完成运动的实际输出脉冲和稳定编码器读数，
    /// 不包含任何偏置、滤波或平滑状态。
    /// </remarks>
    public static RotaryEncoderCalibrationResult Evaluate(
        long completedSignedOutputPulses,
        int encoderBefore,
        int encoderAfter,
        ExtensionAxisConfig config,
        double frozenPulsesPerRevolution,
        double frozenReductionRatio,
        double frozenRotaryScale)
    {
        // Runs first so a null or incomplete config fails before any arithmetic uses its fields.
        ValidateConfiguration(config);

        // This frozen load is the baseline that the expected encoder travel below is scaled
        // against.
        double frozenEffectiveLoad = RotaryAxisUnits.GetEffectiveLoadPulsesPerRevolution(
            frozenPulsesPerRevolution,
            frozenReductionRatio,
            frozenRotaryScale);
        // 9007199254740992 is 2^53, the largest range in which every long converts to double
        // exactly; zero pulses would leave nothing to measure.
        if (completedSignedOutputPulses == 0
            || completedSignedOutputPulses < -9007199254740992L
            || completedSignedOutputPulses > 9007199254740992L)
        {
            throw new ArgumentOutOfRangeException(
                nameof(completedSignedOutputPulses),
                "实际完成脉冲数为零或超出精确计数范围，不能校正。");
        }

        // 易失控制器计数输出轴按当前减速比折算编码器计数；流程实际移动的是
        // 经过反向和定制系数处理的体轴相对负载绝对脉冲。
        double controllerCountsPerRev = RotaryAxisUnits.CheckedResult(config.RotaryEncoderOnLoad
            ? config.RotaryEncoderCountsPerRevolution
            : config.RotaryEncoderCountsPerRevolution * frozenReductionRatio);
        // Example: 10000 pulses over a frozen load of 20000 per revolution, with 1024 counts per
        // motor turn and ratio 4 (4096 counts), predicts 2048 counts.
        double expectedSingleDirectionCounts =
            Math.Abs((double)completedSignedOutputPulses)
            / frozenEffectiveLoad
            * controllerCountsPerRev;
        // Travel of 2^31 counts or more could wrap the 32-bit delta into the wrong sign, so it is
        // refused before the encoder delta is used.
        if (!double.IsFinite(expectedSingleDirectionCounts)
            || expectedSingleDirectionCounts >= 2147483648.0)
        {
            throw new InvalidOperationException("当前校正行程可能跨越编码器半量程，请缩短行程后重试。");
        }

        long rawDelta = GetSignedEncoderDelta(encoderBefore, encoderAfter);
        // Each of the two readings may be off by the tolerance, so the change must exceed twice
        // it. Example: tolerance 3 requires more than 6 counts, and a tolerance of zero still
        // requires more than 1.
        long minimumDelta = Math.Max(1L, 2L * config.RotaryEncoderToleranceCounts);
        if (Math.Abs(rawDelta) <= minimumDelta)
        {
            throw new InvalidOperationException("编码器变化为零或未超过两端读数容差，当前行程分辨率不足，不能校正。");
        }

        long reverseSign = config.RotaryEncoderReverse ? -1L : 1L;
        // Because the delta already exceeds at least 1, physicalDelta is never zero here, so its
        // sign is always decisive.
        long physicalDelta = rawDelta * reverseSign;
        if (Math.Sign(physicalDelta) != Math.Sign(completedSignedOutputPulses))
        {
            throw new InvalidOperationException("编码器方向与实际输出方向不一致，请核对反馈反向设置与接线。");
        }

        // Example: 2048 counts at 4096 per revolution gives 180 degrees; the sign is restored when
        // the result is built.
        double measuredAngle = RotaryAxisUnits.CheckedResult(
            Math.Abs((double)physicalDelta)
            / controllerCountsPerRev
            * 360.0);
        // Example: 10000 pulses moving 2000 counts at 4096 per revolution gives 20480 pulses per
        // load revolution, against a frozen 20000.
        double effectiveLoad = RotaryAxisUnits.CheckedResult(
            Math.Abs((double)completedSignedOutputPulses)
            / Math.Abs((double)physicalDelta)
            * controllerCountsPerRev);
        // Maps the measured load back to a scale while keeping the frozen pulses per revolution
        // and reduction ratio.
        double suggestedScale = RotaryAxisUnits.GetScaleForEffectiveLoadPulsesPerRevolution(
            effectiveLoad,
            frozenPulsesPerRevolution,
            frozenReductionRatio);

        return new RotaryEncoderCalibrationResult(
            EncoderDeltaCounts: rawDelta,
            PhysicalEncoderDeltaCounts: physicalDelta,
            MeasuredAngleDegrees: Math.Sign(physicalDelta) * measuredAngle,
            EffectiveLoadPulsesPerRevolution: effectiveLoad,
            SuggestedRotaryScale: suggestedScale);
    }

    /// <summary>
    /// 校验启动校正所需的两端稳定快照配置。
    /// </summary>
    /// <param name="config">
    /// 待校验的扩展轴配置。
    /// </param>
    /// <exception cref="ArgumentNullException">配置为空。</exception>
    /// <exception cref="ArgumentException">通道、分辨率或稳定参数无效。</exception>
    /// <remarks>
    /// 调用方必须在启动任何体轴动作前使用该方法进行显式 fail-fast 校验。
    /// </remarks>
    public static void ValidateConfiguration(ExtensionAxisConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // A negative channel means no feedback input has been chosen.
        if (config.RotaryEncoderChannel < 0)
        {
            throw new ArgumentException("请选择已接线的编码器反馈通道。", nameof(config));
        }

        RotaryAxisUnits.RequirePositiveFinite(
            config.RotaryEncoderCountsPerRevolution,
            nameof(config.RotaryEncoderCountsPerRevolution));
        if (config.RotaryEncoderToleranceCounts < 0)
        {
            throw new ArgumentException("编码器停稳容差不能小于零。", nameof(config));
        }
        // The timeout must leave room for at least one full settling window.
        if (config.RotaryEncoderStableMilliseconds <= 0
            || config.RotaryEncoderTimeoutMilliseconds
                < config.RotaryEncoderStableMilliseconds)
        {
            throw new ArgumentException("编码器稳定时间须大于零，超时须不小于稳定时间。", nameof(config));
        }
    }

    /// <summary>
    /// 以 32 位回绕整数算术返回两个编码器读数的带符号差值，并拒绝半量程回绕歧义。
    /// </summary>
    /// <param name="before">
    /// 运动前编码器读数，以反馈计数表示。
    /// </param>
    /// <param name="after">
    /// 运动后编码器读数，以反馈计数表示。
    /// </param>
    /// <returns>
    /// 带符号编码器计数差值。
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// 回绕后的差值恰好等于 32 位最小值，方向无法判定。
    /// </exception>
    public static long GetSignedEncoderDelta(int before, int after)
    {
        // Relies on wrap-around int subtraction. Example: before 2147483600 and after -2147483600
        // yield 96, a short forward step across the counter boundary.
        int delta = after - before;
        // A difference of exactly int.MinValue is half the range and could mean travel either way.
        if (delta == int.MinValue)
        {
            throw new InvalidOperationException("编码器计数变化存在 32 位半量程回绕歧义，不能校正。");
        }
        return delta;
    }
}

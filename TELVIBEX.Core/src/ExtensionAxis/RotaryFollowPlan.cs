using System;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 本次旋转展开体验运动的易失配置。
/// </summary>
public sealed record RotaryFollowSettings
{
    /// <summary>
    /// 被加工圆柱体直径，单位为毫米。
    /// </summary>
    public double DiameterMm { get; init; } = 40.0;

    /// <summary>
    /// 旋转速度，单位为转每分钟。
    /// </summary>
    public double SpeedRpm { get; init; } = 6.0;

    /// <summary>
    /// 开始运动时当前位置的绝对角度，单位为度。
    /// </summary>
    public double StartAngleDegrees { get; init; }

    /// <summary>
    /// 指示前进是否为顺时针运动。
    /// </summary>
    public bool Clockwise { get; init; } = true;
}

/// <summary>
/// 体验运动中某个时刻的展开角度和已完成的弧长预览。
/// </summary>
/// <param name="Progress">
/// 运动进度，范围为 0 到 1 之间。
/// </param>
/// <param name="AngleDegrees">
/// 角度值，单位为度。
/// </param>
/// <param name="UnwrappedAngleDegrees">
/// 角度角已展开的圆周坐标。
/// </param>
/// <param name="CompletedLengthMm">
/// 已完成的弧长，单位为毫米。
/// </param>
/// <param name="ElapsedSeconds">
/// 经过的时间，单位为秒。
/// </param>
public readonly record struct RotaryFollowPreview(
    double Progress,
    double AngleDegrees,
    double UnwrappedAngleDegrees,
    double CompletedLengthMm,
    double ElapsedSeconds);

/// <summary>
/// 以一转为周期展开图形到旋转圆柱的预览计划。
/// </summary>
public sealed class RotaryFollowPlan
{
    internal RotaryFollowPlan(
        RotaryFollowSettings settings,
        double artworkWidthMm,
        double artworkHeightMm,
        double circumferenceMm,
        double surfaceSpeedMmPerSecond,
        double angularSpeedDegreesPerSecond,
        double sweepDegrees,
        double durationSeconds)
    {
        // The plan keeps its own record instance instead of the caller's reference.
        Settings = settings with { };
        ArtworkWidthMm = artworkWidthMm;
        ArtworkHeightMm = artworkHeightMm;
        CircumferenceMm = circumferenceMm;
        SurfaceSpeedMmPerSecond = surfaceSpeedMmPerSecond;
        AngularSpeedDegreesPerSecond = angularSpeedDegreesPerSecond;
        SweepDegrees = sweepDegrees;
        DurationSeconds = durationSeconds;
        // The end angle is derived from the normalized start. A start of -90 with a clockwise
        // 180-degree sweep gives a start of 270 and an end of 90.
        StartAngleDegrees = NormalizeAngle(settings.StartAngleDegrees);
        SignedSweepDegrees = settings.Clockwise ? sweepDegrees : -sweepDegrees;
        EndAngleDegrees = NormalizeAngle(StartAngleDegrees + SignedSweepDegrees);
    }

    /// <summary>
    /// 本次预览计划所用的易失设置副本。
    /// </summary>
    public RotaryFollowSettings Settings { get; }

    /// <summary>
    /// 输入图形展开的弧长范围，单位为毫米。
    /// </summary>
    public double ArtworkWidthMm { get; }

    /// <summary>
    /// 输入图形在未展开目标上占用的圆周方向高度，单位为毫米。
    /// </summary>
    /// <remarks>
    /// 本值仅用于纯数学计划。
    /// </remarks>
    public double ArtworkHeightMm { get; }

    /// <summary>
    /// 圆柱圆周长，单位为毫米。
    /// </summary>
    public double CircumferenceMm { get; }

    /// <summary>
    /// 换算后的预计表面速度，单位为毫米每秒。
    /// </summary>
    public double SurfaceSpeedMmPerSecond { get; }

    /// <summary>
    /// 换算后的预计角速度，单位为度每秒。
    /// </summary>
    public double AngularSpeedDegreesPerSecond { get; }

    /// <summary>
    /// 本次图形覆盖的角度范围，单位为度。
    /// </summary>
    public double SweepDegrees { get; }

    /// <summary>
    /// 带有运动方向正负的角度变化量，单位为度。
    /// </summary>
    public double SignedSweepDegrees { get; }

    /// <summary>
    /// 根据输入尺寸和设置计算得到的预计时长，单位为秒。
    /// </summary>
    public double DurationSeconds { get; }

    /// <summary>
    /// 已按圆周长归一化的起始角度，单位为度。
    /// </summary>
    public double StartAngleDegrees { get; }

    /// <summary>
    /// 由起始角和符号角计算得到的终结角，单位为度。
    /// </summary>
    public double EndAngleDegrees { get; }

    /// <summary>
    /// 获取一个值，指示本计划是否可直接用于硬件输出。
    /// 始终为 <c>false</c>。
    /// </summary>
    public bool HardwareReady => false;

    /// <summary>
    /// 计算指定进度下的展开预览状态。
    /// </summary>
    /// <param name="progress">
    /// 进度比例，范围为 0 到 1。
    /// </param>
    /// <returns>
    /// 旋转展开预览。
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// 进度比例不是有限数时抛出。
    /// </exception>
    /// <remarks>
    /// 该方法仅提供体验预览，不访问任何输出脉冲。
    /// </remarks>
    public RotaryFollowPreview PreviewAt(double progress)
    {
        if (!double.IsFinite(progress))
        {
            throw new ArgumentOutOfRangeException(nameof(progress));
        }

        // NaN and infinity throw, but finite values outside 0 to 1 are clamped, so 1.5 previews
        // the finished state.
        progress = Math.Clamp(progress, 0.0, 1.0);
        // This value is not wrapped. A start of 300 with a sweep of +120 reaches 420 here, while
        // the normalized angle is 60.
        double unwrappedAngle = StartAngleDegrees + (SignedSweepDegrees * progress);
        return new RotaryFollowPreview(
            Progress: progress,
            AngleDegrees: NormalizeAngle(unwrappedAngle),
            UnwrappedAngleDegrees: unwrappedAngle,
            CompletedLengthMm: ArtworkWidthMm * progress,
            ElapsedSeconds: DurationSeconds * progress);
    }

    /// <summary>
    /// 将角度规范化到零到三百六十度范围内。
    /// </summary>
    /// <param name="angleDegrees">
    /// 需要规范化的原始角度，单位为度。
    /// </param>
    /// <returns>
    /// 零到三百六十度之间的规范化角度，单位为度。
    /// </returns>
    private static double NormalizeAngle(double angleDegrees)
    {
        // 使用 C# 浮点余数规则，再补正负零，确保 -360° 和 360° 都规范化为零。
        double normalized = angleDegrees % 360.0;
        // C# % keeps the sign of the dividend, so -90 % 360 is -90 and becomes 270.
        if (normalized < 0.0)
        {
            normalized += 360.0;
        }

        // A tiny negative input such as -1e-20 rounds to exactly 360 after adding 360. Negative
        // zero compares equal to 0.0. Both return positive zero.
        return normalized == 360.0 || normalized == 0.0 ? 0.0 : normalized;
    }
}

/// <summary>
/// 创建旋转展开体验运动计划的纯数学计算器。
/// </summary>
public static class RotaryFollowPlanner
{
    /// <summary>
    /// 前进速率的上限，单位为转每分钟。
    /// </summary>
    public const double MaximumSpeedRpm = 120.0;

    /// <summary>
    /// 尝试根据直径、预计表面速度、图形宽度和起角创建本次运动计划。
    /// </summary>
    /// <param name="settings">
    /// 设置值，包含直径、速度、起始角和旋转方向等信息。
    /// </param>
    /// <param name="artworkWidthMm">
    /// 图形宽度，单位为毫米。
    /// </param>
    /// <param name="artworkHeightMm">
    /// 图形高度，单位为毫米。
    /// </param>
    /// <param name="plan">
    /// 创建成功时返回的运动计划。
    /// </param>
    /// <param name="validation">
    /// 创建失败时返回的验证原因。
    /// </param>
    /// <returns>
    /// 创建成功时返回 <see langword="true"/>，否则返回 <see langword="false"/>。
    /// </returns>
    /// <remarks>
    /// 本计划仅验证纯几何和数值可达性。
    /// 因此，成功返回的计划始终以 <see cref="RotaryFollowPlan.HardwareReady"/>
    /// 等于 <see langword="false"/> 并保持只读。
    /// </remarks>
    public static bool TryCreate(
        RotaryFollowSettings settings,
        double artworkWidthMm,
        double artworkHeightMm,
        out RotaryFollowPlan? plan,
        out RotaryFollowValidation validation)
    {
        // The plan stays null on every rejection path.
        plan = null;
        if (settings is null)
        {
            return Reject(RotaryFollowValidation.Settings, out validation);
        }

        if (!IsPositiveFinite(settings.DiameterMm))
        {
            return Reject(RotaryFollowValidation.DiameterMm, out validation);
        }

        // The limit is inclusive, so exactly 120 rpm is accepted.
        if (!IsPositiveFinite(settings.SpeedRpm) || settings.SpeedRpm > MaximumSpeedRpm)
        {
            return Reject(RotaryFollowValidation.SpeedRpm, out validation);
        }

        if (!double.IsFinite(settings.StartAngleDegrees))
        {
            return Reject(RotaryFollowValidation.StartAngleDegrees, out validation);
        }

        if (!IsPositiveFinite(artworkWidthMm))
        {
            return Reject(RotaryFollowValidation.ArtworkWidthMm, out validation);
        }

        // Zero height is allowed, unlike zero width.
        if (!double.IsFinite(artworkHeightMm) || artworkHeightMm < 0.0)
        {
            return Reject(RotaryFollowValidation.ArtworkHeightMm, out validation);
        }

        double circumference = Math.PI * settings.DiameterMm;
        // A huge finite diameter can overflow the circumference to infinity.
        if (!IsPositiveFinite(circumference))
        {
            return Reject(RotaryFollowValidation.NumericRange, out validation);
        }

        // A width equal to the circumference is allowed. It gives a 360-degree sweep that ends at
        // the start angle.
        if (artworkWidthMm > circumference)
        {
            return Reject(RotaryFollowValidation.ArtworkExceedsCircumference, out validation);
        }

        // A 40 mm diameter at 6 rpm gives a circumference of 125.66 mm, 12.57 mm/s and 36
        // degrees/s. A width of 62.83 mm then sweeps 180 degrees in 5 s.
        double surfaceSpeed = circumference * (settings.SpeedRpm / 60.0);
        // Multiplying by 6 converts revolutions per minute to degrees per second (360 / 60).
        double angularSpeed = settings.SpeedRpm * 6.0;
        double sweep = (artworkWidthMm / circumference) * 360.0;
        double duration = artworkWidthMm / surfaceSpeed;
        // Extreme ratios can underflow to zero or overflow, for example a tiny width on a huge
        // cylinder gives a zero sweep.
        if (!IsPositiveFinite(surfaceSpeed)
            || !IsPositiveFinite(angularSpeed)
            || !IsPositiveFinite(sweep)
            || !IsPositiveFinite(duration))
        {
            return Reject(RotaryFollowValidation.NumericRange, out validation);
        }

        // Only the angular speed is signed here. The sweep stays positive, and the constructor
        // applies the direction to it.
        plan = new RotaryFollowPlan(
            settings,
            artworkWidthMm,
            artworkHeightMm,
            circumference,
            surfaceSpeed,
            settings.Clockwise ? angularSpeed : -angularSpeed,
            sweep,
            duration);
        validation = RotaryFollowValidation.None;
        return true;
    }

    /// <summary>
    /// 判断数值是否为有限的正数。
    /// </summary>
    /// <param name="value">
    /// 需要判断的数值。
    /// </param>
    /// <returns>
    /// 数值为有限正数时返回 <see langword="true"/>，否则返回 <see langword="false"/>。
    /// </returns>
    private static bool IsPositiveFinite(double value)
    {
        return double.IsFinite(value) && value > 0.0;
    }

    /// <summary>
    /// 设置验证失败原因，并指示校验失败。
    /// </summary>
    /// <param name="value">
    /// 需要设置的验证失败原因。
    /// </param>
    /// <param name="validation">
    /// 输出参数，用于接收验证失败原因。
    /// </param>
    /// <returns>
    /// 该方法始终返回 <see langword="false"/>，表示校验失败。
    /// </returns>
    private static bool Reject(RotaryFollowValidation value, out RotaryFollowValidation validation)
    {
        validation = value;
        return false;
    }
}

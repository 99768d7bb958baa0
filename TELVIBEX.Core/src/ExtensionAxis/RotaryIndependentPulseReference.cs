/*
 * Checks a configured workpiece pulses-per-revolution against an optional independent reference
 * and changes nothing. Evaluate validates both inputs, rounds the configured value to a whole
 * pulse count and returns everything in the result record. A zero reference yields a record with
 * only that rounded count set and the angle fields null. Otherwise Evaluate derives the angle the
 * rounded count would turn under the reference, its error from 360° and the angle of one pulse. It
 * flags a match when the two counts differ by at most one pulse.
 */
namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 用配置的工件每圈脉冲与独立测量/服务器每圈脉冲做只读一致性核对。
/// </summary>
/// <param name="ConfiguredPpr">当前导出的工件 Z 角每圈脉冲。</param>
/// <param name="IndependentPpr">用户提供的独立测量或服务器参考；0 表示未提供。</param>
/// <param name="CommandedPulsesFor360Degrees">配置整圈输出的四舍五入脉冲数。</param>
/// <param name="HasIndependentReference">独立参考是否已提供。</param>
/// <param name="ReferenceMatches">独立参考是否与配置值在最大一个脉冲误差内。</param>
/// <param name="PredictedAngleFor360Degrees">以独立参考解释整圈脉冲所得角度，未提供时为空。</param>
/// <param name="AngleErrorDegrees">预测角度减 360°，未提供时为空。</param>
/// <param name="OnePulseAngleDegrees">独立参考每脉冲对应角度，未提供时为空。</param>
/// <param name="Description">核对结论文字。</param>
public sealed record RotaryIndependentPulseReferenceResult(
    double ConfiguredPpr,
    double IndependentPpr,
    double CommandedPulsesFor360Degrees,
    bool HasIndependentReference,
    bool ReferenceMatches,
    double? PredictedAngleFor360Degrees,
    double? AngleErrorDegrees,
    double? OnePulseAngleDegrees,
    string Description)
{
    /// <summary>
    /// A fixed false, whatever values the record holds.
    /// </summary>
    public bool HardwareVerified => false;
}

public static class RotaryIndependentPulseReference
{
    public static RotaryIndependentPulseReferenceResult Evaluate(
        double configuredPpr, double independentPpr)
    {
        if (!double.IsFinite(configuredPpr) || configuredPpr <= 0)
            throw new ArgumentOutOfRangeException(nameof(configuredPpr), "配置的工件每圈脉冲数须为有限正数。");
        if (!double.IsFinite(independentPpr) || independentPpr < 0)
            throw new ArgumentOutOfRangeException(nameof(independentPpr), "独立参考须为有限正数；0 表示未提供。");
        // AwayFromZero sends a half-pulse up, so 3600.5 becomes 3601 rather than the banker's
        // 3600.
        double configured = Math.Round(configuredPpr, MidpointRounding.AwayFromZero);
        if (independentPpr == 0)
            return new(configuredPpr, 0, configured, false, false, null, null, null,
                "未提供独立每圈参考；只能核对软件指令与当前配置是否一致，实际机械角度未验收。");
        // Example: configured 3600, reference 3601 gives 3600/3601·360 ≈ 359.900028°, an error of
        // ≈ -0.099972° and one pulse ≈ 0.099972°.
        double predicted = configured / independentPpr * 360.0;
        double error = predicted - 360.0;
        double onePulse = 360.0 / independentPpr;
        // A tiny positive reference can push the division to infinity, so this throws rather than
        // report a meaningless angle.
        if (!double.IsFinite(predicted) || !double.IsFinite(error) || !double.IsFinite(onePulse))
            throw new InvalidOperationException("独立脉冲参考换算发生数值溢出，无法给出可靠角度。");
        // A positive configured value below 0.5 rounds to 0, and this guard keeps such a count
        // from ever matching.
        bool matches = configured > 0 && Math.Abs(configured - independentPpr) <= 1.0;
        string verdict = matches ? "与参考在一脉冲量化范围内一致" : "与独立参考不一致";
        // Invariant formatting keeps '.' as the decimal separator in any locale; the error pattern
        // prints an explicit sign and a bare 0 for zero.
        string description = System.FormattableString.Invariant(
            $"配置整圈输出 {configured:G17} 脉冲；独立参考 {independentPpr:G17} 脉冲/圈，推算 {predicted:0.######}°，误差 {error:+0.######;-0.######;0}°，一脉冲角 {onePulse:G6}°。{verdict}；这是参考计算，实际机械角度未验收。");
        return new(configuredPpr, independentPpr, configured, true, matches, predicted, error, onePulse, description);
    }
}

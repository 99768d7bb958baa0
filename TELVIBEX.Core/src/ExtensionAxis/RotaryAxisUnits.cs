/*
 * Converts rotary-axis pulse settings. Base pulses per motor revolution are multiplied by a scale,
 * then by a load/motor ratio, then divided by 360 for pulses per degree; inverse helpers recover
 * the scale. Inputs are checked before use and results after, so no non-positive or non-finite
 * value is returned.
 */
using System;

namespace TELVIBEX.Core.ExtensionAxis
{
	/// <summary>
	/// 旋转轴角度、速度、加速度与电机 PPR 的统一换算。
	/// 机械/电子系数接受正实数；任何 0、负数或非有限值都抛异常。
	/// </summary>
	public static class RotaryAxisUnits
	{
		/// <summary>基础脉冲 × 机械/电子系数 = 有效电机圈脉冲</summary>
		public static double GetEffectiveMotorPulsesPerRevolution(double basePpr, double scale)
		{
			RequirePositiveFinite(basePpr, nameof(basePpr));
			RequirePositiveFinite(scale, nameof(scale));
			return CheckedResult(basePpr * scale);
		}

		/// <summary>
		/// 有效电机圈脉冲 × 负载/电机比 = 有效负载圈脉冲。
		/// 参数非法直接抛异常。
		/// </summary>
		public static double GetEffectiveLoadPulsesPerRevolution(double basePpr, double ratio, double scale)
		{
			RequirePositiveFinite(ratio, nameof(ratio));
			return CheckedResult(GetEffectiveMotorPulsesPerRevolution(basePpr, scale) * ratio);
		}

		/// <summary>有效负载圈脉冲 / 360 = 负载 1° 的脉冲数</summary>
		public static double GetPulsesPerDegree(double basePpr, double ratio, double scale)
		{
			// Example: base 10000, scale 2 and ratio 3 give 20000 motor pulses and 60000 per load
			// revolution, so 60000/360 ≈ 166.67 per degree.
			return CheckedResult(GetEffectiveLoadPulsesPerRevolution(basePpr, ratio, scale) / 360.0);
		}

		/// <summary>
		/// 已知目标有效电机圈脉冲时反推机械/电子系数。
		/// 小于等于 0 的参数明确失败。
		/// </summary>
		public static double GetScaleForEffectiveMotorPulsesPerRevolution(double desiredPpr, double basePpr)
		{
			RequirePositiveFinite(desiredPpr, nameof(desiredPpr));
			RequirePositiveFinite(basePpr, nameof(basePpr));
			return CheckedResult(desiredPpr / basePpr);
		}

		/// <summary>
		/// 已知目标有效负载圈脉冲时反推机械/电子系数，ratio 用于折算电机侧基础参数。
		/// 分母验证在作除法前完成。
		/// </summary>
		public static double GetScaleForEffectiveLoadPulsesPerRevolution(double desiredPpr, double basePpr, double ratio)
		{
			RequirePositiveFinite(desiredPpr, nameof(desiredPpr));
			// Scale 1 makes the denominator base × ratio, validated inside the call. A desired
			// 60000 with base 10000 and ratio 3 gives scale 2.
			double denominator = GetEffectiveLoadPulsesPerRevolution(basePpr, ratio, 1.0);
			return CheckedResult(desiredPpr / denominator);
		}

		internal static void RequirePositiveFinite(double value, string name)
		{
			if (!double.IsFinite(value) || value <= 0)
				throw new ArgumentOutOfRangeException(name, "旋转轴换算参数必须为有限正数。");
		}

		internal static double CheckedResult(double value)
		{
			// Catches products or quotients that overflow to infinity or underflow to 0 even when
			// every input was valid.
			if (!double.IsFinite(value) || value <= 0)
				throw new InvalidOperationException("旋转轴换算比例超出有效数值范围。");
			return value;
		}
	}
}

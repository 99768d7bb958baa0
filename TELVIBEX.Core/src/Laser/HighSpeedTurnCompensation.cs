/*
 * Converts a turn-compensation strength to a response percent and back, using a response percent
 * to acceleration scale in between.
 */
using System;
namespace TELVIBEX.Core.Laser {
    /// <summary>高速转角补偿响应计算。</summary>
    public static class HighSpeedTurnCompensation {
        private const Double MinimumStrength=0.01;
        public const Double DefaultResponsePercent=25;
        public const Double LegacyDefaultResponsePercent=100;
        public static Double NormalizeStrength(Double strength) {
            if(!Double.IsFinite(strength))return LegacyDefaultResponsePercent;
            // Zero or negative strength means off and gives 0; other strengths are held to
            // 0.01..100, and a non-finite one gives 100.
            return strength <= 0 ? 0 : Math.Clamp(strength,MinimumStrength,LegacyDefaultResponsePercent);
        }
        public static Double ToResponsePercent(Double strength) {
            strength=NormalizeStrength(strength);
            // Strength s maps to 2500/s, so 100 gives 25 and 25 gives 100; off maps to 25.
            return strength==0 ? DefaultResponsePercent : 2500/strength;
        }
        public static Double GetAccelerationScale(Double responsePercent) {
            if(!Double.IsFinite(responsePercent))responsePercent=LegacyDefaultResponsePercent;
            return Math.Clamp(responsePercent/LegacyDefaultResponsePercent,0.25,2500);
        }
        public static Double FromResponsePercent(Boolean enabled,Double responsePercent) {
            // For strengths above zero this undoes ToResponsePercent: 2500/s over 100 is a scale
            // of 25/s, and 25 divided by that gives s back; the 0.25..2500 clamp matches strengths
            // 100..0.01.
            return enabled ? DefaultResponsePercent/GetAccelerationScale(responsePercent) : 0;
        }
    }
}

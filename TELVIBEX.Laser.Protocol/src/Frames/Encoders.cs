/*
 * Converts user-facing laser and motion values into the 8-bit and 16-bit fields of protocol
 * frames, and converts DAC positions back to millimetres. Every method is a pure conversion with
 * no shared state. SessionBuilder.SanitizeLaserParams runs the clamping helpers (ClampFrequency,
 * MapPower, ClampQPulse) on raw input before those values reach the frame builders. Position
 * conversions assume the full DAC range 0..65535 spans 120 mm, with 32768 as the origin for point
 * coordinates. Segment times divide a distance by a speed and clamp the result to the 16-bit
 * range.
 */
using System;
using System.Buffers.Binary;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// TELVIBEX parameter encoders. Convert user-facing units (kHz, %, μs, DAC, mm) to wire format.
/// </summary>
internal static class Encoders
{
    /// <summary>
    /// Full-scale DAC value, its physical span in mm, and the DAC centre that PointMmToDac and
    /// PointDacToMm treat as zero.
    /// </summary>
    public const int DacFullRange = 65535;
    public const double PhysicalFullMm = 120.0;
    public const int CanvasCenterDac = 32768;

    /// <summary>
    /// Frequency byte pair encoder.
    /// </summary>
    public static ushort EncodeFrequency(int freqKHz)
    {
        if (freqKHz <= 0)
            throw new ArgumentOutOfRangeException(nameof(freqKHz), $"Frequency must be positive, got {freqKHz}");

        // Zero is rejected above, before this division. For 30 kHz the high byte is 15 and the low
        // byte is 180 / 30 = 6, giving 0x0F06.
        int highByte = freqKHz / 2;
        int lowByte = 180 / freqKHz;
        return (ushort)((highByte << 8) | lowByte);
    }


    /// <summary>
    /// Each listed frequency maps to a fixed byte, and any other frequency falls back to the 30 kHz
    /// value.
    /// </summary>
    public static byte EncodeAuxHi(int freqKHz) => freqKHz switch
    {
        20 => 0x60,
        30 => 0x40,
        40 => 0xB0,
        50 => 0xC0,
        60 => 0x20,
        100 => 0xE0,
        200 => 0xF0,
        _ => 0x40,
    };


    public static byte EncodePower(double powerPct)
    {
        if (powerPct < 0 || powerPct > 100)
            throw new ArgumentOutOfRangeException(nameof(powerPct), $"Power must be 0-100%, got {powerPct}");

        // Scales 0–100 % onto 0–255. For example, 50 % gives 127.5, which rounds away from zero to
        // 128.
        return (byte)Math.Round(powerPct * 2.55, MidpointRounding.AwayFromZero);
    }


    public static double MapPower(double inputPct, double[]? table)
    {
        static double Clamp(double v) => v < 0 ? 0 : (v > 100 ? 100 : v);
        if (inputPct < 0) inputPct = 0;
        if (inputPct > 100) inputPct = 100;
        // Input is clamped to 0–100 first; without an 11-entry table that clamped value passes
        // through unchanged.
        if (table is null || table.Length != 11) return inputPct;

        const double step = 10.0;
        // The table holds points at 0, 10, …, 100 %. Input 25 gives idx 2 and frac 0.5, so the
        // result lies halfway between table[2] and table[3]. Input 100 gives idx 10 and returns
        // table[10] directly, so table[11] is never read.
        int idx = (int)Math.Floor(inputPct / step);
        if (idx >= 10) return Clamp(table[10]);
        double frac = (inputPct - idx * step) / step;
        return Clamp(table[idx] + (table[idx + 1] - table[idx]) * frac);
    }


    public static int ClampFrequency(int freqKHz, double minKHz, double maxKHz)
    {
        // The upper bound is applied first, so if min exceeds max the minimum wins. A bound of 0
        // or less disables that side, and the result is never below 1 kHz.
        if (maxKHz > 0 && freqKHz > maxKHz) freqKHz = (int)Math.Round(maxKHz);
        if (minKHz > 0 && freqKHz < minKHz) freqKHz = (int)Math.Round(minKHz);
        return freqKHz < 1 ? 1 : freqKHz;
    }


    public static double ClampQPulse(double qUs, double minUs, double maxUs)
    {
        // Same order as ClampFrequency: max, then min, each disabled at 0. A negative result is
        // finally raised to 0.
        if (maxUs > 0 && qUs > maxUs) qUs = maxUs;
        if (minUs > 0 && qUs < minUs) qUs = minUs;
        if (qUs < 0) qUs = 0;
        return qUs;
    }


    public static ushort EncodeQPulse(double qUs, int freqKHz = 0)
    {
        if (freqKHz > 0)
        {
            // Caps the pulse at the period minus 1 μs. At 30 kHz the period is 33.33 μs, so the
            // cap is 32.33 μs. A frequency of 0 skips the cap.
            double dutyMaxUs = 1000.0 / freqKHz - 1.0;
            if (qUs > dutyMaxUs) qUs = dutyMaxUs;
        }

        // The wire unit is 1/48 μs, so 1.0 μs encodes as 48; the result saturates at 0 and 0xFFFF.
        double dac = Math.Round(qUs * 48.0, MidpointRounding.AwayFromZero);
        if (dac < 0) return 0;
        if (dac > 65535) return 0xFFFF;
        return (ushort)dac;
    }


    public static ushort EncodeCo2Pwm(int freqKHz, double powerPct)
    {
        // Period × duty × 48. For 20 kHz at 50 %, that is 50 μs × 0.5 × 48 = 1200.
        return (ushort)Math.Round(1000.0 / freqKHz * (powerPct / 100.0) * 48.0, MidpointRounding.AwayFromZero);
    }


    public static ushort EncodeCo2InitD(int freqKHz)
    {
        // Full period in 1/48 μs units; 20 kHz gives 50 × 48 = 2400.
        return (ushort)Math.Round(1000.0 / freqKHz * 48.0, MidpointRounding.AwayFromZero);
    }


    public static ushort EncodeCo2InitE(int freqKHz)
    {
        // Half the period in μs, truncated: 20 kHz gives 25, and 30 kHz gives 16.67, which becomes
        // 16.
        return (ushort)Math.Floor(1000.0 / freqKHz * 0.5);
    }


    public static ushort EncodeWaitDelay(int userUs)
    {
        // The wire value is one less than the requested wait, floored at 0, so 50 μs encodes as
        // 49.
        return (ushort)Math.Max(0, userUs - 1);
    }


    public static ushort EncodeJumpDelay(int baseUs, double distanceFactorUsPerMm, double distanceMm, double minJumpDelayUs = 0, double maxJumpDelayUs = 5000, double maxJumpDistanceMm = 0)
    {
        // Distance is capped first. With base 500 μs, a factor of 10 μs/mm and 20 mm, the delay is
        // 700 μs. The min and max bounds apply only when the factor is positive, but 5000 μs is
        // always the final ceiling.
        if (maxJumpDistanceMm > 0 && distanceMm > maxJumpDistanceMm) distanceMm = maxJumpDistanceMm;
        double du = baseUs + distanceFactorUsPerMm * distanceMm;
        if (distanceFactorUsPerMm > 0)
        {
            if (du < minJumpDelayUs) du = minJumpDelayUs;
            if (du > maxJumpDelayUs) du = maxJumpDelayUs;
        }
        return (ushort)Math.Min(Math.Round(du, MidpointRounding.AwayFromZero), 5000.0);
    }


    public static ushort EncodeVectorDotFieldA(int freqKHz, int pulsesPerDot)
    {
        // Integer arithmetic truncates at each step. For 1 pulse at 30 kHz, 1000 / 30 = 33,
        // multiplied by 10 gives 330.
        return (ushort)((pulsesPerDot * 1000) / freqKHz * 10);
    }

    /// <summary>
    /// Mm → DAC 
    /// </summary>
    public static ushort MmToDac(double mm)
    {
        // Scales linearly against the 120 mm span; 60 mm gives 32767.5, which rounds away from
        // zero to 32768.
        return (ushort)Math.Round(mm / 120.0 * 65535.0, MidpointRounding.AwayFromZero);
    }


    public static double DacToMm(int dac) => dac / 65535.0 * 120.0;


    public static ushort PointMmToDac(double mm)
    {
        // Offsets from the centre, then clamps to the DAC range. 0 mm gives 32768, and anything
        // beyond about ±60 mm saturates at 0 or 65535.
        int dac = (int)Math.Round(32768 + (mm / 120.0) * 65535.0, MidpointRounding.AwayFromZero);
        return (ushort)Math.Max(0, Math.Min(65535, dac));
    }


    public static double PointDacToMm(int dac) => (dac - 32768) / 65535.0 * 120.0;

    /// <summary>
    /// DAC 距离 + 速度 → 分段时间（μs）。
    /// distance_dac / speed_mm_s = 距离长度（mm）/ speed = 时间 → μs。
    /// </summary>
    public static ushort EncodeSegTime(int distanceDac, double speedMmPerS)
    {
        // A non-positive speed returns the minimum time of 1 instead of dividing.
        if (speedMmPerS <= 0)
            return 1;

        // distance_mm = distanceDac / 65535 * 120
        // time_us = distance_mm / speed_mm_s * 1e6
        double distanceMm = DacToMm(distanceDac);
        // Rounds up, so a segment never gets less time than its length needs. 546 DAC ≈ 0.9998 mm
        // at 1000 mm/s gives 999.77, which becomes 1000 μs. The full 120 mm at that speed exceeds
        // 65535 and saturates.
        double timeUs = Math.Ceiling(distanceMm / speedMmPerS * 1_000_000.0);
        if (timeUs > 65535) return 0xFFFF;
        if (timeUs < 1) return 1;
        return (ushort)timeUs;
    }

    /// <summary>
    /// DAC 距离 + 速度 + 场幅（mm）→ 分段时间（μs）。
    /// 场幅取代固定的 120mm 物理量程。
    /// </summary>
    public static ushort EncodeSegTime(int distanceDac, double speedMmPerS, double fieldMm)
    {
        // distance_mm = distanceDac / 65535 * fieldMm
        // time_us    = distance_mm / speed_mm_s * 1e6
        return EncodeSegTimeClamped(distanceDac * fieldMm / 65535.0, speedMmPerS);
    }

    /// <summary>
    /// 已将距离换算成 mm 的形式的共享 Mark/Jump 分段计时计算。
    /// 钳制：上限 65535，下限 1。
    /// </summary>
    private static ushort EncodeSegTimeClamped(double distanceMm, double speedMmPerS)
    {
        // Same guard, round-up and clamping as the fixed-range overload, applied to a distance
        // already in mm.
        if (speedMmPerS <= 0) return 1;
        double timeUs = Math.Ceiling(distanceMm / speedMmPerS * 1_000_000.0);
        if (timeUs > 65535) return 0xFFFF;
        if (timeUs < 1) return 1;
        return (ushort)timeUs;
    }
}

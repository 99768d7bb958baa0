/*
 * Checks a five-reading X-axis calibration run (start, then after a forward leg, a return, a
 * negative leg and another return) and turns it into an encoder counts-per-mm scale, a direction
 * flag and a count tolerance. Evaluate measures each of the four legs between consecutive readings
 * and requires the planned pulse travel, a still Y axis and returns that land back at the start.
 * It then takes the median counts-per-mm ratio and checks that all legs and both directions agree
 * with it. Any failed check throws instead of returning a proposal.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Core.Tiling;

/// <summary>
/// One snapshot of the commanded pulse positions and the encoder counts for both axes.
/// </summary>
public readonly record struct EncoderCalibrationReading(
    int XPulses,
    int YPulses,
    int XEncoderCounts,
    int YEncoderCounts);

/// <summary>
/// Reverse is true when the encoder counts move against the commanded pulse direction.
/// </summary>
public sealed record XEncoderScaleCalibrationProposal(
    double CountsPerMm,
    bool Reverse,
    int ToleranceCounts);

public static class XEncoderScaleCalibration
{
    /// <summary>
    /// Expects exactly five readings, in leg order; with the defaults, each leg is 400 × 2 = 800
    /// pulses.
    /// </summary>
    public static XEncoderScaleCalibrationProposal Evaluate(
        IReadOnlyList<EncoderCalibrationReading> readings,
        double pulsesPerMm = 400,
        int noiseCounts = 0,
        double expectedDistanceMm = 2.0)
    {
        ArgumentNullException.ThrowIfNull(readings);
        if (readings.Count != 5)
            throw new ArgumentException("编码器校正需要起点和四段到位后的五组读数。", nameof(readings));
        if (!double.IsFinite(pulsesPerMm) || pulsesPerMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(pulsesPerMm));
        if (!double.IsFinite(expectedDistanceMm) || expectedDistanceMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(expectedDistanceMm));
        if (noiseCounts < 0)
            throw new ArgumentOutOfRangeException(nameof(noiseCounts));
        double expectedPulses = pulsesPerMm * expectedDistanceMm;
        if (!double.IsFinite(expectedPulses) || expectedPulses < 1 || expectedPulses > int.MaxValue - 1)
            throw new ArgumentOutOfRangeException(nameof(expectedDistanceMm), "校正行程超出可靠的脉冲计数范围。");
        long expectedStepPulses = (long)Math.Round(expectedPulses, MidpointRounding.AwayFromZero);

        var samples = new EncoderCalibrationReading[5];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = readings[i];

        // With noiseCounts 0 the limits are 2 and 200 counts; with 15 they are 45 and 300. A very
        // large noise value overflows the checked multiply and throws OverflowException.
        long settleNoiseLimit = Math.Max(2, checked(3L * noiseCounts));
        long signalNoiseLimit = Math.Max(200, checked(20L * noiseCounts));
        // Pulse direction of each leg: out positive, back, out negative, back.
        int[] plannedSigns = [1, -1, -1, 1];
        double[] lengthsMm = new double[4];
        long[] encoderDeltas = new long[4];
        double[] ratios = new double[4];
        double[] encoderDistances = new double[4];
        int signalSign = 0;
        for (int i = 0; i < 4; i++)
        {
            var from = samples[i];
            var to = samples[i + 1];
            long pulseDelta = (long)to.XPulses - from.XPulses;
            // Each leg must match the planned sign and land within one pulse of the rounded
            // expected step.
            if (Math.Sign(pulseDelta) != plannedSigns[i]
                || Math.Abs(pulseDelta - (plannedSigns[i] * expectedStepPulses)) > 1)
            {
                throw new InvalidOperationException("X 轴脉冲未确认完成预定的正向、返回、负向、返回行程。");
            }
            if (to.YPulses != samples[0].YPulses)
                throw new InvalidOperationException("X 轴校正期间 Y 轴脉冲发生变化，不能保存校正。");
            if (Math.Abs(EncoderDelta(to.YEncoderCounts, samples[0].YEncoderCounts)) > settleNoiseLimit)
                throw new InvalidOperationException("X 轴校正期间 Y 编码器变化超出静止噪声，请检查轴映射或接线。");

            // Legs 1 and 3 end at the start point, so both pulses and encoder must match the first
            // reading.
            if (i is 1 or 3)
            {
                if (Math.Abs((long)to.XPulses - samples[0].XPulses) > 1)
                    throw new InvalidOperationException("X 轴未回到初始脉冲位置，不能保存校正。");
                if (Math.Abs(EncoderDelta(to.XEncoderCounts, samples[0].XEncoderCounts)) > settleNoiseLimit)
                    throw new InvalidOperationException("返回起点时 X 编码器未回到初始读数，请检查回差或丢步。");
            }

            long encoderDelta = EncoderDelta(to.XEncoderCounts, from.XEncoderCounts);
            if (Math.Abs(encoderDelta) < signalNoiseLimit)
                throw new InvalidOperationException("编码器变化不足或接近噪声，当前短行程不能可靠校正。");
            // Multiplying by the planned sign makes the result +1 on every leg when the encoder
            // follows the pulses, and −1 on every leg when it runs opposite. The first leg sets
            // the value that the other legs must match.
            int encoderSign = Math.Sign(encoderDelta) * plannedSigns[i];
            if (signalSign == 0)
                signalSign = encoderSign;
            else if (signalSign != encoderSign)
                throw new InvalidOperationException("四段行程的编码器方向不一致，不能保存校正。");

            lengthsMm[i] = pulseDelta / pulsesPerMm;
            if (!double.IsFinite(lengthsMm[i]) || lengthsMm[i] == 0)
                throw new InvalidOperationException("当前脉冲换算产生了无效行程，不能保存校正。");
            encoderDeltas[i] = encoderDelta;
            encoderDistances[i] = Math.Abs((double)encoderDelta);
            // For example, 4000 counts over 800 pulses at 400 pulses/mm gives 4000 / 2 = 2000
            // counts per mm.
            ratios[i] = Math.Abs(encoderDelta / lengthsMm[i]);
            if (!double.IsFinite(ratios[i]) || ratios[i] <= 0)
                throw new InvalidOperationException("编码器换算比例超出有效数值范围，不能保存校正。");
        }

        double scale = Median(ratios);
        double expectedDistance = Median(encoderDistances);
        // Each leg may differ from the median-scale prediction by at least 4 counts, or by 1% of
        // the median leg length if that is larger.
        double agreementTolerance = Math.Max(4, expectedDistance * 0.01);
        double measuredError = 0;
        for (int i = 0; i < ratios.Length; i++)
        {
            double reconstructedDelta = Math.Round(
                lengthsMm[i] * scale * signalSign,
                MidpointRounding.AwayFromZero);
            double error = Math.Abs(encoderDeltas[i] - reconstructedDelta);
            if (error > agreementTolerance)
                throw new InvalidOperationException("四段行程的编码器换算比例不一致，不能保存校正。");
            measuredError = Math.Max(measuredError, error);
        }
        // Legs 0 and 3 move the pulses upward, while legs 1 and 2 move them downward.
        double forwardRatio = ratios[0] * 0.5 + ratios[3] * 0.5;
        double reverseRatio = ratios[1] * 0.5 + ratios[2] * 0.5;
        if (Math.Abs(forwardRatio - reverseRatio) > scale * 0.01)
        {
            throw new InvalidOperationException("正反方向的编码器比例偏差超过 1%，请检查回差或丢步。");
        }
        // The tolerance covers both the settle noise and the worst leg error plus 2. It is
        // rejected when it exceeds 1% of the median leg length, with a floor of 2 counts.
        double tolerance = Math.Ceiling(Math.Max((double)settleNoiseLimit, measuredError + 2));
        double maximumTolerance = Math.Max(2, Math.Floor(expectedDistance * 0.01));
        if (tolerance > maximumTolerance || tolerance > int.MaxValue)
            throw new InvalidOperationException("所需编码器容差过大，当前测量不能可靠校正。");
        return new XEncoderScaleCalibrationProposal(scale, signalSign < 0, (int)tolerance);
    }

    private static long EncoderDelta(int current, int previous)
    {
        // Unchecked subtraction wraps, so a counter that crosses the int limit still gives the
        // short delta. A difference of exactly int.MinValue has no positive counterpart, so its
        // direction is ambiguous and it is rejected.
        int delta = unchecked(current - previous);
        if (unchecked(current - previous) == int.MinValue)
            throw new InvalidOperationException("编码器计数变化存在 32 位回绕歧义，不能保存校正。");
        return delta;
    }

    private static double Median(double[] values)
    {
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // Averages the middle two of the four sorted values.
        return sorted[1] * 0.5 + sorted[2] * 0.5;
    }
}

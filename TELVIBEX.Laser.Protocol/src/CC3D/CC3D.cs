/*
 * Holds the parameters of a CC3D test fire and a measured piecewise-linear XY axis position
 * calibration. CC3DTestLaserRequest.Validate checks a request against the board limits and turns
 * it into an integer period, a pulse width and duration ticks, or returns a fixed triple for an
 * analog-only DA test. CC3DLinearPositionCalibration stores samples that pair commanded and
 * measured axis distances, together with the axis scale, direction and native channel they were
 * taken under. Every Forward or Inverse call revalidates and sorts the samples before it
 * interpolates, and ValidateFor rejects a table whose recorded basis no longer matches the axis.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Immutable request for one CC3D test fire; callers set it through init properties and call
/// Validate before using its values.
/// </summary>
internal sealed record CC3DTestLaserRequest
{
    internal const uint MaximumFiberDwellTicks = uint.MaxValue;

    public string? DevicePath { get; init; }
    public double FrequencyKhz { get; init; }
    public double PulseWidthMicroseconds { get; init; }
    public double PowerPercent { get; init; }
    /// <summary>
    /// Defaults to a fresh 32-hex-digit GUID for each instance, so requests built without an id are
    /// still distinct.
    /// </summary>
    public string OperationId { get; init; } = Guid.NewGuid().ToString("N");
    public double DurationMilliseconds { get; init; }
    public bool Continuous { get; init; }
    public bool FiberPrrContinuous { get; init; }
    public bool AnalogOnly { get; init; }
    public Func<CC3DAnalogPowerOutput>? AnalogPowerOutputUpdate { get; init; }
    public Action<ushort, ushort>? AnalogOutputCodesApplied { get; init; }
    /// <summary>
    /// Defaults to 8 ms. It is checked only when UsesFiberSignalSequence is true, and it must fit a
    /// 32-bit microsecond count.
    /// </summary>
    public double FiberMoOpenDelayMilliseconds { get; init; } = 8d;
    public double FiberPowerLatchMicroseconds { get; init; } = 1d;

    /// <summary>
    /// True only for a continuous request that is not analog-only and has LaserModeFlags exactly
    /// 16; only in this case does Validate check the MO delay and power latch values.
    /// </summary>
    internal bool UsesFiberSignalSequence => !AnalogOnly && Continuous && LaserModeFlags == 0x10;

    /// <summary>
    /// Defaults to 16. Validate accepts only 16 or 544 for firing, and analog-only, PRR-continuous
    /// and analog power output all require 16.
    /// </summary>
    public uint LaserModeFlags { get; init; } = 16u;
    public uint FirstPulseSuppressionMicroseconds { get; init; }
    public CC3DAnalogPowerOutput? AnalogPowerOutput { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
    public Action<CC3DSummaryStatus>? SummaryStatusObserved { get; init; }
    /// <summary>Receives the raw control-input state byte when the board reports an input signal error.</summary>
    public Action<byte>? ControlInputStatusObserved { get; init; }
    public bool DarkVerification { get; init; }

    /// <summary>
    /// Returns the period in whole microseconds, the high-level width in microseconds and the
    /// duration in 10 µs ticks, which is 0 when Continuous. It throws on the first failed rule, and
    /// because the checks run in order, an analog-only request skips every timing check.
    /// </summary>
    internal (uint FrequencyValue, uint WidthValue, uint TimingTicks) Validate()
    {
        if (string.IsNullOrWhiteSpace(DevicePath))
        {
            throw new ArgumentException("未选择 CC3D 板卡。");
        }
        if (!double.IsFinite(PowerPercent) || PowerPercent is < 0d or > 100d)
        {
            throw new ArgumentOutOfRangeException(nameof(PowerPercent), "功率必须在 0–100%。");
        }
        if (AnalogPowerOutputUpdate is not null && !AnalogOnly)
        {
            throw new ArgumentException("电压更新仅适用于独立 DA 测试。");
        }
        // Analog-only DA tests return early with a fixed value of 1000 and zero width and ticks,
        // ignoring frequency, width and duration.
        if (AnalogOnly)
        {
            if (LaserModeFlags != 16u || AnalogPowerOutput is null)
            {
                throw new ArgumentException("仅测试 DA 电压需要启用 Fiber 的 DA1/DA2 模拟输出。");
            }
            AnalogPowerOutput.Validate();
            return (1000u, 0, 0);
        }
        if (!double.IsFinite(FrequencyKhz) || FrequencyKhz <= 0d || FrequencyKhz > 1000d)
        {
            throw new ArgumentOutOfRangeException(nameof(FrequencyKhz), "频率必须能表示为 CC3D 整微秒周期。");
        }
        // In PRR-continuous mode the width is later derived from the period, so the requested
        // pulse width is not checked.
        if (!FiberPrrContinuous && (!double.IsFinite(PulseWidthMicroseconds) || PulseWidthMicroseconds <= 0d || PulseWidthMicroseconds > 1310d))
        {
            throw new ArgumentOutOfRangeException(nameof(PulseWidthMicroseconds), "CC3D 脉宽必须在 0–1310μs 内。");
        }
        if (!Continuous && (!double.IsFinite(DurationMilliseconds) || DurationMilliseconds <= 0d || DurationMilliseconds > 80000d))
        {
            throw new ArgumentOutOfRangeException(nameof(DurationMilliseconds), "测试时长必须在 0–80000ms 内。");
        }

        // The period rounds half away from zero: 30 kHz gives 33.33 → 33 µs, 400 kHz gives 2.5 → 3
        // µs, and 1000 kHz gives 1 µs.
        var originalPeriod = Math.Round(1000d / FrequencyKhz, MidpointRounding.AwayFromZero);
        // PRR-continuous keeps the output high for the whole period, so the width equals the
        // period.
        var quantizedWidth = FiberPrrContinuous
            ? originalPeriod
            : Math.Round(PulseWidthMicroseconds, MidpointRounding.AwayFromZero);
        if (FiberPrrContinuous && LaserModeFlags != 16u)
        {
            throw new ArgumentException("PRR 连续高电平只适用于 Fiber。");
        }
        // These checks use the rounded values. A 0.4 µs width rounds to 0 and fails, and a normal
        // pulse at 1000 kHz (period 1) fails because it needs a period of at least 2 to hold a
        // smaller width. PRR-continuous below about 0.76 kHz fails because its period exceeds
        // 1310.
        if (originalPeriod < (FiberPrrContinuous ? 1d : 2d)
            || originalPeriod > uint.MaxValue
            || quantizedWidth < 1d
            || quantizedWidth > 1310d
            || !FiberPrrContinuous && quantizedWidth >= originalPeriod)
        {
            throw new ArgumentException(FiberPrrContinuous
                ? "PRR 连续模式的量化周期不能超过 CC3D 的 1310μs 高电平上限。"
                : "脉宽须小于量化后的脉冲周期。");
        }
        if (LaserModeFlags is not (16u or 544u))
        {
            throw new ArgumentException("当前激光器类型没有可用的 CC3D 点射模式。");
        }
        // Fiber signal timing is validated only when that sequence is used; in every other case
        // these two values are ignored, even if invalid.
        if (UsesFiberSignalSequence)
        {
            if (!double.IsFinite(FiberMoOpenDelayMilliseconds)
                || FiberMoOpenDelayMilliseconds < 0d
                || FiberMoOpenDelayMilliseconds * 1000d > uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(FiberMoOpenDelayMilliseconds), "MO 延时必须为有效的非负数，且可表示为 32 位微秒值。");
            }
            // The latch must be a whole number, so 1.5 fails while 1 and 65535 pass.
            if (!double.IsFinite(FiberPowerLatchMicroseconds)
                || FiberPowerLatchMicroseconds is < 1d or > ushort.MaxValue
                || FiberPowerLatchMicroseconds != Math.Truncate(FiberPowerLatchMicroseconds))
            {
                throw new ArgumentOutOfRangeException(nameof(FiberPowerLatchMicroseconds), "功率锁存时间必须为 1–65535μs 的整数。");
            }
        }
        if (AnalogPowerOutput is not null)
        {
            if (LaserModeFlags != 16u)
            {
                throw new ArgumentException("模拟量功率输出只适用于 Fiber。");
            }
            AnalogPowerOutput.Validate();
        }
        // Duration becomes 10 µs ticks: 250 ms gives 25000, and the maximum of 80000 ms gives
        // 8,000,000. Math.Max keeps a very short duration such as 0.001 ms (0.1 tick) at 1 tick
        // instead of 0.
        var timingTicks = Continuous
            ? 0
            : checked((uint)Math.Max(1d, Math.Round(DurationMilliseconds * 100d, MidpointRounding.AwayFromZero)));
        // The casts are exact because both values were rounded and range-checked above.
        return ((uint)originalPeriod, (uint)quantizedWidth, timingTicks);
    }
}

/// <summary>
/// A measured straight-axis position mapping. The native command distance is
/// raw_origin + commanded_distance(position - position_origin); the reverse XY
/// channel polarity is deliberately outside this value.
/// </summary>
internal sealed class CC3DLinearCalibrationSample
{
    public double CommandedDistanceMm { get; init; }
    public double MeasuredDistanceMm { get; init; }

    /// <summary>
    /// Copies both distances into a new instance, so cloned calibrations do not share sample
    /// objects.
    /// </summary>
    public CC3DLinearCalibrationSample Clone() => new()
    {
        CommandedDistanceMm = CommandedDistanceMm,
        MeasuredDistanceMm = MeasuredDistanceMm
    };
}

/// <summary>
/// Maps between a calibrated axis position and the raw native command distance through a measured
/// piecewise-linear table. It is valid only for the scale, direction and native channel recorded
/// with it.
/// </summary>
internal sealed class CC3DLinearPositionCalibration
{
    public int Version { get; init; } = 1;
    public double BasisPulsesPerMm { get; init; }
    public bool BasisReverse { get; init; }
    public int NativeAxisIndex { get; init; }
    public double RawOriginMm { get; init; }
    public double PositionOriginMm { get; init; }
    public int? ReferencePulses { get; init; }
    public List<CC3DLinearCalibrationSample> Samples { get; init; } = [];
    public DateTimeOffset RecordedAtUtc { get; init; }
    public string ReferenceNote { get; init; } = "";

    /// <summary>
    /// Builds a calibration from the axis's current scale and direction and converts
    /// referencePulses into RawOriginMm through the axis. It then validates against that same axis,
    /// so a bad sample set throws instead of being returned; null samples are copied as null and
    /// then rejected.
    /// </summary>
    public static CC3DLinearPositionCalibration Create(
        CC3DXYAxisSettings axis,
        int nativeAxisIndex,
        int referencePulses,
        double positionOriginMm,
        IEnumerable<CC3DLinearCalibrationSample> samples,
        string? note = null)
    {
        ArgumentNullException.ThrowIfNull(axis);
        ArgumentNullException.ThrowIfNull(samples);
        var calibration = new CC3DLinearPositionCalibration
        {
            BasisPulsesPerMm = axis.PulsesPerMm,
            BasisReverse = axis.Reverse,
            NativeAxisIndex = nativeAxisIndex,
            ReferencePulses = referencePulses,
            RawOriginMm = axis.ToRawMillimeters(referencePulses),
            PositionOriginMm = positionOriginMm,
            Samples = [.. samples.Select(sample => sample?.Clone())],
            RecordedAtUtc = DateTimeOffset.UtcNow,
            ReferenceNote = note ?? ""
        };
        calibration.ValidateFor(axis.PulsesPerMm, axis.Reverse, nativeAxisIndex);
        return calibration;
    }

    /// <summary>
    /// Deep copy in which a null Samples list stays null rather than becoming empty, so the copy
    /// fails validation the same way the source does.
    /// </summary>
    public CC3DLinearPositionCalibration Clone() => new()
    {
        Version = Version,
        BasisPulsesPerMm = BasisPulsesPerMm,
        BasisReverse = BasisReverse,
        NativeAxisIndex = NativeAxisIndex,
        RawOriginMm = RawOriginMm,
        PositionOriginMm = PositionOriginMm,
        ReferencePulses = ReferencePulses,
        Samples = Samples?.Select(sample => sample?.Clone()).ToList(),
        RecordedAtUtc = RecordedAtUtc,
        ReferenceNote = ReferenceNote
    };

    public void Validate() => ValidatedSamples();

    /// <summary>
    /// Call this before applying a stored table to an axis; it rejects tables recorded with a
    /// different scale, direction or native channel index.
    /// </summary>
    public void ValidateFor(double pulsesPerMm, bool reverse, int nativeAxisIndex)
    {
        ValidateBasis(pulsesPerMm, reverse);
        if (NativeAxisIndex != nativeAxisIndex)
        {
            throw new ArgumentException("Axis position calibration belongs to another native channel. Disable it or recalibrate this channel.");
        }
    }

    internal void ValidateBasis(double pulsesPerMm, bool reverse)
    {
        Validate();
        if (BasisPulsesPerMm != pulsesPerMm || BasisReverse != reverse)
        {
            // Never invalidate or mutate the measured piecewise mM table.
            throw new ArgumentException(
                "Axis pulse scale or direction changed after position calibration. Disable the table or recalibrate; its measured samples were not changed.");
        }
    }

    /// <summary>
    /// Central check run by every public operation. It returns the samples sorted by commanded
    /// distance, and Interpolate's binary search relies on that order.
    /// </summary>
    private CC3DLinearCalibrationSample[] ValidatedSamples()
    {
        if (Version != 1
            || !double.IsFinite(BasisPulsesPerMm)
            || BasisPulsesPerMm <= 0d
            || NativeAxisIndex is < 0 or > 1
            || !double.IsFinite(RawOriginMm)
            || !double.IsFinite(PositionOriginMm))
        {
            throw new ArgumentException("Invalid XY position calibration version, scale, channel or reference.");
        }
        // Two samples is the minimum, because one of them must be the shared (0, 0) point that
        // anchors both origins.
        if (Samples is not { Count: >= 2 } || Samples.Any(sample => sample is null || !double.IsFinite(sample.CommandedDistanceMm) || !double.IsFinite(sample.MeasuredDistanceMm)))
        {
            throw new ArgumentException("Position calibration needs the zero reference and at least one finite measured sample.");
        }
        if (!Samples.Any(sample => sample.CommandedDistanceMm == 0d && sample.MeasuredDistanceMm == 0d))
        {
            throw new ArgumentException("Position calibration must contain the common (0, 0) reference.");
        }
        // Strictly increasing values in both columns make the table invertible. For example,
        // commanded 0, 5, 10 with measured 0, 5.1, 10.2 passes, but a repeated commanded 5 or a
        // falling measured value fails.
        var points = Samples.OrderBy(sample => sample.CommandedDistanceMm).ToArray();
        for (var index = 1; index < points.Length; index++)
        {
            if (points[index].CommandedDistanceMm <= points[index - 1].CommandedDistanceMm
                || points[index].MeasuredDistanceMm <= points[index - 1].MeasuredDistanceMm)
            {
                throw new ArgumentException("Commanded and measured axis distances must be strictly monotone in the same direction; duplicate or reversed samples cannot define an inverse.");
            }
        }
        // When a step count was recorded, RawOriginMm must reproduce it: 12.5 mm at 400 pulses/mm
        // gives 5000 pulses, or −5000 when BasisReverse is set.
        if (ReferencePulses is { } expectedPulses)
        {
            var actualPulses = Math.Round(RawOriginMm * BasisPulsesPerMm * (BasisReverse ? -1d : 1d), MidpointRounding.AwayFromZero);
            if (!double.IsFinite(actualPulses) || actualPulses != expectedPulses)
            {
                throw new ArgumentException("The position calibration raw origin does not match its recorded step counter.");
            }
        }
        return points;
    }

    /// <summary>
    /// Converts a calibrated position to a raw command. The offset from PositionOriginMm is treated
    /// as a measured distance, looked up as a commanded distance and added to RawOriginMm; with
    /// samples (0, 0) and (10, 10.2) and zero origins, position 5.1 gives raw 5.
    /// </summary>
    public double Forward(double positionMm)
    {
        var points = ValidatedSamples();
        var relative = Finite(positionMm - PositionOriginMm, nameof(positionMm));
        return Finite(RawOriginMm + Interpolate(relative, points, inverse: true), nameof(positionMm));
    }

    /// <summary>
    /// Reverse of Forward: the offset from RawOriginMm is a commanded distance, which is mapped to
    /// its measured distance and added to PositionOriginMm.
    /// </summary>
    public double Inverse(double rawCommandMm)
    {
        var points = ValidatedSamples();
        var rawRelative = Finite(rawCommandMm - RawOriginMm, nameof(rawCommandMm));
        // raw_relative is itself the curve's commanded-axis distance. Do not
        // subtract PositionOriginMm; that would apply the offset twice while
        // remaining invisible to an identity test.
        return Finite(PositionOriginMm + Interpolate(rawRelative, points, inverse: false), nameof(rawCommandMm));
    }

    /// <summary>
    /// Interpolates linearly between the two samples that bracket value, and inverse swaps which
    /// column is read as the input. Outside the table it extends from the end sample with slope 1,
    /// so with a last sample of (10, 10.2), an inverse lookup of 12.2 gives 10 + 2.0 = 12.
    /// </summary>
    private static double Interpolate(double value, CC3DLinearCalibrationSample[] points, bool inverse)
    {
        double Input(CC3DLinearCalibrationSample sample) => inverse ? sample.MeasuredDistanceMm : sample.CommandedDistanceMm;
        double Output(CC3DLinearCalibrationSample sample) => inverse ? sample.CommandedDistanceMm : sample.MeasuredDistanceMm;

        if (value <= Input(points[0]))
        {
            return Output(points[0]) + (value - Input(points[0]));
        }
        if (value >= Input(points[^1]))
        {
            return Output(points[^1]) + (value - Input(points[^1]));
        }

        // The binary search keeps Input(lower) <= value < Input(upper) until the two indices are
        // adjacent; the end checks above ensure that the starting bounds bracket value.
        var lower = 0;
        var upper = points.Length - 1;
        while (upper - lower > 1)
        {
            var middle = lower + (upper - lower) / 2;
            if (Input(points[middle]) <= value)
            {
                lower = middle;
            }
            else
            {
                upper = middle;
            }
        }
        var left = Input(points[lower]);
        var right = Input(points[upper]);
        // The difference of two finite inputs can overflow. Halve them before
        // the subtraction; this does not extrapolate outside the table.
        var ratio = double.IsFinite(right - left)
            ? (value - left) / (right - left)
            : (value / 2d - left / 2d) / (right / 2d - left / 2d);
        // Blends the two bracketing outputs by weight. For example, value 5.1 between measured 0
        // and 10.2 gives a ratio of 0.5 and a commanded distance of 5.
        return Output(points[lower]) * (1d - ratio) + Output(points[upper]) * ratio;
    }

    /// <summary>
    /// Guards both the input offset and the result, so NaN, infinite input or an overflowing sum
    /// throws ArgumentOutOfRangeException named for the caller's parameter.
    /// </summary>
    private static double Finite(double value, string parameter)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameter, "The calibrated axis position is not finite.");
        }
        return value;
    }
}

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Validated DA1/DA2 settings. Code 0 is always 0 V; positive codes span 0–10 V directly.
/// </summary>
internal sealed class CC3DAnalogPowerOutput
{
    /// <summary>
    /// DA codes are 10-bit, so 0x3FF is 1023.
    /// </summary>
    internal const int MaximumRawCode = 0x3FF;
    private readonly double[] _da1;
    private readonly double[] _da2;
    private readonly double _fullScale1;
    private readonly double _fullScale2;
    private readonly bool _direct;

    /// <summary>
    /// Maps volts to a code against the channel's full-scale voltage, clamping above full scale and
    /// rounding halves away from zero. For example, 2 V at 4 V full scale gives 511.5, so 512.
    /// </summary>
    internal static ushort VoltageToCode(double volts, double fullScaleVolts)
    {
        if (!double.IsFinite(fullScaleVolts) || fullScaleVolts <= 0)
            throw new ArgumentException("满码对应电压必须大于 0V。");
        if (!double.IsFinite(volts) || volts < 0)
            throw new ArgumentException("目标电压必须为大于或等于 0V 的有效数字。");
        return (ushort)Math.Round(Math.Min(1, volts / fullScaleVolts) * 0x3FF,
            MidpointRounding.AwayFromZero);
    }

    internal static CC3DAnalogPowerOutput FromDirectCodes(int da1, int da2)
    {
        if (da1 is < 0 or > MaximumRawCode || da2 is < 0 or > MaximumRawCode)
            throw new ArgumentOutOfRangeException(nameof(da1));
        return new(da1, da2, true);
    }

    /// <summary>
    /// Direct instances leave the voltage mappings unset. Validate and Code return before reaching
    /// them.
    /// </summary>
    private CC3DAnalogPowerOutput(int da1, int da2, bool direct)
    {
        Da1CodeAt4V = da1;
        Da2CodeAt4V = da2;
        _direct = direct;
        _fullScale1 = _fullScale2 = 4;
    }

    /// <summary>
    /// Codes from 1024 to 65535 are taken as 16-bit values and rescaled to 10 bits, never below 1,
    /// so 32768 becomes 512. Codes up to 1023 or above 65535 pass unchanged, and codes above 65535
    /// later fail Validate.
    /// </summary>
    internal static (int Da1, int Da2) ResolveSavedEndpoints(int da1, int da2)
    {
        static int ConvertLegacy(int code) => code <= MaximumRawCode || code > 65535
            ? code
            : Math.Max(1, (int)Math.Round(code * (double)MaximumRawCode / 65535d,
                MidpointRounding.AwayFromZero));
        // The IDL default endpoint must resolve to physical full scale on both new and
        // legacy 1000 pp settings snapshots.
        return da1 is 26214 && da2 is 52428 ||
               da1 is 52428 && da2 is 26214
            ? (MaximumRawCode, MaximumRawCode)
            : (ConvertLegacy(da1), ConvertLegacy(da2));
    }

    internal static CC3DAnalogPowerOutput FromSavedSettings(
        int da1,
        int da2,
        IReadOnlyList<double>? da1Volts = null,
        IReadOnlyList<double>? da2Volts = null,
        double fullScale1 = 4,
        double fullScale2 = 4)
    {
        var resolved = ResolveSavedEndpoints(da1, da2);
        return new(resolved.Da1, resolved.Da2, da1Volts, da2Volts, fullScale1, fullScale2);
    }

    internal int Da1CodeAt4V { get; }
    internal int Da2CodeAt4V { get; }

    internal CC3DAnalogPowerOutput(
        int da1CodeAt4V,
        int da2CodeAt4V,
        IReadOnlyList<double>? da1Volts = null,
        IReadOnlyList<double>? da2Volts = null,
        double fullScale1 = 4,
        double fullScale2 = 4)
    {
        Da1CodeAt4V = da1CodeAt4V;
        Da2CodeAt4V = da2CodeAt4V;
        _fullScale1 = fullScale1;
        _fullScale2 = fullScale2;
        // A missing mapping defaults to the linear 0–4 V curve. Nothing is validated until Voltage
        // or Validate runs.
        _da1 = da1Volts?.ToArray() ?? LinearVoltages();
        _da2 = da2Volts?.ToArray() ?? LinearVoltages();
    }

    internal static double[] LinearVoltages() => Enumerable.Range(0, 11).Select(i => i * 4 / 10d).ToArray();

    /// <summary>
    /// 11 or 41 points give 10 % or 2.5 % steps across 0–100 %.
    /// </summary>
    internal static void ValidateMapping(IReadOnlyList<double>? values)
    {
        if (values is null || values.Count is not (11 or 41) || values[0] != 0 ||
            values.Any(v => !double.IsFinite(v) || v is < 0 or > 4))
        {
            throw new ArgumentException("功率电压映射需要 11 或 41 个等间隔点，电压为 0–4V，0% 固定为 0V。");
        }
    }

    internal void Validate()
    {
        // Direct raw codes are also full-scale raw values; they do not need a live
        // full-scale voltage to be validated or played back.
        if (_direct)
            return;
        // Converting 0 V only reuses VoltageToCode's full-scale check.
        VoltageToCode(0d, _fullScale1);
        VoltageToCode(0d, _fullScale2);
        // Unlike direct codes, mapped endpoints must be at least 1.
        if (Da1CodeAt4V is < 1 or > MaximumRawCode || Da2CodeAt4V is < 1 or > MaximumRawCode)
            throw new ArgumentOutOfRangeException(nameof(Da1CodeAt4V),
                "DA1/DA2 电压上限无效；请输入大于 0V 且不超过 4V 的电压。");
        ValidateMapping(_da1);
        ValidateMapping(_da2);
    }

    internal double Voltage(ushort channel, double powerPercent)
    {
        Validate();
        if (!double.IsFinite(powerPercent) || powerPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(powerPercent));
        var values = channel switch
        {
            2 => _da1,
            3 => _da2,
            _ => throw new ArgumentOutOfRangeException(nameof(channel)),
        };
        return InterpolateMapping(values, powerPercent);
    }

    internal static double InterpolateMapping(IReadOnlyList<double> values, double powerPercent)
    {
        ValidateMapping(values);
        if (!double.IsFinite(powerPercent) || powerPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(powerPercent));
        // With 11 points, 37 % gives exact 3.7, so the result lies 70 % of the way from point 3 to
        // point 4. On the linear curve that is 1.48 V.
        var exact = powerPercent * (values.Count - 1) / 100d;
        // The clamp keeps 100 % inside the table: exact 10 uses segment 9 with fraction 1.
        var lower = Math.Min(values.Count - 2, (int)exact);
        return values[lower] + (values[lower + 1] - values[lower]) * (exact - lower);
    }

    /// <summary>
    /// Manual DA controls: without a mapping, or above 4 V, the voltage is converted directly.
    /// Otherwise value/4 V is taken as a power percentage of the given mapping.
    /// </summary>
    internal static ushort ManualVoltageToCode(double volts, double fullScaleVolts,
        IReadOnlyList<double>? mapping = null)
    {
        var code = VoltageToCode(volts, fullScaleVolts);
        if (mapping is null || volts > 4)
            return code;
        // Multiplying by 25 turns 0–4 V into 0–100 %, so 1 V reads the mapping at 25 %.
        return VoltageToCode(InterpolateMapping(mapping, volts * 25), fullScaleVolts);
    }

    /// <summary>
    /// Code is proportional to the selected 0–10 V DAC digital stroke, not to the driver's
    /// analogue output at the marking command's actual power percentage.
    /// </summary>
    internal ushort Code(ushort channel, double powerPercent)
    {
        // Direct codes ignore powerPercent and are sent unchanged.
        if (_direct)
            return checked((ushort)(channel switch
            {
                2 => Da1CodeAt4V,
                3 => Da2CodeAt4V,
                _ => throw new ArgumentOutOfRangeException(nameof(channel)),
            }));
        var volts = Voltage(channel, powerPercent);
        var apparentCode = channel switch
        {
            2 => Da1CodeAt4V,
            3 => Da2CodeAt4V,
            _ => throw new ArgumentOutOfRangeException(nameof(channel)),
        };
        // At 4 V full scale, code 1023 at 2 V gives 511.5, so 512.
        var fullScale = channel == 2 ? _fullScale1 : _fullScale2;
        // Decode IDL's recorded 4V endpoint with its fixed 10V digital stroke, then apply
        // the hardware/current-range full scale. Identical full scales preserve the original
        // 1000 pp backup exactly, including values straddling a 0.4 % IDL band edge.
        if (fullScale == 4)
            return checked((ushort)Math.Round(apparentCode * volts / 4,
                MidpointRounding.AwayFromZero));
        // Other full scales go through volts first. Code 1023 at 2 V with a 10 V full scale gives
        // 2 V, then 204.6, so 205.
        return VoltageToCode(volts * apparentCode / 0x3FF, fullScale);
    }

    internal byte[] WriteFrame(ushort channel, double powerPercent) =>
        CC3DFrameCodec.EncodeRequest(CC3DOpcode.DacWriteOutput,
            new CC3DPayloadWriter().U16(channel).U16(Code(channel, powerPercent)).ToArray());
}

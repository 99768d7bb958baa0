/*
 * Stores the laser settings sent from the settings page in the service's fields, converting some
 * of them on the way. The MOPA auxiliary values are clamped to the width of their fields, the
 * physical laser type becomes a numeric board code, and the pulse options are packed into a flag
 * word.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol.V3;

public sealed partial class V3LaserHardwareService
{
    /// <summary>
    /// 参数设置页下发的整机激光参数。下一次会话的 <see cref="BuildSessionParams"/> 读这些字段；
    /// 运行中的会话不受影响(它已持有自己的会话参数)。
    /// </summary>
    public void ApplyConfigSettings(
        LaserPhysicalType physicalType,
        double moDelayUs,
        double firstPulseSuppressionUs,
        uint qPulseCycles,
        bool invertPulseWidth,
        bool pwmOutputEnabled,
        double[]? powerMappingLut,
        bool enablePowerRamp,
        double startPowerPercent,
        double powerIncrementPercent,
        double pointTimeMs,
        bool jitterEnabled,
        double jitterDiameterMm,
        double jitterSpacingMm,
        int postProcessChoice,
        double postProcessXMm,
        double postProcessYMm,
        bool qPulseEnabled,
        double minQPulseUs,
        double maxQPulseUs,
        double minPwmKHz,
        double maxPwmKHz,
        string fiberModel,
        int fiberModelId,
        double fiberPrrHighWidthUs,
        int mopaAuxHalfCycles,
        int mopaAuxPreGuardUs,
        int mopaAuxPostGuardUs)
    {
        // The fiber model comes first: a fiber type takes its laser code from the model catalog.
        _fiberModel = fiberModel ?? _fiberModel;
        // The model name keeps its previous value when null is passed, but the model ID and the
        // PRR high width are always overwritten.
        _fiberModelId = fiberModelId;
        _fiberPrrHighWidthUs = fiberPrrHighWidthUs;
        // Clamping before the cast stops out-of-range values from wrapping. For example, -5
        // becomes 0 and 70000 becomes 65535 instead of 4464; the two guard values stop at 255 the
        // same way.
        _mopaAuxHalfCycles = (ushort)Math.Clamp(mopaAuxHalfCycles, 0, ushort.MaxValue);
        _mopaAuxPreGuardUs = (byte)Math.Clamp(mopaAuxPreGuardUs, 0, byte.MaxValue);
        _mopaAuxPostGuardUs = (byte)Math.Clamp(mopaAuxPostGuardUs, 0, byte.MaxValue);

        // Board codes as the session paths read them: 0/3 fiber (catalog), 1 CO2, 2 UV, 4 YAG.
        _laserType = physicalType switch
        {
            LaserPhysicalType.Fiber or LaserPhysicalType.Mopa
                or LaserPhysicalType.FiberPrr or LaserPhysicalType.FiberPrrInternal
                => V3FiberProfileCatalog.ResolveLaserType(fiberModelId),
            LaserPhysicalType.Co2 or LaserPhysicalType.Co2Legacy => 1,
            LaserPhysicalType.Uv or LaserPhysicalType.UvLegacy => 2,
            LaserPhysicalType.Yag or LaserPhysicalType.YagLegacy => 4,
            _ => 0
        };
        // These timing values are stored as passed, with no range check.
        _moDelayUs = moDelayUs;
        _firstPulseSuppressionUs = firstPulseSuppressionUs;
        _qPulseCycles = qPulseCycles;

        // Same flag layout as ApplySessionConfig: 0x4000 base, 0x200 inverted pulse, 0x1 PWM off.
        _pwmOutputEnabled = pwmOutputEnabled;
        // The flag word is rebuilt from 0x4000 on each call, so bits from an earlier call do not
        // carry over. For example, inverted pulse with PWM off gives 0x4201.
        _flags = 0x4000u;
        if (invertPulseWidth) _flags |= 0x200u;
        if (!pwmOutputEnabled) _flags |= 0x1u;

        // The array reference is stored, not copied, so later changes the caller makes to that
        // array are seen here; null stays null.
        _powerMappingLut = powerMappingLut;
        _enablePowerRamp = enablePowerRamp;
        _startPowerPercent = startPowerPercent;
        _powerIncrementPercent = powerIncrementPercent;
        _pointTimeMs = pointTimeMs;
        _jitterEnabled = jitterEnabled;
        _jitterDiameterMm = jitterDiameterMm;
        _jitterSpacingMm = jitterSpacingMm;
        _postProcessChoice = postProcessChoice;
        _postProcessXMm = postProcessXMm;
        _postProcessYMm = postProcessYMm;
        _qPulseEnabled = qPulseEnabled;
        _minQPulseUs = minQPulseUs;
        _maxQPulseUs = maxQPulseUs;
        _minPwmKHz = minPwmKHz;
        _maxPwmKHz = maxPwmKHz;
    }
}

/*
 * Turns a marking pen's settings into the starting values for a 3D calibration trial. ResolveType
 * first maps the device scene and fiber model to a physical laser type. Create then copies the pen
 * field by field, uses fixed power and frequency when no pen is given, and applies the fiber-only
 * and UV/YAG-only rules for that type.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dCalibrationPenSnapshot
{
    internal const double InitialPowerPercent = 20;

    internal const double InitialFrequencyKhz = 20;

    internal static LaserPhysicalType ResolveType(LaserDeviceType scene, FiberLaserModel model)
    {
        // UV, YAG and CO2 scenes map directly; any other scene is treated as fiber, and becomes
        // MOPA only for the IPG_YLPM or JPT models.
        return scene switch
        {
            LaserDeviceType.UV => LaserPhysicalType.UV,
            LaserDeviceType.YAG => LaserPhysicalType.YAG,
            LaserDeviceType.CO2 => LaserPhysicalType.CO2,
            _ => model is FiberLaserModel.IPG_YLPM or FiberLaserModel.JPT
                ? LaserPhysicalType.MOPA
                : LaserPhysicalType.Fiber,
        };
    }

    internal static Mm3dWizardTrialSettings Create(
        PenConfig? pen,
        LaserPhysicalType type,
        double fiberPrrUs,
        bool fiberPrrContinuous = false,
        double fiberMoOpenDelayMilliseconds = 8,
        double fiberPowerLatchMicroseconds = 1)
    {
        Mm3dWizardTrialSettings result = new()
        {
            LaserType = type,
            FiberMoOpenDelayMilliseconds = fiberMoOpenDelayMilliseconds,
            FiberPowerLatchMicroseconds = fiberPowerLatchMicroseconds,
            FiberPrrContinuous = type is LaserPhysicalType.Fiber or LaserPhysicalType.MOPA && fiberPrrContinuous,
        };
        // Fiber and MOPA pulse width comes from fiberPrrUs in microseconds, so 0.2 becomes 200 ns;
        // it is set before the null-pen return so it applies in both cases.
        if (type is LaserPhysicalType.Fiber or LaserPhysicalType.MOPA)
        {
            result.PulseWidthNs = fiberPrrUs * 1000;
        }
        if (pen is null)
        {
            result.PowerPercent = InitialPowerPercent;
            result.FrequencyKhz = InitialFrequencyKhz;
            return result;
        }
        result.CopiedPenNumber = pen.Index;
        result.PowerPercent = pen.Power;
        result.MarkSpeedMmPerSecond = pen.Speed;
        result.JumpSpeedMmPerSecond = pen.JumpSpeed;
        result.FrequencyKhz = pen.Frequency;
        result.LaserOnDelayUs = pen.StartDelay;
        result.LaserOffDelayUs = pen.EndDelay;
        result.JumpDelayUs = pen.JumpDelay;
        result.PolygonDelayUs = pen.PolyDelay;
        result.EndWaitUs = pen.HatchDelay;
        result.PulseWidthNs = (type is LaserPhysicalType.Fiber or LaserPhysicalType.MOPA
            ? fiberPrrUs
            : pen.PulseWidth) * 1000;
        // Continuous wave is kept only for UV and YAG, whatever the pen says.
        result.ContinuousWave = type is LaserPhysicalType.UV or LaserPhysicalType.YAG && pen.Cw;
        // Repeats are passes times carving passes, e.g. 3 × 2 = 6; checked makes an overflowing
        // product throw instead of wrapping.
        result.RepeatCount = checked(pen.Passes * pen.CarvingsPasses);
        return result;
    }
}

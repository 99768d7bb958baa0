/*
 * Builds the laser process parameters for a shape from three layers: a pen's values, then the
 * shape's engraving configuration, then fixed defaults. Fields flagged in the configuration's
 * object-override mask can then replace the pen values. Resolve takes the configuration from the
 * shape when it is IEngravable, folds its three switches into one flag and hands off to
 * ResolveWithConfiguration, which does all the work. GetOverrides reports which overridable fields
 * a shape flags. The result carries a flag that later tells GetTrackPasses whether a passes
 * override was applied.
 */
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// 对象覆盖参数的唯一解析入口。
/// </summary>
public static class ObjectProcessParameterResolver
{
    /// <summary>
    /// The fields a shape may take from its own configuration instead of the pen; GetOverrides
    /// masks the stored flags with this set.
    /// </summary>
    private const ObjectProcessField OverridableFields =
        ObjectProcessField.Speed
        | ObjectProcessField.Power
        | ObjectProcessField.Frequency
        | ObjectProcessField.PulseWidth
        | ObjectProcessField.Passes
        | ObjectProcessField.CarvingsPasses
        | ObjectProcessField.PointTime
        | ObjectProcessField.StartDelay
        | ObjectProcessField.EndDelay
        | ObjectProcessField.HatchDelay
        | ObjectProcessField.JumpSpeed
        | ObjectProcessField.JumpDelay
        | ObjectProcessField.PolyDelay;

    /// <summary>
    /// Low 13 bits; ResolveWithConfiguration masks the stored flags with this constant rather than
    /// with OverridableFields, so any bit outside it is dropped.
    /// </summary>
    private const int ValidOverrideBits = 0x1FFF;

    public static ObjectProcessField GetOverrides(Shape? sourceShape)
    {
        // A shape that is not IEngravable, or has no engraving configuration or no stored flags,
        // yields the enum's default value.
        return ((sourceShape as IEngravable)?.Engraving?.ObjectProcessOverrides).GetValueOrDefault()
            & OverridableFields;
    }

    /// <summary>
    /// useGlobalFallback: the live configuration's object overrides serve as the fallback when the
    /// caller holds no captured snapshot; false leaves them to the snapshots. restoreIfUncaptured:
    /// the uncaptured (live) object state is restored into the result; false leaves it out because
    /// the caller captured the process itself. Either one false drops the object overrides as
    /// useObjectOverrides false does.
    /// </summary>
    public static ObjectProcessParameters Resolve(
        Shape? sourceShape,
        PenConfig? pen,
        LaserPhysicalType laserType = LaserPhysicalType.Fiber,
        bool useObjectOverrides = true,
        bool useGlobalFallback = true,
        bool restoreIfUncaptured = true)
    {
        // Overrides apply only when all three switches are true; any false one resolves from the
        // pen and base fallbacks alone.
        return ResolveWithConfiguration(
            sourceShape,
            (sourceShape as IEngravable)?.Engraving,
            pen,
            laserType,
            useObjectOverrides && useGlobalFallback && restoreIfUncaptured);
    }

    internal static ObjectProcessParameters ResolveWithConfiguration(
        Shape? sourceShape,
        EngravingConfig? config,
        PenConfig? pen,
        LaserPhysicalType laserType,
        bool useObjectOverrides)
    {
        // Both MOPA kinds take pen.Current as power when it exceeds 1.0; Power 40 with Current 60
        // on Mopa gives 60, while Current 0.5 keeps 40.
        bool isMopa = laserType is LaserPhysicalType.Mopa or LaserPhysicalType.Mopa2D;
        double power = pen != null
            ? (isMopa && pen.Current > 1.0 ? pen.Current : pen.Power)
            : config?.Power ?? 50.0;
        double speed = pen?.Speed ?? config?.Speed ?? 2000.0;
        // Unlike speed, this value never stays at zero or below: a pen Speed of 0 leaves speed at
        // 0 but trackMarkSpeed at 800.
        double trackMarkSpeed = pen != null
            ? PositiveSpeed(pen.Speed)
            : config != null ? PositiveSpeed(config.Speed) : 800.0;
        double frequency = pen?.Frequency ?? config?.Frequency ?? 20.0;
        int pulseWidth = pen?.PulseWidth ?? config?.PulseWidth ?? 10;
        // Stays null when there is neither pen nor configuration, whereas pulseWidth falls back to
        // 10.
        double? groupPulseWidth = (double?)(pen?.PulseWidth ?? config?.PulseWidth);
        double pointTime = pen?.PointTime ?? config?.PointTime ?? 0.0;
        int passes = PositivePasses(pen?.Passes ?? config?.Passes ?? 1);
        int carvingsPasses = PositivePasses(pen?.CarvingsPasses ?? config?.CarvingsPasses ?? 1);
        // Pen delays are used as they are, while configuration delays are scaled by 1000; a
        // configuration StartDelay of 0.5 becomes 500.
        double startDelay = pen?.StartDelay ?? (config != null ? config.StartDelay * 1000.0 : 0.0);
        double endDelay = pen?.EndDelay ?? (config != null ? config.EndDelay * 1000.0 : 0.0);
        double hatchDelay = pen?.HatchDelay ?? (config != null ? config.HatchDelay * 1000.0 : 0.0);
        double jumpSpeed = pen?.JumpSpeed ?? (config != null ? config.JumpSpeed * 1.0 : 3000.0);
        double jumpDelay = pen?.JumpDelay ?? (config != null ? config.JumpDelay * 1000.0 : 200.0);
        double polyDelay = pen?.PolyDelay ?? (config != null ? config.PolyDelay * 1000.0 : 0.0);

        // Without overrides the mask is empty, so the block below changes nothing and
        // CheckObjectPassProduct ends false.
        ObjectProcessField overrides = useObjectOverrides
            ? (ObjectProcessField)((int)(config?.ObjectProcessOverrides ?? ObjectProcessField.None) & ValidOverrideBits)
            : ObjectProcessField.None;

        if (config != null)
        {
            // Each set bit replaces the pen-derived value with the configuration's, using the same
            // scaling and clamping as the no-pen path, except for CarvingsPasses.
            if ((overrides & ObjectProcessField.Speed) != 0)
            {
                speed = config.Speed;
                trackMarkSpeed = PositiveSpeed(config.Speed);
            }
            if ((overrides & ObjectProcessField.Power) != 0) power = config.Power;
            if ((overrides & ObjectProcessField.Frequency) != 0) frequency = config.Frequency;
            if ((overrides & ObjectProcessField.PulseWidth) != 0)
                groupPulseWidth = pulseWidth = config.PulseWidth;
            if ((overrides & ObjectProcessField.PointTime) != 0) pointTime = config.PointTime;
            if ((overrides & ObjectProcessField.Passes) != 0) passes = PositivePasses(config.Passes);
            // This override keeps 0, whereas the base path turns 0 into 1; only a negative value
            // falls back to 1.
            if ((overrides & ObjectProcessField.CarvingsPasses) != 0) carvingsPasses = config.CarvingsPasses >= 0 ? config.CarvingsPasses : 1;
            if ((overrides & ObjectProcessField.StartDelay) != 0) startDelay = config.StartDelay * 1000.0;
            if ((overrides & ObjectProcessField.EndDelay) != 0) endDelay = config.EndDelay * 1000.0;
            if ((overrides & ObjectProcessField.HatchDelay) != 0) hatchDelay = config.HatchDelay * 1000.0;
            if ((overrides & ObjectProcessField.JumpSpeed) != 0) jumpSpeed = config.JumpSpeed;
            if ((overrides & ObjectProcessField.JumpDelay) != 0) jumpDelay = config.JumpDelay * 1000.0;
            if ((overrides & ObjectProcessField.PolyDelay) != 0) polyDelay = config.PolyDelay * 1000.0;
        }

        // Dot time is applied after the overrides, so a chosen PointTime override does not
        // replace it.
        if (sourceShape is ImageGeneratedShape imageShape && imageShape.DotMode)
        {
            // 跟踪时间无条件来自 imageShape.DotDuration。
            pointTime = imageShape.DotDuration;
        }

        // CheckObjectPassProduct is set when either passes field was overridden, which makes
        // GetTrackPasses guard the product against overflow.
        return new ObjectProcessParameters(
            Speed: speed,
            PowerPercent: power,
            FrequencyKhz: frequency,
            PulseWidthUs: pulseWidth,
            Passes: passes,
            CarvingsPasses: carvingsPasses,
            PointTimeMs: pointTime)
        {
            TrackMarkSpeed = trackMarkSpeed,
            StartDelayUs = startDelay,
            EndDelayUs = endDelay,
            HatchDelayUs = hatchDelay,
            JumpSpeed = jumpSpeed,
            JumpDelayUs = jumpDelay,
            PolyDelayUs = polyDelay,
            GroupPulseWidthUs = groupPulseWidth,
            CheckObjectPassProduct = (overrides & (ObjectProcessField.Passes
                | ObjectProcessField.CarvingsPasses)) != 0
        };
    }

    /// <summary>
    /// Zero or negative pass counts become 1.
    /// </summary>
    private static int PositivePasses(int value) => value > 0 ? value : 1;

    /// <summary>
    /// Zero or negative speeds become 800, the same value used when neither pen nor configuration
    /// exists.
    /// </summary>
    private static double PositiveSpeed(double value) => value > 0 ? value : 800.0;
}

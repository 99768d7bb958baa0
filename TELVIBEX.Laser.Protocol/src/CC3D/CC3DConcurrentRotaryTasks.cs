namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Immutable sequencing facts for one bounded absolute rotary move.</summary>
/// <param name="TargetPositionPulses">Integer mechanical target; not unit-to-pulse conversion.</param>
/// <param name="ExpectedInitialOutputPulseCount">Output pulse counter captured before commands.</param>
/// <param name="ExpectedFinalOutputPulseCount">Required final output pulse counter after completion.</param>
/// <param name="AxisMode">Validated axis enable/direction mode already staged by startup.</param>
/// <param name="AccelerationRaw">Verified maximum absolute acceleration in controller raw units.</param>
/// <param name="SpeedRaw">Verified maximum absolute speed in controller raw units.</param>
/// <param name="SoftRangePulses">Required target distance from zero; zero disables software bounds.</param>
internal sealed record CC3DConcurrentRotaryMotionPlan(
    int TargetPositionPulses,
    uint ExpectedInitialOutputPulseCount,
    uint ExpectedFinalOutputPulseCount,
    ushort AxisMode,
    int AccelerationRaw,
    int SpeedRaw,
    int SoftRangePulses)
{
    /// <summary>
    /// Checks only mode, rates and range; the target and pulse counts are not bounded here.
    /// </summary>
    internal void Validate()
    {
        // 1023 is 2^10 - 1, so only the low ten bits may be set.
        if (AxisMode > 1023)
        {
            throw new System.ArgumentOutOfRangeException(nameof(AxisMode));
        }

        // Both rates must be strictly positive; zero fails like a negative value.
        if (AccelerationRaw <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(AccelerationRaw));
        }

        if (SpeedRaw <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(SpeedRaw));
        }

        // Zero is allowed and disables software bounds; only negative values throw.
        if (SoftRangePulses < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(SoftRangePulses));
        }
    }
}

/// <summary>Captured W8/Y3 pulse counters for one complete move.</summary>
internal sealed record CC3DConcurrentRotaryObservation(uint InitialOutputPulseCount, uint FinalOutputPulseCount)
{
    /// <summary>
    /// CC3D provides pulse counters in this workflow, not encoder feedback. Null is
    /// always published so no caller receives an all-zero encoder measurement.
    /// </summary>
    public int? EncoderCounts => null;
}

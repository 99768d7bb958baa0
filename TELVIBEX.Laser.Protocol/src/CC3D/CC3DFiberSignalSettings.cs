using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Electrical output signal contract for a connected MO laser source. These
/// are device-output timing values, not a replacement for validated mark
/// speed, focus, Q-switch delay, pulse width and pulse count curves.
/// </summary>
public sealed record CC3DFiberSignalSettings(
    double MoOpenDelayMilliseconds = 8.0,
    double PowerLatchMicroseconds = 1.0)
{
    internal uint DelayTicks10Us()
    {
        if (!double.IsFinite(MoOpenDelayMilliseconds) || MoOpenDelayMilliseconds < 0d
            || MoOpenDelayMilliseconds * 100d > uint.MaxValue)
        {
            throw new InvalidDataException(
                "Fiber MO settling must be finite, non-negative and representable in 10us ticks.");
        }

        // Rounds up to whole 10 us ticks, so 8.0 ms gives 800 and 8.001 ms gives 801.
        return checked((uint)Math.Ceiling(MoOpenDelayMilliseconds * 100.0));
    }

    internal uint LatchMicroseconds()
    {
        if (!double.IsFinite(PowerLatchMicroseconds) || PowerLatchMicroseconds < 0d)
            throw new InvalidDataException("Fiber PLATCH high time must be finite and non-negative.");
        // Rounds halves away from zero, then clamps to 1..65535 us: 0 and 0.4 give 1, 2.5 gives 3.
        return (uint)Math.Clamp(
            Math.Round(PowerLatchMicroseconds, MidpointRounding.AwayFromZero),
            1d,
            ushort.MaxValue);
    }
}

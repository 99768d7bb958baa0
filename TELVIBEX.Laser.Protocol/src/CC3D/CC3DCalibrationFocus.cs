/*
 * Holds focus-calibration speed and delay settings and a prelude plan timed in 10-microsecond
 * ticks; the plan sums movement and delay ticks into a duration and flags any requested time that
 * the ticks do not reproduce exactly.
 */
using System.Buffers.Binary;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed record CC3DCalibrationFocusSettings(
    double SpeedDacPerSecond,
    double DelayMicroseconds)
{
    internal const double NativeDefaultSpeedDacPerSecond = 983025.0;
    internal const double NativeDefaultDelayMicroseconds = 800.0;
}

internal sealed record CC3DCalibrationFocusPreludePlan(
    CC3DEncodedPosition InitialCommandPosition,
    CC3DEncodedPosition FinalCommandPosition,
    IReadOnlyList<CC3DListCommand> Records,
    long MovementTicks10Us,
    long DelayTicks10Us,
    bool SameFocusBypassed,
    double? RequestedDelayMicroseconds,
    double? RequestedMovementMicroseconds)
{
    internal string CoordinateDomain =>
        "PRE_COR_COMMAND_XYZ__Z_OPTICAL_S";

    internal int TimingTickMicroseconds => 10;

    /// <summary>
    /// Checked arithmetic throws on overflow instead of wrapping; 3 movement ticks plus 80 delay
    /// ticks give 830 microseconds.
    /// </summary>
    internal long DurationMicroseconds =>
        checked((MovementTicks10Us + DelayTicks10Us) * TimingTickMicroseconds);

    /// <summary>
    /// False when no delay was requested; a request of 805 against 80 ticks (800) gives true.
    /// </summary>
    internal bool DelayWasQuantized =>
        RequestedDelayMicroseconds is double requested
        && requested != DelayTicks10Us * TimingTickMicroseconds;

    internal bool MovementWasQuantized =>
        RequestedMovementMicroseconds is double requested
        && requested != MovementTicks10Us * TimingTickMicroseconds;
}

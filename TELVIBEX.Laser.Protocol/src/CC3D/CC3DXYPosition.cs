/*
 * Holds X and Y pulse counts plus optional encoder counts, in-position flags and motor status, all
 * of which default to null.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

internal readonly record struct CC3DXYPosition(
    int XPulses,
    int YPulses,
    int? XEncoderCounts = null,
    int? YEncoderCounts = null,
    bool? XInPosition = null,
    bool? YInPosition = null,
    uint? MotorStatus = null
);

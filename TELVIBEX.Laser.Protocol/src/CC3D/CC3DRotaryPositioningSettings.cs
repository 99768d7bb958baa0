/*
 * Holds rotary start and stop input polarities and packs them into a mask: start sets bit 0x01,
 * stop sets 0x02.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed record CC3DRotaryPositioningSettings(
    bool StartActiveHigh,
    bool StopActiveHigh,
    bool HardwareVerified)
{
    internal const ushort QualifiedAxisMode = 5;
    internal bool PreserveInputPolarity { get; init; } = true;
    internal byte StartStopMask =>
        (byte)((StartActiveHigh ? 0x01 : 0x00) | (StopActiveHigh ? 0x02 : 0x00));
}

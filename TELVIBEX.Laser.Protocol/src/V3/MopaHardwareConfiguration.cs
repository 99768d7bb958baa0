namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>MOPA AUX words: the low 24 bits carry the command and its value.</summary>
internal static class MopaHardwareConfiguration
{
    public const uint V2CommandMask = 0x00FF_FFFFu;
}

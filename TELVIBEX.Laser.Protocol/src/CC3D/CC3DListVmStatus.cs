namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
///     LIST virtual-machine status bits together with the execution-time
///     counter.
/// </summary>
internal readonly record struct CC3DListVmStatus(
    ushort RawStatus,
    uint TimerMicroseconds)
{
    /// <summary>
    /// Only the low four bits are read. Any other status bits are ignored.
    /// </summary>
    public bool Busy => (RawStatus & 0x0001) != 0;
    public bool SegmentCompleted => (RawStatus & 0x0002) != 0;
    public bool Waiting => (RawStatus & 0x0004) != 0;
    public bool HasError => (RawStatus & 0x0008) != 0;
}

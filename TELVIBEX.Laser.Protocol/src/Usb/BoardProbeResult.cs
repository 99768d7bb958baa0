namespace TELVIBEX.Laser.Protocol.Usb;

/// <summary>
/// One board probe: the status, the device paths found (empty unless Connected), the hardware IDs
/// seen on the bus, the two numbers the probe reports and a readable detail line.
/// </summary>
public readonly record struct BoardProbeResult(
    BoardProbeStatus Status,
    IReadOnlyList<string> Paths,
    IReadOnlyList<string> HardwareIds,
    uint ResponseFrames,
    uint FailureCount,
    string Detail);

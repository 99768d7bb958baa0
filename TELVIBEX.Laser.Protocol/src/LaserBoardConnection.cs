/*
 * Pairs one control card's UI number and USB device path with the hardware service that drives it.
 * All identity, status and display values are read from that service each time they are requested,
 * so they always reflect its current state.
 */
namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// 一台激光振镜控制卡。
/// 每张控制卡对应独立的 <see cref="ILaserHardwareService"/> 实例 + 独立 USB 路径。
/// </summary>
public sealed class LaserBoardConnection
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a connection.
    /// </summary>
    internal LaserBoardConnection(int number, string devicePath, ILaserHardwareService service)
    {
        Number = number;
        DevicePath = devicePath;
        Service = service;
    }

    /// <summary>UI 序号。</summary>
    public int Number { get; }
    /// <summary>设备打开路径。</summary>
    public string DevicePath { get; }

    public ILaserHardwareService Service { get; }

    public string SerialNumber => Service.BoardSerialNumber ?? "";
    public string ModelName => Service.BoardModelName ?? "";
    public int ModelCode => Service.BoardModelCode;
    /// <summary>
    /// A non-blank serial wins: " ab12 " gives "SN:AB12". Otherwise the device path is used,
    /// uppercased, with a "PATH:" prefix.
    /// </summary>
    public string StableId => !string.IsNullOrWhiteSpace(SerialNumber)
        ? "SN:" + SerialNumber.Trim().ToUpperInvariant()
        : "PATH:" + DevicePath.ToUpperInvariant();
    /// <summary>
    /// In dump-only mode the board counts as disconnected even when the link is live.
    /// </summary>
    public bool IsConnected => !Service.DumpOnly && Service.IsConnectedLive;
    public bool IsProcessing => Service.IsProcessing;

    public string DisplayName
    {
        get
        {
            // Uses the serial number first, then the model name, then "USB". For example, board 2
            // with no serial number and model "X" shows as "#2 X".
            string part = !string.IsNullOrWhiteSpace(SerialNumber) ? SerialNumber
                : !string.IsNullOrWhiteSpace(ModelName) ? ModelName
                : "USB";
            return $"#{Number} {part}";
        }
    }
}

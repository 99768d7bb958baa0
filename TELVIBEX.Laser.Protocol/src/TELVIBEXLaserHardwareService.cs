using TELVIBEX.Laser.Protocol.Frames;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// The service of the legacy TELVIBEX frame protocol (session parameters, frame streams, the
/// TELVIBEX USB transports). LaserHardwareServiceFactory creates SOLROVIA services only, so the
/// program meets this type only where it tells the services apart; it carries what those places
/// use: the session parameters, the session dump folder and the port monitor start.
/// </summary>
public class TELVIBEXLaserHardwareService
{
    private PortMonitorConfig? _portMonitorConfig;

    /// <summary>The parameters every session of this service is built from.</summary>
    public TELVIBEXSessionParams SessionParams { get; } = new();

    /// <summary>When set, each mark session is dumped into this folder.</summary>
    public string? DumpSessionPath { get; set; }

    /// <summary>Watches the configured inputs from now on; the config is copied, as the other services do.</summary>
    public void StartPortMonitoring(PortMonitorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _portMonitorConfig = config.DeepClone();
    }
}

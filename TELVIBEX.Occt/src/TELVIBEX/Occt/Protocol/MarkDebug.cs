namespace TELVIBEX.Occt.Protocol;

/// <summary>
/// Switch for the mark-session telemetry (status monitor gauges, point trace of the monitor
/// phases). Off by default; a developer turns it on.
/// </summary>
public static class MarkDebug
{
    public static bool On { get; set; }
}

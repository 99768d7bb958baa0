namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// The board I/O the port monitor watches and drives while a job runs: STOP masks (a high-mask
/// bit stops when its input is set, a low-mask bit when it is clear) with one message per input,
/// the door, pause, start and red-light inputs, the laser-ready, marking, mark-end and stop-ack
/// outputs, and the laser alarm rules. Inputs are filtered over FilterTimeMs.
/// </summary>
public sealed class PortMonitorConfig
{
    public ushort StopIoHighMask { get; set; }
    public ushort StopIoLowMask { get; set; }
    public string[] StopIoMessages { get; set; } = new string[16];
    public int FilterTimeMs { get; set; }
    public PortMonitorPortConfig? DoorInput { get; set; }
    public PortMonitorPortConfig? PauseSignalInput { get; set; }
    public bool EnablePauseMode { get; set; }
    public PortMonitorPortConfig? StartMarkInput { get; set; }
    public bool StartMarkPulseMode { get; set; }
    public PortMonitorPortConfig? RedLightInput { get; set; }
    public PortMonitorPortConfig? RedLightOutput { get; set; }
    public PortMonitorPortConfig? LaserReadyInput { get; set; }
    public PortMonitorPortConfig? LaserReadyOutput { get; set; }
    public PortMonitorPortConfig? MarkingOutput { get; set; }
    public PortMonitorPortConfig? MarkEndOutput { get; set; }
    public int MarkEndPulseWidthMs { get; set; }
    public PortMonitorPortConfig? StopAckOutput { get; set; }
    public int StopAckPulseWidthMs { get; set; }
    public List<PortMonitorAlarmConfig> LaserAlarms { get; set; } = [];

    /// <summary>A copy sharing nothing with this one, so a running monitor keeps its snapshot.</summary>
    public PortMonitorConfig DeepClone() => new()
    {
        StopIoHighMask = StopIoHighMask,
        StopIoLowMask = StopIoLowMask,
        StopIoMessages = StopIoMessages is null ? new string[16] : (string[])StopIoMessages.Clone(),
        FilterTimeMs = FilterTimeMs,
        DoorInput = DoorInput?.Clone(),
        PauseSignalInput = PauseSignalInput?.Clone(),
        EnablePauseMode = EnablePauseMode,
        StartMarkInput = StartMarkInput?.Clone(),
        StartMarkPulseMode = StartMarkPulseMode,
        RedLightInput = RedLightInput?.Clone(),
        RedLightOutput = RedLightOutput?.Clone(),
        LaserReadyInput = LaserReadyInput?.Clone(),
        LaserReadyOutput = LaserReadyOutput?.Clone(),
        MarkingOutput = MarkingOutput?.Clone(),
        MarkEndOutput = MarkEndOutput?.Clone(),
        MarkEndPulseWidthMs = MarkEndPulseWidthMs,
        StopAckOutput = StopAckOutput?.Clone(),
        StopAckPulseWidthMs = StopAckPulseWidthMs,
        LaserAlarms = LaserAlarms is null ? [] : [.. LaserAlarms.Select(alarm => alarm?.Clone()!)],
    };

    /// <summary>True when every setting, message and alarm rule is the same.</summary>
    public bool ContentEquals(PortMonitorConfig? other) =>
        other is not null &&
        StopIoHighMask == other.StopIoHighMask &&
        StopIoLowMask == other.StopIoLowMask &&
        (StopIoMessages ?? []).SequenceEqual(other.StopIoMessages ?? []) &&
        FilterTimeMs == other.FilterTimeMs &&
        PortMonitorPortConfig.Same(DoorInput, other.DoorInput) &&
        PortMonitorPortConfig.Same(PauseSignalInput, other.PauseSignalInput) &&
        EnablePauseMode == other.EnablePauseMode &&
        PortMonitorPortConfig.Same(StartMarkInput, other.StartMarkInput) &&
        StartMarkPulseMode == other.StartMarkPulseMode &&
        PortMonitorPortConfig.Same(RedLightInput, other.RedLightInput) &&
        PortMonitorPortConfig.Same(RedLightOutput, other.RedLightOutput) &&
        PortMonitorPortConfig.Same(LaserReadyInput, other.LaserReadyInput) &&
        PortMonitorPortConfig.Same(LaserReadyOutput, other.LaserReadyOutput) &&
        PortMonitorPortConfig.Same(MarkingOutput, other.MarkingOutput) &&
        PortMonitorPortConfig.Same(MarkEndOutput, other.MarkEndOutput) &&
        MarkEndPulseWidthMs == other.MarkEndPulseWidthMs &&
        PortMonitorPortConfig.Same(StopAckOutput, other.StopAckOutput) &&
        StopAckPulseWidthMs == other.StopAckPulseWidthMs &&
        (LaserAlarms ?? []).SequenceEqual(other.LaserAlarms ?? [], PortMonitorAlarmConfig.Content);
}

/// <summary>One board port in a role; no PortIndex means the role is not wired.</summary>
public sealed class PortMonitorPortConfig
{
    public int? PortIndex { get; set; }
    public bool ActiveHigh { get; set; } = true;

    public PortMonitorPortConfig Clone() => new() { PortIndex = PortIndex, ActiveHigh = ActiveHigh };

    internal static bool Same(PortMonitorPortConfig? a, PortMonitorPortConfig? b) =>
        a is null ? b is null : b is not null && a.PortIndex == b.PortIndex && a.ActiveHigh == b.ActiveHigh;
}

/// <summary>
/// A laser alarm rule: which of the status inputs 11, 12, 16 and 21 raise it, the output it
/// drives and the action taken.
/// </summary>
public sealed class PortMonitorAlarmConfig
{
    public bool Enabled { get; set; }
    public string? Name { get; set; }
    public bool Status11 { get; set; }
    public bool Status12 { get; set; }
    public bool Status16 { get; set; }
    public bool Status21 { get; set; }
    public PortMonitorPortConfig? Output { get; set; }
    public int ActionMode { get; set; }

    public PortMonitorAlarmConfig Clone() => new()
    {
        Enabled = Enabled, Name = Name, Status11 = Status11, Status12 = Status12, Status16 = Status16,
        Status21 = Status21, Output = Output?.Clone(), ActionMode = ActionMode,
    };

    internal static readonly IEqualityComparer<PortMonitorAlarmConfig> Content = new ContentComparer();

    private sealed class ContentComparer : IEqualityComparer<PortMonitorAlarmConfig>
    {
        public bool Equals(PortMonitorAlarmConfig? a, PortMonitorAlarmConfig? b) =>
            a is null ? b is null : b is not null &&
            a.Enabled == b.Enabled && a.Name == b.Name && a.Status11 == b.Status11 && a.Status12 == b.Status12 &&
            a.Status16 == b.Status16 && a.Status21 == b.Status21 && a.ActionMode == b.ActionMode &&
            PortMonitorPortConfig.Same(a.Output, b.Output);

        public int GetHashCode(PortMonitorAlarmConfig obj) => HashCode.Combine(obj.Enabled, obj.Name, obj.ActionMode);
    }
}

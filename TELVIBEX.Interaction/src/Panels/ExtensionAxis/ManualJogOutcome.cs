namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// How the last manual jog of a rotary panel ended. The panels name the same outcomes differently
/// (a completed jog is Updated on the ruler and SentToHardware on the text panel), so those names
/// share one value.
/// </summary>
public enum ManualJogOutcome
{
    None = 0,
    Running = 1,
    Completed = 2,
    PreviewOnly = 3,
    Cancelled = 4,
    Failed = 5,
    Ran = Running,
    Updated = Completed,
    SentToHardware = Completed,
    Preview = PreviewOnly,
    Stopped = Cancelled
}

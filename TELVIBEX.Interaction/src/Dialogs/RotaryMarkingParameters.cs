namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// The multi-stop marking draft that the axis setup dialog edits for a rotary panel: the workpiece
/// count, continuous marking, and the selected-text choice (null when the panel has none).
/// </summary>
public sealed class RotaryMarkingParameters
{
    public int TotalCount { get; set; }
    public bool ContinuousMark { get; set; }
    public bool? SelectMark { get; set; }

    public RotaryMarkingParameters Clone() => (RotaryMarkingParameters)MemberwiseClone();
}

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Members are listed in workflow order, from Calibration through to Ready.
/// </summary>
public enum ThreeDWorkflowStep
{
    Calibration,
    Model,
    /// <summary>
    /// The model the artwork goes onto is still to be chosen; the window shows it with the model
    /// hint. The evaluation of the document's bodies doesn't give it.
    /// </summary>
    ChooseTarget,
    Artwork,
    Projection,
    Ready
}

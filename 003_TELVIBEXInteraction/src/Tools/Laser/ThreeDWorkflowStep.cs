namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Members are listed in workflow order, from Calibration through to Ready.
/// </summary>
public enum ThreeDWorkflowStep
{
    Calibration,
    Model,
    Artwork,
    Projection,
    Ready
}

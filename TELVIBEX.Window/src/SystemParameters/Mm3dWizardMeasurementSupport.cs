namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The measurement inputs saved with a trial: they start as the state holds them, and the trial
/// dialog replaces what it shows.
/// </summary>
internal sealed class Mm3dWizardMeasurementSupport
{
    public Mm3dWizardMeasurementSupport(Mm3dCalibrationWizardState state)
    {
        HeightCoordinateSteps = state.HeightCoordinateSteps;
    }

    public int HeightCoordinateSteps { get; init; }
}

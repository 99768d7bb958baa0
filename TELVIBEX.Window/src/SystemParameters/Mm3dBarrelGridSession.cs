namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// A barrel/pincushion grid measurement run as a child wizard: the child's own calibration run and
/// state. The parent run keeps what the session was built from (keyed by this object) until the
/// session is accepted or abandoned.
/// </summary>
internal sealed class Mm3dBarrelGridSession
{
    internal Mm3dBarrelGridSession(IMm3dCalibrationWizardBackend childBackend, Mm3dCalibrationWizardState childState)
    {
        ChildBackend = childBackend;
        ChildState = childState;
    }

    public IMm3dCalibrationWizardBackend ChildBackend { get; }
    public Mm3dCalibrationWizardState ChildState { get; }
}

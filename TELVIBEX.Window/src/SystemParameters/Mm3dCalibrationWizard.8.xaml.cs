namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
}

namespace TELVIBEX.Window.SystemParameters;

/// <summary>Texts of the calibration wizard's tables and prompts.</summary>
internal static class Mm3dWizardText
{
}

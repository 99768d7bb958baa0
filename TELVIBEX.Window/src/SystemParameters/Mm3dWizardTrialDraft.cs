namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The trial pattern chosen in the wizard's trial dialog, before the backend saves it into the
/// state's trial settings. The grid Z line spacing and height are set only for the line pattern.
/// </summary>
internal sealed class Mm3dWizardTrialDraft
{
    public Mm3dWizardPattern Pattern { get; init; }

    public double FeatureSizeMm { get; init; }

    public double FillSpacingMm { get; init; }

    public int FocusHalfCount { get; init; }

    public double? GridZLineSpacingMm { get; init; }

    public double? GridZLineHeightMm { get; init; }

    public bool ShowPointNumbers { get; init; }
}

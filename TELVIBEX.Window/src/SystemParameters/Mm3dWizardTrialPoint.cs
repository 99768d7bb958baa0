namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// One point of a calibration trial: its position on the field (mm), the focus value Z, the
/// stroke it belongs to (Id) and whether a new stroke starts here. DesignZMm is the height the
/// point was designed for.
/// </summary>
internal sealed record Mm3dWizardTrialPoint
{
    public Mm3dWizardTrialPoint()
    {
    }

    public Mm3dWizardTrialPoint(double x, double y, double z, int id, bool startStroke, double designZMm)
    {
        X = x;
        Y = y;
        Z = z;
        Id = id;
        StartStroke = startStroke;
        DesignZMm = designZMm;
    }

    public int Id { get; init; }
    public string? Label { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public bool StartStroke { get; init; }
    public double DesignZMm { get; init; }
}

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>A mechanical Z position read against a coordinate reference at one motion revision.</summary>
public sealed record MechanicalZPositionSample(
    double MechanicalMm,
    MechanicalZCoordinateReference Reference,
    long MotionRevision);

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// How an MM3D lens corrects its field. The lens file names SCX, COR or GDX (LensCorMethod); the
/// other members name the planar methods the lens manager and the calibration wizard set up.
/// </summary>
public enum Mm3dLensCorrectionMethod
{
    None,
    Scx,
    Cor,
    Gdx,
    Grid,
    Proportional,
    Linear,
    Parabolic,
    Original,
    Transformation,
    StandardScannerAndCoref,
    SOLROVIAWorkFieldScaleTiltOrthogonal,
}

/// <summary>Interpolation used when a measured calibration grid is turned into a correction surface.</summary>
public enum Mm3dGridAlgorithm
{
    BiLinear,
    BiSpline,
    Polynomial,
}

/// <summary>Where a planar focus sample sits in the field: the centre, a ring position or a corner.</summary>
public enum Mm3dPlanarFocusSampleKind
{
    Center,
    Ring,
    Corner,
}

/// <summary>Direction of the marked focus lines in a focus photo.</summary>
public enum PhotoFocusLineOrientation
{
    Vertical,
    Horizontal,
}

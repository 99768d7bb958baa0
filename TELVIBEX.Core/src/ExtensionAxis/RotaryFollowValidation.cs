namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Outcome of validating a rotary follow-mark plan: None when the plan is valid, otherwise the
/// input that was rejected.
/// </summary>
public enum RotaryFollowValidation
{
    None = 0,
    Settings,
    DiameterMm,
    SpeedRpm,
    StartAngleDegrees,
    ArtworkWidthMm,
    ArtworkHeightMm,
    NumericRange,
    ArtworkExceedsCircumference,
    Success = None,
    InvalidDiameter = DiameterMm,
    InvalidSpeed = SpeedRpm,
    InvalidStartAngle = StartAngleDegrees,
}

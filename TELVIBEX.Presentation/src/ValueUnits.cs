namespace TELVIBEX.Presentation;

/// <summary>
/// What a value box's number measures. The length kinds accept a trailing "mm", Angle a trailing
/// "°"; None is a plain number.
/// </summary>
public enum ValueUnits
{
    None,
    Length,
    Millimeter,
    Distance,
    Angle,
}

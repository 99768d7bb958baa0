namespace TELVIBEX.Occt;

/// <summary>
/// Vertical text placements Above, Below and Center, numbered 0 to 2.
/// </summary>
public enum Prs3d_DimensionTextVerticalPosition
{
    Above,
    Below,
    Center,
}

/*
 * Horizontal text placements Left, Right, Center and Fit, numbered 0 to 3.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DimensionTextHorizontalPosition
{
    Left,
    Right,
    Center,
    Fit,
}

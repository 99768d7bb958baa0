/*
 * Arrow placements Internal, External and Fit, numbered 0 to 2.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DimensionArrowOrientation
{
    Internal,
    External,
    Fit,
}

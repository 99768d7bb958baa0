/*
 * Axis choices X, Y and Z, numbered 0 to 2.
 */
namespace TELVIBEX.Occt;

public enum V3d_TypeOfAxe : int
{
    X,
    Y,
    Z,
}

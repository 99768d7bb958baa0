/*
 * Face kinds are numbered 0 to 6, with AnyFace at 0 as the default.
 */
namespace TELVIBEX.Occt;

public enum StdSelect_TypeOfFace : int
{
    AnyFace,
    Plane,
    Cylinder,
    Sphere,
    Torus,
    Revol,
    Cone,
}

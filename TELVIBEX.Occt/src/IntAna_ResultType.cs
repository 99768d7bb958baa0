/*
 * Result kinds are numbered 0 to 9, from Point through NoGeometricSolution.
 */
namespace TELVIBEX.Occt;

public enum IntAna_ResultType : int
{
    Point = 0,
    Line = 1,
    Circle = 2,
    PointAndCircle = 3,
    Ellipse = 4,
    Parabola = 5,
    Hyperbola = 6,
    Empty = 7,
    Same = 8,
    NoGeometricSolution = 9,
}

/*
 * Two line picking modes: Point is 0 and Segment is 1.
 */
namespace TELVIBEX.Occt;
public enum Prs3d_TypeOfLinePicking : int
{
    Point,
    Segment,
} 

/*
 * Seven int-backed edge results numbered 0 to 6; EdgeDone is zero, so a default-initialized value
 * reads as EdgeDone.
 */
namespace TELVIBEX.Occt
{
    public enum BRepLib_EdgeError : int
    {
        EdgeDone = 0,
        PointProjectionFailed = 1,
        ParameterOutOfRange = 2,
        DifferentPointsOnClosedCurve = 3,
        PointWithInfiniteParameter = 4,
        DifferentsPointAndParameter = 5,
        LineThroughIdenticPoints = 6,
    }
}

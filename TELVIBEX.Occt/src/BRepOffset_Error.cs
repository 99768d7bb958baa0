/*
 * Int-backed offset error codes numbered one after another from 0 to 10, with NoError as the zero
 * default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepOffset_Error : int
    {
        NoError = 0,
        UnknownError = 1,
        BadNormalsOnGeometry = 2,
        C0Geometry = 3,
        NullOffset = 4,
        NotConnectedShell = 5,
        CannotTrimEdges = 6,
        CannotFuseVertices = 7,
        CannotExtentEdge = 8,
        UserBreak = 9,
        MixedConnectivity = 10,
    }
}

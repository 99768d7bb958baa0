/*
 * Int-backed binary object tags with consecutive values 0 to 20, then two shape markers set far
 * apart at 198 and 199.
 */
namespace TELVIBEX.Occt
{
    public enum BinTools_ObjectType : int
    {
        Unknown = 0,
        Reference8 = 1,
        Reference16 = 2,
        Reference32 = 3,
        Reference64 = 4,
        Location = 5,
        SimpleLocation = 6,
        EmptyLocation = 7,
        LocationEnd = 8,
        Curve = 9,
        EmptyCurve = 10,
        Curve2d = 11,
        EmptyCurve2d = 12,
        Surface = 13,
        EmptySurface = 14,
        Polygon3d = 15,
        EmptyPolygon3d = 16,
        PolygonOnTriangulation = 17,
        EmptyPolygonOnTriangulation = 18,
        Triangulation = 19,
        EmptyTriangulation = 20,
        /// <summary>
        /// The numbering jumps here from 20 to 198, so any value from 21 to 197 names no member.
        /// </summary>
        EmptyShape = 198,
        EndShape = 199,
    }
}

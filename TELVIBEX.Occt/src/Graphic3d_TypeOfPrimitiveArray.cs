/*
 * Int-backed primitive array kinds numbered 0 to 13, with UNDEFINED as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfPrimitiveArray : int
    {
        UNDEFINED = 0,
        POINTS = 1,
        SEGMENTS = 2,
        POLYLINES = 3,
        TRIANGLES = 4,
        TRIANGLESTRIPS = 5,
        TRIANGLEFANS = 6,
        /// <summary>
        /// Values 7 to 10 are the adjacency forms of lines, line strips, triangles and triangle
        /// strips.
        /// </summary>
        LINES_ADJACENCY = 7,
        LINE_STRIP_ADJACENCY = 8,
        TRIANGLES_ADJACENCY = 9,
        TRIANGLE_STRIP_ADJACENCY = 10,
        QUADRANGLES = 11,
        QUADRANGLESTRIPS = 12,
        POLYGONS = 13,
    }
}

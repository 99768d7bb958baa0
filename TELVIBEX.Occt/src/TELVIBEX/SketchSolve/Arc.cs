/*
 * Arc given by start, end and center points, each a pair of parameter indices.
 */
namespace TELVIBEX.SketchSolve
{
    public struct Arc
    {
        public Point Start;
        public Point End;
        public Point Center;
    }
}

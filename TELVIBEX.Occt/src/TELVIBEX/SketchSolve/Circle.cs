/*
 * Circle with a center point; Radius is an index into the solver's parameter list, not a length.
 */
namespace TELVIBEX.SketchSolve
{
    public struct Circle
    {
        public Point Center;
        public int Radius;
    }
}

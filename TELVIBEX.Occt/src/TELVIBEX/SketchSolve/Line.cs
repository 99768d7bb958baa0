namespace TELVIBEX.SketchSolve
{
    /// <summary>
    /// Both end points hold parameter indices, like every point in the solver.
    /// </summary>
    public struct Line
    {
        public Point P1;
        public Point P2;
    }
}

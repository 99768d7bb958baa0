#pragma warning disable 649

namespace TELVIBEX.SketchSolve
{
    public class Solver
    {
    }
}

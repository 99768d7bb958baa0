/*
 * One solver value, starting at 0.0 as a Variable with PointKey -1; Solver.Solve points Pointer at
 * native memory, then clears it again.
 */
namespace TELVIBEX.SketchSolve
{
    public class Parameter
    {
        public double Value;
        public Usage Usage;
        public int PointKey;
        public unsafe double* Pointer;

        public Parameter()
        {
            Value = 0.0;
            Usage = Usage.Variable;
            PointKey = -1;
        }
    }
}

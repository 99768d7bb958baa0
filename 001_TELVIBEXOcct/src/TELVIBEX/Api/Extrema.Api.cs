using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepExtrema_DistShapeShape
    {
        /// <summary>
        /// The minimal distance between S1 and S2. Distances are kernel work the stand-in kernel
        /// does not do: the result is not done and has no solutions.
        /// </summary>
        public BRepExtrema_DistShapeShape(TopoDS_Shape S1, TopoDS_Shape S2)
            : this(Module1.BRepExtrema_DistShapeShape_Ctor(S1.NativeInstance, S2.NativeInstance), true)
        {
            GC.KeepAlive(S1);
            GC.KeepAlive(S2);
        }

        /// <summary>
        /// The point of solution N (1..NbSolution()) on the first shape.
        /// </summary>
        public Pnt PointOnShape1(int N)
        {
            if (N < 1 || N > NbSolution()) throw new ArgumentOutOfRangeException(nameof(N), "Standard_OutOfRange: BRepExtrema_DistShapeShape::PointOnShape1");
            double* xyz = stackalloc double[3];
            Module1.BRepExtrema_DistShapeShape_Point(_NativeInstance, N, xyz);
            GC.KeepAlive(this);
            return new Pnt(xyz[0], xyz[1], xyz[2]);
        }
    }
}

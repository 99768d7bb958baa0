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
        /// An empty algorithm: the shapes come later through LoadS1 and LoadS2.
        /// </summary>
        public BRepExtrema_DistShapeShape()
            : this(Module1.BRepExtrema_DistShapeShape_Ctor(), true)
        {
        }

        /// <summary>
        /// Computes the minimal distance of the loaded shapes, with no progress reporting.
        /// </summary>
        public bool Perform()
        {
            bool result = Module1.akxy(_NativeInstance, null);
            GC.KeepAlive(this);
            return result;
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

    public unsafe partial class Extrema_ExtPC
    {
        /// <summary>
        /// The extrema of the distance from P to the curve over its whole range, with the tolerance
        /// TolF. Extrema are kernel work the stand-in kernel does not do: the result is not done.
        /// </summary>
        public Extrema_ExtPC(Pnt P, Adaptor3d_Curve C, double TolF)
            : base(Module1.Extrema_ExtPC_Ctor(P, C.NativeInstance, TolF), true)
        {
            GC.KeepAlive(C);
        }

        /// <summary>
        /// The point of extremum N (1..NbExt()) on the curve.
        /// </summary>
        public Extrema_POnCurv Point(int N)
        {
            if (N < 1 || N > NbExt()) throw new ArgumentOutOfRangeException(nameof(N), "Standard_OutOfRange: Extrema_ExtPC::Point");
            var point = new Extrema_POnCurv(Module1.Extrema_ExtPC_Point(_NativeInstance, N));
            GC.KeepAlive(this);
            return point;
        }
    }
}

using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class IntCurvesFace_ShapeIntersector
    {
        /// <summary>
        /// An empty intersector; Load gives it the shape.
        /// </summary>
        public IntCurvesFace_ShapeIntersector() : this(Module1.IntCurvesFace_ShapeIntersector_Ctor())
        {
        }

        /// <summary>
        /// The point of hit I, for I in 1..NbPnt().
        /// </summary>
        public Pnt Pnt(int I)
        {
            if (I < 1 || I > NbPnt()) throw new ArgumentOutOfRangeException(nameof(I));
            double* xyz = stackalloc double[3];
            Module1.IntCurvesFace_ShapeIntersector_Pnt(_NativeInstance, I, xyz);
            GC.KeepAlive(this);
            return new Pnt(xyz[0], xyz[1], xyz[2]);
        }
    }
}

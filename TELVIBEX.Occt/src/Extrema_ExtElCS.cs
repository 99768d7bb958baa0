using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Computes the unbounded distance distance between a circle or a line and a surface.</para>
    /// </summary>
    public sealed unsafe class Extrema_ExtElCS : NativeElCsObject
    {
        /// <summary>
        /// Wraps an existing native instance without owning it, so disposing never releases it.
        /// </summary>
        public Extrema_ExtElCS(global::Extrema_ExtElCS* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// With deleteOnFinalize true, disposing this wrapper releases the native instance.
        /// </summary>
        public Extrema_ExtElCS(global::Extrema_ExtElCS* nativeInstance, Boolean deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Extrema_ExtElCS* NativeInstance => _NativeInstance;

        public void Perform(TELVIBEX.Occt.gp_Circ C, TELVIBEX.Occt.gp_Torus S)
        {
            // All eight overloads forward to the same native name; the C++ overload chosen depends
            // on the native curve and surface types passed.
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // release the instance during the call.
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Circ C, TELVIBEX.Occt.gp_Sphere S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Circ C, TELVIBEX.Occt.gp_Cone S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Circ C, TELVIBEX.Occt.gp_Cylinder S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Lin C, TELVIBEX.Occt.gp_Torus S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Lin C, TELVIBEX.Occt.gp_Sphere S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Lin C, TELVIBEX.Occt.gp_Cone S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Perform(TELVIBEX.Occt.gp_Lin C, TELVIBEX.Occt.gp_Cylinder S)
        {
            Module1.ammi(_NativeInstance, C.NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns True if computation was successful and NbExt is greater than 0.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDone()
        {
            // A false result can mean a finished computation that found no extrema, not only a
            // failure.
            bool __result0 = Module1.ammh(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns True if the normals of surface and elementary curve are the same.</para>
        /// <para>there is numerous solution.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsParallel()
        {
            // When this is true, read no solutions: NbExt() is defined only when IsDone() is true
            // and this is false.
            bool __result0 = Module1.ammg(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the number of solutions if IsDone.</para>
        /// <para>and not IsParallel.</para>
        /// </summary>
        public Int32 NbExt()
        {
            int __result0 = Module1.ammf(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        public Double SquareDistance()
        {
            // Index 1 picks the first solution; solutions are numbered from 1.
            double __result0 = Module1.amme(_NativeInstance, 1);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the distance of the &lt;N&gt;th solution.</para>
        /// </summary>
        public Double SquareDistance(Int32 N)
        {
            double __result0 = Module1.amme(_NativeInstance, N);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the point of the &lt;N&gt;th solution giving elementary curve parameter and surface parameter.</para>
        /// </summary>
        public void Points(Int32 N, TELVIBEX.Occt.Extrema_POnCurv P1, TELVIBEX.Occt.Extrema_POnSurf P2)
        {
            // N uses the numbering of SquareDistance(N); P1 is taken on the curve and P2 on the
            // surface, matching their types.
            Module1.ammd(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

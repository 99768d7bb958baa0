using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Computes the unbounded distance distance between a curve C from Curve and a Surface from Surface.</para>
    /// </summary>
    public sealed unsafe class Extrema_ExtCS : NativeCsObject
    {
        /// <summary>
        /// Wraps an existing native instance without owning it, so disposing never releases it.
        /// </summary>
        public Extrema_ExtCS(global::Extrema_ExtCS* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Extrema_ExtCS(global::Extrema_ExtCS* nativeInstance, Boolean deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Extrema_ExtCS* NativeInstance => _NativeInstance;

        /// <summary>
        /// <para>Init calculations with fixed parameter intervals for curve and surface.</para>
        /// </summary>
        public void Initialize(TELVIBEX.Occt.Adaptor3d_Surface S, Double Uinf, Double Usup, Double Vinf, Double Vsup, Double TolC, Double TolS)
        {
            // Both ranges here belong to the surface, U then V; the curve's range is given later
            // to Perform.
            Module1.ammc(_NativeInstance, S.NativeInstance, Uinf, Usup, Vinf, Vsup, TolC, TolS);
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // release the instance during the call.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Init calculations.</para>
        /// </summary>
        public void Initialize(TELVIBEX.Occt.Adaptor3d_Surface S, Double TolC, Double TolS)
        {
            Module1.ammc(_NativeInstance, S.NativeInstance, TolC, TolS);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Perform calculations.</para>
        /// </summary>
        public void Perform(TELVIBEX.Occt.Adaptor3d_Curve C, Double Uinf, Double Usup)
        {
            // Uses the surface and tolerances from the last Initialize call, so Initialize is
            // called first.
            Module1.ammb(_NativeInstance, C.NativeInstance, Uinf, Usup);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns True if computation was successful and NbExt is greater than 0.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDone()
        {
            // False also covers a finished computation that found no extrema, as the summary
            // describes.
            bool __result0 = Module1.akxa(_NativeInstance);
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
            bool __result0 = Module1.akwy(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the number of solutions if IsDone and not IsParallel.</para>
        /// </summary>
        public Int32 NbExt()
        {
            int __result0 = Module1.amma(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the distance of the &lt;N&gt;th solution.</para>
        /// </summary>
        public Double SquareDistance(Int32 N)
        {
            double __result0 = Module1.amlz(_NativeInstance, N);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the point of the &lt;N&gt;th solution giving ecurve parameter and surface parameter.</para>
        /// </summary>
        public void Points(Int32 N, TELVIBEX.Occt.Extrema_POnCurv P1, TELVIBEX.Occt.Extrema_POnSurf P2)
        {
            // P1 receives the curve point and P2 the surface point, matching their types.
            Module1.amly(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Computes unbounded extremum distances between two 2d curves. The curves can be a segment line, a circle, an ellipse,
    /// a hyperbola, a parabola, a beziercurve, a bspline curve or an other curve.</para>
    /// </summary>
    public sealed unsafe class Extrema_ExtCC2d : NativeObject10
    {
        /// <summary>
        /// Wraps an existing native instance without owning it, so disposing this wrapper never
        /// releases it.
        /// </summary>
        public Extrema_ExtCC2d(global::Extrema_ExtCC2d* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Pass true only when this wrapper should own the native instance and release it on
        /// dispose.
        /// </summary>
        public Extrema_ExtCC2d(global::Extrema_ExtCC2d* nativeInstance, Boolean deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// <para>the Constructor</para>
        /// </summary>
        [DefaultConstructor]
        public Extrema_ExtCC2d() :
            this(Module1.ammw(), true)
        {
        }

        /// <summary>
        /// Null once the wrapper has been disposed.
        /// </summary>
        public global::Extrema_ExtCC2d* NativeInstance => _NativeInstance;

        /// <summary>
        /// <para>set the values needed for further extrema search</para>
        /// </summary>
        /// <param name="C2">adaptor of second curve</param>
        /// <param name="V1">lower bound of parameter range for second curve</param>
        /// <param name="V2">upper bound of parameter range for second curve</param>
        public void Initialize(Adaptor2d_Curve2d C2, Double V1, Double V2)
        {
            // Both tolerances default to 1E-10, so this call equals Initialize(C2, V1, V2, 1E-10,
            // 1E-10).
            Module1.ammv(_NativeInstance, C2.NativeInstance, V1, V2, 1E-10, 1E-10);
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // release the instance during the call.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>set the values needed for further extrema search</para>
        /// </summary>
        /// <param name="C2">adaptor of second curve</param>
        /// <param name="V1">lower bound of parameter range for second curve</param>
        /// <param name="V2">upper bound of parameter range for second curve</param>
        /// <param name="TolC1">tolerance of confusion of first curve</param>
        public void Initialize(Adaptor2d_Curve2d C2, Double V1, Double V2, Double TolC1)
        {
            // Only the second curve's tolerance takes the 1E-10 default here.
            Module1.ammv(_NativeInstance, C2.NativeInstance, V1, V2, TolC1, 1E-10);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>set the values needed for further extrema search</para>
        /// </summary>
        /// <param name="C2">adaptor of second curve</param>
        /// <param name="V1">lower bound of parameter range for second curve</param>
        /// <param name="V2">upper bound of parameter range for second curve</param>
        /// <param name="TolC1">tolerance of confusion of first curve</param>
        /// <param name="TolC2">tolerance of confusion of second curve</param>
        public void Initialize(Adaptor2d_Curve2d C2, Double V1, Double V2, Double TolC1, Double TolC2)
        {
            Module1.ammv(_NativeInstance, C2.NativeInstance, V1, V2, TolC1, TolC2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Performs search of extremum distances from C2 (in range [V1, V2]) and C1 (in range [U1, U2])</para>
        /// </summary>
        /// <param name="C1">adaptor of first curve</param>
        /// <param name="U1">lower bound of parameter range for first curve</param>
        /// <param name="U2">upper bound of parameter range for first curve</param>
        public void Perform(Adaptor2d_Curve2d C1, Double U1, Double U2)
        {
            // Pairs C1 with the second curve and range given to Initialize, so Initialize is
            // called first.
            Module1.ammu(_NativeInstance, C1.NativeInstance, U1, U2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns true if Extema has been successful.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDone()
        {
            bool __result0 = Module1.ammt(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the number of extremum distances; exception NotDone is raised if IsDone returns false.</para>
        /// </summary>
        public Int32 NbExt()
        {
            int __result0 = Module1.amms(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Computes whether segments are parallel; indicates that there is no unique solution.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsParallel()
        {
            bool __result0 = Module1.ammr(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the value of the first extremum distance.</para>
        /// </summary>
        public Double SquareDistance()
        {
            // The fixed index 1 selects the first extremum; results are numbered from 1.
            double __result0 = Module1.ammq(_NativeInstance, 1);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the value of the &lt;N&gt;th extremum distance.</para>
        /// </summary>
        /// <param name="N">number of the extrema point to return</param>
        public Double SquareDistance(Int32 N)
        {
            // N uses the same 1-based numbering as Points.
            double __result0 = Module1.ammq(_NativeInstance, N);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns all the informations about the &lt;N&gt;th resulting point</para>
        /// </summary>
        /// <param name="N">number of the extrema point to return</param>
        /// <param name="P1">extrema point</param>
        /// <param name="P2">extrema point</param>
        public void Points(Int32 N, Extrema_POnCurv2d P1, Extrema_POnCurv2d P2)
        {
            // N uses the same 1-based numbering as SquareDistance(N).
            Module1.ammp(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Sets single-solution mode to prevent multi-distance search. FALSE is default.</para>
        /// </summary>
        /// <param name="theSingleSolutionFlag">single-solution mode flag</param>
        public void SetSingleSolutionFlag([MarshalAs(UnmanagedType.U1)] Boolean theSingleSolutionFlag)
        {
            // Set this before Perform so that it affects the search.
            Module1.ammn(_NativeInstance, theSingleSolutionFlag);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns flag of single-solution mode.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean GetSingleSolutionFlag()
        {
            bool __result0 = Module1.ammm(_NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }
    }
}

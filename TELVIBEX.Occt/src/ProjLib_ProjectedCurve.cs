namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// Represents a curve resulting from the projection of a 3D curve on a surface.
    /// </summary>
    /// <remarks>
    /// <para>The projection from the curve to the 2d curve is a law of the same parameter.</para>
    /// <para>If the 3d Curve is a C1 or C2 curve,the projection on the surface may be discontinuous.</para>
    /// </remarks>
    public sealed partial class ProjLib_ProjectedCurve : Adaptor2d_Curve2d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ProjLib_ProjectedCurve(global::ProjLib_ProjectedCurve* nativeInstance) : base((global::Adaptor2d_Curve2d*)nativeInstance)
        {
        }

        public unsafe global::ProjLib_ProjectedCurve* NativeInstance
        {
            get
            {
                return ((global::ProjLib_ProjectedCurve*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Load  Algorithm ยง BuildCurve3d: This method is only called inside constructor method as an object Builder.
        /// </summary>
        /// <param name="Tolerance">                      3D Tolerance</param>
        public unsafe void Load(double Tolerance)
        {
            // Forwards the 3D tolerance to the native algorithm.
            global::Module1.ProjLib_ProjectedCurve_Load(((global::ProjLib_ProjectedCurve*)(this._NativeInstance)), Tolerance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The minimum and maximum degree are forwarded unchanged; this wrapper does not check that
        /// theDegMin is at most theDegMax.
        /// </summary>
        public unsafe void SetDegree(int theDegMin, int theDegMax)
        {
            global::Module1.ProjLib_ProjectedCurve_SetDegree(((global::ProjLib_ProjectedCurve*)(this._NativeInstance)), theDegMin, theDegMax);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Forwarded unchanged, with no check against zero or negative counts.
        /// </summary>
        public unsafe void SetMaxSegments(int theMaxSegments)
        {
            global::Module1.ProjLib_ProjectedCurve_SetMaxSegments(((global::ProjLib_ProjectedCurve*)(this._NativeInstance)), theMaxSegments);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Forwarded unchanged; this wrapper makes no range check.
        /// </summary>
        public unsafe void SetMaxDist(double theMaxDist)
        {
            global::Module1.ProjLib_ProjectedCurve_SetMaxDist(((global::ProjLib_ProjectedCurve*)(this._NativeInstance)), theMaxDist);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Return the approximation tolerance achieved in 3d
        /// </summary>
        public unsafe double GetTolerance()
        {
            // Value reported by the native algorithm after the approximation has run.
            double ret = global::Module1.ProjLib_ProjectedCurve_GetTolerance(((global::ProjLib_ProjectedCurve*)(this._NativeInstance)));
            GC.KeepAlive(this);
            return ret;
        }
        
        public static unsafe ProjLib_ProjectedCurve CreateDowncasted(global::ProjLib_ProjectedCurve* instance)
        {
            return new global::TELVIBEX.Occt.ProjLib_ProjectedCurve(instance);
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Criterion repartition
    /// ---------------------
    /// Approximation repartition is condition on the following
    /// criterion: |C(t) - S(u(t), v(t))|
    /// Here : - t is a parameter of 3d curve C
    ///        - u, v are parameters on a surface S
    /// </summary>  
    public sealed unsafe partial class ProjLib_CompProjectedCurve : Adaptor2d_Curve2d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ProjLib_CompProjectedCurve(global::ProjLib_CompProjectedCurve* nativeInstance) : base((global::Adaptor2d_Curve2d*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base class pointer; it is valid only while the wrapper still holds a
        /// native object.
        /// </summary>
        public global::ProjLib_CompProjectedCurve* NativeInstance
        {
            get { return (global::ProjLib_CompProjectedCurve*)_NativeInstance; }
        }

        /// <summary>
        /// Initializes  calculations,  but does  not
        /// compute.
        /// </summary>  
        public void Init()
        {
            // Only prepares the computation; Perform does the approximation itself.
            Methods.ProjLib_CompProjectedCurve_Init((global::ProjLib_CompProjectedCurve*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Computes  the  set of polynomial  curves  approximating  the
        /// polar curve.
        /// </summary>  
        public void Perform()
        {
            Methods.ProjLib_CompProjectedCurve_Perform((global::ProjLib_CompProjectedCurve*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets tolerance.
        /// </summary>  
        public void SetTol3d(double theTol3d)
        {
            // The tolerance reaches native code unchanged, with no range check here.
            Methods.ProjLib_CompProjectedCurve_SetTol3d((global::ProjLib_CompProjectedCurve*)_NativeInstance, theTol3d);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets continuity.
        /// </summary>  
        public void SetContinuity(GeomAbs_Shape theContinuity)
        {
            Methods.ProjLib_CompProjectedCurve_SetContinuity((global::ProjLib_CompProjectedCurve*)_NativeInstance, (global::GeomAbs_Shape)theContinuity);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets max degree.
        /// </summary>  
        public void SetMaxDegree(int theMaxDegree)
        {
            // Degree and segment limits pass through unchecked and are applied by the native
            // algorithm.
            Methods.ProjLib_CompProjectedCurve_SetMaxDegree((global::ProjLib_CompProjectedCurve*)_NativeInstance, theMaxDegree);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets max number of segments.
        /// </summary>  
        public void SetMaxSeg(int theMaxSeg)
        {
            Methods.ProjLib_CompProjectedCurve_SetMaxSeg((global::ProjLib_CompProjectedCurve*)_NativeInstance, theMaxSeg);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets flag that defines if 2d curve should be computed.
        /// </summary>  
        public void SetProj2d([MarshalAsAttribute(UnmanagedType.U1)] bool theProj2d)
        {
            // The bool is marshalled as one byte, which matches the flag byte read back by
            // GetProj2d.
            Methods.ProjLib_CompProjectedCurve_SetProj2d((global::ProjLib_CompProjectedCurve*)_NativeInstance, theProj2d);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets flag that defines if 3d curve should be computed.
        /// </summary>  
        public void SetProj3d([MarshalAsAttribute(UnmanagedType.U1)] bool theProj3d)
        {
            Methods.ProjLib_CompProjectedCurve_SetProj3d((global::ProjLib_CompProjectedCurve*)_NativeInstance, theProj3d);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// the number of polynomial  intervals
        /// Another methodes are used to obtain approximation for each interval.
        /// </summary>  
        public int NbCurves()
        {
            // The index arguments of the queries below select one of these intervals.
            var __ret = Methods.ProjLib_CompProjectedCurve_NbCurves((global::ProjLib_CompProjectedCurve*)_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns distance between the curve calculated by using the
        /// parameters u, v on surface and Index-th approximation
        /// </summary>  
        public double MaxDistance(int Index)
        {
            // Index is passed to native code without a range check here.
            var __ret = Methods.ProjLib_CompProjectedCurve_MaxDistance((global::ProjLib_CompProjectedCurve*)_NativeInstance, Index);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns true, if the result is BSpline of degree 0. It
        /// means that the result is point.
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool ResultIsPoint(int theIndex)
        {
            var __ret = Methods.ProjLib_CompProjectedCurve_ResultIsPoint((global::ProjLib_CompProjectedCurve*)_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns actual approximation error of 2d curve
        /// </summary>  
        public double GetResult2dUApproxError(int theIndex)
        {
            var __ret = Methods.ProjLib_CompProjectedCurve_GetResult2dUApproxError((global::ProjLib_CompProjectedCurve*)_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns actual approximation error of 2d curve
        /// </summary>  
        public double GetResult2dVApproxError(int theIndex)
        {
            var __ret = Methods.ProjLib_CompProjectedCurve_GetResult2dVApproxError((global::ProjLib_CompProjectedCurve*)_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns actual approximation error of 3d curve
        /// </summary>  
        public double GetResult3dApproxError(int theIndex)
        {
            var __ret = Methods.ProjLib_CompProjectedCurve_GetResult3dApproxError((global::ProjLib_CompProjectedCurve*)_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns true if we should check 2d results
        /// if the correspondent directive is asked
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool GetProj2d()
        {
            // Reads the flag byte at offset 68 directly instead of calling native code, so this
            // offset must match the native class layout; any non-zero byte counts as true.
            var __ret = *(byte*)((nint)_NativeInstance + 68) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns true if we should check 3d results
        /// if the correspondent directive is asked
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool GetProj3d()
        {
            // The 3d flag is the byte right after the 2d flag, at offset 69.
            var __ret = *(byte*)((nint)_NativeInstance + 69) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps an existing native pointer; no native object is created.
        /// </summary>
        public static ProjLib_CompProjectedCurve CreateDowncasted(global::ProjLib_CompProjectedCurve* instance)
        {
            return new ProjLib_CompProjectedCurve(instance);
        }
    }
}

/*
 * Forwards calls to a native converter that takes 3d Bezier pole arrays and produces BSpline data.
 * AddCurve passes each poles array in and Perform triggers the native work. Degree, NbPoles,
 * NbKnots, Poles and KnotsAndMults then read the results through the stored pointer. No call order
 * is enforced on the managed side.
 */
namespace TELVIBEX.Occt
{
    using System;

    public sealed unsafe class Convert_CompBezierCurvesToBSplineCurve : CompBezierCurvesBase
    {
        /// <summary>
        /// Borrowing constructor: the base is told not to free this pointer on disposal.
        /// </summary>
        public unsafe Convert_CompBezierCurvesToBSplineCurve(global::Convert_CompBezierCurvesToBSplineCurve* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owning constructor: disposal will run the native destroy and deallocate on this pointer.
        /// </summary>
        public unsafe Convert_CompBezierCurvesToBSplineCurve(void* nativeInstance) : base((global::Convert_CompBezierCurvesToBSplineCurve*)nativeInstance, true)
        {
        }

        public unsafe global::Convert_CompBezierCurvesToBSplineCurve* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        public unsafe void AddCurve(TELVIBEX.Occt.TColgp_Array1OfPnt Poles)
        {
            global::Module1.Convert_CompBezierCurvesToBSplineCurve_AddCurve(this._NativeInstance, Poles.NativeInstance);
            // Holding this wrapper alive until the call returns stops the finalizer from releasing
            // the converter mid-call.
            GC.KeepAlive(this);
        }

        public unsafe void Perform()
        {
            global::Module1.Convert_CompBezierCurvesToBSplineCurve_Perform(this._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int Degree()
        {
            int __ret = global::Module1.Convert_CompBezierCurvesToBSplineCurve_Degree(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbPoles()
        {
            int __ret = global::Module1.Convert_CompBezierCurvesToBSplineCurve_NbPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Fills the supplied array rather than allocating one; use NbPoles to size it.
        /// </summary>
        public unsafe void Poles(TELVIBEX.Occt.TColgp_Array1OfPnt Poles)
        {
            global::Module1.Convert_CompBezierCurvesToBSplineCurve_Poles(this._NativeInstance, Poles.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int NbKnots()
        {
            int __ret = global::Module1.Convert_CompBezierCurvesToBSplineCurve_NbKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Fills both supplied arrays in one native call; NbKnots gives the number of knots to
        /// expect.
        /// </summary>
        public unsafe void KnotsAndMults(TELVIBEX.Occt.TColStd_Array1OfReal Knots, TELVIBEX.Occt.TColStd_Array1OfInteger Mults)
        {
            global::Module1.Convert_CompBezierCurvesToBSplineCurve_KnotsAndMults(this._NativeInstance, Knots.NativeInstance, Mults.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

/*
 * Forwards calls to a native converter that takes 2d Bezier pole arrays and produces BSpline data.
 * Poles arrays go in through AddCurve, Perform is invoked, and Degree, NbPoles, NbKnots, Poles and
 * KnotsAndMults read values back. Each call passes the stored pointer to a Module1 function. The
 * wrapper itself does not check that Perform ran before the readers.
 */
namespace TELVIBEX.Occt
{
    using System;

    public sealed unsafe class Convert_CompBezierCurves2dToBSplineCurve2d : CompBezierCurves2dBase
    {
        /// <summary>
        /// A typed pointer selects this overload, which borrows: disposal leaves the native
        /// converter alive.
        /// </summary>
        public unsafe Convert_CompBezierCurves2dToBSplineCurve2d(global::Convert_CompBezierCurves2dToBSplineCurve2d* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// A void pointer selects this overload, which takes ownership; disposal destroys and
        /// deallocates the converter.
        /// </summary>
        public unsafe Convert_CompBezierCurves2dToBSplineCurve2d(void* nativeInstance) : base((global::Convert_CompBezierCurves2dToBSplineCurve2d*)nativeInstance, true)
        {
        }

        public unsafe global::Convert_CompBezierCurves2dToBSplineCurve2d* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        public unsafe void AddCurve(TELVIBEX.Occt.TColgp_Array1OfPnt2d Poles)
        {
            global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_AddCurve(this._NativeInstance, Poles.NativeInstance);
            // KeepAlive keeps the finalizer from freeing the native converter while the native
            // call is still using it.
            GC.KeepAlive(this);
        }

        public unsafe void Perform()
        {
            global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_Perform(this._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int Degree()
        {
            int __ret = global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_Degree(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbPoles()
        {
            int __ret = global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_NbPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Writes into the caller's array instead of returning one; NbPoles gives the count to size
        /// it by.
        /// </summary>
        public unsafe void Poles(TELVIBEX.Occt.TColgp_Array1OfPnt2d Poles)
        {
            global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_Poles(this._NativeInstance, Poles.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int NbKnots()
        {
            int __ret = global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_NbKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Knots and multiplicities are written together into two caller-supplied arrays; NbKnots
        /// reports how many entries there are.
        /// </summary>
        public unsafe void KnotsAndMults(TELVIBEX.Occt.TColStd_Array1OfReal Knots, TELVIBEX.Occt.TColStd_Array1OfInteger Mults)
        {
            global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_KnotsAndMults(this._NativeInstance, Knots.NativeInstance, Mults.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

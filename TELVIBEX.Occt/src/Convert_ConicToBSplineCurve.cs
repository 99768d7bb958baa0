/*
 * Reads back the result of a native conic-to-BSpline conversion. It reports the degree, pole and
 * knot counts, whether the curve is periodic, and per-index weights, knots and multiplicities.
 * Each method forwards the pointer held by the base class to Module1 and keeps the wrapper alive
 * for the call. The circle and ellipse wrappers derive from it and only add typed pointer views.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe class Convert_ConicToBSplineCurve : ConicToBSplineCurveBase
    {
        /// <summary>
        /// Used by derived wrappers; it reaches the base's Uninitialized path, so the instance has
        /// no native object.
        /// </summary>
        protected Convert_ConicToBSplineCurve() { }

        /// <summary>
        /// Borrows the pointer; disposal does not free it.
        /// </summary>
        public unsafe Convert_ConicToBSplineCurve(global::Convert_ConicToBSplineCurve* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Adopts the pointer; disposal destroys and deallocates it.
        /// </summary>
        public unsafe Convert_ConicToBSplineCurve(void* nativeInstance) : base((global::Convert_ConicToBSplineCurve*)nativeInstance, true)
        {
        }

        public unsafe global::Convert_ConicToBSplineCurve* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        public unsafe int Degree()
        {
            int __ret = global::Module1.Convert_ConicToBSplineCurve_Degree(this._NativeInstance);
            // KeepAlive ensures the finalizer cannot free the converter before the native call has
            // returned.
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbPoles()
        {
            int __ret = global::Module1.Convert_ConicToBSplineCurve_NbPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbKnots()
        {
            int __ret = global::Module1.Convert_ConicToBSplineCurve_NbKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsPeriodic()
        {
            bool __ret = global::Module1.Convert_ConicToBSplineCurve_IsPeriodic(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Index is forwarded with no managed-side range check.
        /// </summary>
        public unsafe double Weight(int Index)
        {
            double __ret = global::Module1.Convert_ConicToBSplineCurve_Weight(this._NativeInstance, Index);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe double Knot(int Index)
        {
            double __ret = global::Module1.Convert_ConicToBSplineCurve_Knot(this._NativeInstance, Index);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Like Weight and Knot, the index goes to the native side unchecked.
        /// </summary>
        public unsafe int Multiplicity(int Index)
        {
            int __ret = global::Module1.Convert_ConicToBSplineCurve_Multiplicity(this._NativeInstance, Index);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}

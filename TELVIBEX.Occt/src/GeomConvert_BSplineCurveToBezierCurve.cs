/*
 * Forwards knot and arc-count queries for a native GeomConvert_BSplineCurveToBezierCurve to
 * Module1, using the pointer held by BezierConversionCurveHandle.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_BSplineCurveToBezierCurve : BezierConversionCurveHandle
    {

        /// <summary>
        /// The ref overload wraps existing storage with deleteOnFinalize false; the pointer
        /// overload below passes true and owns the object.
        /// </summary>
        public GeomConvert_BSplineCurveToBezierCurve(ref global::GeomConvert_BSplineCurveToBezierCurve nativeInstance) : base((global::GeomConvert_BSplineCurveToBezierCurve*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public GeomConvert_BSplineCurveToBezierCurve(global::GeomConvert_BSplineCurveToBezierCurve* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_BSplineCurveToBezierCurve* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public void Knots(TColStd_Array1OfReal TKnots)
        {
            // TKnots must be non-null, since its NativeInstance is read first.
            Module1.anzs(_NativeInstance, TKnots.NativeInstance);
            GC.KeepAlive(this);
        }

        public int NbArcs()
        {
            var ___ret = Module1.anzr(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }
    }
}

/*
 * Thin wrapper over a native GeomConvert_CompCurveToBSplineCurve whose only operation, Clear,
 * forwards to Module1.anza.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_CompCurveToBSplineCurve : CompCurveHandle
    {

        public GeomConvert_CompCurveToBSplineCurve(ref global::GeomConvert_CompCurveToBSplineCurve nativeInstance) : base((global::GeomConvert_CompCurveToBSplineCurve*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// This overload owns the object and deletes it on disposal; the ref overload above does
        /// not.
        /// </summary>
        public GeomConvert_CompCurveToBSplineCurve(global::GeomConvert_CompCurveToBSplineCurve* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_CompCurveToBSplineCurve* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public void Clear()
        {
            // GC.KeepAlive keeps the finalizer from releasing the object during the call.
            Module1.anza(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

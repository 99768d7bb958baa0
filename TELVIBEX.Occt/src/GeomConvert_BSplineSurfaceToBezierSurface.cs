/*
 * Reports the U and V knots and patch counts of a native GeomConvert_BSplineSurfaceToBezierSurface
 * through Module1 calls. Its constructors and NativeInstance are internal, so code outside this
 * assembly can call the queries but cannot create an instance from a pointer or read that pointer.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed partial class GeomConvert_BSplineSurfaceToBezierSurface : BezierSurfaceConversionHandle
    {

        /// <summary>
        /// Borrows: deleteOnFinalize is false, so this wrapper never deletes the referenced object.
        /// </summary>
        internal GeomConvert_BSplineSurfaceToBezierSurface(ref global::GeomConvert_BSplineSurfaceToBezierSurface nativeInstance) : base((global::GeomConvert_BSplineSurfaceToBezierSurface*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        internal GeomConvert_BSplineSurfaceToBezierSurface(global::GeomConvert_BSplineSurfaceToBezierSurface* nativeInstance) : base(nativeInstance, true)
        {
        }

        internal global::GeomConvert_BSplineSurfaceToBezierSurface* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public void UKnots(TColStd_Array1OfReal TKnots)
        {
            // TKnots must be non-null; VKnots has the same requirement.
            Module1.anzi(_NativeInstance, TKnots.NativeInstance);
            GC.KeepAlive(this);
        }

        public void VKnots(TColStd_Array1OfReal TKnots)
        {
            Module1.anzh(_NativeInstance, TKnots.NativeInstance);
            GC.KeepAlive(this);
        }

        public int NbUPatches()
        {
            var ___ret = Module1.anzg(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public int NbVPatches()
        {
            var ___ret = Module1.anzf(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }
    }
}

/*
 * Reads and writes fields of a native GeomConvert_CurveToAnaCurve directly at fixed byte offsets
 * instead of calling Module1. These accessors therefore depend on the native object's memory
 * layout matching those offsets.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_CurveToAnaCurve : CurveAnaConversionHandle
    {

        public GeomConvert_CurveToAnaCurve(ref global::GeomConvert_CurveToAnaCurve nativeInstance) : base((global::GeomConvert_CurveToAnaCurve*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public GeomConvert_CurveToAnaCurve(global::GeomConvert_CurveToAnaCurve* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_CurveToAnaCurve* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public double Gap()
        {
            // No native call is made; the value is whatever the native object last stored at
            // offset 8.
            var ___ret = *(double*)((byte*)_NativeInstance + 8);
            GC.KeepAlive(this);
            return ___ret;
        }

        public GeomConvert_ConvType GetConvType()
        {
            // The int at offset 16 is cast to the enum without a range check, so an undefined
            // value comes back as a bare number.
            var ___ret = (GeomConvert_ConvType)(*(int*)((byte*)_NativeInstance + 16));
            GC.KeepAlive(this);
            return ___ret;
        }

        public void SetConvType(GeomConvert_ConvType theConvType)
        {
            *(int*)((byte*)_NativeInstance + 16) = (int)theConvType;
            GC.KeepAlive(this);
        }

        public GeomAbs_CurveType GetTarget()
        {
            var ___ret = (GeomAbs_CurveType)(*(int*)((byte*)_NativeInstance + 20));
            GC.KeepAlive(this);
            return ___ret;
        }

        /// <summary>
        /// Writes any value of theTarget as an int at offset 20, and GetTarget reads the same slot
        /// back.
        /// </summary>
        public void SetTarget(GeomAbs_CurveType theTarget)
        {
            *(int*)((byte*)_NativeInstance + 20) = (int)theTarget;
            GC.KeepAlive(this);
        }
    }
}

/*
 * Answers split-count and split-value queries on a native GeomConvert_BSplineCurveKnotSplitting
 * through Module1 calls. Each call is followed by GC.KeepAlive, so the finalizer cannot release
 * the object while native code still uses it.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_BSplineCurveKnotSplitting : KnotSplittingCurveHandle
    {

        public GeomConvert_BSplineCurveKnotSplitting(ref global::GeomConvert_BSplineCurveKnotSplitting nativeInstance) : base((global::GeomConvert_BSplineCurveKnotSplitting*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public GeomConvert_BSplineCurveKnotSplitting(global::GeomConvert_BSplineCurveKnotSplitting* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_BSplineCurveKnotSplitting* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public int NbSplits()
        {
            var ___ret = Module1.anzx(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public void Splitting(TColStd_Array1OfInteger SplitValues)
        {
            // SplitValues must be non-null, because its NativeInstance is read before the call.
            Module1.anzw(_NativeInstance, SplitValues.NativeInstance);
            GC.KeepAlive(this);
        }

        public int SplitValue(int Index)
        {
            // Index goes to native code unchanged, with no range check here.
            var ___ret = Module1.anzv(_NativeInstance, Index);
            GC.KeepAlive(this);
            return ___ret;
        }
    }
}

/*
 * Queries a native GeomConvert_BSplineSurfaceKnotSplitting in its U and V directions separately.
 * Each method passes _NativeInstance and any argument straight to a Module1 function, then calls
 * GC.KeepAlive so the object outlives the call.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_BSplineSurfaceKnotSplitting : KnotSplittingSurfaceHandle
    {

        /// <summary>
        /// Borrowing overload: disposal only drops the pointer and leaves the storage to its owner.
        /// </summary>
        public GeomConvert_BSplineSurfaceKnotSplitting(ref global::GeomConvert_BSplineSurfaceKnotSplitting nativeInstance) : base((global::GeomConvert_BSplineSurfaceKnotSplitting*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public GeomConvert_BSplineSurfaceKnotSplitting(global::GeomConvert_BSplineSurfaceKnotSplitting* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_BSplineSurfaceKnotSplitting* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public int NbUSplits()
        {
            var ___ret = Module1.anzp(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public int NbVSplits()
        {
            var ___ret = Module1.anzo(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public void Splitting(TColStd_Array1OfInteger USplit, TColStd_Array1OfInteger VSplit)
        {
            // Both arrays must be non-null, as both NativeInstance properties are read before the
            // native call.
            Module1.anzn(_NativeInstance, USplit.NativeInstance, VSplit.NativeInstance);
            GC.KeepAlive(this);
        }

        public int USplitValue(int UIndex)
        {
            // UIndex is forwarded unchecked; VSplitValue does the same with VIndex.
            var ___ret = Module1.anzm(_NativeInstance, UIndex);
            GC.KeepAlive(this);
            return ___ret;
        }

        public int VSplitValue(int VIndex)
        {
            var ___ret = Module1.anzl(_NativeInstance, VIndex);
            GC.KeepAlive(this);
            return ___ret;
        }
    }
}

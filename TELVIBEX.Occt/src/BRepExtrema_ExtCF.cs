/*
 * Wraps a native BRepExtrema_ExtCF object for managed callers. Initialize or Perform passes an
 * edge's and a face's native pointers to Module1, and the query methods then read results back
 * from that same native object. Some queries go through Module1 calls and others read straight
 * from fixed byte offsets. NativeExtCFBase holds the pointer and decides whether it is freed.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_ExtCF : NativeExtCFBase
    {
        /// <summary>
        /// Borrows the caller's native struct by address with deleteOnFinalize false, so disposing
        /// this wrapper never frees it; the struct must stay alive and in place for as long as the
        /// wrapper is used.
        /// </summary>
        public BRepExtrema_ExtCF(ref global::BRepExtrema_ExtCF nativeInstance) : base((global::BRepExtrema_ExtCF*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_ExtCF(global::BRepExtrema_ExtCF* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_ExtCF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void Initialize(TopoDS_Edge E, TopoDS_Face F)
        {
            Module1.akxc(_NativeInstance, E.NativeInstance, F.NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so its finalizer cannot
            // release _NativeInstance in the middle of the call.
            GC.KeepAlive((Object)this);
            return;
        }

        public void Perform(TopoDS_Edge E, TopoDS_Face F)
        {
            Module1.akxb(_NativeInstance, E.NativeInstance, F.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsDone()
        {
            Boolean result;
            // The same address is reinterpreted as an Extrema_ExtCS pointer for this call; no
            // second native object is involved.
            result = Module1.akxa((global::Extrema_ExtCS*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Int32 NbExt()
        {
            Int32 result;
            result = *(Int32*)((IntPtr)_NativeInstance + 208);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double SquareDistance(Int32 N)
        {
            Double result;
            // Passes the address of a field at a fixed offset, together with N unchecked, to
            // Module1.akwz and dereferences the Double pointer it returns.
            result = *Module1.akwz((global::NativeDoublePtr*)((IntPtr)_NativeInstance + 184), N);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Boolean IsParallel()
        {
            Boolean result;
            result = Module1.akwy((global::Extrema_ExtCS*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double ParameterOnEdge(Int32 N)
        {
            Double result;
            result = *(Double*)Module1.akwx((global::NativeDoubleArray*)((IntPtr)_NativeInstance + 240), N);
            GC.KeepAlive((Object)this);
            return result;
        }
    }
}

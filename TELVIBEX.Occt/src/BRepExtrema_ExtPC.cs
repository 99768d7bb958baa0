/*
 * Wraps a native BRepExtrema_ExtPC object. Initialize passes an edge and Perform passes a vertex
 * to Module1. Each result query goes through a Module1 call that receives the native pointer
 * reinterpreted as Extrema_ExtPC, with the index N passed through unchecked. Unlike the other
 * extrema wrappers here, no result is read straight from a memory offset.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_ExtPC : NativeExtPCBase
    {
        /// <summary>
        /// Borrowed pointer: deleteOnFinalize is false, so NativeExtPCBase clears the pointer on
        /// Dispose but never frees it.
        /// </summary>
        public BRepExtrema_ExtPC(ref global::BRepExtrema_ExtPC nativeInstance) : base((global::BRepExtrema_ExtPC*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_ExtPC(global::BRepExtrema_ExtPC* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_ExtPC* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void Initialize(TopoDS_Edge E)
        {
            Module1.akwr(_NativeInstance, E.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public void Perform(TopoDS_Vertex V)
        {
            Module1.akwq(_NativeInstance, V.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsDone()
        {
            Boolean result;
            result = Module1.akwp((global::Extrema_ExtPC*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Int32 NbExt()
        {
            Int32 result;
            result = Module1.akwo((global::Extrema_ExtPC*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Boolean IsMin(Int32 N)
        {
            Boolean result;
            // GC.KeepAlive keeps the wrapper alive through the native call, so its finalizer
            // cannot release the object being queried.
            result = Module1.akwn((global::Extrema_ExtPC*)_NativeInstance, N);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double SquareDistance(Int32 N)
        {
            Double result;
            result = Module1.akwm((global::Extrema_ExtPC*)_NativeInstance, N);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double Parameter(Int32 N)
        {
            Double result;
            // Module1.akwl returns a pointer that is cast to Double* and dereferenced, so the
            // value is copied out before this method returns.
            result = *(Double*)Module1.akwl((global::Extrema_ExtPC*)_NativeInstance, N);
            GC.KeepAlive((Object)this);
            return result;
        }
    }
}

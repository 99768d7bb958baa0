/*
 * Wraps a native BRepExtrema_ExtFF object. Perform hands two faces' native pointers to Module1 and
 * Initialize hands one; the query methods then read results from that same native object.
 * NativeExtFFBase owns the pointer and its release.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_ExtFF : NativeExtFFBase
    {
        public BRepExtrema_ExtFF(ref global::BRepExtrema_ExtFF nativeInstance) : base((global::BRepExtrema_ExtFF*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        /// <summary>
        /// Takes ownership: deleteOnFinalize true makes Dispose or the finalizer release this
        /// pointer, so it must not be freed anywhere else.
        /// </summary>
        public BRepExtrema_ExtFF(global::BRepExtrema_ExtFF* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_ExtFF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void Initialize(TopoDS_Face F2)
        {
            Module1.akwv(_NativeInstance, F2.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public void Perform(TopoDS_Face F1, TopoDS_Face F2)
        {
            Module1.akwu(_NativeInstance, F1.NativeInstance, F2.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsDone()
        {
            Boolean result;
            // Reinterprets the same address as Extrema_ExtSS for this call; IsParallel below does
            // the same.
            result = Module1.akwt((global::Extrema_ExtSS*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Boolean IsParallel()
        {
            Boolean result;
            result = Module1.akws((global::Extrema_ExtSS*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Int32 NbExt()
        {
            Int32 result;
            // NbExt reads an Int32 at a fixed byte offset instead of calling native code, so its
            // result depends only on the native field layout.
            result = *(Int32*)((IntPtr)_NativeInstance + 224);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double SquareDistance(Int32 N)
        {
            Double result;
            result = *Module1.akwz((global::NativeDoublePtr*)((IntPtr)_NativeInstance + 200), N);
            GC.KeepAlive((Object)this);
            return result;
        }
    }
}

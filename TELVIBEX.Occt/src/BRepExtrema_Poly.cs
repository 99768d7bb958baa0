/*
 * Wraps a native BRepExtrema_Poly pointer and exposes it through NativeInstance without adding
 * operations. NativePolyBase frees the pointer on Dispose only when the wrapper owns it: the
 * pointer constructor sets ownership, and the ref constructor borrows.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_Poly : NativePolyBase
    {
        public BRepExtrema_Poly(ref global::BRepExtrema_Poly nativeInstance) : base((global::BRepExtrema_Poly*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_Poly(global::BRepExtrema_Poly* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_Poly* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}

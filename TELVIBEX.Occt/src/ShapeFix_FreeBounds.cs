/*
 * Exposes a native ShapeFix_FreeBounds without owning it. Both constructors pass false, so
 * disposal clears the pointer but never deletes the object.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ShapeFix_FreeBounds : FreeBoundsNativeBase
    {
        public ShapeFix_FreeBounds(global::ShapeFix_FreeBounds* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Unsafe.AsPointer does not pin, so the referenced struct must stay in place while this
        /// wrapper lives.
        /// </summary>
        public ShapeFix_FreeBounds(ref global::ShapeFix_FreeBounds nativeInstance) : base((global::ShapeFix_FreeBounds*)Unsafe.AsPointer(ref nativeInstance), false) { }

        public global::ShapeFix_FreeBounds* NativeInstance => _NativeInstance;

    }
}

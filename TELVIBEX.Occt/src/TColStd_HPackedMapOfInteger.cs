/*
 * Exposes a native integer-map holder whose pointer is passed unchanged to the Standard_Transient
 * base, and hands out its inner map through ChangeMap. The embedded map sits 8 bytes past the
 * holder's start.
 */
namespace TELVIBEX.Occt
{
    using cs = global::System;
    using cr = global::System.Runtime;
    using cri = global::System.Runtime.InteropServices;
    using ci = global::System.Runtime.CompilerServices;
    using csc = global::System.Collections.Generic;
    using scg = global::System.Collections.Generic;
    using cio = global::System.IO;
    public sealed unsafe class TColStd_HPackedMapOfInteger : Standard_Transient
    {
        public TColStd_HPackedMapOfInteger(ref global::TColStd_HPackedMapOfInteger nativeInstance) : base((global::Standard_Transient*) ci::Unsafe.AsPointer(ref nativeInstance))
        {
        }
        public TColStd_HPackedMapOfInteger(global::TColStd_HPackedMapOfInteger* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }
        public global::TColStd_HPackedMapOfInteger* NativeInstance
        {
            get
            {
                return (global::TColStd_HPackedMapOfInteger*) _NativeInstance;
            }
        }
        public TColStd_PackedMapOfInteger ChangeMap()
        {
            // The returned wrapper borrows the embedded map at offset 8 itself, so changes through
            // it reach this handle's map.
            global::TColStd_PackedMapOfInteger* map = (global::TColStd_PackedMapOfInteger*) ((nuint) _NativeInstance + 8u);
            // Keeps this wrapper reachable up to this point, so it cannot be finalized while the
            // derived address is still being used.
            global::System.GC.KeepAlive(this);
            return new TColStd_PackedMapOfInteger(ref *map);
        }
        /// <summary>
        /// Wraps the pointer as it is; no type check or offset adjustment happens.
        /// </summary>
        public static TColStd_HPackedMapOfInteger CreateDowncasted(global::TColStd_HPackedMapOfInteger* instance)
        {
            return new TColStd_HPackedMapOfInteger(instance);
        }
    }
}

namespace TELVIBEX.Occt
{
    using cs = global::System;
    using cr = global::System.Runtime;
    using cri = global::System.Runtime.InteropServices;
    using ci = global::System.Runtime.CompilerServices;
    using csc = global::System.Collections.Generic;
    using scg = global::System.Collections.Generic;
    using cio = global::System.IO;
    /// <summary>
    /// Shared handle whose native object holds a packed integer map at offset 8.
    /// </summary>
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
            global::TColStd_PackedMapOfInteger* copy = (global::TColStd_PackedMapOfInteger*) global::Module1.aipf(16u);
            if (copy != null)
            {
                *(int*) copy = 0;
                *(int*) ((nuint) copy + 4u) = 1;
                *(int*) ((nuint) copy + 8u) = 0;
                *(int*) ((nuint) copy + 12u) = 0;
            }
            // The returned wrapper holds a new 16-byte block, set up as in Assign and passed to
            // akyd together with the embedded map. It is not the embedded map's own address.
            global::Module1.akyd(copy, (global::TColStd_PackedMapOfInteger*) ((nuint) _NativeInstance + 8u));
            global::System.GC.KeepAlive(this);
            return copy == null ? null : new TColStd_PackedMapOfInteger(copy);
        }
        /// <summary>
        /// No type check is made, so the pointer must already refer to this native type.
        /// </summary>
        public static TColStd_HPackedMapOfInteger CreateDowncasted(global::TColStd_HPackedMapOfInteger* instance)
        {
            return new TColStd_HPackedMapOfInteger(instance);
        }
    }
}

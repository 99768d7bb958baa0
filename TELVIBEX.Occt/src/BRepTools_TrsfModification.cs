/*
 * Wraps a native BRepTools_TrsfModification and exposes its copy-mesh flag as a property. A native
 * call supplies the flag's address on each get and set, and the byte there is read or written
 * directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_TrsfModification : TELVIBEX.Occt.BRepTools_Modification
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepTools_TrsfModification(global::BRepTools_TrsfModification* nativeInstance) : base((global::BRepTools_Modification*)nativeInstance)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepTools_TrsfModification* NativeInstance
        {
            get
            {
                return (global::BRepTools_TrsfModification*)_NativeInstance;
            }
        }
        public unsafe bool IsCopyMesh
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Any nonzero byte at the returned address reads as true.
                var ret = *(byte*)NativeGetCopyMeshFlag((global::BRepTools_TrsfModification*)this.NativeInstance) != 0;
                System.GC.KeepAlive(this);
                return ret;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Writes through the same address the getter reads, so the change lands in the
                // native object.
                var opResult = (bool*)NativeGetCopyMeshFlag((global::BRepTools_TrsfModification*)this.NativeInstance);
                *opResult = value;
                System.GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Hides the base factory with new and wraps the pointer in a fresh wrapper on every call;
        /// per the constructor's summary, that wrapper owns the native instance.
        /// </summary>
        public new static unsafe BRepTools_TrsfModification CreateDowncasted(global::BRepTools_TrsfModification* instance)
        {
            var result = new BRepTools_TrsfModification(instance);
            return result;
        }
    }
}

/*
 * Thin wrapper over a native GeomAdaptor pointer. The ref constructor borrows a caller-owned
 * struct, and the pointer constructor gives NativeObjectBase11 ownership for release.
 */
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public sealed unsafe class GeomAdaptor : NativeObjectBase11
    {
        public GeomAdaptor(ref global::GeomAdaptor nativeInstance) : base((global::GeomAdaptor*) Unsafe.AsPointer(ref nativeInstance), false) { }

        public GeomAdaptor(global::GeomAdaptor* nativeInstance) : base(nativeInstance, true) { }

        public global::GeomAdaptor* NativeInstance => _NativeInstance;
    }
}

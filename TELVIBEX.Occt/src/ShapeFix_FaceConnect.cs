using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ShapeFix_FaceConnect : FaceConnectNativeBase
    {
        /// <summary>
        /// Borrowed pointer: this wrapper never deletes it.
        /// </summary>
        public ShapeFix_FaceConnect(global::ShapeFix_FaceConnect* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Unsafe.AsPointer does not pin. The referenced struct must not move while this wrapper,
        /// which borrows it and never deletes it, is alive.
        /// </summary>
        public ShapeFix_FaceConnect(ref global::ShapeFix_FaceConnect nativeInstance) : base((global::ShapeFix_FaceConnect*)Unsafe.AsPointer(ref nativeInstance), false) { }

        public global::ShapeFix_FaceConnect* NativeInstance => _NativeInstance;

        /// <summary>
        /// Adds a couple of faces to the pool if they are actually connected by means of theTolConnect.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Add(TopoDS_Face aFirst, TopoDS_Face aSecond)
        {
            var ret = Module1.aqgj(_NativeInstance, aFirst.NativeInstance, aSecond.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Clears pool of faces.
        /// </summary>
        public void Clear()
        {
            Module1.aqgh(_NativeInstance);
            GC.KeepAlive(this);
        }

    }
}

/*
 * Exposes a native item location pointer through a wrapper whose constructor picks ownership.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class TopLoc_ItemLocation : ItemLocationBase
    {
        /// <summary>
        /// Wrapping a ref does not take ownership; the pointer constructor below does, so releasing
        /// that wrapper deletes the native object.
        /// </summary>
        public TopLoc_ItemLocation(ref global::TopLoc_ItemLocation nativeInstance)
            : base((global::TopLoc_ItemLocation*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public TopLoc_ItemLocation(global::TopLoc_ItemLocation* nativeInstance)
            : base(nativeInstance, true)
        {
        }

        public global::TopLoc_ItemLocation* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}

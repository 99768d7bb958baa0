/*
 * Exposes a native list of presentable objects. Its size is read straight from native memory, and
 * Reverse goes through Module1.aivh. The nested Iterator borrows a native iterator pointer and
 * reports whether it still has an element.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class PrsMgr_ListOfPresentableObjects : NCollection_BaseList
    {
        public global::NativePresentableObjectList* NativeInstance
        {
            get { return ((global::NativePresentableObjectList*)_NativeInstance); }
        }
        public int Size()
        {
            // Reads a 32-bit count stored 16 bytes into the native list, without making a native
            // call.
            int __ret = *(int*)((nint)_NativeInstance + 16);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void Reverse()
        {
            Module1.aivh(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public sealed class Iterator : PresentableObjectIteratorBase
        {
            /// <summary>
            /// The one-argument form passes false, so the iterator does not free the native
            /// iterator on release.
            /// </summary>
            public Iterator(global::NativePresentableObjectIterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            public Iterator(global::NativePresentableObjectIterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public global::NativePresentableObjectIterator* NativeInstance
            {
                get { return _NativeInstance; }
            }
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // True while the first pointer-sized field of the native iterator is non-null. The
                // pointer is dereferenced here, so the iterator must not be disposed.
                if (*(void**)_NativeInstance != null)
                {
                    __ret = 1;
                }
                else
                {
                    __ret = 0;
                }
                global::System.GC.KeepAlive(this);
                return ((byte)(__ret)) != 0;
            }
        }
    }
}

/*
 * Exposes a native list of presentations with the same offset-based Size and the same Module1.aivh
 * Reverse call as the presentable-object list, plus an Iterator built on PresentationIteratorBase.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class PrsMgr_ListOfPresentations : NCollection_BaseList
    {
        public global::NativePresentationList* NativeInstance
        {
            get { return ((global::NativePresentationList*)_NativeInstance); }
        }
        public int Size()
        {
            // The count is an int at byte offset 16 of the native list, so the list must still
            // hold its pointer when this is called.
            int __ret = *(int*)((nint)_NativeInstance + 16);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void Reverse()
        {
            Module1.aivh(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public sealed class Iterator : PresentationIteratorBase
        {
            /// <summary>
            /// Borrowing form: release forgets the pointer but does not delete it.
            /// </summary>
            public Iterator(global::NativePresentationIterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            public Iterator(global::NativePresentationIterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public global::NativePresentationIterator* NativeInstance
            {
                get { return _NativeInstance; }
            }
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // A null first word in the native iterator means iteration has finished.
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

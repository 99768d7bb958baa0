/*
 * Views a native list of lights through the base list pointer. It reads the element count from
 * offset 16 and reverses the list in place through a native call. The nested Iterator wraps a
 * separate native iterator pointer whose ownership depends on the flag passed in. It reports
 * whether elements remain by testing the first int at that pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d_ListOfLight : NCollection_BaseList
    {
        public NativeLightList* NativeInstance
        {
            get { return (NativeLightList*)_NativeInstance; }
        }

        public int Size()
        {
            // Reads the count stored at offset 16 without any native call. An empty list yields 0.
            var __ret = *(int*)((byte*)_NativeInstance + 16);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reverse the list.
        /// </summary>
        public void Reverse()
        {
            NativeMethods.NCollection_BaseList_PReverse(_NativeInstance);
            GC.KeepAlive(this);
        }

        public sealed unsafe class Iterator : NativeLightIteratorBase
        {
            public Iterator(NativeLightIterator* nativeInstance)
                : base(nativeInstance, false)
            {
            }

            public Iterator(NativeLightIterator* nativeInstance, bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeLightIterator* NativeInstance
            {
                get { return _NativeInstance; }
            }

            /// <summary>
            /// Return true if there are more elements in the list.
            /// </summary>
            public bool More()
            {
                // A zero first field means the iteration is finished. Any other value means at
                // least one element remains.
                var __ret = *(int*)this.NativeInstance != 0;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

/*
 * Wraps a native driver factory list iterator. More returns true when the first int of the native
 * iterator is nonzero and false when it is 0. The one-argument constructor passes false as isNew
 * to the base, so new Iterator(p) never takes the two-argument overload's default of true.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_GraphicDriverFactoryList : NCollection_BaseList
    {
        public sealed unsafe class Iterator : NativeListBase2
        {
            public Iterator(global::NativeDriverFactoryIterator* nativeInstance) : base (nativeInstance, false)
            {
            }

            public Iterator(global::NativeDriverFactoryIterator* nativeInstance, bool isNew = true) : base (nativeInstance, isNew)
            {
            }

            public global::NativeDriverFactoryIterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                bool returnVal;
                // A zero first field is the only case that makes More return false.
                if (*(int*) _NativeInstance == 0)
                {
                    returnVal = false;
                }
                else
                {
                    returnVal = true;
                }
                GC.KeepAlive(this);
                return returnVal;
            }
        }
    }
}

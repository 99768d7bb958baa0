/*
 * A nested iterator that only holds a native indexed view map iterator pointer and returns it
 * through NativeInstance. A call with one argument binds to the constructor that passes isNew as
 * false.
 */
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_IndexedMapOfView : NativeViewMap
    {
        public sealed unsafe class Iterator : NativeViewMapIterator
        {
            public Iterator(global::NativeViewIndexedMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(global::NativeViewIndexedMap.Iterator* nativeInstance, bool isNew = true) : base(nativeInstance, isNew)
            {
            }

            public global::NativeViewIndexedMap.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
        }
    }
}

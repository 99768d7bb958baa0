using System;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe class BRepExtrema_MapOfIntegerPackedMapOfInteger : NativeMapBase5
    {
        public BRepExtrema_MapOfIntegerPackedMapOfInteger(NativeMap* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public BRepExtrema_MapOfIntegerPackedMapOfInteger(NativeMap* nativeInstance) : base(nativeInstance, true)
        {
        }


        /// <summary>
        /// Raw native pointer; it becomes null after Dispose, and calls made after that dereference
        /// null.
        /// </summary>
        public NativeMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// theOther is dereferenced before the call, so it may not be null.
        /// </summary>
        public void Exchange(BRepExtrema_MapOfIntegerPackedMapOfInteger theOther)
        {
            Module1.kcf((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Two calls to one native entry. First on this map with theOther, then on a newly
        /// allocated 32-byte map with the first call's result. The returned wrapper owns that new
        /// map, not this one.
        /// </summary>
        public BRepExtrema_MapOfIntegerPackedMapOfInteger Assign(BRepExtrema_MapOfIntegerPackedMapOfInteger theOther)
        {
            var __mem = (NativeMap*) Module1.aipf(32);
            var __ret = __mem != null ? Module1.qux(__mem) : null;
            var __native0 = theOther._NativeInstance;
            var __ret_1 = Module1.quv(_NativeInstance, __native0);
            Module1.quv(__ret, __ret_1);
            GC.KeepAlive(this);
            return __ret != null ? new BRepExtrema_MapOfIntegerPackedMapOfInteger(__ret) : null;
        }
        public void ReSize(int N)
        {
            Module1.qut(_NativeInstance, (int) N);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Reads the int at byte offset 20 of the native map; the offset must match the native
        /// layout.
        /// </summary>
        public int Size()
        {
            var __ret = (int) (*(int*)((byte*) _NativeInstance + 20));
            GC.KeepAlive(this);
            return __ret;
        }

        public sealed unsafe class Iterator : NativeMapIteratorBase5
        {
            public Iterator(NativeMap.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public Iterator(NativeMap.Iterator* nativeInstance) : base(nativeInstance, true)
            {
            }


            public NativeMap.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                // A nonzero int at byte offset 12 of the native iterator means a current entry
                // exists.
                var __ret = *(int*)((byte*) _NativeInstance + (12)) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            public void Next()
            {
                Module1.kcq((NCollection_BaseMap.Iterator*) _NativeInstance);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Allocates a 16-byte packed map and sets its four ints to 0, 1, 0 and 0 so it is
            /// initialized before the native call writes the current value into it.
            /// </summary>
            public TColStd_PackedMapOfInteger ChangeValue()
            {
                var r0 = (global::TColStd_PackedMapOfInteger*) Module1.aipf(16);
                global::TColStd_PackedMapOfInteger* ret1 = null;
                if (r0 != null)
                {
                    *(int*) r0 = 0;
                    *(int*)((byte*) r0 + 4) = 1;
                    *(int*)((byte*) r0 + 8) = 0;
                    *(int*)((byte*) r0 + 12) = 0;
                    ret1 = r0;
                }
                // If the allocation failed, ret1 stays null and null is returned instead of a
                // wrapper.
                var r2 = Module1.akvd(_NativeInstance);
                Module1.akyd( ret1, r2);
                GC.KeepAlive(this);
                var __ret = ret1 != null ? new TColStd_PackedMapOfInteger(ret1) : null;
                return __ret;
            }

            public int Key()
            {
                // Reads the key through the pointer returned for the current entry.
                var __ret = (int) (*Module1.akvc(_NativeInstance));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

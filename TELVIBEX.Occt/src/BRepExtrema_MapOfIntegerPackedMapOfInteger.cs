/*
 * Wraps a native integer-keyed map whose values are TColStd_PackedMapOfInteger, relying on
 * NativeMapBase5 for ownership and disposal. Size reads the element count straight from the native
 * map's memory, while Exchange, Assign and ReSize go through native calls. Iterator walks the
 * entries and yields each key and its packed map. The single-argument constructors pass true for
 * deleteOnFinalize, so the base class calls DeleteInstance when such a wrapper is disposed or
 * finalized.
 */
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


        public NativeMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// theOther must be non-null, since its native pointer is read directly. Both maps are
        /// handed to the native call viewed as NCollection_BaseMap.
        /// </summary>
        public void Exchange(BRepExtrema_MapOfIntegerPackedMapOfInteger theOther)
        {
            Module1.kcf((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns a new wrapper over a freshly allocated 32-byte native map, or null when that
        /// allocation yields null. The new map is built by qux and then receives, through a second
        /// quv call, what quv returned for this map and theOther. The returned wrapper uses the
        /// owning constructor.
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
        public int Size()
        {
            // The count is the int at byte offset 20 of the native map, so this depends on that
            // native layout.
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
                // An entry remains while the int at byte offset 12 of the native iterator is
                // non-zero.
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
            /// The packed map stored at the current entry, borrowed: changes through it reach the
            /// map being iterated, and disposing it leaves that map alone.
            /// </summary>
            public TColStd_PackedMapOfInteger ChangeValue()
            {
                var r2 = (global::TColStd_PackedMapOfInteger*) Module1.akvd(_NativeInstance);
                GC.KeepAlive(this);
                var __ret = r2 != null ? new TColStd_PackedMapOfInteger(ref *r2) : null;
                return __ret;
            }

            /// <summary>
            /// The native call yields a pointer to the key, which is dereferenced once, so the
            /// caller receives the int by value.
            /// </summary>
            public int Key()
            {
                var __ret = (int) (*Module1.akvc(_NativeInstance));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

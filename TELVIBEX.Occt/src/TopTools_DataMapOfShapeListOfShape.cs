/*
 * Wraps a native map from shapes to shape lists and forwards Exchange, Assign, ReSize, Bind, Bound
 * and UnBind to Module1 functions, passing _NativeInstance and the native pointers of the
 * arguments. After each call, GC.KeepAlive(this) keeps the wrapper, and with it the native map,
 * alive until the call returns. Ownership comes from ShapeListMapHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_DataMapOfShapeListOfShape : ShapeListMapHandle
    {
        /// <summary>
        /// Borrows the native map: with deleteOnFinalize false, releasing the wrapper leaves the
        /// map in place.
        /// </summary>
        public unsafe TopTools_DataMapOfShapeListOfShape(NativeShapeListDataMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe TopTools_DataMapOfShapeListOfShape(NativeShapeListDataMap* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe NativeShapeListDataMap* NativeInstance => _NativeInstance;

        public unsafe void Exchange(TopTools_DataMapOfShapeListOfShape theOther)
        {
            // The cast reinterprets both pointers as base maps, and theOther must not be null
            // because its field is read directly.
            Module1.ExchangeBaseMap((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe TopTools_DataMapOfShapeListOfShape? Assign(TopTools_DataMapOfShapeListOfShape theOther)
        {
            // If constructing the copy throws, the raw memory is freed and the exception rethrown;
            // a null allocation skips construction and leaves copy null.
            NativeShapeListDataMap* memory = (NativeShapeListDataMap*)Module1.AllocateMemory(32u);
            NativeShapeListDataMap* copy;
            try
            {
                copy = memory != null ? Module1.ConstructShapeListDataMap(memory) : null;
            }
            catch
            {
                Module1.FreeMemory(memory);
                throw;
            }
            // This map and theOther go to AssignShapeListDataMap first, and the pointer that call
            // returns becomes the source for a second call into the new copy.
            NativeShapeListDataMap* assigned = Module1.AssignShapeListDataMap(_NativeInstance, theOther._NativeInstance);
            Module1.AssignShapeListDataMap(copy, assigned);
            GC.KeepAlive(this);
            // The copy is wrapped with deleteOnFinalize true, so the wrapper frees it.
            return copy == null ? null : new TopTools_DataMapOfShapeListOfShape(copy, true);
        }

        public unsafe void ReSize(int N)
        {
            Module1.ReSizeShapeListDataMap(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public unsafe bool Bind(TopoDS_Shape theKey, TopoDS_ListOfShape theItem)
        {
            bool result = Module1.BindShapeListDataMap(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe TopoDS_ListOfShape? Bound(TopoDS_Shape theKey, TopoDS_ListOfShape theItem)
        {
            // A null return becomes a null result; otherwise the pointer is cast to the global
            // TopoDS_ListOfShape type and wrapped.
            NativeShapeList2* bound = Module1.BoundShapeListDataMap(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return bound == null ? null : new TopoDS_ListOfShape((global::TopoDS_ListOfShape*)bound);
        }

        public unsafe bool UnBind(TopoDS_Shape theKey)
        {
            bool result = Module1.UnBindShapeListDataMap(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Size()
        {
            // Read straight from native memory at byte offset 20 rather than through a call, so
            // the result depends on the native map's layout.
            int size = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public sealed class Iterator : ShapeListMapIteratorHandle
        {
            public unsafe Iterator(NativeShapeListDataMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(NativeShapeListDataMap.Iterator* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe NativeShapeListDataMap.Iterator* NativeInstance => _NativeInstance;

            public unsafe bool More()
            {
                // A nonzero int at byte offset 12 of the native iterator gives true; this also
                // depends on the native layout.
                bool more = *(int*)((byte*)_NativeInstance + 12) != 0;
                GC.KeepAlive(this);
                return more;
            }

            public unsafe void Next()
            {
                Module1.NextBaseMapIterator((NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }
}

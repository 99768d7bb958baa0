/*
 * Exposes a native map from shapes to integer lists to managed code. Most methods pass
 * _NativeInstance and the native pointers of their arguments to a Module1 function, then call
 * GC.KeepAlive so that finalization cannot release the native map while the call runs. Size, and
 * More on the nested Iterator, read native memory directly instead.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_DataMapOfShapeListOfInteger : HandleMapBase
    {
        public unsafe TopTools_DataMapOfShapeListOfInteger(HandleMapNative* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe TopTools_DataMapOfShapeListOfInteger(HandleMapNative* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe HandleMapNative* NativeInstance => _NativeInstance;

        public unsafe void Exchange(TopTools_DataMapOfShapeListOfInteger theOther)
        {
            Module1.ExchangeBaseMap((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe TopTools_DataMapOfShapeListOfInteger? Assign(TopTools_DataMapOfShapeListOfInteger theOther)
        {
            // Reserves storage for the copy. If construction throws, that storage is freed before
            // the exception propagates, and a null allocation leaves copy null.
            HandleMapNative* memory = (HandleMapNative*)Module1.AllocateMemory(32u);
            HandleMapNative* copy;
            try
            {
                copy = memory != null ? Module1.ConstructHandleMapNative(memory) : null;
            }
            catch
            {
                Module1.FreeMemory(memory);
                throw;
            }
            // AssignHandleMapNative runs first on this map with theOther. The pointer it returns
            // feeds a second call that targets the new copy, and only the copy is returned,
            // wrapped with ownership set.
            HandleMapNative* assigned = Module1.AssignHandleMapNative(_NativeInstance, theOther._NativeInstance);
            Module1.AssignHandleMapNative(copy, assigned);
            GC.KeepAlive(this);
            return copy == null ? null : new TopTools_DataMapOfShapeListOfInteger(copy, true);
        }

        public unsafe void ReSize(int N)
        {
            Module1.ReSizeHandleMapNative(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public unsafe bool Bind(TopoDS_Shape theKey, TColStd_ListOfInteger theItem)
        {
            bool result = Module1.BindHandleMapNative(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe TColStd_ListOfInteger? Bound(TopoDS_Shape theKey, TColStd_ListOfInteger theItem)
        {
            // A null pointer from the native call becomes a null result; otherwise the pointer is
            // cast to the global list type and wrapped.
            NativeIntegerListHandle* bound = Module1.BoundHandleMapNative(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return bound == null ? null : new TColStd_ListOfInteger((global::TColStd_ListOfInteger*)bound);
        }

        public unsafe bool UnBind(TopoDS_Shape theKey)
        {
            bool result = Module1.UnBindHandleMapNative(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Size()
        {
            // Reads a 32-bit int at byte offset 20 of the native map rather than calling native
            // code, so the result is right only while the native layout keeps that field there.
            int size = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public sealed class Iterator : HandleIteratorBase
        {
            public unsafe Iterator(HandleMapNative.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(HandleMapNative.Iterator* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe HandleMapNative.Iterator* NativeInstance => _NativeInstance;

            public unsafe bool More()
            {
                // Any nonzero int at byte offset 12 of the native iterator gives true; this also
                // depends on the native layout.
                bool more = *(int*)((byte*)_NativeInstance + 12) != 0;
                GC.KeepAlive(this);
                return more;
            }

            public unsafe void Next()
            {
                // The cast reinterprets the pointer, so NextBaseMapIterator can advance the native
                // iterator only if it is laid out as a base-map iterator.
                Module1.NextBaseMapIterator((NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }
}

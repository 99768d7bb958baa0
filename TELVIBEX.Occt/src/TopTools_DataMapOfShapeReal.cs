/*
 * Gives managed code a native map from shapes to doubles. Most operations pass _NativeInstance and
 * the key's native pointer to a Module1 function, then keep this wrapper alive with GC.KeepAlive.
 * Lookups dereference the returned pointer, so callers get a double value rather than a reference.
 * The nested Iterator reads or writes the current double through pointers that Module1 returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_DataMapOfShapeReal : ShapeRealMapHandle
    {
        /// <summary>
        /// Borrows the map; only the two-argument constructor with true lets ShapeRealMapHandle
        /// delete it on release.
        /// </summary>
        public unsafe TopTools_DataMapOfShapeReal(NativeShapeRealMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe TopTools_DataMapOfShapeReal(NativeShapeRealMap* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe NativeShapeRealMap* NativeInstance => _NativeInstance;

        public unsafe void Exchange(TopTools_DataMapOfShapeReal theOther)
        {
            Module1.ExchangeBaseMap((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe TopTools_DataMapOfShapeReal? Assign(TopTools_DataMapOfShapeReal theOther)
        {
            // A construction failure frees the raw memory before rethrowing; a null allocation
            // leaves copy null, and then null is returned.
            NativeShapeRealMap* memory = (NativeShapeRealMap*)Module1.AllocateMemory(32u);
            NativeShapeRealMap* copy;
            try
            {
                copy = memory != null ? Module1.ConstructShapeRealMap(memory) : null;
            }
            catch
            {
                Module1.FreeMemory(memory);
                throw;
            }
            // The pointer returned from assigning with this map and theOther is assigned into the
            // copy, and the copy is wrapped as owned.
            NativeShapeRealMap* assigned = Module1.AssignShapeRealMap(_NativeInstance, theOther._NativeInstance);
            Module1.AssignShapeRealMap(copy, assigned);
            GC.KeepAlive(this);
            return copy == null ? null : new TopTools_DataMapOfShapeReal(copy, true);
        }

        public unsafe void ReSize(int N)
        {
            Module1.ReSizeShapeRealMap(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public unsafe bool UnBind(TopoDS_Shape theKey)
        {
            bool result = Module1.UnBindShapeRealMap(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double Find(TopoDS_Shape theKey)
        {
            // The double is copied out through the returned pointer, so later changes to the map
            // do not affect the returned value.
            double value = *Module1.FindShapeRealMap(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return value;
        }

        public unsafe double ChangeFind(TopoDS_Shape theKey)
        {
            // The value is read through the pointer from ChangeFindShapeRealMap and returned as a
            // plain double, as in Find.
            double value = *Module1.ChangeFindShapeRealMap(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return value;
        }

        public unsafe int Size()
        {
            // Reads an int at byte offset 20 of the native map directly, so the result relies on
            // the native layout.
            int size = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public sealed class Iterator : ShapeRealMapIteratorHandle
        {
            public unsafe Iterator(NativeShapeRealMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(NativeShapeRealMap.Iterator* nativeInstance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe NativeShapeRealMap.Iterator* NativeInstance => _NativeInstance;

            public unsafe double ChangeValue
            {
                get
                {
                    // The getter and the setter both go through ChangeValueShapeRealMapIterator;
                    // the setter writes the new double through that pointer into native memory.
                    double value = *Module1.ChangeValueShapeRealMapIterator(_NativeInstance);
                    GC.KeepAlive(this);
                    return value;
                }
                set
                {
                    *Module1.ChangeValueShapeRealMapIterator(_NativeInstance) = value;
                    GC.KeepAlive(this);
                }
            }

            public unsafe bool More()
            {
                // True when the int at byte offset 12 of the native iterator is nonzero.
                bool more = *(int*)((byte*)_NativeInstance + 12) != 0;
                GC.KeepAlive(this);
                return more;
            }

            public unsafe void Next()
            {
                Module1.NextBaseMapIterator((NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }

            public unsafe double Value()
            {
                // Returns a copy of the current double, read through the pointer from
                // ValueShapeRealMapIterator.
                double value = *Module1.ValueShapeRealMapIterator(_NativeInstance);
                GC.KeepAlive(this);
                return value;
            }
        }
    }
}

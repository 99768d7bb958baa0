/*
 * Wraps a native map pointer and nests an Iterator over a native iterator pointer. Each method
 * passes the native pointers to a Module1 routine or reads an int at a fixed byte offset. It then
 * calls GC.KeepAlive(this), so the wrapper stays reachable, and cannot be finalized, until the
 * native work has ended.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Borrowed view of a native map keyed by node. It is constructed with false, so disposing it
    /// never frees the map; only the new map that Assign returns is owned.
    /// </summary>
    public sealed class BRepFill_DataMapOfNodeDataMapOfShapeShape : NativeDataMapBase
    {
        public unsafe BRepFill_DataMapOfNodeDataMapOfShapeShape(NativeDataMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Assign calls this with ownsInstance true, so releasing the result runs DeleteInstance on
        /// the map it wraps.
        /// </summary>
        private unsafe BRepFill_DataMapOfNodeDataMapOfShapeShape(NativeDataMap* nativeInstance, bool ownsInstance) : base(nativeInstance, ownsInstance)
        {
        }

        public unsafe new NativeDataMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Both native pointers go to Module1.kcf; theOther must not be null, because its field is
        /// read directly.
        /// </summary>
        public unsafe void Exchange(BRepFill_DataMapOfNodeDataMapOfShapeShape theOther)
        {
            Module1.kcf((global::NCollection_BaseMap*)_NativeInstance, (global::NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe BRepFill_DataMapOfNodeDataMapOfShapeShape Assign(BRepFill_DataMapOfNodeDataMapOfShapeShape theOther)
        {
            NativeDataMap* created;
            // The 32 bytes from Module1.aipf are set up by kpq. A null block leaves created null,
            // and if kpq throws, the block goes to Module1.kgk before the exception is rethrown.
            NativeDataMap* p = (NativeDataMap*)Module1.aipf(32u);
            try
            {
                if (p != null)
                {
                    created = Module1.kpq(p);
                }
                else
                {
                    created = null;
                }
            }
            catch
            {
                Module1.kgk(p);
                throw;
            }
            // kpo runs first on this map and theOther, and the second call needs the pointer that
            // the first one returns, so the two calls cannot be swapped.
            NativeDataMap* value = Module1.kpo(_NativeInstance, theOther._NativeInstance);
            Module1.kpo(created, value);
            GC.KeepAlive(this);
            // The result owns the new map, and it is null when no storage came back.
            return created != null ? new BRepFill_DataMapOfNodeDataMapOfShapeShape(created, true) : null;
        }

        public unsafe void ReSize(int N)
        {
            Module1.kpm(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public unsafe int Size()
        {
            // Reads the int at byte offset 20 of the native map with no native call, so the result
            // depends on that layout staying fixed.
            int result = *(int*)((nint)_NativeInstance + 20);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Built with false, so disposing an Iterator does not delete the native iterator.
        /// </summary>
        public sealed class Iterator : NativeDataMapIteratorBase2
        {
            public unsafe Iterator(NativeDataMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe new NativeDataMap.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                bool result;
                // A zero int at byte offset 12 makes More false and any other value makes it true;
                // for example, 0 gives false and 3 gives true.
                if (*(int*)((nint)_NativeInstance + 12) == 0)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void Next()
            {
                // The iterator is cast to a base-map iterator pointer and handed to Module1.kcq.
                Module1.kcq((global::NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }

            public unsafe TopTools_DataMapOfShapeShape ChangeValue()
            {
                // The returned TopTools_DataMapOfShapeShape borrows the value stored at the current
                // entry, so changes through it reach the map; it is null if none came back.
                AncestorsLinkage* value = Module1.aitt(_NativeInstance);
                GC.KeepAlive(this);
                return value != null ? new TopTools_DataMapOfShapeShape(ref *value) : null;
            }
        }
    }
}

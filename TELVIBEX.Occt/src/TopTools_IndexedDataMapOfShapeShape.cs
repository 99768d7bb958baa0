/*
 * Exposes a native indexed map from shape keys to shape items, with most methods forwarding to a
 * single Module1 call. Each method reads _NativeInstance and ends with GC.KeepAlive(this), which
 * stops the wrapper, and with it the finalizer, from freeing the map while the native call runs.
 * The nested Iterator keeps its position in two 4-byte words, the second being a counter that Next
 * increments, and two iterators are equal when both words match.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopTools_IndexedDataMapOfShapeShape : NativeObjectBase26
    {
        /// <summary>
        /// Borrows the referenced map without owning it, so disposal never deletes it; the
        /// referenced storage must stay alive at a fixed address for as long as the wrapper is
        /// used.
        /// </summary>
        public TopTools_IndexedDataMapOfShapeShape(ref NativeDataMap6 nativeInstance) : base((NativeDataMap6*)Unsafe.AsPointer(ref nativeInstance), false)
        {

        }

        /// <summary>
        /// Takes ownership of the pointer, so disposing or finalizing this wrapper deletes the
        /// native map.
        /// </summary>
        public TopTools_IndexedDataMapOfShapeShape(NativeDataMap6* nativeInstance) : base(nativeInstance, true)
        {

        }

        public NativeDataMap6* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Swaps the contents of the two native maps through their common base-map view.
        /// </summary>
        public void Exchange(TopTools_IndexedDataMapOfShapeShape theOther)
        {
            Module1.ExchangeMaps((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns theOther into this map, then copies the result into a newly allocated 32-byte
        /// map and returns an owning wrapper around that copy; this map and the returned one are
        /// separate native objects.
        /// </summary>
        public TopTools_IndexedDataMapOfShapeShape Assign(TopTools_IndexedDataMapOfShapeShape theOther)
        {
            NativeDataMap6* copy;
            NativeDataMap6* memory = (NativeDataMap6*)Module1.Allocate(32u);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructDataMap(memory);
                }
                else
                {
                    copy = null;
                }

                constructed = true;
            }
            finally
            {
                // If constructing the new map threw, the raw block is freed before the exception
                // continues, so it does not leak.
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.Deallocate), (void*)memory);
                }
            }

            NativeDataMap6* assigned;
            NativeDataMap6* other = theOther._NativeInstance;
            // The value AssignDataMap returns is the source used to fill the copy.
            assigned = Module1.AssignDataMap(_NativeInstance, other);
            Module1.AssignDataMap(copy, assigned);
            GC.KeepAlive(this);
            return (copy == null) ? null : new TopTools_IndexedDataMapOfShapeShape(copy);
        }

        public void ReSize(int N)
        {
            Module1.ResizeDataMap(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the index the native map reports for the key-item pair.
        /// </summary>
        public int Add(TopoDS_Shape theKey1, TopoDS_Shape theItem)
        {
            int index = Module1.AddToDataMap(_NativeInstance, theKey1.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return index;
        }

        public void Substitute(int theIndex, TopoDS_Shape theKey1, TopoDS_Shape theItem)
        {
            Module1.SubstituteInDataMap(_NativeInstance, theIndex, theKey1.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Swap(int theIndex1, int theIndex2)
        {
            Module1.SwapInDataMap(_NativeInstance, theIndex1, theIndex2);
            GC.KeepAlive(this);
        }

        public void RemoveLast()
        {
            Module1.RemoveLastFromDataMap(_NativeInstance);
            GC.KeepAlive(this);
        }

        public void RemoveFromIndex(int theIndex)
        {
            Module1.RemoveFromIndexInDataMap(_NativeInstance, theIndex);
            GC.KeepAlive(this);
        }

        public void RemoveKey(TopoDS_Shape theKey1)
        {
            Module1.RemoveKeyFromDataMap(_NativeInstance, theKey1.NativeInstance);
            GC.KeepAlive(this);
        }

        public int Size()
        {
            // Reads the size directly from the int at byte offset 20 of the native map, without
            // any native call.
            int size = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public sealed unsafe partial class Iterator : NativeDataMapIteratorBase
        {
            public Iterator(ref NativeDataMap6.Iterator nativeInstance) : base((NativeDataMap6.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {

            }

            public Iterator(NativeDataMap6.Iterator* nativeInstance) : base(nativeInstance, true)
            {

            }

            public NativeDataMap6.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            public void Next()
            {
                // Advances by adding one to the counter at byte offset 4 and leaves the first word
                // as it is.
                NativeDataMap6.Iterator* iterator = _NativeInstance;
                *(int*)((byte*)iterator + 4) = *(int*)((byte*)iterator + 4) + 1;
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(TopTools_IndexedDataMapOfShapeShape.Iterator theOther)
            {
                bool equal;
                NativeDataMap6.Iterator* current;
                NativeDataMap6.Iterator* other = theOther._NativeInstance;
                current = _NativeInstance;
                // Example: two iterators with the same first word and counters 3 and 3 match;
                // after Next on one of them, 4 against 3 no longer match.
                if (*(int*)current == *(int*)other && *(int*)((byte*)current + 4) == *(int*)((byte*)other + 4))
                {
                    equal = true;
                }
                else
                {
                    equal = false;
                }

                GC.KeepAlive(this);
                return equal;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override bool Equals(object obj)
            {
                // A wrapper is equal to itself without any read of native memory.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // Accepts only the same type or a subclass; since Iterator is sealed, only another
                // Iterator reaches the word comparison.
                if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType()))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                bool equal;
                NativeDataMap6.Iterator* current, other;
                other = ((TopTools_IndexedDataMapOfShapeShape.Iterator)obj)._NativeInstance;
                current = _NativeInstance;
                if (*(int*)current == *(int*)other && *(int*)((byte*)current + 4) == *(int*)((byte*)other + 4))
                {
                    equal = true;
                }
                else
                {
                    equal = false;
                }

                GC.KeepAlive(this);
                return equal;
            }
        }
    }
}

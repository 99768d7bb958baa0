/*
 * Exposes a native indexed map of shape keys, with most methods forwarding to a single Module1
 * call. Each method uses _NativeInstance and then calls GC.KeepAlive(this), so the wrapper's
 * finalizer cannot free the map while a native call is running. The nested Iterator stores its
 * position in two 4-byte words, the second a counter that Next increments, and two iterators count
 * as equal when both words match.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopTools_IndexedMapOfShape : NativeMapBase7
    {
        /// <summary>
        /// Borrows the referenced map without owning it, so disposal never deletes it; the
        /// referenced storage must stay alive at a fixed address for as long as the wrapper is
        /// used.
        /// </summary>
        public TopTools_IndexedMapOfShape(ref NativeIndexedMap nativeInstance) : base((NativeIndexedMap*)Unsafe.AsPointer(ref nativeInstance), false)
        {

        }

        /// <summary>
        /// Takes ownership of the pointer, so disposing or finalizing this wrapper deletes the
        /// native map.
        /// </summary>
        public TopTools_IndexedMapOfShape(NativeIndexedMap* nativeInstance) : base(nativeInstance, true)
        {

        }

        public NativeIndexedMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Swaps the contents of the two native maps through their common base-map view.
        /// </summary>
        public void Exchange(TopTools_IndexedMapOfShape theOther)
        {
            Module1.ExchangeMaps((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns theOther into this map, then copies the result into a newly allocated 32-byte
        /// map and returns an owning wrapper around that copy; the two maps are separate native
        /// objects afterwards.
        /// </summary>
        public TopTools_IndexedMapOfShape Assign(TopTools_IndexedMapOfShape theOther)
        {
            NativeIndexedMap* copy;
            NativeIndexedMap* memory = (NativeIndexedMap*)Module1.Allocate(32u);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructIndexedMap(memory);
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

            NativeIndexedMap* assigned;
            NativeIndexedMap* other = theOther._NativeInstance;
            // The value AssignIndexedMap returns is the source used to fill the copy.
            assigned = Module1.AssignIndexedMap(_NativeInstance, other);
            Module1.AssignIndexedMap(copy, assigned);
            GC.KeepAlive(this);
            return (copy == null) ? null : new TopTools_IndexedMapOfShape(copy);
        }

        public void ReSize(int theExtent)
        {
            Module1.ResizeIndexedMap(_NativeInstance, theExtent);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the index the native map reports for the key.
        /// </summary>
        public int Add(TopoDS_Shape theKey1)
        {
            int index = Module1.AddToIndexedMap(_NativeInstance, theKey1.NativeInstance);
            GC.KeepAlive(this);
            return index;
        }

        public void Substitute(int theIndex, TopoDS_Shape theKey1)
        {
            Module1.SubstituteInIndexedMap(_NativeInstance, theIndex, theKey1.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Swap(int theIndex1, int theIndex2)
        {
            Module1.SwapInIndexedMap(_NativeInstance, theIndex1, theIndex2);
            GC.KeepAlive(this);
        }

        public void RemoveLast()
        {
            Module1.RemoveLastFromIndexedMap(_NativeInstance);
            GC.KeepAlive(this);
        }

        public void RemoveFromIndex(int theIndex)
        {
            Module1.RemoveFromIndexInIndexedMap(_NativeInstance, theIndex);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveKey(TopoDS_Shape theKey1)
        {
            // Unlike the data-map version, this passes the native call's result back to the caller
            // as a bool.
            bool removed = Module1.RemoveKeyFromIndexedMap(_NativeInstance, theKey1.NativeInstance);
            GC.KeepAlive(this);
            return removed;
        }

        public int Size()
        {
            // Reads the size directly from the int at byte offset 20 of the native map, with no
            // native call.
            int size = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public sealed unsafe partial class Iterator : NativeMapIteratorBase7
        {
            public Iterator(ref NativeIndexedMap.Iterator nativeInstance) : base((NativeIndexedMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {

            }

            public Iterator(NativeIndexedMap.Iterator* nativeInstance) : base(nativeInstance, true)
            {

            }

            public NativeIndexedMap.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            public void Next()
            {
                // Advances by adding one to the counter at byte offset 4 and leaves the first word
                // unchanged.
                NativeIndexedMap.Iterator* iterator = _NativeInstance;
                *(int*)((byte*)iterator + 4) = *(int*)((byte*)iterator + 4) + 1;
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(TopTools_IndexedMapOfShape.Iterator theOther)
            {
                bool equal;
                NativeIndexedMap.Iterator* current;
                NativeIndexedMap.Iterator* other = theOther._NativeInstance;
                current = _NativeInstance;
                // Example: iterators with the same first word and counters 5 and 5 match; after
                // one calls Next, 6 against 5 no longer match.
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
                // A wrapper equals itself without any read of native memory.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // Lets through only the same type or a subclass; since Iterator is sealed, only
                // another Iterator reaches the word comparison.
                if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType()))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                bool equal;
                NativeIndexedMap.Iterator* current, other;
                other = ((TopTools_IndexedMapOfShape.Iterator)obj)._NativeInstance;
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

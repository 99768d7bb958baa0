/*
 * Wraps a native set of locations: membership changes, set operations between maps and enumeration
 * all go through Module1 routines on the raw pointers, while Size reads native memory directly.
 * Native calls are followed by GC.KeepAlive(this), so the wrapper and its finalizer cannot be
 * collected while a call still uses the pointer. Assign and GetEnumerator allocate new native
 * blocks and return wrappers that own them. Enumeration copies each key into its own block, so the
 * returned wrapper frees only its copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class TopLoc_MapOfLocation : LocationListBase, IEnumerable<TopLoc_Location>
    {
        /// <summary>
        /// Non-owning over a ref; the pointer constructor takes ownership of the native map.
        /// </summary>
        public TopLoc_MapOfLocation(ref NativeMapOfLocation nativeInstance)
            : base((NativeMapOfLocation*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public TopLoc_MapOfLocation(NativeMapOfLocation* nativeInstance)
            : base(nativeInstance, true)
        {
        }

        public NativeMapOfLocation* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public void Exchange(TopLoc_MapOfLocation theOther)
        {
            Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public TopLoc_MapOfLocation Assign(TopLoc_MapOfLocation theOther)
        {
            // Allocates 32 bytes with Module1.aipf and builds a map there with Module1.afom; if
            // that throws, the finally block passes the block to the unwind helper with
            // Module1.kgk so it is not leaked.
            NativeMapOfLocation* memory = (NativeMapOfLocation*)Module1.aipf(32u);
            NativeMapOfLocation* copy = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = Module1.afom(memory);
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.kgk, memory);
                }
            }

            // Module1.afok assigns theOther into this map, then that result into the new map, so
            // this map changes too; the returned wrapper owns the copy, or is null when no memory
            // came back.
            NativeMapOfLocation* assigned = Module1.afok(_NativeInstance, theOther._NativeInstance);
            Module1.afok(copy, assigned);
            GC.KeepAlive(this);
            return copy == null ? null : new TopLoc_MapOfLocation(copy);
        }

        public void ReSize(int N)
        {
            Module1.afoi(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public bool Add(TopLoc_Location theKey)
        {
            bool added = Module1.afoh(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return added;
        }

        public bool Remove(TopLoc_Location K)
        {
            bool removed = Module1.afoe(_NativeInstance, K.NativeInstance);
            GC.KeepAlive(this);
            return removed;
        }

        public int Size()
        {
            // The element count is the int at byte offset 20 of the native map.
            int size = *(int*)((nint)_NativeInstance + 20);
            GC.KeepAlive(this);
            return size;
        }

        public bool IsEqual(TopLoc_MapOfLocation theOther)
        {
            bool equal = Module1.afoy(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return equal;
        }

        /// <summary>
        /// The two-argument set operations combine theLeft and theRight through a single Module1
        /// routine that writes into this map, and return nothing.
        /// </summary>
        public void Union(TopLoc_MapOfLocation theLeft, TopLoc_MapOfLocation theRight)
        {
            Module1.afox(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The one-argument forms update this map from theOther through one Module1 routine and
        /// return that routine's bool unchanged.
        /// </summary>
        public bool Unite(TopLoc_MapOfLocation theOther)
        {
            bool changed = Module1.afow(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return changed;
        }

        public bool HasIntersection(TopLoc_MapOfLocation theMap)
        {
            bool intersects = Module1.afov(_NativeInstance, theMap._NativeInstance);
            GC.KeepAlive(this);
            return intersects;
        }

        public void Intersection(TopLoc_MapOfLocation theLeft, TopLoc_MapOfLocation theRight)
        {
            Module1.afou(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
            GC.KeepAlive(this);
        }

        public bool Intersect(TopLoc_MapOfLocation theOther)
        {
            bool changed = Module1.afot(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return changed;
        }

        public void Subtraction(TopLoc_MapOfLocation theLeft, TopLoc_MapOfLocation theRight)
        {
            Module1.afos(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
            GC.KeepAlive(this);
        }

        public bool Subtract(TopLoc_MapOfLocation theOther)
        {
            bool changed = Module1.afor(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return changed;
        }

        public void Difference(TopLoc_MapOfLocation theLeft, TopLoc_MapOfLocation theRight)
        {
            Module1.afoq(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
            GC.KeepAlive(this);
        }

        public bool Differ(TopLoc_MapOfLocation theOther)
        {
            bool changed = Module1.afop(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return changed;
        }

        public sealed override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }
            // Same type or subclass only; then content equality through Module1.afoy, the same
            // routine IsEqual uses.
            Type thisType = GetType();
            Type otherType = obj.GetType();
            if (!thisType.Equals(otherType) && !otherType.IsSubclassOf(thisType))
            {
                GC.KeepAlive(this);
                return false;
            }
            bool equal = Module1.afoy(_NativeInstance, ((TopLoc_MapOfLocation)obj)._NativeInstance);
            GC.KeepAlive(this);
            return equal;
        }

        /// <summary>
        /// Hashes the content size, so maps that are equal by content hash alike; 0 after release.
        /// </summary>
        public sealed override int GetHashCode()
        {
            // Checking for null first keeps Size from reading offset 20 of a released map.
            return _NativeInstance == null ? 0 : Size();
        }

        public IEnumerator<TopLoc_Location> GetEnumerator()
        {
            // Allocates a 16-byte iterator and binds it to this map with Module1.kbd; if kbd
            // throws, the finally frees the block with the same size. When the allocation returns
            // null, the Iterator wraps a null pointer.
            NativeMapOfLocation.Iterator* memory = (NativeMapOfLocation.Iterator*)Module1.@new(16u);
            NativeMapOfLocation.Iterator* iterator = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    Module1.kbd((NCollection_BaseMap.Iterator*)memory, (NCollection_BaseMap*)_NativeInstance);
                    iterator = memory;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.delete(memory, 16u);
                }
            }

            // The Iterator is created as owner of the block through its pointer constructor.
            Iterator result = new Iterator(iterator);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Non-generic enumerator, used by the explicit IEnumerable implementation below.
        /// </summary>
        public IEnumerator GetEnumerator2()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        public sealed class Iterator : LocationEnumerator
        {
            /// <summary>
            /// Key of the current node (the iterator keeps the node at 12), stored after the node's next
            /// link.
            /// It is copied into a new native block of its own, so the wrapper does not point into the list.
            /// </summary>
            public sealed override unsafe TopLoc_Location Value()
            {
                // The node address is read as a 32-bit value, so this layout holds only in a
                // 32-bit process.
                byte* __item = (byte*)*(uint*)((byte*)_NativeInstance + 12) + 4;
                var __copy = (global::TopLoc_Location*)Module1.@new((uint)4);
                Buffer.MemoryCopy(__item, __copy, 4, 4);
                GC.KeepAlive(this);
                // The pointer constructor makes the new location own the 4-byte copy, so disposing
                // it leaves the map's node untouched.
                return new TopLoc_Location(__copy);
            }


            /// <summary>
            /// Non-owning over a ref; the pointer constructor owns its iterator.
            /// </summary>
            public Iterator(ref NativeMapOfLocation.Iterator nativeInstance)
                : base((NativeMapOfLocation.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public Iterator(NativeMapOfLocation.Iterator* nativeInstance)
                : base(nativeInstance, true)
            {
            }

            public NativeMapOfLocation.Iterator* NativeInstance
            {
                get { return _NativeInstance; }
            }

            public sealed override bool More()
            {
                // Iteration ends when the node pointer at offset 12 is zero.
                bool more = *(int*)((nint)_NativeInstance + 12) != 0;
                GC.KeepAlive(this);
                return more;
            }

            public sealed override void Next()
            {
                // Module1.kcq advances the native iterator; check More before Value, since Value
                // dereferences the node pointer without a check.
                Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }
}

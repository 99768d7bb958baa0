/*
 * Presents a native sequence of Geom2dConvert_PPoint items as a managed collection indexed from 1.
 * The counting members read the int stored 24 bytes into the native sequence: Size, Length and
 * Upper all return it, Lower is fixed at 1, and IsEmpty tests it against zero. The editing members
 * pass the native pointer to Module1 routines, and for items they also pass the item's
 * NativeInstance pointer. Value builds a new wrapper for each call that does not own the item.
 * Enumeration takes a snapshot of the count and lets PPointSequenceEnumerator fetch each index
 * through Value. The nested Iterator wraps a native position and compares positions by their first
 * int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class Geom2dConvert_SequenceOfPPoint : NativeHandleBase7, IGeom2dConvertPPointList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Geom2dConvert_PPoint Value(int theIndex)
        {
            // Each call returns a new wrapper made with the one-argument constructor, so the
            // wrapper does not own the item. A null native result is returned as null.
            var __item = Module1.Geom2dConvert_SequenceOfPPoint_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Geom2dConvert_PPoint(__item);
        }

        public unsafe Geom2dConvert_SequenceOfPPoint(NativePPointSequence* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert_SequenceOfPPoint(NativePPointSequence* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe NativePPointSequence* NativeInstance => _NativeInstance;

        public unsafe int Size()
        {
            // Size, Length and Upper read the same int, so they always agree. If it holds 3, valid
            // indices run from Lower's 1 up to 3.
            int visit = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return visit;
        }

        public unsafe int Length()
        {
            int visit = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return visit;
        }

        /// <summary>
        /// No native read happens here; the lower bound is the constant 1.
        /// </summary>
        public int Lower()
        {
            GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()
        {
            int visit = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return visit;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True exactly when the value that Size returns is zero.
            bool isEmpty = *(int*)((nint)_NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return isEmpty;
        }

        public unsafe void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Append(Geom2dConvert_PPoint theItem)
        {
            Module1.tzb(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Prepend(Geom2dConvert_PPoint theItem)
        {
            Module1.tza(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void InsertBefore(int theIndex, Geom2dConvert_PPoint theItem)
        {
            global::Geom2dConvert_PPoint* item = theItem.NativeInstance;
            // The index is shifted down by one before the call. For example, InsertBefore(3, p)
            // calls tyy with 2, the same routine that InsertAfter calls with an iterator.
            Module1.tyy(_NativeInstance, theIndex - 1, item);
            GC.KeepAlive(this);
        }

        public unsafe void InsertAfter(Iterator thePosition, Geom2dConvert_PPoint theItem)
        {
            // The item pointer is passed as it is. Both thePosition and theItem must be non-null,
            // or a NullReferenceException is thrown before the native call.
            Module1.tyy(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, Geom2dConvert_SequenceOfPPoint theSeq)
        {
            NativePPointSequence* target = theSeq._NativeInstance;
            NativePPointSequence* source = _NativeInstance;
            // ubh runs on the target with the address 4 bytes into the source before aivn receives
            // the source, theIndex and the target. theSeq is passed by its raw pointer, and only
            // this wrapper is kept alive afterwards.
            Module1.ubh(target, (NativeSequenceHeader*)((nint)source + 4));
            Module1.aivn((NCollection_BaseSequence*)source, theIndex, (NCollection_BaseSequence*)target);
            GC.KeepAlive(this);
        }

        public unsafe IEnumerator<Geom2dConvert_PPoint> GetEnumerator()
        {
            // The count is read once, here. The enumerator walks from 1 up to that value, so items
            // appended after GetEnumerator returns are not visited.
            int visit = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new PPointSequenceEnumerator(this, 1, visit);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            int visit = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new PPointSequenceEnumerator(this, 1, visit);
        }

        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2, which builds the same kind
        /// of enumerator over the same range.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wraps a native iterator whose state is read directly from the first int of that native
        /// object.
        /// </summary>
        public sealed class Iterator : NativeIteratorBase10
        {
            public unsafe Iterator(NativePPointSequence.Iterator* nativeInstance)
                : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(NativePPointSequence.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe NativePPointSequence.Iterator* NativeInstance => _NativeInstance;

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // More is true while that first int is non-zero.
                bool more = *(int*)_NativeInstance != 0;
                GC.KeepAlive(this);
                return more;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(Iterator theOther)
            {
                // Two iterators count as equal when their first ints match; theOther must be
                // non-null.
                bool equal = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return equal;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                // When obj is the same reference, the method returns true without touching native
                // memory.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Type ownType = GetType();
                Type otherType;
                // Accepts the exact ownType or a subclass. Anything else compares unequal without
                // reading native memory.
                if (!ownType.Equals(otherType = obj.GetType()) && !otherType.IsSubclassOf(ownType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // The type check above guarantees this cast succeeds, and the comparison below is
                // the same one IsEqual makes.
                Iterator other = (Iterator)obj;
                bool equal = *(int*)_NativeInstance == *(int*)other._NativeInstance;
                GC.KeepAlive(this);
                return equal;
            }
        }
    }
}

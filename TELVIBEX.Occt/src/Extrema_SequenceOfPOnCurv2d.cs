/*
 * Wraps a native 1-based sequence of 2D curve points. The count is taken from myNbElements, and
 * each change (append, prepend, insert, reverse, exchange, split) is passed to NativeModule.
 * Neither constructor takes ownership, since both pass false, so the native sequence is never
 * freed through this wrapper. Enumerators get this sequence plus the range from 1 to the count
 * read when they are created. The nested Iterator decides More and equality from the first Int32
 * stored in its native iterator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class Extrema_SequenceOfPOnCurv2d : SequenceBase2d, IExtremaPOnCurv2dList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Extrema_POnCurv2d Value(int theIndex)
        {
            // A null native item yields null; any other pointer is wrapped in a new
            // Extrema_POnCurv2d.
            var __item = Module1.Extrema_SequenceOfPOnCurv2d_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Extrema_POnCurv2d(__item);
        }

        public Extrema_SequenceOfPOnCurv2d(NativeSequence2d* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Keeps the address of the referenced native sequence without owning it, so that value
        /// must stay in place while the wrapper is used.
        /// </summary>
        public Extrema_SequenceOfPOnCurv2d(ref NativeSequence2d nativeInstance)
            : base((NativeSequence2d*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public NativeSequence2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public Int32 Size()
        {
            var __ret = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Length()
        {
            var __ret = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Lower()
        {
            GC.KeepAlive(this);
            // Indexing starts at 1, so Lower returns the constant 1 without reading native memory.
            return 1;
        }

        public Int32 Upper()
        {
            // The last index is the element count: four items give 1..4, and an empty sequence
            // gives 0.
            var __ret = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsEmpty()
        {
            var __ret = _NativeInstance->myNbElements == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void Reverse()
        {
            NativeModule.SequenceReverse((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(Int32 I, Int32 J)
        {
            NativeModule.SequenceExchange((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Append(Extrema_POnCurv2d theItem)
        {
            // Hands over theItem's native pointer only, so theItem has to stay undisposed until
            // the call returns.
            NativeModule.AppendPOnCurv2d(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Prepend(Extrema_POnCurv2d theItem)
        {
            NativeModule.PrependPOnCurv2d(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertBefore(Int32 theIndex, Extrema_POnCurv2d theItem)
        {
            // Shifts the index down by one before calling the native insert: before index 5 passes
            // 4, and before index 1 passes 0.
            NativeModule.InsertPOnCurv2d(_NativeInstance, theIndex - 1,
                theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertAfter(Extrema_SequenceOfPOnCurv2d.Iterator thePosition, Extrema_POnCurv2d theItem)
        {
            // Inserts relative to the position held by the native iterator, not an index.
            NativeModule.InsertPOnCurv2d(_NativeInstance,
                thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Split(Int32 theIndex, Extrema_SequenceOfPOnCurv2d theSeq)
        {
            var __otherInst = theSeq._NativeInstance;
            var __myInst = _NativeInstance;
            // Gives theSeq the allocator found 4 bytes into this sequence's native header before
            // splitting, so the split runs with one allocator on both sides.
            NativeModule.AssignPOnCurv2dAllocator(__otherInst, (opencascade.NativeSequenceHeader*)((byte*)__myInst + 4));
            NativeModule.SequenceSplit((NCollection_BaseSequence*)__myInst, theIndex, (NCollection_BaseSequence*)__otherInst);
            GC.KeepAlive(this);
        }

        public IEnumerator<Extrema_POnCurv2d> GetEnumerator()
        {
            // The count is fixed when the enumerator is made; later appends or removals do not
            // change its range.
            var __total = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ExtremaPOnCurv2dEnumerator(this, 1, __total);
        }

        public IEnumerator GetEnumerator2()
        {
            var __total = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ExtremaPOnCurv2dEnumerator(this, 1, __total);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Routes the non-generic interface call to GetEnumerator2.
            return GetEnumerator2();
        }

        public sealed unsafe class Iterator : SequenceIteratorBase2d
        {
            /// <summary>
            /// Neither Iterator constructor takes ownership of the native iterator.
            /// </summary>
            public Iterator(NativeSequence2d.Iterator* nativeInstance) : base(nativeInstance,
                false)
            {
            }

            public Iterator(ref NativeSequence2d.Iterator nativeInstance)
                : base((NativeSequence2d.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public NativeSequence2d.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public Boolean More()
            {
                // A nonzero first Int32 in the native iterator means it still points at an item.
                var __ret = *(Int32*)_NativeInstance != 0;
                GC.KeepAlive(this);
                return __ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public Boolean IsEqual(Extrema_SequenceOfPOnCurv2d.Iterator theOther)
            {
                // Equality compares only that first Int32, not the native iterator addresses.
                var __ret = *(Int32*)_NativeInstance == *(Int32*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public override sealed Boolean Equals(Object obj)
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
                Type t1 = GetType();
                Type t2 = obj.GetType();
                // Rejects obj unless it has the same type or derives from it.
                if (!t1.Equals(t2) && !t2.IsSubclassOf(t1))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Extrema_SequenceOfPOnCurv2d.Iterator p = (Extrema_SequenceOfPOnCurv2d.Iterator) obj;
                var __ret = *(Int32*)_NativeInstance == *(Int32*)p._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            public override Int32 GetHashCode()
            {
                // The hash is inherited from the base, which uses the native pointer value.
                return base.GetHashCode();
            }
        }
    }
}

/*
 * Wraps a native 1-based sequence of curve points. Its count is read from myNbElements, and every
 * change (append, prepend, insert, reverse, exchange, split) goes to NativeModule. Both
 * constructors pass false as the ownership flag, so the wrapper never frees the sequence it views.
 * Enumeration hands this sequence and the range from 1 to the current count to
 * ExtremaPOnCurvEnumerator. The nested Iterator reads the first Int32 of its native iterator both
 * to tell whether an item is current and to compare two iterators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class Extrema_SequenceOfPOnCurv : SequenceBase, IExtremaPOnCurvList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Extrema_POnCurv Value(int theIndex)
        {
            // Wraps the native item pointer in a new Extrema_POnCurv. A null native result returns
            // null rather than an empty wrapper.
            var __item = Module1.Extrema_SequenceOfPOnCurv_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Extrema_POnCurv(__item);
        }

        public Extrema_SequenceOfPOnCurv(NativeDoubleArray* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Takes the address of the referenced native sequence without owning it. The referenced
        /// value must stay at that address while this wrapper is in use.
        /// </summary>
        public Extrema_SequenceOfPOnCurv(ref NativeDoubleArray nativeInstance)
            : base((NativeDoubleArray*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public NativeDoubleArray* NativeInstance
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
            // Indexing starts at 1 whatever the content, so the first index is the constant 1.
            return 1;
        }

        public Int32 Upper()
        {
            // Upper equals the count because indexing starts at 1: three items give 1..3. An empty
            // sequence gives 0, which is below Lower.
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

        public void Append(Extrema_POnCurv theItem)
        {
            // Only theItem's native pointer is passed, so theItem must not be disposed before this
            // call.
            NativeModule.AppendPOnCurv(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Prepend(Extrema_POnCurv theItem)
        {
            NativeModule.PrependPOnCurv(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertBefore(Int32 theIndex, Extrema_POnCurv theItem)
        {
            // Converts to the preceding position before the native insert: inserting before index
            // 3 passes 2, and before index 1 passes 0.
            NativeModule.InsertPOnCurv(_NativeInstance, theIndex - 1,
                theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertAfter(Extrema_SequenceOfPOnCurv.Iterator thePosition, Extrema_POnCurv theItem)
        {
            // This overload places the item relative to the native iterator's position instead of
            // an index.
            NativeModule.InsertPOnCurv(_NativeInstance,
                thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Split(Int32 theIndex, Extrema_SequenceOfPOnCurv theSeq)
        {
            var __otherInst = theSeq._NativeInstance;
            var __myInst = _NativeInstance;
            // theSeq first takes the allocator stored 4 bytes into this sequence's native header.
            // As a result, both sequences use one allocator when the native split runs on the next
            // line.
            NativeModule.AssignPOnCurvAllocator(__otherInst, (opencascade.NativeSequenceHeader*)((byte*)__myInst + 4));
            NativeModule.SequenceSplit((NCollection_BaseSequence*)__myInst, theIndex, (NCollection_BaseSequence*)__otherInst);
            GC.KeepAlive(this);
        }

        public IEnumerator<Extrema_POnCurv> GetEnumerator()
        {
            // The count is read once here, so items appended after the enumerator is created fall
            // outside its range.
            var __total = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ExtremaPOnCurvEnumerator(this, 1, __total);
        }

        public IEnumerator GetEnumerator2()
        {
            var __total = _NativeInstance->myNbElements;
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ExtremaPOnCurvEnumerator(this, 1, __total);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic interface form forwards to GetEnumerator2, which builds the same
            // enumerator over the same range.
            return GetEnumerator2();
        }

        public sealed unsafe class Iterator : SequenceIteratorBase
        {
            /// <summary>
            /// Both Iterator constructors pass false, so the wrapper never frees the native
            /// iterator.
            /// </summary>
            public Iterator(NativeDoubleArray.Iterator* nativeInstance) : base(nativeInstance,
                false)
            {
            }

            public Iterator(ref NativeDoubleArray.Iterator nativeInstance)
                : base((NativeDoubleArray.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public NativeDoubleArray.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public Boolean More()
            {
                // Treats the first Int32 of the native iterator as its position marker: nonzero
                // means an item is current.
                var __ret = *(Int32*)_NativeInstance != 0;
                GC.KeepAlive(this);
                return __ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public Boolean IsEqual(Extrema_SequenceOfPOnCurv.Iterator theOther)
            {
                // Two iterators count as equal when that first Int32 matches, even if they are
                // distinct native objects.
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
                // obj must be of the same type or a subclass of it; anything else is unequal.
                if (!t1.Equals(t2) && !t2.IsSubclassOf(t1))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Extrema_SequenceOfPOnCurv.Iterator p = (Extrema_SequenceOfPOnCurv.Iterator) obj;
                var __ret = *(Int32*)_NativeInstance == *(Int32*)p._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            public override Int32 GetHashCode()
            {
                // The hash comes from the base class, which derives it from the native pointer
                // value.
                return base.GetHashCode();
            }
        }
    }
}

/*
 * Wraps a native sequence whose items are handles, exposed as TColgp_HArray1OfPnt wrappers, and
 * presents it as an enumerable list. Value fetches an item through a native call. Size, Length,
 * Upper, IsEmpty and both enumerators read the item count directly from a fixed offset in the
 * native object. Lower is the constant 1, so valid indices run from 1 to that count. Reversing,
 * exchanging and splitting are delegated to native base-sequence functions, and the nested
 * Iterator answers More and equality from the first int of its native iterator.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    public sealed class Convert_SequenceOfArray1OfPoles : SequenceHandleBase, ITColgpHArray1OfPntList
    {
        /// <summary>
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TColgp_HArray1OfPnt Value(int theIndex)
        {
            // theIndex is passed unchecked; the valid range is Lower() to Upper(), that is, 1 to
            // the count.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = __item == null ? null : (global::TColgp_HArray1OfPnt*)*(uint*)__item;
            GC.KeepAlive(this);
            // The native read is already finished before KeepAlive, so the sequence only has to
            // stay alive through that read, not through wrapping.
            return TColgp_HArray1OfPnt.CreateDowncasted(__object);
        }

        /// <summary>
        /// Borrows the native sequence; the base class is told not to free it.
        /// </summary>
        public unsafe Convert_SequenceOfArray1OfPoles(global::NativeSequence4* nativeInstance) : base((NativeSequenceBase9*)nativeInstance, false)
        {
        }

        /// <summary>
        /// Takes ownership; disposing this wrapper releases the native sequence.
        /// </summary>
        public unsafe Convert_SequenceOfArray1OfPoles(void* nativeInstance) : base((NativeSequenceBase9*)nativeInstance, true)
        {
        }

        public unsafe global::NativeSequence4* NativeInstance
        {
            get
            {
                return (global::NativeSequence4*)this._NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // The item count is an int stored 24 bytes into the native object. Size, Length, Upper
            // and IsEmpty all read this one field, so a count of 3 gives Size 3, Length 3, Upper 3
            // and IsEmpty false.
            int __ret = *((int*)((byte*)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Length()
        {
            int __ret = *((int*)((byte*)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }

        public int Lower()
        {
            // Indices are one-based and Lower does not touch native memory; with 3 items the valid
            // range is 1 to 3.
            int __ret = 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Upper()
        {
            int __ret = *((int*)((byte*)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Empty means the count field is 0; Upper then returns 0, below Lower's 1, so a loop
            // from Lower to Upper runs no times.
            bool __ret = *((int*)((byte*)this._NativeInstance + 24)) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void Reverse()
        {
            // The pointer is cast to the base-sequence type because reversal is done in place by
            // the shared native base-sequence routine.
            global::Module1.NCollection_BaseSequence_Reverse((global::NCollection_BaseSequence*)this._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            global::Module1.NCollection_BaseSequence_Exchange((global::NCollection_BaseSequence*)this._NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, TELVIBEX.Occt.Convert_SequenceOfArray1OfPoles theSeq)
        {
            global::NativeSequence4* __arg2 = theSeq.NativeInstance;
            global::NativeSequence4* __arg1_ptr = (global::NativeSequence4*)this._NativeInstance;
            // theSeq is cleared first, with the address 4 bytes into this sequence passed as the
            // node argument. Only then does the native split run with this sequence, theIndex and
            // theSeq.
            global::Module1.NativeSequence4_Clear(__arg2, (global::opencascade.NativeSequenceNode*)((byte*)__arg1_ptr + 4));
            global::Module1.NCollection_BaseSequence_Split((global::NCollection_BaseSequence*)__arg1_ptr, theIndex, (global::NCollection_BaseSequence*)__arg2);
            GC.KeepAlive(this);
        }

        public unsafe IEnumerator<TELVIBEX.Occt.TColgp_HArray1OfPnt> GetEnumerator()
        {
            int __current = 1;
            // The count is read once here and handed to the enumerator as its upper bound, with 1
            // as the start.
            int __to = *((int*)((byte*)this._NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new TELVIBEX.Occt.HArray1OfPntEnumerator(this, __current, __to);
        }

        /// <summary>
        /// Non-generic twin of GetEnumerator with the same bounds; the explicit
        /// IEnumerable.GetEnumerator below routes here.
        /// </summary>
        public unsafe IEnumerator GetEnumerator2()
        {
            int __current = 1;
            int __to = *((int*)((byte*)this._NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new TELVIBEX.Occt.HArray1OfPntEnumerator(this, __current, __to);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }

        /// <summary>
        /// Wraps a native sequence iterator. As with the sequence, the typed-pointer constructor
        /// borrows and the void* constructor owns.
        /// </summary>
        public sealed class Iterator : IteratorHandleBase
        {
            public unsafe Iterator(global::NativeSequence4.Iterator* nativeInstance) : base((NativeSequenceBase9.Iterator*)nativeInstance, false)
            {
            }

            public unsafe Iterator(void* nativeInstance) : base((NativeSequenceBase9.Iterator*)nativeInstance, true)
            {
            }

            public unsafe global::NativeSequence4.Iterator* NativeInstance
            {
                get
                {
                    return (global::NativeSequence4.Iterator*)this._NativeInstance;
                }
            }

            [return: MarshalAsAttribute(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // More is true when the first int of the native iterator is nonzero and false when
                // it is 0.
                byte __ret = ((*((int*)(this._NativeInstance))) != 0 ? ((byte)(1)) : ((byte)(0)));
                GC.KeepAlive(this);
                return __ret != 0;
            }

            [return: MarshalAsAttribute(UnmanagedType.U1)]
            public unsafe bool IsEqual(TELVIBEX.Occt.Convert_SequenceOfArray1OfPoles.Iterator theOther)
            {
                // Equality looks only at the first int of each native iterator, so two iterators
                // that both hold 0 compare equal.
                bool __ret = ((*((int*)(this._NativeInstance))) == (*((int*)(theOther.NativeInstance))));
                GC.KeepAlive(this);
                return __ret;
            }

            [return: MarshalAsAttribute(UnmanagedType.U1)]
            public override sealed unsafe bool Equals(object obj)
            {
                if (Object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (Object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // Accepts obj of this exact type or a subclass, then applies the same first-int
                // test as IsEqual.
                if (!(this.GetType().Equals(obj.GetType()) || obj.GetType().IsSubclassOf(this.GetType())))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                TELVIBEX.Occt.Convert_SequenceOfArray1OfPoles.Iterator __arg0 = ((TELVIBEX.Occt.Convert_SequenceOfArray1OfPoles.Iterator)(obj));
                bool __ret = ((*((int*)(this._NativeInstance))) == (*((int*)(__arg0.NativeInstance))));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

/*
 * Wraps a native sequence of floats indexed from 1 and makes it enumerable from managed code.
 * Counts are read directly from offset 24 of the native object. Element access, appending,
 * reversing, exchanging and splitting go through native helpers. The stored pointer sits 28 bytes
 * into the native object, and NativeInstance steps back to its start. The nested Iterator wraps a
 * native position whose first int decides both More and equality, and enumeration hands the range
 * Lower() to Upper() to ShortRealSequenceEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace TELVIBEX.Occt
{
    public sealed class TShort_HSequenceOfShortReal : Standard_Transient, IFloatList, IEnumerable<float>
    {
        /// <summary>
        /// Wraps a native sequence iterator; which constructor is used decides whether the wrapper
        /// owns it.
        /// </summary>
        public sealed class Iterator : NativeIteratorBase13
        {
            /// <summary>
            /// Borrows the native iterator: ownership is passed to the base as false.
            /// </summary>
            public unsafe Iterator(global::NativeSequence6.Iterator* nativeInstance) : base((global::NativeSequence8.Iterator*)nativeInstance, false)
            {
            }

            /// <summary>
            /// Lets the caller choose ownership, which is handed to the base unchanged.
            /// </summary>
            public unsafe Iterator(global::NativeSequence6.Iterator* nativeInstance, bool ownsNativeInstance) : base((global::NativeSequence8.Iterator*)nativeInstance, ownsNativeInstance)
            {
            }

            public unsafe global::NativeSequence6.Iterator* NativeInstance => (global::NativeSequence6.Iterator*)_NativeInstance;
            /// <summary>
            /// True while the first int of the native iterator is nonzero.
            /// </summary>
            public unsafe bool More() { var __ret = *(int*)_NativeInstance != 0; GC.KeepAlive(this); return __ret; }
            /// <summary>
            /// Two iterators count as equal when their first ints match; theOther must not be null,
            /// since its memory is read directly.
            /// </summary>
            public unsafe bool IsEqual(Iterator theOther) { var __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance; GC.KeepAlive(this); return __ret; }
            /// <summary>
            /// Compares the same way as IsEqual. The same-reference and null cases are settled
            /// before any native memory is read.
            /// </summary>
            public override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                    return true;
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // Only an object of this type or a subclass of it passes, so the cast below cannot
                // fail.
                if (GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(GetType()))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var __ret = *(int*)_NativeInstance == *(int*)((Iterator)obj)._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// The base receives a pointer 28 bytes into the native object; NativeInstance reverses
        /// that shift.
        /// </summary>
        public unsafe TShort_HSequenceOfShortReal(global::TShort_HSequenceOfShortReal* nativeInstance) : base((global::Standard_Transient*)((IntPtr)nativeInstance + 28))
        {
        }

        /// <summary>
        /// A null stored pointer maps back to null rather than to 28 bytes below zero.
        /// </summary>
        public unsafe global::TShort_HSequenceOfShortReal* NativeInstance => (global::TShort_HSequenceOfShortReal*)(_NativeInstance == null ? IntPtr.Zero : (IntPtr)_NativeInstance - 28);
        /// <summary>
        /// The getter copies the first element. The setter writes through the pointer the native
        /// accessor returns, so assigning changes the first element in place.
        /// </summary>
        public unsafe float ChangeFirst { get { var __ret = *NativeMethods.NativeSequence6_ChangeFirst((global::NativeSequence6*)NativeInstance); GC.KeepAlive(this); return __ret; } set { *NativeMethods.NativeSequence6_ChangeFirst((global::NativeSequence6*)NativeInstance) = value; GC.KeepAlive(this); } }
        /// <summary>
        /// Same read and write-through pair, applied to the last element.
        /// </summary>
        public unsafe float ChangeLast { get { var __ret = *NativeMethods.NativeSequence6_ChangeLast((global::NativeSequence6*)NativeInstance); GC.KeepAlive(this); return __ret; } set { *NativeMethods.NativeSequence6_ChangeLast((global::NativeSequence6*)NativeInstance) = value; GC.KeepAlive(this); } }
        /// <summary>
        /// Passes the other sequence's native pointer to the native append; a null theSequence
        /// throws NullReferenceException before the native call.
        /// </summary>
        public unsafe void Append(TShort_SequenceOfShortReal theSequence)
        {
            var __self = (global::NativeSequence6*)NativeInstance;
            var __other = theSequence.NativeInstance;
            NativeMethods.NativeSequence6_Append(__self, __other);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Element count at offset 24. Length and Upper read the same field, so for 5 elements all
        /// three return 5, and IsEmpty is true only at 0.
        /// </summary>
        public unsafe int Size()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Length()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Positions always start at 1, so the valid range runs from 1 to Upper.
        /// </summary>
        public int Lower()
        {
            var __ret = 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Upper()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe bool IsEmpty()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reverse and Exchange act on the base sequence part of the native object.
        /// </summary>
        public unsafe void Reverse()
        {
            NativeMethods.BaseSequence_Reverse((global::NCollection_BaseSequence*)NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            NativeMethods.BaseSequence_Exchange((global::NCollection_BaseSequence*)NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, TShort_HSequenceOfShortReal @theSeq)
        {
            var __self = (byte*)NativeInstance;
            // theSeq's native pointer comes from its stored pointer by the same 28-byte step back,
            // with null kept as null.
            var __other = theSeq._NativeInstance == null ? null : (global::TShort_HSequenceOfShortReal*)((IntPtr)theSeq._NativeInstance - 28);
            // theSeq goes through the native clear before the split and is handed the pointer at
            // offset 4 of this sequence.
            NativeMethods.NativeSequence6_Clear((global::NativeSequence6*)__other, (global::opencascade.NativeSequenceNode*)(__self + 4));
            // The split at theIndex runs only after theSeq has been cleared.
            NativeMethods.BaseSequence_Split((global::NCollection_BaseSequence*)__self, theIndex, (global::NCollection_BaseSequence*)__other);
            GC.KeepAlive(this);
        }

        public unsafe float First()
        {
            var __ret = *NativeMethods.NativeSequence6_First((global::NativeSequence6*)NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe float Last()
        {
            var __ret = *NativeMethods.NativeSequence6_Last((global::NativeSequence6*)NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads the element at theIndex by value; positions run from 1 to the count.
        /// </summary>
        public unsafe float Value(int @theIndex)
        {
            var __ret = *NativeMethods.NativeSequence6_Value((global::NativeSequence6*)NativeInstance, @theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe float ChangeValue(int @theIndex)
        {
            var __ret = *NativeMethods.NativeSequence6_ChangeValue((global::NativeSequence6*)NativeInstance, @theIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the given pointer as is, with the same 28-byte shift as the constructor.
        /// </summary>
        public static unsafe TShort_HSequenceOfShortReal CreateDowncasted(global::TShort_HSequenceOfShortReal* instance)
        {
            return new TShort_HSequenceOfShortReal(instance);
        }

        /// <summary>
        /// The range is fixed when the enumerator is created: 5 elements give 1..5, and an empty
        /// sequence gives 1..0.
        /// </summary>
        public IEnumerator<float> GetEnumerator()
        {
            return new ShortRealSequenceEnumerator(this, Lower(), Upper());
        }

        /// <summary>
        /// Non-generic counterpart built from the same range.
        /// </summary>
        public IEnumerator GetEnumerator2()
        {
            return new ShortRealSequenceEnumerator(this, Lower(), Upper());
        }

        /// <summary>
        /// Routes non-generic enumeration, such as a foreach over an IEnumerable reference, to
        /// GetEnumerator2.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}

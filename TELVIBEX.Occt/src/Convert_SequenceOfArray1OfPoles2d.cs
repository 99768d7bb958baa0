/*
 * Presents a native, one-based sequence of TColgp_HArray1OfPnt2d handles as a managed list.
 * Element access, Reverse, Exchange and Split go through Module1 calls. Size, Length, Upper,
 * IsEmpty and the enumerators read the element count straight from native memory. Enumeration
 * hands HArray1OfPnt2dEnumerator the index range 1 to the count taken at that moment. The nested
 * Iterator wraps a native iterator and compares iterators by the first int of their native state.
 */
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed class Convert_SequenceOfArray1OfPoles2d : Pnt2dSequenceHandleBase, ITColgpHArray1OfPnt2dList
    {
        /// <summary>
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TColgp_HArray1OfPnt2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = __item == null ? null : (global::TColgp_HArray1OfPnt2d*)*(uint*)__item;
            GC.KeepAlive(this);
            return TColgp_HArray1OfPnt2d.CreateDowncasted(__object);
        }

        public unsafe Convert_SequenceOfArray1OfPoles2d(NativeConvertSequence* nativeInstance) : base((global::NativeSequenceOfArray1OfPnt2d*)nativeInstance,
            false)

        {
        }

        public unsafe Convert_SequenceOfArray1OfPoles2d(NativeConvertSequence* nativeInstance, bool ownNativeInstance) : base((global::NativeSequenceOfArray1OfPnt2d*)nativeInstance,
            ownNativeInstance)

        {
        }

        public unsafe NativeConvertSequence* NativeInstance
        {
            get { return (NativeConvertSequence*)_NativeInstance; }
        }

        public unsafe int Size()

        {
            // The element count is an int stored 24 bytes into the native sequence. Length, Upper,
            // IsEmpty and both enumerators read this same field, so all of them depend on that
            // layout.
            var __ret = *(int*) ((byte*) _NativeInstance + 24);
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Length()

        {
            var __ret = *(int*) ((byte*) _NativeInstance + 24);
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Indexing is one-based, so Lower is always 1 and Upper equals the count. With 3 items the
        /// valid indices run 1 to 3; an empty sequence gives Lower 1 and Upper 0.
        /// </summary>
        public int Lower()

        {
            global::System.GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()

        {
            var __ret = *(int*) ((byte*) _NativeInstance + 24);
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe bool IsEmpty()

        {
            var __ret = *(int*) ((byte*) _NativeInstance + 24) == 0;
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void Reverse()

        {
            Module1.aivi((NCollection_BaseSequence*) _NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)

        {
            Module1.aivj((NCollection_BaseSequence*) _NativeInstance, I, J);
            global::System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads theSeq's native pointer first, so a null theSeq throws before any native call.
        /// Module1.snk then runs on the target and on the header 4 bytes into this sequence. After
        /// that, aivn runs with this sequence, theIndex and the target. The two calls must stay in
        /// this order.
        /// </summary>
        public unsafe void Split(int theIndex, Convert_SequenceOfArray1OfPoles2d theSeq)

        {
            var __arg0 = theSeq._NativeInstance;
            var __arg1 = _NativeInstance;
            Module1.snk(__arg0, (opencascade.NativeSequenceHeader*) ((byte*) __arg1 + 4));
            Module1.aivn((NCollection_BaseSequence*) __arg1, theIndex, (NCollection_BaseSequence*) __arg0);
            global::System.GC.KeepAlive(this);
        }

        /// <summary>
        /// The count is captured once, so the enumerator's range is fixed at indices 1 to the count
        /// at this call. For example, 3 items give the range 1 to 3.
        /// </summary>
        public unsafe IEnumerator<TColgp_HArray1OfPnt2d> GetEnumerator()

        {
            var __end = *(int*) ((byte*) _NativeInstance + 24);
            global::System.GC.KeepAlive(this);
            global::System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.HArray1OfPnt2dEnumerator(this, 1, __end);
        }

        /// <summary>
        /// Built the same way as GetEnumerator, but returned as the non-generic interface for
        /// IEnumerable.GetEnumerator.
        /// </summary>
        public unsafe IEnumerator GetEnumerator2()

        {
            var __end = *(int*) ((byte*) _NativeInstance + 24);
            global::System.GC.KeepAlive(this);
            global::System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.HArray1OfPnt2dEnumerator(this, 1, __end);
        }

        IEnumerator IEnumerable.GetEnumerator()

        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wraps a native sequence iterator. The one-argument constructor does not take ownership
        /// of the native iterator.
        /// </summary>
        public sealed class Iterator : Pnt2dSequenceIteratorHandleBase
        {
            public unsafe Iterator(NativeConvertSequence.Iterator* nativeInstance) : base((global::NativeSequenceOfArray1OfPnt2d.Iterator*)nativeInstance, false)

            {
            }

            public unsafe Iterator(NativeConvertSequence.Iterator* nativeInstance, bool ownNativeInstance) : base((global::NativeSequenceOfArray1OfPnt2d.Iterator*)nativeInstance, ownNativeInstance)

            {
            }

            public unsafe NativeConvertSequence.Iterator* NativeInstance
            {
                get { return (NativeConvertSequence.Iterator*)_NativeInstance; }
            }

            /// <summary>
            /// True while the first int of the native iterator state is non-zero; More turns false
            /// once that value reads zero.
            /// </summary>
            public unsafe bool More()
            {
                var __ret = *(int*) _NativeInstance != 0;
                global::System.GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>
            /// Compares the leading int of both native iterators, not the wrapper objects. A null
            /// theOther throws NullReferenceException.
            /// </summary>
            public unsafe bool IsEqual(Iterator theOther)

            {
                var __ret = *(int*) _NativeInstance == *(int*) theOther._NativeInstance;
                global::System.GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>
            /// Checks run in this order: the same reference gives true, and null gives false. Next,
            /// obj must be this runtime type or a subclass of it. Only then is the leading native
            /// int compared, as IsEqual does.
            /// </summary>
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (object.ReferenceEquals(null, obj))
                {
                    global::System.GC.KeepAlive(this);
                    return false;
                }

                var __thisType = GetType();
                var __objType = obj.GetType();
                if (!__thisType.Equals(__objType) && !__objType.IsSubclassOf(__thisType))
                {
                    global::System.GC.KeepAlive(this);
                    return false;
                }

                var __obj = (Iterator) obj;

                var __ret = *(int*) _NativeInstance == *(int*) __obj._NativeInstance;
                global::System.GC.KeepAlive(this);
                return __ret;
            }

        }
    }
}

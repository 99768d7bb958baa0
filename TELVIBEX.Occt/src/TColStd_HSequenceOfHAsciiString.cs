/*
 * Exposes a native sequence of HAsciiString handles to .NET. The wrapper keeps a pointer 28 bytes
 * past the native object, reads the item count 24 bytes in, and forwards append, reverse, exchange
 * and split to Module1 routines. Value finds the stored handle and wraps the object it points to,
 * so callers share that object instead of getting a copy. Enumeration covers Lower() to Upper()
 * through HAsciiStringEnumerator. The nested Iterator tests and compares positions by the first 4
 * bytes of a native iterator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper for the native TColStd_HSequenceOfHAsciiString.
    /// </summary>
    public sealed unsafe class TColStd_HSequenceOfHAsciiString : Standard_Transient, ITCollectionHAsciiStringList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TCollection_HAsciiString Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __object = (global::TCollection_HAsciiString*)*(uint*)__item;
            GC.KeepAlive(this);
            return TCollection_HAsciiString.CreateDowncasted(__object);
        }

        /// <summary>
        /// The base holds nativeInstance + 28. NativeInstance takes 28 off again, so both must keep
        /// the same offset.
        /// </summary>
        public TColStd_HSequenceOfHAsciiString(global::TColStd_HSequenceOfHAsciiString* nativeInstance) : base((global::Standard_Transient*)((IntPtr)nativeInstance + 28))
        {
        }

        public new global::TColStd_HSequenceOfHAsciiString* NativeInstance
        {
            get
            {
                // A null base pointer gives null here rather than an address below zero.
                return ((global::TColStd_HSequenceOfHAsciiString*)(base._NativeInstance != null ? ((IntPtr)base._NativeInstance - 28) : 0));
            }
        }

        public void Append(TColStd_SequenceOfHAsciiString theSequence)
        {
            // theSequence's native sequence is read, so it must not be null.
            Module1.AsciiSequence_Append((NativeAsciiSequence*)NativeInstance, theSequence.NativeInstance);
            GC.KeepAlive(this);
        }

        public int Size()
        {
            // The count lives 24 bytes into the native object. Size, Length, Upper and IsEmpty
            // read this same field; an empty sequence gives 0.
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public int Length()
        {
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public int Lower()
        {
            // The lower bound is 1 whatever the count, so an empty sequence spans 1 to 0.
            GC.KeepAlive(this);
            return 1;
        }

        public int Upper()
        {
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public bool IsEmpty()
        {
            bool __ret = *(int*)((IntPtr)NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void Reverse()
        {
            // Reordering goes through the native base-sequence routines that the other sequence
            // wrappers also use.
            Module1.BaseSequence_Reverse((NCollection_BaseSequence*)NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.BaseSequence_Exchange((NCollection_BaseSequence*)NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Split(int theIndex, TColStd_HSequenceOfHAsciiString theSeq)
        {
            var __seq = (NativeAsciiSequence*)theSeq.NativeInstance;
            // The native clear is applied to theSeq first, with a pointer 4 bytes into this
            // sequence. The base split at theIndex follows, with theSeq as target. theSeq must not
            // be null.
            Module1.AsciiSequence_Clear(__seq, (opencascade.NativeSequenceHeader*)((IntPtr)NativeInstance + 4));
            Module1.BaseSequence_Split((NCollection_BaseSequence*)NativeInstance, theIndex, (NCollection_BaseSequence*)__seq);
            GC.KeepAlive(this);
        }

        public static new TColStd_HSequenceOfHAsciiString CreateDowncasted(global::TColStd_HSequenceOfHAsciiString* instance)
        {
            // This wraps instance with no type check; the caller must pass a pointer to this
            // native type.
            return new TColStd_HSequenceOfHAsciiString(instance);
        }

        public IEnumerator<TCollection_HAsciiString> GetEnumerator()
        {
            // Lower() and Upper() are read once here, so for 4 items the enumerator covers indexes
            // 1 to 4.
            return new HAsciiStringEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new HAsciiStringEnumerator(this, Lower(), Upper());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wrapper for the native sequence iterator.
        /// </summary>
        public sealed unsafe class Iterator : NativeAsciiIteratorBase
        {
            public Iterator(NativeAsciiSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Unsafe.AsPointer takes the struct's address, which stays valid only while the
            /// referenced storage does not move or leave scope.
            /// </summary>
            public Iterator(ref NativeAsciiSequence.Iterator nativeInstance) : base((NativeAsciiSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public new NativeAsciiSequence.Iterator* NativeInstance
            {
                get
                {
                    return ((NativeAsciiSequence.Iterator*)_NativeInstance);
                }
            }

            public bool More()
            {
                int __ret;
                // A zero in the native iterator's first 4 bytes means it has no current position.
                if (*(int*)_NativeInstance == 0) __ret = 0; else __ret = 1;
                GC.KeepAlive(this);
                return __ret != 0;
            }

            public sealed override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;
                if (ReferenceEquals(null, obj))
                    {
                        GC.KeepAlive(this);

                        return false;
                    }
                // This rejects objects of another type that is not a subclass. A matching iterator
                // is equal when the first 4 bytes of both native iterators match.
                if ((!(GetType().Equals(obj.GetType())) && !(obj.GetType().IsSubclassOf(GetType()))))
                    {
                        GC.KeepAlive(this);

                        return false;
                    }
                var __slot = ((Iterator)obj);
                bool __ret = *(int*)_NativeInstance == *(int*)__slot._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            public bool IsEqual(TColStd_HSequenceOfHAsciiString.Iterator theOther)
            {
                // This compares positions the way Equals does but with no null or type check, so
                // theOther must not be null.
                bool __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

/*
 * Exposes a native sequence of HExtendedString handles to .NET. As in the other sequence wrappers,
 * the base holds a pointer 28 bytes past the native object, and the item count is read from 24
 * bytes in. Value reads the handle at an index and wraps the object it points to, so callers share
 * that object instead of copying it. Append, reverse, exchange and split are forwarded to Module1.
 * Enumeration spans Lower() to Upper() through HExtendedStringEnumerator, and the nested Iterator
 * works from the first 4 bytes of a native iterator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper for the native TColStd_HSequenceOfHExtendedString.
    /// </summary>
    public sealed unsafe class TColStd_HSequenceOfHExtendedString : Standard_Transient, ITCollectionHExtendedStringList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TCollection_HExtendedString Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __object = (global::TCollection_HExtendedString*)*(uint*)__item;
            GC.KeepAlive(this);
            return TCollection_HExtendedString.CreateDowncasted(__object);
        }

        /// <summary>
        /// The pointer is stored with 28 added, and NativeInstance removes the same 28. Changing
        /// one without the other breaks every native access.
        /// </summary>
        public TColStd_HSequenceOfHExtendedString(global::TColStd_HSequenceOfHExtendedString* nativeInstance) : base((global::Standard_Transient*)((IntPtr)nativeInstance + 28))
        {
        }

        public new global::TColStd_HSequenceOfHExtendedString* NativeInstance
        {
            get
            {
                // A null base pointer maps to null instead of an address 28 bytes below zero.
                return ((global::TColStd_HSequenceOfHExtendedString*)(base._NativeInstance != null ? ((IntPtr)base._NativeInstance - 28) : 0));
            }
        }

        public void Append(TColStd_SequenceOfHExtendedString theSequence)
        {
            // theSequence's native sequence is passed on, so theSequence must not be null.
            Module1.HExtSequence_Append((NativeHExtSequence*)NativeInstance, theSequence.NativeInstance);
            GC.KeepAlive(this);
        }

        public int Size()
        {
            // The int 24 bytes into the native object is the item count, shared by Size, Length,
            // Upper and IsEmpty. An empty sequence gives 0.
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
            // Every sequence starts at index 1, so a sequence of 2 items spans 1 to 2 and an empty
            // one spans 1 to 0.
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
            // Reverse and Exchange use the native base-sequence routines shared by all these
            // wrappers.
            Module1.BaseSequence_Reverse((NCollection_BaseSequence*)NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.BaseSequence_Exchange((NCollection_BaseSequence*)NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Split(int theIndex, TColStd_HSequenceOfHExtendedString theSeq)
        {
            var __seq = (NativeHExtSequence*)theSeq.NativeInstance;
            // theSeq goes through the native clear first, with a pointer 4 bytes into this
            // sequence, and then the base split at theIndex targets it. theSeq must not be null.
            Module1.HExtSequence_Clear(__seq, (opencascade.NativeSequenceHeader*)((IntPtr)NativeInstance + 4));
            Module1.BaseSequence_Split((NCollection_BaseSequence*)NativeInstance, theIndex, (NCollection_BaseSequence*)__seq);
            GC.KeepAlive(this);
        }

        public static new TColStd_HSequenceOfHExtendedString CreateDowncasted(global::TColStd_HSequenceOfHExtendedString* instance)
        {
            // No type check is made; instance must already point to this native type.
            return new TColStd_HSequenceOfHExtendedString(instance);
        }

        public IEnumerator<TCollection_HExtendedString> GetEnumerator()
        {
            // The bounds are read once when the enumerator is made. Items appended later are not
            // covered, and an empty sequence gives the range 1 to 0.
            return new HExtendedStringEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new HExtendedStringEnumerator(this, Lower(), Upper());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wrapper for the native sequence iterator.
        /// </summary>
        public sealed unsafe class Iterator : NativeHExtIteratorBase
        {
            public Iterator(NativeHExtSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// The referenced struct's address comes from Unsafe.AsPointer. It stays usable only
            /// while that storage keeps its place and scope.
            /// </summary>
            public Iterator(ref NativeHExtSequence.Iterator nativeInstance) : base((NativeHExtSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public new NativeHExtSequence.Iterator* NativeInstance
            {
                get
                {
                    return ((NativeHExtSequence.Iterator*)_NativeInstance);
                }
            }

            public bool More()
            {
                int __ret;
                // The first 4 bytes of the native iterator hold its position, and zero marks the
                // end.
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
                // obj must be this type or a subclass of it. Equality then means the first 4 bytes
                // of both native iterators match.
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

            public bool IsEqual(TColStd_HSequenceOfHExtendedString.Iterator theOther)
            {
                // This is the same position compare as Equals without its checks, so a null
                // theOther is not allowed.
                bool __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

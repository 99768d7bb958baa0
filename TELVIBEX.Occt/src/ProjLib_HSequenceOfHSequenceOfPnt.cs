using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed view of a native handle sequence whose transient base lies 28 bytes into the native
    /// object. The base class keeps the pointer to that base, so every member here subtracts 28 to
    /// reach the sequence start. For example, a sequence at 0x1000 is stored as 0x101C.
    /// </summary>
    public sealed unsafe class ProjLib_HSequenceOfHSequenceOfPnt : Standard_Transient, ITColgpHSequenceOfPntList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TColgp_HSequenceOfPnt Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __object = (global::TColgp_HSequenceOfPnt*)*(uint*)__item;
            GC.KeepAlive(this);
            return TColgp_HSequenceOfPnt.CreateDowncasted(__object);
        }

        /// <summary>
        /// Wraps a native sequence iterator; its state is read straight from native memory rather
        /// than through native calls.
        /// </summary>
        public sealed class Iterator : NativeIteratorBase8
        {
            /// <summary>
            /// Wraps without ownership, so disposing this iterator leaves the native iterator in
            /// place.
            /// </summary>
            public Iterator(NativeSequence5.Iterator* nativeInstance)
                : base(nativeInstance, false)
            {
            }

            public Iterator(NativeSequence5.Iterator* nativeInstance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeSequence5.Iterator* NativeInstance
            {
                get { return _NativeInstance; }
            }

            /// <summary>
            /// Returns True if the iterator points to an item.
            /// </summary>  
            [return : MarshalAsAttribute(UnmanagedType.U1)]
            public bool More()
            {
                // The iterator counts as pointing to an item while its first native int is
                // non-zero.
                var __ret = *(int*)_NativeInstance != 0;
                // Keeps this wrapper reachable until the native read has finished.
                GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>
            /// Returns True if both iterators point to the same item.
            /// </summary>  
            [return : MarshalAsAttribute(UnmanagedType.U1)]
            public bool IsEqual(ProjLib_HSequenceOfHSequenceOfPnt.Iterator theOther)
            {
                // Two iterators are equal when their first native ints match; theOther is
                // dereferenced without a check, so it must not be null.
                var __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            [return : MarshalAsAttribute(UnmanagedType.U1)]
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
                Type __thisType = GetType();
                Type __objType = obj.GetType();
                // Accepts the same runtime type or a subclass of it; any other type is unequal.
                if (!__thisType.Equals(__objType) && !__objType.IsSubclassOf(__thisType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var __other = (ProjLib_HSequenceOfHSequenceOfPnt.Iterator)obj;
                // Uses the same comparison as IsEqual, so Equals and IsEqual always agree.
                var __ret = *(int*)_NativeInstance == *(int*)__other._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// Stores the address 28 bytes past the sequence start, where the transient base sits;
        /// NativeInstance and the other members undo this shift.
        /// </summary>
        public ProjLib_HSequenceOfHSequenceOfPnt(global::ProjLib_HSequenceOfHSequenceOfPnt* nativeInstance)
            : base((global::Standard_Transient*)((nint)nativeInstance + 28))
        {
        }

        public global::ProjLib_HSequenceOfHSequenceOfPnt* NativeInstance
        {
            // A null pointer stays null instead of becoming an address 28 bytes below zero.
            get { return (global::ProjLib_HSequenceOfHSequenceOfPnt*)(_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero); }
        }

        /// <summary>
        /// Appends another sequence to the tail of <self> sequence.
        /// theSequence : the entire sequence of item to append
        /// </summary>  
        public void Append(ProjLib_SequenceOfHSequenceOfPnt theSequence)
        {
            NativeSequence5* __native_theSequenceArgument = theSequence.NativeInstance;
            // Shifts back to the sequence start before appending, because the native append
            // expects the sequence itself and not its transient base.
            Methods.SequenceOfHSequenceOfPnt_Append((NativeSequence5*)(_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero), __native_theSequenceArgument);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Size <=> Length
        /// </summary>  
        public int Size()
        {
            // The element count is an int read 24 bytes past the sequence start, with no native
            // call.
            var __ret = *(int*)((_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Size <=> Length
        /// </summary>  
        public int Length()
        {
            var __ret = *(int*)((_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Method for consistency with other collections.
        /// </summary>  
        public int Lower()
        {
            // Indexes are one-based and fixed at 1, so valid positions run from 1 to Size(). An
            // empty sequence gives Lower 1 and Upper 0.
            var __ret = 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Method for consistency with other collections.
        /// </summary>  
        public int Upper()
        {
            // Upper reads the same count field as Size, which matches the one-based range.
            var __ret = *(int*)((_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns True if <myCollection> is empty.
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Reads the same count field and is true only when it is zero.
            var __ret = *(int*)((_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero) + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reverses <self> sequence.
        /// </summary>  
        public void Reverse()
        {
            // Reverse and Exchange act on the base-sequence part, which starts at the same
            // shifted-back address.
            Methods.NCollection_BaseSequence_PReverse(((global::NCollection_BaseSequence*)(_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero)));
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Exchanges the items  of  range
        /// [I, J] such that the last become first.
        /// </summary>  
        public void Exchange(int I, int J)
        {
            Methods.NCollection_BaseSequence_PExchange(((global::NCollection_BaseSequence*)(_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero)), I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Splitting operation to quickly cut the sequence into to parts.
        /// theSeq  becomes  a sub-sequence  of  [self]  from the theIndex
        /// to the Upper() of [self].
        /// </summary>  
        public void Split(int theIndex, ProjLib_HSequenceOfHSequenceOfPnt theSeq)
        {
            global::ProjLib_HSequenceOfHSequenceOfPnt* __native_theSeqArgument = theSeq.NativeInstance;
            // Empties theSeq first so that it ends up holding only the items moved out of this
            // sequence.
            Methods.SequenceOfHSequenceOfPnt_Clear((NativeSequence5*)__native_theSeqArgument, ((opencascade.NativeSequenceHeader*)((_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero) + 4)));
            // Items from theIndex to Upper() move into theSeq. For example, with 5 items and
            // theIndex 3, this keeps items 1 and 2, and theSeq receives the former items 3 to 5.
            Methods.NCollection_BaseSequence_PSplit(((global::NCollection_BaseSequence*)(_NativeInstance != null ? (IntPtr)((global::Standard_Transient*)_NativeInstance) - 28 : IntPtr.Zero)), theIndex, ((global::NCollection_BaseSequence*)__native_theSeqArgument));
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps an existing native pointer without creating a new native object.
        /// </summary>
        public static ProjLib_HSequenceOfHSequenceOfPnt CreateDowncasted(global::ProjLib_HSequenceOfHSequenceOfPnt* instance)
        {
            return new ProjLib_HSequenceOfHSequenceOfPnt(instance);
        }

        public IEnumerator<TColgp_HSequenceOfPnt> GetEnumerator()
        {
            // The bounds are read at this call; an empty sequence passes 1 and 0.
            return new SequenceOfPntEnumerator(this, Lower(), Upper());
        }

        public IEnumerator GetEnumerator2()
        {
            return new SequenceOfPntEnumerator(this, Lower(), Upper());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}

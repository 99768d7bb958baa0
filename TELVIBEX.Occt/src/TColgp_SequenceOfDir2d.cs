using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Represents the native OpenCASCADE class <c>TColgp_SequenceOfDir2d</c>.
    /// <para>
    /// This class is a sequence of <c>Dir2d</c> elements.
    /// </para>
    /// <para>
    /// For detailed documentation of each member, refer to the <a href="https://dev.opencascade.org/doc/refman/html/class_t_colgp___sequence_of_dir2d.html" target="_blank">official OpenCASCADE Documentation</a>.
    /// </para>
    /// </summary>
    public sealed class TColgp_SequenceOfDir2d :
        NativeSequenceBase12,
        IDir2dList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Dir2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Dir2d __ret = *(Dir2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfDir2d</c> instance.
        /// <para>
        /// This constructor is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfDir2d</c> instance to wrap.
        /// </param>
        public unsafe TColgp_SequenceOfDir2d(NativeSequence2* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfDir2d</c> instance.
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfDir2d</c> instance to wrap.
        /// </param>
        /// <param name="isOwner">
        /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
        /// If <c>false</c>, the caller retains ownership.
        /// </param>
        public unsafe TColgp_SequenceOfDir2d(NativeSequence2* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

        /// <summary>
        /// Gets the pointer to the native OCCT instance.
        /// <para>
        /// This member is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        public unsafe NativeSequence2* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Size()
        {
            // Reads the element count straight from the native object, 24 bytes past its start.
            // Length and Upper read the same field, so all three must move together if the native
            // layout changes.
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            // Keeps the wrapper reachable until the raw read is done, so its finalizer cannot free
            // an owned native object while the pointer is still in use.
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Length()
        {
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the lower boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public int Lower()
        {
            // The lower bound is fixed at 1 and never read from native memory, so Lower..Upper is
            // 1..Size. For 5 items that is 1..5; for an empty sequence it is 1..0, which a loop
            // runs zero times.
            var _ret = 1;
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the upper boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Upper()
        {
            // Upper is the count itself because indexing starts at 1.
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns <c>true</c> if the sequence is empty.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True only when the count field is 0; the byte round trip below returns the same
            // value.
            var _ret = *(int*)((byte*)_NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return (byte)(_ret ? 1 : 0) != 0;
        }

        /// <summary>
        /// Reverts this sequence by swapping top and bottom items.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Exchanges two items in the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Splits the sequence in two at the given index.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Split(int theIndex, TColgp_SequenceOfDir2d theSeq)
        {
            // A null theSeq throws here, before any native call is made.
            var theSeq2 = theSeq._NativeInstance;
            var _NativeInstance2 = _NativeInstance;
            // This call comes first and receives theSeq's native object and the address 4 bytes
            // into this one; the split follows.
            Module1.adho(theSeq2, (opencascade.NativeSequenceHeader*)((byte*)_NativeInstance2 + 4));
            // theIndex reaches the native split without any managed range check.
            Module1.aivn((NCollection_BaseSequence*)_NativeInstance2, theIndex, (NCollection_BaseSequence*)theSeq2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.Generic.IEnumerator<Dir2d> GetEnumerator()
        {
            // The count is read once here and handed over as the range end. For 3 items the
            // enumerator gets (this, 1, 3); for an empty sequence it gets (this, 1, 0).
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new Dir2dEnumerator(this, 1, _ret2);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            // Same one-time count snapshot as GetEnumerator, returned as the non-generic
            // interface.
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new Dir2dEnumerator(this, 1, _ret2);
        }

        /// <summary>
        /// Non-generic enumeration goes through GetEnumerator2, so both interfaces cover the same
        /// range.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wrapper for the native class <c>TColgp_SequenceOfDir2d_Iterator</c>.
        /// <para>
        /// This class is an iterator for <c>TColgp_SequenceOfDir2d</c>.
        /// </para>
        /// <para>
        /// The current item can be modified within the sequence using methods SetValue(), Remove(), InsertBefore(), and InsertAfter().
        /// However, it is strongly recommended not to modify the sequence itself (using methods Append(), Clear(), etc.) while an iterator is active.
        /// </para>
        /// <para>
        /// If a collection has more than one iterator, modifying any iterator does not affect the others, except within the methods listed above.
        /// </para>
        /// <para>
        /// For detailed documentation of each member, refer to the <a href="https://dev.opencascade.org/doc/refman/html/class_t_colgp___sequence_of_dir2d.html" target="_blank">official OpenCASCADE Documentation</a>.
        /// </para>
        /// </summary>
        public sealed class Iterator : NativeSequenceIteratorBase8
        {
            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfDir2d_Iterator</c> instance.
            /// <para>
            /// This constructor is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfDir2d_Iterator</c> instance to wrap.
            /// </param>
            public unsafe Iterator(NativeSequence2.Iterator* nativeInstance) : base(nativeInstance, false) { }

            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfDir2d_Iterator</c> instance.
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfDir2d_Iterator</c> instance to wrap.
            /// </param>
            /// <param name="isOwner">
            /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
            /// If <c>false</c>, the caller retains ownership.
            /// </param>
            public unsafe Iterator(NativeSequence2.Iterator* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

            /// <summary>
            /// Gets the pointer to the native OCCT instance.
            /// <para>
            /// This member is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            public unsafe NativeSequence2.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Returns <c>true</c> if there is a current item in the sequence.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // More is true while the first int of the native iterator is non-zero.
                var _ret = (*(int*)_NativeInstance != 0 ? 1 : 0) != 0;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <summary>
            /// Compares two iterators for equality.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(TColgp_SequenceOfDir2d.Iterator theOther)
            {
                // Compares that same first field rather than the pointers, so two separate
                // iterators at one position are equal. A null theOther throws.
                var _ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <inheritdoc />
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                    return true;
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var _type1 = this.GetType();
                var _type2 = obj.GetType();
                // Iterator is sealed, so only another Iterator gets past this check.
                if (!_type1.Equals(_type2) && !_type2.IsSubclassOf(_type1))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                var _other = (Iterator)obj;
                // Equality here uses the native iterator's first field, as IsEqual does, not
                // pointer identity.
                var _ret = *(int*)_NativeInstance == *(int*)_other._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }
        }
    }
}

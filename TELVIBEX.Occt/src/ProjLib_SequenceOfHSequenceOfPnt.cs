namespace TELVIBEX.Occt
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    
    /// <summary>
    /// Sequence of Handles to instances of TColgp_HSequenceOfPnt class. For more information on usage see TCollection_Sequence class.
    /// </summary>
    /// <remarks>
    /// <para>ProjLib_SequenceOfHSequenceOfPnt is implemented as a re-definition of NCollection_Sequence, therefore it supports same API as other NCollection and Standard collections, including direct iteration by C# 'foreach' operator and LINQ extensions.</para>
    /// </remarks>
    public sealed unsafe class ProjLib_SequenceOfHSequenceOfPnt : NativeObjectBase10, ITColgpHSequenceOfPntList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TColgp_HSequenceOfPnt Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = (global::TColgp_HSequenceOfPnt*)*(uint*)__item;
            GC.KeepAlive(this);
            return TColgp_HSequenceOfPnt.CreateDowncasted(__object);
        }

        /// <summary>
        /// Wraps a sequence owned elsewhere; it is never deleted by this wrapper, so the referenced
        /// storage must outlive it.
        /// </summary>
        public ProjLib_SequenceOfHSequenceOfPnt(ref global::TELVIBEX.Occt.NativeSequence5 nativeInstance) : 
                base(((global::TELVIBEX.Occt.NativeSequence5*)(Unsafe.AsPointer(ref nativeInstance))), false)
        {
        }

        /// <summary>
        /// Takes ownership: the native sequence is deleted on Dispose or finalization.
        /// </summary>
        public ProjLib_SequenceOfHSequenceOfPnt(global::TELVIBEX.Occt.NativeSequence5* nativeInstance) : 
                base(nativeInstance, true)
        {
        }
        
        public unsafe global::TELVIBEX.Occt.NativeSequence5* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
        
        /// <summary>
        /// Number of items
        /// </summary>
        public int Size()
        {
            // Item count read directly from byte offset 24. Size, Length, Upper and IsEmpty all
            // rely on this one field.
            int ret = *((int*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }
        
        public int Length()
        {
            int ret = *((int*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Indices are 1-based, so Lower is always 1 and Upper equals Length. For an empty sequence
        /// Lower is 1 and Upper is 0.
        /// </summary>
        public int Lower()
        {
            GC.KeepAlive(this);
            return 1;
        }
        
        public int Upper()
        {
            int ret = *((int*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // True exactly when the count at offset 24 is zero.
            bool ret = (*((int*)((ulong)this._NativeInstance + 24)) == 0);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Reverses the order of the sequence values
        /// </summary>
        public void Reverse()
        {
            global::Module1.NCollection_BaseSequence_PReverse(((global::NCollection_BaseSequence*)(this._NativeInstance)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Exchanges the values at the indices I and J
        /// </summary>
        public void Exchange(int I, int J)
        {
            global::Module1.NCollection_BaseSequence_PExchange(((global::NCollection_BaseSequence*)(this._NativeInstance)), I, J);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Splits the current sequence in two halves : The current sequence is modified to contain only items from Lower to (theIndex - 1). theSeq will contain item from theIndex to Upper.
        /// </summary>
        public void Split(int theIndex, ProjLib_SequenceOfHSequenceOfPnt theSeq)
        {
            NativeSequence5* other = theSeq.NativeInstance;
            NativeSequence5* tthis = this._NativeInstance;
            // theSeq is cleared first, so anything it held is lost. For example, splitting [a, b,
            // c, d] at index 3 leaves this sequence as [a, b] and theSeq as [c, d].
            global::Module1.NativeSequence5_Clear(other, ((global::opencascade.NativeSequenceHeader*)((ulong)tthis + 4)));
            global::Module1.NCollection_BaseSequence_PSplit(((global::NCollection_BaseSequence*)(tthis)), theIndex, ((global::NCollection_BaseSequence*)(other)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Owns its native iterator only when built from a pointer; when built from a reference it
        /// borrows it.
        /// </summary>
        public sealed unsafe class Iterator : NativeIteratorBase8
        {
            /// <summary>
            /// Constructs a ProjLib_SequenceOfHSequenceOfPnt sequence iterator.
            /// </summary>
            public Iterator(ref global::TELVIBEX.Occt.NativeSequence5.Iterator nativeInstance) : 
                    base(((global::TELVIBEX.Occt.NativeSequence5.Iterator*)(Unsafe.AsPointer(ref nativeInstance))), false)
            {
            }

            /// <summary>
            /// Constructs a ProjLib_SequenceOfHSequenceOfPnt sequence iterator.
            /// </summary>
            public Iterator(global::TELVIBEX.Occt.NativeSequence5.Iterator* nativeInstance) : 
                    base(nativeInstance, true)
            {
            }
            
            public unsafe global::TELVIBEX.Occt.NativeSequence5.Iterator* NativeInstance
            {
                get
                {
                    return this._NativeInstance;
                }
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                // The first int of the native iterator is non-zero while it still stands on an
                // item.
                int ret = (*((int*)((ulong)this._NativeInstance)) == 0) ? 0 : 1;
                GC.KeepAlive(this);
                return (ret != 0);
            }
            
            /// <summary>
            /// Compares two sequence iterators
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(global::TELVIBEX.Occt.ProjLib_SequenceOfHSequenceOfPnt.Iterator theOther)
            {
                // Iterators compare equal when that first field matches, that is, when they stand
                // on the same position. theOther must not be null.
                bool ret = (*((int*)((ulong)this._NativeInstance)) == *((int*)((ulong)theOther._NativeInstance)));
                GC.KeepAlive(this);
                return ret;
            }
            
            /// <summary>
            /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
            /// </summary>
            /// <param name="obj">The object to compare with the current object.</param>
            /// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Type lhs = this.GetType();
                Type rhs = obj.GetType();
                // obj is accepted when it has the same type as this iterator or is a subclass of
                // it.
                if (((lhs.Equals(rhs) == false) 
                            && (rhs.IsSubclassOf(lhs) == false)))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                global::TELVIBEX.Occt.NativeSequence5.Iterator* other = ((ProjLib_SequenceOfHSequenceOfPnt.Iterator)(obj))._NativeInstance;
                bool ret = (*((int*)((ulong)this._NativeInstance)) == *((int*)((ulong)other)));
                GC.KeepAlive(this);
                return ret;
            }
        }
        
        public unsafe IEnumerator<TColgp_HSequenceOfPnt> GetEnumerator()
        {
            // The upper bound is read once, here. For example, a count of 3 enumerates indices 1,
            // 2 and 3, and a count of 0 enumerates nothing.
            int arg0 = *((int*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.SequenceOfPntEnumerator(this, 1, arg0);
        }
        
        public unsafe IEnumerator GetEnumerator2()
        {
            int arg0 = *((int*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.SequenceOfPntEnumerator(this, 1, arg0);
        }

        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2, which uses the same
        /// 1-based range.
        /// </summary>
        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
    }
}

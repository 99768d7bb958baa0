namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    ///  Purpose     : Definition of a list of elements of template class Sequence
    ///                to be used as instantiations of classes which require Handles.
    ///
    ///                The Append method adds another sequence at the end of the list.
    ///                The Size method gives the count of elements.
    ///                The Length method is a Size synonym provided for
    ///                conventional purpose since a Sequence is also used as a
    ///                string of elements.
    ///                The Lower method gives the index of the lower element (begins
    ///                from 1 in HSequence).
    ///                The Upper method gives the index of the upper element.
    ///                The IsEmpty method returns True if the sequence is empty.
    ///                The Reverse method reverses the order of elements.
    ///                The Exchange method permutes two elements of the Sequence.
    ///                The Split method divides the Sequence in two after a given
    ///                index.
    /// </summary>
    public sealed unsafe class TColgp_HSequenceOfVec : global::TELVIBEX.Occt.Standard_Transient, global::TELVIBEX.Occt.IVecList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Vec Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            Vec __ret = *(Vec*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        
        /// <summary>
        /// Wraps an existing native sequence. The base holds a pointer to the Standard_Transient
        /// part, 28 bytes into the native object. NativeInstance subtracts the same 28, so change
        /// both together or neither.
        /// </summary>
        public TColgp_HSequenceOfVec(global::TColgp_HSequenceOfVec* nativeInstance) : 
                base(((global::Standard_Transient*)(((byte*)nativeInstance) + 28))) {
        }
        
        /// <summary>
        /// Turns the stored transient pointer back into the sequence pointer. A transient part at
        /// 3028 gives a sequence at 3000. A null stored pointer stays null.
        /// </summary>
        public global::TColgp_HSequenceOfVec* NativeInstance {
            get {
                global::Standard_Transient* thisPtr = this._NativeInstance;
                if ((thisPtr != null)) {
                    return (global::TColgp_HSequenceOfVec*)(((byte*)thisPtr) - 28);
                }
                return null;
            }
        }
        
        /// <summary>
        /// Append another sequence at the end of <me>.
        /// </summary>
        public void Append(global::TELVIBEX.Occt.TColgp_SequenceOfVec theSequence) {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            // A null theSequence throws NullReferenceException while its NativeInstance is read,
            // before the native append begins.
            Module1.actk(((global::TELVIBEX.Occt.NativeVecSequence*)(thisPtr)), theSequence.NativeInstance);
            // Keeps this wrapper reachable until the native call returns, so it cannot be
            // collected while thisPtr is still in use.
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the number of items in this sequence.
        /// </summary>
        public int Size() {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            // The item count is the int 24 bytes into the native object. Length, Upper and IsEmpty
            // read the same field, so they always match.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns the number of items in this sequence. Size is provided as a 
        /// synonym name for this functionality.
        /// </summary>
        public int Length() {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the first item of this
        /// HSequence
        /// </summary>
        public int Lower() {
            // Indexing is 1-based and this bound is fixed. When the sequence is empty, Lower is 1
            // and Upper is 0.
            int __retval = 1;
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the last item of this
        /// HSequence
        /// </summary>
        public int Upper() {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            // The first index is 1, so the last index equals the count. Four items occupy indices
            // 1 to 4.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns True if <me> is empty
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            bool __retval = (*((int*)(((byte*)thisPtr) + 24)) == 0);
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Reverses the order of items in a sequence [1, 2, ..., n],
        /// resulting in the sequence [n, ..., 2, 1].
        /// </summary>
        public void Reverse() {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            // The native object is used through its NCollection_BaseSequence part at offset 0, not
            // through the transient part at 28.
            Module1.aivi(((global::NCollection_BaseSequence*)(thisPtr)));
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Exchanges the <I>I</I>th item and <I>J</I>th item in
        /// the sequence [1, 2, ..., I, ..., J, ...], resulting in the sequence
        /// [1, 2, ..., J, ..., I, ...].
        /// </summary>
        public void Exchange(int I, int J) {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            Module1.aivj(((global::NCollection_BaseSequence*)(thisPtr)), I, J);
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// divides a Sequence into two parts.
        /// current sequence is the first part.
        /// the second part is returned in the HSequence.
        /// </summary>
        public void Split(int theIndex, global::TELVIBEX.Occt.TColgp_HSequenceOfVec theSeq) {
            global::TColgp_HSequenceOfVec* thisPtr = this.NativeInstance;
            // A null theSeq throws NullReferenceException here, before either native call, so this
            // sequence is not changed.
            global::TColgp_HSequenceOfVec* theSeqPtr = theSeq.NativeInstance;
            // Runs before the split, so it sees this sequence whole. It passes theSeq together
            // with the header 4 bytes into this object.
            Module1.adhg(((global::TELVIBEX.Occt.NativeVecSequence*)(theSeqPtr)), ((global::opencascade.NativeSequenceHeader*)(((byte*)thisPtr) + 4)));
            Module1.aivn(((global::NCollection_BaseSequence*)(thisPtr)), theIndex, ((global::NCollection_BaseSequence*)(theSeqPtr)));
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Builds a wrapper exactly as the constructor does and makes no check on what instance
        /// points to.
        /// </summary>
        public static TColgp_HSequenceOfVec CreateDowncasted(global::TColgp_HSequenceOfVec* instance) {
            return new TColgp_HSequenceOfVec(instance);
        }
        
        /// <summary>
        /// Returns an enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.Vec> GetEnumerator() {
            // Lower and Upper are read once here and passed by value, so the enumerator keeps
            // these bounds if the sequence later changes length.
            return new VecEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// Returns a non-generic enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2() {
            return new VecEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// The non-generic path goes through GetEnumerator2 and so shares its bounds.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
        
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.NativeSequenceIteratorBase9 {
            
            /// <summary>
            /// Always passes false for ownsInstance. Use the two-argument form to choose.
            /// </summary>
            public Iterator(global::TELVIBEX.Occt.NativeVecSequence.Iterator* nativeInstance) : 
                    base(nativeInstance, false) {
            }
            
            public Iterator(global::TELVIBEX.Occt.NativeVecSequence.Iterator* nativeInstance, bool ownsInstance) : 
                    base(nativeInstance, ownsInstance) {
            }
            
            public new global::TELVIBEX.Occt.NativeVecSequence.Iterator* NativeInstance {
                get {
                    return ((global::TELVIBEX.Occt.NativeVecSequence.Iterator*)(this._NativeInstance));
                }
            }
            
            /// <summary>
            /// Returns True if there is a current Item in the Sequence.
            /// </summary>
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More() {
                int* thisPtr = ((int*)(this._NativeInstance));
                // Only the first int of the native iterator is read, and any nonzero value counts
                // as a current item.
                bool __retval = ((*thisPtr) != 0);
                System.GC.KeepAlive(this);
                return __retval;
            }
            
            /// <summary>
            /// Returns True if two positions in a Sequnece are the same.
            /// </summary>
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(global::TELVIBEX.Occt.TColgp_HSequenceOfVec.Iterator theOther) {
                int* thisPtr = ((int*)(this._NativeInstance));
                // A null theOther throws NullReferenceException here.
                int* theOtherPtr = ((int*)(theOther._NativeInstance));
                // Compares the same int that More reads, so two iterators both past the end (0 and
                // 0) are equal even over different sequences.
                bool __retval = ((*theOtherPtr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
            
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj) {
                global::TELVIBEX.Occt.TColgp_HSequenceOfVec.Iterator obj1;
                if (object.ReferenceEquals(this, obj)) {
                    return true;
                }
                if (object.ReferenceEquals(null, obj)) {
                    System.GC.KeepAlive(this);
                    return false;
                }
                System.Type thisType = GetType();
                System.Type otherType = obj.GetType();
                // The class is sealed, so only an object of exactly this type passes.
                if ((!(thisType.Equals(otherType) || otherType.IsSubclassOf(thisType)))) {
                    System.GC.KeepAlive(this);
                    return false;
                }
                obj1 = ((global::TELVIBEX.Occt.TColgp_HSequenceOfVec.Iterator)(obj));
                int* thisPtr = ((int*)(this._NativeInstance));
                int* obj1Ptr = ((int*)(obj1._NativeInstance));
                bool __retval = ((*obj1Ptr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
        }
    }
}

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
    public sealed unsafe class TColgp_HSequenceOfVec2d : global::TELVIBEX.Occt.Standard_Transient, global::TELVIBEX.Occt.IVec2dList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Vec2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            Vec2d __ret = *(Vec2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        
        /// <summary>
        /// Wraps an existing native sequence. The base keeps a pointer to the Standard_Transient
        /// part, 28 bytes past the start of the native object. NativeInstance subtracts that same
        /// 28, so both offsets must change together.
        /// </summary>
        public TColgp_HSequenceOfVec2d(global::TColgp_HSequenceOfVec2d* nativeInstance) : 
                base(((global::Standard_Transient*)(((byte*)nativeInstance) + 28))) {
        }
        
        /// <summary>
        /// Recovers the start of the native sequence from the stored transient pointer. A transient
        /// part at 4028 gives a sequence at 4000. A null stored pointer stays null.
        /// </summary>
        public global::TColgp_HSequenceOfVec2d* NativeInstance {
            get {
                global::Standard_Transient* thisPtr = this._NativeInstance;
                if ((thisPtr != null)) {
                    return (global::TColgp_HSequenceOfVec2d*)(((byte*)thisPtr) - 28);
                }
                return null;
            }
        }
        
        /// <summary>
        /// Append another sequence at the end of <me>.
        /// </summary>
        public void Append(global::TELVIBEX.Occt.TColgp_SequenceOfVec2d theSequence) {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            // A null theSequence throws NullReferenceException while its NativeInstance is read,
            // before native code is entered.
            Module1.acsu(((global::TELVIBEX.Occt.NativeVec2dSequence*)(thisPtr)), theSequence.NativeInstance);
            // Keeps this wrapper reachable until the native call returns, so it cannot be
            // collected while thisPtr is in use.
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the number of items in this sequence.
        /// </summary>
        public int Size() {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            // The count lives in the int 24 bytes into the native object. Length, Upper and
            // IsEmpty read the same field, so they always agree.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns the number of items in this sequence. Size is provided as a 
        /// synonym name for this functionality.
        /// </summary>
        public int Length() {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the first item of this
        /// HSequence
        /// </summary>
        public int Lower() {
            // Indices start at 1 and this never changes. For an empty sequence Lower is 1 and
            // Upper is 0.
            int __retval = 1;
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the last item of this
        /// HSequence
        /// </summary>
        public int Upper() {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            // Because the first index is 1, the last index is the count. Two items span indices 1
            // to 2.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns True if <me> is empty
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            bool __retval = (*((int*)(((byte*)thisPtr) + 24)) == 0);
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Reverses the order of items in a sequence [1, 2, ..., n],
        /// resulting in the sequence [n, ..., 2, 1].
        /// </summary>
        public void Reverse() {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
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
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            Module1.aivj(((global::NCollection_BaseSequence*)(thisPtr)), I, J);
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// divides a Sequence into two parts.
        /// current sequence is the first part.
        /// the second part is returned in the HSequence.
        /// </summary>
        public void Split(int theIndex, global::TELVIBEX.Occt.TColgp_HSequenceOfVec2d theSeq) {
            global::TColgp_HSequenceOfVec2d* thisPtr = this.NativeInstance;
            // A null theSeq throws NullReferenceException here, before either native call, so this
            // sequence stays untouched.
            global::TColgp_HSequenceOfVec2d* theSeqPtr = theSeq.NativeInstance;
            // Runs before the split, while this sequence is still whole. It passes theSeq and the
            // header 4 bytes into this object.
            Module1.adha(((global::TELVIBEX.Occt.NativeVec2dSequence*)(theSeqPtr)), ((global::opencascade.NativeSequenceHeader*)(((byte*)thisPtr) + 4)));
            Module1.aivn(((global::NCollection_BaseSequence*)(thisPtr)), theIndex, ((global::NCollection_BaseSequence*)(theSeqPtr)));
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Builds a wrapper exactly as the constructor does, with no check on instance.
        /// </summary>
        public static TColgp_HSequenceOfVec2d CreateDowncasted(global::TColgp_HSequenceOfVec2d* instance) {
            return new TColgp_HSequenceOfVec2d(instance);
        }
        
        /// <summary>
        /// Returns an enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.Vec2d> GetEnumerator() {
            // Lower and Upper are read once and passed by value, so the enumerator keeps these
            // bounds even if the sequence later changes length.
            return new Vec2dEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// Returns a non-generic enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2() {
            return new Vec2dEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// The non-generic path goes through GetEnumerator2, so both paths start from the same
        /// bounds.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
        
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.NativeIteratorVec2d {
            
            /// <summary>
            /// Always passes false for ownsInstance. The two-argument form lets the caller decide.
            /// </summary>
            public Iterator(global::TELVIBEX.Occt.NativeVec2dSequence.Iterator* nativeInstance) : 
                    base(nativeInstance, false) {
            }
            
            public Iterator(global::TELVIBEX.Occt.NativeVec2dSequence.Iterator* nativeInstance, bool ownsInstance) : 
                    base(nativeInstance, ownsInstance) {
            }
            
            public new global::TELVIBEX.Occt.NativeVec2dSequence.Iterator* NativeInstance {
                get {
                    return ((global::TELVIBEX.Occt.NativeVec2dSequence.Iterator*)(this._NativeInstance));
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
            public bool IsEqual(global::TELVIBEX.Occt.TColgp_HSequenceOfVec2d.Iterator theOther) {
                int* thisPtr = ((int*)(this._NativeInstance));
                // A null theOther throws NullReferenceException here.
                int* theOtherPtr = ((int*)(theOther._NativeInstance));
                // Uses the same int that More reads, so two finished iterators (0 and 0) are equal
                // even over different sequences.
                bool __retval = ((*theOtherPtr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
            
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj) {
                global::TELVIBEX.Occt.TColgp_HSequenceOfVec2d.Iterator obj1;
                if (object.ReferenceEquals(this, obj)) {
                    return true;
                }
                if (object.ReferenceEquals(null, obj)) {
                    System.GC.KeepAlive(this);
                    return false;
                }
                System.Type thisType = GetType();
                System.Type otherType = obj.GetType();
                // The class is sealed, so only an object of exactly this type gets past this test.
                if ((!(thisType.Equals(otherType) || otherType.IsSubclassOf(thisType)))) {
                    System.GC.KeepAlive(this);
                    return false;
                }
                obj1 = ((global::TELVIBEX.Occt.TColgp_HSequenceOfVec2d.Iterator)(obj));
                int* thisPtr = ((int*)(this._NativeInstance));
                int* obj1Ptr = ((int*)(obj1._NativeInstance));
                bool __retval = ((*obj1Ptr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
        }
    }
}

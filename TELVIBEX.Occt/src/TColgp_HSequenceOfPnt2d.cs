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
    public sealed unsafe class TColgp_HSequenceOfPnt2d : global::TELVIBEX.Occt.Standard_Transient, global::TELVIBEX.Occt.IPnt2dList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Pnt2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            Pnt2d __ret = *(Pnt2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        
        /// <summary>
        /// Wraps an existing native sequence. The base stores a pointer to the Standard_Transient
        /// part, 28 bytes past the start of the native object. NativeInstance undoes the same 28,
        /// so the two offsets must stay in step.
        /// </summary>
        public TColgp_HSequenceOfPnt2d(global::TColgp_HSequenceOfPnt2d* nativeInstance) : 
                base(((global::Standard_Transient*)(((byte*)nativeInstance) + 28))) {
        }
        
        /// <summary>
        /// Maps the stored transient pointer back to the start of the sequence. A transient part at
        /// 2028 gives a sequence at 2000. A null stored pointer stays null.
        /// </summary>
        public global::TColgp_HSequenceOfPnt2d* NativeInstance {
            get {
                global::Standard_Transient* thisPtr = this._NativeInstance;
                if ((thisPtr != null)) {
                    return (global::TColgp_HSequenceOfPnt2d*)(((byte*)thisPtr) - 28);
                }
                return null;
            }
        }
        
        /// <summary>
        /// Append another sequence at the end of <me>.
        /// </summary>
        public void Append(global::TELVIBEX.Occt.TColgp_SequenceOfPnt2d theSequence) {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            // A null theSequence throws NullReferenceException while its NativeInstance is read,
            // before any native code runs.
            Module1.acua(((global::TELVIBEX.Occt.NativePnt2dSequence*)(thisPtr)), theSequence.NativeInstance);
            // Keeps this wrapper reachable until the native call has returned, so it cannot be
            // collected while thisPtr is still in use.
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the number of items in this sequence.
        /// </summary>
        public int Size() {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            // The count is the int 24 bytes into the native object. Length, Upper and IsEmpty read
            // this same field, so they never disagree.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns the number of items in this sequence. Size is provided as a 
        /// synonym name for this functionality.
        /// </summary>
        public int Length() {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the first item of this
        /// HSequence
        /// </summary>
        public int Lower() {
            // Indices start at 1 and this never changes. An empty sequence gives Lower 1 and Upper
            // 0.
            int __retval = 1;
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// return the Index of the last item of this
        /// HSequence
        /// </summary>
        public int Upper() {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            // With a first index of 1, the last index equals the count. Five items span indices 1
            // to 5.
            int __retval = *((int*)(((byte*)thisPtr) + 24));
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Returns True if <me> is empty
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            bool __retval = (*((int*)(((byte*)thisPtr) + 24)) == 0);
            System.GC.KeepAlive(this);
            return __retval;
        }
        
        /// <summary>
        /// Reverses the order of items in a sequence [1, 2, ..., n],
        /// resulting in the sequence [n, ..., 2, 1].
        /// </summary>
        public void Reverse() {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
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
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            Module1.aivj(((global::NCollection_BaseSequence*)(thisPtr)), I, J);
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// divides a Sequence into two parts.
        /// current sequence is the first part.
        /// the second part is returned in the HSequence.
        /// </summary>
        public void Split(int theIndex, global::TELVIBEX.Occt.TColgp_HSequenceOfPnt2d theSeq) {
            global::TColgp_HSequenceOfPnt2d* thisPtr = this.NativeInstance;
            // A null theSeq throws NullReferenceException here, before either native call, so this
            // sequence stays as it was.
            global::TColgp_HSequenceOfPnt2d* theSeqPtr = theSeq.NativeInstance;
            // Runs before the split, while this sequence is still whole. It passes theSeq and the
            // header 4 bytes into this object.
            Module1.sgn(((global::TELVIBEX.Occt.NativePnt2dSequence*)(theSeqPtr)), ((global::opencascade.NativeSequenceHeader*)(((byte*)thisPtr) + 4)));
            Module1.aivn(((global::NCollection_BaseSequence*)(thisPtr)), theIndex, ((global::NCollection_BaseSequence*)(theSeqPtr)));
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Builds a wrapper just as the constructor does, with no type check on instance.
        /// </summary>
        public static TColgp_HSequenceOfPnt2d CreateDowncasted(global::TColgp_HSequenceOfPnt2d* instance) {
            return new TColgp_HSequenceOfPnt2d(instance);
        }
        
        /// <summary>
        /// Returns an enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.Pnt2d> GetEnumerator() {
            // Lower and Upper are read once and passed by value, so later changes in length do not
            // move the enumerator's bounds.
            return new Pnt2dEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// Returns a non-generic enumerator over the items from <see cref="Lower"/> to <see cref="Upper"/>.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2() {
            return new Pnt2dEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// The non-generic path uses GetEnumerator2, so it starts from the same bounds as the
        /// generic one.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
        
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.Point2dSequenceIteratorBase {
            
            /// <summary>
            /// Always passes false for ownsInstance. The two-argument form lets the caller choose.
            /// </summary>
            public Iterator(global::TELVIBEX.Occt.NativePnt2dSequence.Iterator* nativeInstance) : 
                    base(nativeInstance, false) {
            }
            
            public Iterator(global::TELVIBEX.Occt.NativePnt2dSequence.Iterator* nativeInstance, bool ownsInstance) : 
                    base(nativeInstance, ownsInstance) {
            }
            
            public new global::TELVIBEX.Occt.NativePnt2dSequence.Iterator* NativeInstance {
                get {
                    return ((global::TELVIBEX.Occt.NativePnt2dSequence.Iterator*)(this._NativeInstance));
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
            public bool IsEqual(global::TELVIBEX.Occt.TColgp_HSequenceOfPnt2d.Iterator theOther) {
                int* thisPtr = ((int*)(this._NativeInstance));
                // A null theOther throws NullReferenceException here.
                int* theOtherPtr = ((int*)(theOther._NativeInstance));
                // Uses the same int that More reads, so two finished iterators (0 and 0) compare
                // equal even over different sequences.
                bool __retval = ((*theOtherPtr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
            
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj) {
                global::TELVIBEX.Occt.TColgp_HSequenceOfPnt2d.Iterator obj1;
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
                obj1 = ((global::TELVIBEX.Occt.TColgp_HSequenceOfPnt2d.Iterator)(obj));
                int* thisPtr = ((int*)(this._NativeInstance));
                int* obj1Ptr = ((int*)(obj1._NativeInstance));
                bool __retval = ((*obj1Ptr) == (*thisPtr));
                System.GC.KeepAlive(this);
                return __retval;
            }
        }
    }
}

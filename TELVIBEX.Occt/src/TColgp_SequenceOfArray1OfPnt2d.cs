namespace TELVIBEX.Occt
{
    /// <summary>
    /// Purpose:     Definition of sequence of class Array1OfPnt2d
    /// Size of sequence    : dynamic
    /// Items number begin from : 1
    /// </summary>
    public sealed class TColgp_SequenceOfArray1OfPnt2d : global::TELVIBEX.Occt.Pnt2dSequenceHandleBase, global::TELVIBEX.Occt.ITColgpHArray1OfPnt2dList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TColgp_HArray1OfPnt2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = (global::TColgp_HArray1OfPnt2d*)*(uint*)__item;
            GC.KeepAlive(this);
            return TColgp_HArray1OfPnt2d.CreateDowncasted(__object);
        }

        /// <summary>
        /// Byte offset of the element count. Size, Length, Upper, IsEmpty and both enumerators rely
        /// on it.
        /// </summary>
        private const int SizeOffset = 24;
        private const int HeaderOffset = 4;

        /// <summary>
        /// Constructors 
        /// </summary>
        public unsafe TColgp_SequenceOfArray1OfPnt2d(global::NativeSequenceOfArray1OfPnt2d* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// The ownership flag goes to Pnt2dSequenceHandleBase. The one-argument constructor passes
        /// false, so disposal then leaves the native sequence alone.
        /// </summary>
        public unsafe TColgp_SequenceOfArray1OfPnt2d(global::NativeSequenceOfArray1OfPnt2d* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::NativeSequenceOfArray1OfPnt2d* NativeInstance
        {
            get { return (global::NativeSequenceOfArray1OfPnt2d*)_NativeInstance; }
        }

        /// <summary>
        /// KeepAlive keeps the wrapper reachable until the count is read, so the finalizer cannot
        /// free the native sequence mid-read. Length reads the same field.
        /// </summary>
        public unsafe int Size() {
            var __ret = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Length() {
            var __ret = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns the lowest index number in the sequence
        /// </summary>
        public int Lower() {
            System.GC.KeepAlive(this);
            // Numbering is fixed at 1, so Upper equals the count and an empty sequence reports
            // Upper 0.
            return 1;
        }

        /// <summary>
        /// Returns the highest index number in the sequence
        /// </summary>
        public unsafe int Upper() {
            var __ret = *(int*)((byte*)_NativeInstance + SizeOffset); // Length()
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns True if the sequence contains no items
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe bool IsEmpty() {
            var __ret = *(int*)((byte*)_NativeInstance + SizeOffset) == 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reverse the sequence
        /// @warning Performance: O(n)! Use indexes rather than sequence iterator in algorithms.
        /// </summary>
        public unsafe void Reverse() {
            Module1.aivi((global::NCollection_BaseSequence*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Exchange two items in the sequence
        /// </summary>
        public unsafe void Exchange(int I, int J) {
            Module1.aivj((global::NCollection_BaseSequence*)_NativeInstance, I, J);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Split the sequence at given index:
        /// this sequence will contain first [1; theIndex-1] elements, while
        /// theSeq will contain [theIndex; Size()].
        /// theSeq is cleared before obtaining elements.
        /// In case if theIndex is out of [1, Size() + 1] range,
        /// this method does nothing.
        /// </summary>
        public unsafe void Split(int theIndex, global::TELVIBEX.Occt.TColgp_SequenceOfArray1OfPnt2d theSeq) {
            // Reading theSeq's pointer throws NullReferenceException for a null theSeq before any
            // native call is made.
            global::NativeSequenceOfArray1OfPnt2d* __local__theSeq__NativeInstance = theSeq._NativeInstance;
            global::NativeSequenceOfArray1OfPnt2d* __local_this__NativeInstance = _NativeInstance;
            // This call must come before the split call so that it acts on theSeq and this
            // sequence's data at HeaderOffset before elements are moved.
            Module1.snk(__local__theSeq__NativeInstance, (global::NativeSequenceNode*)((byte*)__local_this__NativeInstance + HeaderOffset));
            // With Size 4 and theIndex 2 this keeps item 1 and theSeq gets 2..4. theIndex 5 leaves
            // theSeq empty, and theIndex 1 moves all items.
            Module1.aivn((global::NCollection_BaseSequence*)__local_this__NativeInstance, theIndex, (global::NCollection_BaseSequence*)__local__theSeq__NativeInstance);
            System.GC.KeepAlive(this);
        }
        public unsafe System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.TColgp_HArray1OfPnt2d> GetEnumerator()
        {
            // The count is taken once, so the enumerator walks 1..count as it stood here. An empty
            // sequence yields 1..0.
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.HArray1OfPnt2dEnumerator(this, 1, __it);
        }

        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.HArray1OfPnt2dEnumerator(this, 1, __it);
        }

        /// <summary>
        /// Both foreach paths end in an enumerator of the same kind over the same range.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.Pnt2dSequenceIteratorHandleBase {
            /// <summary>
            /// Constructors 
            /// </summary>
            public unsafe Iterator(global::NativeSequenceOfArray1OfPnt2d.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(global::NativeSequenceOfArray1OfPnt2d.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe global::NativeSequenceOfArray1OfPnt2d.Iterator* NativeInstance
            {
                get { return (global::NativeSequenceOfArray1OfPnt2d.Iterator*)_NativeInstance; }
            }

            /// <summary>
            /// Returns True if there are some values in the sequence.
            /// </summary>
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            public unsafe bool More() {
                bool __ret;
                // More reports false only when the first int of the native iterator is zero.
                if (*(int*)(_NativeInstance) == 0)
                {
                    __ret = false;
                }
                else
                {
                    __ret = true;
                }
                System.GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>
            /// Returns True if two iterators are identical
            /// </summary>
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            public unsafe bool IsEqual(global::TELVIBEX.Occt.TColgp_SequenceOfArray1OfPnt2d.Iterator theOther) {
                // A null theOther throws. Two iterators compare equal when the first int of each
                // native iterator matches.
                var __ret = *(int*)this._NativeInstance == *(int*)theOther._NativeInstance;
                System.GC.KeepAlive(this);
                return __ret;
            }
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj)) return true;
                if (object.ReferenceEquals(null, obj))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                // Because Iterator is sealed, the subclass test never succeeds, so only an exact
                // Iterator is compared.
                if (!this.GetType().Equals(obj.GetType()))
                    if (!obj.GetType().IsSubclassOf(this.GetType()))
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                // This matches IsEqual by comparing the first int of both native iterators.
                var __ret = *(int*)this._NativeInstance == *(int*)((global::TELVIBEX.Occt.TColgp_SequenceOfArray1OfPnt2d.Iterator) obj)._NativeInstance;
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Purpose:     Definition of sequence of class Ax1
    /// Size of sequence    : dynamic
    /// Items number begin from : 1
    /// </summary>
    public sealed class TColgp_SequenceOfAx1 : global::TELVIBEX.Occt.Ax1SequenceHandleBase, global::TELVIBEX.Occt.IAx1List
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Ax1 Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Ax1 __ret = *(Ax1*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Byte offset of the element count, shared by every count, bound and enumerator read in
        /// this class.
        /// </summary>
        private const int SizeOffset = 24;
        private const int HeaderOffset = 4;

        /// <summary>
        /// Constructors 
        /// </summary>
        public unsafe TColgp_SequenceOfAx1(global::NativeSequenceOfAx1* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// The ownership flag is stored by Ax1SequenceHandleBase. The one-argument constructor
        /// passes false, so disposal will not free the native sequence.
        /// </summary>
        public unsafe TColgp_SequenceOfAx1(global::NativeSequenceOfAx1* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::NativeSequenceOfAx1* NativeInstance
        {
            get { return (global::NativeSequenceOfAx1*)_NativeInstance; }
        }

        /// <summary>
        /// KeepAlive after the read stops the finalizer from releasing the native sequence before
        /// the count is taken. Length returns the same field.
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
            // The first index is always 1, so Upper is the count itself and an empty sequence has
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
        public unsafe void Split(int theIndex, global::TELVIBEX.Occt.TColgp_SequenceOfAx1 theSeq) {
            // theSeq must be non-null. Dereferencing a null theSeq throws here, before native
            // memory changes.
            global::NativeSequenceOfAx1* __local__theSeq__NativeInstance = theSeq._NativeInstance;
            global::NativeSequenceOfAx1* __local_this__NativeInstance = _NativeInstance;
            // This call runs first, on theSeq and the data at HeaderOffset in this sequence, while
            // no element has been moved yet.
            Module1.adgk(__local__theSeq__NativeInstance, (global::NativeSequenceNode*)((byte*)__local_this__NativeInstance + HeaderOffset));
            // With Size 6 and theIndex 4 this keeps 1..3 and theSeq receives 4..6. theIndex 7
            // moves nothing, and theIndex 1 moves all six.
            Module1.aivn((global::NCollection_BaseSequence*)__local_this__NativeInstance, theIndex, (global::NCollection_BaseSequence*)__local__theSeq__NativeInstance);
            System.GC.KeepAlive(this);
        }
        public unsafe System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.Ax1> GetEnumerator()
        {
            // A single read of the count fixes the enumerator's range at 1..count, for example
            // 1..0 when empty.
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.Ax1Enumerator(this, 1, __it);
        }

        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.Ax1Enumerator(this, 1, __it);
        }

        /// <summary>
        /// The non-generic enumerator is built by GetEnumerator2 over the same range.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.Ax1SequenceIteratorHandleBase {
            /// <summary>
            /// Constructors 
            /// </summary>
            public unsafe Iterator(global::NativeSequenceOfAx1.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(global::NativeSequenceOfAx1.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe global::NativeSequenceOfAx1.Iterator* NativeInstance
            {
                get { return (global::NativeSequenceOfAx1.Iterator*)_NativeInstance; }
            }

            /// <summary>
            /// Returns True if there are some values in the sequence.
            /// </summary>
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            public unsafe bool More() {
                bool __ret;
                // A zero first int in the native iterator makes More false. Any other value makes
                // it true.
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
            public unsafe bool IsEqual(global::TELVIBEX.Occt.TColgp_SequenceOfAx1.Iterator theOther) {
                // theOther must be non-null. The result depends only on the first int of each
                // native iterator.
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
                // Iterator is sealed, so IsSubclassOf is always false and only an exact Iterator
                // reaches the comparison.
                if (!this.GetType().Equals(obj.GetType()))
                    if (!obj.GetType().IsSubclassOf(this.GetType()))
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                // This is the same first-int comparison as IsEqual.
                var __ret = *(int*)this._NativeInstance == *(int*)((global::TELVIBEX.Occt.TColgp_SequenceOfAx1.Iterator) obj)._NativeInstance;
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

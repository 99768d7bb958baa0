namespace TELVIBEX.Occt
{
    /// <summary>
    /// Purpose:     Definition of sequence of class SpatialPoint
    /// Size of sequence    : dynamic
    /// Items number begin from : 1
    /// </summary>
    public sealed class TColgp_SequenceOfXYZ : global::TELVIBEX.Occt.NativeHandleSeq, global::TELVIBEX.Occt.IXYZList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe XYZ Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            XYZ __ret = *(XYZ*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Byte offset of the element count in the native sequence. Size, Length, Upper, IsEmpty
        /// and both enumerators read the count through this constant, so they stay in step if it
        /// changes.
        /// </summary>
        private const int SizeOffset = 24;
        private const int HeaderOffset = 4;

        /// <summary>
        /// Constructors 
        /// </summary>
        public unsafe TColgp_SequenceOfXYZ(global::NativeSequenceOfXYZ* nativeInstance) : base((global::NativeXYZSequence*)nativeInstance, false)
        {
        }

        /// <summary>
        /// The ownership flag goes to the base. The one-argument constructor passes false.
        /// </summary>
        public unsafe TColgp_SequenceOfXYZ(global::NativeSequenceOfXYZ* nativeInstance, bool deleteOnFinalize) : base((global::NativeXYZSequence*)nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::NativeSequenceOfXYZ* NativeInstance
        {
            get { return (global::NativeSequenceOfXYZ*)_NativeInstance; }
        }

        /// <summary>
        /// KeepAlive after the read keeps this wrapper reachable until the native count has been
        /// read, so a finalizer cannot release the memory during the call. Size and Length read the
        /// same field.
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
            // Indices always start at 1, so Upper equals the count. An empty sequence gives Upper
            // 0, which is below Lower.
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
        public unsafe void Split(int theIndex, global::TELVIBEX.Occt.TColgp_SequenceOfXYZ theSeq) {
            // A null theSeq throws NullReferenceException here, before any native memory is
            // touched.
            global::NativeSequenceOfXYZ* __local__theSeq__NativeInstance = (global::NativeSequenceOfXYZ*)theSeq._NativeInstance;
            global::NativeSequenceOfXYZ* __local_this__NativeInstance = (global::NativeSequenceOfXYZ*)_NativeInstance;
            // This call runs before the split call, so it sees theSeq and the data at HeaderOffset
            // in this sequence before any element moves.
            Module1.adgo(__local__theSeq__NativeInstance, (global::NativeSequenceNode*)((byte*)__local_this__NativeInstance + HeaderOffset));
            // For example, with Size 5 and theIndex 3 this keeps items 1..2 and theSeq receives
            // 3..5. With theIndex 6 (Size + 1) theSeq receives nothing, and with theIndex 1 it
            // receives everything.
            Module1.aivn((global::NCollection_BaseSequence*)__local_this__NativeInstance, theIndex, (global::NCollection_BaseSequence*)__local__theSeq__NativeInstance);
            System.GC.KeepAlive(this);
        }
        public unsafe System.Collections.Generic.IEnumerator<XYZ> GetEnumerator()
        {
            // The count is read once here, and the enumerator gets the fixed range 1..count. An
            // empty sequence gives 1..0.
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.XYZEnumerator(this, 1, __it);
        }

        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            var __it = *(int*)((byte*)_NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.XYZEnumerator(this, 1, __it);
        }

        /// <summary>
        /// The non-generic path goes through GetEnumerator2, which builds the same enumerator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.NativeIteratorSeq {
            /// <summary>
            /// Constructors 
            /// </summary>
            public unsafe Iterator(global::NativeSequenceOfXYZ.Iterator* nativeInstance) : base((global::NativeXYZSequence.Iterator*)nativeInstance, false)
            {
            }

            public unsafe Iterator(global::NativeSequenceOfXYZ.Iterator* nativeInstance, bool deleteOnFinalize) : base((global::NativeXYZSequence.Iterator*)nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe global::NativeSequenceOfXYZ.Iterator* NativeInstance
            {
                get { return (global::NativeSequenceOfXYZ.Iterator*)_NativeInstance; }
            }

            /// <summary>
            /// Returns True if there are some values in the sequence.
            /// </summary>
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            public unsafe bool More() {
                bool __ret;
                // More is false only when the first int of the native iterator is zero.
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
            public unsafe bool IsEqual(global::TELVIBEX.Occt.TColgp_SequenceOfXYZ.Iterator theOther) {
                // theOther must be non-null. Equality depends on the first int of each native
                // iterator, not on the wrapper objects.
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
                // Iterator is sealed, so the subclass check can never pass and only an exact
                // Iterator gets through.
                if (!this.GetType().Equals(obj.GetType()))
                    if (!obj.GetType().IsSubclassOf(this.GetType()))
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                // This is the same test as IsEqual: the first ints of both native iterators must
                // match.
                var __ret = *(int*)this._NativeInstance == *(int*)((global::TELVIBEX.Occt.TColgp_SequenceOfXYZ.Iterator) obj)._NativeInstance;
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

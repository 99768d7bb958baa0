/*
 * Wraps a native sequence of XY values held by pointer, on top of NativeHandleXY. Counts come from
 * the int at byte offset 24 of the native object, with 1-based indexing from Lower 1 to Upper
 * equal to the count. Lookup, reversal, exchange and splitting delegate to Module1 functions, and
 * most members finish with GC.KeepAlive(this) so the wrapper, and the native object it may delete
 * on finalization, outlive the native call. Enumeration hands XYEnumerator a 1..count range taken
 * when the enumerator is made, while the nested Iterator wraps a separate native iterator object.
 */
using global::System;
using global::System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
    public sealed unsafe class TColgp_SequenceOfXY : NativeHandleXY, IXYList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe XY Value(int theIndex)
        {
            // The item pointer from Module1 is dereferenced as XY, which copies the struct into
            // the returned value.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            XY __ret = *(XY*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        public TColgp_SequenceOfXY(NativeXYSequence* nativeInstance)
         : base(nativeInstance, false) {
        }
        /// <summary>
        /// With deleteOnFinalize true, the wrapper owns the native sequence, and NativeHandleXY
        /// calls DeleteInstance when it is disposed or finalized.
        /// </summary>
        public TColgp_SequenceOfXY(NativeXYSequence* nativeInstance, bool deleteOnFinalize)
         : base(nativeInstance, deleteOnFinalize) {
        }
        public NativeXYSequence* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        public int Size() {
            int ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ret;
        }
        public int Length() {
            int ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ret;
        }
        public int Lower() {
            GC.KeepAlive(this);
            return 1;
        }
        public int Upper() {
            int ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ret;
        }
        public bool IsEmpty() {
            // An empty sequence has count 0, which also makes Upper 0 and the enumerator range (1,
            // 0).
            bool ret = *(int*)((byte*)_NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return ret;
        }
        public void Reverse() {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }
        public void Exchange(int I, int J) {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }
        public void Split(int theIndex, TColgp_SequenceOfXY theSeq) {
            NativeXYSequence* otherNative = theSeq._NativeInstance;
            NativeXYSequence* thisNative = _NativeInstance;
            // Module1.adgu must run before Module1.aivn: it gets theSeq's native object and a
            // pointer 4 bytes into this sequence, and then aivn receives theIndex and both
            // sequences.
            Module1.adgu(otherNative, (NativeSequenceHeader*)((byte*)thisNative + 4));
            Module1.aivn((NCollection_BaseSequence*)thisNative, theIndex, (NCollection_BaseSequence*)otherNative);
            GC.KeepAlive(this);
        }
        public global::System.Collections.Generic.IEnumerator<XY> GetEnumerator() {
            // The count is sampled once, so an enumerator made over 4 items keeps the range (1,
            // 4).
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new XYEnumerator(this, 1, len));
        }
        public global::System.Collections.IEnumerator GetEnumerator2() {
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new XYEnumerator(this, 1, len));
        }
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator2();
        }
        public sealed unsafe class Iterator : NativeIteratorXY {
            public Iterator(NativeXYSequence.Iterator* nativeInstance)
             : base(nativeInstance, false) {
            }
            public Iterator(NativeXYSequence.Iterator* nativeInstance, bool deleteOnFinalize)
             : base(nativeInstance, deleteOnFinalize) {
            }
            public NativeXYSequence.Iterator* NativeInstance {
                get {
                    return _NativeInstance;
                }
            }
            public bool More() {
                bool hasMore;
                // Only the first int of the native iterator decides the result: zero gives false,
                // and anything else gives true.
                if (*(int*)_NativeInstance == 0) {
                    hasMore = false;
                }
                else {
                    hasMore = true;
                }
                bool ret = hasMore;
                GC.KeepAlive(this);
                return ret;
            }
            public bool IsEqual(TColgp_SequenceOfXY.Iterator theOther) {
                bool ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return ret;
            }
            public sealed override bool Equals(object obj) {
                bool ret;
                if (object.ReferenceEquals(this, obj)) {
                    return true;
                }
                if (object.ReferenceEquals(null, obj)) {
                    GC.KeepAlive(this);
                    return false;
                }
                var type1 = GetType();
                var type2 = obj.GetType();
                // Rejects obj unless it is this runtime type or derives from it; null was already
                // turned away above.
                if (!type1.Equals(type2) && !type2.IsSubclassOf(type1)) {
                    GC.KeepAlive(this);
                    return false;
                }
                TColgp_SequenceOfXY.Iterator other = (TColgp_SequenceOfXY.Iterator) obj;
                ret = *(int*)_NativeInstance == *(int*)other._NativeInstance;
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}

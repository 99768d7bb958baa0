/*
 * Wraps a native sequence of Vec values reached through a raw pointer, giving count, bounds, item
 * lookup, reordering, splitting and enumeration. Count queries read an int from the native object
 * at byte offset 24, while Value, Reverse, Exchange and Split call into Module1. Indexing is
 * 1-based, with Lower fixed at 1 and Upper equal to the count. Members end with GC.KeepAlive(this)
 * so the wrapper cannot be finalized, and its native object possibly freed, while a native access
 * is still running. The nested Iterator wraps a separate native iterator and reads only its first
 * int.
 */
using global::System;
using global::System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
    public sealed unsafe class TColgp_SequenceOfVec : NativeSequenceBase13, IVecList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Vec Value(int theIndex)
        {
            // Module1 yields a byte pointer to the stored item, and dereferencing it as Vec copies
            // the struct, so the returned value does not follow later edits to the sequence.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Vec __ret = *(Vec*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Passes false for deleteOnFinalize, so this wrapper does not own the native sequence.
        /// </summary>
        public TColgp_SequenceOfVec(NativeVecSequence* nativeInstance)
         : base(nativeInstance, false) {
        }
        public TColgp_SequenceOfVec(NativeVecSequence* nativeInstance, bool deleteOnFinalize)
         : base(nativeInstance, deleteOnFinalize) {
        }
        public NativeVecSequence* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        public int Size() {
            // Size, Length, Upper, IsEmpty and both enumerator factories all read this same int at
            // offset 24.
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
            // Constant because indexing is 1-based, so an empty sequence has Lower 1 above Upper
            // 0.
            return 1;
        }
        public int Upper() {
            int ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ret;
        }
        public bool IsEmpty() {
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
        public void Split(int theIndex, TColgp_SequenceOfVec theSeq) {
            NativeVecSequence* otherNative = theSeq._NativeInstance;
            NativeVecSequence* thisNative = _NativeInstance;
            // Order matters: Module1.adhg first gets theSeq's native object and a pointer 4 bytes
            // into this one, and only then does Module1.aivn receive theIndex and both sequences.
            Module1.adhg(otherNative, (NativeSequenceHeader*)((byte*)thisNative + 4));
            Module1.aivn((NCollection_BaseSequence*)thisNative, theIndex, (NCollection_BaseSequence*)otherNative);
            GC.KeepAlive(this);
        }
        public global::System.Collections.Generic.IEnumerator<Vec> GetEnumerator() {
            // The count is sampled once, so the enumerator's range is fixed at creation: 3 items
            // give (1, 3), and an empty sequence gives (1, 0).
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new VecEnumerator(this, 1, len));
        }
        public global::System.Collections.IEnumerator GetEnumerator2() {
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new VecEnumerator(this, 1, len));
        }
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator2();
        }
        public sealed unsafe class Iterator : NativeSequenceIteratorBase9 {
            public Iterator(NativeVecSequence.Iterator* nativeInstance)
             : base(nativeInstance, false) {
            }
            public Iterator(NativeVecSequence.Iterator* nativeInstance, bool deleteOnFinalize)
             : base(nativeInstance, deleteOnFinalize) {
            }
            public NativeVecSequence.Iterator* NativeInstance {
                get {
                    return _NativeInstance;
                }
            }
            public bool More() {
                bool hasMore;
                // A zero first int in the native iterator means no more items, and any other value
                // means more.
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
            public bool IsEqual(TColgp_SequenceOfVec.Iterator theOther) {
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
                // Only this runtime type or a type derived from it passes; anything else returns
                // false before the cast.
                if (!type1.Equals(type2) && !type2.IsSubclassOf(type1)) {
                    GC.KeepAlive(this);
                    return false;
                }
                TColgp_SequenceOfVec.Iterator other = (TColgp_SequenceOfVec.Iterator) obj;
                ret = *(int*)_NativeInstance == *(int*)other._NativeInstance;
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}

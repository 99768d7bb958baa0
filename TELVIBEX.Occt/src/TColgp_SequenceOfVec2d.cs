/*
 * Wraps a native sequence of Vec2d values behind a pointer, with the same members as the Vec
 * sequence wrapper but built on NativeHandleVec2d. The item count is the int at byte offset 24 of
 * the native object, and indexing runs from 1 to that count. Value, Reverse, Exchange and Split
 * call Module1 entry points, and most members then call GC.KeepAlive(this) so a finalizer cannot
 * release the native object during the call. The nested Iterator derives from NativeIteratorVec2d
 * and judges progress and equality by the first int of its native iterator.
 */
using global::System;
using global::System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
    public sealed unsafe class TColgp_SequenceOfVec2d : NativeHandleVec2d, IVec2dList {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Vec2d Value(int theIndex)
        {
            // The returned byte pointer addresses the stored item, and reading it as Vec2d copies
            // the struct out.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Vec2d __ret = *(Vec2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Non-owning: with deleteOnFinalize false, NativeHandleVec2d's ReleaseNative just nulls
        /// the pointer and never calls DeleteInstance.
        /// </summary>
        public TColgp_SequenceOfVec2d(NativeVec2dSequence* nativeInstance)
         : base(nativeInstance, false) {
        }
        public TColgp_SequenceOfVec2d(NativeVec2dSequence* nativeInstance, bool deleteOnFinalize)
         : base(nativeInstance, deleteOnFinalize) {
        }
        public NativeVec2dSequence* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        public int Size() {
            // Offset 24 holds the count, so a sequence of 5 items returns 5 here and also from
            // Length and Upper.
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
            // Indexing is 1-based, so positions for Value and Exchange run from 1 to Upper.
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
        public void Split(int theIndex, TColgp_SequenceOfVec2d theSeq) {
            NativeVec2dSequence* otherNative = theSeq._NativeInstance;
            NativeVec2dSequence* thisNative = _NativeInstance;
            // Module1.adha runs first, taking theSeq's native object and a pointer 4 bytes into
            // this one, and Module1.aivn then gets theIndex and both sequences.
            Module1.adha(otherNative, (NativeSequenceHeader*)((byte*)thisNative + 4));
            Module1.aivn((NCollection_BaseSequence*)thisNative, theIndex, (NCollection_BaseSequence*)otherNative);
            GC.KeepAlive(this);
        }
        public global::System.Collections.Generic.IEnumerator<Vec2d> GetEnumerator() {
            // Length is read once, so later insertions or removals do not change the 1..len bounds
            // handed to Vec2dEnumerator.
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new Vec2dEnumerator(this, 1, len));
        }
        public global::System.Collections.IEnumerator GetEnumerator2() {
            int len = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return (new Vec2dEnumerator(this, 1, len));
        }
        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2, which builds the same
        /// Vec2dEnumerator.
        /// </summary>
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator2();
        }
        public sealed unsafe class Iterator : NativeIteratorVec2d {
            public Iterator(NativeVec2dSequence.Iterator* nativeInstance)
             : base(nativeInstance, false) {
            }
            public Iterator(NativeVec2dSequence.Iterator* nativeInstance, bool deleteOnFinalize)
             : base(nativeInstance, deleteOnFinalize) {
            }
            public NativeVec2dSequence.Iterator* NativeInstance {
                get {
                    return _NativeInstance;
                }
            }
            public bool More() {
                bool hasMore;
                // Progress is read from the first int of the native iterator, where zero means
                // exhausted.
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
            public bool IsEqual(TColgp_SequenceOfVec2d.Iterator theOther) {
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
                if (!type1.Equals(type2) && !type2.IsSubclassOf(type1)) {
                    GC.KeepAlive(this);
                    return false;
                }
                TColgp_SequenceOfVec2d.Iterator other = (TColgp_SequenceOfVec2d.Iterator) obj;
                // Equality rests on the first ints of the two native iterators, not on the pointer
                // comparison the base class uses.
                ret = *(int*)_NativeInstance == *(int*)other._NativeInstance;
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}

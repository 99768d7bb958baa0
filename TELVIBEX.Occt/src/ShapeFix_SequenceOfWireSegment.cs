/*
 * Wraps a native sequence of ShapeFix_WireSegment items with 1-based indexing. The length is read
 * straight from the seventh int of the native object, while edits and element access go through
 * Module1 calls. Element getters build a fresh native wire segment, pass it to autv with the
 * stored slot and return it in an owning wrapper, and SetValue calls autv with the arguments the
 * other way round. Enumeration hands this sequence, the bound 1 and the current length to
 * WireSegmentEnumerator, and the nested Iterator tracks a position through its first int field.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ShapeFix_SequenceOfWireSegment : NativeWrapper4, System.Collections.Generic.IEnumerable<ShapeFix_WireSegment>
    {
        /// <summary>
        /// Same item as ChangeValue: a copy of the item at theIndex.
        /// </summary>
        public ShapeFix_WireSegment Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        public ShapeFix_SequenceOfWireSegment(NativeWireSegmentSequence* nativeInstance) : base(nativeInstance, false)
        {
        }

        public ShapeFix_SequenceOfWireSegment(NativeWireSegmentSequence* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
        {
        }
        public new NativeWireSegmentSequence* NativeInstance => (NativeWireSegmentSequence*)_NativeInstance;
        public int Size()
        {
            // Index 6 in int units is byte offset 24; Size, Length, Upper and IsEmpty all read
            // this same field, so they always agree.
            int ret = ((int*)_NativeInstance)[6];
            GC.KeepAlive(this);
            return ret;
        }

        public int Length()
        {
            int ret = ((int*)_NativeInstance)[6];
            GC.KeepAlive(this);
            return ret;
        }

        public int Lower()
        {
            GC.KeepAlive(this);
            // Lower is the constant 1, so valid indices run from 1 to Upper; for a length of 3
            // they are 1, 2 and 3.
            return 1;
        }

        public int Upper()
        {
            int ret = ((int*)_NativeInstance)[6];
            GC.KeepAlive(this);
            return ret;
        }

        public bool IsEmpty()
        {
            // An empty sequence has Upper 0, which is below Lower 1.
            bool ret = ((int*)_NativeInstance)[6] == 0;
            GC.KeepAlive(this);
            return ret;
        }

        public void Reverse()
        {
            // Reverse and Exchange pass the pointer cast to NCollection_BaseSequence*, unlike the
            // item-typed calls below.
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Append(ShapeFix_WireSegment theItem)
        {
            // Passes the item's native pointer, and a null theItem throws NullReferenceException
            // before the native call.
            Module1.aarg((NativeWireSegmentSequence*)_NativeInstance, (global::ShapeFix_WireSegment*)theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Prepend(ShapeFix_WireSegment theItem)
        {
            Module1.aarf((NativeWireSegmentSequence*)_NativeInstance, (global::ShapeFix_WireSegment*)theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertBefore(int theIndex, ShapeFix_WireSegment theItem)
        {
            global::ShapeFix_WireSegment* ptr0 = (global::ShapeFix_WireSegment*)theItem.NativeInstance;
            // aard receives theIndex - 1, so InsertBefore(1, x) passes 0 and InsertBefore(3, x)
            // passes 2; InsertAfter uses the same aard name with an iterator position instead of
            // an index.
            Module1.aard((NativeWireSegmentSequence*)_NativeInstance, theIndex - 1, ptr0);
            GC.KeepAlive(this);
        }

        public void InsertAfter(ShapeFix_SequenceOfWireSegment.Iterator thePosition, ShapeFix_WireSegment theItem)
        {
            // A null thePosition or theItem throws NullReferenceException when its NativeInstance
            // is read.
            Module1.aard((NativeWireSegmentSequence*)_NativeInstance, thePosition.NativeInstance, (global::ShapeFix_WireSegment*)theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Split(int theIndex, ShapeFix_SequenceOfWireSegment theSeq)
        {
            NativeWireSegmentSequence* ptr0 = (NativeWireSegmentSequence*)theSeq._NativeInstance;
            NativeWireSegmentSequence* ptr1 = (NativeWireSegmentSequence*)_NativeInstance;
            // theSeq is first passed to aark together with the address four bytes into this
            // object, and only then is aivn called with this sequence, theIndex and theSeq.
            Module1.aark(ptr0, (global::opencascade.NativeSequenceNode*)((byte*)ptr1 + 4L));
            Module1.aivn((NCollection_BaseSequence*)ptr1, theIndex, (NCollection_BaseSequence*)ptr0);
            GC.KeepAlive(this);
        }

        public ShapeFix_WireSegment ChangeFirst()
        {
            global::ShapeFix_WireSegment* __ret;
            // Reserves a 36-byte block through aipf for the result before aapo runs on it.
            global::ShapeFix_WireSegment* ptr1 = (global::ShapeFix_WireSegment*)Module1.aipf(36U);
            bool constructed = false;
            try
            {
                if (ptr1 != null)
                {
                    __ret = Module1.aapo(ptr1);
                }
                else
                {
                    __ret = null;
                }
                // constructed becomes true only after construction completes. If aapo throws, the finally
                // block passes ptr1 to the unwind delete helper with aaxm so the raw block is
                // freed.
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) & Module1.aaxm, ptr1);
                }
            }
            // The new object is passed to autv first and the slot from aqds second, the reverse of
            // the order SetValue uses.
            Module1.autv(__ret, Module1.aqds((NativeWireSegmentSequence*)_NativeInstance));
            GC.KeepAlive(this);
            ShapeFix_WireSegment __result0;
            // The owning constructor is used here, so the returned wrapper frees the new object.
            if (__ret == null) __result0 = null; else __result0 = new ShapeFix_WireSegment(__ret, true);
            return __result0;
        }

        public ShapeFix_WireSegment ChangeLast()
        {
            global::ShapeFix_WireSegment* __ret;
            // Uses the same allocate, construct and guard sequence as ChangeFirst; only the slot
            // lookup differs.
            global::ShapeFix_WireSegment* ptr1 = (global::ShapeFix_WireSegment*)Module1.aipf(36U);
            bool constructed = false;
            try
            {
                if (ptr1 != null)
                {
                    __ret = Module1.aapo(ptr1);
                }
                else
                {
                    __ret = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) & Module1.aaxm, ptr1);
                }
            }
            // The slot comes from aqdq here, where ChangeFirst uses aqds.
            Module1.autv(__ret, Module1.aqdq((NativeWireSegmentSequence*)_NativeInstance));
            GC.KeepAlive(this);
            ShapeFix_WireSegment __result0;
            if (__ret == null) __result0 = null; else __result0 = new ShapeFix_WireSegment(__ret, true);
            return __result0;
        }

        public ShapeFix_WireSegment ChangeValue(int theIndex)
        {
            global::ShapeFix_WireSegment* __ret;
            // Allocation and unwind guard work as in ChangeFirst.
            global::ShapeFix_WireSegment* ptr1 = (global::ShapeFix_WireSegment*)Module1.aipf(36U);
            bool constructed = false;
            try
            {
                if (ptr1 != null)
                {
                    __ret = Module1.aapo(ptr1);
                }
                else
                {
                    __ret = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) & Module1.aaxm, ptr1);
                }
            }
            // theIndex goes to aqdo unchanged with no range check on this side, and SetValue uses
            // the same lookup.
            Module1.autv(__ret, Module1.aqdo((NativeWireSegmentSequence*)_NativeInstance, theIndex));
            GC.KeepAlive(this);
            ShapeFix_WireSegment __result0;
            if (__ret == null) __result0 = null; else __result0 = new ShapeFix_WireSegment(__ret, true);
            return __result0;
        }

        public void SetValue(int theIndex, ShapeFix_WireSegment theItem)
        {
            global::ShapeFix_WireSegment* ptr0 = (global::ShapeFix_WireSegment*)theItem.NativeInstance;
            // Here the slot from aqdo is the first autv argument and theItem the second, and no
            // new object is allocated.
            Module1.autv((global::ShapeFix_WireSegment*)Module1.aqdo((NativeWireSegmentSequence*)_NativeInstance, theIndex), ptr0);
            GC.KeepAlive(this);
        }

        public System.Collections.Generic.IEnumerator<ShapeFix_WireSegment> GetEnumerator()
        {
            // The bounds handed over are 1 and the current length, fixed now, so items appended
            // later are not visited by this enumerator.
            int ret = ((int*)_NativeInstance)[6];
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new WireSegmentEnumerator(this, 1, ret);
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            // Uses the same bounds as GetEnumerator, returned through the non-generic interface.
            int ret = ((int*)_NativeInstance)[6];
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new WireSegmentEnumerator(this, 1, ret);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Calls through the non-generic IEnumerable interface are routed to GetEnumerator2.
            return GetEnumerator2();
        }
        /// <summary>
        /// Position over the sequence is kept as the first int field of the native iterator, and
        /// More, ChangeValue and both equality checks read that field.
        /// </summary>
        public sealed unsafe class Iterator : NativeIteratorBase12
        {
            public Iterator(NativeWireSegmentSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeWireSegmentSequence.Iterator* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeWireSegmentSequence.Iterator* NativeInstance => (NativeWireSegmentSequence.Iterator*)_NativeInstance;
            public bool More()
            {
                bool __result0;
                // More is false only when that field is zero.
                if (((int*)_NativeInstance)[0] == 0) __result0 = false; else __result0 = true;
                GC.KeepAlive(this);
                return __result0;
            }

            public ShapeFix_WireSegment ChangeValue()
            {
                global::ShapeFix_WireSegment* __ret;
                // Allocates and constructs the result as the sequence getters do.
                global::ShapeFix_WireSegment* ptr1 = (global::ShapeFix_WireSegment*)Module1.aipf(36U);
                bool constructed = false;
                try
                {
                    if (ptr1 != null)
                    {
                        __ret = Module1.aapo(ptr1);
                    }
                    else
                    {
                        __ret = null;
                    }
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) & Module1.aaxm, ptr1);
                    }
                }
                // The slot eight bytes past the address held in the first int field is handed to
                // autv with the new object. The returned wrapper owns that object.
                Module1.autv(__ret, (global::ShapeFix_WireSegment*)(((int*)_NativeInstance)[0] + 8));
                GC.KeepAlive(this);
                ShapeFix_WireSegment __result0;
                if (__ret == null) __result0 = null; else __result0 = new ShapeFix_WireSegment(__ret, true);
                return __result0;
            }

            public bool IsEqual(ShapeFix_SequenceOfWireSegment.Iterator theOther)
            {
                bool __result0;
                // Two iterators are equal when their first int fields match, no matter which
                // wrapper objects hold them.
                if (((int*)_NativeInstance)[0] == ((int*)theOther._NativeInstance)[0]) __result0 = true; else __result0 = false;
                GC.KeepAlive(this);
                return __result0;
            }

            public override bool Equals(object obj)
            {
                // Accepts obj of this exact type or a subclass; anything else, including null, is
                // unequal.
                if (System.Object.ReferenceEquals(this, obj)) return true;
                if (System.Object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                System.Type thisType = this.GetType();
                System.Type otherType = obj.GetType();
                if (!thisType.Equals(otherType) && !otherType.IsSubclassOf(thisType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var other = (ShapeFix_SequenceOfWireSegment.Iterator)obj;
                bool __result0;
                // After the type check, the comparison is the same field test as IsEqual.
                if (((int*)_NativeInstance)[0] == ((int*)other._NativeInstance)[0]) __result0 = true; else __result0 = false;
                GC.KeepAlive(this);
                return __result0;
            }
        }
    }
}

/*
 * Exposes a native color sequence through a managed wrapper. Count queries read a 32-bit word at
 * offset 24 of the native object, Value walks the native node chain directly, and the other
 * operations pass the native pointer to Module1 functions. Indices are 1-based: Lower is fixed at
 * 1 and Upper equals the count. The nested Iterator wraps a separate native iterator and judges
 * More and equality only from that iterator's first word. Most members end with GC.KeepAlive(this)
 * so the wrapper stays reachable until native access is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed class Aspect_SequenceOfColor : NativeSequenceBase6, IQuantityColorList
    {
        /// <summary>
        /// The one-argument form takes the base default deleteOnFinalize of true, so Dispose or the
        /// finalizer will call DeleteInstance on this native sequence.
        /// </summary>
        public unsafe Aspect_SequenceOfColor(NativeColorSequence* nativeInstance)
            : base(nativeInstance)
        {}

        public unsafe Aspect_SequenceOfColor(NativeColorSequence* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {}

        public unsafe NativeColorSequence* NativeInstance
        {
            get
            {
                return (NativeColorSequence*)_NativeInstance;
            }
        }

        public unsafe Int32 Size()
        {
            // Offset 24 holds the element count; Size, Length, Upper and IsEmpty all read this
            // same word, so they always agree with each other.
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 24));
            // Keeps this wrapper reachable until after the read, so its finalizer cannot release
            // the native object while the pointer is still in use.
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Int32 Length()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        ///  Returns the lowest index
        /// </summary>
        public Int32 Lower()
        {
            GC.KeepAlive(this);
            // The index base is fixed and not read from the native object, so with Upper equal to
            // the count an empty sequence reports Lower 1 and Upper 0.
            return 1;
        }

        public unsafe Int32 Upper()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Boolean IsEmpty()
        {
            var ret = (bool)((*(Int32*)((byte*)_NativeInstance + 24)) == 0);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(Int32 I, Int32 J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, (Int32)I, (Int32)J);
            GC.KeepAlive(this);
        }

        public unsafe void Append(Quantity_Color theItem)
        {
            Module1.oxe((NativeColorSequence*)_NativeInstance, ((global::Quantity_Color*)theItem.NativeInstance));
            GC.KeepAlive(this);
        }

        public unsafe void Prepend(Quantity_Color theItem)
        {
            Module1.oxd((NativeColorSequence*)_NativeInstance, ((global::Quantity_Color*)theItem.NativeInstance));
            GC.KeepAlive(this);
        }

        public unsafe void InsertBefore(Int32 theIndex, Quantity_Color theItem)
        {
            global::Quantity_Color* nativeItem = ((global::Quantity_Color*)theItem.NativeInstance);
            // The 1-based index is lowered by one before the native call: InsertBefore(3, c) hands
            // 2 to Module1.oxb, the same name InsertAfter calls with an iterator instead of an
            // index.
            Module1.oxb((NativeColorSequence*)_NativeInstance, ((Int32)theIndex - 1), nativeItem);
            GC.KeepAlive(this);
        }

        public unsafe void InsertAfter(Iterator thePosition, Quantity_Color theItem)
        {
            Module1.oxb((NativeColorSequence*)_NativeInstance, ((NativeColorSequence.Iterator*)thePosition.NativeInstance), ((global::Quantity_Color*)theItem.NativeInstance));
            GC.KeepAlive(this);
        }

        public unsafe void Split(Int32 theIndex, Aspect_SequenceOfColor theSeq)
        {
            // theSeq must be a live wrapper; a null theSeq throws NullReferenceException here,
            // before any native call is made.
            NativeColorSequence* nativeOther = ((NativeColorSequence*)theSeq._NativeInstance);
            var nativeSequence = (NativeColorSequence*)_NativeInstance;
            // Module1.oex gets theSeq's native object and the address 4 bytes into this sequence's
            // native object; this happens before aivn, which receives theIndex unchanged, unlike
            // InsertBefore.
            Module1.oex(nativeOther, ((opencascade.NativeSequenceHeader*)((byte*)nativeSequence + 4)));
            Module1.aivn((NCollection_BaseSequence*)nativeSequence, (Int32)theIndex, (NCollection_BaseSequence*)nativeOther);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Walks the nodes from the first one (the word at offset 8); each node's first word links
        /// the next, and the color follows the node's two link words. Index 1 is the first
        /// element; the index is not checked.
        /// </summary>
        public unsafe Quantity_Color Value(Int32 theIndex)
        {
            // Link words are read as 32-bit values and widened to a pointer, so this walk relies
            // on the native side using 4-byte addresses.
            byte* node = (byte*)(nint)(*(Int32*)((byte*)_NativeInstance + 8));
            // For theIndex 3 the loop follows two links and lands on the third node; any theIndex
            // of 1 or less follows none and yields the first node.
            for (Int32 i = 1; i < theIndex; i++)
            {
                node = (byte*)(nint)(*(Int32*)node);
            }
            var ret = new Quantity_Color(ref *(global::Quantity_Color*)(node + 8));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe IEnumerator<Quantity_Color> GetEnumerator()
        {
            // The enumerator gets fixed bounds of 1 and the count at creation time; for an empty
            // sequence these are 1 and 0.
            var upper = (Int32)(*(Int32*)((byte*)_NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ColorEnumerator(this, 1, upper);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            var upper = (Int32)(*(Int32*)((byte*)_NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ColorEnumerator(this, 1, upper);
        }

        /// <summary>
        /// Non-generic enumeration goes through GetEnumerator2, which builds the same
        /// ColorEnumerator as the generic method.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wraps its own native iterator pointer, separate from the sequence; the base deletes it
        /// with Module1.delete when deleteOnFinalize is true.
        /// </summary>
        public sealed class Iterator : NativeSequenceIteratorBase5
        {
            public unsafe Iterator(NativeColorSequence.Iterator* nativeInstance)
                : base(nativeInstance)
            {}

            public unsafe Iterator(NativeColorSequence.Iterator* nativeInstance, bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {}

            public unsafe NativeColorSequence.Iterator* NativeInstance
            {
                get
                {
                    return (NativeColorSequence.Iterator*)_NativeInstance;
                }
            }

            public unsafe Boolean More()
            {
                // Only the iterator's first word is inspected: any nonzero value makes More return
                // true.
                var ret = (bool)((*(Int32*)_NativeInstance) != 0);
                GC.KeepAlive(this);
                return ret;
            }

            public unsafe Boolean IsEqual(Aspect_SequenceOfColor.Iterator theOther)
            {
                // Two iterators compare equal when their first words match, even if the wrappers
                // point at different native iterator objects.
                var ret = (bool)((*(Int32*)_NativeInstance) == (*(Int32*)theOther._NativeInstance));
                GC.KeepAlive(this);
                return ret;
            }

            public sealed override unsafe Boolean Equals(Object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var thisType = GetType();
                var otherType = obj.GetType();
                // Objects of an unrelated type return false here, before the cast below is
                // reached.
                if (!thisType.Equals(otherType) && !otherType.IsSubclassOf(thisType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var other = (Aspect_SequenceOfColor.Iterator)obj;
                var ret = (bool)((*(Int32*)_NativeInstance) == (*(Int32*)other._NativeInstance));
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}

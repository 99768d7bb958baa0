/*
 * Wraps a native 1-based sequence of face-and-order items. Size, Length and Upper read the count
 * from byte offset 24, and Lower is fixed at 1, so valid indices run from 1 to the count.
 * ChangeFirst, ChangeLast and ChangeValue return owned copies: a new 16-byte element gets the
 * shape part and the int at offset 12. SetValue instead overwrites the stored element in place.
 * Enumeration hands the range 1 to the count to FaceAndOrderEnumerator. Iterator wraps a native
 * iterator whose first word is the current node.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections;

namespace TELVIBEX.Occt
{
    // Declaration of BRepFill_SequenceOfFaceAndOrder
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    public sealed class BRepFill_SequenceOfFaceAndOrder : NativeCollectionBase6, IBRepFillFaceAndOrderList
    {
        /// <summary>
        /// The item at theIndex (the same item ChangeValue gives).
        /// </summary>
        public BRepFill_FaceAndOrder Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// Borrows the native sequence; disposal does not free it.
        /// </summary>
        public unsafe BRepFill_SequenceOfFaceAndOrder(NativeCollection* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// With deleteOnFinalize true, the wrapper owns the native sequence and frees it on
        /// disposal.
        /// </summary>
        public unsafe BRepFill_SequenceOfFaceAndOrder(NativeCollection* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe NativeCollection* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // Size, Length and Upper read the same int: the item count, which is also the highest
            // valid index.
            int returnVal = *(int*) ((IntPtr) (void*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        public unsafe int Length()
        {
            int returnVal = *(int*) ((IntPtr) (void*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        public int Lower()
        {
            GC.KeepAlive(this);
            // Indexing is 1-based: with 4 items the valid range is 1 to 4.
            return 1;
        }

        public unsafe int Upper()
        {
            int returnVal = *(int*) ((IntPtr) (void*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Empty exactly when the count at offset 24 is 0.
            bool returnVal = *(int*) ((IntPtr) (void*) _NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public unsafe void Reverse()
        {
            Module1.BaseSequenceReverse((NCollection_BaseSequence*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int @I, int @J)
        {
            Module1.BaseSequenceExchange((NCollection_BaseSequence*) _NativeInstance, @I, @J);
            GC.KeepAlive(this);
        }

        public unsafe void Append(BRepFill_FaceAndOrder @theItem)
        {
            Module1.SequenceAppend(_NativeInstance, @theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Prepend(BRepFill_FaceAndOrder @theItem)
        {
            Module1.SequencePrepend(_NativeInstance, @theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void InsertBefore(int @theIndex, BRepFill_FaceAndOrder @theItem)
        {
            global::BRepFill_FaceAndOrder* arg1 = @theItem.NativeInstance;
            // Expressed as an insert after the previous position. InsertBefore(3, x) inserts after
            // item 2, so x becomes item 3 and the old item 3 moves to 4; theIndex 1 becomes an
            // insert after 0.
            Module1.SequenceInsertAfter(_NativeInstance, @theIndex - 1, arg1);
            GC.KeepAlive(this);
        }

        public unsafe void InsertAfter(BRepFill_SequenceOfFaceAndOrder.Iterator @thePosition, BRepFill_FaceAndOrder @theItem)
        {
            // Inserts after the position held by thePosition's native iterator.
            Module1.SequenceInsertAfter(_NativeInstance, @thePosition.@NativeInstance, @theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int @theIndex, BRepFill_SequenceOfFaceAndOrder @theSeq)
        {
            NativeCollection* arg0 = @theSeq.NativeInstance;
            NativeCollection* __instance0 = _NativeInstance;
            // Clears theSeq first, passing a pointer 4 bytes into this sequence's native block.
            // Only then does theSeq receive the items the split moves out, so its old contents are
            // discarded.
            Module1.SequenceClear(arg0, (NativeSequenceHeader*) ((IntPtr) (void*) __instance0 + 4));
            Module1.BaseSequenceSplit((NCollection_BaseSequence*) __instance0, @theIndex, (NCollection_BaseSequence*) arg0);
            GC.KeepAlive(this);
        }

        public unsafe BRepFill_FaceAndOrder ChangeFirst()
        {
            global::BRepFill_FaceAndOrder* __retval;
            // Builds a 16-byte native face-and-order to hold the copy. If construction throws, the
            // finally block frees it through FaceAndOrderDelete.
            global::BRepFill_FaceAndOrder* __allocated = (global::BRepFill_FaceAndOrder*) Module1.Allocate(16u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.FaceAndOrderConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.FaceAndOrderDelete), (void*) __allocated);
                }
            }

            global::BRepFill_FaceAndOrder* __ret = __retval;
            global::BRepFill_FaceAndOrder* __ret1 = Module1.SequenceChangeFirst(_NativeInstance);
            // Copies in two steps: the shape part through ShapeAssign, then the int at byte offset
            // 12 directly. Editing the result does not change the sequence.
            Module1.ShapeAssign((global::TopoDS_Shape*) __ret, (global::TopoDS_Shape*) __ret1);
            *(int*) ((IntPtr) (void*) __retval + 12) = *(int*) ((IntPtr) (void*) __ret1 + 12);
            GC.KeepAlive(this);
            // The returned wrapper owns the copy and frees it on disposal.
            return new BRepFill_FaceAndOrder(__retval, true);
        }

        public unsafe BRepFill_FaceAndOrder ChangeLast()
        {
            global::BRepFill_FaceAndOrder* __retval;
            global::BRepFill_FaceAndOrder* __allocated = (global::BRepFill_FaceAndOrder*) Module1.Allocate(16u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.FaceAndOrderConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.FaceAndOrderDelete), (void*) __allocated);
                }
            }

            global::BRepFill_FaceAndOrder* __ret = __retval;
            // Same copy as ChangeFirst, taken from the last item.
            global::BRepFill_FaceAndOrder* __ret1 = Module1.SequenceChangeLast(_NativeInstance);
            Module1.ShapeAssign((global::TopoDS_Shape*) __ret, (global::TopoDS_Shape*) __ret1);
            *(int*) ((IntPtr) (void*) __retval + 12) = *(int*) ((IntPtr) (void*) __ret1 + 12);
            GC.KeepAlive(this);
            return new BRepFill_FaceAndOrder(__retval, true);
        }

        public unsafe BRepFill_FaceAndOrder ChangeValue(int @theIndex)
        {
            global::BRepFill_FaceAndOrder* __retval;
            global::BRepFill_FaceAndOrder* __allocated = (global::BRepFill_FaceAndOrder*) Module1.Allocate(16u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.FaceAndOrderConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.FaceAndOrderDelete), (void*) __allocated);
                }
            }

            global::BRepFill_FaceAndOrder* __ret = __retval;
            // Copies the item at the 1-based theIndex the same way ChangeFirst does.
            global::BRepFill_FaceAndOrder* __ret1 = Module1.SequenceChangeValue(_NativeInstance, @theIndex);
            Module1.ShapeAssign((global::TopoDS_Shape*) __ret, (global::TopoDS_Shape*) __ret1);
            *(int*) ((IntPtr) (void*) __retval + 12) = *(int*) ((IntPtr) (void*) __ret1 + 12);
            GC.KeepAlive(this);
            return new BRepFill_FaceAndOrder(__retval, true);
        }

        public unsafe void SetValue(int @theIndex, BRepFill_FaceAndOrder @theItem)
        {
            global::BRepFill_FaceAndOrder* arg1 = @theItem.NativeInstance;
            // Unlike the getters, this writes into the stored element in place: it overwrites the
            // element's shape and its int at offset 12 with theItem's.
            global::BRepFill_FaceAndOrder* __ptr = Module1.SequenceChangeValue(_NativeInstance, @theIndex);
            Module1.ShapeAssign((global::TopoDS_Shape*) __ptr, (global::TopoDS_Shape*) arg1);
            *(int*) ((IntPtr) (void*) __ptr + 12) = *(int*) ((IntPtr) (void*) arg1 + 12);
            GC.KeepAlive(this);
        }

        public unsafe IEnumerator<BRepFill_FaceAndOrder> GetEnumerator()
        {
            // The enumerator gets the range 1 to the count read at this call.
            int size = *(int*) ((IntPtr) (void*) _NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new FaceAndOrderEnumerator(this, 1, size);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            // Same range as GetEnumerator, returned as the non-generic IEnumerator.
            int size = *(int*) ((IntPtr) (void*) _NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new FaceAndOrderEnumerator(this, 1, size);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        // Declaration of BRepFill_SequenceOfFaceAndOrder::Iterator
        public sealed class Iterator : NativeCollectionIteratorBase3
        {
            /// <summary>
            /// Borrows the native iterator; disposal does not free it.
            /// </summary>
            public unsafe Iterator(NativeCollection.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(NativeCollection.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe NativeCollection.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                bool __ret;
                // True while the iterator's first word, its current node, is non-zero.
                if (*(int*) _NativeInstance != 0)
                {
                    __ret = true;
                }
                else
                {
                    __ret = false;
                }

                GC.KeepAlive(this);
                return __ret;
            }

            public unsafe BRepFill_FaceAndOrder ChangeValue()
            {
                global::BRepFill_FaceAndOrder* __retval;
                global::BRepFill_FaceAndOrder* __allocated = (global::BRepFill_FaceAndOrder*) Module1.Allocate(16u);
                bool __allocationSuccess = false;
                try
                {
                    if (__allocated != null)
                    {
                        __retval = Module1.FaceAndOrderConstruct(__allocated);
                        __allocationSuccess = true;
                    }
                    else
                    {
                        __retval = null;
                        __allocationSuccess = true;
                    }
                }
                finally
                {
                    if (!__allocationSuccess)
                    {
                        Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.FaceAndOrderDelete), (void*) __allocated);
                    }
                }

                global::BRepFill_FaceAndOrder* __ret = __retval;
                // The current item lies 8 bytes past the start of the current node and is copied
                // out as in ChangeFirst.
                global::BRepFill_FaceAndOrder* __ret1 = (global::BRepFill_FaceAndOrder*) (*(int*) _NativeInstance + 8);
                Module1.ShapeAssign((global::TopoDS_Shape*) __ret, (global::TopoDS_Shape*) __ret1);
                *(int*) ((IntPtr) (void*) __retval + 12) = *(int*) ((IntPtr) (void*) __ret1 + 12);
                GC.KeepAlive(this);
                return new BRepFill_FaceAndOrder(__retval, true);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(BRepFill_SequenceOfFaceAndOrder.Iterator @theOther)
            {
                // Two iterators are equal when their current-node words match, whichever wrapper
                // objects hold them.
                bool __ret = *(int*) _NativeInstance == *(int*) @theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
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

                Type thisType = GetType();
                Type objType = obj.GetType();
                // Accepts only obj of exactly this type or a subclass; anything else is unequal.
                if (!thisType.Equals(objType) && !objType.IsSubclassOf(thisType))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                BRepFill_SequenceOfFaceAndOrder.Iterator __obj = (BRepFill_SequenceOfFaceAndOrder.Iterator) obj;
                // Same current-node comparison as IsEqual.
                bool __ret = *(int*) _NativeInstance == *(int*) __obj._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

/*
 * Wraps a native 1-based sequence of BRepFill_EdgeFaceAndOrder items, exposing count, bounds,
 * insertion, reordering and element access, and enumerating it through EdgeFaceAndOrderEnumerator.
 * Count queries read the int at byte offset 24 of the native sequence directly, while edits go
 * through Module1 entry points, some after casting to NCollection_BaseSequence. The element
 * getters shown never return the stored item's own pointer. Each fills a newly allocated 28-byte
 * block from the stored item's fields and returns a wrapper that owns that block. The nested
 * Iterator keeps its position as an int at offset 0 of its native block.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// 映射 BRepFill_SequenceOfEdgeFaceAndOrder 类型
    /// </summary>
    public sealed unsafe class BRepFill_SequenceOfEdgeFaceAndOrder : NativeSequenceBase11, IBRepFillEdgeFaceAndOrderList
    {
        /// <summary>
        /// The item at theIndex (the same item ChangeValue gives).
        /// </summary>
        public BRepFill_EdgeFaceAndOrder Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// Borrows the referenced native sequence (deleteOnFinalize false); the pointer constructor
        /// below owns its block and frees it on Dispose or finalization.
        /// </summary>
        public BRepFill_SequenceOfEdgeFaceAndOrder(ref NativeSequence nativeInstance):base((NativeSequence*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public BRepFill_SequenceOfEdgeFaceAndOrder(NativeSequence* nativeInstance):base(nativeInstance, true)
        {
        }
        
        public NativeSequence* NativeInstance => _NativeInstance;
        
        /// <summary>
        /// size
        /// </summary>
        public int Size ()
        {
            // Size, Length and Upper all read the same count at byte offset 24, so they always
            // agree: for a sequence of 5 items each returns 5.
            var ____result = *(int*)((long)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// size
        /// </summary>
        public int Length ()
        {
            var ____result = *(int*)((long)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// lower
        /// </summary>
        public int Lower ()
        {
            GC.KeepAlive(this);
            // Lower is fixed at 1, so indices run from 1 to Upper; an empty sequence gives Lower 1
            // and Upper 0.
            return 1;
        }
        
        /// <summary>
        /// upper
        /// </summary>
        public int Upper ()
        {
            var ____result = *(int*)((long)_NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// isEmpty
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty ()
        {
            // Empty exactly when the count at offset 24 is zero.
            var ____result = (*(int*)((long)_NativeInstance + 24) == 0);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Reverse
        /// </summary>
        public void Reverse ()
        {
            Module1.aivi(((NCollection_BaseSequence*)(_NativeInstance)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// 交换
        /// </summary>
        public void Exchange (int I, int J)
        {
            Module1.aivj(((NCollection_BaseSequence*)(_NativeInstance)), I, J);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Append
        /// </summary>
        /// <param name="theItem"></param>
        public void Append (BRepFill_EdgeFaceAndOrder theItem)
        {
            Module1.klt(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Prepend
        /// </summary>
        /// <param name="theItem"></param>
        public void Prepend (BRepFill_EdgeFaceAndOrder theItem)
        {
            Module1.kls(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// InsertBefore
        /// </summary>
        /// <param name="theIndex"></param>
        public void InsertBefore (int theIndex, BRepFill_EdgeFaceAndOrder theItem)
        {
            global::BRepFill_EdgeFaceAndOrder* __theItem_nativeInstance= theItem.NativeInstance;
            // Passes theIndex - 1 to Module1.klq, the same name InsertAfter calls. For example,
            // InsertBefore(3, item) passes 2. No range check is made here, so theIndex 1 passes 0.
            Module1.klq(_NativeInstance, (theIndex - 1), __theItem_nativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// InsertAfter
        /// </summary>
        /// <param name="thePosition"></param>
        public void InsertAfter (Iterator thePosition, BRepFill_EdgeFaceAndOrder theItem)
        {
            // InsertAfter hands the iterator's native position, not an index, to Module1.klq.
            Module1.klq(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// 拆分
        /// </summary>
        /// <param name="theIndex"></param>
        /// <param name="theSeq"></param>
        public void Split (int theIndex, BRepFill_SequenceOfEdgeFaceAndOrder theSeq)
        {
            var ___this__ = _NativeInstance;
            // Split first gives theSeq and the address at byte offset 4 of this sequence to
            // Module1.lpy. It then passes this sequence, theIndex and theSeq to Module1.aivn, in
            // that order.
            Module1.lpy(theSeq._NativeInstance, ((opencascade.NativeSequenceHeader*)(((long)___this__ + 4))));
            Module1.aivn(((NCollection_BaseSequence*)(___this__)), theIndex, ((NCollection_BaseSequence*)(theSeq._NativeInstance)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// ChangeFirst
        /// </summary>
        public BRepFill_EdgeFaceAndOrder ChangeFirst ()
        {
            // Runs a fresh 28-byte block through Module1.khf. The fields of the item whose pointer
            // Module1.aisq returns are then written into it piece by piece.
            var __allocated = (global::BRepFill_EdgeFaceAndOrder*)Module1.aipf(28u);
            global::BRepFill_EdgeFaceAndOrder* result_nativeInstance = __allocated == null ? null : Module1.khf(__allocated);
            var __result__ = Module1.aisq(_NativeInstance);
            Module1.auhu(((global::TopoDS_Shape*)(result_nativeInstance)), ((global::TopoDS_Shape*)(__result__)));
            // The second TopoDS_Shape part sits at byte offset 12 and the trailing int at offset
            // 24, inside the 28-byte block.
            Module1.auhu(((global::TopoDS_Shape*)(((long)result_nativeInstance + 12))), ((global::TopoDS_Shape*)(((long)__result__ + 12))));
            *(int*)((long)result_nativeInstance + 24) = *(int*)((long)__result__ + 24);
            
            GC.KeepAlive(this);
            // The wrapper is built with ownership true, so this separately allocated block is
            // freed with the wrapper and not with the sequence.
            return new BRepFill_EdgeFaceAndOrder(result_nativeInstance, true);
        }
        
        /// <summary>
        /// ChangeLast
        /// </summary>
        public BRepFill_EdgeFaceAndOrder ChangeLast ()
        {
            // Same construction as ChangeFirst, with the source item pointer taken from
            // Module1.aiso.
            var __allocated = (global::BRepFill_EdgeFaceAndOrder*)Module1.aipf(28u);
            global::BRepFill_EdgeFaceAndOrder* result_nativeInstance = __allocated == null ? null : Module1.khf(__allocated);
            var __result__ = Module1.aiso(_NativeInstance);
            Module1.auhu(((global::TopoDS_Shape*)(result_nativeInstance)), ((global::TopoDS_Shape*)(__result__)));
            Module1.auhu(((global::TopoDS_Shape*)(((long)result_nativeInstance + 12))), ((global::TopoDS_Shape*)(((long)__result__ + 12))));
            *(int*)((long)result_nativeInstance + 24) = *(int*)((long)__result__ + 24);
            
            GC.KeepAlive(this);
            return new BRepFill_EdgeFaceAndOrder(result_nativeInstance, true);
        }
        
        /// <summary>
        /// ChangeValue
        /// </summary>
        public BRepFill_EdgeFaceAndOrder ChangeValue (int theIndex)
        {
            // Same construction as ChangeFirst for the item at theIndex, whose pointer comes from
            // Module1.aism; theIndex is not checked here.
            var __allocated = (global::BRepFill_EdgeFaceAndOrder*)Module1.aipf(28u);
            global::BRepFill_EdgeFaceAndOrder* result_nativeInstance = __allocated == null ? null : Module1.khf(__allocated);
            var __result__ = Module1.aism(_NativeInstance, theIndex);
            Module1.auhu(((global::TopoDS_Shape*)(result_nativeInstance)), ((global::TopoDS_Shape*)(__result__)));
            Module1.auhu(((global::TopoDS_Shape*)(((long)result_nativeInstance + 12))), ((global::TopoDS_Shape*)(((long)__result__ + 12))));
            *(int*)((long)result_nativeInstance + 24) = *(int*)((long)__result__ + 24);
            
            GC.KeepAlive(this);
            return new BRepFill_EdgeFaceAndOrder(result_nativeInstance, true);
        }
        
        /// <summary>
        /// SetValue
        /// </summary>
        /// <param name="theIndex"></param>
        /// <param name="theItem"></param>
        public void SetValue (int theIndex, BRepFill_EdgeFaceAndOrder theItem)
        {
            // SetValue passes theIndex unchanged and theItem's native pointer to Module1.klo.
            Module1.klo(_NativeInstance, theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        #region Enumerable
        
        public System.Collections.Generic.IEnumerator<BRepFill_EdgeFaceAndOrder> GetEnumerator()
        {
            // The count is read once, when the enumerator is created, and passed with the lower
            // bound 1, so the enumerator gets the range 1 to the count at that moment.
            var __szz = *(int*)((long)_NativeInstance + 24);
            GC.KeepAlive(this);

            GC.KeepAlive(this);
            return new EdgeFaceAndOrderEnumerator(this, 1, __szz);
        }

        /// <summary>
        /// Non-generic counterpart used by IEnumerable.GetEnumerator; it builds the same enumerator
        /// over the same range.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2()
        {
            var __szz = *(int*)((long)_NativeInstance + 24);
            GC.KeepAlive(this);

            GC.KeepAlive(this);
            return new EdgeFaceAndOrderEnumerator(this, 1, __szz);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        #endregion

        /// <summary>
        /// Sequence iterator whose position is the int at offset 0 of its native block; More,
        /// IsEqual and Equals all compare or test that int.
        /// </summary>
        public sealed unsafe class Iterator : NativeSequenceIteratorBase7
        {
            public Iterator(ref NativeSequence.Iterator nativeInstance):base((NativeSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            
            public Iterator(NativeSequence.Iterator* nativeInstance):base(nativeInstance, true)
            {
            }
            
            public NativeSequence.Iterator* NativeInstance => _NativeInstance;
            
            
            /// <summary>
            /// More
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More ()
            {
                // More is false when the position int is zero.
                var ____result = ((*(int*)(_NativeInstance) == 0) ? 0 : 1);
                GC.KeepAlive(this);
                return ____result != 0;
            }
            
            /// <summary>
            /// ChangeValue
            /// </summary>
            public BRepFill_EdgeFaceAndOrder ChangeValue ()
            {
                var __allocated = (global::BRepFill_EdgeFaceAndOrder*)Module1.aipf(28u);
                global::BRepFill_EdgeFaceAndOrder* result_nativeInstance = __allocated == null ? null : Module1.khf(__allocated);
                // The item address is the position int plus 8. The copy into a new 28-byte block
                // then follows the same steps as the sequence's ChangeValue.
                var __result__ = (global::BRepFill_EdgeFaceAndOrder*)(*(int*)(_NativeInstance) + 8);
                Module1.auhu(((global::TopoDS_Shape*)(result_nativeInstance)), ((global::TopoDS_Shape*)(__result__)));
                Module1.auhu(((global::TopoDS_Shape*)(((long)result_nativeInstance + 12))), ((global::TopoDS_Shape*)(((long)__result__ + 12))));
                *(int*)((long)result_nativeInstance + 24) = *(int*)((long)__result__ + 24);
                
                GC.KeepAlive(this);
                return new BRepFill_EdgeFaceAndOrder(result_nativeInstance, true);
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual (Iterator theOther)
            {
                // Two iterators are equal when their position ints match, even if they are
                // distinct wrapper objects.
                var ____result = (*(int*)(_NativeInstance) == *(int*)(theOther._NativeInstance));
                GC.KeepAlive(this);
                return ____result;
            }
            
            /// <summary>
            /// Determines whether the specified object is equal to the current object.
            /// </summary>
            /// <param name="obj">The object to compare with the current object.</param>
            /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
            [return: MarshalAs(UnmanagedType.U1)]
            public override sealed bool Equals(object obj)
            {
                // The same object is equal at once, and null gives false. An object of another
                // type also gives false. Otherwise the position ints at offset 0 are compared, as
                // in IsEqual.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                else if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                else
                {
                    var thisType = this.GetType();
                    var argType = obj.GetType();
                    if ( !thisType.Equals(argType) && !argType.IsSubclassOf(thisType))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    else
                    {
                        var result = (BRepFill_SequenceOfEdgeFaceAndOrder.Iterator)obj;
                        var ___res = (*(int*)(_NativeInstance) == *(int*)(result._NativeInstance));
                        GC.KeepAlive(this);
                        return ___res;
                    }
                }
            }
        }
    }
}

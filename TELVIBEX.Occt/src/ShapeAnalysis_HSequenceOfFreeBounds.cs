/*
 * Gives a managed, 1-based view of a native sequence of free-bound data held by handle. The
 * wrapper's base stores a pointer 28 bytes into the native object, at its transient part, and
 * NativeInstance subtracts 28 to get the sequence start back. The element count is read from
 * offset 24 of the sequence. Size, Length and Upper return that count, and Lower is always 1.
 * Enumeration hands this sequence and the bounds Lower() and Upper() to FreeBoundDataEnumerator.
 * The nested Iterator compares iterators by the first int of their native memory.
 */
using System;
using System.Collections.Generic;
namespace TELVIBEX.Occt
{
    public sealed class ShapeAnalysis_HSequenceOfFreeBounds : Standard_Transient, IShapeAnalysisFreeBoundDataList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe ShapeAnalysis_FreeBoundData Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __object = (global::ShapeAnalysis_FreeBoundData*)*(uint*)__item;
            GC.KeepAlive(this);
            return ShapeAnalysis_FreeBoundData.CreateDowncasted(__object);
        }

        /// <summary>
        /// The base receives the native address plus 28. For example, a sequence at 1000 stores
        /// 1028, and NativeInstance turns it back into 1000.
        /// </summary>
        public unsafe ShapeAnalysis_HSequenceOfFreeBounds(global::ShapeAnalysis_HSequenceOfFreeBounds* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + 28)) { }
        public unsafe global::ShapeAnalysis_HSequenceOfFreeBounds* NativeInstance
        {
            get
            {
                // A null stored pointer gives null here instead of an address 28 bytes below zero.
                return _NativeInstance != null ? (global::ShapeAnalysis_HSequenceOfFreeBounds*)((byte*)_NativeInstance - 28) : null;
            }
        }
        public unsafe void Append(ShapeAnalysis_SequenceOfFreeBounds theSequence)
        {
            // Passes this sequence and theSequence to a native call, with this pointer cast to the
            // NativeSequence5 type.
            global::Module1.aafo((global::NativeSequence5*)NativeInstance, theSequence.NativeInstance);
            GC.KeepAlive(this);
        }
        public unsafe int Size()
        {
            // The count at offset 24. Size, Length and Upper all read the same int, so they always
            // agree.
            int __ret = *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int Length()
        {
            int __ret = *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        public int Lower()
        {
            GC.KeepAlive(this);
            // Indexing starts at 1, so Upper equals the count. With 3 items, the bounds are 1 and
            // 3.
            return (int)1;
        }
        public unsafe int Upper()
        {
            int __ret = *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool IsEmpty()
        {
            // Empty when the count is 0. Lower and Upper are then 1 and 0.
            bool __ret = *(int*)((byte*)NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Reverse()
        {
            global::Module1.aivi((global::NCollection_BaseSequence*)NativeInstance);
            GC.KeepAlive(this);
        }
        public unsafe void Exchange(int I, int J)
        {
            global::Module1.aivj((global::NCollection_BaseSequence*)NativeInstance, I, J);
            GC.KeepAlive(this);
        }
        public unsafe void Split(int theIndex, ShapeAnalysis_HSequenceOfFreeBounds theSeq)
        {
            // First, theSeq is passed to aaoo together with the address 4 bytes into this
            // sequence, as a node pointer. Then aivn receives this sequence, theIndex and theSeq.
            global::Module1.aaoo((global::NativeSequence5*)theSeq.NativeInstance, (global::NativeSequenceNode*)((byte*)NativeInstance + 4));
            global::Module1.aivn((global::NCollection_BaseSequence*)NativeInstance, theIndex, (global::NCollection_BaseSequence*)theSeq.NativeInstance);
            GC.KeepAlive(this);
        }
        public static unsafe ShapeAnalysis_HSequenceOfFreeBounds CreateDowncasted(global::ShapeAnalysis_HSequenceOfFreeBounds* instance)
        {
            return new ShapeAnalysis_HSequenceOfFreeBounds(instance);
        }
        public IEnumerator<ShapeAnalysis_FreeBoundData> GetEnumerator()
        {
            // Upper is read once here, when the enumerator is made, and passed in with Lower.
            return new FreeBoundDataEnumerator(this, Lower(), Upper());
        }
        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new FreeBoundDataEnumerator(this, Lower(), Upper());
        }
        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2, which builds the same
        /// enumerator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        public sealed class Iterator : NativeSequenceIteratorHandle2
        {
            public unsafe Iterator(global::NativeSequence5.Iterator* nativeInstance, bool deleteOnFinalize = false) : base((global::TELVIBEX.Occt.NativeSequence5.Iterator*)nativeInstance, deleteOnFinalize) { }
            public unsafe new global::NativeSequence5.Iterator* NativeInstance
            {
                get
                {
                    return (global::NativeSequence5.Iterator*)_NativeInstance;
                }
            }
            public unsafe bool More()
            {
                // True while the first int of the native iterator is nonzero.
                bool __ret = ((*(int*)_NativeInstance) == 0) ? false : true;
                GC.KeepAlive(this);
                return __ret;
            }
            public unsafe bool IsEqual(ShapeAnalysis_HSequenceOfFreeBounds.Iterator theOther)
            {
                // Two iterators are equal when the first int of their native memory matches.
                bool __ret = (*(int*)_NativeInstance) == (*(int*)theOther._NativeInstance);
                GC.KeepAlive(this);
                return __ret;
            }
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
                var __typeThis = this.GetType();
                var __typeArg = obj.GetType();
                // obj must have this exact type or a subclass of it. Only then are the two
                // iterators' first native ints compared.
                if (!__typeThis.Equals(__typeArg) && !__typeArg.IsSubclassOf(__typeThis))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                var __ret = *(int*)_NativeInstance == (*(int*)((ShapeAnalysis_HSequenceOfFreeBounds.Iterator)obj)._NativeInstance);
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}

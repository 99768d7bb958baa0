/*
 * Wraps a native sequence of selection handles for 1-based access from .NET. The void* constructor
 * makes a borrowing wrapper and the typed-pointer one an owning wrapper, through the
 * deleteOnFinalize argument passed to NativeSequenceBase5. Counts are read from byte offset 24 of
 * the native sequence and Lower is fixed at 1, while Value walks the native nodes to reach an
 * index before wrapping its handle. Reordering and splitting call the same Module1 routines as
 * SelectMgr_SequenceOfOwner, and the foreach enumerators run from 1 to the count captured when
 * they are created.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe class SelectMgr_SequenceOfSelection : NativeSequenceBase5, ISelectMgrSelectionList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
    /// </summary>
    public unsafe SelectMgr_Selection Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        var __object = (global::SelectMgr_Selection*)*(uint*)__item;
        GC.KeepAlive(this);
        return SelectMgr_Selection.CreateDowncasted(__object);
    }

    public SelectMgr_SequenceOfSelection(void* nativeInstance) : base((NativeSequence4*)nativeInstance, false)
    {
    }

    public SelectMgr_SequenceOfSelection(NativeSequence4* nativeInstance) : base((NativeSequence4*)nativeInstance, deleteOnFinalize: true)
    {
    }

    public NativeSequence4* NativeInstance => (NativeSequence4*)_NativeInstance;

    public int Size()
    {
        // Element count at byte offset 24 of the native sequence; Length, Upper and IsEmpty read
        // the same field.
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public int Length()
    {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public int Lower()
    {
        GC.KeepAlive(this);
        // Fixed lower bound: indexes run from 1 to Upper(), so a 2-item sequence uses 1 and 2.
        return 1;
    }

    public int Upper()
    {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsEmpty()
    {
        bool result = *(int*)((byte*)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return result;
    }

    public void Reverse()
    {
        // Calls the same base-sequence routine as SelectMgr_SequenceOfOwner.Reverse.
        Module1._SelectMgr_SequenceOfSelectionReverse((NCollection_BaseSequence*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public void Exchange(int I, int J)
    {
        Module1._SelectMgr_SequenceOfSelectionExchange((NCollection_BaseSequence*)_NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    public void Split(int theIndex, SelectMgr_SequenceOfSelection theSeq)
    {
        NativeSequence4* ptr = theSeq._NativeInstance;
        NativeSequence4* nativeInstance = (NativeSequence4*)_NativeInstance;
        // Clears theSeq first, passing this sequence's header at byte offset 4, before the native
        // split puts the part of this sequence detached at theIndex into it.
        Module1._SelectMgr_SequenceOfSelectionClear(ptr, (opencascade.NativeSequenceHeader*)((byte*)nativeInstance + 4));
        Module1._SelectMgr_SequenceOfSelectionSplit((NCollection_BaseSequence*)nativeInstance, theIndex, (NCollection_BaseSequence*)ptr);
        GC.KeepAlive(this);
    }

    public IEnumerator<SelectMgr_Selection> GetEnumerator()
    {
        // The count captured here bounds the enumerator, so items appended later are not visited;
        // for 4 items it covers indexes 1 through 4.
        int end = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new SelectionEnumerator(this, 1, end);
    }

    public IEnumerator GetEnumerator2()
    {
        // Non-generic twin of GetEnumerator with the same range; IEnumerable.GetEnumerator below
        // forwards here.
        int end = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new SelectionEnumerator(this, 1, end);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }

    public sealed class Iterator : NativeSequenceIteratorBase4
    {
        public Iterator(void* nativeInstance) : base((NativeSequence4.Iterator*)nativeInstance, false)
        {
        }

        public Iterator(NativeSequence4.Iterator* nativeInstance) : base((NativeSequence4.Iterator*)nativeInstance, deleteOnFinalize: true)
        {
        }

        public NativeSequence4.Iterator* NativeInstance => (NativeSequence4.Iterator*)_NativeInstance;

        public bool More()
        {
            // A nonzero first 4-byte field of the native iterator means an item is current.
            byte result = ((uint)(*(int*)_NativeInstance) != 0) ? ((byte)1) : ((byte)0);
            GC.KeepAlive(this);
            return result != 0;
        }

        public bool IsEqual(SelectMgr_SequenceOfSelection.Iterator theOther)
        {
            // Equal when both iterators hold the same first native field; Equals below applies the
            // same test after its type checks.
            bool result = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            Type type = GetType();
            Type type2 = obj.GetType();
            // Accepts obj of exactly this type or a subclass; any other type is unequal.
            if (!type.Equals(type2) && !type2.IsSubclassOf(type))
            {
                GC.KeepAlive(this);
                return false;
            }

            SelectMgr_SequenceOfSelection.Iterator iterator = (SelectMgr_SequenceOfSelection.Iterator)obj;
            bool result = *(int*)_NativeInstance == *(int*)iterator._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }
}

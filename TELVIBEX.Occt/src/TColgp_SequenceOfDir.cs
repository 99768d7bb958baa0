/*
 * Presents a native sequence of Dir values as a 1-based list. Counts come straight from a field of
 * the native sequence, while lookup, reversal, swapping and splitting go through Module1 calls.
 * Lower is fixed at 1, so Upper, Size and Length all return the stored count. Enumeration passes
 * that lower bound and count to DirEnumerator. The nested Iterator wraps a native sequence
 * iterator and treats a nonzero first field as meaning a current item exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TColgp_SequenceOfDir : NativeSequenceOfDirBase, IDirList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// </summary>
    public unsafe Dir Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        // The Dir is copied out by value, so changing the returned value leaves the sequence
        // unchanged.
        Dir __ret = *(Dir*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe TColgp_SequenceOfDir(NativeSequenceOfDir* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe TColgp_SequenceOfDir(NativeSequenceOfDir* nativeInstance) : base(nativeInstance, true)
    {
    }

    // Gets the unmanaged underlying instance.
    public unsafe NativeSequenceOfDir* NativeInstance { get => _NativeInstance; }

    public unsafe int Size()
    {
        // Stored item count; Length and Upper read the same field.
        var __ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Length()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Fixed at 1; no native field is read.
    /// </summary>
    public int Lower()
    {
        GC.KeepAlive(this);
        return 1;
    }

    public unsafe int Upper()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    [return: MarshalAsAttribute(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Empty exactly when the stored count is 0.
        var __ret = *(int*)((byte*)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe void Reverse()
    {
        Module1.ReverseSequence((NCollection_BaseSequence*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Exchange(int I, int J)
    {
        Module1.ExchangeSequence((NCollection_BaseSequence*)_NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    public unsafe void Split(int theIndex, TColgp_SequenceOfDir theSeq)
    {
        // First calls CopySequenceAllocator with theSeq and the header found at offset 4 of this
        // sequence. SplitSequence then works on this sequence at theIndex, with theSeq as the
        // second sequence.
        NativeSequenceOfDir* __from0 = theSeq._NativeInstance;
        var __ptr2 = (opencascade.NativeSequenceHeader*)((byte*)_NativeInstance + 4);
        Module1.CopySequenceAllocator(__from0, __ptr2);
        Module1.SplitSequence((NCollection_BaseSequence*)_NativeInstance, theIndex, (NCollection_BaseSequence*)__from0);
        GC.KeepAlive(this);
    }

    public unsafe IEnumerator<Dir> GetEnumerator()
    {
        // The count is read once here, so DirEnumerator gets the bounds as they stand at this
        // call, e.g. 1 and 3 for three items.
        var __current = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new DirEnumerator(this, Lower(), __current);
    }

    public unsafe IEnumerator GetEnumerator2()
    {
        var __current = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new DirEnumerator(this, Lower(), __current);
    }

    /// <summary>
    /// Non-generic enumeration goes through GetEnumerator2, which builds the same enumerator.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator2();

    public sealed class Iterator : NativeSequenceOfDirIteratorBase
    {
        public unsafe Iterator(NativeSequenceOfDir.Iterator *nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe Iterator(NativeSequenceOfDir.Iterator *nativeInstance) : base(nativeInstance, true)
        {
        }

        // Gets the unmanaged underlying instance.
        public unsafe NativeSequenceOfDir.Iterator *NativeInstance { get => _NativeInstance; }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool More()
        {
            // A zero first field means the iterator has no current item.
            var __ret = *(int*)_NativeInstance != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsEqual(Iterator theOther)
        {
            // Compares only the first field of each native iterator, not the pointers.
            var __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(theOther);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public sealed override unsafe bool Equals(object obj)
        {
            // Reference identity and null are settled before any native memory is read.
            if (object.ReferenceEquals(this, obj)) return true;
            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }
            var thisType = GetType();
            var thatType = obj.GetType();
            // Accepts only the same runtime type or a subclass, so an unrelated object is never
            // read as an iterator.
            if (!thisType.Equals(thatType)
                && !thatType.IsSubclassOf(thisType))
            {
                GC.KeepAlive(this);
                return false;
            }
            var theOther = (global::TELVIBEX.Occt.TColgp_SequenceOfDir.Iterator) obj;
            var __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(obj);
            return __ret;
        }
    }
}

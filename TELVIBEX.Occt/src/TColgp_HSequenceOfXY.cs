/*
 * Wraps a native handle-managed sequence of 2D XY values. The managed base keeps a pointer 28
 * bytes past the native object's start, and NativeInstance subtracts those 28 bytes again before
 * each access. The item count is read at offset 24 of the native object, indices run from 1 to
 * that count, and reordering, appending and splitting are delegated to native sequence routines.
 * The nested Iterator reports progress and equality from the first int of its native state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe sealed class TColgp_HSequenceOfXY : Standard_Transient, IXYList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// </summary>
    public unsafe XY Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
        // Dereferencing copies the XY struct, so modifying the result leaves the stored item
        // unchanged.
        XY __ret = *(XY*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// The shifted address is what the base class stores; NativeInstance relies on it, since it
    /// subtracts 28 to get back to the object's start.
    /// </summary>
    public TColgp_HSequenceOfXY (global::TColgp_HSequenceOfXY* nativeInstance) :
        base ((global::Standard_Transient*)((IntPtr)nativeInstance+28))
    {}

    /// <summary>
    /// A released wrapper yields null here rather than null minus 28.
    /// </summary>
    public global::TColgp_HSequenceOfXY* NativeInstance => _NativeInstance != null ? (global::TColgp_HSequenceOfXY*)((nint)_NativeInstance-28) : null;

    public void Append(TColgp_SequenceOfXY theSequence)
    {
        var __ptr = NativeInstance;
        var __ptr_theSequence = theSequence.NativeInstance;
        Module1.acse((NativeXYSequence*)__ptr, __ptr_theSequence);
        GC.KeepAlive(this);
    }

    public int Size()
    {
        var __ptr = NativeInstance;
        var __ret = *(int*)((nint)__ptr + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Length()
    {
        var __ptr = NativeInstance;
        var __ret = *(int*)((nint)__ptr + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Lower()
    {
        GC.KeepAlive(this);
        // Sequences start at index 1 here; Upper equals the count, so an empty sequence has Upper
        // 0.
        return 1;
    }

    public int Upper()
    {
        var __ptr = NativeInstance;
        var __ret = *(int*)((nint)__ptr + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        var __ptr = NativeInstance;
        var __ret = *(int*)((nint)__ptr + 24) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public void Reverse()
    {
        var __ptr = NativeInstance;
        Module1.aivi((global::NCollection_BaseSequence*)__ptr);
        GC.KeepAlive(this);
    }

    public void Exchange(int I,
        int J)
    {
        var __ptr = NativeInstance;
        Module1.aivj((global::NCollection_BaseSequence*)__ptr, I, J);
        GC.KeepAlive(this);
    }

    public void Split(int theIndex,
        TColgp_HSequenceOfXY theSeq)
    {
        var __ptr = NativeInstance;
        var __ptr_theSeq = theSeq.NativeInstance;
        // theSeq's native object and this sequence's address plus 4 go to adgu before aivn runs
        // with theIndex; both native objects are used by pointer, so neither wrapper may be
        // disposed beforehand.
        Module1.adgu((NativeXYSequence*)__ptr_theSeq, (opencascade.NativeSequenceHeader*)((IntPtr)(__ptr)+4));
        Module1.aivn((global::NCollection_BaseSequence*)__ptr, theIndex, (global::NCollection_BaseSequence*)(__ptr_theSeq));
        GC.KeepAlive(this);
    }

    public static TColgp_HSequenceOfXY CreateDowncasted(global::TColgp_HSequenceOfXY* instance) => new TColgp_HSequenceOfXY(instance);

    /// <summary>
    /// Range 1..count is captured now; items added afterwards are not visited by this enumerator.
    /// </summary>
    public IEnumerator<XY> GetEnumerator() => new XYEnumerator(this, Lower(), Upper());

    public IEnumerator GetEnumerator2() => new XYEnumerator(this, Lower(), Upper());
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator2();

    public sealed class Iterator : NativeIteratorXY
    {
        public Iterator(ref NativeXYSequence.Iterator nativeInstance) : base((NativeXYSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false) {}

        public Iterator(NativeXYSequence.Iterator* nativeInstance) : base(nativeInstance, true) {}

        public NativeXYSequence.Iterator* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool More()
        {
            var __ptr = (NativeXYSequence.Iterator*)_NativeInstance;
            // A non-zero first field means another item remains.
            var __ret = *(int*)__ptr != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEqual(Iterator theOther)
        {
            var __ptr = (NativeXYSequence.Iterator*)_NativeInstance;
            var __ptr_theOther = (NativeXYSequence.Iterator*)theOther._NativeInstance;
            var __ret = *(int*)__ptr == *(int*)__ptr_theOther;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool Equals(object? obj)
        {
            if (ReferenceEquals(this,obj)) return true;
            if (ReferenceEquals(null,obj)) {GC.KeepAlive(this);return false;}
            // obj must be of this type or a subclass of it; otherwise the answer is false without
            // reading native memory.
            if (GetType () != obj.GetType () && !obj.GetType ().IsSubclassOf (GetType ())) {GC.KeepAlive(this);return false;}
            var __ptr = (NativeXYSequence.Iterator*)_NativeInstance;
            var p1 = (Iterator)obj;
            var __ptr1 = (NativeXYSequence.Iterator*)p1._NativeInstance;
            // Two iterators are equal when the first int of their native states matches.
            var __ret = *(int*)__ptr == *(int*)__ptr1;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}

/*
 * Wraps a native handle-managed sequence of 3D XYZ values. The base class is handed a pointer 28
 * bytes into the native object, and NativeInstance undoes that shift before each use. The count
 * lives at offset 24, valid indices run from 1 to the count, and append, reverse, exchange and
 * split are forwarded to native sequence routines. Items are returned by value, and the nested
 * Iterator judges progress and equality by the first int of its native state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe sealed class TColgp_HSequenceOfXYZ : Standard_Transient, IXYZList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// </summary>
    public unsafe XYZ Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
        // The XYZ struct is copied out, so changing the returned value does not alter the
        // sequence.
        XYZ __ret = *(XYZ*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// The base stores the address plus 28; NativeInstance subtracts 28 again, so the two offsets
    /// must stay in step.
    /// </summary>
    public TColgp_HSequenceOfXYZ (global::TColgp_HSequenceOfXYZ* nativeInstance) :
        base ((global::Standard_Transient*)((IntPtr)nativeInstance+28))
    {}

    /// <summary>
    /// Returns null after release instead of an address 28 bytes below zero.
    /// </summary>
    public global::TColgp_HSequenceOfXYZ* NativeInstance => _NativeInstance != null ? (global::TColgp_HSequenceOfXYZ*)((nint)_NativeInstance-28) : null;

    public void Append(TColgp_SequenceOfXYZ theSequence)
    {
        var __ptr = NativeInstance;
        var __ptr_theSequence = theSequence.NativeInstance;
        Module1.acro((NativeXYZSequence*)__ptr, __ptr_theSequence);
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
        // Indexing is 1-based; Upper is the count, so for an empty sequence Upper is 0 and Lower
        // exceeds it.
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
        TColgp_HSequenceOfXYZ theSeq)
    {
        var __ptr = NativeInstance;
        var __ptr_theSeq = theSeq.NativeInstance;
        // adgu receives theSeq's native object and this sequence's address plus 4 before aivn is
        // called with theIndex, so both wrappers must still hold their native objects.
        Module1.adgo((NativeXYZSequence*)__ptr_theSeq, (opencascade.NativeSequenceHeader*)((IntPtr)(__ptr)+4));
        Module1.aivn((global::NCollection_BaseSequence*)__ptr, theIndex, (global::NCollection_BaseSequence*)(__ptr_theSeq));
        GC.KeepAlive(this);
    }

    public static TColgp_HSequenceOfXYZ CreateDowncasted(global::TColgp_HSequenceOfXYZ* instance) => new TColgp_HSequenceOfXYZ(instance);

    /// <summary>
    /// The enumerator fixes the range 1..count at creation and ignores later growth.
    /// </summary>
    public IEnumerator<XYZ> GetEnumerator() => new XYZEnumerator(this, Lower(), Upper());

    public IEnumerator GetEnumerator2() => new XYZEnumerator(this, Lower(), Upper());
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator2();

    public sealed class Iterator : NativeIteratorSeq
    {
        public Iterator(ref NativeXYZSequence.Iterator nativeInstance) : base((NativeXYZSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false) {}

        public Iterator(NativeXYZSequence.Iterator* nativeInstance) : base(nativeInstance, true) {}

        public NativeXYZSequence.Iterator* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool More()
        {
            var __ptr = (NativeXYZSequence.Iterator*)_NativeInstance;
            // Any non-zero value in the first field means the iterator has not reached the end.
            var __ret = *(int*)__ptr != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEqual(Iterator theOther)
        {
            var __ptr = (NativeXYZSequence.Iterator*)_NativeInstance;
            var __ptr_theOther = (NativeXYZSequence.Iterator*)theOther._NativeInstance;
            var __ret = *(int*)__ptr == *(int*)__ptr_theOther;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool Equals(object? obj)
        {
            if (ReferenceEquals(this,obj)) return true;
            if (ReferenceEquals(null,obj)) {GC.KeepAlive(this);return false;}
            // Rejects objects that are neither this exact type nor a subclass of it before any
            // native memory is read.
            if (GetType () != obj.GetType () && !obj.GetType ().IsSubclassOf (GetType ())) {GC.KeepAlive(this);return false;}
            var __ptr = (NativeXYZSequence.Iterator*)_NativeInstance;
            var p1 = (Iterator)obj;
            var __ptr1 = (NativeXYZSequence.Iterator*)p1._NativeInstance;
            // Equality compares only the first int of each native iterator state.
            var __ret = *(int*)__ptr == *(int*)__ptr1;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}

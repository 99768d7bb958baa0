/*
 * Exposes a native one-dimensional string array whose header holds the lower bound at offset 4,
 * the item count at offset 8, a pointer to the 8-byte items at offset 12 and a deletable flag at
 * offset 16. Size, bounds and emptiness are read straight from that header, while indexed access,
 * assignment and resizing go through native helpers. Each item getter allocates a fresh native
 * string and copies the stored item into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColStd_Array1OfAsciiString : NativeObject13, ITCollectionAsciiStringList
{
    /// <summary>
    /// Same item as ChangeValue: a copy of the item at theIndex.
    /// </summary>
    public TCollection_AsciiString Value(int theIndex)
    {
        return ChangeValue(theIndex);
    }

    /// <summary>
    /// Borrows the struct's address without ownership, so this wrapper never deletes it and the
    /// struct must stay at a fixed address while the wrapper is used.
    /// </summary>
    public TColStd_Array1OfAsciiString (ref NativeAsciiStringArray nativeInstance) :
        base ((NativeAsciiStringArray*)Unsafe.AsPointer(ref nativeInstance), false)
    {}

    /// <summary>
    /// Takes ownership: disposal or finalization deletes the native array.
    /// </summary>
    public TColStd_Array1OfAsciiString (NativeAsciiStringArray* nativeInstance) :
        base (nativeInstance, true)
    {}

    public NativeAsciiStringArray* NativeInstance => _NativeInstance;

    public void Init(TCollection_AsciiString theValue)
    {
        var __ptr_theValue = theValue.NativeInstance;
        var __ptr = _NativeInstance;
        // Assigns theValue to each slot c from 0 to count - 1, found at data + 8*c; an empty array
        // leaves the loop at once.
        for (var c = 0U; c < (uint)*(int*)((nint)__ptr + 8); c++)
        {
            var __ptr1 = (global::TCollection_AsciiString*)(*(byte**)((nint)__ptr + 12) + 8U*c);
            Module1.AssignAsciiString(__ptr1, __ptr_theValue);
        }

        GC.KeepAlive(this);
    }

    public int Size()
    {
        var __ptr = _NativeInstance;
        var __ret = *(int*)((nint)__ptr + 8);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Length()
    {
        var __ptr = _NativeInstance;
        var __ret = *(int*)((nint)__ptr + 8);
        GC.KeepAlive(this);
        return __ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        var __ptr = _NativeInstance;
        var __ret = *(int*)((nint)__ptr + 8) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public int Lower()
    {
        var __ptr = _NativeInstance;
        var __ret = *(int*)((nint)__ptr + 4);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Upper()
    {
        var __ptr = _NativeInstance;
        // Upper = lower + count - 1, e.g. lower 1 and count 5 give 5; an empty array with lower 1
        // gives 0.
        var __ret = *(int*)((nint)__ptr + 4) + *(int*)((nint)__ptr + 8) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public TCollection_AsciiString ChangeFirst()
    {
        // A new 8-byte native string is allocated and constructed; if construction throws, the raw
        // memory is returned before rethrowing.
        var __mem = (global::TCollection_AsciiString*)Module1.aipf(8u);
        global::TCollection_AsciiString* __ret = null;
        if (__mem != null)
        {
            try
            {
                __ret = Module1.ajew(__mem);
            }
            catch
            {
                Module1.ReleaseMemory(__mem);
                throw;
            }
        }
        var __ptr = _NativeInstance;
        // The data pointer at offset 12 is itself the address of the first item, which is copied
        // into the new string.
        Module1.AssignAsciiString(__ret, *(global::TCollection_AsciiString**)((nint)__ptr + 12));
        GC.KeepAlive(this);
        return (__ret == null) ? null! : new TCollection_AsciiString(__ret);
    }

    public TCollection_AsciiString ChangeLast()
    {
        var __mem = (global::TCollection_AsciiString*)Module1.aipf(8u);
        global::TCollection_AsciiString* __ret = null;
        if (__mem != null)
        {
            try
            {
                __ret = Module1.ajew(__mem);
            }
            catch
            {
                Module1.ReleaseMemory(__mem);
                throw;
            }
        }
        var __ptr = _NativeInstance;
        // The last item sits at data + (count - 1) * 8; with count 3 that is data + 16.
        var __last = *(byte**)((nint)__ptr + 12) + (*(int*)((nint)__ptr + 8) - 1) * 8;
        Module1.AssignAsciiString(__ret, (global::TCollection_AsciiString*)__last);
        GC.KeepAlive(this);
        return (__ret == null) ? null! : new TCollection_AsciiString(__ret);
    }

    public TCollection_AsciiString ChangeValue(int theIndex)
    {
        var __mem = (global::TCollection_AsciiString*)Module1.aipf(8u);
        global::TCollection_AsciiString* __ret = null;
        if (__mem != null)
        {
            try
            {
                __ret = Module1.ajew(__mem);
            }
            catch
            {
                Module1.ReleaseMemory(__mem);
                throw;
            }
        }
        // Unlike ChangeFirst and ChangeLast, the item address comes from a native lookup by
        // theIndex rather than pointer arithmetic.
        var __item = Module1.arhp(_NativeInstance, theIndex);
        Module1.AssignAsciiString(__ret, __item);
        GC.KeepAlive(this);
        return (__ret == null) ? null! : new TCollection_AsciiString(__ret);
    }

    public void SetValue(int theIndex,
        TCollection_AsciiString theItem)
    {
        var __ptr = _NativeInstance;
        Module1.arho(__ptr, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public void UpdateLowerBound(int theLower)
    {
        // Only the lower bound moves; the count is untouched, so Upper shifts by the same amount.
        var __ptr = _NativeInstance;
        *(int*)((nint)__ptr + 4) = theLower;
        GC.KeepAlive(this);
    }

    public void UpdateUpperBound(int theUpper)
    {
        // Derives the new lower bound from the count: count 5 and theUpper 10 give lower 6,
        // leaving the length as is.
        var __ptr = _NativeInstance;
        *(int*)((nint)__ptr + 4) = theUpper-*(int*)((nint)__ptr + 8)+1;
        GC.KeepAlive(this);
    }

    public void Resize(int theLower,
        int theUpper,
        [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        var __ptr = _NativeInstance;
        Module1.arhn(__ptr, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDeletable()
    {
        var __ptr = _NativeInstance;
        // Any nonzero flag byte counts as true.
        var __ret = *(byte*)((nint)__ptr + 16) != 0;
        GC.KeepAlive(this);
        return __ret;
    }
    public IEnumerator<TCollection_AsciiString> GetEnumerator()
    {
        var __ptr = _NativeInstance;
        var __ptr_mylowerbound = (int*)((IntPtr)(__ptr)+4);
        GC.KeepAlive(this);
        // Bounds are taken now, so a later Resize or bound update does not change what an existing
        // enumerator visits.
        return new AsciiStringEnumerator (this,*__ptr_mylowerbound,Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        var __ptr = _NativeInstance;
        var __ptr_mylowerbound = (int*)((IntPtr)(__ptr)+4);
        GC.KeepAlive(this);
        return new AsciiStringEnumerator (this,*__ptr_mylowerbound,Upper());
    }
    IEnumerator IEnumerable.GetEnumerator () => GetEnumerator2();
}

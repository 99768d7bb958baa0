/*
 * Exposes a native one-dimensional boolean array using the same header layout as the string array:
 * lower bound at offset 4, item count at offset 8 and deletable flag at offset 16. Bounds and size
 * come from the header directly, item reads and resizing go through native helpers, and
 * enumeration runs over the bounds captured when the enumerator is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColStd_Array1OfBoolean : NativeReference, IBoolList
{
    /// <summary>
    /// Borrowed instance: the wrapper never deletes it, and the referenced struct must not move
    /// while in use.
    /// </summary>
    public TColStd_Array1OfBoolean (ref NativeBooleanArray nativeInstance) :
        base ((NativeBooleanArray*)Unsafe.AsPointer(ref nativeInstance), false)
    {}

    public TColStd_Array1OfBoolean (NativeBooleanArray* nativeInstance) :
        base (nativeInstance, true)
    {}

    public NativeBooleanArray* NativeInstance => _NativeInstance;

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
        var __ret = *(int*)((nint)__ptr + 4) + *(int*)((nint)__ptr + 8) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool Value(int theIndex)
    {
        var __ptr = _NativeInstance;
        // The helper returns the item's address; its byte is read and any nonzero value yields
        // true.
        var __ret = *(byte*)Module1.aoyl(__ptr, theIndex) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ChangeValue(int theIndex)
    {
        var __ptr = _NativeInstance;
        // Reads through a different native helper than Value but returns a plain bool, so the
        // result is a copy and writing to it cannot change the array.
        var __ret = *(byte*)Module1.arhl(__ptr, theIndex) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public void UpdateLowerBound(int theLower)
    {
        var __ptr = _NativeInstance;
        *(int*)((nint)__ptr + 4) = theLower;
        GC.KeepAlive(this);
    }

    public void UpdateUpperBound(int theUpper)
    {
        // Sets lower = theUpper - count + 1; with count 4 and theUpper 3 the lower bound becomes
        // 0.
        var __ptr = _NativeInstance;
        *(int*)((nint)__ptr + 4) = theUpper-*(int*)((nint)__ptr + 8)+1;
        GC.KeepAlive(this);
    }

    public void Resize(int theLower,
        int theUpper,
        [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        var __ptr = _NativeInstance;
        Module1.arhk(__ptr, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDeletable()
    {
        var __ptr = _NativeInstance;
        var __ret = *(byte*)((nint)__ptr + 16) != 0;
        GC.KeepAlive(this);
        return __ret;
    }
    public IEnumerator<bool> GetEnumerator()
    {
        var __ptr = _NativeInstance;
        var __ptr_mylowerbound = (int*)((IntPtr)(__ptr)+4);
        GC.KeepAlive(this);
        // Lower and upper are fixed when the enumerator is created.
        return new BoolEnumerator (this,*__ptr_mylowerbound,Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        var __ptr = _NativeInstance;
        var __ptr_mylowerbound = (int*)((IntPtr)(__ptr)+4);
        GC.KeepAlive(this);
        return new BoolEnumerator (this,*__ptr_mylowerbound,Upper());
    }
    IEnumerator IEnumerable.GetEnumerator () => GetEnumerator2();
}

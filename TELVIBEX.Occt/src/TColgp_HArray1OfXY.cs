/*
 * Wraps a native one-dimensional array of XY items by reading header fields directly: the lower
 * bound at offset 4, the count at 8, the data block address at 12 and a deletable flag byte at 16.
 * The base class keeps a pointer 20 bytes past the start of the native object, and NativeInstance
 * undoes that offset before each read. Upper is computed from lower and count, resizing is handed
 * to Module1, and enumerators are built from the current bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray1OfXY : Standard_Transient, IXYList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// </summary>
    public unsafe XY Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // Slot is theIndex minus the lower bound: with lower 0, index 4 reads the fifth item, four
        // XY sizes past the data address.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(XY) * (theIndex - *(int*)(__header + 4));
        XY __ret = *(XY*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Adds 20 to reach the part of the native object the base class expects; NativeInstance
    /// subtracts the same 20.
    /// </summary>
    public TColgp_HArray1OfXY(global::TColgp_HArray1OfXY* nativeInstance)
        : base((global::Standard_Transient*) ((byte*) nativeInstance + 20))
    {
    }
    
    public global::TColgp_HArray1OfXY* NativeInstance
        => _NativeInstance != null ? (global::TColgp_HArray1OfXY*) ((byte*) _NativeInstance - 20) : null;

    public int Size()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 8);
        GC.KeepAlive(this);
        return __result0;
    }

    public int Length()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 8);
        GC.KeepAlive(this);
        return __result0;
    }

    public bool IsEmpty()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 8)==0;
        GC.KeepAlive(this);
        return __result0;
    }

    public int Lower()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 4);
        GC.KeepAlive(this);
        return __result0;
    }

    public int Upper()
    {
        // With lower 0 and 3 items this gives 0+3-1 = 2; an empty array gives lower-1.
        var __result0 = *(int*) ((byte*) NativeInstance + 4)+*(int*) ((byte*) NativeInstance + 8)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    public void UpdateLowerBound(int theLower)
    {
        *(int*) ((byte*) NativeInstance + 4)=theLower;
        GC.KeepAlive(this);
    }

    public void UpdateUpperBound(int theUpper)
    {
        *(int*) ((byte*) NativeInstance + 4)=theUpper+-*(int*) ((byte*) NativeInstance + 8)+1;
        GC.KeepAlive(this);
    }

    public void Resize(int theLower, int theUpper, bool theToCopyData)
    {
        Module1.ResizeHArray1OfXY((NativePointStruct*) NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        var __result0 = *((byte*) NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public static TColgp_HArray1OfXY CreateDowncasted(global::TColgp_HArray1OfXY* instance)
    {
        return new TColgp_HArray1OfXY(instance);
    }
    
    public IEnumerator<XY> GetEnumerator()
    {
        // Lower and Upper are evaluated at this call, fixing the range for the new enumerator.
        return new XYEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new XYEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}

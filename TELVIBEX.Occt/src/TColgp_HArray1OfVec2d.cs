/*
 * Wraps a native one-dimensional array of Vec2d items by reading its header straight from native
 * memory: the lower bound at offset 4, the item count at 8, the data block address at 12 and a
 * deletable flag byte at 16. The managed base holds an address 20 bytes into the native object,
 * and NativeInstance steps back by those 20 bytes, so every accessor reads through NativeInstance.
 * The upper bound is derived from the lower bound and the count, Resize goes to Module1, and
 * enumeration passes the current Lower and Upper to Vec2dEnumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray1OfVec2d : Standard_Transient, IVec2dList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// </summary>
    public unsafe Vec2d Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // The index minus the lower bound gives the zero-based slot, which is scaled by the item
        // size: with lower 1, index 3 reads slot 2, two items past the block start.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(Vec2d) * (theIndex - *(int*)(__header + 4));
        Vec2d __ret = *(Vec2d*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// The 20-byte shift here must match the 20 bytes subtracted in NativeInstance, or every header
    /// read lands at the wrong offset.
    /// </summary>
    public TColgp_HArray1OfVec2d(global::TColgp_HArray1OfVec2d* nativeInstance)
        : base((global::Standard_Transient*) ((byte*) nativeInstance + 20))
    {
    }
    
    public global::TColgp_HArray1OfVec2d* NativeInstance
        => _NativeInstance != null ? (global::TColgp_HArray1OfVec2d*) ((byte*) _NativeInstance - 20) : null;

    public int Size()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 8);
        // Keeps this wrapper reachable until the native read above has finished.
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
        // Upper is derived rather than stored: lower 1 with 5 items gives 1+5-1 = 5, and 0 items
        // give lower-1, an empty range.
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
        Module1.ResizeHArray1OfVec2d((NativeHandleOfVec2d*) NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        var __result0 = *((byte*) NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public static TColgp_HArray1OfVec2d CreateDowncasted(global::TColgp_HArray1OfVec2d* instance)
    {
        return new TColgp_HArray1OfVec2d(instance);
    }
    
    public IEnumerator<Vec2d> GetEnumerator()
    {
        // The bounds are read once, here, so the enumerator works with the range as it was when it
        // was created.
        return new Vec2dEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new Vec2dEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}

/*
 * Gives managed access to a native one-dimensional array of XYZ items through fixed header
 * offsets: lower bound at 4, item count at 8, data block address at 12 and a deletable flag byte
 * at 16. The base class is handed the native address plus 20, and NativeInstance subtracts 20 to
 * get back to the header. Upper comes from lower and count, Resize calls Module1, and the
 * enumerators receive the current Lower and Upper.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray1OfXYZ : Standard_Transient, IXYZList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// </summary>
    public unsafe XYZ Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // Offset from the data block is (theIndex - lower) items: lower 2 and index 2 read the
        // first item.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(XYZ) * (theIndex - *(int*)(__header + 4));
        XYZ __ret = *(XYZ*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// This +20 and the -20 in NativeInstance must stay equal so header offsets stay right.
    /// </summary>
    public TColgp_HArray1OfXYZ(global::TColgp_HArray1OfXYZ* nativeInstance)
        : base((global::Standard_Transient*) ((byte*) nativeInstance + 20))
    {
    }
    
    public global::TColgp_HArray1OfXYZ* NativeInstance
        => _NativeInstance != null ? (global::TColgp_HArray1OfXYZ*) ((byte*) _NativeInstance - 20) : null;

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
        // Lower 2 with 4 items yields 2+4-1 = 5; when the count is 0 the result is lower-1, so
        // lower exceeds upper.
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
        Module1.ResizeHArray1OfXYZ((NativeXyzArrayData*) NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        var __result0 = *((byte*) NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public static TColgp_HArray1OfXYZ CreateDowncasted(global::TColgp_HArray1OfXYZ* instance)
    {
        return new TColgp_HArray1OfXYZ(instance);
    }
    
    public IEnumerator<XYZ> GetEnumerator()
    {
        // The range is captured when the enumerator is made; bound updates afterwards are not
        // passed to it.
        return new XYZEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new XYZEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}

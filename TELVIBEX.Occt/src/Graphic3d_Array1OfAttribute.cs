/*
 * Wraps a native fixed-size attribute array and reads its bounds straight from native memory. The
 * int 4 bytes in is the lower bound, the int 8 bytes in is the length, and the byte 16 bytes in is
 * the deletable flag. Item reads, SetValue and Resize go through native calls instead. Upper is
 * derived from the lower bound and length, and enumeration walks that inclusive range by calling
 * back into this wrapper. Each member calls GC.KeepAlive after touching the pointer, so the
 * wrapper cannot be finalized, and the native array released, in the middle of a read.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_Array1OfAttribute : NativeHandleBase3, IGraphic3dAttributeList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Graphic3d_Attribute Value(int theIndex)
    {
        // A null native item gives null, not a wrapper around a null pointer.
        var __item = Module1.Graphic3d_Array1OfAttribute_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __item == null ? null : new Graphic3d_Attribute(__item);
    }

    public Graphic3d_Array1OfAttribute(NativeAttributeArray* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Graphic3d_Array1OfAttribute(NativeAttributeArray* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public NativeAttributeArray* NativeInstance => _NativeInstance;

    public int Size()
    {
        int ret = *(int*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return ret;
    }

    public int Length()
    {
        int ret = *(int*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return ret;
    }

    public bool IsEmpty()
    {
        var rv = *(int*)((byte*)_NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return rv;
    }

    public int Lower()
    {
        int ret = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return ret;
    }

    public int Upper()
    {
        // Upper is lower + length - 1: lower 1 and length 3 give 3, and an empty array gives lower
        // minus one, so a loop from lower to upper runs zero times.
        int ret = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
        GC.KeepAlive(this);
        return ret;
    }

    public void SetValue(int theIndex, Graphic3d_Attribute theItem)
    {
        NativeMethods.Array1OfAttributeSetValue(_NativeInstance, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Only the lower bound is stored and the length is kept, so the whole range shifts: lower 1
    /// with length 3 becomes 5..7 after UpdateLowerBound(5).
    /// </summary>
    public void UpdateLowerBound(int theLower)
    {
        *(int*)((byte*)_NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Keeps the length and solves for lower: with length 3, theUpper 10 stores lower 8.
    /// </summary>
    public void UpdateUpperBound(int theUpper)
    {
        *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
        GC.KeepAlive(this);
    }

    public void Resize(int theLower, int theUpper, bool theToCopyData)
    {
        NativeMethods.Array1OfAttributeResize(_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        var rv = *(byte*)((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return rv;
    }

    public IEnumerator<Graphic3d_Attribute> GetEnumerator()
    {
        // The enumerator gets the range from lower to Upper() as it stands at this call.
        int index = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Graphic3dAttributeEnumerator(this, index, Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        int index = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Graphic3dAttributeEnumerator(this, index, Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }
}

/*
 * Gives managed access to a native array of Pnt2d values by reading its header at fixed byte
 * offsets: lower bound at 4, length at 8, element block address at 12, deletable flag byte at 16.
 * Element reads, bounds and enumeration all derive from those fields, and every method keeps the
 * wrapper alive with GC.KeepAlive until its pointer work ends, since the base finalizer may delete
 * an owned array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColgp_Array1OfPnt2d : Pnt2dArrayBase, IPnt2dList {
    public TColgp_Array1OfPnt2d(ref Pnt2dArrayNative nativeInstance) : 
            base((Pnt2dArrayNative*)Unsafe.AsPointer(ref nativeInstance), false)
    {}
    /// <summary>
    /// Takes ownership: the base deletes this array on Dispose or finalization.
    /// </summary>
    public TColgp_Array1OfPnt2d(Pnt2dArrayNative* nativeInstance) : base(nativeInstance, true)
    {}
    public Pnt2dArrayNative* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    public Int32 Size()
    {
        Int32 retVal = *(Int32*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return retVal;
    }
    public Int32 Length()
    {
        Int32 retVal = *(Int32*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return retVal;
    }
    public bool IsEmpty()
    {
        bool retVal = *(Int32*)((byte*)_NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return retVal;
    }
    public Int32 Lower()
    {
        Int32 retVal = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return retVal;
    }
    public Int32 Upper()
    {
        Pnt2dArrayNative* native = (Pnt2dArrayNative*)_NativeInstance;
        Int32 retVal = *(Int32*)((byte*)native + 4) + *(Int32*)((byte*)native + 8) - 1;
        GC.KeepAlive(this);
        return retVal;
    }
    /// <summary>
    /// Only the lower bound changes and the length is kept, so the upper bound moves by the same
    /// amount: moving lower from 1 to 3 with length 5 turns 1..5 into 3..7.
    /// </summary>
    public void UpdateLowerBound(Int32 theLower)
    {
        *(Int32*)((byte*)_NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }
    public void UpdateUpperBound(Int32 theUpper)
    {
        Pnt2dArrayNative* native = (Pnt2dArrayNative*)_NativeInstance;
        *(Int32*)((byte*)native + 4) = theUpper - *(Int32*)((byte*)native + 8) + 1;
        GC.KeepAlive(this);
    }
    public void Resize(Int32 theLower, Int32 theUpper, bool theToCopyData)
    {
        Module1.aqwj((Pnt2dArrayNative*)_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }
    public bool IsDeletable()
    {
        bool retVal = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return retVal;
    }
    public IEnumerator<Pnt2d> GetEnumerator()
    {
        // The lower bound is read here and Upper() computed once, so the enumerator gets the range
        // as it stands at this call.
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Pnt2dEnumerator(this, low, Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Pnt2dEnumerator(this, low, Upper());
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    /// <summary>
    /// Element theIndex of the data block whose address the header keeps at 12 (elements follow
    /// one another from the lower bound at 4).
    /// </summary>
    public Pnt2d Value(int theIndex)
    {
        // theIndex is not checked against the bounds; with lower 1 and theIndex 3 the read starts
        // 2 * sizeof(Pnt2d) bytes into the block.
        Pnt2d retVal = *(Pnt2d*)(*(byte**)((byte*)_NativeInstance + 12) + sizeof(Pnt2d) * (theIndex - *(int*)((byte*)_NativeInstance + 4)));
        GC.KeepAlive(this);
        return retVal;
    }
}

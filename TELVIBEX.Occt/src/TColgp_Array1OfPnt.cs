/*
 * Reads and writes the header of a native one-dimensional array of Pnt values at fixed byte
 * offsets: lower bound at 4, length at 8, element block address at 12, deletable byte at 16. Upper
 * is derived from lower and length rather than stored, so moving one bound moves the other. Each
 * method ends with GC.KeepAlive so the wrapper, whose base may delete an owned array when
 * finalized, stays alive until its pointer access is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColgp_Array1OfPnt : NativeObjectBase28, IPntList {
    /// <summary>
    /// Borrows the struct by reference and never deletes it; Unsafe.AsPointer does not pin, so the
    /// struct must stay at a fixed address while this wrapper is used.
    /// </summary>
    public TColgp_Array1OfPnt(ref PntArrayNative nativeInstance) : 
            base((PntArrayNative*)Unsafe.AsPointer(ref nativeInstance), false)
    {}
    public TColgp_Array1OfPnt(PntArrayNative* nativeInstance) : base(nativeInstance, true)
    {}
    public PntArrayNative* NativeInstance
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
        PntArrayNative* native = (PntArrayNative*)_NativeInstance;
        // Upper is lower plus length minus one: lower 1 and length 5 give 5; an empty array with
        // lower 1 gives 0, below its lower bound.
        Int32 retVal = *(Int32*)((byte*)native + 4) + *(Int32*)((byte*)native + 8) - 1;
        GC.KeepAlive(this);
        return retVal;
    }
    public void UpdateLowerBound(Int32 theLower)
    {
        *(Int32*)((byte*)_NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }
    public void UpdateUpperBound(Int32 theUpper)
    {
        // Keeps the length and rewrites the lower bound as theUpper - length + 1: length 5 and
        // theUpper 10 give lower 6, range 6..10.
        PntArrayNative* native = (PntArrayNative*)_NativeInstance;
        *(Int32*)((byte*)native + 4) = theUpper - *(Int32*)((byte*)native + 8) + 1;
        GC.KeepAlive(this);
    }
    public void Resize(Int32 theLower, Int32 theUpper, bool theToCopyData)
    {
        Module1.aqwo((PntArrayNative*)_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }
    public bool IsDeletable()
    {
        bool retVal = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return retVal;
    }
    public IEnumerator<Pnt> GetEnumerator()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new PntEnumerator(this, low, Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new PntEnumerator(this, low, Upper());
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    /// <summary>
    /// Element theIndex of the data block whose address the header keeps at 12 (elements follow
    /// one another from the lower bound at 4).
    /// </summary>
    public Pnt Value(int theIndex)
    {
        Pnt retVal = *(Pnt*)(*(byte**)((byte*)_NativeInstance + 12) + sizeof(Pnt) * (theIndex - *(int*)((byte*)_NativeInstance + 4)));
        GC.KeepAlive(this);
        return retVal;
    }
}

/*
 * Maps a native array of Vec values onto managed calls by reading its header directly: the Int32
 * at 4 is the lower bound, the Int32 at 8 the length, the pointer at 12 the element block and the
 * byte at 16 the deletable flag. Bounds, emptiness, element access and enumeration are all
 * computed from these fields, and GC.KeepAlive after each access stops the owning base from
 * freeing the array mid-read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColgp_Array1OfVec : VecArrayBase, IVecList {
    /// <summary>
    /// Borrows the caller's struct without pinning it and passes false, so disposal never deletes
    /// it; the struct must not move or go out of scope while the wrapper lives.
    /// </summary>
    public TColgp_Array1OfVec(ref VecArrayNative nativeInstance) : 
            base((VecArrayNative*)Unsafe.AsPointer(ref nativeInstance), false)
    {}
    public TColgp_Array1OfVec(VecArrayNative* nativeInstance) : base(nativeInstance, true)
    {}
    public VecArrayNative* NativeInstance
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
        // Tests the length field directly, so it agrees with Size() == 0.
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
        VecArrayNative* native = (VecArrayNative*)_NativeInstance;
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
        VecArrayNative* native = (VecArrayNative*)_NativeInstance;
        *(Int32*)((byte*)native + 4) = theUpper - *(Int32*)((byte*)native + 8) + 1;
        GC.KeepAlive(this);
    }
    public void Resize(Int32 theLower, Int32 theUpper, bool theToCopyData)
    {
        // Hands the header and the new bounds to Module1.aquw; afterwards Lower and Upper report
        // whatever that call leaves in the header.
        Module1.aquw((VecArrayNative*)_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }
    public bool IsDeletable()
    {
        // Reads a single byte at offset 16; any non-zero value counts as true.
        bool retVal = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return retVal;
    }
    public IEnumerator<Vec> GetEnumerator()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new VecEnumerator(this, low, Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new VecEnumerator(this, low, Upper());
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    /// <summary>
    /// Element theIndex of the data block whose address the header keeps at 12 (elements follow
    /// one another from the lower bound at 4).
    /// </summary>
    public Vec Value(int theIndex)
    {
        // No range check is made; lower 0 and theIndex 4 read at 4 * sizeof(Vec) bytes past the
        // block start.
        Vec retVal = *(Vec*)(*(byte**)((byte*)_NativeInstance + 12) + sizeof(Vec) * (theIndex - *(int*)((byte*)_NativeInstance + 4)));
        GC.KeepAlive(this);
        return retVal;
    }
}

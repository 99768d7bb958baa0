/*
 * Presents a native array of Vec2d values through a NativeHandleOfVec2d header read at fixed
 * offsets: lower bound at 4, length at 8, element block address at 12, deletable byte at 16. The
 * upper bound is computed rather than stored, element reads index from the lower bound, and
 * GC.KeepAlive after each access keeps the owning base from finalizing and deleting the array
 * while it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public unsafe sealed partial class TColgp_Array1OfVec2d : Vec2dArrayBase, IVec2dList {
    /// <summary>
    /// Wraps a struct the caller holds by reference, without ownership and without pinning, so the
    /// struct has to outlive and stay put under this wrapper.
    /// </summary>
    public TColgp_Array1OfVec2d(ref NativeHandleOfVec2d nativeInstance) : 
            base((NativeHandleOfVec2d*)Unsafe.AsPointer(ref nativeInstance), false)
    {}
    public TColgp_Array1OfVec2d(NativeHandleOfVec2d* nativeInstance) : base(nativeInstance, true)
    {}
    public NativeHandleOfVec2d* NativeInstance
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
        NativeHandleOfVec2d* native = (NativeHandleOfVec2d*)_NativeInstance;
        // Example: lower 0 and length 3 give upper 2.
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
        // Solves upper = lower + length - 1 for lower: length 3 and theUpper 5 set lower 3, giving
        // range 3..5.
        NativeHandleOfVec2d* native = (NativeHandleOfVec2d*)_NativeInstance;
        *(Int32*)((byte*)native + 4) = theUpper - *(Int32*)((byte*)native + 8) + 1;
        GC.KeepAlive(this);
    }
    public void Resize(Int32 theLower, Int32 theUpper, bool theToCopyData)
    {
        Module1.aqur((NativeHandleOfVec2d*)_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }
    public bool IsDeletable()
    {
        bool retVal = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return retVal;
    }
    public IEnumerator<Vec2d> GetEnumerator()
    {
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Vec2dEnumerator(this, low, Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        // Same range as the generic enumerator, returned through the non-generic IEnumerable path.
        Int32 low = *(Int32*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new Vec2dEnumerator(this, low, Upper());
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    /// <summary>
    /// Element theIndex of the data block whose address the header keeps at 12 (elements follow
    /// one another from the lower bound at 4).
    /// </summary>
    public Vec2d Value(int theIndex)
    {
        // theIndex is trusted to lie in Lower..Upper; lower 2 and theIndex 5 read 3 *
        // sizeof(Vec2d) bytes into the block.
        Vec2d retVal = *(Vec2d*)(*(byte**)((byte*)_NativeInstance + 12) + sizeof(Vec2d) * (theIndex - *(int*)((byte*)_NativeInstance + 4)));
        GC.KeepAlive(this);
        return retVal;
    }
}

/*
 * Presents a native one-dimensional array of Pnt values to managed code, accessing the native
 * header directly through pointer arithmetic. The base stores an address 20 bytes inside the
 * native object, and every member moves back 20 bytes to the header. In the header, offset 4 holds
 * the lower bound, 8 the item count, 12 the data address and 16 a byte flag. No bound or count is
 * cached, so Value, Upper and new enumerators reflect changes from UpdateLowerBound,
 * UpdateUpperBound or Resize as soon as they happen. GC.KeepAlive closes each native access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt;
#pragma warning disable CS1591
public sealed partial class TColgp_HArray1OfPnt : Standard_Transient, IPntList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// </summary>
    public unsafe Pnt Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // The index is taken relative to the lower bound. With lower 1 and theIndex 5, the item is
        // 4 * sizeof(Pnt) bytes past the address held at offset 12.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(Pnt) * (theIndex - *(int*)(__header + 4));
        // The Pnt is copied out by value, so the caller gets a snapshot, not a live view.
        Pnt __ret = *(Pnt*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Shifts nativeInstance by 20 bytes for the base. Every member subtracts the same 20, so the
    /// two must stay in step.
    /// </summary>
    public unsafe TColgp_HArray1OfPnt(global::TColgp_HArray1OfPnt* nativeInstance) : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    public unsafe global::TColgp_HArray1OfPnt* NativeInstance
    {
        get {
            global::Standard_Transient* _NativeInstance = this._NativeInstance;
            nint address;
            if (_NativeInstance != null) {
                // A null base pointer yields address 0 instead of -20.
                address = (nint)_NativeInstance - 20;
            } else {
                address = 0;
            }
            return (global::TColgp_HArray1OfPnt*)address;
        }
    }
    public unsafe int Size()
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        // Offset 8 is the item count. Length reads the same field, so Size and Length never
        // differ.
        int result = *(int*)(ptr + 8);
        GC.KeepAlive(this);
        return result;
    }
    public unsafe int Length()
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        int result = *(int*)(ptr + 8);
        GC.KeepAlive(this);
        return result;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        // A count of zero makes the array empty. The byte conversion below keeps the same result.
        bool result = *(int*)(ptr + 8) == 0;
        GC.KeepAlive(this);
        return (byte)(result ? 1 : 0) != 0;
    }
    public unsafe int Lower()
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        // Offset 4 holds the first valid index, and Value subtracts it from each requested index.
        int result = *(int*)(ptr + 4);
        GC.KeepAlive(this);
        return result;
    }
    public unsafe int Upper()
    {
        global::Standard_Transient* ptr;
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            ptr = (global::Standard_Transient*)((nint)nativeInstance - 20);
        }
        else
        {
            ptr = null;
        }
        // Upper is lower + count - 1. For example, lower 0 and count 10 give 9, and a count of 0
        // gives lower - 1.
        int result = *(int*)((nint)ptr + 4) + *(int*)((nint)ptr + 8) - 1;
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Writes the lower bound alone. With the count kept, Upper shifts by the same step.
    /// </summary>
    public unsafe void UpdateLowerBound(int theLower)
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        *(int*)(ptr + 4) = theLower;
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Leaves the count alone and moves the lower bound so the last index is theUpper. For example,
    /// count 10 and theUpper 20 set the lower bound to 11.
    /// </summary>
    public unsafe void UpdateUpperBound(int theUpper)
    {
        global::Standard_Transient* ptr;
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            ptr = (global::Standard_Transient*)((nint)nativeInstance - 20);
        }
        else
        {
            ptr = null;
        }
        *(int*)((nint)ptr + 4) = theUpper - *(int*)((nint)ptr + 8) + 1;
        GC.KeepAlive(this);
    }
    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        // Forwards the header address, the bounds and the copy flag to Module1.aqwo. Subsequent
        // calls read the header fresh.
        Module1.aqwo((PntArrayNative*)ptr, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        nint ptr;
        if (nativeInstance != null)
        {
            ptr = (nint)nativeInstance - 20;
        }
        else
        {
            ptr = 0;
        }
        // Reports true for any nonzero byte at offset 16.
        bool result = *(byte*)(ptr + 16) != 0;
        GC.KeepAlive(this);
        return result;
    }
    public static unsafe TColgp_HArray1OfPnt CreateDowncasted(global::TColgp_HArray1OfPnt* instance)
    {
        // Each call returns a separate wrapper around the same native array.
        return new TColgp_HArray1OfPnt(instance);
    }
    public IEnumerator<Pnt> GetEnumerator()
    {
        // The bounds are read once and passed to the enumerator. An empty array passes lower and
        // lower - 1.
        return new PntEnumerator(this, this.Lower(), this.Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        return new PntEnumerator(this, this.Lower(), this.Upper());
    }
    IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // Non-generic enumeration goes through GetEnumerator2, which creates the same
        // PntEnumerator.
        return this.GetEnumerator2();
    }
}
#pragma warning restore CS1591

/*
 * Exposes a native one-dimensional array of Pnt2d values, and unlike the pointer-only wrappers it
 * can also create such an array from a pair of bounds. The base holds an address 20 bytes into the
 * native object, and each member subtracts 20 to reach the header. In the header, offset 4 holds
 * the lower bound, 8 the count, 12 the data address and 16 a byte flag. Both Value and SetValue
 * compute an item address from that header and copy a Pnt2d by value in or out of the data block.
 * The pointer constructor, NativeInstance and CreateDowncasted are internal, and every native
 * access ends with GC.KeepAlive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt;
#pragma warning disable CS1591
public sealed partial class TColgp_HArray1OfPnt2d : Standard_Transient, IPnt2dList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// </summary>
    public unsafe Pnt2d Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // The index becomes relative to the lower bound before scaling. With lower 1 and theIndex
        // 2, the item is sizeof(Pnt2d) bytes past the data address.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(Pnt2d) * (theIndex - *(int*)(__header + 4));
        // Copied by value, so changing the array afterwards does not alter the returned point.
        Pnt2d __ret = *(Pnt2d*)__item;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Passes the base an address 20 bytes past nativeInstance. The bounds constructor also goes
    /// through here, and NativeInstance subtracts the same 20.
    /// </summary>
    internal unsafe TColgp_HArray1OfPnt2d(global::TColgp_HArray1OfPnt2d* nativeInstance) : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    internal unsafe global::TColgp_HArray1OfPnt2d* NativeInstance
    {
        get {
            global::Standard_Transient* _NativeInstance = this._NativeInstance;
            nint address;
            if (_NativeInstance != null) {
                // Turns a null base pointer into address 0 rather than -20.
                address = (nint)_NativeInstance - 20;
            } else {
                address = 0;
            }
            return (global::TColgp_HArray1OfPnt2d*)address;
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
        // The count at offset 8 is read here and in Length, so both return the same number.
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
        // Empty when the count is zero. The byte round trip below preserves this value.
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
        // The lower bound at offset 4 is subtracted from every index in Value and SetValue.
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
        // Calculated as lower + count - 1. For example, lower 1 and count 3 give 3, and an empty
        // array gives lower - 1.
        int result = *(int*)((nint)ptr + 4) + *(int*)((nint)ptr + 8) - 1;
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Only the lower bound is set. The count is unchanged, so Upper follows it.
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
    /// Fixes the count and sets the lower bound to theUpper - count + 1. For example, count 3 and
    /// theUpper 5 give a lower bound of 3.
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
        // Supplies Module1.aqwj with the header address, both bounds and the copy flag. Later
        // reads take whatever the header then holds.
        Module1.aqwj((Pnt2dArrayNative*)ptr, theLower, theUpper, theToCopyData);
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
        // Any nonzero byte at offset 16 is taken as true.
        bool result = *(byte*)(ptr + 16) != 0;
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// An array indexed from theLower to theUpper, its items at the origin.
    /// </summary>
    public unsafe TColgp_HArray1OfPnt2d(int theLower, int theUpper) : this(Module1.TColgp_HArray1OfPnt2d_New(theLower, theUpper))
    {
    }
    /// <summary>
    /// Writes item theIndex of the data block whose address the header keeps at 12. No range
    /// check is made.
    /// </summary>
    public unsafe void SetValue(int theIndex, Pnt2d theItem)
    {
        byte* __header = (byte*)NativeInstance;
        // Uses the same address arithmetic as Value. For example, lower 0 and theIndex 3 write 3 *
        // sizeof(Pnt2d) bytes past the data address.
        byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(Pnt2d) * (theIndex - *(int*)(__header + 4));
        *(Pnt2d*)__item = theItem;
        GC.KeepAlive(this);
    }
    internal static unsafe TColgp_HArray1OfPnt2d CreateDowncasted(global::TColgp_HArray1OfPnt2d* instance)
    {
        // Creates a fresh wrapper on every call over the given native pointer.
        return new TColgp_HArray1OfPnt2d(instance);
    }
    public IEnumerator<Pnt2d> GetEnumerator()
    {
        // Passes the current bounds to the enumerator. For an empty array these are lower and
        // lower - 1.
        return new Pnt2dEnumerator(this, this.Lower(), this.Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        return new Pnt2dEnumerator(this, this.Lower(), this.Upper());
    }
    IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // Non-generic enumeration goes through GetEnumerator2, which builds the same
        // Pnt2dEnumerator as the generic path.
        return this.GetEnumerator2();
    }
}
#pragma warning restore CS1591

/*
 * Wraps a native one-dimensional array of gp_Lin2d items, 32 bytes each, and reads its header
 * directly through pointers. The base keeps an address 20 bytes into the native object, and each
 * member subtracts 20 to reach the header. In the header, offset 4 holds the lower bound, 8 the
 * count, 12 the data address and 16 a byte flag. Reads copy an item into a native block of its own
 * and wrap it in a gp_Lin2d, while writes pass the item's own native pointer to Module1.aqvc.
 * Bounds are read on every call, and GC.KeepAlive ends each native access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt;
#pragma warning disable CS1591
public sealed partial class TColgp_HArray1OfLin2d : Standard_Transient, IGpLin2dList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// The item is copied into a new native block of its own, so the wrapper does not point into
    /// this collection.
    /// </summary>
    public unsafe gp_Lin2d Value(int theIndex)
    {
        byte* __header = (byte*)NativeInstance;
        // Items are a fixed 32 bytes apart. With lower 1 and theIndex 3, the item starts 64 bytes
        // past the data address.
        byte* __item = (byte*)*(uint*)(__header + 12) + 32 * (theIndex - *(int*)(__header + 4));
        // Module1.@new supplies the 32-byte block that the returned gp_Lin2d will wrap.
        var __copy = (global::gp_Lin2d*)Module1.@new(32u);
        // Copies exactly one item, so the returned wrapper keeps its values if the array is later
        // written or resized.
        Buffer.MemoryCopy(__item, __copy, 32, 32);
        GC.KeepAlive(this);
        return new gp_Lin2d((IntPtr)__copy);
    }

    /// <summary>
    /// Hands the base an address 20 bytes past nativeInstance. NativeInstance subtracts 20 again,
    /// and both must use the same offset.
    /// </summary>
    public unsafe TColgp_HArray1OfLin2d(global::TColgp_HArray1OfLin2d* nativeInstance) : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    public unsafe global::TColgp_HArray1OfLin2d* NativeInstance
    {
        get {
            global::Standard_Transient* _NativeInstance = this._NativeInstance;
            nint address;
            if (_NativeInstance != null) {
                // A null base pointer gives address 0, not -20.
                address = (nint)_NativeInstance - 20;
            } else {
                address = 0;
            }
            return (global::TColgp_HArray1OfLin2d*)address;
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
        // The count lives at offset 8. Length reads it too, so the two methods always match.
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
        // True only for a count of zero. The following byte conversion returns the same value.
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
        // The lower bound at offset 4 is the index Value subtracts before scaling by 32.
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
        // Computed as lower + count - 1. For example, lower 1 and count 4 give 4, and an empty
        // array gives lower - 1.
        int result = *(int*)((nint)ptr + 4) + *(int*)((nint)ptr + 8) - 1;
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Unlike Value, this does not touch the data block here. It passes the header, theIndex and
    /// theItem's native pointer to Module1.aqvc.
    /// </summary>
    public unsafe void SetValue(int theIndex, gp_Lin2d theItem)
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
        Module1.aqvc((Lin2dArrayData*)ptr, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Only the lower bound changes. The count is kept, so Upper moves with it.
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
    /// Holds the count fixed and sets the lower bound to theUpper - count + 1. For example, count 4
    /// and theUpper 9 give a lower bound of 6.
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
        // Gives Module1.aqvb the header address, both bounds and the copy flag. All other members
        // re-read the header afterwards.
        Module1.aqvb((Lin2dArrayData*)ptr, theLower, theUpper, theToCopyData);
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
        // Any nonzero byte at offset 16 returns true.
        bool result = *(byte*)(ptr + 16) != 0;
        GC.KeepAlive(this);
        return result;
    }
    public static unsafe TColgp_HArray1OfLin2d CreateDowncasted(global::TColgp_HArray1OfLin2d* instance)
    {
        // Builds a new wrapper on each call over the same native pointer.
        return new TColgp_HArray1OfLin2d(instance);
    }
    public IEnumerator<gp_Lin2d> GetEnumerator()
    {
        // The bounds are taken at this moment and passed to the enumerator. For an empty array
        // they are lower and lower - 1.
        return new Lin2dEnumerator(this, this.Lower(), this.Upper());
    }
    public IEnumerator GetEnumerator2()
    {
        return new Lin2dEnumerator(this, this.Lower(), this.Upper());
    }
    IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // Routes non-generic enumeration through GetEnumerator2, which builds the same
        // Lin2dEnumerator.
        return this.GetEnumerator2();
    }
}
#pragma warning restore CS1591

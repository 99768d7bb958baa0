/*
 * Wraps a native one-dimensional array of Bnd_Box2d items as a managed, enumerable collection. The
 * base class stores a pointer 20 bytes past the start of the native array, and almost every member
 * subtracts 20 again to reach the array start. Bounds and length are read and written directly in
 * native memory: the int at offset 4 is the lower bound and the int at offset 8 is the length, so
 * the upper bound is computed rather than stored. Reading items, storing items and resizing go
 * through Module1 calls, and enumeration runs from Lower to Upper.
 */
using System;
using System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{
public sealed partial class Bnd_HArray1OfBox2d : Standard_Transient, IBndBox2dList {
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Bnd_Box2d Value(int theIndex)
    {
        var __item = Module1.Bnd_HArray1OfBox2d_Value(_NativeInstance, theIndex);
        // Keeps this wrapper reachable until the native call returns, so it can't be collected
        // while the call is running; each member below ends the same way.
        GC.KeepAlive(this);
        // A null native item comes back as null instead of a wrapper.
        return __item == null ? null : new Bnd_Box2d(__item);
    }


    /// <summary>
    /// Moves the pointer 20 bytes forward and casts it to the transient type before the base class
    /// stores it; NativeInstance and the accessors undo that shift.
    /// </summary>
    public unsafe Bnd_HArray1OfBox2d(global::Bnd_HArray1OfBox2d* nativeInstance) : base((global::Standard_Transient*)((long)nativeInstance + 20)) {
    }

    public unsafe global::Bnd_HArray1OfBox2d* NativeInstance
    {
        get
        {
            var base0 = _NativeInstance;
            long ptrDiff1;
            // A null stored pointer maps to null instead of an address 20 bytes below zero.
            if (base0 == null)
            {
                ptrDiff1 = 0;
            }
            else
            {
                ptrDiff1 = (long)base0 - 20L;
            }

            return (global::Bnd_HArray1OfBox2d*)ptrDiff1;
        }
    }

    public unsafe int Size()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // Length reads the same int at offset 8, so Size and Length always agree.
        var ret10 = *(int*)(ptrDiff1 + 8L);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe int Length()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        var ret10 = *(int*)(ptrDiff1 + 8L);
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // Only the stored length decides emptiness; the lower bound plays no part.
        var ret10 = *(int*)(ptrDiff1 + 8L) == 0;
        GC.KeepAlive(this);
        return (byte)(ret10 ? 1 : 0) != 0;
    }

    public unsafe int Lower()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        var ret10 = *(int*)(ptrDiff1 + 4L);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe int Upper()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // The upper bound is computed as lower + length - 1. With lower 1 and length 5 it is 5.
        // With an empty array and lower 1 it is 0, one below Lower.
        var ret10 = *(int*)(ptrDiff1 + 4L) + *(int*)(ptrDiff1 + 8L) - 1;
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe void SetValue(int theIndex, Bnd_Box2d theItem)
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // Passes the recovered array start, the index and the item's own native pointer to
        // Module1.akgs. theItem must not be null, because its NativeInstance is read first.
        Module1.akgs((BndBox2dArrayNative*)ptrDiff1, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Rewrites only the lower bound and keeps the length, so the whole index range shifts. With
    /// lower 1 and length 5 (indices 1..5), UpdateLowerBound(0) gives 0..4. No elements move and
    /// Module1 is not called.
    /// </summary>
    public unsafe void UpdateLowerBound(int theLower)
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        *(int*)(ptrDiff1 + 4L) = theLower;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Keeps the length and stores theUpper - length + 1 as the new lower bound. With length 5,
    /// UpdateUpperBound(10) stores 6, and Upper then returns 6 + 5 - 1 = 10.
    /// </summary>
    public unsafe void UpdateUpperBound(int theUpper)
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        *(int*)(ptrDiff1 + 4L) = theUpper - *(int*)(ptrDiff1 + 8L) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // Only this call changes the length; it goes through Module1.akgr and passes theToCopyData
        // unchanged.
        Module1.akgr((BndBox2dArrayNative*)ptrDiff1, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        var base0 = _NativeInstance;
        long ptrDiff1;
        if (base0 == null)
        {
            ptrDiff1 = 0;
        }
        else
        {
            ptrDiff1 = (long)base0 - 20L;
        }

        // Reads one byte at offset 16; any nonzero value counts as true.
        var ret10 = *(byte*)(ptrDiff1 + 16L) != 0;
        GC.KeepAlive(this);
        return ret10;
    }

    public static unsafe Bnd_HArray1OfBox2d CreateDowncasted(global::Bnd_HArray1OfBox2d* instance)
    {
        // Uses the public constructor, so the same 20-byte shift applies.
        return new Bnd_HArray1OfBox2d(instance);
    }

    public System.Collections.Generic.IEnumerator<Bnd_Box2d> GetEnumerator()
    {
        // Lower and Upper are read once here and passed to the enumerator together with this
        // array.
        return new BndBox2dEnumerator(this, Lower(), Upper());
    }

    public System.Collections.IEnumerator GetEnumerator2()
    {
        return new BndBox2dEnumerator(this, Lower(), Upper());
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // The non-generic interface form forwards to GetEnumerator2.
        return GetEnumerator2();
    }
}
}

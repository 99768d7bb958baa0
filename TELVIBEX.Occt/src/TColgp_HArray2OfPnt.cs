/*
 * Presents a native two-dimensional handle array of points by reading and writing fields at fixed
 * byte offsets inside the native object. The constructor passes the base class the object address
 * plus 36, and NativeInstance subtracts 36, so the two must agree. Size, bound and count getters
 * read integers at offsets 4 to 32. Resize passes the object to Module1, and ChangeArray2 wraps
 * the same memory in an array view typed for points.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray2OfPnt : Standard_Transient
{
    /// <summary>
    /// The base holds the address 36 bytes in; NativeInstance reverses exactly that shift, and a
    /// mismatch would misplace every field access.
    /// </summary>
    public TColgp_HArray2OfPnt(global::TColgp_HArray2OfPnt* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + 36))
    {
    }

    /// <summary>
    /// Returns null without a base pointer, which only ChangeArray2 handles; every other accessor
    /// dereferences it unchecked.
    /// </summary>
    public global::TColgp_HArray2OfPnt* NativeInstance => _NativeInstance == null ? null : (global::TColgp_HArray2OfPnt*)((byte*)_NativeInstance - 36);

    public TColgp_Array2OfPnt ChangeArray2()
    {
        // The result addresses the array held by this handle, so changes through it reach the
        // handle, and the wrapper borrows it.
        var ___result = (NativePoleArray*)NativeInstance;

        GC.KeepAlive(this);
        TColgp_Array2OfPnt? __marshaled;

        // A null pointer produces a null wrapper instead of a crash.
        if (___result == null)
        {
            __marshaled = null;
        }
        else
        {
            // The pointer is typed as NativePoleArray, the type Resize hands to Module1, and is
            // reinterpreted as PntArrayNative2 for the wrapper constructor at the same address.
            __marshaled = new(ref *(PntArrayNative2*)___result);
        }

        var __retval = __marshaled;

        return __retval;
    }

    /// <summary>
    /// First flat index with rows stored back to back. Rows 1..2 and columns 1..5 give 5*1+1 = 6.
    /// </summary>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Last flat index on that layout. Rows 1..2 and columns 1..5 give 1+5*3-1 = 15, so 6..15 holds
    /// 10 = 2*5 elements.
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Columns at offset 32 times rows at offset 24; Length returns the same product.
    /// </summary>
    public int Size()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__mylength = *(int*)(__instance + 32);
        var ___element__ = *(int*)(__instance + 24);
        // KeepAlive after the reads holds the wrapper reachable until native memory is read.
        GC.KeepAlive(this);
        return ___element__mylength * ___element__;
    }

    public int Length()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__mylength = *(int*)(__instance + 32);
        var ___element__ = *(int*)(__instance + 24);
        GC.KeepAlive(this);
        return ___element__mylength * ___element__;
    }

    public int NbRows()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__ = *(int*)(__instance + 24);
        GC.KeepAlive(this);
        return ___element__;
    }

    public int NbColumns()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__ = *(int*)(__instance + 32);
        GC.KeepAlive(this);
        return ___element__;
    }

    /// <summary>
    /// One element per column in each row, so this equals NbColumns.
    /// </summary>
    public int RowLength()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__ = *(int*)(__instance + 32);
        GC.KeepAlive(this);
        return ___element__;
    }

    /// <summary>
    /// One element per row in each column, so this equals NbRows.
    /// </summary>
    public int ColLength()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__ = *(int*)(__instance + 24);
        GC.KeepAlive(this);
        return ___element__;
    }

    public int LowerRow()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__low = *(int*)(__instance + 20);
        GC.KeepAlive(this);
        return ___element__low;
    }

    /// <summary>
    /// Computed from the lower row and the row count: 1 and 2 give 2.
    /// </summary>
    public int UpperRow()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__low = *(int*)(__instance + 20);
        var ___element__ = *(int*)(__instance + 24);
        GC.KeepAlive(this);
        return ___element__low + ___element__ - 1;
    }

    public int LowerCol()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__col_low = *(int*)(__instance + 28);
        GC.KeepAlive(this);
        return ___element__col_low;
    }

    public int UpperCol()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__col_low = *(int*)(__instance + 28);
        var ___element__ = *(int*)(__instance + 32);
        GC.KeepAlive(this);
        return ___element__col_low + ___element__ - 1;
    }

    /// <summary>
    /// Forwards the bounds and copy flag to Module1 together with the native object. The getters
    /// read the fields afresh after the call.
    /// </summary>
    public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        var __instance = NativeInstance;
        Module1.ResizePntArray((NativePoleArray*)__instance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Emptiness is judged by the flat length at offset 8 alone.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        var __instance = (byte*)NativeInstance;
        var __retVal = *(int*)(__instance + 8) == 0;
        GC.KeepAlive(this);
        return __retVal;
    }

    public int Lower()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__low = *(int*)(__instance + 4);
        GC.KeepAlive(this);
        return ___element__low;
    }

    /// <summary>
    /// The flat start at offset 4 and length at offset 8 give the end: start 6 with length 10 gives
    /// 15.
    /// </summary>
    public int Upper()
    {
        var __instance = (byte*)NativeInstance;
        var ___element__low = *(int*)(__instance + 4);
        var ___element__mylength = *(int*)(__instance + 8);
        GC.KeepAlive(this);
        return ___element__low + ___element__mylength - 1;
    }

    /// <summary>
    /// Moves only the flat start. Upper shifts by the same amount, and the row and column fields
    /// keep their values.
    /// </summary>
    public void UpdateLowerBound(int theLower)
    {
        var __instance = (byte*)NativeInstance;
        *(int*)(__instance + 4) = theLower;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The length is held fixed and the start is set so the last index equals theUpper: length 10
    /// with theUpper 15 gives a start of 6.
    /// </summary>
    public void UpdateUpperBound(int theUpper)
    {
        var __instance = (byte*)NativeInstance;
        var ___element__mylength = *(int*)(__instance + 8);
        *(int*)(__instance + 4) = theUpper - ___element__mylength + 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDeletable()
    {
        var __instance = (byte*)NativeInstance;
        // Reads a single byte at offset 16, and any nonzero value means true.
        var ___element_____atomic_vtable = *(__instance + 16);
        GC.KeepAlive(this);
        return ___element_____atomic_vtable != 0;
    }

    /// <summary>
    /// Goes through the constructor, which applies the 36-byte shift.
    /// </summary>
    public static TColgp_HArray2OfPnt CreateDowncasted(global::TColgp_HArray2OfPnt* instance)
    {
        return new TColgp_HArray2OfPnt(instance);
    }
}

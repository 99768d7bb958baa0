/*
 * Presents a native two-dimensional array of XYZ values to managed code. The wrapper reads row and
 * column bounds directly from fixed offsets in the native object and derives upper bounds and
 * total size from them. Copying, moving and resizing are left to Module1. A second lower bound and
 * length describe the flat storage and are read by Lower, Upper and IsEmpty. Assign and Move each
 * return a newly constructed native array in an owning wrapper. GC.KeepAlive after each access
 * keeps this wrapper alive until the native read or call is done.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColgp_Array2OfXYZ : NativeArray2OfXYZBase
{
    /// <summary>
    /// With deleteOnFinalize false, disposal leaves the native array alone; the one-argument
    /// constructor takes ownership.
    /// </summary>
    public unsafe TColgp_Array2OfXYZ(NativeArray2OfXYZ* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe TColgp_Array2OfXYZ(NativeArray2OfXYZ* nativeInstance) : base(nativeInstance, true)
    {
    }

    // Gets the unmanaged underlying instance.
    public unsafe NativeArray2OfXYZ* NativeInstance { get => _NativeInstance; }

    /// <summary>
    /// Row width times the first row, plus the first column. For example, rows starting at 2 and
    /// columns 0..2 give 3*2+0 = 6.
    /// </summary>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Last flat index for that layout. For example, columns 0..2 and last row 4 give 0 + 3*5 - 1 =
    /// 14; counted from BeginPosition 6, that is 9 elements, 3 rows of 3.
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + ((theColUpper - theColLower + 1) * (theRowUpper + 1)) - 1;
    }

    public unsafe int Size()
    {
        // Total element count as columns times rows, e.g. 2 rows of 5 give 10; Length is
        // identical.
        var __ret = *(int*)((byte*) _NativeInstance + 32) * *(int*)((byte*) _NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Length()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 32) * *(int*)((byte*) _NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int NbRows()
    {
        // Row count, shared with ColLength.
        var __ret = *(int*)((byte*) _NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int NbColumns()
    {
        // Column count, shared with RowLength.
        var __ret = *(int*)((byte*) _NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int RowLength()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int ColLength()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int LowerRow()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 20);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int UpperRow()
    {
        // Computed from the stored first row and row count, e.g. first row 2 and 3 rows end at 4.
        var __ret = *(int*)((byte*) _NativeInstance + 20) + *(int*)((byte*) _NativeInstance + 24) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int LowerCol()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 28);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int UpperCol()
    {
        // Stored first column plus column count minus one.
        var __ret = *(int*)((byte*) _NativeInstance + 28) + *(int*)((byte*) _NativeInstance + 32) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe TColgp_Array2OfXYZ Assign(TColgp_Array2OfXYZ theOther)
    {
        // A new empty native array is constructed first. Should construction throw, its storage is
        // deleted before the exception propagates.
        var __storage = (NativeArray2OfXYZ*) Module1.AllocateMemory(36u);
        NativeArray2OfXYZ* __ret;
        try
        {
            __ret = __storage != null ? Module1.ConstructArray2OfXYZ(__storage) : null;
        }
        catch
        {
            Module1.DeleteArray2OfXYZ(__storage);
            throw;
        }
        var __source = theOther._NativeInstance;
        var __target = _NativeInstance;
        // Copies theOther into this array when they differ, then copies this array into the new
        // one. The result is wrapped with ownership, or null is returned if allocation gave null.
        if (__source != __target)
            Module1.AssignArrayXYZ((NativeArrayBaseXYZ*) __target, (NativeArrayBaseXYZ*) __source);
        if (__target != __ret)
            Module1.AssignArrayXYZ((NativeArrayBaseXYZ*) __ret, (NativeArrayBaseXYZ*) __target);
        GC.KeepAlive(this);
        if (__ret == null) return null;
        return new TColgp_Array2OfXYZ(__ret);
    }

    public unsafe TColgp_Array2OfXYZ Move(TColgp_Array2OfXYZ theOther)
    {
        var __storage = (NativeArray2OfXYZ*) Module1.AllocateMemory(36u);
        NativeArray2OfXYZ* __ret;
        try
        {
            __ret = __storage != null ? Module1.ConstructArray2OfXYZ(__storage) : null;
        }
        catch
        {
            Module1.DeleteArray2OfXYZ(__storage);
            throw;
        }
        // MoveArray2OfXYZ moves theOther into this array. The pointer it returns is copied into
        // the fresh array unless they coincide.
        var __moved = Module1.MoveArray2OfXYZ(_NativeInstance, theOther._NativeInstance);
        if (__moved != __ret)
            Module1.AssignArrayXYZ((NativeArrayBaseXYZ*) __ret, (NativeArrayBaseXYZ*) __moved);
        GC.KeepAlive(this);
        if (__ret == null) return null;
        return new TColgp_Array2OfXYZ(__ret);
    }

    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        // The native call applies the new bounds and decides from theToCopyData whether existing
        // values survive.
        Module1.ResizeArray2OfXYZ(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAsAttribute(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Reads the flat length, not the row or column count.
        var __ret = *(int*)((byte*) _NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Lower()
    {
        var __ret = *(int*)((byte*) _NativeInstance + 4);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Upper()
    {
        // Flat lower bound plus length minus one.
        var __ret = *(int*)((byte*) _NativeInstance + 4) + *(int*)((byte*) _NativeInstance + 8) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((byte*) _NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        *(int*)((byte*) _NativeInstance + 4) = theUpper - *(int*)((byte*) _NativeInstance + 8) + 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAsAttribute(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        // Any nonzero byte means true.
        var __ret = *((byte*) _NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return __ret;
    }
}

/*
 * Wraps a native two-dimensional array of XY values. Bounds and counts are read straight from
 * fixed offsets in the native object, while copying, moving and resizing go to Module1 calls.
 * LowerRow, NbRows, LowerCol and NbColumns read stored fields; the upper bounds and total size are
 * computed from them. A separate lower bound and length, read by Lower, Upper and IsEmpty,
 * describe the flat storage. Assign and Move each build a fresh native array and return it in a
 * new owning wrapper. Each access is followed by GC.KeepAlive so the finalizer cannot free the
 * native array mid-read.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColgp_Array2OfXY : NativeResource2
{
    /// <summary>
    /// deleteOnFinalize decides whether disposing this wrapper frees the native array; the
    /// one-argument form always takes ownership.
    /// </summary>
    public unsafe TColgp_Array2OfXY(NativeArray2OfXY* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe TColgp_Array2OfXY(NativeArray2OfXY* nativeInstance) : base(nativeInstance, true)
    {
    }

    // Gets the unmanaged underlying instance.
    public unsafe NativeArray2OfXY* NativeInstance { get => _NativeInstance; }

    /// <summary>
    /// Flat index of the first element when rows are laid end to end: row width times the first
    /// row, plus the first column. For example, rows from 1 and columns 1..4 give 4*1+1 = 5.
    /// </summary>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Flat index of the last element under the same layout. For example, columns 1..4 and last row
    /// 3 give 1 + 4*4 - 1 = 16; with BeginPosition at 5, that span holds 12 elements, which is 3
    /// rows of 4.
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + ((theColUpper - theColLower + 1) * (theRowUpper + 1)) - 1;
    }

    /// <summary>
    /// Columns times rows, e.g. 3 rows of 4 give 12; Length computes the same product.
    /// </summary>
    public unsafe int Size()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 32) * *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Length()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 32) * *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int NbRows()
    {
        // Row count; ColLength reads the same field.
        var __ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int NbColumns()
    {
        // Column count; RowLength reads the same field.
        var __ret = *(int*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int RowLength()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int ColLength()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int LowerRow()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int UpperRow()
    {
        // First row plus row count minus one: rows starting at 1 with 3 rows end at 3.
        var __ret = *(int*)((byte*)_NativeInstance + 20) + *(int*)((byte*)_NativeInstance + 24) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int LowerCol()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 28);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int UpperCol()
    {
        // First column plus column count minus one, e.g. 1 and 4 give 4.
        var __ret = *(int*)((byte*)_NativeInstance + 28) + *(int*)((byte*)_NativeInstance + 32) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe TColgp_Array2OfXY Assign(TColgp_Array2OfXY theOther)
    {
        // The native array is built before any copying. If construction throws, the storage is
        // deleted and the exception rethrown.
        var __storage = (NativeArray2OfXY*)Module1.AllocateMemory(36u);
        NativeArray2OfXY* __ret;
        try
        {
            __ret = __storage != null ? Module1.ConstructArray2OfXY(__storage) : null;
        }
        catch
        {
            Module1.DeleteArray2OfXY(__storage);
            throw;
        }
        var __source = theOther._NativeInstance;
        var __target = _NativeInstance;
        // First copies theOther into this array unless both wrap the same native object. This
        // array is then copied into the fresh one, which is returned in an owning wrapper, or null
        // when allocation returned null.
        if (__source != __target)
            Module1.AssignArrayXY((NativeArrayBaseXY*)__target, (NativeArrayBaseXY*)__source);
        if (__target != __ret)
            Module1.AssignArrayXY((NativeArrayBaseXY*)__ret, (NativeArrayBaseXY*)__target);
        GC.KeepAlive(this);
        if (__ret == null) return null;
        return new TColgp_Array2OfXY(__ret);
    }

    public unsafe TColgp_Array2OfXY Move(TColgp_Array2OfXY theOther)
    {
        var __storage = (NativeArray2OfXY*)Module1.AllocateMemory(36u);
        NativeArray2OfXY* __ret;
        try
        {
            __ret = __storage != null ? Module1.ConstructArray2OfXY(__storage) : null;
        }
        catch
        {
            Module1.DeleteArray2OfXY(__storage);
            throw;
        }
        // MoveArray2OfXY receives this array and theOther. Its result is copied into the fresh
        // array whenever it is a different pointer.
        var __moved = Module1.MoveArray2OfXY(_NativeInstance, theOther._NativeInstance);
        if (__moved != __ret)
            Module1.AssignArrayXY((NativeArrayBaseXY*)__ret, (NativeArrayBaseXY*)__moved);
        GC.KeepAlive(this);
        if (__ret == null) return null;
        return new TColgp_Array2OfXY(__ret);
    }

    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        // New bounds and whether old contents are kept are both left to the native resize.
        Module1.ResizeArray2OfXY(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAsAttribute(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Reads the flat length, not the row or column count.
        var __ret = *(int*)((byte*)_NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Lower()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe int Upper()
    {
        // Flat lower bound plus length minus one, e.g. 1 and 5 give 5.
        var __ret = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((byte*)_NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAsAttribute(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        // A single byte; any nonzero value counts as true.
        var __ret = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return __ret;
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Two-dimensional array of 2D points held by a native instance.
/// Rows and columns can begin and end at the indices of your choice.
/// </summary>
public sealed partial class TColgp_Array2OfPnt2d : NativeArray2Base4
{
    /// <summary>
    /// Wraps a struct the caller owns. The false flag means disposal never deletes it, and the
    /// struct must stay at a fixed address for as long as this wrapper is used.
    /// </summary>
    public unsafe TColgp_Array2OfPnt2d(ref NativeArray2OfPnt2d nativeInstance)
        : base((NativeArray2OfPnt2d*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    /// <summary>
    /// Passes true to the base, unlike the ref overload, so this wrapper is treated as the owner of
    /// the pointed-to instance.
    /// </summary>
    public unsafe TColgp_Array2OfPnt2d(NativeArray2OfPnt2d* nativeInstance)
        : base(nativeInstance, true)
    {
    }

    public unsafe NativeArray2OfPnt2d* NativeInstance => _NativeInstance;

    /// <summary>
    /// Beginning position for methods manipulating Row / Column
    /// \param theRowLower  low row index for the array
    /// \param parameter1   not used
    /// \param theColLower  low column index for the array
    /// \param theColUpper  high column index for the array
    /// \return the position of the first element of each row (starting position of the storage array)
    /// </summary>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        // Storage offset of the first element; the upper row is ignored. Example: rows from 1 and
        // columns 1..3 give 3 * 1 + 1 = 4.
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Last position for methods manipulating Row / Column
    /// \param theRowLower low row index for the array
    /// \param theRowUpper high row index for the array
    /// \param theColLower low column index for the array
    /// \param theColUpper high column index for the array
    /// \return the position of the last element in a row in the storage array
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        // Offset of the last element. Rows 1..2 and columns 1..3 give 1 + 3 * 3 - 1 = 9, so
        // offsets 4..9 cover all six elements.
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Size query, equivalent to length
    /// \return the number of elements stored in this array
    /// </summary>
    public unsafe int Size()
    {
        // The KeepAlive call keeps this wrapper reachable until the native read is done, so the
        // finalizer cannot free the instance during the call. Every accessor here follows this
        // pattern.
        var __result0 = _NativeInstance->myColLength * _NativeInstance->myRowLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Length query, equivalent to size
    /// \return the number of elements stored in this array
    /// </summary>
    public unsafe int Length()
    {
        var __result0 = _NativeInstance->myColLength * _NativeInstance->myRowLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Variable length query \return the number of rows stored in this array
    /// </summary>
    public unsafe int NbRows()
    {
        var __result0 = _NativeInstance->myRowLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Variable length query \return the number of columns stored in this array
    /// </summary>
    public unsafe int NbColumns()
    {
        var __result0 = _NativeInstance->myColLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Variable row length query \return the number of elements stored in a row of this array
    /// </summary>
    public unsafe int RowLength()
    {
        var __result0 = _NativeInstance->myColLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Variable column length query \return the number of elements stored in a column of this array
    /// </summary>
    public unsafe int ColLength()
    {
        var __result0 = _NativeInstance->myRowLength;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Low row index query \return low index bound for rows
    /// </summary>
    public unsafe int LowerRow()
    {
        var __result0 = _NativeInstance->myRowLower;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// High row index query \return high index bound for rows
    /// </summary>
    public unsafe int UpperRow()
    {
        // Derived from the lower row and the row count, so an array with no rows gives LowerRow()
        // - 1.
        var __result0 = _NativeInstance->myRowLower + _NativeInstance->myRowLength - 1;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Low column index query \return low index bound for columns
    /// </summary>
    public unsafe int LowerCol()
    {
        var __result0 = _NativeInstance->myColLower;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// High column index query \return high index bound for columns
    /// </summary>
    public unsafe int UpperCol()
    {
        var __result0 = _NativeInstance->myColLower + _NativeInstance->myColLength - 1;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Assignment from another array
    /// \param theOther  array to assign items from
    /// \return updated array
    /// </summary>
    public unsafe TColgp_Array2OfPnt2d Assign(TColgp_Array2OfPnt2d theOther)
    {
        NativeArray2OfPnt2d* __result0;
        // Raw storage for a fresh native array. If construction throws, the storage is freed
        // before rethrowing so it does not leak. A null allocation makes the method return null.
        var __storage = (NativeArray2OfPnt2d*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfPnt2d(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfPnt2dStorage(__storage);
            throw;
        }

        NativeArray2OfPnt2d* __ptrheOther = theOther._NativeInstance;
        NativeArray2OfPnt2d* __ptrTheSelf = _NativeInstance;
        // Copying is skipped when both wrappers share one native instance.
        if (__ptrheOther != __ptrTheSelf)
        {
            NativeMethods.AssignPnt2dArray((Pnt2dArrayNative*)__ptrTheSelf, (Pnt2dArrayNative*)__ptrheOther);
        }

        // The updated contents are copied into the fresh array. The returned wrapper owns a
        // separate copy, so disposing it leaves this array intact.
        if (__ptrTheSelf != __result0)
        {
            NativeMethods.AssignPnt2dArray((Pnt2dArrayNative*)__result0, (Pnt2dArrayNative*)__ptrTheSelf);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfPnt2d(__result0);
    }

    /// <summary>
    /// Move an array.
    /// </summary>
    /// <returns>the updated reference to array</returns>
    public unsafe TColgp_Array2OfPnt2d Move(TColgp_Array2OfPnt2d theOther)
    {
        NativeArray2OfPnt2d* __result0;
        var __storage = (NativeArray2OfPnt2d*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfPnt2d(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfPnt2dStorage(__storage);
            throw;
        }

        NativeArray2OfPnt2d* __ptrTheSelf = _NativeInstance;
        NativeArray2OfPnt2d* __ptrheOther = theOther._NativeInstance;
        // The native move acts on this instance and theOther. The array it returns is then copied
        // into the fresh owned array.
        NativeArray2OfPnt2d* __moved = NativeMethods.MoveArray2OfPnt2d(__ptrTheSelf, __ptrheOther);
        if (__moved != __result0)
        {
            NativeMethods.AssignPnt2dArray((Pnt2dArrayNative*)__result0, (Pnt2dArrayNative*)__moved);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfPnt2d(__result0);
    }

    /// <summary>
    /// Resizes array to specified bounds
    /// Parameter 'theToCopyData' defines whether data should be copied or not
    /// </summary>
    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        NativeMethods.ResizeArray2OfPnt2d(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Return true if array has null length.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Tests the single-dimension size field, not the row and column lengths.
        var __result0 = _NativeInstance->mySize == 0;
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe int Lower()
    {
        var __result0 = _NativeInstance->myLowerBound;
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe int Upper()
    {
        // The upper bound is Lower() + size - 1, so an empty array gives Lower() - 1.
        var __result0 = _NativeInstance->myLowerBound + _NativeInstance->mySize - 1;
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
        _NativeInstance->myLowerBound = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        var __ptrThis = _NativeInstance;
        // The size is kept and the lower bound is shifted so the upper bound lands on theUpper.
        // Size 5 and theUpper 10 give a lower bound of 6.
        __ptrThis->myLowerBound = theUpper - __ptrThis->mySize + 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        var __result0 = _NativeInstance->myDeletable != 0;
        GC.KeepAlive(this);
        return __result0;
    }
}

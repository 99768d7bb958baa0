using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Two-dimensional array of 2D vectors held by a native instance.
/// Rows and columns can begin and end at the indices of your choice.
/// </summary>
public sealed partial class TColgp_Array2OfVec2d : NativeHandleBase2d
{
    /// <summary>
    /// Borrows a caller-owned struct, which is never deleted here. It must stay pinned and alive
    /// while this wrapper is used.
    /// </summary>
    public unsafe TColgp_Array2OfVec2d(ref NativeArray2OfVec2d nativeInstance)
        : base((NativeArray2OfVec2d*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    /// <summary>
    /// Passes true, so the base deletes this instance when disposed or finalized.
    /// </summary>
    public unsafe TColgp_Array2OfVec2d(NativeArray2OfVec2d* nativeInstance)
        : base(nativeInstance, true)
    {
    }

    public unsafe NativeArray2OfVec2d* NativeInstance => _NativeInstance;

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
        // Offset of the first element; the upper row plays no part. Rows from 0 and columns 1..2
        // give 2 * 0 + 1 = 1.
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
        // Offset of the last element. Rows 0..2 and columns 1..2 give 1 + 2 * 3 - 1 = 6, so
        // offsets 1..6 cover six elements.
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Size query, equivalent to length
    /// \return the number of elements stored in this array
    /// </summary>
    public unsafe int Size()
    {
        // KeepAlive after the read stops the finalizer from freeing the native instance mid-call.
        // All accessors do the same.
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
        // When the row count is zero, the result is LowerRow() - 1.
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
    public unsafe TColgp_Array2OfVec2d Assign(TColgp_Array2OfVec2d theOther)
    {
        NativeArray2OfVec2d* __result0;
        // Storage for a fresh native array. It is freed if construction throws, then the exception
        // is rethrown. A null allocation gives a null result.
        var __storage = (NativeArray2OfVec2d*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfVec2d(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfVec2dStorage(__storage);
            throw;
        }

        NativeArray2OfVec2d* __ptrheOther = theOther._NativeInstance;
        NativeArray2OfVec2d* __ptrTheSelf = _NativeInstance;
        // Avoids copying an array onto itself.
        if (__ptrheOther != __ptrTheSelf)
        {
            NativeMethods.AssignVec2dArray((NativeHandleOfVec2d*)__ptrTheSelf, (NativeHandleOfVec2d*)__ptrheOther);
        }

        // Copies this array into the fresh one. The caller gets an independent owned copy.
        if (__ptrTheSelf != __result0)
        {
            NativeMethods.AssignVec2dArray((NativeHandleOfVec2d*)__result0, (NativeHandleOfVec2d*)__ptrTheSelf);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfVec2d(__result0);
    }

    /// <summary>
    /// Move an array.
    /// </summary>
    /// <returns>the updated reference to array</returns>
    public unsafe TColgp_Array2OfVec2d Move(TColgp_Array2OfVec2d theOther)
    {
        NativeArray2OfVec2d* __result0;
        var __storage = (NativeArray2OfVec2d*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfVec2d(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfVec2dStorage(__storage);
            throw;
        }

        NativeArray2OfVec2d* __ptrTheSelf = _NativeInstance;
        NativeArray2OfVec2d* __ptrheOther = theOther._NativeInstance;
        // Moves on this instance and theOther, then copies the returned array into the fresh owned
        // one.
        NativeArray2OfVec2d* __moved = NativeMethods.MoveArray2OfVec2d(__ptrTheSelf, __ptrheOther);
        if (__moved != __result0)
        {
            NativeMethods.AssignVec2dArray((NativeHandleOfVec2d*)__result0, (NativeHandleOfVec2d*)__moved);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfVec2d(__result0);
    }

    /// <summary>
    /// Resizes array to specified bounds
    /// Parameter 'theToCopyData' defines whether data should be copied or not
    /// </summary>
    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        NativeMethods.ResizeArray2OfVec2d(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Return true if array has null length.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Uses the single-dimension size field rather than the row and column lengths.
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
        // Empty arrays report Lower() - 1.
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
        // The size is unchanged. Size 3 and theUpper 0 give a lower bound of -2.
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

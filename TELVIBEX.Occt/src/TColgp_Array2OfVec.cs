using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Two-dimensional array of 3D vectors held by a native instance.
/// Rows and columns can begin and end at the indices of your choice.
/// </summary>
public sealed partial class TColgp_Array2OfVec : NativeHandleBase19
{
    /// <summary>
    /// Borrows a caller-owned struct. The false flag stops disposal from deleting it, and the
    /// struct must not move while this wrapper is in use.
    /// </summary>
    public unsafe TColgp_Array2OfVec(ref NativeArray2OfVec nativeInstance)
        : base((NativeArray2OfVec*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    /// <summary>
    /// Passes true, so the base deletes the native instance on Dispose or finalization.
    /// </summary>
    public unsafe TColgp_Array2OfVec(NativeArray2OfVec* nativeInstance)
        : base(nativeInstance, true)
    {
    }

    public unsafe NativeArray2OfVec* NativeInstance => _NativeInstance;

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
        // Offset of the first stored element; the upper row does not affect it. Rows from 2 and
        // columns 0..4 give 5 * 2 + 0 = 10.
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
        // Offset of the last element. Rows 2..3 and columns 0..4 give 0 + 5 * 4 - 1 = 19, so
        // offsets 10..19 hold ten elements.
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Size query, equivalent to length
    /// \return the number of elements stored in this array
    /// </summary>
    public unsafe int Size()
    {
        // KeepAlive holds the wrapper until the native field is read, so the finalizer cannot
        // delete the instance first. Every accessor relies on this.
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
        // An array with no rows yields one less than LowerRow().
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
    public unsafe TColgp_Array2OfVec Assign(TColgp_Array2OfVec theOther)
    {
        NativeArray2OfVec* __result0;
        // Fresh native storage. A constructor exception frees it and rethrows. A null allocation
        // leads to a null return.
        var __storage = (NativeArray2OfVec*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfVec(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfVecStorage(__storage);
            throw;
        }

        NativeArray2OfVec* __ptrheOther = theOther._NativeInstance;
        NativeArray2OfVec* __ptrTheSelf = _NativeInstance;
        // No self-copy when both wrappers point at the same native array.
        if (__ptrheOther != __ptrTheSelf)
        {
            NativeMethods.AssignVecArray((VecArrayNative*)__ptrTheSelf, (VecArrayNative*)__ptrheOther);
        }

        // The result is a separate owned copy of this array, not this instance itself.
        if (__ptrTheSelf != __result0)
        {
            NativeMethods.AssignVecArray((VecArrayNative*)__result0, (VecArrayNative*)__ptrTheSelf);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfVec(__result0);
    }

    /// <summary>
    /// Move an array.
    /// </summary>
    /// <returns>the updated reference to array</returns>
    public unsafe TColgp_Array2OfVec Move(TColgp_Array2OfVec theOther)
    {
        NativeArray2OfVec* __result0;
        var __storage = (NativeArray2OfVec*)NativeMethods.OperatorNew(36u);
        try
        {
            __result0 = __storage != null ? NativeMethods.ConstructArray2OfVec(__storage) : null;
        }
        catch
        {
            NativeMethods.DeleteArray2OfVecStorage(__storage);
            throw;
        }

        NativeArray2OfVec* __ptrTheSelf = _NativeInstance;
        NativeArray2OfVec* __ptrheOther = theOther._NativeInstance;
        // The native move works on this instance and theOther. Its result is copied into the newly
        // owned array.
        NativeArray2OfVec* __moved = NativeMethods.MoveArray2OfVec(__ptrTheSelf, __ptrheOther);
        if (__moved != __result0)
        {
            NativeMethods.AssignVecArray((VecArrayNative*)__result0, (VecArrayNative*)__moved);
        }

        GC.KeepAlive(this);
        return __result0 == null ? null : new TColgp_Array2OfVec(__result0);
    }

    /// <summary>
    /// Resizes array to specified bounds
    /// Parameter 'theToCopyData' defines whether data should be copied or not
    /// </summary>
    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        NativeMethods.ResizeArray2OfVec(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Return true if array has null length.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Reads the single-dimension size field, not rows times columns.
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
        // Lower() + size - 1; for size 0 this is Lower() - 1.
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
        // Keeps the size and moves the lower bound: size 4 and theUpper 7 give 4.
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

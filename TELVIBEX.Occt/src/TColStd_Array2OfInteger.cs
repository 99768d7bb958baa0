namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Wrapper over a 36-byte native two-dimensional array. Its fields are read at fixed byte offsets,
/// so the constants below must match the native layout.
/// </summary>
public sealed unsafe partial class TColStd_Array2OfInteger : NativeIntMatrixBase
{
    private const uint NativeSize = 36u;
    /// <summary>
    /// Offsets 4 to 16 hold the flat range: lower bound, length and deletable flag. Offsets 20 to
    /// 32 hold the lower row, row count, lower column and column count.
    /// </summary>
    private const int LowerBoundOffset = 4;
    private const int LengthOffset = 8;
    private const int DeletableOffset = 16;
    private const int LowerRowOffset = 20;
    private const int RowCountOffset = 24;
    private const int LowerColOffset = 28;
    private const int ColCountOffset = 32;

    // Constructor for internal use with native references owned elsewhere
    public TColStd_Array2OfInteger(ref NativeIntArray nativeInstance) : base((NativeIntArray*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    
    // Constructor for internal use with native pointers (takes ownership)
    public TColStd_Array2OfInteger(NativeIntArray* nativeInstance) : base(nativeInstance, true)
    {
    }
    
    /// <summary>
    /// Raw pointer with no transfer of ownership. It is null after Dispose.
    /// </summary>
    public NativeIntArray* NativeInstance => _NativeInstance;

    private int ReadInt(int offset)
    {
        // Reads a 32-bit field with no null check, so it must not be called after Dispose.
        return *(int*)((byte*)_NativeInstance + offset);
    }

    private void WriteInt(int offset, int value)
    {
        *(int*)((byte*)_NativeInstance + offset) = value;
    }

    private static NativeIntArray* CreateEmptyNative()
    {
        // If the native constructor throws, the finally block frees the raw allocation. If
        // allocation returns null, null is returned.
        NativeIntArray* memory = (NativeIntArray*)NativeMethods.OperatorNew(NativeSize);
        NativeIntArray* result = null;
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                result = NativeMethods.ConstructIntArray2(memory);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                NativeMethods.FreeIntArray2(memory);
            }
        }
        return result;
    }

    /// <summary>
    /// Computes the flattened index for the start of the given row index candidate using 32-bit integers.
    /// </summary>
    /// <param name="theRowLower">Lower bound of the row index range.</param>
    /// <param name="parameter1">Upper bound of the row index range (not used).</param>
    /// <param name="theColLower">Lower bound of the column index range.</param>
    /// <param name="theColUpper">Upper bound of the column index range.</param>
    /// <returns>The flattened index corresponding to row <paramref name="theRowLower"/> and column <paramref name="theColLower"/>.</returns>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        // Example: rows 1..2 and columns 1..3 give 3 * 1 + 1 = 4. The row upper bound does not
        // enter the result.
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Computes the 1-D index of the last element in 2-D index ranges using 32-bit arithmetic.
    /// </summary>
    /// <param name="theRowLower">The lower bound of the row index range.</param>
    /// <param name="theRowUpper">The upper bound of the row index range.</param>
    /// <param name="theColLower">The lower bound of the column index range.</param>
    /// <param name="theColUpper">The upper bound of the column index range.</param>
    /// <returns>Linear index of the last element as a 32-bit integer.</returns>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        // Example: rows 1..2 and columns 1..3 give 1 + 3 * 3 - 1 = 9. theRowLower does not enter
        // the result.
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Returns the total number of elements in the two-dimensional array.
    /// </summary>
    public int Size()
    {
        // Product of the row and column counts. Length computes the same value.
        int size = ReadInt(ColCountOffset) * ReadInt(RowCountOffset);
        // Keeps the wrapper reachable until the native read is done, so the finalizer cannot free
        // the storage in between.
        GC.KeepAlive(this);
        return size;
    }

    /// <summary>
    /// Gets the total number of elements in the 2-D array.
    /// </summary>
    /// <returns>The total number of elements in the 2-D array.</returns>
    public int Length()
    {
        int length = ReadInt(ColCountOffset) * ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return length;
    }

    /// <summary>
    /// Returns the number of rows in this 2D array.
    /// </summary>
    public int NbRows()
    {
        int rows = ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return rows;
    }

    /// <summary>
    /// Returns the number of columns in this 2D array.
    /// </summary>
    public int NbColumns()
    {
        int columns = ReadInt(ColCountOffset);
        GC.KeepAlive(this);
        return columns;
    }

    /// <summary>
    /// Returns the length (number of elements) of each row in this 2-D array.
    /// </summary>
    public int RowLength()
    {
        int length = ReadInt(ColCountOffset);
        GC.KeepAlive(this);
        return length;
    }

    /// <summary>
    /// Returns the length (number of elements) of each column in this 2-D array.
    /// </summary>
    /// <returns>The length of the column (the number of rows).</returns>
    public int ColLength()
    {
        int length = ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return length;
    }

    /// <summary>
    /// Returns the lower bound (starting index) of the first dimension (rows) of this 2-D array.
    /// </summary>
    /// <returns>The lower row index of the array.</returns>
    public int LowerRow()
    {
        int lowerRow = ReadInt(LowerRowOffset);
        GC.KeepAlive(this);
        return lowerRow;
    }

    /// <summary>
    /// Returns the upper index of the row range for this 2D array.
    /// </summary>
    /// <returns>The inclusive upper row index as a signed 32-bit integer.</returns>
    public int UpperRow()
    {
        // Inclusive bound: lower row 1 with 2 rows gives 2. With zero rows it is one below the
        // lower row.
        int upperRow = ReadInt(LowerRowOffset) + ReadInt(RowCountOffset) - 1;
        GC.KeepAlive(this);
        return upperRow;
    }

    /// <summary>
    /// Returns the lower bound of the second dimension (columns) for this 2D array.
    /// </summary>
    /// <returns>The lower column index as a signed 32-bit integer.</returns>
    public int LowerCol()
    {
        int lowerCol = ReadInt(LowerColOffset);
        GC.KeepAlive(this);
        return lowerCol;
    }

    /// <summary>
    /// Retrieves the upper bound of the column range for this 2D array.
    /// </summary>
    /// <returns>The highest column index (inclusive) of the array.</returns>
    public int UpperCol()
    {
        // Same rule for columns: lower column 1 with 3 columns gives 3.
        int upperCol = ReadInt(LowerColOffset) + ReadInt(ColCountOffset) - 1;
        GC.KeepAlive(this);
        return upperCol;
    }

    /// <summary>
    /// Replaces the contents and bounds of the current matrix with those of another two-dimensional array of integers.
    /// The data is deep-copied from the source; the current array's dimensions are updated to match the source array.
    /// </summary>
    /// <param name="theOther">The source array whose dimensions and elements are copied to this matrix.</param>
    /// <returns>A copy of this matrix after assignment.</returns>
    public TColStd_Array2OfInteger Assign(TColStd_Array2OfInteger theOther)
    {
        // Every call allocates a new native array. The returned wrapper owns it and frees it on
        // Dispose or finalization.
        NativeIntArray* result = CreateEmptyNative();
        NativeIntArray* other = theOther._NativeInstance;
        NativeIntArray* self = _NativeInstance;
        // Skipped when both wrappers share one native array.
        if (other != self)
        {
            NativeMethods.AssignIntArray((IntegerArrayData*)self, (IntegerArrayData*)other);
        }
        if (self != result)
        {
            NativeMethods.AssignIntArray((IntegerArrayData*)result, (IntegerArrayData*)self);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TColStd_Array2OfInteger(result);
    }

    /// <summary>
    /// Moves the contents of another two-dimensional array into this one.
    /// </summary>
    /// <param name="theOther">The source array whose contents will be moved into this instance.</param>
    /// <returns>A copy of the current array after the move.</returns>
    public TColStd_Array2OfInteger Move(TColStd_Array2OfInteger theOther)
    {
        NativeIntArray* result = CreateEmptyNative();
        // The result of MoveIntArray2 is copied into a fresh array that the returned wrapper owns.
        NativeIntArray* moved = NativeMethods.MoveIntArray2(_NativeInstance, theOther._NativeInstance);
        if (moved != result)
        {
            NativeMethods.AssignIntArray((IntegerArrayData*)result, (IntegerArrayData*)moved);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TColStd_Array2OfInteger(result);
    }

    /// <summary>
    /// Returns the value of the element at the specified row and column.
    /// </summary>
    /// <param name="theRow">The row index of the element.</param>
    /// <param name="theCol">The column index of the element.</param>
    /// <returns>The integer element at the specified position.</returns>
    public int Value(int theRow, int theCol)
    {
        // Zero-based flat index. With rows 1..2 and columns 1..3, element (2, 3) gives (2 - 1) * 3
        // - 1 + 3 = 5. A position before the first element wraps to a large unsigned value.
        uint index = (uint)((theRow - ReadInt(LowerRowOffset)) * ReadInt(ColCountOffset) - ReadInt(LowerColOffset) + theCol);
        int value = *NativeMethods.IntArrayValue((IntegerArrayData*)_NativeInstance, index);
        GC.KeepAlive(this);
        return value;
    }

    /// <summary>
    /// Returns the element at the specified row and column indices, read through mutable access.
    /// </summary>
    /// <param name="theRow">The row index.</param>
    /// <param name="theCol">The column index.</param>
    /// <returns>The element at the specified indices.</returns>
    public int ChangeValue(int theRow, int theCol)
    {
        uint index = (uint)((theRow - ReadInt(LowerRowOffset)) * ReadInt(ColCountOffset) - ReadInt(LowerColOffset) + theCol);
        // The element is returned by value, so changing the result leaves the stored element
        // unchanged.
        int value = *NativeMethods.IntArrayChangeValue((IntegerArrayData*)_NativeInstance, index);
        GC.KeepAlive(this);
        return value;
    }

    /// <summary>
    /// Resizes the 2-D array to the specified row and column index ranges.
    /// </summary>
    /// <param name="theRowLower">Lower bound of the row index range.</param>
    /// <param name="theRowUpper">Upper bound of the row index range.</param>
    /// <param name="theColLower">Lower bound of the column index range.</param>
    /// <param name="theColUpper">Upper bound of the column index range.</param>
    /// <param name="theToCopyData">Whether the existing data is copied into the resized array.</param>
    public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, bool theToCopyData)
    {
        // Bounds are inclusive index ranges, in the same form that LowerRow, UpperRow, LowerCol
        // and UpperCol return.
        NativeMethods.ResizeIntArray2(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Indicates whether this 2-D array contains no elements.
    /// </summary>
    /// <returns>`true` if the array is empty; `false` otherwise.</returns>
    public bool IsEmpty()
    {
        // Reads the flat length field at offset 8, not the row and column counts that Size
        // multiplies.
        bool isEmpty = ReadInt(LengthOffset) == 0;
        GC.KeepAlive(this);
        return isEmpty;
    }

    /// <summary>
    /// Returns the lower bound of the range.
    /// </summary>
    public int Lower()
    {
        int lower = ReadInt(LowerBoundOffset);
        GC.KeepAlive(this);
        return lower;
    }

    /// <summary>
    /// Gets the upper index of the flat range of this 2-D array.
    /// </summary>
    /// <returns>The highest index of the flat range, computed as LowBound + Length - 1.</returns>
    public int Upper()
    {
        // Example: lower bound 1 and length 6 give 6. An empty range gives one below the lower
        // bound.
        int upper = ReadInt(LowerBoundOffset) + ReadInt(LengthOffset) - 1;
        GC.KeepAlive(this);
        return upper;
    }

    /// <summary>
    /// Updates the lower bound of the flat range of this 2-D array.
    /// </summary>
    /// <param name="theLower">The new lower bound value to set.</param>
    public void UpdateLowerBound(int theLower)
    {
        // Only the lower bound changes. The length stays the same, so Upper shifts by the same
        // amount.
        WriteInt(LowerBoundOffset, theLower);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Updates the upper bound of the flat range of this 2-D array.
    /// </summary>
    /// <param name="theUpper">The new inclusive upper index for the range.</param>
    public void UpdateUpperBound(int theUpper)
    {
        // Keeps the length and moves the lower bound: upper 10 with length 6 sets the lower bound
        // to 5.
        WriteInt(LowerBoundOffset, theUpper - ReadInt(LengthOffset) + 1);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns whether this array can be deleted.
    /// </summary>
    /// <returns>`true` if the array is deletable; otherwise `false`.</returns>
    public bool IsDeletable()
    {
        // The flag is a single byte at offset 16. Any nonzero value counts as true.
        bool isDeletable = *((byte*)_NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return isDeletable;
    }
}

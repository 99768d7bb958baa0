namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Wrapper over a 36-byte native two-dimensional array. Its fields are read at fixed byte offsets,
/// so the constants below must match the native layout.
/// </summary>
public sealed unsafe partial class TColStd_Array2OfCharacter : NativeCharMatrixBase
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
    public TColStd_Array2OfCharacter(ref NativeArray2CharLayout nativeInstance) : base((NativeArray2CharLayout*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    
    // Constructor for internal use with native pointers (takes ownership)
    public TColStd_Array2OfCharacter(NativeArray2CharLayout* nativeInstance) : base(nativeInstance, true)
    {
    }
    
    /// <summary>
    /// Raw pointer with no transfer of ownership. It is null after Dispose.
    /// </summary>
    public NativeArray2CharLayout* NativeInstance => _NativeInstance;

    private int ReadInt(int offset)
    {
        // Reads a 32-bit field with no null check, so it must not be called after Dispose.
        return *(int*)((byte*)_NativeInstance + offset);
    }

    private void WriteInt(int offset, int value)
    {
        *(int*)((byte*)_NativeInstance + offset) = value;
    }

    private static NativeArray2CharLayout* CreateEmptyNative()
    {
        // If the native constructor throws, the finally block frees the raw allocation. If
        // allocation returns null, null is returned.
        NativeArray2CharLayout* memory = (NativeArray2CharLayout*)NativeMethods.OperatorNew(NativeSize);
        NativeArray2CharLayout* result = null;
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                result = NativeMethods.ConstructCharArray2(memory);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                NativeMethods.FreeCharArray2(memory);
            }
        }
        return result;
    }

    /// <summary>
    /// Computes the linear position of the first element within a 2-D index range.
    /// </summary>
    /// <param name="theRowLower">
    /// Lower bound of the first (row) index.
    /// </param>
    /// <param name="parameter1">
    /// Upper bound of the row range (not used).
    /// </param>
    /// <param name="theColLower">
    /// Lower bound of the second (column) index.
    /// </param>
    /// <param name="theColUpper">
    /// Upper bound of the column range.
    /// </param>
    /// <returns>
    /// The linear index of the first element of the given 2-D range.
    /// </returns>
    public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
    {
        // Example: rows 1..2 and columns 1..3 give 3 * 1 + 1 = 4. The row upper bound does not
        // enter the result.
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    /// <summary>
    /// Computes the 1-D index of the last element in a 2-D array representation using a 32-bit integer.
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
    /// Returns the total number of elements in the matrix.
    /// </summary>
    public int Length()
    {
        int length = ReadInt(ColCountOffset) * ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return length;
    }

    /// <summary>
    /// Returns the number of rows of this 2D array.
    /// </summary>
    public int NbRows()
    {
        int rows = ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return rows;
    }

    /// <summary>
    /// Returns the number of columns in this 2-D array.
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
    /// <returns>The length of the column as a signed integer.</returns>
    public int ColLength()
    {
        int length = ReadInt(RowCountOffset);
        GC.KeepAlive(this);
        return length;
    }

    /// <summary>
    /// Returns the lower bound of the first (row) dimension of this 2D array.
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
    /// <returns>The inclusive upper row index.</returns>
    public int UpperRow()
    {
        // Inclusive bound: lower row 1 with 2 rows gives 2. With zero rows it is one below the
        // lower row.
        int upperRow = ReadInt(LowerRowOffset) + ReadInt(RowCountOffset) - 1;
        GC.KeepAlive(this);
        return upperRow;
    }

    /// <summary>
    /// Returns the lower index of the second dimension (columns) of this 2D array.
    /// </summary>
    /// <returns>The lower column index.</returns>
    public int LowerCol()
    {
        int lowerCol = ReadInt(LowerColOffset);
        GC.KeepAlive(this);
        return lowerCol;
    }

    /// <summary>
    /// Returns the upper bound of the column range for this 2D array.
    /// </summary>
    /// <returns>The highest column index (inclusive).</returns>
    public int UpperCol()
    {
        // Same rule for columns: lower column 1 with 3 columns gives 3.
        int upperCol = ReadInt(LowerColOffset) + ReadInt(ColCountOffset) - 1;
        GC.KeepAlive(this);
        return upperCol;
    }

    /// <summary>
    /// Assigns the contents of another two-dimensional character array to this instance.
    /// Replaces the existing bounds with the bounds from `theOther` and deep-copies its elements.
    /// </summary>
    /// <param name="theOther">The source two-dimensional array whose bounds and elements will be copied into this array.</param>
    /// <returns>A copy of this array after the assignment.</returns>
    public TColStd_Array2OfCharacter Assign(TColStd_Array2OfCharacter theOther)
    {
        // Every call allocates a new native array. The returned wrapper owns it and frees it on
        // Dispose or finalization.
        NativeArray2CharLayout* result = CreateEmptyNative();
        NativeArray2CharLayout* other = theOther._NativeInstance;
        NativeArray2CharLayout* self = _NativeInstance;
        // Skipped when both wrappers share one native array.
        if (other != self)
        {
            NativeMethods.AssignCharArray((CharacterArrayData*)self, (CharacterArrayData*)other);
        }
        if (self != result)
        {
            NativeMethods.AssignCharArray((CharacterArrayData*)result, (CharacterArrayData*)self);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TColStd_Array2OfCharacter(result);
    }

    /// <summary>
    /// Moves the contents of another two-dimensional array into this instance.
    /// </summary>
    /// <param name="theOther">The source array whose data will be moved into this instance.</param>
    /// <returns>A copy of this array after the move operation.</returns>
    public TColStd_Array2OfCharacter Move(TColStd_Array2OfCharacter theOther)
    {
        NativeArray2CharLayout* result = CreateEmptyNative();
        // The result of MoveCharArray2 is copied into a fresh array that the returned wrapper
        // owns.
        NativeArray2CharLayout* moved = NativeMethods.MoveCharArray2(_NativeInstance, theOther._NativeInstance);
        if (moved != result)
        {
            NativeMethods.AssignCharArray((CharacterArrayData*)result, (CharacterArrayData*)moved);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TColStd_Array2OfCharacter(result);
    }

    /// <summary>
    /// Returns the SByte element at the specified 2-D indices.
    /// </summary>
    /// <param name="theRow">The row index of the element.</param>
    /// <param name="theCol">The column index of the element.</param>
    /// <returns>The SByte element at the specified position.</returns>
    public sbyte Value(int theRow, int theCol)
    {
        // Zero-based flat index. With rows 1..2 and columns 1..3, element (2, 3) gives (2 - 1) * 3
        // - 1 + 3 = 5. A position before the first element wraps to a large unsigned value.
        uint index = (uint)((theRow - ReadInt(LowerRowOffset)) * ReadInt(ColCountOffset) - ReadInt(LowerColOffset) + theCol);
        // The element is read as a signed byte, so values above 127 come back negative.
        sbyte value = *NativeMethods.CharArrayValue((CharacterArrayData*)_NativeInstance, index);
        GC.KeepAlive(this);
        return value;
    }

    /// <summary>
    /// Returns the element at the specified row and column, read through mutable access.
    /// </summary>
    /// <param name="theRow">The row index of the element to access.</param>
    /// <param name="theCol">The column index of the element to access.</param>
    /// <returns>The SByte element at the specified indices.</returns>
    public sbyte ChangeValue(int theRow, int theCol)
    {
        uint index = (uint)((theRow - ReadInt(LowerRowOffset)) * ReadInt(ColCountOffset) - ReadInt(LowerColOffset) + theCol);
        // The element is returned by value, so changing the result leaves the stored element
        // unchanged.
        sbyte value = *NativeMethods.CharArrayChangeValue((CharacterArrayData*)_NativeInstance, index);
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
        NativeMethods.ResizeCharArray2(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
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
    /// Gets the upper bound of the flat range of this 2-D array.
    /// </summary>
    /// <returns>The highest index of the array, computed as LowBound + Length - 1.</returns>
    public int Upper()
    {
        // Example: lower bound 1 and length 6 give 6. An empty range gives one below the lower
        // bound.
        int upper = ReadInt(LowerBoundOffset) + ReadInt(LengthOffset) - 1;
        GC.KeepAlive(this);
        return upper;
    }

    /// <summary>
    /// Updates the lower bound of the flat range of this 2D array.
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
    /// <param name="theUpper">The desired new upper index (inclusive).</param>
    public void UpdateUpperBound(int theUpper)
    {
        // Keeps the length and moves the lower bound: upper 10 with length 6 sets the lower bound
        // to 5.
        WriteInt(LowerBoundOffset, theUpper - ReadInt(LengthOffset) + 1);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns whether this array is deletable.
    /// </summary>
    /// <returns>
    /// `true` if this array is deletable; otherwise `false`.
    /// </returns>
    public bool IsDeletable()
    {
        // The flag is a single byte at offset 16. Any nonzero value counts as true.
        bool isDeletable = *((byte*)_NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return isDeletable;
    }
}

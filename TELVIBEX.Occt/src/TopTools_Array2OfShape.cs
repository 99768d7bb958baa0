/*
 * Exposes a native two-dimensional shape array whose header begins with the same flat fields as
 * the one-dimensional array: lower bound at 4, count at 8, item block at 12 and deletable flag at
 * 16. It adds the lower row at 20, the row count at 24, the lower column at 28 and the column
 * count at 32. Rows and columns map onto one flat run of 12-byte items, row by row. Reads go
 * straight to the header, while Assign and Move build a new 36-byte native array and return a
 * wrapper that owns it.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public sealed partial class TopTools_Array2OfShape : NativeArray2Base3
{
	public unsafe NativeArray2Struct* NativeInstance => _NativeInstance;

	public unsafe TopTools_Array2OfShape(ref NativeArray2Struct nativeInstance)
		: base((NativeArray2Struct*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_Array2OfShape(NativeArray2Struct* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
	{
		// Example: rows from 1 and columns 1 to 3 give 3 * 1 + 1 = 4.
		return (theColUpper - theColLower + 1) * theRowLower + theColLower;
	}

	public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
	{
		// Example: rows up to 2 and columns 1 to 3 give 1 + 3 * 3 - 1 = 9, so rows 1 and 2 span
		// positions 4 to 9.
		return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
	}

	public unsafe int Size()
	{
		NativeArray2Struct* ptr = _NativeInstance;
		// Columns times rows: 3 columns and 2 rows give 6.
		int result = *(int*)((byte*)ptr + 32) * *(int*)((byte*)ptr + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Length()
	{
		NativeArray2Struct* ptr = _NativeInstance;
		int result = *(int*)((byte*)ptr + 32) * *(int*)((byte*)ptr + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbRows()
	{
		int result = *(int*)((byte*)_NativeInstance + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbColumns()
	{
		int result = *(int*)((byte*)_NativeInstance + 32);
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// A row holds one item per column, so this returns the column count; ColLength returns the row
	/// count.
	/// </summary>
	public unsafe int RowLength()
	{
		int result = *(int*)((byte*)_NativeInstance + 32);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int ColLength()
	{
		int result = *(int*)((byte*)_NativeInstance + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int LowerRow()
	{
		int result = *(int*)((byte*)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int UpperRow()
	{
		NativeArray2Struct* ptr = _NativeInstance;
		int result = *(int*)((byte*)ptr + 20) + *(int*)((byte*)ptr + 24) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int LowerCol()
	{
		int result = *(int*)((byte*)_NativeInstance + 28);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int UpperCol()
	{
		NativeArray2Struct* ptr = _NativeInstance;
		int result = *(int*)((byte*)ptr + 28) + *(int*)((byte*)ptr + 32) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe TopTools_Array2OfShape Assign(TopTools_Array2OfShape theOther)
	{
		// If Construct throws, constructed stays false and the finally block gives the raw block
		// back through Module1.OperatorDeleteArray2.
		NativeArray2Struct* ptr = (NativeArray2Struct*)Module1.OperatorNew(36u);
		NativeArray2Struct* created = null;
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				created = Module1.Construct(ptr);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.OperatorDeleteArray2((void*)ptr);
			}
		}
		NativeArray2Struct* native = theOther.NativeInstance;
		NativeArray2Struct* native2 = _NativeInstance;
		// theOther's contents are copied into this array first, a step skipped when both wrap one
		// structure. This array is then copied into the new one, which is what gets returned.
		if ((nint)native != (nint)native2)
		{
			Module1.NCollection_Array1_Assign((NativeArray1Struct*)native2, (NativeArray1Struct*)native);
		}
		if ((nint)native2 != (nint)created)
		{
			Module1.NCollection_Array1_Assign((NativeArray1Struct*)created, (NativeArray1Struct*)native2);
		}
		GC.KeepAlive(this);
		if (created == null)
		{
			return null;
		}
		// The returned wrapper owns the new structure and deletes it when disposed or finalized.
		return new TopTools_Array2OfShape(created);
	}

	public unsafe TopTools_Array2OfShape Move(TopTools_Array2OfShape theOther)
	{
		NativeArray2Struct* ptr = (NativeArray2Struct*)Module1.OperatorNew(36u);
		NativeArray2Struct* created = null;
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				created = Module1.Construct(ptr);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.OperatorDeleteArray2((void*)ptr);
			}
		}
		NativeArray2Struct* self = _NativeInstance;
		NativeArray2Struct* native = theOther.NativeInstance;
		// The array returned by NCollection_Array2_Move(self, theOther) is copied into the new
		// block unless it is that block, so the returned wrapper holds its own copy.
		NativeArray2Struct* moved = Module1.NCollection_Array2_Move(self, native);
		if ((nint)moved != (nint)created)
		{
			Module1.NCollection_Array1_Assign((NativeArray1Struct*)created, (NativeArray1Struct*)moved);
		}
		GC.KeepAlive(this);
		if (created == null)
		{
			return null;
		}
		return new TopTools_Array2OfShape(created);
	}

	public unsafe void SetValue(int theRow, int theCol, TopoDS_Shape theItem)
	{
		global::TopoDS_Shape* native = theItem.NativeInstance;
		NativeArray2Struct* ptr = _NativeInstance;
		// This is the flat offset of the cell: with lower row 1, lower column 1 and 3 columns, row
		// 2 column 3 gives (2 - 1) * 3 - 1 + 3 = 5. No range check is made here.
		uint num = (uint)((theRow - *(int*)((byte*)ptr + 20)) * *(int*)((byte*)ptr + 32) - *(int*)((byte*)ptr + 28) + theCol);
		Module1.TopoDS_Shape_Assign(Module1.NCollection_Array1_ChangeValue((NativeArray1Struct*)ptr, num), native);
		GC.KeepAlive(this);
	}

	public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
	{
		Module1.NCollection_Array2_Resize(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TopoDS_Shape theValue)
	{
		global::TopoDS_Shape* native = theValue.NativeInstance;
		NativeArray1Struct* ptr = (NativeArray1Struct*)_NativeInstance;
		uint num = 0u;
		// Walks the count at offset 8, assigning theValue to each 12-byte item; a zero count
		// assigns nothing.
		if (0u < (uint)*(int*)((byte*)ptr + 8))
		{
			int* data = (int*)((byte*)ptr + 12);
			int offset = 0;
			do
			{
				Module1.TopoDS_Shape_Assign((global::TopoDS_Shape*)(offset + *data), native);
				num++;
				offset += 12;
			}
			while (num < (uint)*(int*)((byte*)ptr + 8));
		}
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsEmpty()
	{
		bool result = *(int*)((byte*)_NativeInstance + 8) == 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Lower()
	{
		int result = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Upper()
	{
		NativeArray1Struct* ptr = (NativeArray1Struct*)_NativeInstance;
		int result = *(int*)((byte*)ptr + 4) + *(int*)((byte*)ptr + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void UpdateLowerBound(int theLower)
	{
		*(int*)((byte*)_NativeInstance + 4) = theLower;
		GC.KeepAlive(this);
	}

	public unsafe void UpdateUpperBound(int theUpper)
	{
		// Keeps the flat count and derives the flat lower bound, as in the one-dimensional array;
		// row and column bounds are not touched.
		NativeArray1Struct* ptr = (NativeArray1Struct*)_NativeInstance;
		*(int*)((byte*)ptr + 4) = theUpper - *(int*)((byte*)ptr + 8) + 1;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDeletable()
	{
		bool result = *(byte*)((byte*)_NativeInstance + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}
}

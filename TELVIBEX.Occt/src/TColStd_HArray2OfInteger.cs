/*
 * Wraps a native two-dimensional integer array whose base part lies 36 bytes past its start. The
 * constructor moves the given pointer forward by 36, and every accessor moves it back and reads
 * int fields at fixed offsets from the start. Rows use offsets 20 and 24, columns use 28 and 32,
 * and the single range uses 4 and 8; each upper bound is derived as lower plus count minus one.
 * Element reads and resizing go through NativeModule, and each call ends with GC.KeepAlive so the
 * wrapper outlives its raw reads.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray2OfInteger : Standard_Transient
{
	/// <summary>
	/// Expects the start of the native array object; passing the base pointer instead would shift
	/// every offset by 36.
	/// </summary>
	public unsafe TColStd_HArray2OfInteger(global::TColStd_HArray2OfInteger* nativeInstance)
		: base((global::Standard_Transient*)((byte*)nativeInstance + 36L))
	{
	}

	public unsafe global::TColStd_HArray2OfInteger* NativeInstance => ((_NativeInstance != null) ? ((global::TColStd_HArray2OfInteger*)((byte*)_NativeInstance - 36L)) : null);

	public unsafe TColStd_Array2OfInteger ChangeArray2()
	{
		// The array sits at the start of this object, in front of the base.
		NativeIntArray* array = (NativeIntArray*)NativeInstance;
		// Keeps the wrapper reachable until its pointer has been read, so it cannot be collected
		// while its raw pointer is in use.
		GC.KeepAlive(this);
		if (array == null)
		{
			// A released wrapper has no array, so there is nothing to wrap.
			return null;
		}
		// The result refers to the array inside this object and borrows it, so changes through it
		// reach this object.
		return new TColStd_Array2OfInteger(ref *array);
	}

	/// <summary>
	/// Gives the first cell's row-major position and ignores theRowUpper: rows 1..3 and columns
	/// 1..4 give 4*1+1 = 5.
	/// </summary>
	public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
	{
		return (theColUpper - theColLower + 1) * theRowLower + theColLower;
	}

	/// <summary>
	/// The same example gives 1+4*(3+1)-1 = 16, so positions 5..16 hold all 12 cells.
	/// </summary>
	public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
	{
		return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
	}

	public unsafe int Size()
	{
		// Multiplies the column count at offset 32 by the row count at offset 24, so 3 rows of 4
		// give 12. Callers must hold a live wrapper, since a released one has no start to read
		// from.
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) * *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Length()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) * *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbRows()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbColumns()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int RowLength()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int ColLength()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int LowerRow()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 20);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int UpperRow()
	{
		// Lower row plus row count minus one: starting at 1 with 3 rows ends at 3.
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 20) + *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 24) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int LowerCol()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 28);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int UpperCol()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 28) + *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Value(int theRow, int theCol)
	{
		// Builds a zero-based row-major index: with lower row 1, lower column 1 and 3 columns,
		// cell (2,3) sits at (2-1)*3-1+3 = 5.
		uint offset = (uint)((theRow - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 20)) * *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 28) + theCol);
		// The native call returns the element's address, which is dereferenced here so a copy of
		// the int is returned.
		int result = *NativeModule.IntegerArray2Value((IntegerArrayData*)((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null), offset);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int ChangeValue(int theRow, int theCol)
	{
		// Uses the same index as Value; only the native accessor differs.
		uint offset = (uint)((theRow - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 20)) * *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 28) + theCol);
		int result = *NativeModule.IntegerArray2ChangeValue((IntegerArrayData*)((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null), offset);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
	{
		// The native call works on the array start, and later bound and count reads see whatever
		// it left at the fixed offsets.
		NativeModule.ResizeIntegerArray2((NativeIntArray*)((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null), theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsEmpty()
	{
		// Only the single-range count at offset 8 decides emptiness.
		bool result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 8) == 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Lower()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Upper()
	{
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) + *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Only the lower bound changes, so the count is kept and Upper shifts with it.
	/// </summary>
	public unsafe void UpdateLowerBound(int theLower)
	{
		*(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) = theLower;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Stores theUpper minus count plus one as the lower bound: with count 5 and theUpper 10 the
	/// lower bound becomes 6, and Upper then returns 10.
	/// </summary>
	public unsafe void UpdateUpperBound(int theUpper)
	{
		*(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) = theUpper - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 8) + 1;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDeletable()
	{
		// Any nonzero byte at offset 16 counts as true.
		bool result = *(byte*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public static unsafe TColStd_HArray2OfInteger CreateDowncasted(global::TColStd_HArray2OfInteger* instance)
	{
		return new TColStd_HArray2OfInteger(instance);
	}
}

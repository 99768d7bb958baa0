/*
 * Wraps a native two-dimensional array of transient handles. Its counts and bounds are read as
 * ints at fixed offsets from the native start, which lies 36 bytes before the base pointer kept by
 * the base class. Upper bounds are derived as lower plus count minus one, and resizing is
 * delegated to NativeModule.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray2OfTransient : Standard_Transient
{
	/// <summary>
	/// Callers pass the native start; the base is built from the address 36 bytes further on.
	/// </summary>
	public unsafe TColStd_HArray2OfTransient(global::TColStd_HArray2OfTransient* nativeInstance)
		: base((global::Standard_Transient*)((byte*)nativeInstance + 36L))
	{
	}

	public unsafe global::TColStd_HArray2OfTransient* NativeInstance => ((_NativeInstance != null) ? ((global::TColStd_HArray2OfTransient*)((byte*)_NativeInstance - 36L)) : null);

	public unsafe TColStd_Array2OfTransient ChangeArray2()
	{
		// The array sits at the start of this object, in front of the base.
		NativeArray2OfTransient* array = (NativeArray2OfTransient*)NativeInstance;
		// Called before the null check so the wrapper stays reachable through the pointer read.
		GC.KeepAlive(this);
		if (array == null)
		{
			// A released wrapper yields no view at all.
			return null;
		}
		// The result refers to the array inside this object and borrows it, so changes through it
		// reach this object.
		return new TColStd_Array2OfTransient(array, false);
	}

	/// <summary>
	/// Gives the row-major start position and does not depend on theRowUpper: rows 2..3 and columns
	/// 1..3 give 3*2+1 = 7.
	/// </summary>
	public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
	{
		return (theColUpper - theColLower + 1) * theRowLower + theColLower;
	}

	/// <summary>
	/// The same bounds give 1+3*(3+1)-1 = 12, so positions 7..12 are the 6 cells.
	/// </summary>
	public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
	{
		return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
	}

	public unsafe int Size()
	{
		// Multiplies the counts at offsets 32 and 24, so 2 rows of 3 columns give 6.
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
		// A start column of 2 with 5 columns ends at column 6.
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 28) + *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 32) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
	{
		// The inclusive row and column bounds and theToCopyData go to the native resize unchanged.
		NativeModule.ResizeTransientArray2((NativeArray2OfTransient*)((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null), theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsEmpty()
	{
		// Tests the count at offset 8, not the row or column counts.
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
		// Lower 0 and count 6 give 0+6-1 = 5.
		int result = *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) + *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Changing the lower bound alone keeps the count, so Upper moves by the same step.
	/// </summary>
	public unsafe void UpdateLowerBound(int theLower)
	{
		*(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) = theLower;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Solves Upper = lower + count - 1 for the lower bound: count 4 and theUpper 9 store 6.
	/// </summary>
	public unsafe void UpdateUpperBound(int theUpper)
	{
		*(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 4) = theUpper - *(int*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 8) + 1;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDeletable()
	{
		// True for any nonzero byte at offset 16.
		bool result = *(byte*)(((_NativeInstance != null) ? ((byte*)_NativeInstance - 36L) : null) + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public static unsafe TColStd_HArray2OfTransient CreateDowncasted(global::TColStd_HArray2OfTransient* instance)
	{
		return new TColStd_HArray2OfTransient(instance);
	}
}

/*
 * Exposes a native one-dimensional shape array by reading its header directly. The header holds
 * the lower bound at byte 4, the item count at 8, the address of the item block at 12 and a
 * deletable flag at 16, and items sit 12 bytes apart. Bounds, size and emptiness come from those
 * fields, while writes and resizing go to Module1 calls. Each method ends with GC.KeepAlive so the
 * wrapper is not finalized before the raw reads finish. Enumeration walks from Lower() to Upper()
 * with ShapeEnumerator.
 */
using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public sealed partial class TopTools_Array1OfShape : HandleBase, ITopoDSShapeList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// The item is copied into a new native block of its own, so the wrapper does not point into
    /// this collection.
    /// </summary>
    public unsafe TopoDS_Shape Value(int theIndex)
    {
        byte* __header = (byte*)_NativeInstance;
        // Example: a lower bound of 1 and theIndex 3 put the item 24 bytes past the start of the
        // block.
        byte* __item = (byte*)*(uint*)(__header + 12) + 12 * (theIndex - *(int*)(__header + 4));
        var __copy = (global::TopoDS_Shape*)Module1.@new(12u);
        Buffer.MemoryCopy(__item, __copy, 12, 12);
        GC.KeepAlive(this);
        return new TopoDS_Shape(__copy);
    }

	public unsafe NativeArray1Struct* NativeInstance => _NativeInstance;

	public unsafe TopTools_Array1OfShape(ref NativeArray1Struct nativeInstance)
		: base((NativeArray1Struct*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_Array1OfShape(NativeArray1Struct* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	public unsafe void Init(TopoDS_Shape theValue)
	{
		global::TopoDS_Shape* native = theValue.NativeInstance;
		NativeArray1Struct* native2 = _NativeInstance;
		uint num = 0u;
		// An empty array skips the loop; otherwise each item, at offsets 0, 12, 24 and so on, gets
		// theValue assigned to it.
		if (0u < (uint)*(int*)((byte*)native2 + 8))
		{
			int* data = (int*)((byte*)native2 + 12);
			int offset = 0;
			do
			{
				Module1.TopoDS_Shape_Assign((global::TopoDS_Shape*)(offset + *data), native);
				num++;
				offset += 12;
			}
			while (num < (uint)*(int*)((byte*)native2 + 8));
		}
		GC.KeepAlive(this);
	}

	public unsafe int Size()
	{
		int result = *(int*)((byte*)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Length()
	{
		int result = *(int*)((byte*)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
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
		NativeArray1Struct* ptr = _NativeInstance;
		// Example: lower 1 and 5 items give 5; an empty array with lower 1 gives 0, which is below
		// Lower().
		int result = *(int*)((byte*)ptr + 4) + *(int*)((byte*)ptr + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void SetValue(int theIndex, TopoDS_Shape theItem)
	{
		Module1.NCollection_Array1_SetValue(_NativeInstance, theIndex, theItem.NativeInstance);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Only the lower bound moves; the count is kept, so Upper() shifts by the same amount.
	/// </summary>
	public unsafe void UpdateLowerBound(int theLower)
	{
		*(int*)((byte*)_NativeInstance + 4) = theLower;
		GC.KeepAlive(this);
	}

	public unsafe void UpdateUpperBound(int theUpper)
	{
		NativeArray1Struct* ptr = _NativeInstance;
		*(int*)((byte*)ptr + 4) = theUpper - *(int*)((byte*)ptr + 8) + 1;
		GC.KeepAlive(this);
	}

	public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
	{
		Module1.NCollection_Array1_Resize(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDeletable()
	{
		bool result = *(byte*)((byte*)_NativeInstance + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe IEnumerator<TopoDS_Shape> GetEnumerator()
	{
		int result = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		// An empty array hands the enumerator an upper bound below the lower one.
		return new ShapeEnumerator(this, result, Upper());
	}

	public unsafe IEnumerator GetEnumerator2()
	{
		int result = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		return new ShapeEnumerator(this, result, Upper());
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator2();
	}
}

/*
 * Exposes a native array of shape lists through ListArrayBase and reads its fields directly from
 * native memory. It uses the same offsets as the curve array: lower bound at +4, length at +8 and
 * a deletable flag byte at +16. Only Resize calls into Module1.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;
public sealed partial class TopTools_Array1OfListOfShape : ListArrayBase
{
	/// <summary>
	/// Wraps a native array held by reference without taking ownership; the pointer constructor
	/// below owns it and deletes it on disposal.
	/// </summary>
	public unsafe TopTools_Array1OfListOfShape(ref NativeListArray nativeInstance) : base((NativeListArray*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
	public unsafe TopTools_Array1OfListOfShape(NativeListArray* nativeInstance) : base(nativeInstance, true)
    {
    }

    public unsafe NativeListArray* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe int Size()
	{
		int result = *(int*)((nint)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Length()
	{
		int result = *(int*)((nint)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe bool IsEmpty()
	{
		bool result = *(int*)((nint)_NativeInstance + 8) == 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Lower()
	{
		int result = *(int*)((nint)_NativeInstance + 4);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Upper()
	{
		NativeListArray* array = _NativeInstance;
		// Derived as lower + length - 1: lower 0 with length 3 gives Upper 2.
		int result = *(int*)((nint)array + 4) + *(int*)((nint)array + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void UpdateLowerBound(int theLower)
	{
		*(int*)((nint)_NativeInstance + 4) = theLower;
		GC.KeepAlive(this);
	}

	public unsafe void UpdateUpperBound(int theUpper)
	{
		// Keeps the length and moves the lower bound instead: upper 7 with length 3 stores lower
		// 5.
		NativeListArray* array = _NativeInstance;
		*(int*)((nint)array + 4) = theUpper - *(int*)((nint)array + 8) + 1;
		GC.KeepAlive(this);
	}

	public unsafe void Resize(int theLower, int theUpper, bool theToCopyData)
	{
		Module1.arqb(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	public unsafe bool IsDeletable()
	{
		bool result = *(sbyte*)((nint)_NativeInstance + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}
}

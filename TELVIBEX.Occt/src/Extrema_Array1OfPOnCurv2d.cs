/*
 * Wraps a native one-dimensional array of 2D curve points and reads its header directly: lower
 * bound at offset 4, element count at offset 8, deletable flag at offset 16. Item access, SetValue
 * and Resize call into native code, and every member ends with GC.KeepAlive so the wrapper
 * outlives the raw pointer use. The enumerator is built from the current Lower() and Upper(), so a
 * later resize does not change the range it walks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Extrema_Array1OfPOnCurv2d : PointOnCurve2dArrayBase, IExtremaPOnCurv2dList
{
	/// <summary>
	/// The item at theIndex, read through the native collection.
	/// </summary>
	public unsafe Extrema_POnCurv2d Value(int theIndex)
	{
	    var __item = Module1.Extrema_Array1OfPOnCurv2d_Value(_NativeInstance, theIndex);
	    GC.KeepAlive(this);
	    // Returns null when the native lookup gives a null pointer, instead of wrapping it.
	    return __item == null ? null : new Extrema_POnCurv2d(__item);
	}

	public Extrema_Array1OfPOnCurv2d(Curv2dPointArrayData* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public Extrema_Array1OfPOnCurv2d(Curv2dPointArrayData* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public Curv2dPointArrayData* NativeInstance => _NativeInstance;

	public int Size()
	{
		int result = *(int*)((byte*)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
	}

	public int Length()
	{
		int result = *(int*)((byte*)_NativeInstance + 8);
		GC.KeepAlive(this);
		return result;
	}

	public bool IsEmpty()
	{
		bool result = *(int*)((byte*)_NativeInstance + 8) == 0;
		GC.KeepAlive(this);
		return result;
	}

	public int Lower()
	{
		int result = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		return result;
	}

	public int Upper()
	{
		Curv2dPointArrayData* nativeInstance = _NativeInstance;
		// Upper is lower + length - 1: lower 0 with 3 items gives 2, and an empty array gives
		// lower - 1.
		int result = *(int*)((byte*)nativeInstance + 4) + *(int*)((byte*)nativeInstance + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public void SetValue(int theIndex, Extrema_POnCurv2d theItem)
	{
		Module1.amgb(_NativeInstance, theIndex, theItem.NativeInstance);
		GC.KeepAlive(this);
	}

	public void UpdateLowerBound(int theLower)
	{
		*(int*)((byte*)_NativeInstance + 4) = theLower;
		GC.KeepAlive(this);
	}

	public void UpdateUpperBound(int theUpper)
	{
		// Moves the whole window while keeping the count: with 3 items, upper 7 stores lower 7 - 3
		// + 1 = 5.
		Curv2dPointArrayData* nativeInstance = _NativeInstance;
		*(int*)((byte*)nativeInstance + 4) = theUpper - *(int*)((byte*)nativeInstance + 8) + 1;
		GC.KeepAlive(this);
	}

	public void Resize(int theLower, int theUpper, bool theToCopyData)
	{
		Module1.amga(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	public bool IsDeletable()
	{
		bool result = *((byte*)_NativeInstance + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public IEnumerator<Extrema_POnCurv2d> GetEnumerator()
	{
		int lower = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		return new ExtremaPOnCurv2dEnumerator(this, lower, Upper());
	}

	public IEnumerator GetEnumerator2()
	{
		int lower = *(int*)((byte*)_NativeInstance + 4);
		GC.KeepAlive(this);
		return new ExtremaPOnCurv2dEnumerator(this, lower, Upper());
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator2();
	}
}

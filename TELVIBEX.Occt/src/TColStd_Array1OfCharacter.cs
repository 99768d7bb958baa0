using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Items are read as sbyte. Indices run from myLowerBound for myEnd items.
/// </summary>
public sealed partial class TColStd_Array1OfCharacter : NativeCharacterArrayBase, ISbyteList
{
	/// <summary>
	/// Passes false, so this wrapper never deletes the native array it wraps.
	/// </summary>
	public unsafe TColStd_Array1OfCharacter (CharacterArrayData * nativeInstance)
	: base (nativeInstance, /* is_nobase */ false)
	{}

	public unsafe TColStd_Array1OfCharacter (CharacterArrayData * nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
	: base (nativeInstance, deleteOnFinalize)
	{}

	public unsafe CharacterArrayData* NativeInstance {
		get { return _NativeInstance; }
	}

	/// Size query
	public unsafe int Size ()
	{
		int __ret = _NativeInstance->myEnd;
		// Holds the wrapper alive past the native read, so finalization cannot free the array
		// while it is being read.
		GC.KeepAlive(this);
		return __ret;
	}

	/// Length query (the same)
	public unsafe int Length ()
	{
		int __ret = _NativeInstance->myEnd;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Check array for empty
	[return: MarshalAs (UnmanagedType.U1)]
	public unsafe bool IsEmpty ()
	{
		bool __ret = _NativeInstance->myEnd == 0;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Internal method. Query lower bound index
	public unsafe int Lower ()
	{
		int __ret = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Internal method. Query upper bound index
	public unsafe int Upper ()
	{
		// Lower 0 with myEnd 4 gives 3. When the array is empty the result is lower - 1.
		int __ret = _NativeInstance->myLowerBound + _NativeInstance->myEnd - 1;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Query item value by its number theIndex
	public unsafe sbyte Value (int theIndex)
	{
		sbyte __ret = *Module1.CharacterArrayValue(_NativeInstance, theIndex);
		GC.KeepAlive(this);
		return __ret;
	}

	/// Query item value by its number theIndex through the modifiable accessor
	public unsafe sbyte ChangeValue (int theIndex)
	{
		sbyte __ret = *Module1.CharacterArrayChangeValue(_NativeInstance, theIndex);
		GC.KeepAlive(this);
		return __ret;
	}

	/// Internal method.
	/// Change lower bound of array.
	/// Cannot be used for array length change.
	public unsafe void UpdateLowerBound (int theLower)
	{
		_NativeInstance->myLowerBound = theLower;
		GC.KeepAlive(this);
	}

	/// Internal method.
	/// Change upper bound of array.
	/// Cannot be used for array length change.
	public unsafe void UpdateUpperBound (int theUpper)
	{
		// Only the lower bound moves and the length is kept. Upper 10 with myEnd 4 sets lower to
		// 7.
		_NativeInstance->myLowerBound = (theUpper - _NativeInstance->myEnd) + 1;
		GC.KeepAlive(this);
	}

	/// Assignment theLower and theUpper boundaries.
	/// If theToCopyData = true then
	/// array data will be copied to new array.
	/// Otherwise current myData will be deallocated
	/// and a new array will be allocated.
	public unsafe void Resize (int theLower, int theUpper, [MarshalAs (UnmanagedType.U1)] bool theToCopyData)
	{
		Module1.CharacterArrayResize(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	/// Query deallocation status.
	[return: MarshalAs (UnmanagedType.U1)]
	public unsafe bool IsDeletable ()
	{
		// Any nonzero myDeletable reads as true.
		bool __ret = _NativeInstance->myDeletable != 0;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator<sbyte> GetEnumerator ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		// The bounds handed to the enumerator are those in effect at this call.
		return new SByteEnumerator(this, lower, Upper());
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator GetEnumerator2 ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		return new SByteEnumerator(this, lower, Upper());
	}

	/// <summary>
	/// The non-generic path delegates to GetEnumerator2, yielding the same items.
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator ()
	{ return this.GetEnumerator2(); }
}

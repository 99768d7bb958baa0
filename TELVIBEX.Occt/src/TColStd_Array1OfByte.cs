using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Valid indices run from myLowerBound to myLowerBound + myEnd - 1, and myEnd is the item count.
/// </summary>
public sealed partial class TColStd_Array1OfByte : NativeByteArrayBase, IByteSequence
{
	/// <summary>
	/// Passes false, so a wrapper built this way never deletes the native array it is given.
	/// </summary>
	public unsafe TColStd_Array1OfByte (NativeByteArray * nativeInstance)
	: base (nativeInstance, /* is_nobase */ false)
	{}

	public unsafe TColStd_Array1OfByte (NativeByteArray * nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
	: base (nativeInstance, deleteOnFinalize)
	{}

	public unsafe NativeByteArray* NativeInstance {
		get { return _NativeInstance; }
	}

	/// Size query
	public unsafe int Size ()
	{
		int __ret = _NativeInstance->myEnd;
		// Keeps the wrapper reachable until the native read finishes, so the finalizer cannot free
		// the array during the call.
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
		// Lower 1 with myEnd 5 gives 5. An empty array gives lower - 1.
		int __ret = _NativeInstance->myLowerBound + _NativeInstance->myEnd - 1;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Query item value by its number theIndex
	public unsafe byte Value (int theIndex)
	{
		byte __ret = *Module1.ByteArrayValue(_NativeInstance, theIndex);
		GC.KeepAlive(this);
		return __ret;
	}

	/// Query item value by its number theIndex through the modifiable accessor
	public unsafe byte ChangeValue (int theIndex)
	{
		byte __ret = *Module1.ByteArrayChangeValue(_NativeInstance, theIndex);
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
		// Keeps the length and shifts the lower bound. Upper 10 with myEnd 4 sets lower to 7.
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
		Module1.ByteArrayResize(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	/// Query deallocation status.
	[return: MarshalAs (UnmanagedType.U1)]
	public unsafe bool IsDeletable ()
	{
		// Any nonzero myDeletable counts as true.
		bool __ret = _NativeInstance->myDeletable != 0;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator<byte> GetEnumerator ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		// The enumerator receives the bounds as they stand at this call.
		return new ByteEnumerator(this, lower, Upper());
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator GetEnumerator2 ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		return new ByteEnumerator(this, lower, Upper());
	}

	/// <summary>
	/// Non-generic enumeration goes through GetEnumerator2 and covers the same range.
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator ()
	{ return this.GetEnumerator2(); }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Items are 8-byte slots in myData, indexed from myLowerBound for myEnd items.
/// </summary>
public sealed partial class TColStd_Array1OfExtendedString : NativeExtendedStringArrayBase, ITCollectionExtendedStringList
{
    /// <summary>
    /// Same item as ChangeValue: a copy of the item at theIndex.
    /// </summary>
    public TCollection_ExtendedString Value(int theIndex)
    {
        return ChangeValue(theIndex);
    }

	/// <summary>
	/// Passes false, so this wrapper never deletes the native array it receives.
	/// </summary>
	public unsafe TColStd_Array1OfExtendedString (ExtendedStringArrayData * nativeInstance)
	: base (nativeInstance, /* is_nobase */ false)
	{}

	public unsafe TColStd_Array1OfExtendedString (ExtendedStringArrayData * nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
	: base (nativeInstance, deleteOnFinalize)
	{}

	public unsafe ExtendedStringArrayData* NativeInstance {
		get { return _NativeInstance; }
	}

	/// Init all items with theValue
	public unsafe void Init (TCollection_ExtendedString theValue)
	{
		global::TCollection_ExtendedString* ptr_theValue = theValue.NativeInstance;
		ExtendedStringArrayData* __this = _NativeInstance;
		uint index = 0;
		// Does nothing when myEnd is 0. Otherwise each slot is assigned theValue, stepping 8 bytes
		// per item.
		if (0 < (uint) __this->myEnd)
		{
			do
			{
				Module1.AssignExtendedString((global::TCollection_ExtendedString *) ((byte *) __this->myData + index * 8), ptr_theValue);
				index = index + 1;
			}
			while (index < (uint) __this->myEnd);
		}
		// Keeps the wrapper reachable until the loop ends, so the finalizer cannot release the
		// array mid-loop.
		GC.KeepAlive(this);
	}

	/// Size query
	public unsafe int Size ()
	{
		int __ret = _NativeInstance->myEnd;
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
		// Lower 1 with myEnd 3 gives 3. An empty array gives lower - 1.
		int __ret = _NativeInstance->myLowerBound + _NativeInstance->myEnd - 1;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Returns a copy of the first item
	public unsafe TCollection_ExtendedString ChangeFirst ()
	{
		global::TCollection_ExtendedString* ptr_ret;
		// The returned string gets an 8-byte block of its own, the same size as one array slot.
		global::TCollection_ExtendedString* ptr_ctor__ret = (global::TCollection_ExtendedString *) Module1.AllocateBlock((uint) 8);
		bool constructed = false;
		try
		{
			ptr_ret = ptr_ctor__ret != null ? Module1.ConstructExtendedString(ptr_ctor__ret) : null;
			constructed = true;
		}
		finally
		{
			// The block is freed here only when construction threw, so a failed constructor does
			// not leak it.
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor((delegate* managed<void*, void>) &Module1.FreeBlock, ptr_ctor__ret);
			}
		}
		// Fills the new string from offset 0 of myData, which is the item at the lower bound.
		Module1.AssignExtendedString(ptr_ret, (global::TCollection_ExtendedString *) _NativeInstance->myData);
		GC.KeepAlive(this);
		// The caller receives a new wrapper over the filled block. A null block gives null.
		return ptr_ret == null ? null : new TCollection_ExtendedString(ptr_ret);
	}

	/// Returns a copy of the last item
	public unsafe TCollection_ExtendedString ChangeLast ()
	{
		global::TCollection_ExtendedString* ptr_ret;
		global::TCollection_ExtendedString* ptr_ctor__ret = (global::TCollection_ExtendedString *) Module1.AllocateBlock((uint) 8);
		bool constructed = false;
		try
		{
			ptr_ret = ptr_ctor__ret != null ? Module1.ConstructExtendedString(ptr_ctor__ret) : null;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor((delegate* managed<void*, void>) &Module1.FreeBlock, ptr_ctor__ret);
			}
		}
		ExtendedStringArrayData* __this = _NativeInstance;
		// The last item sits at byte offset myEnd * 8 - 8. With myEnd 3 that is offset 16, the
		// third slot.
		Module1.AssignExtendedString(ptr_ret, (global::TCollection_ExtendedString *) ((byte *) __this->myData + __this->myEnd * 8 - 8));
		GC.KeepAlive(this);
		return ptr_ret == null ? null : new TCollection_ExtendedString(ptr_ret);
	}

	/// Returns a copy of the item at theIndex
	public unsafe TCollection_ExtendedString ChangeValue (int theIndex)
	{
		global::TCollection_ExtendedString* ptr_ret;
		global::TCollection_ExtendedString* ptr_ctor__ret = (global::TCollection_ExtendedString *) Module1.AllocateBlock((uint) 8);
		bool constructed = false;
		try
		{
			ptr_ret = ptr_ctor__ret != null ? Module1.ConstructExtendedString(ptr_ctor__ret) : null;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor((delegate* managed<void*, void>) &Module1.FreeBlock, ptr_ctor__ret);
			}
		}
		// The slot for theIndex comes from the native accessor rather than an offset computed
		// here.
		global::TCollection_ExtendedString* ptr_y = Module1.ExtendedStringArrayValue(_NativeInstance, theIndex);
		Module1.AssignExtendedString(ptr_ret, ptr_y);
		GC.KeepAlive(this);
		return ptr_ret == null ? null : new TCollection_ExtendedString(ptr_ret);
	}

	/// Set the item at theIndex to theItem
	public unsafe void SetValue (int theIndex, TCollection_ExtendedString theItem)
	{
		// The item is passed as a pointer and written into the array by the native setter.
		Module1.ExtendedStringArraySetValue(_NativeInstance, theIndex, theItem.NativeInstance);
		GC.KeepAlive(this);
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
		// The length is kept and only the lower bound shifts. Upper 10 with myEnd 4 sets lower to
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
		Module1.ExtendedStringArrayResize(_NativeInstance, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	/// Query deallocation status.
	[return: MarshalAs (UnmanagedType.U1)]
	public unsafe bool IsDeletable ()
	{
		bool __ret = _NativeInstance->myDeletable != 0;
		GC.KeepAlive(this);
		return __ret;
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator<TCollection_ExtendedString> GetEnumerator ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		// The enumerator receives the bounds current at this call.
		return new ExtendedStringEnumerator(this, lower, Upper());
	}

	/// Enumerates the items from the lower to the upper bound
	public unsafe IEnumerator GetEnumerator2 ()
	{
		int lower = _NativeInstance->myLowerBound;
		GC.KeepAlive(this);
		return new ExtendedStringEnumerator(this, lower, Upper());
	}

	/// <summary>
	/// Non-generic enumeration uses GetEnumerator2 over the same range.
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator ()
	{ return this.GetEnumerator2(); }
}

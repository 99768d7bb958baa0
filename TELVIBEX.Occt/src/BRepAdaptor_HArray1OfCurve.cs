/*
 * Exposes a native one-dimensional array of curve adaptors as a .NET collection. The base class is
 * given the address of the array's Standard_Transient part, 20 bytes past the array start. Each
 * member first subtracts 20 to get back to the array, then reads fields at fixed offsets: lower
 * bound at +4, length at +8 and a deletable flag byte at +16. Item access, Init, SetValue and
 * Resize go through Module1 calls, while the bounds are read and written directly.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Occt;
public sealed partial class BRepAdaptor_HArray1OfCurve : Standard_Transient, IBRepAdaptorCurveList
{
	/// <summary>
	/// The item at theIndex, read through the native collection.
	/// </summary>
	public unsafe BRepAdaptor_Curve Value(int theIndex)
	{
	    // Module1 returns a native pointer to the item at theIndex, which CreateDowncasted wraps
	    // in a new BRepAdaptor_Curve.
	    var __item = Module1.BRepAdaptor_HArray1OfCurve_Value(_NativeInstance, theIndex);
	    GC.KeepAlive(this);
	    return BRepAdaptor_Curve.CreateDowncasted(__item);
	}

    /// <summary>
    /// Adding 20 moves from the array start to its Standard_Transient part, which is what the base
    /// stores; every member below undoes this offset.
    /// </summary>
    public unsafe BRepAdaptor_HArray1OfCurve(global::BRepAdaptor_HArray1OfCurve* nativeInstance) : base((global::Standard_Transient*)((nint)nativeInstance + 20))
	{
    }

	public unsafe global::BRepAdaptor_HArray1OfCurve* NativeInstance
	{
		get
		{
			// A null stored pointer maps to a null array pointer rather than to an address 20
			// bytes below zero.
			global::Standard_Transient* transient = this._NativeInstance;
			nint address;
			if (transient != null)
			{
				address = (nint)transient - 20;
			}
			else
			{
				address = 0;
			}
			return (global::BRepAdaptor_HArray1OfCurve*)address;
		}
	}

	public unsafe void Init(BRepAdaptor_Curve theValue)
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		Module1.aknx((NativeArray1OfCurve*)address, theValue.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe int Size()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		// Size and Length read the same length field at +8.
		int result = *(int*)(address + 8);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Length()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		int result = *(int*)(address + 8);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe bool IsEmpty()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		// Empty means a stored length of zero, whatever the lower bound.
		bool result = *(int*)(address + 8) == 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Lower()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		int result = *(int*)(address + 4);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Upper()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		global::Standard_Transient* array;
		if (transient != null)
		{
			array = (global::Standard_Transient*)((nint)transient - 20);
		}
		else
		{
			array = null;
		}
		// Upper is derived, not stored: lower + length - 1, so lower 1 with length 5 gives 5, and
		// length 0 gives lower - 1.
		int result = *(int*)((nint)array + 4) + *(int*)((nint)array + 8) - 1;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void SetValue(int theIndex, BRepAdaptor_Curve theItem)
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		Module1.akmt((NativeArray1OfCurve*)address, theIndex, theItem.NativeInstance);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Shifts the index range by rewriting only the lower bound; the length stays, so Upper moves
	/// with it.
	/// </summary>
	public unsafe void UpdateLowerBound(int theLower)
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		*(int*)(address + 4) = theLower;
		GC.KeepAlive(this);
	}

	public unsafe void UpdateUpperBound(int theUpper)
	{
		global::Standard_Transient* transient = this._NativeInstance;
		global::Standard_Transient* array;
		if (transient != null)
		{
			array = (global::Standard_Transient*)((nint)transient - 20);
		}
		else
		{
			array = null;
		}
		*(int*)((nint)array + 4) = theUpper - *(int*)((nint)array + 8) + 1;
		GC.KeepAlive(this);
	}

	public unsafe void Resize(int theLower, int theUpper, bool theToCopyData)
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		Module1.akms((NativeArray1OfCurve*)address, theLower, theUpper, theToCopyData);
		GC.KeepAlive(this);
	}

	public unsafe bool IsDeletable()
	{
		global::Standard_Transient* transient = this._NativeInstance;
		nint address;
		if (transient != null)
		{
			address = (nint)transient - 20;
		}
		else
		{
			address = 0;
		}
		// The flag is read as a single byte at +16; any nonzero value counts as true.
		bool result = *(sbyte*)(address + 16) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public static unsafe BRepAdaptor_HArray1OfCurve CreateDowncasted(global::BRepAdaptor_HArray1OfCurve* instance)
	{
		return new BRepAdaptor_HArray1OfCurve(instance);
	}


	public IEnumerator<BRepAdaptor_Curve> GetEnumerator()
	{
		// The bounds are read once here and passed to the new enumerator; an empty array passes
		// Upper = Lower - 1.
		return new CurveEnumerator(this, Lower(), Upper());
	}

	public System.Collections.IEnumerator GetEnumerator2()
	{
		return new CurveEnumerator(this, Lower(), Upper());
	}
	/// <summary>
	/// The non-generic interface is routed to GetEnumerator2, which builds the same kind of
	/// enumerator.
	/// </summary>
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator2();
	}
}

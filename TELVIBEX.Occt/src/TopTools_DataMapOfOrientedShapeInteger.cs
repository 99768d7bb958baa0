/*
 * Wraps a native map from TopoDS_Shape keys to int values, plus a nested iterator, as calls into
 * Module1 on raw pointers. After each native call GC.KeepAlive(this) keeps the wrapper reachable,
 * so its finalizer cannot free the instance mid-call. Lookups return int copies, while Size and
 * More read int fields at fixed byte offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfOrientedShapeInteger : NativeHandleBase13
{
	public sealed class Iterator : OrientedIntegerIteratorBase
	{
		public unsafe Iterator(NativeHandleStruct2.Iterator* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: false)
		{
		}

		public unsafe Iterator(NativeHandleStruct2.Iterator* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe NativeHandleStruct2.Iterator* NativeInstance => _NativeInstance;

		/// <summary>
		/// Reads and writes through the pointer that Module1.aipo returns, so the setter changes
		/// the value stored in the native map.
		/// </summary>
		public unsafe int ChangeValue
		{
			get
			{
				int result = *Module1.aipo(_NativeInstance);
				GC.KeepAlive(this);
				return result;
			}
			set
			{
				*Module1.aipo(_NativeInstance) = value;
				GC.KeepAlive(this);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool More()
		{
			// Reads the int at byte offset 12 of the native iterator; any non-zero value makes
			// More true.
			bool result = ((*(int*)((nint)_NativeInstance + 12) != 0) ? true : false);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Next()
		{
			Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe int Value()
		{
			int result = *Module1.arpj(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe TopTools_DataMapOfOrientedShapeInteger(NativeHandleStruct2* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_DataMapOfOrientedShapeInteger(NativeHandleStruct2* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe NativeHandleStruct2* NativeInstance => _NativeInstance;

	public unsafe void Exchange(TopTools_DataMapOfOrientedShapeInteger theOther)
	{
		Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe TopTools_DataMapOfOrientedShapeInteger Assign(TopTools_DataMapOfOrientedShapeInteger theOther)
	{
		NativeHandleStruct2* ptr = null;
		// Allocates 32 bytes and, if the result is non-null, builds the object with Module1.ageh;
		// should ageh throw, release is still false, so the catch passes intPtr and Module1.kgk to
		// the unwind helper and rethrows.
		NativeHandleStruct2* intPtr = (NativeHandleStruct2*)Module1.aipf(32u);
		bool release = false;
		try
		{
			if ((nint)intPtr != 0)
			{
				ptr = Module1.ageh(intPtr);
			}
			release = true;
		}
		catch
		{
			if (!release)
			{
				Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.kgk), (void*)intPtr);
			}
			throw;
		}
		NativeHandleStruct2* nativeInstance = theOther._NativeInstance;
		// agef runs on this map with theOther, then on the new object with the pointer that first
		// call returns; the returned wrapper owns the new object.
		NativeHandleStruct2* ptrret = Module1.agef(_NativeInstance, nativeInstance);
		Module1.agef(ptr, ptrret);
		GC.KeepAlive(this);
		TopTools_DataMapOfOrientedShapeInteger result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			result = new TopTools_DataMapOfOrientedShapeInteger(ptr, deleteOnFinalize: true);
		}
		return result;
	}

	public unsafe void ReSize(int N)
	{
		Module1.aged(_NativeInstance, N);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool UnBind(TopoDS_Shape theKey)
	{
		bool result = Module1.agea(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Find(TopoDS_Shape theKey)
	{
		int result = *Module1.arpl(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int ChangeFind(TopoDS_Shape theKey)
	{
		// Like Find, returns a copy of the int, so changing the result leaves the map unchanged.
		int result = *Module1.arpk(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Size()
	{
		int result = *(int*)((nint)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}
}

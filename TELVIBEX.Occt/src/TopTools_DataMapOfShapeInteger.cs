/*
 * Wraps a native map from TopoDS_Shape keys to int values, with a nested iterator, as thin calls
 * into Module1 on raw pointers. Every method follows its native call with GC.KeepAlive(this), so
 * finalization cannot free the map during the call. Reads return int copies, and Size and More
 * take int fields at fixed byte offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfShapeInteger : ShapeIntegerMapBase
{
	public sealed class Iterator : ShapeIntegerIteratorBase
	{
		public unsafe Iterator(ShapeIntegerMapNative.Iterator* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: false)
		{
		}

		public unsafe Iterator(ShapeIntegerMapNative.Iterator* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe ShapeIntegerMapNative.Iterator* NativeInstance => _NativeInstance;

		/// <summary>
		/// Both accessors go through the pointer from Module1.aipn, so assigning here writes into
		/// the native map's storage.
		/// </summary>
		public unsafe int ChangeValue
		{
			get
			{
				int result = *Module1.aipn(_NativeInstance);
				GC.KeepAlive(this);
				return result;
			}
			set
			{
				*Module1.aipn(_NativeInstance) = value;
				GC.KeepAlive(this);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool More()
		{
			bool result = ((*(int*)((nint)_NativeInstance + 12) != 0) ? true : false);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Next()
		{
			Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Value only reads a copy of the int at the pointer from Module1.arpa; writes go through
		/// ChangeValue.
		/// </summary>
		public unsafe int Value()
		{
			int result = *Module1.arpa(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe TopTools_DataMapOfShapeInteger(ShapeIntegerMapNative* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_DataMapOfShapeInteger(ShapeIntegerMapNative* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe ShapeIntegerMapNative* NativeInstance => _NativeInstance;

	public unsafe void Exchange(TopTools_DataMapOfShapeInteger theOther)
	{
		Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe TopTools_DataMapOfShapeInteger Assign(TopTools_DataMapOfShapeInteger theOther)
	{
		ShapeIntegerMapNative* ptr = null;
		// Allocates 32 bytes and, if the result is non-null, builds the object with Module1.agdh;
		// should agdh throw, release is still false, so the catch passes intPtr and Module1.kgk to
		// the unwind helper and rethrows.
		ShapeIntegerMapNative* intPtr = (ShapeIntegerMapNative*)Module1.aipf(32u);
		bool release = false;
		try
		{
			if ((nint)intPtr != 0)
			{
				ptr = Module1.agdh(intPtr);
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
		ShapeIntegerMapNative* nativeInstance = theOther._NativeInstance;
		// agdf runs on this map with theOther, then on the new object with the pointer that first
		// call returns; the new wrapper owns that object and deletes it on release.
		ShapeIntegerMapNative* ptrret = Module1.agdf(_NativeInstance, nativeInstance);
		Module1.agdf(ptr, ptrret);
		GC.KeepAlive(this);
		TopTools_DataMapOfShapeInteger result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			result = new TopTools_DataMapOfShapeInteger(ptr, deleteOnFinalize: true);
		}
		return result;
	}

	public unsafe void ReSize(int N)
	{
		Module1.agdd(_NativeInstance, N);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool UnBind(TopoDS_Shape theKey)
	{
		bool result = Module1.agda(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Find(TopoDS_Shape theKey)
	{
		int result = *Module1.arpc(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int ChangeFind(TopoDS_Shape theKey)
	{
		// Returns a copy of the int, just as Find does, so editing the result leaves the stored
		// value untouched.
		int result = *Module1.arpb(_NativeInstance, theKey.NativeInstance);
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

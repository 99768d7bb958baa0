/*
 * Wraps a native map from TopoDS_Shape keys to TopoDS_Shape items, and its iterator, by forwarding
 * each operation to a Module1 routine on the raw pointer. GC.KeepAlive(this) after every native
 * call stops the finalizer from freeing the map while the call still uses it. The iterator here
 * only walks: it offers More and Next but no value accessors.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfOrientedShapeShape : OrientedShapeShapeMapBase
{
	public sealed class Iterator : OrientedShapeShapeIteratorBase
	{
		/// <summary>
		/// Borrowing is the default, so the iterator's disposal forgets the pointer without
		/// deleting it.
		/// </summary>
		public unsafe Iterator(OrientedShapeShapeMapNative.Iterator* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: false)
		{
		}

		public unsafe Iterator(OrientedShapeShapeMapNative.Iterator* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe OrientedShapeShapeMapNative.Iterator* NativeInstance => _NativeInstance;

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool More()
		{
			// A non-zero int at byte offset 12 of the iterator makes More true.
			bool result = ((*(int*)((nint)_NativeInstance + 12) != 0) ? true : false);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Next()
		{
			Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}
	}

	public unsafe TopTools_DataMapOfOrientedShapeShape(OrientedShapeShapeMapNative* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_DataMapOfOrientedShapeShape(OrientedShapeShapeMapNative* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe OrientedShapeShapeMapNative* NativeInstance => _NativeInstance;

	public unsafe void Exchange(TopTools_DataMapOfOrientedShapeShape theOther)
	{
		Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe TopTools_DataMapOfOrientedShapeShape Assign(TopTools_DataMapOfOrientedShapeShape theOther)
	{
		OrientedShapeShapeMapNative* ptr = null;
		// Allocates 32 bytes and, if the result is non-null, builds the object with Module1.agdw;
		// should agdw throw, release is still false, so the catch passes intPtr and Module1.kgk to
		// the unwind helper and rethrows.
		OrientedShapeShapeMapNative* intPtr = (OrientedShapeShapeMapNative*)Module1.aipf(32u);
		bool release = false;
		try
		{
			if ((nint)intPtr != 0)
			{
				ptr = Module1.agdw(intPtr);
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
		OrientedShapeShapeMapNative* nativeInstance = theOther._NativeInstance;
		// agdu runs on this map with theOther, then on the new object with that call's result; the
		// returned wrapper owns the new object.
		OrientedShapeShapeMapNative* ptrret = Module1.agdu(_NativeInstance, nativeInstance);
		Module1.agdu(ptr, ptrret);
		GC.KeepAlive(this);
		TopTools_DataMapOfOrientedShapeShape result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			result = new TopTools_DataMapOfOrientedShapeShape(ptr, deleteOnFinalize: true);
		}
		return result;
	}

	public unsafe void ReSize(int N)
	{
		Module1.agds(_NativeInstance, N);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Bind(TopoDS_Shape theKey, TopoDS_Shape theItem)
	{
		bool result = Module1.agdr(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe TopoDS_Shape Bound(TopoDS_Shape theKey, TopoDS_Shape theItem)
	{
		// Wraps the returned TopoDS_Shape pointer in a new TopoDS_Shape, or returns null when the
		// native call gives null.
		global::TopoDS_Shape* ptr = Module1.agdq(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
		GC.KeepAlive(this);
		TopoDS_Shape result;
		if (ptr == null)
		{
			result = null;
		}
		else
		{
			result = new TopoDS_Shape(ptr);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool UnBind(TopoDS_Shape theKey)
	{
		bool result = Module1.agdo(_NativeInstance, theKey.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int Size()
	{
		// Size is the int at byte offset 20 of the native map, read directly.
		int result = *(int*)((nint)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}
}

/*
 * Wraps a native map from integers to shapes and nests an Iterator that reads the current key and
 * moves through entries. Map methods either read the header in place, with the entry count at byte
 * 20, or forward to Module1. Exchange hands both structures to NCollection_DataMap_Exchange,
 * ReSize passes N on, and Assign builds a 32-byte copy. The iterator's More() tests the int at
 * byte 12 of its own structure.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfIntegerShape : NativeIntShapeMapBase
{
	public sealed class Iterator : NativeIntShapeMapIteratorBase
	{
		public unsafe NativeIntShapeMapStruct.Iterator* NativeInstance => _NativeInstance;

		public unsafe Iterator(ref NativeIntShapeMapStruct.Iterator nativeInstance)
			: base((NativeIntShapeMapStruct.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		public unsafe Iterator(NativeIntShapeMapStruct.Iterator* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool More()
		{
			bool result = *(int*)((byte*)_NativeInstance + 12) != 0;
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Next()
		{
			// The iterator is cast to the base-map iterator type so the shared Next routine can
			// advance it.
			Module1.NCollection_BaseMap_Iterator_Next((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe int Key()
		{
			int result = *Module1.NCollection_DataMap_Iterator_Key(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe NativeIntShapeMapStruct* NativeInstance => _NativeInstance;

	public unsafe TopTools_DataMapOfIntegerShape(ref NativeIntShapeMapStruct nativeInstance)
		: base((NativeIntShapeMapStruct*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_DataMapOfIntegerShape(NativeIntShapeMapStruct* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	public unsafe void Exchange(TopTools_DataMapOfIntegerShape theOther)
	{
		Module1.NCollection_DataMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe TopTools_DataMapOfIntegerShape Assign(TopTools_DataMapOfIntegerShape theOther)
	{
		NativeIntShapeMapStruct* ptr = (NativeIntShapeMapStruct*)Module1.OperatorNew(32u);
		NativeIntShapeMapStruct* created = null;
		bool constructed = false;
		try
		{
			// When Construct throws, constructed is still false and the finally block returns the
			// raw block through OperatorDeleteMap.
			if (ptr != null)
			{
				created = Module1.Construct(ptr);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.OperatorDeleteMap((void*)ptr);
			}
		}
		NativeIntShapeMapStruct* self = _NativeInstance;
		NativeIntShapeMapStruct* native = theOther.NativeInstance;
		// Copies theOther into this map first, then copies this map into the new one; the returned
		// wrapper owns that copy and deletes it when finalized.
		NativeIntShapeMapStruct* assigned = Module1.NCollection_DataMap_Assign(self, native);
		Module1.NCollection_DataMap_Assign(created, assigned);
		GC.KeepAlive(this);
		if (created == null)
		{
			return null;
		}
		return new TopTools_DataMapOfIntegerShape(created);
	}

	public unsafe void ReSize(int N)
	{
		Module1.NCollection_DataMap_ReSize(_NativeInstance, N);
		GC.KeepAlive(this);
	}

	public unsafe int Size()
	{
		int result = *(int*)((byte*)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}
}

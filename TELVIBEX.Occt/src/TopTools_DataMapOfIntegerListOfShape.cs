/*
 * Wraps a native map from integers to shape lists, with a nested Iterator for walking its entries.
 * The iterator's More() tests the int at offset 12 of its own structure, Next() advances it
 * through the shared base-map routine, and Key() dereferences the key pointer that Module1
 * returns. Exchange, Assign and ReSize forward to Module1 calls, and Size reads the int at offset
 * 20 of the map.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfIntegerListOfShape : NativeListMapBase
{
	public sealed class Iterator : NativeListMapIteratorBase
	{
		public unsafe NativeIntListMapStruct.Iterator* NativeInstance => _NativeInstance;

		public unsafe Iterator(ref NativeIntListMapStruct.Iterator nativeInstance)
			: base((NativeIntListMapStruct.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		public unsafe Iterator(NativeIntListMapStruct.Iterator* nativeInstance)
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
			Module1.NCollection_BaseMap_Iterator_Next((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe int Key()
		{
			// Reads the key through the returned pointer, so the caller gets the int value, not a
			// reference into the map.
			int result = *Module1.NCollection_DataMap_Iterator_Key(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe NativeIntListMapStruct* NativeInstance => _NativeInstance;

	public unsafe TopTools_DataMapOfIntegerListOfShape(ref NativeIntListMapStruct nativeInstance)
		: base((NativeIntListMapStruct*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
	{
	}

	public unsafe TopTools_DataMapOfIntegerListOfShape(NativeIntListMapStruct* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	public unsafe void Exchange(TopTools_DataMapOfIntegerListOfShape theOther)
	{
		Module1.NCollection_DataMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe TopTools_DataMapOfIntegerListOfShape Assign(TopTools_DataMapOfIntegerListOfShape theOther)
	{
		// A 32-byte map is made first; if Construct throws, the finally block hands the block back
		// through Module1.OperatorDeleteMap.
		NativeIntListMapStruct* ptr = (NativeIntListMapStruct*)Module1.OperatorNew(32u);
		NativeIntListMapStruct* created = null;
		bool constructed = false;
		try
		{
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
		NativeIntListMapStruct* self = _NativeInstance;
		NativeIntListMapStruct* native = theOther.NativeInstance;
		NativeIntListMapStruct* assigned = Module1.NCollection_DataMap_Assign(self, native);
		// theOther is copied into this map, then the result is copied into the new map, so the
		// caller gets a separate copy that its wrapper owns.
		Module1.NCollection_DataMap_Assign(created, assigned);
		GC.KeepAlive(this);
		if (created == null)
		{
			return null;
		}
		return new TopTools_DataMapOfIntegerListOfShape(created);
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

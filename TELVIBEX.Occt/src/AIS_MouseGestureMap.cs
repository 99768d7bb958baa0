using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Class represents map to provide bidirectional link between mouse gestures and
//     names of actions.
public sealed class AIS_MouseGestureMap : MouseGestureMapBase
{
	//
	// Summary:
	//     This class represents the Iterator object.
	public sealed class Iterator : MouseGestureMapIteratorBase
	{
		//
		// Summary:
		//     Returns the instance contained inside this agent
		//
		// Returns:
		//     A value of type "Handle_OcctNative_Types::NCollection_BaseMap::Iterator*"
		public unsafe NativeMouseGestureMap.Iterator* NativeInstance => _NativeInstance;

		//
		// Summary:
		//     Constructor from pointer to native instance of NCollection_BaseMap::Iterator
		//     type. Click here to see Native "OcctNative.Types.NCollection_BaseMap.Iterator"
		//     class.
		//
		// Parameters:
		//   nativeInstance:
		//     Pointer to native instance of Iterator
		//
		//   isOwn:
		//     If instance is owned then is deleted otherwise is just a reference
		public unsafe Iterator(NativeMouseGestureMap.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
			: base(nativeInstance, isOwn)
		{
		}

		//
		// Summary:
		//     Constructor from pointer to native instance of AIS_MouseGestureMap::Iterator
		//     type
		//
		// Parameters:
		//   nativeInstance:
		//     Pointer to native instance of Iterator
		public unsafe Iterator(NativeMouseGestureMap.Iterator* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		//
		// Summary:
		//     This method corresponds to "NCollection_BaseMap::Iterator::More", defined in
		//     the header file, NCollection_BaseMap.hxx
		//
		// Returns:
		//     A value of type "System.Boolean"
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool More()
		{
			// Reads the int at byte offset 12 of the native iterator without a call; nonzero means
			// an item is current. The offset has to match the native iterator layout.
			bool result = ((*(int*)((byte*)_NativeInstance + 12) != 0) ? true : false);
			// Keeps this wrapper reachable until the native read is done.
			GC.KeepAlive(this);
			return result;
		}

		//
		// Summary:
		//     This method corresponds to "NCollection_BaseMap::Iterator::Next", defined in
		//     the header file, NCollection_BaseMap.hxx
		//
		// Returns:
		//     A value of type "System.Void"
		public unsafe void Next()
		{
			// The pointer is reinterpreted as the base-map iterator, so both types must share that
			// leading layout.
			Module1.BaseMapIteratorNext((NCollection_BaseMap.Iterator*)_NativeInstance);
			GC.KeepAlive(this);
		}

		//
		// Summary:
		//     This method corresponds to "NCollection_MapIterator::Value", defined in the
		//     header file, NCollection_MapIterator.hxx Returns the value part of the current
		//     item.
		//
		// Returns:
		//     A value of type "TELVIBEX.Occt.AIS_MouseGesture"
		public unsafe AIS_MouseGesture Value()
		{
			int result = *(int*)Module1.MouseGestureMapIteratorValue(_NativeInstance);
			GC.KeepAlive(this);
			return (AIS_MouseGesture)result;
		}

		//
		// Summary:
		//     Allows to modify instances in the map by iterator.
		//
		// Returns:
		//     A value of type "TELVIBEX.Occt.AIS_MouseGesture"
		public unsafe AIS_MouseGesture ChangeValue()
		{
			int result = *(int*)Module1.MouseGestureMapIteratorChangeValue(_NativeInstance);
			GC.KeepAlive(this);
			return (AIS_MouseGesture)result;
		}

		//
		// Summary:
		//     This method corresponds to "NCollection_MapNode::Key", defined in the header
		//     file, NCollection_MapNode.hxx
		//
		// Returns:
		//     A value of type "System.UInt32"
		public unsafe uint Key()
		{
			// The bits are reinterpreted as unsigned, so -1 comes back as 4294967295.
			int result = *(int*)Module1.MouseGestureMapIteratorKey(_NativeInstance);
			GC.KeepAlive(this);
			return (uint)result;
		}
	}

	//
	// Summary:
	//     This class represents the AIS_MouseGestureMap object.
	//
	// Returns:
	//     A value of type "Handle_OcctNative_Types::AIS_MouseGestureMap*"
	public unsafe NativeMouseGestureMap* NativeInstance => _NativeInstance;

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_MouseGestureMap type. Click
	//     here to see Native "OcctNative.Types.AIS_MouseGestureMap" class.
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_MouseGestureMap
	//
	//   isOwn:
	//     If instance is owned then is deleted otherwise is just a reference
	public unsafe AIS_MouseGestureMap(NativeMouseGestureMap* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
		: base(nativeInstance, isOwn)
	{
	}

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_MouseGestureMap type
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_MouseGestureMap
	public unsafe AIS_MouseGestureMap(NativeMouseGestureMap* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	//
	// Summary:
	//     This method corresponds to "NCollection_BaseMap::Exchange", defined in the header
	//     file, NCollection_BaseMap.hxx
	//
	// Parameters:
	//   theOther:
	//     A value of type "TELVIBEX.Occt.AIS_MouseGestureMap"
	//
	// Returns:
	//     A value of type "System.Void"
	public unsafe void Exchange(AIS_MouseGestureMap theOther)
	{
		// Swaps the contents of the two native maps; each wrapper keeps its own pointer and
		// ownership flag. A null theOther throws before any native call.
		Module1.BaseMapExchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
		GC.KeepAlive(this);
	}

	//
	// Summary:
	//     Assigns the content of theOther to this map and returns a new owned copy of
	//     the result.
	//
	// Parameters:
	//   theOther:
	//     A value of type "TELVIBEX.Occt.AIS_MouseGestureMap"
	public unsafe AIS_MouseGestureMap Assign(AIS_MouseGestureMap theOther)
	{
		// Raw storage for the result comes first, then an empty map is constructed in it.
		NativeMouseGestureMap* ptr = (NativeMouseGestureMap*)Module1.OperatorNew(32u);
		NativeMouseGestureMap* created;
		try
		{
			created = ((!(ptr == null)) ? Module1.ConstructMouseGestureMap(ptr) : null);
		}
		catch
		{
			// If construction throws, the raw storage is freed and the exception rethrown, so it
			// does not leak.
			Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.OperatorDelete), ptr);
			throw;
		}
		NativeMouseGestureMap* nativeInstance = theOther._NativeInstance;
		// This map is overwritten with theOther first, so the call changes this map as well as
		// returning a copy.
		NativeMouseGestureMap* other = Module1.AssignMouseGestureMap(_NativeInstance, nativeInstance);
		// The new map receives the now-updated contents of this map.
		Module1.AssignMouseGestureMap(created, other);
		GC.KeepAlive(this);
		// The returned wrapper owns the new map (deleteOnFinalize true).
		return (created != null) ? new AIS_MouseGestureMap(created) : null;
	}

	//
	// Summary:
	//     This method corresponds to "NCollection_BaseMap::ReSize", defined in the header
	//     file, NCollection_BaseMap.hxx
	//
	// Parameters:
	//   N:
	//     A value of type "System.Int32"
	//
	// Returns:
	//     A value of type "System.Void"
	public unsafe void ReSize(int N)
	{
		// Any limits on N are left to the native routine.
		Module1.ResizeMouseGestureMap(_NativeInstance, N);
		GC.KeepAlive(this);
	}

	//
	// Summary:
	//     This method corresponds to "NCollection_BaseMap::Size", defined in the header
	//     file, NCollection_BaseMap.hxx
	//
	// Returns:
	//     A value of type "System.Int32"
	public unsafe int Size()
	{
		// Reads the int at byte offset 20 of the native map directly; this offset must also track
		// the native layout.
		int result = *(int*)((byte*)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}
}

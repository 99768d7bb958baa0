using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Class represents map to provide bidirectional link between mouse modifiers and
//     selection schemes to use when user operates mouse modifiers.
public sealed class AIS_MouseSelectionSchemeMap : MouseSelectionSchemeMapBase
{
	//
	// Summary:
	//     This class represents the Iterator object.
	public sealed class Iterator : MouseSelectionSchemeMapIteratorBase
	{
		//
		// Summary:
		//     Returns the instance contained inside this agent
		//
		// Returns:
		//     A value of type "Handle_OcctNative_Types::NCollection_BaseMap::Iterator*"
		public unsafe NativeMouseSelectionSchemeMap.Iterator* NativeInstance => _NativeInstance;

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
		public unsafe Iterator(NativeMouseSelectionSchemeMap.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
			: base(nativeInstance, isOwn)
		{
		}

		//
		// Summary:
		//     Constructor from pointer to native instance of AIS_MouseSelectionSchemeMap::Iterator
		//     type
		//
		// Parameters:
		//   nativeInstance:
		//     Pointer to native instance of Iterator
		public unsafe Iterator(NativeMouseSelectionSchemeMap.Iterator* nativeInstance)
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
			// A direct read of the int at byte offset 12 in the native iterator; any nonzero value
			// means an item is current. Changing the native iterator layout breaks this offset.
			bool result = ((*(int*)((byte*)_NativeInstance + 12) != 0) ? true : false);
			// Holds the wrapper reachable until the read completes.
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
			// Advanced through the shared base-map routine; the cast requires the typed iterator
			// to begin with the base iterator's layout.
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
		//     A value of type "TELVIBEX.Occt.AIS_SelectionScheme"
		public unsafe AIS_SelectionScheme Value()
		{
			// The int in the map slot is copied, then cast to AIS_SelectionScheme.
			int result = *(int*)Module1.MouseSelectionSchemeMapIteratorValue(_NativeInstance);
			GC.KeepAlive(this);
			return (AIS_SelectionScheme)result;
		}

		//
		// Summary:
		//     Allows to modify instances in the map by iterator.
		//
		// Returns:
		//     A value of type "TELVIBEX.Occt.AIS_SelectionScheme"
		public unsafe AIS_SelectionScheme ChangeValue()
		{
			int result = *(int*)Module1.MouseSelectionSchemeMapIteratorChangeValue(_NativeInstance);
			GC.KeepAlive(this);
			return (AIS_SelectionScheme)result;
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
			// Same bits viewed as unsigned: an int of -1 is returned as 4294967295.
			int result = *(int*)Module1.MouseSelectionSchemeMapIteratorKey(_NativeInstance);
			GC.KeepAlive(this);
			return (uint)result;
		}
	}

	//
	// Summary:
	//     This class represents the AIS_MouseSelectionSchemeMap object.
	//
	// Returns:
	//     A value of type "Handle_OcctNative_Types::AIS_MouseSelectionSchemeMap*"
	public unsafe NativeMouseSelectionSchemeMap* NativeInstance => _NativeInstance;

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_MouseSelectionSchemeMap type.
	//     Click here to see Native "OcctNative.Types.AIS_MouseSelectionSchemeMap" class.
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_MouseSelectionSchemeMap
	//
	//   isOwn:
	//     If instance is owned then is deleted otherwise is just a reference
	public unsafe AIS_MouseSelectionSchemeMap(NativeMouseSelectionSchemeMap* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
		: base(nativeInstance, isOwn)
	{
	}

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_MouseSelectionSchemeMap type
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_MouseSelectionSchemeMap
	public unsafe AIS_MouseSelectionSchemeMap(NativeMouseSelectionSchemeMap* nativeInstance)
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
	//     A value of type "TELVIBEX.Occt.AIS_MouseSelectionSchemeMap"
	//
	// Returns:
	//     A value of type "System.Void"
	public unsafe void Exchange(AIS_MouseSelectionSchemeMap theOther)
	{
		// Native contents are swapped; pointers and ownership of both wrappers stay as they were.
		// Passing null for theOther throws when its field is read.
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
	//     A value of type "TELVIBEX.Occt.AIS_MouseSelectionSchemeMap"
	public unsafe AIS_MouseSelectionSchemeMap Assign(AIS_MouseSelectionSchemeMap theOther)
	{
		// Storage for the result map comes first; an empty map is then built inside it.
		NativeMouseSelectionSchemeMap* ptr = (NativeMouseSelectionSchemeMap*)Module1.OperatorNew(32u);
		NativeMouseSelectionSchemeMap* created;
		try
		{
			created = ((!(ptr == null)) ? Module1.ConstructMouseSelectionSchemeMap(ptr) : null);
		}
		catch
		{
			// A throwing constructor leaves raw storage behind, so it is released here before
			// rethrowing.
			Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.OperatorDelete), ptr);
			throw;
		}
		NativeMouseSelectionSchemeMap* nativeInstance = theOther._NativeInstance;
		// Assignment into this map happens first; after the call this map holds theOther's
		// contents too.
		NativeMouseSelectionSchemeMap* other = Module1.AssignMouseSelectionSchemeMap(_NativeInstance, nativeInstance);
		// The fresh map then copies this map's updated contents.
		Module1.AssignMouseSelectionSchemeMap(created, other);
		GC.KeepAlive(this);
		// The wrapper returned owns the new native map.
		return (created != null) ? new AIS_MouseSelectionSchemeMap(created) : null;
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
		// N is forwarded unchanged to the native resize.
		Module1.ResizeMouseSelectionSchemeMap(_NativeInstance, N);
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
		// Int read straight from byte offset 20 of the native map; the offset must match that
		// layout.
		int result = *(int*)((byte*)_NativeInstance + 20);
		GC.KeepAlive(this);
		return result;
	}
}

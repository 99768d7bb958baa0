using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	/// <summary>
	/// Managed wrapper of a native hash map holding unique oriented shapes.
	/// Provides set operations between maps and enumeration of the stored shapes.
	/// </summary>
	public sealed partial class TopTools_MapOfOrientedShape : 
	NativeArrayBase2, 
	System.Collections.Generic.IEnumerable<TopoDS_Shape>
	{

		/// <summary>
		/// Borrows the native map without ownership (deleteOnFinalize false). The referenced
		/// storage must outlive this wrapper, which never frees it.
		/// </summary>
		public unsafe TopTools_MapOfOrientedShape(ref NativeMapOfOrientedShape nativeInstance) : base((global::NativeArray*)(NativeMapOfOrientedShape*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}

		/// <summary>
		/// Takes ownership: the native map is deleted when this wrapper is disposed or finalized.
		/// </summary>
		public unsafe TopTools_MapOfOrientedShape(NativeMapOfOrientedShape* nativeInstance) : base((global::NativeArray*)nativeInstance, true)
		{
		}

		public unsafe NativeMapOfOrientedShape* NativeInstance
		{
			get { return (global::NativeMapOfOrientedShape*)_NativeInstance; }
		}

		/// <summary>
		/// Provides exchange of inner fields between this and theOther objects.
		/// </summary>
		/// <param name="theOther">The other object to exchange contents with.</param>
		public unsafe void Exchange(TopTools_MapOfOrientedShape theOther)
		{
			// Swaps the native contents only. Each wrapper keeps its own pointer and ownership
			// flag.
			Module1.NCollection_BaseMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
			// Keeps this wrapper reachable until the native call returns, so its finalizer cannot
			// free the map mid-call.
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Assigns theOther to this map and returns a new map holding a copy of the result.
		/// </summary>
		public unsafe TopTools_MapOfOrientedShape Assign(TopTools_MapOfOrientedShape theOther)
		{
			// Allocates 32 bytes for a fresh native map. If construction throws, the finally
			// releases the raw block.
			NativeMapOfOrientedShape* _temp_Map = (NativeMapOfOrientedShape*)Module1.AllocateNative(32u);
			NativeMapOfOrientedShape* __ret;
			bool did = false;
			try
			{
				if (_temp_Map != null)
				__ret = Module1.TopTools_MapOfOrientedShape_Construct(_temp_Map);
				else
				__ret = null;
				did = true;
			}
			finally
			{
				if (!did)
				Module1.FreeNative((void*)_temp_Map);
			}

			// Order matters: this map first takes theOther's keys, then that result is copied into
			// the fresh map. Both maps end up with the same keys, and the caller owns the returned
			// one.
			var assigned = Module1.TopTools_MapOfOrientedShape_Assign(_NativeInstance, theOther._NativeInstance);
			Module1.TopTools_MapOfOrientedShape_Assign(__ret, assigned);
			GC.KeepAlive(this);
			return 
				__ret == null ? null : new TopTools_MapOfOrientedShape(__ret);
		}

		/// <summary>
		/// Resizes the hash table.
		/// </summary>
		public unsafe void ReSize(int N)
		{
			Module1.TopTools_MapOfOrientedShape_ReSize(_NativeInstance, N);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Adds the key to the map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Add(TopoDS_Shape theKey)
		{
			// Keys match with orientation taken into account, so one shape in two orientations is
			// two keys. The native Add returns false when the key is already present.
			var __ret = Module1.TopTools_MapOfOrientedShape_Add(_NativeInstance, theKey.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}


		/// <summary>
		/// Removes the key from the map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Remove(TopoDS_Shape K)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_Remove(_NativeInstance, K.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public unsafe int Size()
		{
			// Reads the size field at byte offset 20 of the native map directly, with no native
			// call. This offset is tied to the native layout.
			var __ret = *(int*)((byte*)_NativeInstance + 20);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Returns True if two maps are equal.
		/// Two maps are considered equal if they have the same
		/// number of keys, and if each key of one map
		/// is also contained in another map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsEqual(TopTools_MapOfOrientedShape theOther)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_IsEqual(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Adds all keys of maps theLeft and theRight to this map.
		/// </summary>
		public unsafe void Union(TopTools_MapOfOrientedShape theLeft, TopTools_MapOfOrientedShape theRight)
		{
			// The three-argument forms overwrite this map with a result built from theLeft and
			// theRight. The one-argument forms change this map in place and return whether it
			// changed.
			Module1.TopTools_MapOfOrientedShape_Union(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Unites the content of the <theOther> map with the current one.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Unite(TopTools_MapOfOrientedShape theOther)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_Unite(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Returns True if there are some common elements between both the maps theMap and me.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool HasIntersection(TopTools_MapOfOrientedShape theMap)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_HasIntersection(_NativeInstance, theMap._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Extracts the common keys between the maps
		/// theLeft and theRight to store them into me.
		/// </summary>
		public unsafe void Intersection(TopTools_MapOfOrientedShape theLeft, TopTools_MapOfOrientedShape theRight)
		{
			Module1.TopTools_MapOfOrientedShape_Intersection(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Intersects with the elements of the <theOther> map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Intersect(TopTools_MapOfOrientedShape theOther)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_Intersect(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Removes the keys of map theLeft from this map which are not
		/// contained in theRight.
		/// </summary>
		public unsafe void Subtraction(TopTools_MapOfOrientedShape theLeft, TopTools_MapOfOrientedShape theRight)
		{
			Module1.TopTools_MapOfOrientedShape_Subtraction(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Removes from this all keys contained in another map
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Subtract(TopTools_MapOfOrientedShape theOther)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_Subtract(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Sets an exclusive disjunction. That is, the result includes keys of
		/// the maps theLeft and theRight, apart from those which are present
		/// in both maps. (Mathematically: result = theLeft XOR theRight.)
		/// </summary>
		public unsafe void Difference(TopTools_MapOfOrientedShape theLeft, TopTools_MapOfOrientedShape theRight)
		{
			Module1.TopTools_MapOfOrientedShape_Difference(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Sets an exclusive disjunction of this and <theOther>
		/// maps. That is, this map contains all keys of itself and
		/// <theOther> map apart from those which are present in both maps.
		/// In other words, keys which are present in both maps will be removed from this,
		/// keys only present in one of them, will be added to this map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Differ(TopTools_MapOfOrientedShape theOther)
		{
			var __ret = Module1.TopTools_MapOfOrientedShape_Differ(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override unsafe bool Equals(object obj)
		{
			// The same wrapper returns true without a native call.
			if(object.ReferenceEquals(this, obj))
				return true;

			if(object.ReferenceEquals(null, obj))
			{
				GC.KeepAlive(this);
				return false;
			}

			// The class is sealed, so only another TopTools_MapOfOrientedShape passes this check.
			if(!this.GetType().Equals(obj.GetType()) && !(obj.GetType().IsSubclassOf(this.GetType())))
			{
				GC.KeepAlive(this);
				return false;
			}

			// Compares key sets natively, so distinct wrappers holding the same keys are equal.
			var __ret = Module1.TopTools_MapOfOrientedShape_IsEqual(_NativeInstance, ((TopTools_MapOfOrientedShape)obj)._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public unsafe System.Collections.Generic.IEnumerator<TopoDS_Shape> GetEnumerator()
		{
			// Allocates the 16-byte native iterator and binds it to this map. If initialization
			// throws, the block is deleted in the finally.
			NativeMapOfOrientedShape.Iterator* _temp_Iterator = (NativeMapOfOrientedShape.Iterator*)Module1.@new(16u);
			NativeMapOfOrientedShape.Iterator* _native_Iterator;
			bool did = false;
			try
			{
				if (_temp_Iterator != null)
				{
					Module1.NCollection_BaseMap_Iterator_Initialize((NCollection_BaseMap.Iterator*)_temp_Iterator, (NCollection_BaseMap*)_NativeInstance);
					_native_Iterator = _temp_Iterator;
				}
				else
				_native_Iterator = null;
				did = true;
			}
			finally
			{
				if (!did)
				Module1.delete((void*)_temp_Iterator, 16u);
			}

			// The returned Iterator owns the native iterator, which points into this map's
			// storage. The map must stay undisposed while it is enumerated.
			TopTools_MapOfOrientedShape.Iterator __ret = new TopTools_MapOfOrientedShape.Iterator(_native_Iterator);
			GC.KeepAlive(this);
			return __ret;
		}
		/// <summary>
		/// Same steps as GetEnumerator; serves the non-generic IEnumerable.GetEnumerator.
		/// </summary>
		public unsafe System.Collections.IEnumerator GetEnumerator2()
		{
			NativeMapOfOrientedShape.Iterator* _temp_Iterator = (NativeMapOfOrientedShape.Iterator*)Module1.@new(16u);
			NativeMapOfOrientedShape.Iterator* _native_Iterator;
			bool did = false;
			try
			{
				if (_temp_Iterator != null)
				{
					Module1.NCollection_BaseMap_Iterator_Initialize((NCollection_BaseMap.Iterator*)_temp_Iterator, (NCollection_BaseMap*)_NativeInstance);
					_native_Iterator = _temp_Iterator;
				}
				else
				_native_Iterator = null;
				did = true;
			}
			finally
			{
				if (!did)
				Module1.delete((void*)_temp_Iterator, 16u);
			}

			TopTools_MapOfOrientedShape.Iterator __ret = new TopTools_MapOfOrientedShape.Iterator(_native_Iterator);
			GC.KeepAlive(this);
			return __ret;
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator2();
		}


		/// <summary>
		/// Iterator class for traversing the hash map content
		/// </summary>
		public sealed partial class Iterator : ShapeIteratorBase2
		{
			/// <summary>
			/// Key of the current node (the iterator keeps the node at 12), stored after the node's next
			/// link.
			/// It is copied into a new native block of its own, so the wrapper does not point into the list.
			/// </summary>
			public sealed override unsafe TopoDS_Shape Value()
			{
				byte* __item = (byte*)*(uint*)((byte*)_NativeInstance + 12) + 4;
				var __copy = (global::TopoDS_Shape*)Module1.@new((uint)12);
				Buffer.MemoryCopy(__item, __copy, 12, 12);
				GC.KeepAlive(this);
				return new TopoDS_Shape(__copy);
			}


			/// <summary>
			/// Borrowed native iterator; this wrapper never frees it.
			/// </summary>
			public unsafe Iterator(ref NativeMapOfOrientedShape.Iterator nativeInstance) : base((NativeMapOfOrientedShape.Iterator*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
			{
			}

			public unsafe Iterator(NativeMapOfOrientedShape.Iterator* nativeInstance) : base(nativeInstance, true)
			{
			}

			public unsafe NativeMapOfOrientedShape.Iterator* NativeInstance
			{
				get { return (global::NativeMapOfOrientedShape.Iterator*)_NativeInstance; }
			}

			/// <summary>
			/// More
			/// </summary>
			[return: MarshalAs(UnmanagedType.U1)]
			public sealed override unsafe bool More()
			{
				bool __ret;
				// A zero int at byte offset 12 of the native iterator means there is no current
				// item.
				if(*(int*)((byte*)_NativeInstance + 12) == 0)
				__ret = false;
				else
				__ret = true;
				GC.KeepAlive(this);
				return __ret;
			}

			/// <summary>
			/// Next
			/// </summary>
			public sealed override unsafe void Next()
			{
				Module1.NCollection_BaseMap_Iterator_Next((NCollection_BaseMap.Iterator*)_NativeInstance);
				GC.KeepAlive(this);
			}
		}
	}
}

using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	/// <summary>
	/// Wraps a native map of shapes with the same set operations as TopTools_MapOfOrientedShape. It
	/// does not implement IEnumerable, so traversal goes through the nested Iterator with More()
	/// and Next().
	/// </summary>
	public sealed class TopTools_MapOfShape : NativeHandleBase14
	{

		/// <summary>
		/// Borrows the native map; the referenced storage must outlive this wrapper and is never
		/// freed by it.
		/// </summary>
		public unsafe TopTools_MapOfShape(ref NativeShapeMap nativeInstance) : base((NativeShapeMap*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}

		/// <summary>
		/// Owns the native map, which is deleted on Dispose or finalization.
		/// </summary>
		public unsafe TopTools_MapOfShape(NativeShapeMap* nativeInstance) : base(nativeInstance, true)
		{
		}

		public unsafe NativeShapeMap* NativeInstance
		{
			get { return _NativeInstance; }
		}

		/// <summary>
		/// Provides exchange of inner fields between this and theOther objects.
		/// </summary>
		/// <param name="theOther">The other object to exchange contents with.</param>
		public unsafe void Exchange(TopTools_MapOfShape theOther)
		{
			Module1.NCollection_BaseMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Assigns theOther to this map and returns a new map holding a copy of the result.
		/// </summary>
		public unsafe TopTools_MapOfShape Assign(TopTools_MapOfShape theOther)
		{
			// The 32-byte block is freed in the finally if construction throws.
			NativeShapeMap* _temp_Map = (NativeShapeMap*)Module1.AllocateNative(32u);
			NativeShapeMap* __ret;
			bool did = false;
			try
			{
				if (_temp_Map != null)
				__ret = Module1.TopTools_MapOfShape_Construct(_temp_Map);
				else
				__ret = null;
				did = true;
			}
			finally
			{
				if (!did)
				Module1.FreeNative((void*)_temp_Map);
			}

			// This map is assigned first, then its result is copied into the new map. Both hold
			// theOther's keys afterwards.
			var assigned = Module1.TopTools_MapOfShape_Assign(_NativeInstance, theOther._NativeInstance);
			Module1.TopTools_MapOfShape_Assign(__ret, assigned);
			GC.KeepAlive(this);
			return 
				__ret == null ? null : new TopTools_MapOfShape(__ret);
		}

		/// <summary>
		/// Resizes the hash table.
		/// </summary>
		public unsafe void ReSize(int N)
		{
			Module1.TopTools_MapOfShape_ReSize(_NativeInstance, N);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Adds the key to the map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Add(TopoDS_Shape theKey)
		{
			// Orientation is ignored when matching keys, so one shape in two orientations is
			// stored once.
			var __ret = Module1.TopTools_MapOfShape_Add(_NativeInstance, theKey.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}


		/// <summary>
		/// Removes the key from the map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Remove(TopoDS_Shape K)
		{
			var __ret = Module1.TopTools_MapOfShape_Remove(_NativeInstance, K.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public unsafe int Size()
		{
			// Same layout read as the oriented map: the size field sits at byte offset 20.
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
		public unsafe bool IsEqual(TopTools_MapOfShape theOther)
		{
			var __ret = Module1.TopTools_MapOfShape_IsEqual(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Adds all keys of maps theLeft and theRight to this map.
		/// </summary>
		public unsafe void Union(TopTools_MapOfShape theLeft, TopTools_MapOfShape theRight)
		{
			Module1.TopTools_MapOfShape_Union(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Unites the content of the <theOther> map with the current one.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Unite(TopTools_MapOfShape theOther)
		{
			var __ret = Module1.TopTools_MapOfShape_Unite(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Returns True if there are some common elements between both the maps theMap and me.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool HasIntersection(TopTools_MapOfShape theMap)
		{
			var __ret = Module1.TopTools_MapOfShape_HasIntersection(_NativeInstance, theMap._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Extracts the common keys between the maps
		/// theLeft and theRight to store them into me.
		/// </summary>
		public unsafe void Intersection(TopTools_MapOfShape theLeft, TopTools_MapOfShape theRight)
		{
			Module1.TopTools_MapOfShape_Intersection(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Intersects with the elements of the <theOther> map.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Intersect(TopTools_MapOfShape theOther)
		{
			var __ret = Module1.TopTools_MapOfShape_Intersect(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Removes the keys of map theLeft from this map which are not
		/// contained in theRight.
		/// </summary>
		public unsafe void Subtraction(TopTools_MapOfShape theLeft, TopTools_MapOfShape theRight)
		{
			Module1.TopTools_MapOfShape_Subtraction(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Removes from this all keys contained in another map
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Subtract(TopTools_MapOfShape theOther)
		{
			var __ret = Module1.TopTools_MapOfShape_Subtract(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Sets an exclusive disjunction. That is, the result includes keys of
		/// the maps theLeft and theRight, apart from those which are present
		/// in both maps. (Mathematically: result = theLeft XOR theRight.)
		/// </summary>
		public unsafe void Difference(TopTools_MapOfShape theLeft, TopTools_MapOfShape theRight)
		{
			Module1.TopTools_MapOfShape_Difference(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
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
		public unsafe bool Differ(TopTools_MapOfShape theOther)
		{
			var __ret = Module1.TopTools_MapOfShape_Differ(_NativeInstance, theOther._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override unsafe bool Equals(object obj)
		{
			if(object.ReferenceEquals(this, obj))
				return true;

			if(object.ReferenceEquals(null, obj))
			{
				GC.KeepAlive(this);
				return false;
			}

			// The class is sealed, so only another TopTools_MapOfShape gets past this check.
			if(!this.GetType().Equals(obj.GetType()) && !(obj.GetType().IsSubclassOf(this.GetType())))
			{
				GC.KeepAlive(this);
				return false;
			}

			// Content comparison: separate wrappers with equal key sets are equal.
			var __ret = Module1.TopTools_MapOfShape_IsEqual(_NativeInstance, ((TopTools_MapOfShape)obj)._NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}


		/// <summary>
		/// Iterator class for traversing the hash map content
		/// </summary>
		public sealed class Iterator : NativeIteratorBase14
		{
			/// <summary>
			/// Borrowed iterator that this wrapper never deletes.
			/// </summary>
			public unsafe Iterator(ref NativeShapeMap.Iterator nativeInstance) : base((NativeShapeMap.Iterator*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
			{
			}

			/// <summary>
			/// Owned iterator, released with a 16-byte delete by NativeIteratorBase14.
			/// </summary>
			public unsafe Iterator(NativeShapeMap.Iterator* nativeInstance) : base(nativeInstance, true)
			{
			}

			public unsafe NativeShapeMap.Iterator* NativeInstance
			{
				get { return _NativeInstance; }
			}

			/// <summary>
			/// More
			/// </summary>
			[return: MarshalAs(UnmanagedType.U1)]
			public unsafe bool More()
			{
				bool __ret;
				// Zero at byte offset 12 of the native iterator means iteration has ended.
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
			public unsafe void Next()
			{
				Module1.NCollection_BaseMap_Iterator_Next((NCollection_BaseMap.Iterator*)_NativeInstance);
				GC.KeepAlive(this);
			}
		}
	}
}

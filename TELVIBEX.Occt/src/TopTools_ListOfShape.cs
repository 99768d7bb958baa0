using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public sealed class TopTools_ListOfShape : NCollection_BaseList, IEnumerable<TopoDS_Shape>
{
    public unsafe NativeShapeList2* NativeInstance
	{
		get
		{
			return (NativeShapeList2*)_NativeInstance;
		}
	}

	public unsafe int Size()
	{
		// The element count is kept at +16 and is read without walking the list.
		int result = *(int*)((nint)_NativeInstance + 16);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Reverse()
	{
		Module1.aivh(_NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe IEnumerator<TopoDS_Shape> GetEnumerator()
	{
		// An 8-byte native iterator: the first 4 bytes copy the list field at +8, and the next 4
		// are zeroed.
		NativeListIterator2* ptr = (NativeListIterator2*)Module1.@new(8u);
		bool constructed = false;
		try
		{
			// Skips initialization when the allocation returned null.
			if (ptr != null)
			{
				*(int*)ptr = *(int*)((nint)_NativeInstance + 8);
				*(int*)((nint)ptr + 4) = 0;
			}
			// Set only after initialization succeeds. The finally block frees the block if
			// anything threw before this.
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr, 8u);
			}
		}
		// The iterator owns the block, so disposing it releases the 8 bytes.
		IEnumerator<TopoDS_Shape> enumerator = new Iterator(ptr);
		GC.KeepAlive(this);
		return enumerator;
	}

	public unsafe System.Collections.IEnumerator GetEnumerator2()
	{
		NativeListIterator2* ptr = (NativeListIterator2*)Module1.@new(8u);
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				*(int*)ptr = *(int*)((nint)_NativeInstance + 8);
				*(int*)((nint)ptr + 4) = 0;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr, 8u);
			}
		}
		System.Collections.IEnumerator enumerator = new Iterator(ptr);
		GC.KeepAlive(this);
		return enumerator;
	}
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		// The non-generic path builds the same iterator as the generic one.
		return GetEnumerator2();
	}


	public sealed class Iterator : ShapeIteratorBase
    {
		/// <summary>
		/// Item of the current node, stored after the node's next link.
		/// It is copied into a new native block of its own, so the wrapper does not point into the list.
		/// </summary>
		public sealed override unsafe TopoDS_Shape Value()
		{
			byte* __item = (byte*)*(uint*)_NativeInstance + 4;
			var __copy = (global::TopoDS_Shape*)Module1.@new((uint)12);
			Buffer.MemoryCopy(__item, __copy, 12, 12);
			GC.KeepAlive(this);
			return new TopoDS_Shape(__copy);
		}

		/// <summary>
		/// Moves to the next node: the current node (first word) becomes the previous one (second
		/// word) and the current word takes that node's next link.
		/// </summary>
		public sealed override unsafe void Next()
		{
			int* __it = (int*)_NativeInstance;
			__it[1] = __it[0];
			__it[0] = *(int*)(nint)__it[0];
			GC.KeepAlive(this);
		}


        /// <summary>
        /// Wraps an iterator embedded elsewhere and never frees it.
        /// </summary>
        public unsafe Iterator(ref NativeListIterator2 nativeInstance) : base((NativeListIterator2*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
		public unsafe Iterator(NativeListIterator2* nativeInstance) : base(nativeInstance, true)
        {
        }

        public unsafe NativeListIterator2* NativeInstance
		{
			get
			{
				return _NativeInstance;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override unsafe bool More()
		{
			// True while the current-node word is non-zero, so an empty list yields no items.
			bool hasMore = *(int*)_NativeInstance != 0;
			GC.KeepAlive(this);
			return hasMore;
		}
	}
}

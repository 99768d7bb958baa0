/*
 * Exposes a native list of check statuses to .NET, reading its count directly and walking it
 * through an 8-byte native cursor. GetEnumerator allocates the cursor, and the nested Iterator
 * owns it and later deletes it through NativeObject9. NativeEnumerator turns the cursor's More,
 * Value and Next into MoveNext and Current, so foreach visits nodes from the first link until it
 * reaches a zero link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed partial class BRepCheck_ListOfStatus : NCollection_BaseList, IEnumerable<BRepCheck_Status>
	{
		public unsafe NativeStatusList* NativeInstance
		{
			get
			{
				return (NativeStatusList*)_NativeInstance;
			}
		}

		public unsafe int Size()
		{
			int result = *(int*)((nint)_NativeInstance + 16);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe BRepCheck_Status First()
		{
			int result = *(int*)aktd((NativeStatusList*)_NativeInstance);
			GC.KeepAlive(this);
			return (BRepCheck_Status)result;
		}

		public unsafe BRepCheck_Status Last()
		{
			int result = *(int*)aktc((NativeStatusList*)_NativeInstance);
			GC.KeepAlive(this);
			return (BRepCheck_Status)result;
		}

		public unsafe void Reverse()
		{
			aivh(_NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe IEnumerator<BRepCheck_Status> GetEnumerator()
		{
			// The cursor's first word takes the list's first node link from offset 8, and its
			// second word (the previous node) starts at zero. If the allocation returns null, the
			// fields stay unset and the Iterator wraps a null pointer.
			NativeStatusIterator* iterator = (NativeStatusIterator*)@new(8u);
			if (iterator != null)
			{
				*(int*)iterator = *(int*)((nint)_NativeInstance + 8);
				*(int*)((nint)iterator + 4) = 0;
			}
			BRepCheck_ListOfStatus.Iterator result = new BRepCheck_ListOfStatus.Iterator(iterator);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Builds the same cursor as GetEnumerator, returned through the non-generic interface.
		/// </summary>
		public unsafe IEnumerator GetEnumerator2()
		{
			NativeStatusIterator* iterator = (NativeStatusIterator*)@new(8u);
			if (iterator != null)
			{
				*(int*)iterator = *(int*)((nint)_NativeInstance + 8);
				*(int*)((nint)iterator + 4) = 0;
			}
			BRepCheck_ListOfStatus.Iterator result = new BRepCheck_ListOfStatus.Iterator(iterator);
			GC.KeepAlive(this);
			return result;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator2();
		}

		public sealed partial class Iterator : NativeEnumerator
		{
			public unsafe NativeStatusIterator* NativeInstance
			{
				get
				{
					return _NativeInstance;
				}
			}

			public unsafe Iterator(NativeStatusIterator* nativeInstance)
				: base(nativeInstance, deleteOnFinalize: true)
			{
			}

			public sealed override unsafe bool More()
			{
				// A zero current link means the walk has passed the last node; for an empty list
				// this is already true before any step.
				bool result = *(int*)_NativeInstance != 0;
				GC.KeepAlive(this);
				return result;
			}

			/// <summary>
			/// Status of the current node, stored after the node's next link.
			/// </summary>
			public sealed override unsafe BRepCheck_Status Value()
			{
				byte* __item = (byte*)*(uint*)_NativeInstance + 4;
				BRepCheck_Status result = (BRepCheck_Status)(*(int*)__item);
				GC.KeepAlive(this);
				return result;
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
		}
	}
}

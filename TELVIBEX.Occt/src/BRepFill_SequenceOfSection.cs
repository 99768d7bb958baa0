/*
 * Exposes a native sequence of BRepFill_Section items with 1-based indices. Its length is read
 * straight from the native layout (the int at index 6, byte offset 24), and edits are forwarded to
 * native calls. Each accessor that returns an item builds a fresh native BRepFill_Section and
 * hands it, with the stored item, to Module1.auij, so the caller gets a wrapper around that fresh
 * object rather than around the item's own storage. The nested Iterator reaches the same items by
 * pointer, and GetEnumerator feeds SectionEnumerator the bounds 1 to Length().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public sealed unsafe class BRepFill_SequenceOfSection : NativeCollectionHandleBase, IBRepFillSectionList, IEnumerable<BRepFill_Section>, IEnumerable
	{
		/// <summary>
		/// The item at theIndex (the same item ChangeValue gives).
		/// </summary>
		public BRepFill_Section Value(int theIndex)
		{
		    return ChangeValue(theIndex);
		}

		public sealed unsafe class Iterator : NativeObjectBase27
		{
			public global::BRepFill_SequenceOfSection.Iterator* NativeInstance => _NativeInstance;

			public Iterator(global::BRepFill_SequenceOfSection.Iterator* nativeInstance)
				: base(nativeInstance, false)
			{
			}

			public Iterator(global::BRepFill_SequenceOfSection.Iterator* nativeInstance, bool deleteOnFinalize)
				: base(nativeInstance, deleteOnFinalize)
			{
			}

			[return: MarshalAs(UnmanagedType.U1)]
			public unsafe bool More()
			{
				// True while the first pointer-sized field of the native iterator is non-null;
				// ChangeValue and IsEqual read the same field.
				bool result = *((IntPtr*)_NativeInstance) != default(IntPtr);
				GC.KeepAlive(this);
				return result;
			}

			public unsafe BRepFill_Section ChangeValue()
			{
				global::BRepFill_Section* section;
				// Module1.khr constructs the 40-byte block. The constructed flag stays false only
				// if khr throws, and then the finally block releases the raw block with
				// Module1.lmo so it does not leak.
				global::BRepFill_Section* memory = (global::BRepFill_Section*)Module1.aipf(40u);
				bool constructed = false;
				try
				{
					if (memory != null)
					{
						section = Module1.khr(memory);
						constructed = true;
					}
					else
					{
						section = null;
						constructed = true;
					}
				}
				finally
				{
					if (!constructed)
					{
						Module1.lmo((void*)memory);
					}
				}
				// The item sits 8 bytes past the pointer the iterator holds; the fresh section and
				// that item go to Module1.auij together.
				Module1.auij(section, (global::BRepFill_Section*)(*((IntPtr*)_NativeInstance) + 8));
				GC.KeepAlive(this);
				return (section != null) ? new BRepFill_Section(section) : null;
			}

			[return: MarshalAs(UnmanagedType.U1)]
			public unsafe bool IsEqual(BRepFill_SequenceOfSection.Iterator theOther)
			{
				// Compares the held pointers, not the iterator objects, so two separate native
				// iterators at the same position are equal.
				bool result = (*((IntPtr*)_NativeInstance) == *((IntPtr*)theOther._NativeInstance));
				GC.KeepAlive(this);
				return result;
			}

			[return: MarshalAs(UnmanagedType.U1)]
			public unsafe override  bool Equals(object obj)
			{
				bool equal;
				if (object.ReferenceEquals(this, obj))
				{
					equal = true;
				}
				else if (object.ReferenceEquals(null, obj))
				{
					GC.KeepAlive(this);
					equal = false;
				}
				else
				{
					var type = base.GetType();
					var otherType = obj.GetType();
					// Rejects obj unless its type is this type or derives from it, then compares
					// the held pointers as IsEqual does.
					if (!type.Equals(otherType) && !otherType.IsSubclassOf(type))
					{
						GC.KeepAlive(this);
						equal = false;
					}
					else
					{
						Iterator iterator = (BRepFill_SequenceOfSection.Iterator)obj;
						bool result = (*((IntPtr*)_NativeInstance) == *((IntPtr*)iterator._NativeInstance));
						GC.KeepAlive(this);
						equal = result;
					}
				}
				return equal;
			}
		}

		public BRepFill_SequenceOfSection(global::BRepFill_SequenceOfSection* nativeInstance)
			: base((NativeCollectionStorage*)nativeInstance, false)
		{
		}

		public BRepFill_SequenceOfSection(global::BRepFill_SequenceOfSection* nativeInstance, bool deleteOnFinalize)
			: base((NativeCollectionStorage*)nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::BRepFill_SequenceOfSection* NativeInstance => (global::BRepFill_SequenceOfSection*)_NativeInstance;

		public unsafe int Size()
		{
			// Size, Length and Upper all read this same field, so for a sequence of 3 items they
			// return 3 and Lower returns 1.
			int result = *((int*)_NativeInstance + 6);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int Length()
		{
			int result = *((int*)_NativeInstance + 6);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Indices are 1-based: valid positions run from 1 through Upper(), and an empty sequence
		/// has Upper() 0, below Lower().
		/// </summary>
		public int Lower()
		{
			GC.KeepAlive(this);
			return 1;
		}

		public unsafe int Upper()
		{
			int result = *((int*)_NativeInstance + 6);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsEmpty()
		{
			bool isEmpty = *((int*)_NativeInstance + 6) == 0;
			GC.KeepAlive(this);
			return isEmpty;
		}

		public unsafe void Reverse()
		{
			Module1.aivi((global::NCollection_BaseSequence*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Exchange(int I, int J)
		{
			Module1.aivj((global::NCollection_BaseSequence*)_NativeInstance, I, J);
			GC.KeepAlive(this);
		}

		public unsafe void Append(BRepFill_Section theItem)
		{
			Module1.kiu((global::BRepFill_SequenceOfSection*)_NativeInstance, theItem.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Prepend(BRepFill_Section theItem)
		{
			Module1.kit((global::BRepFill_SequenceOfSection*)_NativeInstance, theItem.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void InsertBefore(int theIndex, BRepFill_Section theItem)
		{
			global::BRepFill_Section* nativeInstance = theItem.NativeInstance;
			// Passes theIndex - 1 to the same native call InsertAfter uses, so InsertBefore(3, x)
			// hands Module1.kir the value 2.
			Module1.kir(_NativeInstance, theIndex - 1, nativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void InsertAfter(BRepFill_SequenceOfSection.Iterator thePosition, BRepFill_Section theItem)
		{
			Module1.kir(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Split(int theIndex, BRepFill_SequenceOfSection theSeq)
		{
			global::BRepFill_SequenceOfSection* other = (global::BRepFill_SequenceOfSection*)theSeq._NativeInstance;
			global::BRepFill_SequenceOfSection* self = (global::BRepFill_SequenceOfSection*)_NativeInstance;
			Module1.lmu(other, (NativeSequenceHeader*)((IntPtr)self + 4));
			Module1.aivn((global::NCollection_BaseSequence*)self, theIndex, (global::NCollection_BaseSequence*)other);
			GC.KeepAlive(this);
		}

		public unsafe BRepFill_Section ChangeFirst()
		{
			global::BRepFill_Section* section;
			global::BRepFill_Section* memory = (global::BRepFill_Section*)Module1.aipf(40u);
			bool constructed = false;
			try
			{
				if (memory != null)
				{
					section = Module1.khr(memory);
					constructed = true;
				}
				else
				{
					section = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.lmo((void*)memory);
				}
			}
			// Built the same way as ChangeValue(int), but the source item comes from Module1.airt;
			// ChangeLast uses Module1.airr instead.
			Module1.auij(section, Module1.airt(_NativeInstance));
			GC.KeepAlive(this);
			return (section != null) ? new BRepFill_Section(section) : null;
		}

		public unsafe BRepFill_Section ChangeLast()
		{
			global::BRepFill_Section* section;
			global::BRepFill_Section* memory = (global::BRepFill_Section*)Module1.aipf(40u);
			bool constructed = false;
			try
			{
				if (memory != null)
				{
					section = Module1.khr(memory);
					constructed = true;
				}
				else
				{
					section = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.lmo((void*)memory);
				}
			}
			Module1.auij(section, Module1.airr(_NativeInstance));
			GC.KeepAlive(this);
			return (section != null) ? new BRepFill_Section(section) : null;
		}

		public unsafe BRepFill_Section ChangeValue(int theIndex)
		{
			global::BRepFill_Section* section;
			global::BRepFill_Section* memory = (global::BRepFill_Section*)Module1.aipf(40u);
			bool constructed = false;
			try
			{
				if (memory != null)
				{
					section = Module1.khr(memory);
					constructed = true;
				}
				else
				{
					section = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.lmo((void*)memory);
				}
			}
			// theIndex goes unchecked to Module1.ajcm, so keep it within Lower() to Upper(). If
			// the 40-byte allocation yields null, the method returns null instead of a wrapper.
			Module1.auij(section, Module1.ajcm(_NativeInstance, theIndex));
			GC.KeepAlive(this);
			return (section != null) ? new BRepFill_Section(section) : null;
		}

		public unsafe void SetValue(int theIndex, BRepFill_Section theItem)
		{
			global::BRepFill_Section* nativeInstance = theItem.NativeInstance;
			// Reverses ChangeValue's argument order: the stored slot from Module1.ajcm comes first
			// here and the caller's item second.
			Module1.auij(Module1.ajcm(_NativeInstance, theIndex), nativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe IEnumerator<BRepFill_Section> GetEnumerator()
		{
			// The upper bound is read once here, so the enumerator gets the length as of this
			// call; an empty sequence gives it the bounds 1 and 0.
			int upper = *((int*)_NativeInstance + 6);
			GC.KeepAlive(this);
			GC.KeepAlive(this);
			return new SectionEnumerator(this, 1, upper);
		}

		public unsafe IEnumerator GetEnumerator2()
		{
			int upper = *((int*)_NativeInstance + 6);
			GC.KeepAlive(this);
			GC.KeepAlive(this);
			return new SectionEnumerator(this, 1, upper);
		}

		/// <summary>
		/// Non-generic enumeration goes through GetEnumerator2, which builds the same
		/// SectionEnumerator.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator2();
		}
	}
}

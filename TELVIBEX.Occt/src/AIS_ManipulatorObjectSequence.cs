/*
 * Wraps a native sequence of interactive-object handles and exposes its size, reordering,
 * splitting and enumeration from Lower() to Upper(). The Standard_Transient base stores the native
 * address plus 0x1C, and every member subtracts 0x1C again before use, so that offset must match
 * the native layout. The length is the int at offset 0x18 of the sequence, and Lower is fixed at
 * 1, so indices run from 1 to the length. The nested Iterator passes false to its disposable base,
 * so disposing it never deletes the native iterator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public abstract unsafe class NativeIterator2 : IDisposable
	{
		protected bic.Iterator* _NativeInstance;
		protected bool _DeleteOnFinalize;

		protected virtual void DeleteInstance()
		{
			var native = _NativeInstance;
			if (native != null)
			{
				Module1.delete(native, 8u);
				_NativeInstance = null;
			}
		}

		public NativeIterator2(bic.Iterator* instance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public NativeIterator2(NativeIterator2.InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~NativeIterator2()
		{
			Dispose(false);
		}

		private void ReleaseNative()
		{
			if (this != null && _NativeInstance != null)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsDisposed()
		{
			return this == null || _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((NativeIterator2)obj)._NativeInstance;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return (int)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.I1)] bool disposing)
		{
			ReleaseNative();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public enum InitMode
		{
			Uninitialized = 0,
		}
	}

	public sealed unsafe class AIS_ManipulatorObjectSequence : Standard_Transient, IAisInteractiveObjectList
	{
		/// <summary>
		/// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
		/// </summary>
		public unsafe AIS_InteractiveObject Value(int theIndex)
		{
			// The index goes to native code unchanged; since Lower() is fixed at 1, valid indices
			// run from 1 to Length().
			byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
			var __object = __item == null ? null : (global::AIS_InteractiveObject*)*(uint*)__item;
			GC.KeepAlive(this);
			return AIS_InteractiveObject.CreateDowncasted(__object);
		}

		/// <summary>
		/// The base stores the shifted address: a sequence at 0x1000 is stored as 0x101C, and
		/// NativeInstance maps it back to 0x1000, with a null stored pointer mapping to null.
		/// </summary>
		public AIS_ManipulatorObjectSequence(global::AIS_ManipulatorObjectSequence* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + 0x1C))
		{

		}

		public new global::AIS_ManipulatorObjectSequence* NativeInstance
		{
			get
			{
				global::Standard_Transient* native = _NativeInstance;
				return (global::AIS_ManipulatorObjectSequence*)(native != null ? (byte*)native - 0x1C : null);
			}
		}

		public int Size()
		{
			global::Standard_Transient* native = _NativeInstance;
			// Size, Length and Upper all read this same int. For a three-item sequence, each
			// returns 3 and IsEmpty is false.
			int __ret = *(int*)((native != null ? (byte*)native - 0x1C : null) + 0x18);
			GC.KeepAlive(this);
			return __ret;
		}

		public int Length()
		{
			global::Standard_Transient* native = _NativeInstance;
			int __ret = *(int*)((native != null ? (byte*)native - 0x1C : null) + 0x18);
			GC.KeepAlive(this);
			return __ret;
		}

		public int Lower()
		{
			int __ret = 1;
			GC.KeepAlive(this);
			return __ret;
		}

		public int Upper()
		{
			global::Standard_Transient* native = _NativeInstance;
			int __ret = *(int*)((native != null ? (byte*)native - 0x1C : null) + 0x18);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsEmpty()
		{
			global::Standard_Transient* native = _NativeInstance;
			bool __ret = *(int*)((native != null ? (byte*)native - 0x1C : null) + 0x18) == 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void Reverse()
		{
			global::Standard_Transient* native = _NativeInstance;
			Module1.aivi((NCollection_BaseSequence*)(native != null ? (byte*)native - 0x1C : null));
			GC.KeepAlive(this);
		}

		public void Exchange(int I, int J)
		{
			global::Standard_Transient* native = _NativeInstance;
			Module1.aivj((NCollection_BaseSequence*)(native != null ? (byte*)native - 0x1C : null), I, J);
			GC.KeepAlive(this);
		}

		public void Split(int theIndex, AIS_ManipulatorObjectSequence theSeq)
		{
			global::Standard_Transient* native = _NativeInstance;
			global::Standard_Transient* native_1 = theSeq._NativeInstance;
			// Makes two native calls in this order: Module1.obb with theSeq's sequence and this
			// sequence's address plus 4, then Module1.aivn with this sequence, theIndex and
			// theSeq. theSeq must not be null, because its field is read first.
			Module1.obb((bic*)(native_1 != null ? (byte*)native_1 - 0x1C : null), (opencascade.NativeSequenceHeader*)((native != null ? (byte*)native - 0x1C : null) + 4));
			Module1.aivn((NCollection_BaseSequence*)(native != null ? (byte*)native - 0x1C : null), theIndex, (NCollection_BaseSequence*)(native_1 != null ? (byte*)native_1 - 0x1C : null));
			GC.KeepAlive(this);
		}

		public static AIS_ManipulatorObjectSequence CreateDowncasted(global::AIS_ManipulatorObjectSequence* instance)
		{
			return new AIS_ManipulatorObjectSequence(instance);
		}

		public global::System.Collections.Generic.IEnumerator<AIS_InteractiveObject> GetEnumerator()
		{
			// The bounds are read once, here, and handed to InteractiveObjectEnumerator; an empty
			// sequence gives the bounds 1 and 0.
			return new InteractiveObjectEnumerator(this, Lower(), Upper());
		}

		public IEnumerator GetEnumerator2()
		{
			return new InteractiveObjectEnumerator(this, Lower(), Upper());
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// The non-generic interface method goes through GetEnumerator2, so both enumerators
			// get the same bounds.
			return GetEnumerator2();
		}

		public sealed unsafe class Iterator : NativeIterator2
		{
			/// <summary>
			/// Passes false, so disposing the iterator never deletes the native iterator.
			/// </summary>
			public Iterator(bic.Iterator* nativeInstance) : base(nativeInstance, false)
			{

			}

			public bic.Iterator* NativeInstance
			{
				get
				{
					return _NativeInstance;
				}
			}

			[return: MarshalAs(UnmanagedType.I1)]
			public bool More()
			{
				// More reads the first int of the native iterator and treats any nonzero value as
				// true. IsEqual and Equals compare that same int, so iterators whose first ints
				// match are equal even if they wrap different native objects.
				bool __ret = *(int*)_NativeInstance != 0;
				GC.KeepAlive(this);
				return __ret;
			}

			[return: MarshalAs(UnmanagedType.I1)]
			public bool IsEqual(AIS_ManipulatorObjectSequence.Iterator theOther)
			{
				bool __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
				GC.KeepAlive(this);
				return __ret;
			}

			[return: MarshalAs(UnmanagedType.I1)]
			public sealed override bool Equals(object obj)
			{
				if (ReferenceEquals(this, obj))
				{
					return true;
				}
				if (ReferenceEquals(null, obj))
				{
					GC.KeepAlive(this);
					return false;
				}
				// Accepts only objects of exactly this type or a subclass; because Iterator is
				// sealed, that means only another Iterator.
				if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType()))
				{
					GC.KeepAlive(this);
					return false;
				}
				AIS_ManipulatorObjectSequence.Iterator objCasted = (AIS_ManipulatorObjectSequence.Iterator)obj;
				bool __ret = *(int*)_NativeInstance == *(int*)objCasted._NativeInstance;
				GC.KeepAlive(this);
				return __ret;
			}
		}
	}
}

/*
 * Holds a raw pointer to a native BRepFill_SequenceOfSection.Iterator and, when _DeleteOnFinalize
 * is set, releases it with Module1.delete and a size of 8 bytes. Dispose() and the finalizer both
 * reach ReleaseNativeInstance, which nulls the pointer afterwards, so release happens at most
 * once. Equality and hashing go by the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract unsafe class NativeObjectBase27 : IDisposable
	{
		protected global::BRepFill_SequenceOfSection.Iterator* _NativeInstance;

		protected bool _DeleteOnFinalize;

		public NativeObjectBase27(global::BRepFill_SequenceOfSection.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public NativeObjectBase27(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~NativeObjectBase27()
		{
			Dispose(false);
		}

		protected virtual void DeleteInstance()
		{
			global::BRepFill_SequenceOfSection.Iterator* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.delete((void*)instance, 8u);
				_NativeInstance = null;
			}
		}

		private void ReleaseNativeInstance()
		{
			if (_NativeInstance != null)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsDisposed()
		{
			return _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((NativeObjectBase27)obj)._NativeInstance;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Derived from the pointer address, so wrappers that Equals reports equal produce the
			// same hash.
			return (int)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseNativeInstance();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}
	}
}

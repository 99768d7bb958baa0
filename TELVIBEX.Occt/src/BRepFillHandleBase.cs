/*
 * Owns or borrows a raw pointer to a native BRepFill object, depending on _DeleteOnFinalize.
 * Dispose() and the finalizer both route through Dispose(bool) to ReleaseNativeInstance. It frees
 * the object with Module1.aiop only when owned and then nulls the pointer, so release happens at
 * most once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract unsafe class BRepFillHandleBase : IDisposable
	{
		protected global::BRepFill* _NativeInstance;

		protected bool _DeleteOnFinalize;

		public BRepFillHandleBase(global::BRepFill* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public BRepFillHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~BRepFillHandleBase()
		{
			Dispose(false);
		}

		protected virtual void DeleteInstance()
		{
			global::BRepFill* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.aiop((void*)instance);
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
			// Only an object whose type is this wrapper's runtime type, or derives from it, can be
			// equal; null fails the test. Equal means both wrap the same native address.
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((BRepFillHandleBase)obj)._NativeInstance;
			}
			return false;
		}

		public override int GetHashCode()
		{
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

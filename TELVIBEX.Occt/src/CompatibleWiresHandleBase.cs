/*
 * Holds a raw pointer to a native BRepFill_CompatibleWires object and, when it owns the object,
 * releases it through one call to Module1.ktr with the argument 1. Dispose() and the finalizer
 * share ReleaseNativeInstance, which clears the pointer after any release, so IsDisposed becomes
 * true and a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract unsafe class CompatibleWiresHandleBase : IDisposable
	{
		protected global::BRepFill_CompatibleWires* _NativeInstance;

		protected bool _DeleteOnFinalize;

		public CompatibleWiresHandleBase(global::BRepFill_CompatibleWires* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public CompatibleWiresHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~CompatibleWiresHandleBase()
		{
			Dispose(false);
		}

		protected virtual void DeleteInstance()
		{
			global::BRepFill_CompatibleWires* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.ktr(instance, 1u);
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
				return _NativeInstance == ((CompatibleWiresHandleBase)obj)._NativeInstance;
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
			// Dispose(true) runs first, so the native object is already released when
			// SuppressFinalize stops the finalizer from repeating the work; KeepAlive holds this
			// wrapper until both calls finish.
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

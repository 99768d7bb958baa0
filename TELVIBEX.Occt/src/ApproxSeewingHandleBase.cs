/*
 * Wraps a raw pointer to a native BRepFill_ApproxSeewing object and, when the wrapper owns it,
 * frees it through Module1.kuh and then Module1.aiop. Both Dispose() and the finalizer end in
 * ReleaseNativeInstance, which clears the pointer whether or not it deleted, so IsDisposed turns
 * true and repeated calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract unsafe class ApproxSeewingHandleBase : IDisposable
	{
		protected global::BRepFill_ApproxSeewing* _NativeInstance;

		protected bool _DeleteOnFinalize;

		public ApproxSeewingHandleBase(global::BRepFill_ApproxSeewing* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Starts empty but owning: IsDisposed is true until a derived class stores a pointer in
		/// _NativeInstance, and that pointer is then freed on dispose.
		/// </summary>
		public ApproxSeewingHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~ApproxSeewingHandleBase()
		{
			Dispose(false);
		}

		protected virtual void DeleteInstance()
		{
			global::BRepFill_ApproxSeewing* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.kuh(instance);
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
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((ApproxSeewingHandleBase)obj)._NativeInstance;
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

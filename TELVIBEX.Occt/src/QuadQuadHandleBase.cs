/*
 * Manages a native IntAna_IntQuadQuad pointer under an ownership flag. Both release paths meet in
 * FinalizeNativeReference. It calls DeleteInstance only when the wrapper owns the object, then
 * nulls the pointer so later calls do nothing. Equality and hashing work on the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class QuadQuadHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_IntQuadQuad* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_IntQuadQuad* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		public unsafe QuadQuadHandleBase(global::IntAna_IntQuadQuad* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Creates an empty handle that IsDisposed already reports as released; ownership defaults
		/// to true.
		/// </summary>
		public unsafe QuadQuadHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~QuadQuadHandleBase()
		{
			FinalizeNativeReference();
		}

		private unsafe void FinalizeNativeReference()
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
		public unsafe bool IsDisposed()
		{
			return _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override unsafe bool Equals(object obj)
		{
			if (!GetType().IsInstanceOfType(obj))
			{
				return false;
			}
			GC.KeepAlive(this);
			return _NativeInstance == ((QuadQuadHandleBase)obj)._NativeInstance;
		}

		public override unsafe int GetHashCode()
		{
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			FinalizeNativeReference();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}

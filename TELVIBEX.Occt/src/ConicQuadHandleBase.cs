/*
 * Wraps a pointer to a native IntAna_IntConicQuad object and manages its lifetime. An ownership
 * flag decides whether releasing the wrapper also deletes the native object. Dispose and the
 * finalizer both go through FinalizeNativeReference. It calls the overridable DeleteInstance only
 * for owned objects and then clears the pointer, so a released handle reports IsDisposed and any
 * later release does nothing. Equality and hashing compare the native address, not the wrapper.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class ConicQuadHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_IntConicQuad* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_IntConicQuad* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		/// <summary>
		/// Adopts instance as given; with deleteOnFinalize false the native object is borrowed and
		/// this wrapper never deletes it.
		/// </summary>
		public unsafe ConicQuadHandleBase(global::IntAna_IntConicQuad* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe ConicQuadHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~ConicQuadHandleBase()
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
			return _NativeInstance == ((ConicQuadHandleBase)obj)._NativeInstance;
		}

		public override unsafe int GetHashCode()
		{
			return (int)(nint)_NativeInstance;
		}

		/// <summary>
		/// disposing is not read, so an explicit Dispose and finalization do the same work.
		/// </summary>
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

/*
 * Holds a native Precision pointer and releases it through the same ownership-aware path as the
 * other handle bases. Dispose and the finalizer share FinalizeNativeReference, which leaves the
 * pointer null. The pointer field is private protected, and the pointer-taking constructor is
 * internal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class PrecisionHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		/// <summary>
		/// private protected: only derived classes inside this assembly can reach the pointer.
		/// </summary>
		private protected unsafe global::Precision* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::Precision* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		/// <summary>
		/// internal, so only code in this assembly can adopt a native pointer; the InitMode
		/// constructor remains public.
		/// </summary>
		internal unsafe PrecisionHandleBase(global::Precision* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe PrecisionHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~PrecisionHandleBase()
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
			return _NativeInstance == ((PrecisionHandleBase)obj)._NativeInstance;
		}

		public override unsafe int GetHashCode()
		{
			// Truncates the address to int; handles equal under Equals hash alike.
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

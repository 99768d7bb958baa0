/*
 * Owns or borrows a native IntAna_IntLinTorus pointer, as the flag given at construction decides.
 * Dispose and the finalizer both end in FinalizeNativeReference, which deletes only owned objects
 * and always leaves the pointer null. The null pointer doubles as the disposed marker, and Equals
 * and GetHashCode are based on the address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class LinTorusHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_IntLinTorus* _NativeInstance;

		protected bool _DeleteOnFinalize;

		/// <summary>
		/// Clears the pointer after deleting, so a second call finds null and does nothing;
		/// overrides can add cleanup.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_IntLinTorus* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		public unsafe LinTorusHandleBase(global::IntAna_IntLinTorus* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe LinTorusHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~LinTorusHandleBase()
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
			return _NativeInstance == ((LinTorusHandleBase)obj)._NativeInstance;
		}

		public override unsafe int GetHashCode()
		{
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			FinalizeNativeReference();
		}

		/// <summary>
		/// Runs cleanup first, then suppresses the finalizer since nothing is left to free;
		/// KeepAlive stops collection before cleanup completes.
		/// </summary>
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}

/*
 * Manages the lifetime of a native IntAna_Int3Pln pointer. Its flag decides whether release
 * deletes the object or only forgets it. Dispose and the finalizer both go through
 * FinalizeNativeReference. After that the pointer is null, so IsDisposed turns true and repeat
 * releases are no-ops. Two wrappers count as equal when they hold the same native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class Int3PlnHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_Int3Pln* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_Int3Pln* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		public unsafe Int3PlnHandleBase(global::IntAna_Int3Pln* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Leaves the handle empty, so IsDisposed returns true until a derived class stores a
		/// pointer; ownership starts as true.
		/// </summary>
		public unsafe Int3PlnHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~Int3PlnHandleBase()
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
			return _NativeInstance == ((Int3PlnHandleBase)obj)._NativeInstance;
		}

		public override unsafe int GetHashCode()
		{
			// Casts the address to int, so in a 64-bit process only the low 32 bits count;
			// wrappers equal under Equals share an address and therefore a hash.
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

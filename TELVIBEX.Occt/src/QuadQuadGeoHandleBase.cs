/*
 * Manages a native IntAna_QuadQuadGeo pointer and whether releasing the wrapper deletes it.
 * Cleanup runs once, from Dispose or from the finalizer, because FinalizeNativeReference nulls the
 * pointer and Dispose suppresses finalization. Two wrappers are equal when they wrap the same
 * address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class QuadQuadGeoHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_QuadQuadGeo* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_QuadQuadGeo* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				NativeMethods.Delete(nativeInstance);
				_NativeInstance = null;
			}
		}

		public unsafe QuadQuadGeoHandleBase(global::IntAna_QuadQuadGeo* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe QuadQuadGeoHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~QuadQuadGeoHandleBase()
		{
			FinalizeNativeReference();
		}

		/// <summary>
		/// Example: a borrowed handle with ownership false only drops its pointer, while an owned
		/// one deletes first; either way the pointer ends null.
		/// </summary>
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
			return _NativeInstance == ((QuadQuadGeoHandleBase)obj)._NativeInstance;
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

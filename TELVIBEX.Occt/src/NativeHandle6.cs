/*
 * Owns a native pointer plus a flag saying whether it may be deleted. Dispose and the finalizer
 * both go through ReleaseInstance, which deletes at most once and then clears the pointer.
 * Equality and hashing follow the pointer.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public abstract partial class NativeHandle6 : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe NativeDataMap4* _NativeInstance;

		protected bool _DeleteOnFinalize;

		public unsafe NativeHandle6(NativeDataMap4* instance, bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Leaves the pointer null, so IsDisposed reports true.
		/// </summary>
		public unsafe NativeHandle6(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~NativeHandle6()
		{
			FinalizeInstance();
		}

		private void FinalizeInstance()
		{
			ReleaseInstance();
		}

		private unsafe void ReleaseInstance()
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

		public unsafe bool IsDisposed()
		{
			return _NativeInstance == null;
		}

		public override unsafe bool Equals(object obj)
		{
			// IsInstanceOfType accepts obj of this runtime type or a derived type, so a base-typed
			// instance equals a derived one holding the same pointer, but the reverse comparison
			// returns false.
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((NativeHandle6)obj)._NativeInstance;
			}
			return false;
		}

		public override unsafe int GetHashCode()
		{
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose(bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			// The finalizer is suppressed because the pointer has already been released.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}

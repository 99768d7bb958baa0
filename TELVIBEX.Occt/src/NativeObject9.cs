/*
 * Owns a pointer to an 8-byte native status cursor and frees it once, either on Dispose or in the
 * finalizer, when the deleteOnFinalize flag allows it. It is the base of both Iterator classes,
 * whose cursors GetEnumerator allocates with 8 bytes.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public abstract class NativeObject9 : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe NativeStatusIterator* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			NativeStatusIterator* nativeInstance = _NativeInstance;
			if (nativeInstance != null)
			{
				// The 8-byte size matches the cursor allocation in
				// BRepCheck_ListOfStatus.GetEnumerator.
				delete(nativeInstance, 8u);
				_NativeInstance = null;
			}
		}

		~NativeObject9()
		{
			FinalizeInstance();
		}

		public unsafe NativeObject9(NativeStatusIterator* instance, bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe NativeObject9(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		private void FinalizeInstance()
		{
			ReleaseInstance();
		}

		private unsafe void ReleaseInstance()
		{
			// A null pointer makes this a no-op, so a second Dispose, or a finalizer run after
			// Dispose, frees nothing a second time.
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
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((NativeObject9)obj)._NativeInstance;
			}
			return false;
		}

		public override unsafe int GetHashCode()
		{
			// Truncates the address to int; equal pointers still give equal hashes, which keeps
			// this consistent with Equals.
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose(bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}

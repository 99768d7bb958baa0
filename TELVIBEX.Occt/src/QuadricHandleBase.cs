/*
 * Manages a native IntAna_Quadric pointer under an ownership flag. Release goes through
 * FinalizeNativeReference from Dispose or the finalizer. Unlike the sibling bases, deletion here
 * is two-step: DestroyQuadricData runs on an address derived from the object, then Delete frees
 * the object itself. The pointer is nulled afterward, so release happens once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract class QuadricHandleBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::IntAna_Quadric* _NativeInstance;

		protected bool _DeleteOnFinalize;

		protected virtual unsafe void DeleteInstance()
		{
			global::IntAna_Quadric* ptr = _NativeInstance;
			if (ptr != null)
			{
				// The address is computed from the object's own pointer, so this step runs before
				// Delete releases that object.
				NativeMethods.DestroyQuadricData((NativeQuadricData*)((nint)ptr + 80));
				NativeMethods.Delete(ptr);
				_NativeInstance = null;
			}
		}

		public unsafe QuadricHandleBase(global::IntAna_Quadric* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe QuadricHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~QuadricHandleBase()
		{
			FinalizeNativeReference();
		}

		private unsafe void FinalizeNativeReference()
		{
			// Example: with ownership false the pointer is only cleared and neither native call
			// runs; with true both run first.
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
			return _NativeInstance == ((QuadricHandleBase)obj)._NativeInstance;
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

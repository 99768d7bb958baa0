using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	public abstract class NativeHasherBase : IDisposable
	{

		protected unsafe global::TopTools_ShapeMapHasher* _NativeInstance;
		protected bool _DeleteOnFinalize = true;

		/// <summary>
		/// Reached only for owned instances. DeleteNative frees the hasher and the pointer is
		/// cleared.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::TopTools_ShapeMapHasher* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.DeleteNative((void*)instance);
				_NativeInstance = null;
			}
		}

		public unsafe NativeHasherBase(global::TopTools_ShapeMapHasher* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Safety net for wrappers that were never disposed explicitly.
		/// </summary>
		~NativeHasherBase()
		{
			this.Dispose(false);
		}

		private unsafe void ReleaseNativeInstance()
		{
			if (this != null && _NativeInstance != null)
			{
				// A hasher borrowed through the ref constructor is dropped, not deleted.
				if (_DeleteOnFinalize)
					DeleteInstance();
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			return this == null || _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override unsafe bool Equals(object obj)
		{
			// Null or unrelated types fail this test, so the cast below cannot throw.
			if (!(GetType().IsInstanceOfType(obj)))
				return false;
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeHasherBase)obj)._NativeInstance;
		}

		public unsafe override int GetHashCode()
		{
			// Address-based hash consistent with Equals; the upper pointer bits are discarded in
			// 64-bit processes.
			return (int)(nint)_NativeInstance;
		}


		/// <summary>
		/// Dispose(bool disposing) executes in two distinct scenarios.
		/// If disposing is true, this method gets called by Dispose().
		/// If disposing is false, this method gets called by the runtime from 
		/// inside the finalizer.
		/// In both cases the native instance is released.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseNativeInstance();
		}
		/// <summary>
		/// Releases resources
		/// </summary>
		public void Dispose()
		{

			Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		/// <summary>
		/// Initializes new instances. Only needed for cases when no native instance is passed during C# instantiation.
		/// </summary>
		/// <param name="init">Flag to indicate uninitialized init.</param>
		public unsafe NativeHasherBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		public enum InitMode
		{
			Uninitialized
		}
	}
}

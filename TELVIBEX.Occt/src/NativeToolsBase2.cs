using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	public abstract class NativeToolsBase2 : IDisposable
	{

		protected unsafe global::TopTools* _NativeInstance;
		protected bool _DeleteOnFinalize = true;

		/// <summary>
		/// Freed with DeleteNative, which takes no size, unlike the iterator base.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::TopTools* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.DeleteNative((void*)instance);
				_NativeInstance = null;
			}
		}

		public unsafe NativeToolsBase2(global::TopTools* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Releases an owned instance when Dispose() was skipped.
		/// </summary>
		~NativeToolsBase2()
		{
			this.Dispose(false);
		}

		private unsafe void ReleaseNativeInstance()
		{
			if (this != null && _NativeInstance != null)
			{
				// Instances wrapped by reference are detached without being freed.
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
			// IsInstanceOfType is false for null, so Equals(null) returns false before any cast.
			if (!(GetType().IsInstanceOfType(obj)))
				return false;
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeToolsBase2)obj)._NativeInstance;
		}

		public unsafe override int GetHashCode()
		{
			// Hash comes from the address, matching pointer-identity Equals. It is truncated to 32
			// bits in 64-bit processes.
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
		public unsafe NativeToolsBase2(InitMode init)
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

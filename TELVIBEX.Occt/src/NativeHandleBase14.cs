using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	public abstract partial class NativeHandleBase14 : IDisposable
	{

		protected unsafe NativeShapeMap* _NativeInstance;
		protected bool _DeleteOnFinalize = true;

		public unsafe NativeHandleBase14(NativeShapeMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Runs only when Dispose() was not called, so an owned native map is still released.
		/// </summary>
		~NativeHandleBase14()
		{
			this.Dispose(false);
		}

		private unsafe void ReleaseNativeInstance()
		{
			// The pointer is cleared even for borrowed instances, so repeated Dispose calls do
			// nothing and IsDisposed turns true.
			if (this != null && _NativeInstance != null)
			{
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
			// Base equality is pointer identity: wrappers are equal when they wrap the same native
			// object.
			if (!(GetType().IsInstanceOfType(obj)))
				return false;
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeHandleBase14)obj)._NativeInstance;
		}

		public unsafe override int GetHashCode()
		{
			// In 64-bit processes only the low 32 bits of the pointer are kept.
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
		public unsafe NativeHandleBase14(InitMode init)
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

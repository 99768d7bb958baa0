using System;
using System.Runtime.InteropServices;
using static global::Module1;
namespace TELVIBEX.Occt
{
	public abstract class NativeIteratorBase14 : IDisposable
	{

		protected unsafe NativeShapeMap.Iterator* _NativeInstance;
		protected bool _DeleteOnFinalize = true;

		/// <summary>
		/// The size 16 must match the size the native iterator was allocated with.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			NativeShapeMap.Iterator* instance = _NativeInstance;
			// The null check and clearing make a second delete a no-op.
			if (instance != null)
			{
				Module1.delete((void*)instance, 16u);
				_NativeInstance = null;
			}
		}

		public unsafe NativeIteratorBase14(NativeShapeMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Finalizer path: frees an owned iterator if Dispose() was never called.
		/// </summary>
		~NativeIteratorBase14()
		{
			this.Dispose(false);
		}

		private unsafe void ReleaseNativeInstance()
		{
			if (this != null && _NativeInstance != null)
			{
				// Borrowed iterators are only detached, never deleted.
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
			if (!(GetType().IsInstanceOfType(obj)))
				return false;
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeIteratorBase14)obj)._NativeInstance;
		}

		public unsafe override int GetHashCode()
		{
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
			// After explicit disposal the finalizer has nothing left to do, so it is suppressed.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		/// <summary>
		/// Initializes new instances. Only needed for cases when no native instance is passed during C# instantiation.
		/// </summary>
		/// <param name="init">Flag to indicate uninitialized init.</param>
		public unsafe NativeIteratorBase14(InitMode init)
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

/*
 * Ties a managed wrapper to a native object held in _NativeInstance. The finalizer and both
 * Dispose overloads end in CleanupNativeInstance, which calls DeleteInstance only when
 * _DeleteOnFinalize is set and then nulls the pointer. After that, IsDisposed is true and repeated
 * cleanup is a no-op. Equals and GetHashCode compare native addresses.
 */
namespace TELVIBEX.Occt
{
	public abstract partial class DirArrayBase : System.IDisposable
	{
		protected unsafe DirArrayData* _NativeInstance;
		
		/// <summary>
		/// Also governs Dispose; false makes cleanup only clear the pointer.
		/// </summary>
		protected bool _DeleteOnFinalize = true;
		
		public unsafe DirArrayBase(DirArrayData* instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		
		~DirArrayBase()
		{
			CleanupNativeInstance();
		}
		
		private unsafe void CleanupNativeInstance()
		{
			if (! (this == null || _NativeInstance == null))
			{
				if (_DeleteOnFinalize){DeleteInstance();}
				// Cleared even when nothing was deleted, so a later Dispose or finalizer run
				// cannot delete the object twice.
				_NativeInstance = null;
			}
		}
		
		[return : System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			return (this == null || _NativeInstance == null);
		}
		
		[return : System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		public override unsafe bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				// Distinct wrappers over one address are equal; null or an object not of this
				// runtime type gives false.
				var __x = _NativeInstance;
				var __y = ((DirArrayBase) obj)._NativeInstance;
				
				System.GC.KeepAlive(this);
				System.GC.KeepAlive(obj);
				
				return __x == __y;
			}
			
			return false;
		}
		
		public override unsafe int GetHashCode()
		{
			var __ret = _NativeInstance;
			
			System.GC.KeepAlive(this);
			
			// Keeps only the low 32 bits of a 64-bit address; equal addresses still hash alike,
			// matching Equals.
			return (int) __ret;
		}
		
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		{
			if (disposing){ CleanupNativeInstance(); }
			else
			{
				CleanupNativeInstance();
			}
		}
		
		/// <summary>
		/// Disposes the object
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Initialization mode allows us to specify a constructor behavior
		/// </summary>
		public enum InitMode
		{
			/// <summary>
			/// Uninitialized mode means that the constructor does not create any backing C++ object
			/// </summary>
			Uninitialized
		}
		
		/// <summary>
		/// Leaves _NativeInstance null, so IsDisposed stays true until a derived type assigns a
		/// pointer.
		/// </summary>
		public unsafe DirArrayBase(InitMode init)
		{
			_DeleteOnFinalize = true;
		}
	}
}

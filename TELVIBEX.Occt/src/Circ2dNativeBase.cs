/*
 * Binds a managed wrapper to a native object through _NativeInstance. The finalizer and both
 * Dispose overloads call CleanupNativeInstance, which runs DeleteInstance only when
 * _DeleteOnFinalize is true and then nulls the pointer. A second cleanup therefore finds null and
 * does nothing. Equality and hashing follow the native address, not the wrapper.
 */
namespace TELVIBEX.Occt
{
	public abstract partial class Circ2dNativeBase : System.IDisposable
	{
		protected unsafe Circ2dData* _NativeInstance;
		
		/// <summary>
		/// Checked on the Dispose path too; false makes cleanup only forget the pointer.
		/// </summary>
		protected bool _DeleteOnFinalize = true;
		
		public unsafe Circ2dNativeBase(Circ2dData* instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		
		~Circ2dNativeBase()
		{
			CleanupNativeInstance();
		}
		
		private unsafe void CleanupNativeInstance()
		{
			if (! (this == null || _NativeInstance == null))
			{
				if (_DeleteOnFinalize){DeleteInstance();}
				// Nulling here, deleted or not, is what makes IsDisposed true and blocks a double
				// delete.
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
				// Two wrappers over the same address compare equal; null or an object not of this
				// runtime type gives false.
				var __x = _NativeInstance;
				var __y = ((Circ2dNativeBase) obj)._NativeInstance;
				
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
			
			// Truncates the address to its low 32 bits on 64-bit processes; equal addresses still
			// give equal hashes.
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
			// SuppressFinalize stops the finalizer from repeating cleanup that already ran.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Initialization mode allows us to specify a constructor behavior
		/// </summary>
		protected enum InitMode
		{
			/// <summary>
			/// Uninitialized mode means that the constructor does not create any backing C++ object
			/// </summary>
			Uninitialized
		}
	}
}

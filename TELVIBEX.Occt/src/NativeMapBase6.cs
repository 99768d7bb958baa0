/*
 * Holds a pointer to a native shape-to-Box2d map along with a flag saying whether this wrapper
 * owns it. Disposal, explicit or by the finalizer, calls DeleteInstance only for owned maps and
 * then nulls the pointer, which is what IsDisposed checks.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public abstract unsafe partial class NativeMapBase6 : IDisposable
	{
		protected global::NativeShapeBox2dMap * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		public enum InitMode
		{
			Uninitialized,
		}
		
		public NativeMapBase6(global::NativeShapeBox2dMap * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			// The true default is overwritten at once by the argument, so deleteOnFinalize alone
			// decides ownership.
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		public NativeMapBase6(InitMode init)
		{
			// Leaves the pointer null, so IsDisposed is true until a subclass stores one.
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		
		~NativeMapBase6()
		{
			__MarshalFree();
		}
		
		private void __MarshalFree()
		{
			__MarshalFreeManaged();
		}
		private void __MarshalFreeManaged()
		{
			if ((object)this is not null && _NativeInstance != null) {
				if (_DeleteOnFinalize) {
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean IsDisposed()
		{
			return (((object)this is null || _NativeInstance == null));
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public override System.Boolean Equals(object obj)
		{
			if(GetType().IsInstanceOfType(obj)) {
				GC.KeepAlive(this);
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeMapBase6)obj)._NativeInstance);
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			return ((int)_NativeInstance);
		}
		
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] System.Boolean disposing)
		{
			if (disposing) {
				__MarshalFreeManaged();
			} else {
				__MarshalFreeManaged();
			}
		}
		
		public void Dispose()
		{
			Dispose(true);
			// Dispose has already released the native map, so the finalizer is skipped.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		
	}
	
	#pragma warning restore CS1591
}

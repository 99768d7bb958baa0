/*
 * Owns or borrows a native iterator over the shape-to-Box2d map and deletes it through
 * Module1.delete only when owned. The pointer is cleared after any release, so the delete runs at
 * most once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public abstract unsafe class NativeMapIteratorBase6 : IDisposable
	{
		protected global::NativeShapeBox2dMap.Iterator * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		protected virtual void DeleteInstance()
		{
			var inst = (void*)_NativeInstance;
			if (inst != null) {
				// The pointer is passed along with the argument 16 and then cleared, so repeated
				// calls are harmless.
				Module1.delete((void* )inst, 16);
				_NativeInstance = null;
			}
		}
		public enum InitMode
		{
			Uninitialized,
		}
		
		public NativeMapIteratorBase6(NativeShapeBox2dMap.Iterator * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		public NativeMapIteratorBase6(InitMode init)
		{
			// Starts null with ownership on, so a pointer later stored by a subclass would be
			// deleted on release.
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		
		~NativeMapIteratorBase6()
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
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeMapIteratorBase6)obj)._NativeInstance);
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
			// KeepAlive after SuppressFinalize keeps the object reachable until Dispose has fully
			// finished.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		
	}
	
	#pragma warning restore CS1591
}

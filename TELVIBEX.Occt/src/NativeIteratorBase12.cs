/*
 * Wraps a pointer to a native wire-segment sequence iterator and ties its lifetime to this object.
 * The native iterator is deleted only when the wrapper owns it, either from Dispose or from the
 * finalizer, and the pointer is nulled afterwards so a second release does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public abstract unsafe class NativeIteratorBase12 : IDisposable
	{
		protected global::NativeWireSegmentSequence.Iterator * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		protected virtual void DeleteInstance()
		{
			var inst = (void*)_NativeInstance;
			if (inst != null) {
				// Nulling the field after the delete keeps a later finalizer or Dispose call from
				// deleting the same pointer twice.
				Module1.delete((void* )inst, 8);
				_NativeInstance = null;
			}
		}
		public enum InitMode
		{
			Uninitialized,
		}
		
		public NativeIteratorBase12(NativeWireSegmentSequence.Iterator * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		public NativeIteratorBase12(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		
		~NativeIteratorBase12()
		{
			__MarshalFree();
		}
		
		private void __MarshalFree()
		{
			__MarshalFreeManaged();
		}
		private void __MarshalFreeManaged()
		{
			// Clears the pointer even when the wrapper does not own it, so a borrowed native
			// object is simply forgotten and IsDisposed reports true afterwards.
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
			// Equal only when obj is this runtime type or derived from it and both wrap the same
			// native address; an obj of a base type gives false.
			if(GetType().IsInstanceOfType(obj)) {
				GC.KeepAlive(this);
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeIteratorBase12)obj)._NativeInstance);
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			// Casting the pointer to int keeps only its low 32 bits, so distinct addresses can
			// share a hash.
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
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		
	}
	
	#pragma warning restore CS1591
}

/*
 * Wraps the native ShapeFix object and exposes three static helpers that hand a TopoDS_Shape's
 * native pointer straight to Module1 routines. NativeShapeFixBase carries the ownership logic: the
 * pointer constructor makes the wrapper the owner, and the ref constructor only borrows. On
 * release, Module1.aiop runs on owned instances before the pointer is nulled.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public abstract unsafe class NativeShapeFixBase : IDisposable
	{
		protected global::ShapeFix * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		protected virtual void DeleteInstance()
		{
			// Only a non-null pointer reaches Module1.aiop, and the field is cleared so no second
			// call happens.
			var inst = (global::ShapeFix*)_NativeInstance;
			if (inst != null) {
				Module1.aiop((void* )inst);
				_NativeInstance = null;
			}
		}
		public enum InitMode
		{
			Uninitialized,
		}
		
		public NativeShapeFixBase(global::ShapeFix * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		public NativeShapeFixBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		
		~NativeShapeFixBase()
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
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeShapeFixBase)obj)._NativeInstance);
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
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		
	}
	
	public sealed unsafe class ShapeFix : NativeShapeFixBase
	{
		/// <summary>
		/// Takes the address of the referenced native object without copying it and never deletes
		/// it, so that storage must outlive the wrapper and stay in place.
		/// </summary>
		public ShapeFix(ref global::ShapeFix nativeInstance)
			: base((global::ShapeFix *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}
		public ShapeFix(global::ShapeFix * nativeInstance)
			: base(nativeInstance, true)
		{
		}
		
		public global::ShapeFix * NativeInstance {
			get { return _NativeInstance; }
		}
		
		public static void EncodeRegularity(TopoDS_Shape shape)
		{
			// Uses 1e-10 as the tolang value when the caller gives none.
			Module1.aqkj((global::TopoDS_Shape *)shape.NativeInstance, 1e-10);
		}
		
		public static void EncodeRegularity(TopoDS_Shape shape, System.Double tolang)
		{
			Module1.aqkj((global::TopoDS_Shape *)shape.NativeInstance, tolang);
		}
		
		public static System.Double LeastEdgeSize(TopoDS_Shape theshape)
		{
			// Returns the double computed by aqkg for the shape's native pointer.
			return Module1.aqkg((global::TopoDS_Shape *)theshape.NativeInstance);
		}
	}
	
	#pragma warning restore CS1591
}

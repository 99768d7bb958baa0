/*
 * Managed wrappers that hold a raw native shape-fixing object and forward each operation to a
 * Module1 function, calling GC.KeepAlive(this) after the native call so the wrapper cannot be
 * finalized while its pointer is still in use. NativeWireSegmentBase and NativeEdgeConnectBase
 * each own or borrow their instance according to _DeleteOnFinalize. Dispose and the finalizer
 * share one free routine that deletes only owned instances and then nulls the pointer, so a second
 * free does nothing. ShapeFix_ComposeShell and ShapeFix_Edge keep their pointer in a base class
 * and reinterpret it as their own native type.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public abstract unsafe class NativeWireSegmentBase : IDisposable
	{
		/// <summary>
		/// Null once freed; every wrapper method dereferences it without checking, so no call may
		/// follow Dispose.
		/// </summary>
		protected global::ShapeFix_WireSegment * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		/// <summary>
		/// Passes the pointer to two Module1 calls in turn and then clears the field. Only the free
		/// routine calls it, and only for owned instances.
		/// </summary>
		protected virtual void DeleteInstance()
		{
			var inst = (global::ShapeFix_WireSegment*)_NativeInstance;
			if (inst != null) {
			var __arg0 = (global::ShapeFix_WireSegment *)inst;
			Module1.aapp(__arg0);
			Module1.aiop((void* )inst);
			_NativeInstance = null;
			}
		}
		protected enum InitMode
		{
			Uninitialized,
		}
		
		/// <summary>
		/// The field is first set to a null, owning state and then overwritten. With
		/// deleteOnFinalize false the native object is borrowed and is never deleted here.
		/// </summary>
		public NativeWireSegmentBase(global::ShapeFix_WireSegment * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		
		/// <summary>
		/// Runs only if Dispose was not called, because Dispose suppresses finalization.
		/// </summary>
		~NativeWireSegmentBase()
		{
			__MarshalFree();
		}
		
		private void __MarshalFree()
		{
			__MarshalFreeManaged();
		}
		/// <summary>
		/// Deletes only an owned instance, but clears the pointer in both cases. A finalizer
		/// running after an explicit Dispose therefore finds null and skips the delete.
		/// </summary>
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
			// True after a free and also for a wrapper that was built over a null pointer.
			return (((object)this is null || _NativeInstance == null));
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public override System.Boolean Equals(object obj)
		{
			// Equal when obj is an instance of this object's runtime type and wraps the same
			// native address. An owning wrapper and a borrowing wrapper over one pointer are
			// therefore equal.
			if(GetType().IsInstanceOfType(obj)) {
				GC.KeepAlive(this);
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeWireSegmentBase)obj)._NativeInstance);
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			// The address is truncated to 32 bits; on a 64-bit process, addresses that differ only
			// in their upper half hash alike. Equal wrappers share an address, so their hashes
			// always agree.
			return ((int)_NativeInstance);
		}
		
		/// <summary>
		/// Both branches free the same way, so a call from Dispose and one from a finalizer behave
		/// identically.
		/// </summary>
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
			// Nothing is left to free, so the finalizer is dropped.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		
	}
	
	public sealed unsafe partial class ShapeFix_ComposeShell : ShapeFix_Root
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe ShapeFix_ComposeShell(global::ShapeFix_ComposeShell* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
		{
		}

		/// <summary>
		/// Hides the base property and reinterprets the inherited base-typed field as the derived
		/// native type.
		/// </summary>
		public new global::ShapeFix_ComposeShell * NativeInstance {
			get { return (global::ShapeFix_ComposeShell *) _NativeInstance; }
		}
		
		/// <summary>
		/// aqkl yields a pointer to a native bool. The getter reads through it and the setter
		/// writes through it, so a change lands directly in the native object with no managed copy.
		/// </summary>
		public System.Boolean ClosedMode {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				var __ret = (((bool)*(Module1.aqkl((global::ShapeFix_ComposeShell *)_NativeInstance))));
				GC.KeepAlive(this);
				return __ret;
			}
			[param:MarshalAs(UnmanagedType.U1)]
			set {
				*(Module1.aqkl((global::ShapeFix_ComposeShell *)_NativeInstance)) = value;
				GC.KeepAlive(this);
			}
		}
		
		public void SplitEdges()
		{
			Module1.aqja((global::ShapeFix_ComposeShell *)_NativeInstance);
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Passes both collections' native pointers straight through. Only this wrapper is kept
		/// alive across the call.
		/// </summary>
		public void DispatchWires(TopTools_SequenceOfShape faces, ShapeFix_SequenceOfWireSegment wires)
		{
			Module1.aqiy((global::ShapeFix_ComposeShell *)_NativeInstance, (global::TopTools_SequenceOfShape *)faces.NativeInstance, (global::ShapeFix_SequenceOfWireSegment *)wires.NativeInstance);
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Always builds a ShapeFix_ComposeShell, whatever the pointer holds.
		/// </summary>
		public static new ShapeFix_ComposeShell CreateDowncasted(global::ShapeFix_ComposeShell * instance)
		{
			return new ShapeFix_ComposeShell(instance);
		}
	}
	
	public sealed unsafe partial class ShapeFix_Edge : Standard_Transient
	{
		/// <summary>
		/// Takes the address of the referenced native storage with Unsafe.AsPointer. That storage
		/// must stay at a fixed address for as long as the wrapper lives.
		/// </summary>
		internal ShapeFix_Edge(ref global::ShapeFix_Edge nativeInstance)
			: base((global::Standard_Transient *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance))
		{
		}
		internal ShapeFix_Edge(global::ShapeFix_Edge * nativeInstance)
			: base((global::Standard_Transient *)nativeInstance)
		{
		}
		
		internal global::ShapeFix_Edge * NativeInstance {
			get { return (global::ShapeFix_Edge *) _NativeInstance; }
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixRemovePCurve(TopoDS_Edge edge, TopoDS_Face face)
		{
			var __ret = Module1.aqit((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixRemoveCurve3d(TopoDS_Edge edge)
		{
			var __ret = Module1.aqis((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixAddPCurve(TopoDS_Edge edge, TopoDS_Face face, [MarshalAs(UnmanagedType.U1)] System.Boolean isSeam)
		{
			// Same native call as the overload taking prec, with a precision of 0.
			var __ret = Module1.aqir((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance, isSeam, System.Double.Parse("0"));
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixAddPCurve(TopoDS_Edge edge, TopoDS_Face face, [MarshalAs(UnmanagedType.U1)] System.Boolean isSeam, System.Double prec)
		{
			var __ret = Module1.aqir((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance, isSeam, prec);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixAddCurve3d(TopoDS_Edge edge)
		{
			var __ret = Module1.aqiq((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixVertexTolerance(TopoDS_Edge edge)
		{
			// Resolves to the aqip overload without a face; the next method passes a face as well.
			var __ret = Module1.aqip((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixVertexTolerance(TopoDS_Edge edge, TopoDS_Face face)
		{
			var __ret = Module1.aqip((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixReversed2d(TopoDS_Edge edge, TopoDS_Face face)
		{
			var __ret = Module1.aqio((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixSameParameter(TopoDS_Edge edge, TopoDS_Face face)
		{
			// One of four FixSameParameter overloads (with or without a face, with or without a
			// tolerance). Those without a tolerance pass 0.
			var __ret = Module1.aqin((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance, System.Double.Parse("0"));
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixSameParameter(TopoDS_Edge edge, TopoDS_Face face, System.Double tolerance)
		{
			var __ret = Module1.aqin((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, (global::TopoDS_Face *)face.NativeInstance, tolerance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixSameParameter(TopoDS_Edge edge)
		{
			var __ret = Module1.aqin((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, System.Double.Parse("0"));
			GC.KeepAlive(this);
			return __ret;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean FixSameParameter(TopoDS_Edge edge, System.Double tolerance)
		{
			var __ret = Module1.aqin((global::ShapeFix_Edge *)_NativeInstance, (global::TopoDS_Edge *)edge.NativeInstance, tolerance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		internal static new ShapeFix_Edge CreateDowncasted(global::ShapeFix_Edge * instance)
		{
			return new ShapeFix_Edge(instance);
		}
	}
	
	/// <summary>
	/// Same ownership scheme as NativeWireSegmentBase, except that the free is a single Module1
	/// call with the pointer and 1.
	/// </summary>
	public abstract unsafe class NativeEdgeConnectBase : IDisposable
	{
		protected global::ShapeFix_EdgeConnect * _NativeInstance;
		protected System.Boolean _DeleteOnFinalize;
		
		protected virtual void DeleteInstance()
		{
			var inst = (global::ShapeFix_EdgeConnect* )_NativeInstance;
			if (inst != null) {
			Module1.aasm(inst, 1);
			_NativeInstance = null;
			}
		}
		public enum InitMode
		{
			Uninitialized,
		}
		
		public NativeEdgeConnectBase(global::ShapeFix_EdgeConnect * instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true ;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}
		/// <summary>
		/// Leaves the pointer null but marks it as owned. A derived class must assign
		/// _NativeInstance before any call, or those calls dereference null.
		/// </summary>
		public NativeEdgeConnectBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}
		
		~NativeEdgeConnectBase()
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
				return ((IntPtr)_NativeInstance == (IntPtr)((NativeEdgeConnectBase)obj)._NativeInstance);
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
	
	/// <summary>
	/// The constructor chosen fixes ownership. The ref overload borrows (false), so disposal never
	/// deletes the object; the pointer overload owns it (true).
	/// </summary>
	public sealed unsafe class ShapeFix_EdgeConnect : NativeEdgeConnectBase
	{
		public ShapeFix_EdgeConnect(ref global::ShapeFix_EdgeConnect nativeInstance)
			: base((global::ShapeFix_EdgeConnect *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}
		public ShapeFix_EdgeConnect(global::ShapeFix_EdgeConnect * nativeInstance)
			: base(nativeInstance, true)
		{
		}
		
		public global::ShapeFix_EdgeConnect * NativeInstance {
			get { return _NativeInstance; }
		}
		
		/// <summary>
		/// A single shape and an edge pair both go to aqij; the argument list selects the native
		/// overload.
		/// </summary>
		public void Add(TopoDS_Shape aShape)
		{
			Module1.aqij((global::ShapeFix_EdgeConnect *)_NativeInstance, (global::TopoDS_Shape *)aShape.NativeInstance);
			GC.KeepAlive(this);
		}
		
		public void Add(TopoDS_Edge aFirst, TopoDS_Edge aSecond)
		{
			Module1.aqij((global::ShapeFix_EdgeConnect *)_NativeInstance, (global::TopoDS_Edge *)aFirst.NativeInstance, (global::TopoDS_Edge *)aSecond.NativeInstance);
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Takes only this wrapper's pointer, so it works on whatever the earlier Add calls passed
		/// to this native instance.
		/// </summary>
		public void Build()
		{
			Module1.aqii((global::ShapeFix_EdgeConnect *)_NativeInstance);
			GC.KeepAlive(this);
		}
		
		public void Clear()
		{
			Module1.aqih((global::ShapeFix_EdgeConnect *)_NativeInstance);
			GC.KeepAlive(this);
		}
	}
	
	#pragma warning restore CS1591
}

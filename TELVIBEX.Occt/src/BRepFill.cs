/*
 * Wraps a native BRepFill pointer, by default without owning it, and offers ComputeACR, a static
 * call that forwards the native wire and real-array pointers to native code.
 */
namespace TELVIBEX.Occt
{
	public sealed unsafe class BRepFill : BRepFillHandleBase
	{
		public BRepFill(global::BRepFill* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public BRepFill(global::BRepFill* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::BRepFill* NativeInstance => _NativeInstance;

		public unsafe static void ComputeACR(TopoDS_Wire wire, TColStd_Array1OfReal ACR)
		{
			Module1.ajci(wire.NativeInstance, ACR.NativeInstance);
		}
	}
}

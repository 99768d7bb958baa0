/*
 * Wraps a native shape-map hasher pointer; release, equality and hashing come from
 * NativeHasherBase.
 */
using static global::Module1;
namespace TELVIBEX.Occt
{
	public sealed class TopTools_ShapeMapHasher : NativeHasherBase
	{

		/// <summary>
		/// Borrows the caller's native value, so Dispose and the finalizer never delete it; it must
		/// outlive this wrapper.
		/// </summary>
		public unsafe TopTools_ShapeMapHasher(ref global::TopTools_ShapeMapHasher nativeInstance) : base((global::TopTools_ShapeMapHasher*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}

		/// <summary>
		/// Takes ownership, so Dispose or the finalizer frees this pointer through DeleteInstance.
		/// </summary>
		public unsafe TopTools_ShapeMapHasher(global::TopTools_ShapeMapHasher* nativeInstance) : base(nativeInstance, true)
		{
		}

		public unsafe global::TopTools_ShapeMapHasher* NativeInstance
		{
			get { return _NativeInstance; }
		}
	}
}

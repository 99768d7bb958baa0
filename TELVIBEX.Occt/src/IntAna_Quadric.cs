/*
 * Wraps a native IntAna_Quadric. SetQuadric loads it from a cylinder, cone or sphere. The loaded
 * object is then passed as the Q argument to IntAna_IntConicQuad and IntAna_IntQuadQuad Perform
 * calls.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_Quadric : QuadricHandleBase
	{
		public unsafe IntAna_Quadric(global::IntAna_Quadric* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_Quadric(global::IntAna_Quadric* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_Quadric* NativeInstance => _NativeInstance;

		/// <summary>
		/// The surface argument must be non-null, since its NativeInstance is read before the
		/// native call.
		/// </summary>
		public unsafe void SetQuadric(gp_Cylinder Cyl)
		{
			NativeMethods.SetQuadric(_NativeInstance, Cyl.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void SetQuadric(gp_Cone Con)
		{
			NativeMethods.SetQuadric(_NativeInstance, Con.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void SetQuadric(gp_Sphere Sph)
		{
			NativeMethods.SetQuadric(_NativeInstance, Sph.NativeInstance);
			GC.KeepAlive(this);
		}
	}
}

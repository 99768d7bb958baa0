/*
 * Drives a native IntAna_IntConicQuad. A Perform overload takes a line, circle, ellipse, parabola
 * or hyperbola together with an IntAna_Quadric and hands both native pointers to the native
 * object. The query methods then read back what that call stored. The one-argument constructor
 * borrows the pointer rather than owning it.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_IntConicQuad : ConicQuadHandleBase
	{
		/// <summary>
		/// Passes false for ownership, so disposing this wrapper leaves the native object alive.
		/// </summary>
		public unsafe IntAna_IntConicQuad(global::IntAna_IntConicQuad* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_IntConicQuad(global::IntAna_IntConicQuad* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_IntConicQuad* NativeInstance => _NativeInstance;

		public unsafe void Perform(gp_Hypr H, IntAna_Quadric Q)
		{
			// H and Q are dereferenced for their native pointers, so a null argument throws before
			// the native call; GC.KeepAlive here covers only this wrapper.
			NativeMethods.Perform(_NativeInstance, H.NativeInstance, Q.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Parab P, IntAna_Quadric Q)
		{
			NativeMethods.Perform(_NativeInstance, P.NativeInstance, Q.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Elips E, IntAna_Quadric Q)
		{
			NativeMethods.Perform(_NativeInstance, E.NativeInstance, Q.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Circ C, IntAna_Quadric Q)
		{
			NativeMethods.Perform(_NativeInstance, C.NativeInstance, Q.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Lin L, IntAna_Quadric Q)
		{
			NativeMethods.Perform(_NativeInstance, L.NativeInstance, Q.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe bool IsDone()
		{
			// Reads the first byte of the native object as the done flag, nonzero meaning true;
			// requires a live handle.
			bool result = *(byte*)_NativeInstance != 0;
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool IsInQuadric()
		{
			bool result = NativeMethods.IsInQuadric(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool IsParallel()
		{
			bool result = NativeMethods.IsParallel(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int NbPoints()
		{
			int result = NativeMethods.NbPoints(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// N is forwarded to the native call without any check here.
		/// </summary>
		public unsafe double ParamOnConic(int N)
		{
			double result = NativeMethods.ParamOnConic(_NativeInstance, N);
			GC.KeepAlive(this);
			return result;
		}
	}
}

/*
 * Wraps a native IntAna_IntQuadQuad that intersects a cone or a cylinder with an IntAna_Quadric at
 * tolerance Tol. It then exposes the stored outcome: the done flag, whether the elements coincide,
 * curve and point counts, and per-curve neighbour queries. Every call needs a live handle, because
 * after disposal the pointer is null.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_IntQuadQuad : QuadQuadHandleBase
	{
		public unsafe IntAna_IntQuadQuad(global::IntAna_IntQuadQuad* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_IntQuadQuad(global::IntAna_IntQuadQuad* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_IntQuadQuad* NativeInstance => _NativeInstance;

		/// <summary>
		/// Tol is passed through as given, with no range check here; C and Q must be non-null since
		/// their NativeInstance is read.
		/// </summary>
		public unsafe void Perform(gp_Cone C, IntAna_Quadric Q, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, C.NativeInstance, Q.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cylinder C, IntAna_Quadric Q, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, C.NativeInstance, Q.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe bool IsDone()
		{
			// The first byte of the native object serves as the done flag, nonzero meaning true.
			bool result = *(byte*)_NativeInstance != 0;
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool IdenticalElements()
		{
			bool result = NativeMethods.IdenticalElements(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int NbCurve()
		{
			int result = NativeMethods.NbCurve(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int NbPnt()
		{
			int result = NativeMethods.NbPnt(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool HasNextCurve(int I)
		{
			bool result = NativeMethods.HasNextCurve(_NativeInstance, I);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool HasPreviousCurve(int I)
		{
			bool result = NativeMethods.HasPreviousCurve(_NativeInstance, I);
			GC.KeepAlive(this);
			return result;
		}
	}
}

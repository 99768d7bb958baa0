/*
 * Wraps a native IntAna_IntLinTorus. Perform hands a line and a torus to the native object, and
 * the other methods read the stored result. Each method keeps the wrapper alive until its native
 * call returns.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_IntLinTorus : LinTorusHandleBase
	{
		public unsafe IntAna_IntLinTorus(global::IntAna_IntLinTorus* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_IntLinTorus(global::IntAna_IntLinTorus* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_IntLinTorus* NativeInstance => _NativeInstance;

		public unsafe void Perform(gp_Lin L, gp_Torus T)
		{
			NativeMethods.Perform(_NativeInstance, L.NativeInstance, T.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe bool IsDone()
		{
			// Takes the first byte of the native object as the done flag; nonzero means true.
			bool result = *(byte*)_NativeInstance != 0;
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
		/// Index is forwarded to the native call without any check here.
		/// </summary>
		public unsafe double ParamOnLine(int Index)
		{
			double result = NativeMethods.ParamOnLine(_NativeInstance, Index);
			GC.KeepAlive(this);
			return result;
		}
	}
}

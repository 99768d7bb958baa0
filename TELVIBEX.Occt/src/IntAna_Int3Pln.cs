/*
 * Exposes the done and empty queries of a native IntAna_Int3Pln held by the base handle.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_Int3Pln : Int3PlnHandleBase
	{
		public unsafe IntAna_Int3Pln(global::IntAna_Int3Pln* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_Int3Pln(global::IntAna_Int3Pln* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_Int3Pln* NativeInstance => _NativeInstance;

		public unsafe bool IsDone()
		{
			// Reads the first byte of the native object as the done flag, nonzero meaning true;
			// the handle must be live, since after disposal the pointer is null.
			bool result = *(byte*)_NativeInstance != 0;
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool IsEmpty()
		{
			bool result = NativeMethods.IsEmpty(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}
}

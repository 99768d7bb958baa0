/*
 * Wraps a native BRepFill_ApproxSeewing pointer and reports its completion status through a native
 * call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public sealed unsafe class BRepFill_ApproxSeewing : ApproxSeewingHandleBase
	{
		/// <summary>
		/// Passes false for deleteOnFinalize. Use the two-argument constructor to choose.
		/// </summary>
		public BRepFill_ApproxSeewing(global::BRepFill_ApproxSeewing* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public BRepFill_ApproxSeewing(global::BRepFill_ApproxSeewing* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::BRepFill_ApproxSeewing* NativeInstance => _NativeInstance;

		/// <summary>
		/// Unlike BRepFill_AdvancedEvolved.IsDone, this asks the native side rather than reading a
		/// field directly.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDone()
		{
			bool result = Module1.ajbm(_NativeInstance);
			// Keeps this wrapper reachable until the native call above has finished using
			// _NativeInstance.
			GC.KeepAlive(this);
			return result;
		}
	}
}

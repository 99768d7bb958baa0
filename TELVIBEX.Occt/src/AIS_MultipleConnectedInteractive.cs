/*
 * Wraps a native multiple-connected interactive object, forwarding HasConnection to Module1.ajri
 * and DisconnectAll to Module1.ajrg with the stored native pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_MultipleConnectedInteractive : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_MultipleConnectedInteractive(global::AIS_MultipleConnectedInteractive* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		public new global::AIS_MultipleConnectedInteractive* NativeInstance
		{
			get
			{
				return (global::AIS_MultipleConnectedInteractive*)_NativeInstance;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool HasConnection()
		{
			// The result comes from native code on each call and is not cached on the managed
			// side, so a call after DisconnectAll reflects the new native state.
			bool __ret = Module1.ajri((global::AIS_MultipleConnectedInteractive*)_NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public void DisconnectAll()
		{
			Module1.ajrg((global::AIS_MultipleConnectedInteractive*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public static AIS_MultipleConnectedInteractive CreateDowncasted(global::AIS_MultipleConnectedInteractive* instance)
		{
			// Creates a new wrapper on each call without a null check, so one native object can
			// have several wrappers.
			return new AIS_MultipleConnectedInteractive(instance);
		}
	}
}

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_MultipleConnectedInteractive : AIS_InteractiveObject
	{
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
			// A plain forward to native code. GC.KeepAlive keeps the wrapper alive until the call
			// returns.
			bool __ret = Module1.ajri((global::AIS_MultipleConnectedInteractive*)_NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public void DisconnectAll()
		{
			Module1.ajrg((global::AIS_MultipleConnectedInteractive*)_NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Wraps the pointer without a null check.
		/// </summary>
		public static AIS_MultipleConnectedInteractive CreateDowncasted(global::AIS_MultipleConnectedInteractive* instance)
		{
			return new AIS_MultipleConnectedInteractive(instance);
		}
	}
}

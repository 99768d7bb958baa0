/*
 * Wraps a native manipulator entity owner and reads two int fields straight from it: Mode at
 * offset 24, cast to AIS_ManipulatorMode, and Index at offset 20. Neither read goes through a
 * native call, so both offsets must match the native layout, and an out-of-range mode value passes
 * through the cast unchanged.
 */
using System;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_ManipulatorOwner : SelectMgr_EntityOwner
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_ManipulatorOwner(global::AIS_ManipulatorOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
		{
		}

		public new global::AIS_ManipulatorOwner* NativeInstance
		{
			get
			{
				return (global::AIS_ManipulatorOwner*)_NativeInstance;
			}
		}

		public AIS_ManipulatorMode Mode()
		{
			AIS_ManipulatorMode __ret = (AIS_ManipulatorMode)(*(int*)((byte*)_NativeInstance + 24));
			GC.KeepAlive(this);
			return __ret;
		}

		public int Index()
		{
			int __ret = *(int*)((byte*)_NativeInstance + 20);
			GC.KeepAlive(this);
			return __ret;
		}

		public static AIS_ManipulatorOwner CreateDowncasted(global::AIS_ManipulatorOwner* instance)
		{
			return new AIS_ManipulatorOwner(instance);
		}
	}
}

/*
 * Wraps a native light-source entity owner: the constructor passes the pointer unchanged to the
 * SelectMgr_EntityOwner base, and NativeInstance casts it back to the derived native type.
 */
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_LightSourceOwner : SelectMgr_EntityOwner
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_LightSourceOwner(global::AIS_LightSourceOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
		{
		}

		public new global::AIS_LightSourceOwner* NativeInstance
		{
			get
			{
				return (global::AIS_LightSourceOwner*)_NativeInstance;
			}
		}

		public static AIS_LightSourceOwner CreateDowncasted(global::AIS_LightSourceOwner* instance)
		{
			return new AIS_LightSourceOwner(instance);
		}
	}
}

using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_Line : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_Line(global::AIS_Line* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		public new global::AIS_Line* NativeInstance
		{
			get
			{
				return (global::AIS_Line*)_NativeInstance;
			}
		}

		/// <summary>
		/// Wraps the pointer as given. Null is not rejected here.
		/// </summary>
		public static AIS_Line CreateDowncasted(global::AIS_Line* instance)
		{
			return new AIS_Line(instance);
		}
	}
}

using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_Line : AIS_InteractiveObject
	{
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

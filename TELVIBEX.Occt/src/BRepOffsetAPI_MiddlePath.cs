/*
 * Exposes only the typed native pointer of a middle-path builder; all other behaviour comes from
 * BRepBuilderAPI_MakeShape.
 */
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed class BRepOffsetAPI_MiddlePath : BRepBuilderAPI_MakeShape
	{
		public unsafe global::BRepOffsetAPI_MiddlePath* NativeInstance
		{
			get
			{
				return (global::BRepOffsetAPI_MiddlePath*)_NativeInstance;
			}
		}
	}
}

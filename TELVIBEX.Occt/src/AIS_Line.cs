/*
 * Wraps a native line presentation object. Its constructor, typed pointer and factory are all
 * internal, so only this assembly can create the wrapper or reach the native pointer.
 */
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_Line : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		internal unsafe AIS_Line(global::AIS_Line* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		internal new global::AIS_Line* NativeInstance
		{
			get
			{
				return (global::AIS_Line*)_NativeInstance;
			}
		}

		internal static AIS_Line CreateDowncasted(global::AIS_Line* instance)
		{
			return new AIS_Line(instance);
		}
	}
}

/*
 * Types a BRepFill_LocationLaw wrapper as BRepFill_ACRLaw; the pointer is stored through the base
 * class and NativeInstance casts it back.
 */
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class BRepFill_ACRLaw : BRepFill_LocationLaw
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe BRepFill_ACRLaw(global::BRepFill_ACRLaw* nativeInstance) : base((global::BRepFill_LocationLaw*)nativeInstance)
		{
		}

		public  global::BRepFill_ACRLaw* NativeInstance => (global::BRepFill_ACRLaw*)_NativeInstance;

		/// <summary>
		/// Makes no null check or type test, so the caller must already know the object is a
		/// BRepFill_ACRLaw.
		/// </summary>
		public static BRepFill_ACRLaw CreateDowncasted(global::BRepFill_ACRLaw* instance)
		{
			return new BRepFill_ACRLaw(instance);
		}
	}
}

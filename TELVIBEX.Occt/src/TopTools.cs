/*
 * Wraps a native TopTools object in a NativeToolsBase2 handle and forwards Dummy's argument
 * unchanged to the native Module1 function.
 */
using static global::Module1;
namespace TELVIBEX.Occt
{
	public sealed class TopTools : NativeToolsBase2
	{
		/// <summary>
		/// The ref overload passes false as the ownership flag, while the pointer overload passes
		/// true.
		/// </summary>
		public unsafe TopTools(ref global::TopTools nativeInstance) : base((global::TopTools*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}

		public unsafe TopTools(global::TopTools* nativeInstance) : base(nativeInstance, true)
		{
		}

		public unsafe global::TopTools* NativeInstance
		{
			get { return _NativeInstance; }
		}

		public static void Dummy(int I)
		{
			Module1.TopTools_Dummy(I);
		}
	}
}

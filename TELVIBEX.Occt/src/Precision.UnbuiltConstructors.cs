/*
 * Exposes a native Precision pointer. The one-argument constructor borrows it, and the other lets
 * the caller choose ownership.
 */
namespace TELVIBEX.Occt
{
	public sealed class Precision : PrecisionHandleBase
	{
		public unsafe Precision(global::Precision* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe Precision(global::Precision* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::Precision* NativeInstance => _NativeInstance;
	}
}

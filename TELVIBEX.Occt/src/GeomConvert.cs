/*
 * Exposes a native GeomConvert pointer as a typed property, while ConvertBase handles ownership,
 * equality and disposal.
 */
namespace TELVIBEX.Occt;

public sealed class GeomConvert : ConvertBase
{
	/// <summary>
	/// Borrowing constructor: the native object is never freed by this wrapper.
	/// </summary>
	public unsafe GeomConvert(global::GeomConvert* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public unsafe GeomConvert(global::GeomConvert* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe global::GeomConvert* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}
}

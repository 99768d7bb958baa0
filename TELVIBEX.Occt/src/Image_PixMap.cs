namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed view of a native pixel map, as handed to image comparison and view dumps.
    /// </summary>
    public unsafe partial class Image_PixMap : Standard_Transient
    {
		internal unsafe Image_PixMap(global::Image_PixMap* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}

		internal unsafe new global::Image_PixMap* NativeInstance {
			get {
				return (global::Image_PixMap*) _NativeInstance;
			}
		}
    }
}

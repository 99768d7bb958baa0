namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper over the native pixel buffer of an image (a NCollection_Buffer), as
    /// NCollection_Buffer.CreateDowncasted hands it out.
    /// </summary>
    public sealed unsafe partial class Image_PixMapData : NCollection_Buffer
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public Image_PixMapData(global::Image_PixMapData* nativeInstance) : base((global::NCollection_Buffer*)nativeInstance)
        {
        }

        public new global::Image_PixMapData* NativeInstance => (global::Image_PixMapData*)_NativeInstance;

        /// <summary>
        /// Always builds a plain Image_PixMapData wrapper; no subtype test is made.
        /// </summary>
        public static Image_PixMapData CreateDowncasted(global::Image_PixMapData* instance)
        {
            return new Image_PixMapData(instance);
        }
    }
}

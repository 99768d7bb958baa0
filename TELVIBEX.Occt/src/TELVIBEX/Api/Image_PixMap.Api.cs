using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public unsafe partial class Image_PixMap
    {
        /// <summary>
        /// True when the first row in memory is the top row of the image.
        /// </summary>
        public bool IsTopDown()
        {
            bool result = Module1.Image_PixMap_IsTopDown((global::Image_PixMap*)_NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }
    }
}

/// <summary>
/// The native pixel map's inline accessors, as PixMapHelper calls them on the native object.
/// </summary>
internal unsafe partial struct Image_PixMap
{
    private Image_PixMap* Self => (Image_PixMap*)Unsafe.AsPointer(ref this);

    public Image_Format Format() => Module1.Image_PixMap_Format(Self);

    public uint Width() => Module1.Image_PixMap_Width(Self);

    public uint Height() => Module1.Image_PixMap_Height(Self);

    public uint SizePixelBytes() => Module1.Image_PixMap_SizePixelBytes(Self);

    /// <summary>
    /// Bytes of padding after the pixels of each row.
    /// </summary>
    public uint RowExtra() => Module1.Image_PixMap_RowExtra(Self);

    public byte* ChangeFirstPixel() => Module1.Image_PixMap_ChangeData(Self);
}

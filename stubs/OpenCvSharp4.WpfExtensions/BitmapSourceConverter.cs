// Replacement for the OpenCvSharp4.WpfExtensions package, which no package registry serves: copies a Mat's
// pixels into a frozen WPF BitmapSource of the matching pixel format.
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    /// <summary>A BitmapSource holding a copy of the Mat's pixels (8-bit gray/BGR/BGRA, 16-bit gray, float gray).</summary>
    public static BitmapSource ToBitmapSource(this Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);
        if (src.Empty())
            throw new ArgumentException("The Mat is empty.", nameof(src));
        PixelFormat format = PixelFormatOf(src.Type());
        int width = src.Cols;
        int height = src.Rows;
        int rowBytes = width * (int)src.ElemSize();
        int stride = (rowBytes + 3) & ~3;
        byte[] pixels = new byte[stride * height];
        long step = src.Step();
        IntPtr data = src.Data;
        for (int y = 0; y < height; y++)
            Marshal.Copy(IntPtr.Add(data, checked((int)(y * step))), pixels, y * stride, rowBytes);
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, format, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    private static PixelFormat PixelFormatOf(MatType type)
    {
        if (type == MatType.CV_8UC1) return PixelFormats.Gray8;
        if (type == MatType.CV_8UC3) return PixelFormats.Bgr24;
        if (type == MatType.CV_8UC4) return PixelFormats.Bgra32;
        if (type == MatType.CV_16UC1) return PixelFormats.Gray16;
        if (type == MatType.CV_32FC1) return PixelFormats.Gray32Float;
        throw new ArgumentException($"Mat type {type} has no WPF pixel format.", nameof(type));
    }
}

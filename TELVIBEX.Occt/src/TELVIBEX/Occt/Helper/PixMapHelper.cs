/*
 * Copies a native Image_PixMap into a new GDI+ Bitmap, reading its pixel format, size and row
 * layout through the native pointer. ConvertToBitmap picks where blue, green, red and alpha sit in
 * each source pixel, locks the bitmap for writing, and copies pixel by pixel, reversing row order
 * when the source is stored bottom-up. _ValidateByteBuffer is a separate size check for a managed
 * buffer of 3- or 4-byte pixels. A null or disposed pixmap, or an unsupported format, gives null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TELVIBEX.Occt.Helper
{
    public partial class PixMapHelper
    {
        // Checks if a byte array is valid, contains the entire image, and matches the pixel size
        private static bool _ValidateByteBuffer(byte[] byteArray, int height, int width, int pixelSize)
        {
            // A null buffer or a non-positive dimension fails before any size arithmetic.
            if ((null != byteArray) && (0 < height) && (0 < width))
            {
                switch (pixelSize)
                {
                // Only 3- and 4-byte pixels are accepted; any other pixelSize falls out of the
                // switch and returns false.
                case 0x3: // Fall through
                case 0x4:
                    // The size is computed in long so large dimensions do not wrap; e.g. height 2,
                    // width 3 and pixelSize 4 give k = 24, and any buffer of 24 bytes or more
                    // passes.
                    long k = (long)height * (long)width * pixelSize;
                    // k - 1 < 0x7FFFFFFF caps k at int.MaxValue bytes; the buffer may be longer
                    // than k but never shorter.
                    if (((k-1) < 0x7FFFFFFF) && (byteArray.LongLength >= k))
                    {
                        return true; // A valid pixmap
                    }
                    break; // Not a valid pixmap
                }
            }
            return false; // Not a valid pixmap
        }

        // Function that converts an Image_PixMap to a .NET Bitmap
        public static unsafe Bitmap ConvertToBitmap(Image_PixMap pixMap)
        {
            if ((null != pixMap) && !pixMap.IsDisposed())
            {
                // Every read below goes through this raw pointer, so the disposed check above
                // holds only for the moment of entry.
                global::Image_PixMap* nativePixMap = (global::Image_PixMap*)pixMap.NativeInstance;

                // Select pixel format
                int blueOffset = 0;
                int greenOffset = 0;
                int redOffset = 0;

                // Offsets give each channel's byte position inside one source pixel and
                // deltaOffset the alpha byte; GDI+ lays out 24bpp and 32bppArgb pixels as B, G, R
                // (, A) in memory, so the loop always writes in that order.
                int deltaOffset;
                PixelFormat nativePixelFormat;

                // Valid pixel types: Rgb8, Rgb32, Rgba8, Bgr8, Bgra8
                switch (nativePixMap->Format())
                {
                case global::Image_Format.Image_Format_BGR:
                    blueOffset = 0;
                    greenOffset = 1;
                    redOffset = 2;
                    deltaOffset = 0;
                    nativePixelFormat = PixelFormat.Format24bppRgb;
                    break;
                case global::Image_Format.Image_Format_RGB:
                    blueOffset = 2;
                    greenOffset = 1;
                    redOffset = 0;
                    deltaOffset = 0;
                    nativePixelFormat = PixelFormat.Format24bppRgb;
                    break;
                // RGB32 has a fourth byte but maps to 24bpp, so its deltaOffset is never read; the
                // loop still steps by the full source pixel size.
                case global::Image_Format.Image_Format_RGB32:
                    blueOffset = 2;
                    greenOffset = 1;
                    redOffset = 0;
                    deltaOffset = 3;
                    nativePixelFormat = PixelFormat.Format24bppRgb;
                    break;
                // BGRA and RGBA keep alpha at byte 3 and map to 32bppArgb, the only format that
                // writes a fourth destination byte.
                case global::Image_Format.Image_Format_BGRA:
                    blueOffset = 0;
                    greenOffset = 1;
                    redOffset = 2;
                    deltaOffset = 3;
                    nativePixelFormat = PixelFormat.Format32bppArgb;
                    break;
                case global::Image_Format.Image_Format_RGBA:
                    blueOffset = 2;
                    greenOffset = 1;
                    redOffset = 0;
                    deltaOffset = 3;
                    nativePixelFormat = PixelFormat.Format32bppArgb;
                    break;
                default:
                    // Any other native format returns before a bitmap is allocated.
                    return null; // Invalid pixel type
                }
                
                int nativeWidth = (int)nativePixMap->Width();
                int nativeHeight = (int)nativePixMap->Height();
                
                // Allocate a .NET managed bitmap image
                var nativeBitmap = new Bitmap(nativeWidth, nativeHeight, nativePixelFormat);
                
                // Use Bitmap::LockBits to access it in a managed buffer
                Rectangle area = new Rectangle(0, 0, nativeWidth, nativeHeight);
                // WriteOnly lock; Scan0 is the start of the first destination row.
                BitmapData bitmapData = nativeBitmap.LockBits(area, ImageLockMode.WriteOnly, nativePixelFormat);
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                void* unmanagedBitmapBuffer = ptrFirstPixel.ToPointer(); // Ptr to managed buffer
                
                bool topDown = pixMap.IsTopDown();
                if (!topDown)
                {
                    // For a bottom-up source the stride is made negative so that successive source
                    // rows are written upward from the last destination row.
                    bitmapData.Stride = -bitmapData.Stride;
                }
                if (bitmapData.Stride < 0)
                {
                    // Calculate the new pointer to the first byte in the buffer
                    int delta = (1 - nativeBitmap.Height);
                    // With stride S negated, -S * (1 - height) = S * (height - 1) moves the base
                    // to the last row; e.g. height 4 and stride 12 give delta -3 and an offset of
                    // 36 bytes.
                    unmanagedBitmapBuffer = (void*)( bitmapData.Stride * delta + (nint)unmanagedBitmapBuffer);
                }

                // The source cursor starts at the first stored pixel and only moves forward
                // through the whole copy.
                byte* bufferCurrent = nativePixMap->ChangeFirstPixel();
                
                // Populate the bitmap from srcPixmap
                for (int y = 0; y < nativeHeight; y++)
                {
                    // The destination row pointer is recomputed from the base each row, so bitmap
                    // row padding is skipped and a negative stride walks the rows backwards.
                    byte* udPixel = bitmapData.Stride * y + (byte*)unmanagedBitmapBuffer;
                    for (int x = 0; x < nativeWidth; x++)
                    {
                        byte* pBluePixel = bufferCurrent + blueOffset;
                        byte* pGreenPixel = bufferCurrent + greenOffset;
                        byte* pRedPixel = bufferCurrent + redOffset;

                        *udPixel++ = *pBluePixel;
                        *udPixel++ = *pGreenPixel;
                        *udPixel++ = *pRedPixel;
                        // Only 32bppArgb writes alpha; 24bpp destinations get exactly three bytes
                        // per pixel.
                        if (nativePixelFormat == PixelFormat.Format32bppArgb)
                        {
                            // Has alpha
                            byte* pAlphaPixel = bufferCurrent + deltaOffset;
                            *udPixel++ = *pAlphaPixel;
                        }

                        // Advance to next pixel...
                        bufferCurrent += (int)nativePixMap->SizePixelBytes();
                    }
                    // Skips any padding bytes at the end of the source row before the next row
                    // begins.
                    bufferCurrent += (int)nativePixMap->RowExtra();
                }

                // Free bits
                nativeBitmap.UnlockBits(bitmapData);

                // The caller owns the returned Bitmap and must dispose it.
                return nativeBitmap;
            }

            return null; // srcPixmap was null or it was disposed

        }
    }
}

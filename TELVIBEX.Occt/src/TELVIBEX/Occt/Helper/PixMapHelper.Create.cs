/*
 * Builds a kernel pixel map from a managed byte buffer. After validation, the pixel size picks the
 * format and a native map is allocated zero-filled and marked top-down. The rows are then copied
 * one at a time so that the map's own row padding is respected.
 */
using System;

namespace TELVIBEX.Occt.Helper
{
    public partial class PixMapHelper
    {
        /// <summary>
        /// Copies top-down rows of 3-byte BGR or 4-byte BGRA pixels into a new kernel pixel map.
        /// An invalid buffer (see _ValidateByteBuffer) gives null.
        /// </summary>
        public static unsafe Image_PixMap CreateFromBytes(byte[] byteArray, int height, int width, int pixelSize)
        {
            if (!_ValidateByteBuffer(byteArray, height, width, pixelSize)) return null;

            global::Image_Format format = 3 == pixelSize ? global::Image_Format.Image_Format_BGR : global::Image_Format.Image_Format_BGRA;
            global::Image_PixMap* nativePixMap = global::Module1.Image_PixMap_Ctor();
            var pixMap = new Image_PixMap(nativePixMap);
            if (!global::Module1.Image_PixMap_InitZero(nativePixMap, format, (uint)width, (uint)height))
            {
                pixMap.Dispose();
                return null;
            }
            global::Module1.Image_PixMap_SetTopDown(nativePixMap, true);

            int rowLength = width * pixelSize;
            // Native rows may be padded past the pixel data, so one block copy would shear the
            // image: width 10 in BGR gives rowLength 30, and a RowExtra of 2 gives a target stride
            // of 32.
            int rowStride = rowLength + (int)nativePixMap->RowExtra();
            byte* target = nativePixMap->ChangeFirstPixel();
            fixed (byte* source = byteArray)
            {
                for (int y = 0; y < height; y++)
                    Buffer.MemoryCopy(source + (long)y * rowLength, target + (long)y * rowStride, rowLength, rowLength);
            }
            return pixMap;
        }
    }
}

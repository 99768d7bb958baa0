namespace TELVIBEX.Core.Shapes;

public partial class ImageGeneratedShape
{
    /// <summary>
    /// Ordered dithering with the 8×8 Bayer tile: each pixel is compared with its tile entry e as
    /// 4e + 2 (the same scale the point generation uses), moved by the threshold's distance from
    /// 128, so flat grey becomes a fixed pattern whose dot share follows the grey level. Pixels
    /// below their threshold become black (0), the others white (255).
    /// </summary>
    private void _ApplyOrderedBayer8x8(byte[] pixels, int w, int h, int threshold)
    {
        int shift = threshold - 128;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int cellThreshold = (Bayer8x8[((y & 7) << 3) | (x & 7)] << 2) + 2 + shift;
                pixels[row + x] = pixels[row + x] < cellThreshold ? (byte)0 : (byte)255;
            }
        }
    }
}

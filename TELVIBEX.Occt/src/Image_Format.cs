/*
 * Pixel formats are numbered 1 to 19, with 0 kept for UNKNOWN, so a default-initialized value is
 * UNKNOWN.
 */
namespace TELVIBEX.Occt;

public enum Image_Format : int
{
    UNKNOWN = 0,
    Gray = 1,
    Alpha = 2,
    RGB = 3,
    BGR = 4,
    RGB32 = 5,
    BGR32 = 6,
    RGBA = 7,
    BGRA = 8,
    GrayF = 9,
    AlphaF = 10,
    RGF = 11,
    RGBF = 12,
    BGRF = 13,
    RGBAF = 14,
    BGRAF = 15,
    GrayF_half = 16,
    RGF_half = 17,
    RGBAF_half = 18,
    Gray16 = 19,
}

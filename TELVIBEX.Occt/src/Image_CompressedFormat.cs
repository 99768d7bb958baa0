/*
 * Compressed format codes: UNKNOWN is 0, and the others run from 20 to 23.
 */
namespace TELVIBEX.Occt;

public enum Image_CompressedFormat : int
{
    UNKNOWN = 0,
    RGB_S3TC_DXT1 = 20,
    RGBA_S3TC_DXT1 = 21,
    RGBA_S3TC_DXT3 = 22,
    RGBA_S3TC_DXT5 = 23,
}

/*
 * Three int-backed texture filters numbered 0 to 2, with NEAREST at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfTextureFilter : int
    {
        NEAREST = 0,
        BILINEAR = 1,
        TRILINEAR = 2,
    }
}

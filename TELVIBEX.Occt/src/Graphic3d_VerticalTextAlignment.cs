/*
 * Four int-backed vertical alignments numbered 0 to 3, with BOTTOM at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_VerticalTextAlignment : int
    {
        BOTTOM = 0,
        CENTER = 1,
        TOP = 2,
        TOPFIRSTLINE = 3,
    }
}

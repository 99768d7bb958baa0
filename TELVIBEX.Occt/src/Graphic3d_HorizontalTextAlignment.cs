/*
 * Three int-backed horizontal alignments numbered 0 to 2, with LEFT at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_HorizontalTextAlignment : int
    {
        LEFT = 0,
        CENTER = 1,
        RIGHT = 2,
    }
}

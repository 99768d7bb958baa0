/*
 * Four int-backed aspect kinds numbered 0 to 3, with ASPECT_LINE at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_GroupAspect : int
    {
        ASPECT_LINE = 0,
        ASPECT_TEXT = 1,
        ASPECT_MARKER = 2,
        ASPECT_FILL_AREA = 3,
    }
}

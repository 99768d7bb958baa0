/*
 * Three int-backed transparency methods numbered 0 to 2, with BLEND_UNORDERED as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_RenderTransparentMethod : int
    {
        BLEND_UNORDERED = 0,
        BLEND_OIT = 1,
        DEPTH_PEELING_OIT = 2,
    }
}

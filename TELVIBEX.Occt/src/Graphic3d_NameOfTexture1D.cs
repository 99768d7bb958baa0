/*
 * Two int-backed 1D texture names, with NOT_1D_UNKNOWN at 1.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_NameOfTexture1D : int
    {
        NOT_1D_ELEVATION = 0,
        NOT_1D_UNKNOWN = 1,
    }
}

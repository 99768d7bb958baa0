/*
 * Six int-backed cube map sides numbered 0 to 5, alternating positive and negative along X, Y and
 * Z.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_CubeMapSide : int
    {
        POS_X = 0,
        NEG_X = 1,
        POS_Y = 2,
        NEG_Y = 3,
        POS_Z = 4,
        NEG_Z = 5,
    }
}

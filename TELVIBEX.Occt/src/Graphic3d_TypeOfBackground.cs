/*
 * Int-backed background kinds; NONE is -1, so the zero default is GRADIENT.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfBackground : int
    {
        NONE = 0 - 1,
        GRADIENT = 0,
        TEXTURE = 1,
        CUBEMAP = 2,
    }
}

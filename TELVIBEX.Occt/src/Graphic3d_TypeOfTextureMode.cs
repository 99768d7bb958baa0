/*
 * Five int-backed texture modes numbered 0 to 4, with OBJECT at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfTextureMode : int
    {
        OBJECT = 0,
        SPHERE = 1,
        EYE = 2,
        MANUAL = 3,
        SPRITE = 4,
    }
}

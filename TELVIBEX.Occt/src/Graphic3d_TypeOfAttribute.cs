/*
 * Five int-backed attribute kinds numbered 0 to 4, with POS at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfAttribute : int
    {
        POS = 0,
        NORM = 1,
        UV = 2,
        COLOR = 3,
        CUSTOM = 4,
    }
}

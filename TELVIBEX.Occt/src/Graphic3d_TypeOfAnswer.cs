/*
 * Three int-backed answers numbered 0 to 2; YES, not NO, is the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfAnswer : int
    {
        YES = 0,
        NO = 1,
        COMPUTE = 2,
    }
}

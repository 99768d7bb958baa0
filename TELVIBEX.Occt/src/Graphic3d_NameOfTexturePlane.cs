/*
 * Four int-backed texture planes numbered 0 to 3, with UNKNOWN at 3.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_NameOfTexturePlane : int
    {
        XY = 0,
        YZ = 1,
        ZX = 2,
        UNKNOWN = 3,
    }
}

/*
 * Four int-backed reflection components numbered 0 to 3, with AMBIENT at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfReflection : int
    {
        AMBIENT = 0,
        DIFFUSE = 1,
        SPECULAR = 2,
        EMISSION = 3,
    }
}

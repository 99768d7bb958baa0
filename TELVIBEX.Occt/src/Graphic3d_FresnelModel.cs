/*
 * Four int-backed Fresnel models numbered 0 to 3, with SCHLICK at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_FresnelModel : int
    {
        SCHLICK = 0,
        CONSTANT = 1,
        CONDUCTOR = 2,
        DIELECTRIC = 3,
    }
}

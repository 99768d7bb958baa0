/*
 * Four int-backed light kinds numbered 0 to 3, each listed under three names, so Spot, SPOT and
 * V3d_SPOT are all 3.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfLightSource : int
    {
        Ambient = 0,
        Directional = 1,
        Positional = 2,
        Spot = 3,
        AMBIENT = 0,
        DIRECTIONAL = 1,
        POSITIONAL = 2,
        SPOT = 3,
        V3d_AMBIENT = 0,
        V3d_DIRECTIONAL = 1,
        V3d_POSITIONAL = 2,
        V3d_SPOT = 3,
    }
}

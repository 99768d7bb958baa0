/*
 * Two int-backed modes: RASTERIZATION at zero and RAYTRACING at one.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_RenderingMode : int
    {
        RASTERIZATION = 0,
        RAYTRACING = 1,
    }
}

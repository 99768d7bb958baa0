/*
 * Two int-backed visualization kinds: WIREFRAME at zero and SHADING at one.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfVisualization : int
    {
        WIREFRAME = 0,
        SHADING = 1,
    }
}

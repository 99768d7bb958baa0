/*
 * Two visualization modes: WIREFRAME is 0 and ZBUFFER is 1.
 */
namespace TELVIBEX.Occt;

public enum V3d_TypeOfVisualization : int
{
    WIREFRAME,
    ZBUFFER,
}

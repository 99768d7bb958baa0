/*
 * Vertex draw modes Isolated, All and Inherited, numbered 0 to 2.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_VertexDrawMode : int
{
    Isolated,
    All,
    Inherited,
}

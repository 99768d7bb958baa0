/*
 * Projection types: ORTHOGRAPHIC is 0 and PERSPECTIVE is 1.
 */
namespace TELVIBEX.Occt;

public enum V3d_TypeOfView : int
{
    ORTHOGRAPHIC,
    PERSPECTIVE,
}

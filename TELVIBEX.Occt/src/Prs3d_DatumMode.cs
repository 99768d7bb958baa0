/*
 * Two datum modes: WireFrame is 0 and Shaded is 1.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DatumMode : int
{
    WireFrame,
    Shaded,
}

/*
 * Two int-backed connection kinds: ANCESTOR at zero and DESCENDANT at one.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfConnection : int
    {
        ANCESTOR = 0,
        DESCENDANT = 1,
    }
}

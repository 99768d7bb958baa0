/*
 * Four int-backed element kinds numbered 0 to 3, with Node at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Extrema_ElementType : int
    {
        Node = 0,
        UIsoEdge = 1,
        VIsoEdge = 2,
        Face = 3,
    }
}

/*
 * Three int-backed join kinds numbered 0 to 2, with Arc as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum GeomAbs_JoinType : int
    {
        Arc = 0,
        Tangent = 1,
        Intersection = 2,            
    }
}

/*
 * Four int-backed knot distribution kinds numbered 0 to 3, with NonUniform at zero.
 */
namespace TELVIBEX.Occt
{
    public enum GeomAbs_BSplKnotDistribution : int
    {
        NonUniform = 0,
        Uniform = 1,
        QuasiUniform = 2,
        PiecewiseBezier = 3,          
    }
}

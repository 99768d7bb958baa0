/*
 * Two int-backed knot distribution kinds: NonUniform at zero and Uniform at one.
 */
namespace TELVIBEX.Occt
{
    public enum BSplCLib_KnotDistribution : int
    {
        NonUniform = 0,
        Uniform = 1,
    }
}

/*
 * Nine int-backed normal status codes numbered 0 to 8; the zero default is Singular, not Defined,
 * which is 1.
 */
namespace TELVIBEX.Occt
{
    public enum CSLib_NormalStatus : int
    {
        Singular = 0,
        Defined = 1,
        InfinityOfSolutions = 2,
        D1NuIsNull = 3,
        D1NvIsNull = 4,
        D1NIsNull = 5,
        D1NuNvRatioIsNull = 6,
        D1NvNuRatioIsNull = 7,
        D1NuIsParallelD1Nv = 8,
    }
}

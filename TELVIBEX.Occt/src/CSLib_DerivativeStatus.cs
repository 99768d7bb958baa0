/*
 * Seven int-backed derivative status codes numbered 0 to 6, with Done as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum CSLib_DerivativeStatus : int
    {
        Done = 0,
        D1uIsNull = 1,
        D1vIsNull = 2,
        D1IsNull = 3,
        D1uD1vRatioIsNull = 4,
        D1vD1uRatioIsNull = 5,
        D1uIsParallelD1v = 6,
    }
}

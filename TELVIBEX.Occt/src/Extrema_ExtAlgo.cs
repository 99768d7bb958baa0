/*
 * Two int-backed algorithm choices: Grad at zero and Tree at one.
 */
namespace TELVIBEX.Occt
{
    public enum Extrema_ExtAlgo : int
    {
        /// <summary>Grad</summary>
        Grad = 0,
        /// <summary>Tree</summary>
        Tree = 1,             
    }
}

namespace TELVIBEX.Occt
{
    public enum Extrema_ExtFlag : int
    {
        /// <summary>Search Minimum only</summary>
        MIN = 0,
        /// <summary>Search Maximum only</summary>
        MAX = 1,
        /// <summary>
        /// The value 2 is not MIN | MAX, which evaluates to 1. These members are not flags.
        /// </summary>
        MINMAX = 2,             
    }
}

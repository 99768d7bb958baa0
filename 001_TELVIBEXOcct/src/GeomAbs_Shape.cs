namespace TELVIBEX.Occt
{
    /// <summary>
    /// Values rise with continuity, with the geometric kinds interleaved: G1 (1) is below C1 (2),
    /// G2 (3) is below C2 (4), and CN is highest at 6.
    /// </summary>
    public enum GeomAbs_Shape : int
    {
        /// <summary>
        /// the curve or surface only guarantees geometric continuity at every point
        /// </summary>
        C0 = 0,
        G1 = 1,
        C1 = 2,
        G2 = 3,
        C2 = 4,
        C3 = 5,
        CN = 6,            
    }
}

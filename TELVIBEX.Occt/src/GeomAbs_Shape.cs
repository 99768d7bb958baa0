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

        // The same values under the kernel's prefixed names, which callers also use.
        GeomAbs_C0 = C0,
        GeomAbs_G1 = G1,
        GeomAbs_C1 = C1,
        GeomAbs_G2 = G2,
        GeomAbs_C2 = C2,
        GeomAbs_C3 = C3,
        GeomAbs_CN = CN,
    }
}

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Timer indices run from 0 to 4. ElapsedFrame and CpuFrame differ in what their frame span
    /// includes.
    /// </summary>
    public enum Graphic3d_FrameStatsTimer : int
    {
        /// <summary>This metrics includes present (swap) operation.</summary>
        ElapsedFrame = 0,
        /// <summary>This metrics does not include present (swap) and buffer dump operations.</summary>
        CpuFrame = 1,
        CpuCulling = 2,
        CpuPicking = 3,
        CpuDynamics = 4,
    }
}

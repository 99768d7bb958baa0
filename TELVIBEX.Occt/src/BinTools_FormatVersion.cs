/*
 * Int-backed format versions 1 to 4, with CURRENT sharing value 4; no member is zero.
 */
namespace TELVIBEX.Occt
{
    public enum BinTools_FormatVersion : int
    {
        VERSION_1 = 1,
        VERSION_2 = 2,
        VERSION_3 = 3,
        VERSION_4 = 4,
        /// <summary>Current version</summary>
        CURRENT = 4,
    }
}

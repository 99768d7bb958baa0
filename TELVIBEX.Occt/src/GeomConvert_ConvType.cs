/*
 * Three int-backed conversion choices numbered 0 to 2, with Target at zero.
 */
namespace TELVIBEX.Occt
{
    public enum GeomConvert_ConvType : int
    {
        Target = 0,
        Simplest = 1,
        MinGap = 2,          
    }
}

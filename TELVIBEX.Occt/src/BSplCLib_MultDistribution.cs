/*
 * Three int-backed multiplicity distribution kinds numbered 0 to 2, with NonConstant at zero.
 */
namespace TELVIBEX.Occt
{
    public enum BSplCLib_MultDistribution : int
    {
        NonConstant = 0,
        Constant = 1,
        QuasiConstant = 2,
    }
}

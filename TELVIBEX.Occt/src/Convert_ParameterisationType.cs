/*
 * Eight int-backed parameterisation kinds numbered 0 to 7; the first five, 0 to 4, are the
 * TgtThetaOver2 variants.
 */
namespace TELVIBEX.Occt
{
    public enum Convert_ParameterisationType : int
    {
        TgtThetaOver2 = 0,
        TgtThetaOver2_1 = 1,
        TgtThetaOver2_2 = 2,
        TgtThetaOver2_3 = 3,
        TgtThetaOver2_4 = 4,
        QuasiAngular = 5,
        RationalC1 = 6,
        Polynomial = 7,               
    }
}

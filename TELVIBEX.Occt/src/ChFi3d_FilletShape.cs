/*
 * Three int-backed fillet shape kinds numbered 0 to 2, with Rational at zero.
 */
namespace TELVIBEX.Occt
{
    public enum ChFi3d_FilletShape : int
    {
        Rational = 0,
        QuasiAngular = 1,
        Polynomial = 2,               
    }
}

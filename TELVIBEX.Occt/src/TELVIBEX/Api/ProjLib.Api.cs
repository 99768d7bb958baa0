namespace TELVIBEX.Occt
{
    public sealed partial class ProjLib
    {
        /// <summary>
        /// The parameters (u, v) on the plane of the orthogonal projection of P.
        /// </summary>
        public static Pnt2d Project(Pln Pl, Pnt P) => Pl.Parameters(P);
    }
}

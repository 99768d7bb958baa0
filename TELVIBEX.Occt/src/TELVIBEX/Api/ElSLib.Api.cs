namespace TELVIBEX.Occt
{
    public sealed partial class ElSLib
    {
        /// <summary>
        /// The point of parameters (U, V) on the plane.
        /// </summary>
        public static Pnt Value(double U, double V, Pln Pl) => Pl.Value(new Pnt2d(U, V));
    }
}

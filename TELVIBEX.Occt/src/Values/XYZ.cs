/*
 * Holds three coordinates as a plain value with component-wise addition, subtraction and scaling,
 * plus dot product, cross product and length; each operation returns a new XYZ and leaves its
 * operands unchanged.
 */
namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Three coordinates, laid out as the native gp_XYZ (three doubles, 24 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XYZ
    {
        public double X;
        public double Y;
        public double Z;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero => new XYZ(0, 0, 0);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);

        internal double Dot(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;

        /// <summary>
        /// Right-handed cross product: the X axis (1,0,0) crossed with the Y axis (0,1,0) gives
        /// (0,0,1).
        /// </summary>
        internal XYZ Crossed(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        internal double Modulus() => System.Math.Sqrt(X * X + Y * Y + Z * Z);
    }
}

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A unit vector in the plane, laid out as the native gp_Dir2d (two doubles, 16 bytes).
    /// Construction normalises; a null vector throws.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Dir2d
    {
        public double X;
        public double Y;

        public Dir2d(double x, double y)
        {
            double m = Math.Sqrt(x * x + y * y);
            if (m == 0)
                throw new InvalidOperationException("Dir2d: null vector");
            X = x / m;
            Y = y / m;
        }

        public Dir2d(Vec2d v) : this(v.X, v.Y)
        {
        }

        public static Dir2d DX => new Dir2d(1, 0);

        public static Dir2d DY => new Dir2d(0, 1);

        /// <summary>The signed angle from this direction to o, in (-PI, PI].</summary>
        public double Angle(Dir2d o) => Math.Atan2(X * o.Y - Y * o.X, X * o.X + Y * o.Y);
    }
}

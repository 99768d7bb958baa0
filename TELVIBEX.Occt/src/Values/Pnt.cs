namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A point in space, laid out as the native gp_Pnt (three doubles, 24 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pnt
    {
        public double X;
        public double Y;
        public double Z;

        public Pnt(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Copies a native gp_Pnt (three doubles).
        /// </summary>
        internal unsafe Pnt(void* nativePnt)
        {
            this = *(Pnt*)nativePnt;
        }

        public Pnt(XYZ coord)
        {
            X = coord.X;
            Y = coord.Y;
            Z = coord.Z;
        }

        public static Pnt Origin => new Pnt(0, 0, 0);

        public XYZ Coord => new XYZ(X, Y, Z);

        public Vec ToVec() => new Vec(X, Y, Z);

        public double Distance(Pnt other) => Math.Sqrt(SquareDistance(other));

        public double SquareDistance(Pnt other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public bool IsEqual(Pnt other, double linearTolerance) => Distance(other) <= linearTolerance;

        /// <summary>True when no coordinate is infinite or NaN.</summary>
        public bool Finite() => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

        /// <summary>The point with each coordinate rounded to 0.001 (a micrometre in the model's millimetres).</summary>
        public Pnt Rounded() => new Pnt(Math.Round(X, 3), Math.Round(Y, 3), Math.Round(Z, 3));

        public void Translate(Vec v)
        {
            X += v.X;
            Y += v.Y;
            Z += v.Z;
        }

        public Pnt Translated(Vec v) => new Pnt(X + v.X, Y + v.Y, Z + v.Z);

        public void Transform(Trsf t) => this = new Pnt(t.Apply(Coord));

        public Pnt Transformed(Trsf t) => new Pnt(t.Apply(Coord));
    }
}

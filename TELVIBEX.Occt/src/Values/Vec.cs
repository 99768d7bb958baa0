namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A vector in space, laid out as the native gp_Vec (three doubles, 24 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vec
    {
        public double X;
        public double Y;
        public double Z;

        public Vec(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec(XYZ coord)
        {
            X = coord.X;
            Y = coord.Y;
            Z = coord.Z;
        }

        /// <summary>The vector from p1 to p2.</summary>
        public Vec(Pnt p1, Pnt p2)
        {
            X = p2.X - p1.X;
            Y = p2.Y - p1.Y;
            Z = p2.Z - p1.Z;
        }

        public static Vec Zero => new Vec(0, 0, 0);

        public XYZ Coord => new XYZ(X, Y, Z);

        public XYZ ToXYZ() => Coord;

        public Dir ToDir() => new Dir(X, Y, Z);

        public Pnt ToPnt() => new Pnt(X, Y, Z);

        public double Magnitude() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double SquareMagnitude() => X * X + Y * Y + Z * Z;

        public double Dot(Vec o) => X * o.X + Y * o.Y + Z * o.Z;

        public Vec Crossed(Vec o) => new Vec(Coord.Crossed(o.Coord));

        public Vec Added(Vec o) => new Vec(X + o.X, Y + o.Y, Z + o.Z);

        public Vec Subtracted(Vec o) => new Vec(X - o.X, Y - o.Y, Z - o.Z);

        public Vec Multiplied(double s) => new Vec(X * s, Y * s, Z * s);

        public Vec Scaled(double s) => Multiplied(s);

        public void Scale(double s) => this = Multiplied(s);

        public Vec Reversed() => new Vec(-X, -Y, -Z);

        /// <summary>The unit vector along this one; a null vector has no direction and throws.</summary>
        public Vec Normalized()
        {
            double m = Magnitude();
            if (m == 0)
                throw new InvalidOperationException("Vec.Normalized: null vector");
            return Multiplied(1 / m);
        }

        /// <summary>The angle between the two vectors in [0, PI].</summary>
        public double Angle(Vec o)
        {
            if (Magnitude() == 0 || o.Magnitude() == 0)
                throw new InvalidOperationException("Vec.Angle: null vector");
            return Math.Atan2(Crossed(o).Magnitude(), Dot(o));
        }

        /// <summary>
        /// True when both have the same length within linearTolerance and the angle between them is
        /// at most angularTolerance (two near-null vectors are equal).
        /// </summary>
        public bool IsEqual(Vec o, double linearTolerance, double angularTolerance)
        {
            double m1 = Magnitude(), m2 = o.Magnitude();
            if (Math.Abs(m1 - m2) > linearTolerance)
                return false;
            if (m1 <= linearTolerance || m2 <= linearTolerance)
                return true;
            return Angle(o) <= angularTolerance;
        }

        public Vec Rotated(Ax1 axis, double angle)
        {
            var t = new Trsf();
            t.SetRotation(axis, angle);
            return Transformed(t);
        }

        public Vec Transformed(Trsf t) => new Vec(t.ApplyVector(Coord));

        public void Transform(Trsf t) => this = Transformed(t);

        public static Vec operator +(Vec a, Vec b) => a.Added(b);

        public static bool operator ==(Vec a, Vec b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Vec a, Vec b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec v && this == v;

        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }
}

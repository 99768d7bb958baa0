namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A vector in the plane, laid out as the native gp_Vec2d (two doubles, 16 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vec2d
    {
        public double X;
        public double Y;

        public Vec2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>The vector from p1 to p2.</summary>
        public Vec2d(Pnt2d p1, Pnt2d p2)
        {
            X = p2.X - p1.X;
            Y = p2.Y - p1.Y;
        }

        public static Vec2d Zero => new Vec2d(0, 0);

        public double Magnitude() => Math.Sqrt(X * X + Y * Y);

        public double SquareMagnitude() => X * X + Y * Y;

        public double Dot(Vec2d o) => X * o.X + Y * o.Y;

        /// <summary>The z component of the cross product.</summary>
        public double Crossed(Vec2d o) => X * o.Y - Y * o.X;

        public Vec2d Added(Vec2d o) => new Vec2d(X + o.X, Y + o.Y);

        public Vec2d Reversed() => new Vec2d(-X, -Y);

        public Vec2d Multiplied(double s) => new Vec2d(X * s, Y * s);

        public Vec2d Scaled(double s) => Multiplied(s);

        public Vec2d Normalized()
        {
            double m = Magnitude();
            if (m == 0)
                throw new InvalidOperationException("Vec2d.Normalized: null vector");
            return new Vec2d(X / m, Y / m);
        }

        public void Normalize() => this = Normalized();

        /// <summary>The signed angle from this vector to o, in (-PI, PI].</summary>
        public double Angle(Vec2d o)
        {
            if (Magnitude() == 0 || o.Magnitude() == 0)
                throw new InvalidOperationException("Vec2d.Angle: null vector");
            return Math.Atan2(Crossed(o), Dot(o));
        }

        public Dir2d ToDir() => new Dir2d(X, Y);

        /// <summary>This vector turned counter-clockwise by angle (radians).</summary>
        public Vec2d Rotated(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Vec2d(c * X - s * Y, s * X + c * Y);
        }
    }
}

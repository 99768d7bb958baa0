/*
 * A two-double point in the plane. Translation and rotation return new values. == compares
 * coordinates exactly, while IsEqual allows a tolerance.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A point in the plane, laid out as the native gp_Pnt2d (two doubles, 16 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pnt2d
    {
        /// <summary>
        /// X then Y, in this order, match the native two-double layout the struct is declared to
        /// follow.
        /// </summary>
        public double X;
        public double Y;

        public Pnt2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Pnt2d Origin => new Pnt2d(0, 0);

        public double Distance(Pnt2d other) => Math.Sqrt(SquareDistance(other));

        public double SquareDistance(Pnt2d other)
        {
            double dx = X - other.X, dy = Y - other.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Inclusive: points exactly linearTolerance apart count as equal, and a negative tolerance
        /// never matches.
        /// </summary>
        public bool IsEqual(Pnt2d other, double linearTolerance) => Distance(other) <= linearTolerance;

        public Vec2d ToVec() => new Vec2d(X, Y);

        public Pnt2d Translated(Vec2d v) => new Pnt2d(X + v.X, Y + v.Y);

        /// <summary>This point turned by angle (radians, counter-clockwise) about center.</summary>
        public Pnt2d Rotated(Pnt2d center, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double dx = X - center.X, dy = Y - center.Y;
            // Example: (1, 0) turned by PI/2 about the origin gives (cos·1 − sin·0, sin·1 + cos·0)
            // ≈ (0, 1), with a tiny rounding residue in X.
            return new Pnt2d(center.X + c * dx - s * dy, center.Y + s * dx + c * dy);
        }

        public static Pnt2d operator +(Pnt2d p, Vec2d v) => p.Translated(v);

        /// <summary>
        /// Exact match: NaN coordinates never compare equal, even to themselves.
        /// </summary>
        public static bool operator ==(Pnt2d a, Pnt2d b) => a.X == b.X && a.Y == b.Y;

        public static bool operator !=(Pnt2d a, Pnt2d b) => !(a == b);

        public override bool Equals(object obj) => obj is Pnt2d p && this == p;

        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}

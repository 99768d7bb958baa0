using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Geom
{
    /// <summary>
    /// Plane ellipse helpers for the ellipse shape and its editor: the ellipse through a centre and
    /// two rim points, and the principal semi-axes of two conjugate semi-diameters.
    /// </summary>
    public static class Geom2dUtils
    {
        /// <summary>
        /// The ellipse centred at <paramref name="center"/> whose semi-axes reach the two rim
        /// points: the first rim point sets the first axis direction and radius, the second rim
        /// point the other radius. The longer radius becomes the major axis. Null when either
        /// radius is (nearly) zero.
        /// </summary>
        public static gp_Elips2d MakeEllipse(Pnt2d center, Pnt2d rim1, Pnt2d rim2, bool isSense = true)
        {
            var axis1 = new Vec2d(rim1.X - center.X, rim1.Y - center.Y);
            double r1 = axis1.Magnitude();
            double r2 = Math.Sqrt((rim2.X - center.X) * (rim2.X - center.X) + (rim2.Y - center.Y) * (rim2.Y - center.Y));
            if (r1 <= 1e-9 || r2 <= 1e-9) return null;
            if (r1 >= r2)
                return new gp_Elips2d(new Ax2d(center, new Dir2d(axis1)), r1, r2, isSense);
            // The second radius is longer: the major axis runs perpendicular to the first one.
            var major = new Dir2d(-axis1.Y, axis1.X);
            return new gp_Elips2d(new Ax2d(center, major), r2, r1, isSense);
        }

        /// <summary>
        /// Turns two conjugate semi-diameters <paramref name="v1"/>, <paramref name="v2"/> (the
        /// ellipse is v1·cos t + v2·sin t) into its perpendicular semi-axes, the longer one first.
        /// The axes lie where |v1·cos t + v2·sin t| is extreme: tan 2t = 2·v1·v2 / (|v1|² − |v2|²).
        /// </summary>
        public static void OrthogonalizeConjugateDiameters(Vec2d v1, Vec2d v2, out Vec2d major, out Vec2d minor)
        {
            double dot = v1.X * v2.X + v1.Y * v2.Y;
            double d = (v1.X * v1.X + v1.Y * v1.Y) - (v2.X * v2.X + v2.Y * v2.Y);
            double t = 0.5 * Math.Atan2(2 * dot, d);
            double c = Math.Cos(t), s = Math.Sin(t);
            var a = new Vec2d(v1.X * c + v2.X * s, v1.Y * c + v2.Y * s);
            var b = new Vec2d(-v1.X * s + v2.X * c, -v1.Y * s + v2.Y * c);
            bool aLonger = a.X * a.X + a.Y * a.Y >= b.X * b.X + b.Y * b.Y;
            major = aLonger ? a : b;
            minor = aLonger ? b : a;
        }

        /// <summary>
        /// The centre of the ellipse of radii ra, rb whose major axis is turned by theta
        /// (radians) and which passes through start and end (the endpoint form of an SVG arc). Of
        /// the two such centres, positiveRoot picks the one the SVG flags select when the
        /// large-arc and sweep flags differ. The points are taken in a Y-up frame, the mirror of
        /// SVG's Y-down one, so that root is the other one of SVG's formula. Radii too small to
        /// reach both points give the midpoint.
        /// </summary>
        public static Pnt2d FindEllipseCenterFromEndpoints(Pnt2d start, Pnt2d end, double ra, double rb, double theta, bool positiveRoot)
        {
            double c = Math.Cos(theta), s = Math.Sin(theta);
            double dx = (start.X - end.X) / 2, dy = (start.Y - end.Y) / 2;
            double x1 = c * dx + s * dy, y1 = -s * dx + c * dy;
            double denominator = ra * ra * y1 * y1 + rb * rb * x1 * x1;
            double numerator = ra * ra * rb * rb - denominator;
            double coefficient = denominator <= 0 ? 0 : Math.Sqrt(Math.Max(0, numerator / denominator));
            if (positiveRoot)
                coefficient = -coefficient;
            double cx = coefficient * ra * y1 / rb, cy = -coefficient * rb * x1 / ra;
            return new Pnt2d(c * cx - s * cy + (start.X + end.X) / 2, s * cx + c * cy + (start.Y + end.Y) / 2);
        }

        /// <summary>
        /// Cubic Bezier pieces of the ellipse from parameter u1 to u2 (in the ellipse's own sense;
        /// u2 below u1 goes on over 2π), each spanning at most maxAngle: (start, end, first
        /// control point, second control point).
        /// </summary>
        public static List<Tuple<Pnt2d, Pnt2d, Pnt2d, Pnt2d>> EllipticalArcToBezier(gp_Elips2d ellipse, double u1, double u2, double maxAngle)
        {
            if (u2 < u1)
                u2 += 2 * Math.PI;
            int count = Math.Max(1, (int)Math.Ceiling((u2 - u1) / maxAngle - 1e-9));
            double step = (u2 - u1) / count;
            double k = 4.0 / 3.0 * Math.Tan(step / 4);
            var center = ellipse.Location();
            // The derivative of the ellipse at u is its point a quarter turn further on, taken
            // from the centre.
            Vec2d Tangent(double u) => new Vec2d(center, ElCLib.Value(u + Math.PI / 2, ellipse));
            var pieces = new List<Tuple<Pnt2d, Pnt2d, Pnt2d, Pnt2d>>(count);
            for (int i = 0; i < count; i++)
            {
                double ua = u1 + step * i, ub = ua + step;
                Pnt2d pa = ElCLib.Value(ua, ellipse), pb = ElCLib.Value(ub, ellipse);
                Vec2d ta = Tangent(ua), tb = Tangent(ub);
                pieces.Add(Tuple.Create(pa, pb,
                    new Pnt2d(pa.X + k * ta.X, pa.Y + k * ta.Y),
                    new Pnt2d(pb.X - k * tb.X, pb.Y - k * tb.Y)));
            }
            return pieces;
        }
    }
}

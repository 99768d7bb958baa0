namespace TELVIBEX.Core.Laser.Calibration;

internal sealed partial class Mm3dPolynomialGrid
{
    private sealed partial class Curve
    {
        /// <summary>
        /// Real roots of a*s^3 + b*s^2 + c*s + d = 0 in the segment's unit parameter s. Roots inside
        /// [0, 1] are returned when there are any; an end segment asked for a value beyond its end
        /// gets all real roots, so the caller extrapolates with the end cubic.
        /// </summary>
        private static int RealRoots(double a, double b, double c, double d, Span<double> roots)
        {
            Span<double> all = stackalloc double[3];
            int count = 0;
            double scale = Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), Math.Max(Math.Abs(c), Math.Abs(d)));
            if (scale == 0 || !double.IsFinite(scale)) return 0;
            const double tiny = 1e-12;
            if (Math.Abs(a) <= tiny * scale)
            {
                if (Math.Abs(b) <= tiny * scale)
                {
                    if (Math.Abs(c) <= tiny * scale) return 0;
                    all[count++] = -d / c;
                }
                else
                {
                    double disc = c * c - 4 * b * d;
                    if (disc >= 0)
                    {
                        double q = -0.5 * (c + Math.CopySign(Math.Sqrt(disc), c));
                        all[count++] = q / b;
                        if (q != 0) all[count++] = d / q;
                    }
                }
            }
            else
            {
                // Depressed cubic t^3 + p t + q = 0 with s = t - B/3.
                double B = b / a, C = c / a, D = d / a;
                double p = C - B * B / 3, q = 2 * B * B * B / 27 - B * C / 3 + D;
                double shift = -B / 3;
                double disc = q * q / 4 + p * p * p / 27;
                if (disc > 0)
                {
                    double sq = Math.Sqrt(disc);
                    all[count++] = Math.Cbrt(-q / 2 + sq) + Math.Cbrt(-q / 2 - sq) + shift;
                }
                else if (p == 0)
                {
                    all[count++] = shift;
                }
                else
                {
                    double r = Math.Sqrt(-p / 3);
                    double phi = Math.Acos(Math.Clamp(-q / (2 * r * r * r), -1, 1));
                    for (int k = 0; k < 3; k++) all[count++] = 2 * r * Math.Cos((phi - 2 * Math.PI * k) / 3) + shift;
                }
                // One Newton step on the original cubic polishes each root.
                for (int i = 0; i < count; i++)
                {
                    double s = all[i], f = ((a * s + b) * s + c) * s + d, df = (3 * a * s + 2 * b) * s + c;
                    if (df != 0 && double.IsFinite(f / df)) all[i] = s - f / df;
                }
            }
            int inside = 0;
            const double unitTolerance = 1e-9;
            for (int i = 0; i < count; i++)
                if (double.IsFinite(all[i]) && all[i] >= -unitTolerance && all[i] <= 1 + unitTolerance) roots[inside++] = all[i];
            if (inside > 0) return inside;
            int found = 0;
            for (int i = 0; i < count; i++) if (double.IsFinite(all[i])) roots[found++] = all[i];
            return found;
        }
    }
}

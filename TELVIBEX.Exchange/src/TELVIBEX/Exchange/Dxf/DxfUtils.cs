using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>
/// The unit a DXF file's lengths are read in. FromFile takes them as they are (the 3D import then
/// goes by the file's insertion units).
/// </summary>
public enum DxfImportScaling
{
    FromFile,
    Millimeters,
    Centimeters,
    Meters,
    Inches,
    Feet,
}

internal static class DxfUtils
{
    /// <summary>
    /// Millimetres per unit of the scaling; 1 for FromFile and Millimeters.
    /// </summary>
    public static double GetImportScaleValue(DxfImportScaling scaling) => scaling switch
    {
        DxfImportScaling.Centimeters => 10.0,
        DxfImportScaling.Meters => 1000.0,
        DxfImportScaling.Inches => 25.4,
        DxfImportScaling.Feet => 304.8,
        _ => 1.0,
    };

    /// <summary>
    /// The point of a DXF spline at parameter t (de Boor): knots as listed in the file (each
    /// repeated by its multiplicity), weights optional (empty or one per control point).
    /// </summary>
    public static Pnt2d EvaluateSpline(int degree, double[] knots, Pnt2d[] controlPoints, double[] weights, double t)
    {
        int n = controlPoints.Length;
        bool rational = weights != null && weights.Length == n;
        // The span k with knots[k] <= t < knots[k + 1], kept inside degree..n-1.
        int k = degree;
        while (k < n - 1 && t >= knots[k + 1])
            k++;
        var x = new double[degree + 1];
        var y = new double[degree + 1];
        var w = new double[degree + 1];
        for (int j = 0; j <= degree; j++)
        {
            var p = controlPoints[k - degree + j];
            double wj = rational ? weights[k - degree + j] : 1.0;
            x[j] = p.X * wj;
            y[j] = p.Y * wj;
            w[j] = wj;
        }
        for (int r = 1; r <= degree; r++)
        {
            for (int j = degree; j >= r; j--)
            {
                int i = k - degree + j;
                double denominator = knots[i + degree - r + 1] - knots[i];
                double alpha = denominator == 0 ? 0 : (t - knots[i]) / denominator;
                x[j] = (1 - alpha) * x[j - 1] + alpha * x[j];
                y[j] = (1 - alpha) * y[j - 1] + alpha * y[j];
                w[j] = (1 - alpha) * w[j - 1] + alpha * w[j];
            }
        }
        return new Pnt2d(x[degree] / w[degree], y[degree] / w[degree]);
    }

    /// <summary>
    /// Points along a curve given by its parameter range: each piece is halved until its middle
    /// lies within tolerance of the chord (at most 2^12 pieces). The first and last points are
    /// the curve's ends.
    /// </summary>
    public static List<Pnt2d> Tessellate(Func<double, Pnt2d> curve, double first, double last, double tolerance)
    {
        var points = new List<Pnt2d> { curve(first) };
        // Starting from four pieces keeps a curve whose middle happens to lie on the chord from
        // being taken as straight.
        const int Start = 4;
        for (int i = 0; i < Start; i++)
        {
            double a = first + (last - first) * i / Start, b = first + (last - first) * (i + 1) / Start;
            _Subdivide(curve, a, curve(a), b, curve(b), Math.Max(tolerance, 1e-9), 10, points);
        }
        return points;
    }

    private static void _Subdivide(Func<double, Pnt2d> curve, double a, Pnt2d pa, double b, Pnt2d pb, double tolerance, int depth, List<Pnt2d> points)
    {
        double m = (a + b) * 0.5;
        var pm = curve(m);
        if (depth > 0 && _DistanceToChord(pm, pa, pb) > tolerance)
        {
            _Subdivide(curve, a, pa, m, pm, tolerance, depth - 1, points);
            _Subdivide(curve, m, pm, b, pb, tolerance, depth - 1, points);
            return;
        }
        points.Add(pb);
    }

    private static double _DistanceToChord(Pnt2d p, Pnt2d a, Pnt2d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-12)
            return p.Distance(a);
        return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / length;
    }
}

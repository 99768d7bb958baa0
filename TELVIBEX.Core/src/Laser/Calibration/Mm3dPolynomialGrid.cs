/*
 * Builds a smooth two-way correction from a square grid of measured points. The constructor places
 * samples into row-major slots by their 1-based index and fits one natural cubic spline through
 * each row and each column, parameterised by nominal grid position. Map evaluates the row splines
 * at x, fits a spline through those results and evaluates it at y, turning a nominal position into
 * a measured one. Inverse solves each axis separately, bracketing the answer between grid lines
 * and refining it by false position. Solver failures surface as InvalidDataException.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>把测到的格点网格变成平滑校正的内部结构。</summary>
internal sealed partial class Mm3dPolynomialGrid
{
    /// <summary>
    /// Shared millimetre tolerance for the identity check, interval membership and solver
    /// convergence, including inside Curve.
    /// </summary>
    private const double PositionTolerance = 1e-6;
    private readonly int _size;
    private readonly double _half;
    /// <summary>
    /// Spacing between nominal grid lines; span 100 with size 5 gives half 50, step 25 and nominals
    /// -50, -25, 0, 25, 50.
    /// </summary>
    private readonly double _step;
    /// <summary>
    /// _rows[k] holds row k as a function of nominal x; _columns[k] holds column k as a function of
    /// nominal y.
    /// </summary>
    private readonly Curve[] _rows;
    private readonly Curve[] _columns;
    public bool IsIdentity { get; }
    public Mm3dPolynomialGrid(Mm3dCalibrationDomain domain, int size, IReadOnlyList<Mm3dGridCalibrationSample> samples)
    {
        ArgumentNullException.ThrowIfNull(domain); domain.ValidateGridSize(size); ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count != size * size) throw new System.IO.InvalidDataException("必须输入完整的格点测量坐标。");
        _size = size; _half = domain.CalibrationSpanMm / 2; _step = domain.CalibrationSpanMm / (size - 1);
        var points = new Point[samples.Count]; var seen = new bool[samples.Count]; var identity = true;
        foreach (var s in samples)
        {
            // Count equals size² and each index must be in range and unseen, so passing this for
            // every sample fills every slot exactly once.
            if (s is null || s.Index is < 1 || s.Index > points.Length || seen[s.Index - 1]) throw new System.IO.InvalidDataException("格点编号必须连续且不能重复。");
            if (!double.IsFinite(s.MeasuredXmm) || !double.IsFinite(s.MeasuredYmm)) throw new System.IO.InvalidDataException("格点坐标必须是有限的毫米数值。");
            var i = s.Index - 1; seen[i] = true; points[i] = new(s.MeasuredXmm, s.MeasuredYmm);
            // Slot i sits at column i % size and row i / size; with size 5, index 7 is slot 6 at
            // nominal (-25, -25). One point off by more than the tolerance clears identity.
            identity &= Math.Abs(s.MeasuredXmm - Nominal(i % size)) <= PositionTolerance && Math.Abs(s.MeasuredYmm - Nominal(i / size)) <= PositionTolerance;
        }
        IsIdentity = identity; _rows = new Curve[size]; _columns = new Curve[size];
        for (var k = 0; k < size; k++)
        {
            var row = new Point[size]; var column = new Point[size];
            // Row k takes consecutive slots; column k strides by size.
            for (var j = 0; j < size; j++) { row[j] = points[k * size + j]; column[j] = points[j * size + k]; }
            _rows[k] = new(-_half, _step, row); _columns[k] = new(-_half, _step, column);
        }
    }
    private double Nominal(int index) => -_half + index * _step;
    public Point Map(double x, double y)
    {
        ValidateFinite(x, y);
        if (IsIdentity) return new(x, y);
        // Outside the grid, the end spline segments extrapolate.
        return CrossCurve(0, x).Evaluate(y);
    }
    public Point Inverse(double x, double y)
    {
        ValidateFinite(x, y);
        if (IsIdentity) return new(x, y);
        var desired = new Point(x, y);
        return new(SolveAxis(desired, 0), SolveAxis(desired, 1));
    }
    private static void ValidateFinite(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new System.IO.InvalidDataException("待校正坐标必须为有限数值。");
    }
    /// <summary>
    /// With fixedAxis 0, every row is sampled at nominal x = parameter and a spline over nominal y
    /// is fitted through the results; fixedAxis 1 does the same with columns.
    /// </summary>
    private Curve CrossCurve(int fixedAxis, double parameter)
    {
        var source = fixedAxis == 0 ? _rows : _columns;
        var values = new Point[_size];
        for (var i = 0; i < values.Length; i++) values[i] = source[i].Evaluate(parameter);
        return new(-_half, _step, values);
    }

    /// <summary>
    /// Finds where the curve's other-axis component equals the target's, using that value as the
    /// root hint, and returns the solved-axis component there.
    /// </summary>
    private double Intersection(Curve curve, Point desired, int solvedAxis)
    {
        var otherAxis = 1 - solvedAxis;
        var t = curve.Parameter(desired.Component(otherAxis), otherAxis, desired.Component(otherAxis));
        return curve.Evaluate(t).Component(solvedAxis);
    }
    private double SolveAxis(Point desired, int axis)
    {
        var otherCurves = axis == 0 ? _columns : _rows;
        var ownCurves = axis == 0 ? _rows : _columns;
        var wanted = desired.Component(axis);
        // Error(u) is how far the cross curve at nominal u lands from the target on this axis once
        // the other coordinate matches; the search below assumes it rises with u.
        double Error(double u) => Intersection(CrossCurve(axis, u), desired, axis) - wanted;
        var left = 0d; var right = 0d; var bracketed = false;
        // first and second are where adjacent grid lines sit at the target's other coordinate; the
        // loop looks for the pair that encloses wanted.
        var first = Intersection(otherCurves[0], desired, axis);
        for (var u = 0; u < _size - 1; u++)
        {
            var second = Intersection(otherCurves[u + 1], desired, axis);
            // A target before the first grid line brackets from -half down to the lowest
            // first-segment root among the own-axis curves.
            if (u == 0 && wanted < first - PositionTolerance)
            {
                right = -_half; left = right;
                foreach (var curve in ownCurves) left = Math.Min(left, curve.BoundaryParameter(wanted, axis, false, 0));
                bracketed = true; break;
            }
            // Tested before the interior case; with size 2 both end cases are tried in the single
            // pass.
            if (u == _size - 2 && wanted > second + PositionTolerance)
            {
                left = _half; right = left;
                foreach (var curve in ownCurves) right = Math.Max(right, curve.BoundaryParameter(wanted, axis, true, 0));
                bracketed = true; break;
            }
            // A sign change, or a near hit on either line, brackets the nominal interval between
            // those lines.
            if ((first - wanted) * (second - wanted) <= 0 || Math.Abs(first - wanted) <= PositionTolerance || Math.Abs(second - wanted) <= PositionTolerance) { left = Nominal(u); right = Nominal(u + 1); bracketed = true; break; }
            first = second;
        }
        if (!bracketed || !double.IsFinite(left) || !double.IsFinite(right) || left > right) throw new System.IO.InvalidDataException("多次式校正无法确定测量区间，请检查测点顺序和坐标。");
        var leftError = Error(left); var rightError = Error(right); var step = Math.Max(_step, right - left);
        // Widens each failing side by a step that starts at one grid spacing or more and doubles,
        // at most 24 times, until leftError ≤ tolerance and rightError ≥ -tolerance.
        for (var attempt = 0; attempt < 24 && (leftError > PositionTolerance || rightError < -PositionTolerance); attempt++)
        {
            if (leftError > PositionTolerance) { left -= step; leftError = Error(left); }
            if (rightError < -PositionTolerance) { right += step; rightError = Error(right); }
            step *= 2;
        }
        if (!double.IsFinite(leftError) || !double.IsFinite(rightError) || leftError > PositionTolerance || rightError < -PositionTolerance) throw new System.IO.InvalidDataException("多次式校正无法在测量曲线上取得有效反解。");
        // False position: the secant through both ends picks u, and the end whose error has the
        // same sign is replaced, so the root stays bracketed; up to 128 tries.
        for (var iteration = 0; iteration < 128; iteration++)
        {
            if (Math.Abs(rightError - leftError) <= PositionTolerance || right - left <= PositionTolerance) return (left + right) / 2;
            var u = (rightError * left - leftError * right) / (rightError - leftError);
            if (!double.IsFinite(u)) throw new System.IO.InvalidDataException("多次式校正反解产生了无效坐标。");
            var error = Error(u);
            if (Math.Abs(error) <= PositionTolerance) return u;
            if (error > 0) { right = u; rightError = error; } else { left = u; leftError = error; }
        }
        throw new System.IO.InvalidDataException("多次式校正反解未收敛，请复核异常测点。");
    }

    internal readonly record struct Point(double X, double Y)
    {
        public double Component(int axis) => axis == 0 ? X : Y;
        public static Point operator +(Point a, Point b) => new(a.X + b.X, a.Y + b.Y);
        public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
        public static Point operator *(Point a, double v) => new(a.X * v, a.Y * v);
    }

    private sealed partial class Curve
    {
        private readonly double _start, _step;
        private readonly Point[] _a, _b, _c, _d;
        /// <summary>
        /// Fits a natural cubic spline over uniformly spaced parameters; each segment stores a +
        /// b·x + c·x² + d·x³ with x measured from its start.
        /// </summary>
        public Curve(double start, double step, Point[] values)
        {
            _start = start; _step = step; var n = values.Length;
            _a = new Point[n - 1]; _b = new Point[n - 1]; _c = new Point[n - 1]; _d = new Point[n - 1];
            var diagonal = new double[n]; var right = new Point[n]; var moment = new Point[n];
            // End moments stay zero, giving natural ends.
            diagonal[0] = diagonal[n - 1] = 1;
            for (var i = 1; i < n - 1; i++)
            {
                // Thomas forward sweep for M[i-1] + 4M[i] + M[i+1] = 6/step² times the second
                // difference; row 1 skips elimination because M[0] is zero.
                var factor = i == 1 ? 0 : 1 / diagonal[i - 1]; diagonal[i] = 4 - factor;
                right[i] = (values[i + 1] - values[i] * 2 + values[i - 1]) * (6 / (step * step)) - right[i - 1] * factor;
            }
            // Back substitution, leaving both end moments at zero.
            for (var i = n - 2; i > 0; i--) moment[i] = (right[i] - moment[i + 1]) * (1 / diagonal[i]);
            for (var i = 0; i < n - 1; i++)
            {
                _a[i] = values[i]; _b[i] = (values[i + 1] - values[i]) * (1 / step) - (moment[i] * 2 + moment[i + 1]) * (step / 6);
                _c[i] = moment[i] * 0.5; _d[i] = (moment[i + 1] - moment[i]) * (1 / (6 * step));
            }
        }
        private int Segment(double t)
        {
            // Clamps to the end segments so points outside the span extrapolate; with start -50,
            // step 25 and four segments, t = 10 gives f 2.4, segment 2, and t = 60 gives f 4.4,
            // segment 3.
            var f = (t - _start) / _step;
            if (f <= 0) return 0;
            if (f >= _a.Length) return _a.Length - 1;
            return (int)f;
        }
        private Point Evaluate(int segment, double t)
        {
            var x = t - (_start + segment * _step);
            return _a[segment] + _b[segment] * x + _c[segment] * (x * x) + _d[segment] * (x * x * x);
        }
        public Point Evaluate(double t) => Evaluate(Segment(t), t);
        /// <summary>
        /// Takes the first segment whose end values enclose value, treating the curve as rising
        /// along axis, with values beyond either end sent to that end segment; otherwise the root
        /// nearest hint over all segments wins.
        /// </summary>
        public double Parameter(double value, int axis, double hint)
        {
            for (var i = 0; i < _a.Length; i++)
            {
                var left = _start + i * _step; var lv = _a[i].Component(axis); var rv = Evaluate(i, left + _step).Component(axis);
                if ((i == 0 && value < lv) || (i == _a.Length - 1 && value > rv) || (value >= lv && value <= rv) || Math.Abs(value - lv) <= PositionTolerance || Math.Abs(value - rv) <= PositionTolerance) return Root(i, value, axis, hint);
            }
            var best = double.NaN;
            for (var i = 0; i < _a.Length; i++) { var solution = Root(i, value, axis, hint); if (!double.IsFinite(best) || Math.Abs(solution - hint) < Math.Abs(best - hint)) best = solution; }
            return best;
        }
        public double BoundaryParameter(double value, int axis, bool upper, double hint)
        {
            var i = upper ? _a.Length - 1 : 0; return Root(i, value, axis, hint);
        }
        private double Root(int i, double value, int axis, double hint)
        {
            var left = _start + i * _step;
            // Solves the segment cubic in s = x / step, so each coefficient is scaled by the
            // matching power of step; roots map back to left + s·step and the one nearest hint is
            // kept.
            var a = _d[i].Component(axis) * _step * _step * _step;
            var b = _c[i].Component(axis) * _step * _step;
            var c = _b[i].Component(axis) * _step;
            var d = _a[i].Component(axis) - value;
            Span<double> roots = stackalloc double[3];
            var count = RealRoots(a, b, c, d, roots);
            if (count == 0) throw new System.IO.InvalidDataException("多次式校正曲线没有有效交点。");
            var best = left + roots[0] * _step;
            for (var j = 1; j < count; j++)
            {
                var candidate = left + roots[j] * _step;
                if (Math.Abs(candidate - hint) < Math.Abs(best - hint)) best = candidate;
            }
            if (!double.IsFinite(best)) throw new System.IO.InvalidDataException("多次式校正曲线交点溢出。");
            return best;
        }
    }
}

/*
 * Maps chains of cubic Bézier curves through a CoatMeshMap into lists of mapped sample points.
 * MapPaths runs MapAdaptive once per path. MapAdaptive checks that each curve has four control
 * points and starts where the previous one ended, maps its endpoints, and then halves parameter
 * intervals recursively until the mapped chord is close enough. Each output point is tagged with
 * its curve index and parameter. BoundsCenter finds the exact bounding-box center of the source
 * curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TELVIBEX.Core.SurfaceMapping;

internal static class CoatBezierSampling
{
    /// <summary>
    /// Paths are mapped independently, and the output keeps the input order; cancellation is
    /// checked before each path and again inside every refinement step.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<CoatMappedPoint>> MapPaths(
        CoatMeshMap map,
        IReadOnlyList<IReadOnlyList<CoatPoint[]>> paths,
        double tolerance = 0.001,
        double maximumStep = 0.1,
        CancellationToken cancel = default)
    {
        var result = new List<IReadOnlyList<CoatMappedPoint>>();
        foreach (var path in paths)
        {
            cancel.ThrowIfCancellationRequested();
            result.Add(MapAdaptive(map, path, tolerance, maximumStep, cancel));
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// This is the Bernstein form; at t = 0.5 the weights are 1/8, 3/8, 3/8, 1/8. A t outside 0..1
    /// extrapolates past the end points.
    /// </summary>
    public static CoatPoint Evaluate(IReadOnlyList<CoatPoint> cp, double t)
    {
        double a = 1 - t;
        return cp[0] * (a * a * a) + cp[1] * (3 * t * a * a) +
            cp[2] * (3 * t * t * a) + cp[3] * (t * t * t);
    }


    /// <summary>
    /// Returns the midpoint of the source Bézier bounding rectangle.
    /// </summary>
    public static CoatPoint BoundsCenter(IReadOnlyList<CoatPoint[]> curves)
    {
        // The box comes from the endpoints plus interior extrema. On each axis, B'(t)/3 = a·t² +
        // b·t + e, and its roots in (0,1) are the only interior extrema.
        var points = new List<CoatPoint>();
        foreach (var c in curves)
        {
            points.Add(c[0]); points.Add(c[3]);
            for (int axis = 0; axis < 2; axis++)
            {
                double Component(int i) => axis == 0 ? c[i].X : c[i].Y;
                double a = -Component(0) + 3 * Component(1) - 3 * Component(2) + Component(3);
                double b = 2 * (Component(0) - 2 * Component(1) + Component(2));
                double e = Component(1) - Component(0);
                void Add(double t)
                {
                    if (t > 0 && t < 1) points.Add(Evaluate(c, t));
                }
                // When a is near zero the equation is linear. Example: X controls 0,1,1,0 give a =
                // 0, b = −2, e = 1, so t = 0.5 and X = 0.75. If b is also near zero, there is no
                // extremum.
                if (Math.Abs(a) < 1e-14)
                {
                    if (Math.Abs(b) > 1e-14) Add(-e / b);
                }
                else
                {
                    double d = b * b - 4 * a * e;
                    if (d >= 0)
                    {
                        var root = Math.Sqrt(d);
                        Add((-b + root) / (2 * a));
                        Add((-b - root) / (2 * a));
                    }
                }
            }
        }
        // An empty curve list leaves points empty, and Min throws; Z is always 0.
        return new((points.Min(p => p.X) + points.Max(p => p.X)) / 2,
            (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2, 0);
    }
    public static IReadOnlyList<CoatMappedPoint> MapAdaptive(
        CoatMeshMap map,
        IReadOnlyList<CoatPoint[]> curves,
        double tolerance = 0.001,
        double maximumStep = 0.1,
        CancellationToken cancel = default,
        Action<int>? checkOutput = null,
        CoatMeshMap.SamplingCache? sampling = null)
    {
        // The !(x > 0) form also rejects NaN.
        if (!(tolerance > 0) || !double.IsFinite(tolerance) ||
            !(maximumStep > 0) || !double.IsFinite(maximumStep))
            throw new ArgumentException("Invalid sampling precision");
        var output = new List<CoatMappedPoint>();
        CoatPoint? previousEnd = null;
        int curveIndex = -1;
        foreach (var c in curves)
        {
            curveIndex++;
            if (c.Length != 4) throw new ArgumentException("A cubic Bezier needs four control points");
            // Source continuity is checked within 1e-9 before mapping. Mapped continuity is
            // checked below.
            if (previousEnd is { } end && (c[0] - end).Length > 1e-9)
                throw new ArgumentException("Disjoint source Beziers must use separate paths");
            previousEnd = c[3];
            cancel.ThrowIfCancellationRequested();
            var p0 = map.Map(c[0], cancel, sampling: sampling);
            p0 = p0 with { BezierIndex = curveIndex, Parameter = 0 };
            var p1 = map.Map(c[3], cancel, sampling: sampling);
            p1 = p1 with { BezierIndex = curveIndex, Parameter = 1 };
            void Add(CoatMappedPoint point)
            {
                // This fires before each add while the count is a multiple of 1024, including 0.
                if ((output.Count & 1023) == 0)
                    checkOutput?.Invoke(output.Count);
                output.Add(point);
            }
            // Only the first curve contributes its start point; later curves reuse the previous
            // end point.
            if (output.Count == 0) Add(p0);
            else if ((output[output.Count - 1].Point - p0.Point).Length > 1e-9)
                throw new ArgumentException("Disjoint Beziers must use separate paths");
            void Refine(double t0, CoatMappedPoint p0, double t1,
                CoatMappedPoint p1, int depth, CoatPoint[] span, CoatMappedPoint? knownMidpoint = null)
            {
                cancel.ThrowIfCancellationRequested();
                var mid = (t0 + t1) / 2;
                // A child's midpoint equals its parent's quarter point, since (t0 + mid)/2 = (3t0
                // + t1)/4. Reusing q1/q3 therefore costs two new map calls per level instead of
                // three. The reused point is retagged here.
                var pm = knownMidpoint ?? map.Map(Evaluate(c, mid), cancel, sampling: sampling);
                pm = pm with { BezierIndex = curveIndex, Parameter = mid };
                var q1 = map.Map(Evaluate(c, (3 * t0 + t1) / 4), cancel, sampling: sampling);
                var q3 = map.Map(Evaluate(c, (t0 + 3 * t1) / 4), cancel, sampling: sampling);
                double ControlError(CoatPoint p) =>
                    DistanceToSegment(p, p0.Point, p1.Point);
                double error = Math.Max(ControlError(pm.Point), Math.Max(ControlError(q1.Point), ControlError(q3.Point)));
                // The control-polygon length of the sub-span is an upper bound on its arc length.
                double step = (span[1] - span[0]).Length + (span[2] - span[1]).Length +
                    (span[3] - span[2]).Length;
                bool chordFits = map.ChordFits(p0, p1, tolerance, sampling);
                // depth < 4 forces at least 16 intervals per curve.
                if (depth < 4 || error > tolerance || step > maximumStep || !chordFits ||
                    p0.Layer != p1.Layer || p0.Layer != pm.Layer || p0.Layer != q1.Layer || p0.Layer != q3.Layer)
                {
                    bool discontinuousChart = p0.Layer != p1.Layer || p0.Layer != pm.Layer || p0.Layer != q1.Layer || p0.Layer != q3.Layer;
                    if (discontinuousChart || !chordFits)
                    {
                        // A 3D geometric distance cannot see a chart/seam discontinuity.
                        // A persistent minimum-step limit becomes an explicit path wall
                        // instead of an endless subdivision or a false connected cut.
                        if (step <= Math.Min(tolerance * 0.01, 1e-6))
                        {
                            // Once a layer change or failed chord shrinks below the minimum step,
                            // the interval ends in a point marked BreakBefore instead of being
                            // split again.
                            var barrier = p1;
                            barrier = barrier with { BreakBefore = true };
                            Add(barrier);
                            return;
                        }
                    }
                    // Ordinary subdivision may go 24 levels deep, and discontinuous or non-fitting
                    // chords may go 48.
                    if (depth >= ((discontinuousChart || !chordFits) ? 48 : 24))
                        throw new CoatMapException(
                            $"Adaptive coat precision did not converge: t={t0:R}..{t1:R}; " +
                            $"error={error:R}; step={(p1.Point - p0.Point).Length:R}; " +
                            $"p0={p0.Point}; p1={p1.Point}; faces={p0.Face},{pm.Face},{p1.Face}");
                    // The de Casteljau split at one half keeps span matched to the [t0, t1] piece
                    // of c. With X 0,1,1,0 the split point is 0.75, which equals Evaluate(c, 0.5).
                    var s01 = (span[0] + span[1]) * 0.5;
                    var s12 = (span[1] + span[2]) * 0.5;
                    var s23 = (span[2] + span[3]) * 0.5;
                    var s012 = (s01 + s12) * 0.5;
                    var s123 = (s12 + s23) * 0.5;
                    var split = (s012 + s123) * 0.5;
                    Refine(t0, p0, mid, pm, depth + 1, new[] { span[0], s01, s012, split }, q1);
                    // Recursing left before right keeps the output ordered by parameter.
                    Refine(mid, pm, t1, p1, depth + 1, new[] { split, s123, s23, span[3] }, q3);
                }
                else { Add(p1); }
            }
            Refine(0, p0, 1, p1, 0, c, null);
        }
        return output.AsReadOnly();
    }

    internal static double DistanceToSegment(CoatPoint p, CoatPoint a, CoatPoint b)
    {
        var ab = b - a;
        double den = ab.Dot(ab);
        // The projection is clamped to the segment, and a zero-length segment measures to a.
        // Example: p = (1,1), a = (0,0), b = (2,0) gives u = 0.5 and a distance of 1.
        double u = den > 0 ? Math.Clamp((p - a).Dot(ab) / den, 0, 1) : 0;
        return (p - (a + ab * u)).Length;
    }
}

/*
 * Removes short straight lines and overlapping duplicate geometry from a sequence of curve paths,
 * splitting each path into runs of connected pieces. Clean walks paths and segments in input order
 * and keeps one list of accepted pieces, so each segment is compared with everything kept before
 * it, including pieces from earlier paths. Lines are trimmed by subtracting collinear accepted
 * lines, while other curve types are dropped whole when SameCurve matches an accepted piece in
 * either direction. After each path, a closed path's last run is joined to its first when they
 * meet, and the per-path counts go to the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction;

public sealed record CurveCleanupResult(List<CurvePath> Paths, int ShortSegments, int Overlaps)
{
    public bool Changed => ShortSegments != 0 || Overlaps != 0;
}

public static class CurveCleanup
{
    /// <summary>
    /// Coordinate-space tolerance used for point distance, for the collinearity test and for the
    /// minimum length of a cut or a kept line piece.
    /// </summary>
    private const double Tolerance = 1e-7;

    /// <summary>
    /// Passes false, so no scope is built and every line at or below the threshold is removed.
    /// </summary>
    public static CurveCleanupResult Clean(IReadOnlyList<CurvePath> paths, double? shortLineMm, bool overlaps)
        => Clean(paths, shortLineMm, overlaps, false);

    internal static CurveCleanupResult Clean(IReadOnlyList<CurvePath> paths, double? shortLineMm, bool overlaps,
        bool shortLinesInClosedFigures, Action<CurveSegment, CurveSegment>? retainedPiece = null,
        Action<CurvePath, List<CurvePath>, int, int>? completedPath = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (shortLineMm.HasValue && (!double.IsFinite(shortLineMm.Value) || shortLineMm.Value < 0))
            throw new ArgumentOutOfRangeException(nameof(shortLineMm));
        // The scope exists only when both flags allow it; when it is null, Includes is never
        // consulted and every short line is removed. The using disposes it when Clean returns or
        // throws.
        using var shortLineScope = shortLinesInClosedFigures && shortLineMm.HasValue ? new ClosedFigureShortLineScope(paths) : null;

        var outputs = new List<CurvePath>();
        // Shared across all paths, so the first occurrence of any geometry wins and later
        // duplicates are trimmed or dropped.
        var accepted = new List<CurveSegment>();
        var shortRemoved = 0;
        var overlapRemoved = 0;
        foreach (var path in paths)
        {
            // A null path or segment list throws, so the call fails as a whole and returns no
            // partial result.
            if (path?.Segments == null)
                throw new ArgumentException("A curve path is missing.");
            var shortBefore = shortRemoved;
            var overlapBefore = overlapRemoved;
            var pathOutputs = new List<CurvePath>();
            var current = (CurvePath?)null;
            foreach (var segment in path.Segments)
            {
                if (segment == null || !Finite(segment.StartPoint) || !Finite(segment.EndPoint))
                    throw new ArgumentException("A curve has invalid coordinates.");
                // The comparison is inclusive, so a threshold of 0 removes only zero-length lines.
                // Setting current to null breaks the run, and the next kept piece starts a new
                // output path.
                if (segment is LineSegment shortLine && shortLineMm.HasValue && shortLine.StartPoint.Distance(shortLine.EndPoint) <= shortLineMm.Value)
                {
                    if (shortLineScope == null || shortLineScope.Includes(path, shortLine))
                    {
                        shortRemoved++;
                        current = null;
                        continue;
                    }
                }

                // The kept piece is a clone, so outputs never hold the input segment objects.
                var pieces = new List<CurveSegment> { segment.Clone() };
                if (overlaps)
                {
                    if (segment is LineSegment straight)
                        pieces = SubtractLines(straight, accepted.OfType<LineSegment>());
                    else if (accepted.Any(existing => SameCurve(segment, existing)))
                        pieces.Clear();
                    // Counts the segment once however many parts were removed. A line split in two
                    // by a cut in its middle adds one overlap.
                    if (pieces.Count != 1 || !SameCurve(segment, pieces[0]))
                        overlapRemoved++;
                }

                if (pieces.Count == 0)
                {
                    current = null;
                    continue;
                }

                foreach (var piece in pieces)
                {
                    // A new output path starts whenever there is no open run or the piece does not
                    // begin within Tolerance of the run's end.
                    if (current == null || !Near(current.Segments[^1].EndPoint, piece.StartPoint))
                    {
                        current = new CurvePath { OperandIndex = path.OperandIndex };
                        pathOutputs.Add(current);
                    }
                    current.Segments.Add(piece);
                    // Added at once, so a later segment of the same path that repeats this piece
                    // is also removed.
                    accepted.Add(piece);
                    retainedPiece?.Invoke(segment, piece);
                }
            }

            // When a closed path was broken somewhere other than at its start, the last run ends
            // where the first begins. Merging them keeps the wrap-around continuous, so a square
            // with one side removed gives one open path of three sides, not two.
            if (path.IsClosed && pathOutputs.Count > 1 && Near(pathOutputs[^1].Segments[^1].EndPoint, pathOutputs[0].Segments[0].StartPoint))
            {
                pathOutputs[^1].Segments.AddRange(pathOutputs[0].Segments);
                pathOutputs.RemoveAt(0);
            }
            foreach (var output in pathOutputs)
            {
                // A run stays closed only if the input was closed and the run still returns to its
                // own start.
                output.IsClosed = path.IsClosed && Near(output.Segments[0].StartPoint, output.Segments[^1].EndPoint);
                outputs.Add(output);
            }
            completedPath?.Invoke(path, pathOutputs, shortRemoved - shortBefore,
                overlapRemoved - overlapBefore);
        }
        return new CurveCleanupResult(outputs, shortRemoved, overlapRemoved);
    }

    private static List<CurveSegment> SubtractLines(LineSegment line, IEnumerable<LineSegment> existing)
    {
        var dx = line.EndPoint.X - line.StartPoint.X;
        var dy = line.EndPoint.Y - line.StartPoint.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A line this short cannot be normalised to a unit direction, so it is kept whole.
        if (length <= Tolerance) return new List<CurveSegment> { line.Clone() };
        dx /= length;
        dy /= length;
        var cuts = new List<(double A, double B)>();
        foreach (var segment in existing)
        {
            var ex = segment.StartPoint.X - line.StartPoint.X;
            var ey = segment.StartPoint.Y - line.StartPoint.Y;
            var fx = segment.EndPoint.X - line.StartPoint.X;
            var fy = segment.EndPoint.Y - line.StartPoint.Y;
            // Each cross product with the unit direction is the perpendicular distance of an
            // endpoint from the line's infinite extension, and both endpoints must lie within
            // Tolerance.
            if (Math.Abs(ex * dy - ey * dx) > Tolerance || Math.Abs(fx * dy - fy * dx) > Tolerance) continue;
            // a and b are positions along the line measured from its start, then clamped to
            // 0..length. Example: line (0,0)-(10,0) against (4,0)-(12,0) gives a=4, b=12 and the
            // cut (4,10), leaving only (0,0)-(4,0).
            var a = ex * dx + ey * dy;
            var b = fx * dx + fy * dy;
            var start = Math.Max(0, Math.Min(a, b));
            var end = Math.Min(length, Math.Max(a, b));
            if (end - start > Tolerance) cuts.Add((start, end));
        }
        if (cuts.Count == 0) return new List<CurveSegment> { line.Clone() };
        var output = new List<CurveSegment>();
        var cursor = 0.0;
        // Cuts sorted by start; taking the larger cursor merges overlapping or nested cuts, so
        // pieces come only from the uncovered gaps.
        foreach (var cut in cuts.OrderBy(c => c.A))
        {
            Add(cursor, cut.A);
            cursor = Math.Max(cursor, cut.B);
        }
        Add(cursor, length);
        return output;

        void Add(double start, double end)
        {
            if (end - start <= Tolerance) return;
            var piece = new LineSegment(new TELVIBEX.Occt.Pnt2d(line.StartPoint.X + start * dx, line.StartPoint.Y + start * dy),
                new TELVIBEX.Occt.Pnt2d(line.StartPoint.X + end * dx, line.StartPoint.Y + end * dy));
            // Only a piece beginning at the original start point carries the line's flags; every
            // other piece gets false.
            piece.IsSmooth = start == 0 && line.IsSmooth;
            piece.IsSymmetric = start == 0 && line.IsSymmetric;
            output.Add(piece);
        }
    }

    private static bool SameCurve(CurveSegment a, CurveSegment b)
    {
        if (a.Type != b.Type) return false;
        // Full circles start and end at the same point, which may lie anywhere on the circle, so
        // they match on center and radius alone.
        if (a is ArcSegment arcA && b is ArcSegment arcB && Math.Abs(Sweep(arcA) - 2 * Math.PI) <= 1e-12 && Math.Abs(Sweep(arcB) - 2 * Math.PI) <= 1e-12)
            return Near(arcA.Center, arcB.Center) && Math.Abs(arcA.Radius - arcB.Radius) <= Tolerance;
        if (SameDirection(a, b)) return true;
        // The clone is reversed so that the accepted piece passed in as b is not changed.
        var reversed = b.Clone();
        reversed.Reverse();
        return SameDirection(a, reversed);
    }

    internal static bool SameDirection(CurveSegment a, CurveSegment b)
    {
        if (!Near(a.StartPoint, b.StartPoint) || !Near(a.EndPoint, b.EndPoint)) return false;
        // Arcs also compare arc-length difference and midpoint, which separates two arcs with the
        // same ends and center that go round opposite sides. Spline knots use a tighter bound, and
        // weights must match exactly.
        return a switch
        {
            LineSegment _ => b is LineSegment,
            ArcSegment arcA => b is ArcSegment arcB && Near(arcA.Center, arcB.Center) && Math.Abs(arcA.Radius - arcB.Radius) <= Tolerance && Math.Abs(Sweep(arcA) - Sweep(arcB)) * Math.Max(arcA.Radius, arcB.Radius) <= Tolerance && Near(Midpoint(arcA), Midpoint(arcB)),
            Bezier2Segment bezierA => b is Bezier2Segment bezierB && Near(bezierA.ControlPoint, bezierB.ControlPoint),
            Bezier3Segment bezierA => b is Bezier3Segment bezierB && Near(bezierA.ControlPoint1, bezierB.ControlPoint1) && Near(bezierA.ControlPoint2, bezierB.ControlPoint2),
            BSplineSegment splineA => b is BSplineSegment splineB && splineA.Degree == splineB.Degree && splineA.ControlPoints.Count == splineB.ControlPoints.Count && splineA.ControlPoints.Zip(splineB.ControlPoints).All(p => Near(p.First, p.Second)) && splineA.Multiplicities.SequenceEqual(splineB.Multiplicities) && splineA.Knots.Count == splineB.Knots.Count && splineA.Knots.Zip(splineB.Knots).All(p => Math.Abs(p.First - p.Second) <= 1e-12) && Weights(splineA).SequenceEqual(Weights(splineB)),
            _ => false
        };
    }

    /// <summary>
    /// Missing or empty weights count as all 1.0, so an unweighted spline equals one with explicit
    /// unit weights.
    /// </summary>
    private static IEnumerable<double> Weights(BSplineSegment s) => s.Weights is { Count: > 0 } weights ? weights : Enumerable.Repeat(1.0, s.ControlPoints.Count);

    private static double Sweep(ArcSegment a)
    {
        // The sign follows the travel direction and the result is normalised to 0..2π. Example:
        // StartAngle 3π/2, EndAngle 0, counterclockwise gives -3π/2, returned as π/2.
        var sweep = (a.EndAngle - a.StartAngle) * (a.IsCounterClockwise ? 1 : -1);
        if (Math.Abs(sweep) >= 2 * Math.PI - 1e-12) return 2 * Math.PI;
        return sweep < 0 ? sweep + 2 * Math.PI : sweep;
    }

    private static TELVIBEX.Occt.Pnt2d Midpoint(ArcSegment a)
    {
        // Half the sweep is stepped in the direction of travel, so the point lies on the arc
        // itself and not on its complement.
        var angle = a.StartAngle + Sweep(a) * 0.5 * (a.IsCounterClockwise ? 1 : -1);
        return new TELVIBEX.Occt.Pnt2d(a.Center.X + a.Radius * Math.Cos(angle), a.Center.Y + a.Radius * Math.Sin(angle));
    }

    private static bool Near(TELVIBEX.Occt.Pnt2d a, TELVIBEX.Occt.Pnt2d b) => a.Distance(b) <= Tolerance;
    private static bool Finite(TELVIBEX.Occt.Pnt2d p) => double.IsFinite(p.X) && double.IsFinite(p.Y);
}

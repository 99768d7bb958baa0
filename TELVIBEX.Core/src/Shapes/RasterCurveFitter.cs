/*
 * Turns a polyline of 2D sample points into an open or closed CurvePath made of cubic Bézier
 * segments, plus line segments on the fallback route. Fit first drops repeated and non-finite
 * samples and thins very long inputs. It then tries a global fit: it finds corners by turning
 * angle, cuts the points into runs between corners or chosen seams, and fits each run with
 * recursively split cubics whose handle lengths come from a least-squares solve and whose
 * parameters are refined by Newton steps. If that fit hits a limit or degenerate geometry it
 * throws FitLimitExceededException, and a result that fails IsSafePath is rejected. In both cases
 * FitFallback simplifies the points with Douglas–Peucker and joins them with Catmull-Rom-style
 * cubics, and the token is checked periodically along every route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Core.Shapes
{
    internal static class RasterCurveFitter
    {
        /// <summary>
        /// Upper bound on segments in one output path; FitGlobally aborts past it and FitFallback
        /// thins its simplified points down to about this many.
        /// </summary>
        private const int MaxSegmentsPerPath = 256;
        /// <summary>
        /// Inputs longer than this are thinned by a fixed stride in Fit before any fitting, which
        /// keeps the corner and error searches bounded.
        /// </summary>
        private const int MaxInputSamplesPerPath = 16384;
        /// <summary>
        /// Deepest split recursion FitCubicRecursive allows before the global fit is abandoned.
        /// </summary>
        private const int MaxFitDepth = 32;

        /// <summary>
        /// Control points of one cubic in the global fit: P0 and P3 are the on-curve ends, P1 and
        /// P2 the handles.
        /// </summary>
        private sealed class Cubic
        {
            internal Pnt2d P0;
            internal Pnt2d P1;
            internal Pnt2d P2;
            internal Pnt2d P3;
        }

        /// <summary>
        /// Thrown only inside the global fit when a limit or a degenerate result is hit; Fit
        /// catches it and switches to FitFallback, while cancellation exceptions pass through.
        /// </summary>
        private sealed class FitLimitExceededException : Exception;

        /// <summary>
        /// A fitted cubic plus whether it meets the previous piece with a matching tangent; within
        /// a run only the first piece takes the caller's flag, later ones are smooth.
        /// </summary>
        private sealed class FittedPiece
        {
            internal FittedPiece(Cubic cubic, bool isSmoothAtStart)
            {
                Cubic = cubic;
                IsSmoothAtStart = isSmoothAtStart;
            }

            internal Cubic Cubic { get; }
            internal bool IsSmoothAtStart { get; }
        }

        /// <summary>
        /// Returns null when fewer than three distinct points (closed) or two (open) remain. The
        /// smoothing dial only affects the fallback route, cornerSmoothing raises the corner angle
        /// thresholds on both routes, and closedContourSmoothingBlend only acts on closed input
        /// during the global fit.
        /// </summary>
        internal static CurvePath? Fit(
            IReadOnlyList<Pnt2d> samples,
            bool closed,
            double tolerance,
            int smoothing,
            int cornerSmoothing,
            CancellationToken cancellationToken = default,
            double closedContourSmoothingBlend = 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The duplicate threshold is 5% of tolerance, so tolerance 2 drops a sample within 0.1
            // of the previously kept one; the 1e-9 floor keeps a zero tolerance from admitting
            // exact repeats.
            var points = RemoveDuplicates(samples, closed, Math.Max(tolerance * 0.05, 1e-9), cancellationToken);
            if (points.Count < (closed ? 3 : 2))
                return null;

            if (points.Count > MaxInputSamplesPerPath)
            {
                // Example: 40,000 points give step ceil(40000 / 16384) = 3, keeping every third
                // point, 13,334 in all.
                int step = (int)Math.Ceiling(points.Count / (double)MaxInputSamplesPerPath);
                var sampled = new List<Pnt2d>(MaxInputSamplesPerPath + 1);
                for (int i = 0; i < points.Count; i += step)
                    sampled.Add(points[i]);
                // The stride can skip the final sample of an open path, so it is appended to keep
                // the true end point; closed paths wrap and need no explicit end.
                if (!closed && sampled[^1].Distance(points[^1]) > 1e-9)
                    sampled.Add(points[^1]);
                points = sampled;
            }

            // Closed contours get a slightly tighter budget: tolerance 1 allows 0.45 of
            // point-to-curve distance per cubic on a closed path and 0.5 on an open one.
            double error = Math.Max(tolerance * (closed ? 0.45 : 0.5), 1e-6);
            try
            {
                // Only FitLimitExceededException is swallowed here, so an
                // OperationCanceledException from the token reaches the caller; a path that
                // returns but fails the IsSafePath checks also falls through to the fallback.
                var globalPath = FitGlobally(points, closed, error, cornerSmoothing, cancellationToken, closedContourSmoothingBlend);
                if (IsSafePath(globalPath, closed))
                    return globalPath;
            }
            catch (FitLimitExceededException)
            {
            }

            // The fallback receives the full tolerance for its simplification, not the reduced
            // error budget used above.
            return FitFallback(points, closed, tolerance, smoothing, cornerSmoothing, cancellationToken);
        }

        /// <summary>
        /// Simplifies the points, then emits one segment per remaining edge: a line between two
        /// corners, otherwise a cubic whose handles follow tangents taken from neighbouring points.
        /// </summary>
        private static CurvePath? FitFallback(
            List<Pnt2d> inputPoints,
            bool closed,
            double tolerance,
            int smoothing,
            int cornerSmoothing,
            CancellationToken cancellationToken)
        {
            var points = closed
                ? SimplifyClosed(inputPoints, tolerance, cancellationToken)
                : SimplifyOpen(inputPoints, tolerance, cancellationToken);
            if (points.Count < (closed ? 3 : 2))
                return null;

            // Same stride thinning as in Fit, which keeps the edge count near MaxSegmentsPerPath;
            // for example 600 points give step 3 and 200 kept points.
            if (points.Count > MaxSegmentsPerPath)
            {
                int step = (int)Math.Ceiling(points.Count / (double)MaxSegmentsPerPath);
                var bounded = new List<Pnt2d>(MaxSegmentsPerPath + 1);
                for (int i = 0; i < points.Count; i += step)
                    bounded.Add(points[i]);
                if (!closed && bounded[^1].Distance(points[^1]) > 1e-9)
                    bounded.Add(points[^1]);
                points = bounded;
            }

            var path = new CurvePath
            {
                IsClosed = closed,
                OperandIndex = 0
            };

            int count = points.Count;
            // Two open points have no neighbours to derive tangents from, so one straight segment
            // is the whole path.
            if (!closed && count == 2)
            {
                path.Segments.Add(new LineSegment(points[0], points[1]));
                return path;
            }

            // Corners are detected on the simplified points, so angles here are measured across
            // the coarser polyline.
            var corners = FindCorners(points, closed, cornerSmoothing);
            var tangents = new (double X, double Y)[count];
            // Tension runs from 0.35 / 6 ≈ 0.058 at smoothing 0 to 1 / 6 ≈ 0.167 at 100; at 1/6
            // the handle is (next − previous) / 6, the usual Catmull-Rom spacing.
            double tension = (0.35 + 0.65 * Math.Clamp(smoothing, 0, 100) / 100.0) / 6.0;
            for (int i = 0; i < count; i++)
            {
                // Corners keep the array's default zero tangent, which puts the handle on the end
                // point and leaves a sharp join; FindCorners marks open end points as corners, so
                // they get no handle either.
                if (corners[i])
                    continue;

                int previous = i - 1;
                int next = i + 1;
                if (closed)
                {
                    if (previous < 0) previous = count - 1;
                    if (next >= count) next = 0;
                }
                else
                {
                    if (previous < 0) previous = i;
                    if (next >= count) next = i;
                }

                tangents[i] = ((points[next].X - points[previous].X) * tension,
                               (points[next].Y - points[previous].Y) * tension);
            }

            // Closed paths include the wrapping edge from the last point back to the first.
            int edgeCount = closed ? count : count - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                // The token is checked once every 64 edges to keep the loop cheap.
                if ((i & 63) == 0) cancellationToken.ThrowIfCancellationRequested();

                int next = (i + 1) % count;
                var p0 = points[i];
                var p3 = points[next];
                double chord = p0.Distance(p3);
                // Coincident neighbours would produce a zero-length segment, so that edge is
                // skipped.
                if (chord < 1e-9)
                    continue;

                // With corners at both ends both tangents are zero, so a straight line segment
                // stands in for the cubic.
                if (corners[i] && corners[next])
                {
                    path.Segments.Add(new LineSegment(p0, p3));
                    continue;
                }

                // Each handle is capped at 45% of the chord so a long tangent cannot overshoot on
                // a short edge; a tangent of length 5 on a chord of 4 is scaled down to 1.8.
                var outTangent = Limit(tangents[i], chord * 0.45);
                var inTangent = Limit(tangents[next], chord * 0.45);
                var c1 = new Pnt2d(p0.X + outTangent.X, p0.Y + outTangent.Y);
                var c2 = new Pnt2d(p3.X - inTangent.X, p3.Y - inTangent.Y);
                path.Segments.Add(new Bezier3Segment(p0, c1, c2, p3)
                {
                    IsSmooth = !corners[i],
                    IsSymmetric = false
                });
            }

            // Null when every edge was degenerate and nothing was emitted.
            return path.Segments.Count > 0 ? path : null;
        }

        /// <summary>
        /// Detects stable corners, optionally smooths a closed contour away from them, cuts the
        /// points into runs, and fits each run. It throws FitLimitExceededException instead of
        /// returning a partial path.
        /// </summary>
        private static CurvePath? FitGlobally(
            List<Pnt2d> points,
            bool closed,
            double error,
            int cornerSmoothing,
            CancellationToken cancellationToken,
            double closedContourSmoothingBlend)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var corners = FindStableCorners(points, closed, error, cornerSmoothing, cancellationToken);
            var cornerSet = new HashSet<int>(corners);

            // Smoothing keeps the point count, so corner indices found above stay valid for the
            // points that are fitted.
            if (closed && closedContourSmoothingBlend > 0)
                points = SmoothClosedContour(points, cornerSet, closedContourSmoothingBlend, cancellationToken);

            var pieces = new List<FittedPiece>();

            if (closed)
            {
                // Closed contours need at least two cut points so each run has distinct ends: with
                // no corners the leftmost point is used, and with a single seam the point half the
                // perimeter away is added.
                var seams = new List<int>(corners);
                if (seams.Count == 0)
                    seams.Add(FindStableClosedSeam(points));
                if (seams.Count == 1)
                {
                    int opposite = FindOppositeByArcLength(points, seams[0]);
                    // If the arc-length walk lands back on the seam, the index half the point
                    // count away is used instead.
                    if (opposite == seams[0])
                        opposite = (seams[0] + points.Count / 2) % points.Count;
                    seams.Add(opposite);
                }

                // Distinct and sorted, so consecutive seams bound the runs in walking order; fewer
                // than two would leave no run with distinct ends.
                seams = seams.Distinct().OrderBy(index => index).ToList();
                if (seams.Count < 2)
                    throw new FitLimitExceededException();

                for (int i = 0; i < seams.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int start = seams[i];
                    // The last run wraps from the highest seam back to the first, so the runs
                    // cover the whole loop and neighbouring runs share their seam point.
                    int end = seams[(i + 1) % seams.Count];
                    var run = CollectClosedRun(points, start, end);
                    // A run starts smooth only at a seam added above, not at a detected corner.
                    AppendFittedRun(run, !cornerSet.Contains(start), error, pieces, cancellationToken);
                }
            }
            else
            {
                // Open runs are cut at both end points and at interior corners; corners at the
                // very ends are dropped because the ends are already cuts.
                var ends = new List<int> { 0 };
                ends.AddRange(corners.Where(index => index > 0 && index < points.Count - 1));
                ends.Add(points.Count - 1);
                ends = ends.Distinct().OrderBy(index => index).ToList();

                for (int i = 0; i < ends.Count - 1; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int start = ends[i];
                    int end = ends[i + 1];
                    // The first run has nothing before it and every later run starts at an
                    // interior corner, so open runs all start with the smooth flag off.
                    AppendFittedRun(points.GetRange(start, end - start + 1), i > 0 && !cornerSet.Contains(start),
                        error, pieces, cancellationToken);
                }
            }

            // No pieces, or more than the cap, makes the global result unusable and hands control
            // back to Fit.
            if (pieces.Count == 0 || pieces.Count > MaxSegmentsPerPath)
                throw new FitLimitExceededException();

            var path = new CurvePath
            {
                IsClosed = closed,
                OperandIndex = 0
            };

            foreach (var piece in pieces)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cubic = piece.Cubic;
                // A non-finite control point or a piece whose ends coincide makes the whole global
                // result invalid rather than just that piece.
                if (!IsFinite(cubic.P0) || !IsFinite(cubic.P1) ||
                    !IsFinite(cubic.P2) || !IsFinite(cubic.P3) ||
                    cubic.P0.Distance(cubic.P3) < 1e-9)
                {
                    throw new FitLimitExceededException();
                }

                // The fitted control points are used directly; IsSmooth records whether the join
                // at the segment's start is tangent-continuous.
                path.Segments.Add(new Bezier3Segment(cubic.P0, cubic.P1, cubic.P2, cubic.P3)
                {
                    IsSmooth = piece.IsSmoothAtStart,
                    IsSymmetric = false
                });
            }

            return path;
        }

        /// <summary>
        /// Applies a periodic Gaussian-like 5-point stencil to the contour points while
        /// skipping detected corners and their neighbours. The smoothed position is then
        /// blended with the original point by <paramref name="blend"/>.
        /// </summary>
        private static List<Pnt2d> SmoothClosedContour(
            IReadOnlyList<Pnt2d> points,
            IReadOnlySet<int> corners,
            double blend,
            CancellationToken cancellationToken)
        {
            int count = points.Count;
            // Fewer than five points cannot fill the five-point window without it overlapping
            // itself, so the contour is returned as a copy, as it is for a non-finite blend.
            if (count < 5 || !double.IsFinite(blend))
                return new List<Pnt2d>(points);

            blend = Math.Clamp(blend, 0, 1);
            if (blend <= 0)
                return new List<Pnt2d>(points);

            var isProtected = new bool[count];
            // Each corner and the two points on either side keep their positions, so no stencil
            // pulls a sharp corner round; indices wrap around the ring.
            foreach (int corner in corners)
                for (int offset = -2; offset <= 2; offset++)
                    isProtected[(corner + offset + count) % count] = true;

            var smoothed = new List<Pnt2d>(count);
            for (int i = 0; i < count; i++)
            {
                // The token is checked once every 4096 points.
                if ((i & 0x0fff) == 0) cancellationToken.ThrowIfCancellationRequested();

                if (isProtected[i])
                {
                    smoothed.Add(points[i]);
                    continue;
                }

                var p0 = points[(i - 2 + count) % count];
                var p1 = points[(i - 1 + count) % count];
                var center = points[i];
                var p3 = points[(i + 1) % count];
                var p4 = points[(i + 2) % count];
                // Weights 1-4-6-4-1 sum to 16 and read only original positions, so the result does
                // not depend on loop order and evenly spaced points on a straight line map onto
                // themselves.
                double sx = (p0.X + 4 * p1.X + 6 * center.X + 4 * p3.X + p4.X) / 16.0;
                double sy = (p0.Y + 4 * p1.Y + 6 * center.Y + 4 * p3.Y + p4.Y) / 16.0;
                // The point moves toward its stencil average by the blend fraction; blend 0.5
                // moves it halfway.
                smoothed.Add(new Pnt2d(
                    center.X + (sx - center.X) * blend,
                    center.Y + (sy - center.Y) * blend));
            }

            return smoothed;
        }

        /// <summary>
        /// Fits one run into one or more cubics and appends them, enforcing the segment cap across
        /// all runs of the path.
        /// </summary>
        private static void AppendFittedRun(
            List<Pnt2d> run,
            bool isSmoothAtStart,
            double error,
            List<FittedPiece> output,
            CancellationToken cancellationToken)
        {
            if (run == null || run.Count < 2)
                return;

            var cubics = new List<Cubic>();
            var left = EstimateLeftTangent(run, 0, run.Count - 1);
            var right = EstimateRightTangent(run, 0, run.Count - 1);
            // The error is squared once here so per-point comparisons need no square roots.
            FitCubicRecursive(run, 0, run.Count - 1, left, right, error * error, 0, cubics, cancellationToken);

            for (int i = 0; i < cubics.Count; i++)
            {
                if (output.Count >= MaxSegmentsPerPath)
                    throw new FitLimitExceededException();
                // Later cubics meet at split points where both sides share one tangent line, so
                // they are marked smooth regardless of the run's start flag.
                output.Add(new FittedPiece(cubics[i], i == 0 ? isSmoothAtStart : true));
            }
        }

        /// <summary>
        /// Fits one cubic to points[first..last] with fixed unit end tangents and accepts it if the
        /// worst point is within the error. Otherwise it tries reparameterising, then splits at the
        /// worst point and fits both halves, which share the split point.
        /// </summary>
        private static void FitCubicRecursive(
            IReadOnlyList<Pnt2d> points,
            int first,
            int last,
            (double X, double Y) leftTangent,
            (double X, double Y) rightTangent,
            double errorSquared,
            int depth,
            List<Cubic> output,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (depth > MaxFitDepth || output.Count >= MaxSegmentsPerPath)
                throw new FitLimitExceededException();

            int length = last - first + 1;
            if (length < 2)
                return;

            // Two points leave nothing interior to fit, so handles of a third of the chord along
            // each tangent are used directly.
            if (length == 2)
            {
                double distance = points[first].Distance(points[last]) / 3.0;
                output.Add(new Cubic
                {
                    P0 = points[first],
                    P1 = Add(points[first], Scale(leftTangent, distance)),
                    P2 = Add(points[last], Scale(rightTangent, distance)),
                    P3 = points[last]
                });
                return;
            }

            var parameters = ChordLengthParameterize(points, first, last);
            var cubic = GenerateBezier(points, first, last, parameters, leftTangent, rightTangent);
            var error = ComputeMaxError(points, first, last, cubic, parameters, cancellationToken);
            if (error.MaximumSquaredError <= errorSquared)
            {
                output.Add(cubic);
                return;
            }

            // Squared errors up to 16 times the limit, that is up to four times the distance, are
            // refined by up to four Newton rounds; refinement stops early if a round improves by
            // less than 0.1% or the parameters stop increasing.
            if (error.MaximumSquaredError <= errorSquared * 16)
            {
                double previous = error.MaximumSquaredError;
                for (int i = 0; i < 4; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var refined = Reparameterize(points, first, last, parameters, cubic);
                    if (refined == null)
                        break;
                    parameters = refined;
                    cubic = GenerateBezier(points, first, last, parameters, leftTangent, rightTangent);
                    error = ComputeMaxError(points, first, last, cubic, parameters, cancellationToken);
                    if (error.MaximumSquaredError <= errorSquared)
                    {
                        output.Add(cubic);
                        return;
                    }
                    if (error.MaximumSquaredError >= previous * 0.999)
                        break;
                    previous = error.MaximumSquaredError;
                }
            }

            // The split must be interior so both halves keep at least two points and
            // EstimateCenterTangent can read center ± 1.
            int split = Math.Clamp(error.SplitIndex, first + 1, last - 1);
            if (split <= first || split >= last)
                split = first + length / 2;
            // The center tangent points back toward first: the left half uses it as its right
            // tangent and the right half gets its negation, so both cubics meet on one tangent
            // line.
            var center = EstimateCenterTangent(points, first, split, last);

            FitCubicRecursive(points, first, split, leftTangent, center, errorSquared,
                depth + 1, output, cancellationToken);
            FitCubicRecursive(points, split, last, Negate(center), rightTangent, errorSquared,
                depth + 1, output, cancellationToken);
        }

        /// <summary>
        /// Solves a 2×2 least-squares system for handle lengths alpha0 and alpha1 along the fixed
        /// end tangents, so that P1 = p0 + alpha0·left and P2 = p3 + alpha1·right best match the
        /// points at their parameters.
        /// </summary>
        private static Cubic GenerateBezier(
            IReadOnlyList<Pnt2d> points,
            int first,
            int last,
            IReadOnlyList<double> parameters,
            (double X, double Y) leftTangent,
            (double X, double Y) rightTangent)
        {
            double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
            var p0 = points[first];
            var p3 = points[last];

            for (int i = 0; i <= last - first; i++)
            {
                double u = parameters[i];
                double t = 1.0 - u;
                double b0 = t * t * t;
                double b1 = 3 * u * t * t;
                double b2 = 3 * u * u * t;
                double b3 = u * u * u;

                var a1 = Scale(leftTangent, b1);
                var a2 = Scale(rightTangent, b2);
                // The part of the curve that does not depend on the alphas: with both handles at
                // zero length, P1 = p0 and P2 = p3, leaving p0(b0 + b1) + p3(b2 + b3).
                double known0 = p0.X * (b0 + b1) + p3.X * (b2 + b3);
                double known1 = p0.Y * (b0 + b1) + p3.Y * (b2 + b3);
                double residual0 = points[first + i].X - known0;
                double residual1 = points[first + i].Y - known1;

                c00 += Dot(a1, a1);
                c01 += Dot(a1, a2);
                c11 += Dot(a2, a2);
                x0 += a1.X * residual0 + a1.Y * residual1;
                x1 += a2.X * residual0 + a2.Y * residual1;
            }

            // Cramer's rule; a zero determinant gives NaN so the fallback below is taken.
            double determinant = c00 * c11 - c01 * c01;
            double alpha0 = determinant == 0 ? double.NaN : (x0 * c11 - x1 * c01) / determinant;
            double alpha1 = determinant == 0 ? double.NaN : (c00 * x1 - c01 * x0) / determinant;
            double chord = p0.Distance(p3);
            double epsilon = Math.Max(chord * 1e-6, 1e-9);
            double maximumHandle = Math.Max(chord * 4, epsilon);

            // Handles that are non-finite, shorter than epsilon (including negative) or longer
            // than four chords are replaced by chord / 3 each; a chord of 9 gives handles of
            // length 3.
            if (!double.IsFinite(alpha0) || !double.IsFinite(alpha1) ||
                alpha0 < epsilon || alpha1 < epsilon ||
                alpha0 > maximumHandle || alpha1 > maximumHandle)
            {
                alpha0 = chord / 3.0;
                alpha1 = chord / 3.0;
            }

            return new Cubic
            {
                P0 = p0,
                P1 = Add(p0, Scale(leftTangent, alpha0)),
                P2 = Add(p3, Scale(rightTangent, alpha1)),
                P3 = p3
            };
        }

        /// <summary>
        /// Parameters are normalised cumulative distances along the points: step lengths 1 and 3
        /// give 0, 0.25, 1. If all points coincide, uniform spacing i / (n − 1) is used instead.
        /// </summary>
        private static double[] ChordLengthParameterize(IReadOnlyList<Pnt2d> points, int first, int last)
        {
            var result = new double[last - first + 1];
            for (int i = first + 1; i <= last; i++)
                result[i - first] = result[i - first - 1] + points[i].Distance(points[i - 1]);
            double total = result[^1];
            if (total <= 1e-12)
            {
                for (int i = 1; i < result.Length; i++)
                    result[i] = i / (double)(result.Length - 1);
            }
            else
            {
                for (int i = 1; i < result.Length; i++) result[i] /= total;
            }
            return result;
        }

        /// <summary>
        /// Returns the largest squared distance between an interior point and the curve at its
        /// Newton-refined parameter, plus that point's index for splitting; end points are skipped
        /// because the cubic passes through them.
        /// </summary>
        private static (double MaximumSquaredError, int SplitIndex) ComputeMaxError(
            IReadOnlyList<Pnt2d> points,
            int first,
            int last,
            Cubic cubic,
            IReadOnlyList<double> parameters,
            CancellationToken cancellationToken)
        {
            double maximum = 0;
            // If every interior error is zero, the midpoint remains the split index.
            int split = first + (last - first) / 2;
            for (int i = first + 1; i < last; i++)
            {
                if ((i & 0xff) == 0) cancellationToken.ThrowIfCancellationRequested();
                // Parameters are indexed relative to first, points absolutely.
                double refined = NewtonRaphson(cubic, points[i], parameters[i - first]);
                var evaluated = Evaluate(cubic, refined);
                double dx = evaluated.X - points[i].X;
                double dy = evaluated.Y - points[i].Y;
                double error = dx * dx + dy * dy;
                if (error > maximum)
                {
                    maximum = error;
                    split = i;
                }
            }
            return (maximum, split);
        }

        /// <summary>
        /// Refines each interior parameter with Newton steps while keeping them strictly increasing
        /// inside (0, 1). Returns null if any value is non-finite, is not at least 1e-7 above its
        /// predecessor, or reaches 0.9999999, and the caller then stops refining.
        /// </summary>
        private static double[]? Reparameterize(
            IReadOnlyList<Pnt2d> points,
            int first,
            int last,
            IReadOnlyList<double> parameters,
            Cubic cubic)
        {
            var output = new double[parameters.Count];
            output[0] = 0;
            output[^1] = 1;
            double previous = 0;
            for (int i = 1; i < output.Length - 1; i++)
            {
                double value = NewtonRaphson(cubic, points[first + i], parameters[i]);
                if (!double.IsFinite(value) || value <= previous + 1e-7 || value >= 0.9999999)
                    return null;
                output[i] = value;
                previous = value;
            }
            return output;
        }

        /// <summary>
        /// Minimises |B(u) − point|² by Newton steps on f(u) = (B − point)·B′, with f′(u) = B′·B′ +
        /// (B − point)·B″. It runs at most three steps, each clamped to [0, 1], and stops on a tiny
        /// denominator, a non-finite step or a move below 1e-7.
        /// </summary>
        private static double NewtonRaphson(Cubic cubic, Pnt2d point, double parameter)
        {
            double u = Math.Clamp(parameter, 0, 1);
            for (int iteration = 0; iteration < 3; iteration++)
            {
                var value = Evaluate(cubic, u);
                var derivative = EvaluateFirstDerivative(cubic, u);
                var second = EvaluateSecondDerivative(cubic, u);
                double dx = value.X - point.X;
                double dy = value.Y - point.Y;
                double numerator = dx * derivative.X + dy * derivative.Y;
                double denominator = derivative.X * derivative.X + derivative.Y * derivative.Y +
                                     dx * second.X + dy * second.Y;
                if (Math.Abs(denominator) < 1e-12)
                    break;
                double next = u - numerator / denominator;
                if (!double.IsFinite(next))
                    break;
                next = Math.Clamp(next, 0, 1);
                if (Math.Abs(next - u) < 1e-7)
                    return next;
                u = next;
            }
            return u;
        }

        /// <summary>
        /// Bernstein form (1−u)³P0 + 3u(1−u)²P1 + 3u²(1−u)P2 + u³P3; u = 0 gives P0 and u = 1 gives
        /// P3.
        /// </summary>
        private static Pnt2d Evaluate(Cubic cubic, double u)
        {
            double t = 1.0 - u;
            double b0 = t * t * t;
            double b1 = 3 * u * t * t;
            double b2 = 3 * u * u * t;
            double b3 = u * u * u;
            return new Pnt2d(
                cubic.P0.X * b0 + cubic.P1.X * b1 + cubic.P2.X * b2 + cubic.P3.X * b3,
                cubic.P0.Y * b0 + cubic.P1.Y * b1 + cubic.P2.Y * b2 + cubic.P3.Y * b3);
        }

        /// <summary>
        /// B′(u) = 3[(1−u)²(P1 − P0) + 2u(1−u)(P2 − P1) + u²(P3 − P2)].
        /// </summary>
        private static (double X, double Y) EvaluateFirstDerivative(Cubic cubic, double u)
        {
            double t = 1.0 - u;
            return (
                3 * (t * t * (cubic.P1.X - cubic.P0.X) + 2 * t * u * (cubic.P2.X - cubic.P1.X) +
                     u * u * (cubic.P3.X - cubic.P2.X)),
                3 * (t * t * (cubic.P1.Y - cubic.P0.Y) + 2 * t * u * (cubic.P2.Y - cubic.P1.Y) +
                     u * u * (cubic.P3.Y - cubic.P2.Y)));
        }

        /// <summary>
        /// B″(u) = 6[(1−u)(P2 − 2P1 + P0) + u(P3 − 2P2 + P1)], which is linear in u.
        /// </summary>
        private static (double X, double Y) EvaluateSecondDerivative(Cubic cubic, double u)
        {
            return (
                6 * ((1 - u) * (cubic.P2.X - 2 * cubic.P1.X + cubic.P0.X) +
                     u * (cubic.P3.X - 2 * cubic.P2.X + cubic.P1.X)),
                6 * ((1 - u) * (cubic.P2.Y - 2 * cubic.P1.Y + cubic.P0.Y) +
                     u * (cubic.P3.Y - 2 * cubic.P2.Y + cubic.P1.Y)));
        }

        /// <summary>
        /// Measures the turning angle at two window sizes, keeps points that turn sharply at both,
        /// then keeps only the best-scoring candidate in each neighbourhood. Returns at most 16
        /// indices in ascending order; fewer than seven points yield none.
        /// </summary>
        private static List<int> FindStableCorners(
            IReadOnlyList<Pnt2d> points,
            bool closed,
            double error,
            int cornerSmoothing,
            CancellationToken cancellationToken)
        {
            var candidates = new List<(int Index, double Score)>();
            int count = points.Count;
            if (count < 7)
                return new List<int>();

            double totalDistance = 0;
            int edgeCount = closed ? count : count - 1;
            for (int i = 0; i < edgeCount; i++)
                totalDistance += points[i].Distance(points[(i + 1) % count]);
            double averageDistance = totalDistance / Math.Max(1, edgeCount);
            if (!double.IsFinite(averageDistance) || averageDistance < 1e-12)
                return new List<int>();

            // Window half-size in points, taken from the larger of 2.5 × error and four average
            // edges and clamped to 3..12. With average edge 1 and error 2 this is max(5, 4) / 1 =
            // 5, and longHalfLength is then max(2, 5 / 2) = 2.
            int shortHalfLength = Math.Clamp((int)Math.Round(Math.Max(error * 2.5,
                averageDistance * 4) / averageDistance), 3, 12);
            int longHalfLength = Math.Max(2, shortHalfLength / 2);
            // Threshold runs from 55° at cornerSmoothing 0 to 110° at 100, so a higher setting
            // needs a sharper turn to count as a corner.
            double minimumAngle = (55 + Math.Clamp(cornerSmoothing, 0, 100) * 0.55) * Math.PI / 180.0;
            // Open paths only test points whose whole short window lies inside the path.
            int firstCandidate = closed ? 0 : shortHalfLength;
            int lastCandidate = closed ? count : count - shortHalfLength;

            for (int index = firstCandidate; index < lastCandidate; index++)
            {
                if ((index & 0xff) == 0) cancellationToken.ThrowIfCancellationRequested();

                double shortAngle = TurningAngle(points, index, shortHalfLength, closed);
                double longAngle = TurningAngle(points, index, longHalfLength, closed);
                // Both windows must turn past the threshold, the long one at 75% of it, and the
                // long angle must be at least 65% of the short one.
                if (shortAngle >= minimumAngle && longAngle >= minimumAngle * 0.75 &&
                    longAngle >= shortAngle * 0.65)
                {
                    // The score favours the long-window angle: long 1.5 rad and short 2 rad score
                    // 1.5 + 0.7 = 2.2.
                    candidates.Add((index, longAngle + shortAngle * 0.35));
                }
            }

            // Greedy suppression: highest score first, ties by lower index, skipping any candidate
            // within the radius of one already kept; on closed paths the distance is measured the
            // shorter way round.
            int suppressionRadius = Math.Max(3, shortHalfLength * 2);
            var selected = new List<int>();
            foreach (var candidate in candidates.OrderByDescending(item => item.Score).ThenBy(item => item.Index))
            {
                bool tooClose = selected.Any(existing =>
                {
                    int direct = Math.Abs(existing - candidate.Index);
                    int distance = closed ? Math.Min(direct, count - direct) : direct;
                    return distance <= suppressionRadius;
                });
                if (tooClose)
                    continue;
                selected.Add(candidate.Index);
                if (selected.Count >= 16)
                    break;
            }
            selected.Sort();
            return selected;
        }

        /// <summary>
        /// Angle between the incoming vector (before → index) and the outgoing vector (index →
        /// after): 0 on a straight line, π for a full reversal. Closed paths wrap indices; open
        /// paths return 0 when the window leaves the path, and so does any zero-length vector.
        /// </summary>
        private static double TurningAngle(IReadOnlyList<Pnt2d> points, int index, int radius, bool closed)
        {
            int count = points.Count;
            int before = index - radius;
            int after = index + radius;
            if (closed)
            {
                before = (before % count + count) % count;
                after %= count;
            }
            else if (before < 0 || after >= count)
            {
                return 0;
            }

            double ax = points[index].X - points[before].X;
            double ay = points[index].Y - points[before].Y;
            double bx = points[after].X - points[index].X;
            double by = points[after].Y - points[index].Y;
            double alength = Math.Sqrt(ax * ax + ay * ay);
            double blength = Math.Sqrt(bx * bx + by * by);
            if (alength < 1e-12 || blength < 1e-12)
                return 0;
            double value = (ax * bx + ay * by) / (alength * blength);
            return Math.Acos(Math.Clamp(value, -1, 1));
        }

        /// <summary>
        /// Picks the point with the smallest X, breaking ties within 1e-12 by smaller Y, so the
        /// seam depends on coordinates rather than on where the list starts.
        /// </summary>
        private static int FindStableClosedSeam(IReadOnlyList<Pnt2d> points)
        {
            int best = 0;
            for (int index = 1; index < points.Count; index++)
            {
                if (points[index].X < points[best].X ||
                    (Math.Abs(points[index].X - points[best].X) <= 1e-12 &&
                     points[index].Y < points[best].Y))
                    best = index;
            }
            return best;
        }

        /// <summary>
        /// Walks forward from start summing edge lengths and returns the first index at which half
        /// the closed perimeter is reached; with four unit edges starting at index 0 the sum
        /// reaches 2 at index 2.
        /// </summary>
        private static int FindOppositeByArcLength(IReadOnlyList<Pnt2d> points, int start)
        {
            double total = 0;
            for (int i = 0; i < points.Count; i++)
                total += points[i].Distance(points[(i + 1) % points.Count]);
            double target = total * 0.5;
            double traversed = 0;
            int index = start;
            for (int step = 1; step < points.Count; step++)
            {
                int next = (index + 1) % points.Count;
                traversed += points[index].Distance(points[next]);
                if (traversed >= target)
                    return next;
                index = next;
            }
            return (start + points.Count / 2) % points.Count;
        }

        /// <summary>
        /// Copies the points from start to end inclusive, walking forward and wrapping past the
        /// last index; the loop bound stops the walk after one lap.
        /// </summary>
        private static List<Pnt2d> CollectClosedRun(IReadOnlyList<Pnt2d> points, int start, int end)
        {
            var run = new List<Pnt2d>();
            int index = start;
            run.Add(points[index]);
            for (int i = 0; i < points.Count; i++)
            {
                if (index == end && i > 0)
                    break;
                index = (index + 1) % points.Count;
                run.Add(points[index]);
                if (index == end)
                    break;
            }
            return run;
        }

        /// <summary>
        /// Unit direction from first toward the point up to four steps ahead, capped at last; if
        /// that vector has zero length the chord to last is used, and (1, 0) if both do.
        /// </summary>
        private static (double X, double Y) EstimateLeftTangent(IReadOnlyList<Pnt2d> points, int first, int last)
        {
            int next = Math.Min(last, first + Math.Min(4, last - first));
            return Normalize(points[next].X - points[first].X, points[next].Y - points[first].Y,
                points[last].X - points[first].X, points[last].Y - points[first].Y);
        }

        /// <summary>
        /// Mirror of the left tangent, pointing from last back into the run, which is the direction
        /// GenerateBezier adds to p3 to place P2.
        /// </summary>
        private static (double X, double Y) EstimateRightTangent(IReadOnlyList<Pnt2d> points, int first, int last)
        {
            int previous = Math.Max(first, last - Math.Min(4, last - first));
            return Normalize(points[previous].X - points[last].X, points[previous].Y - points[last].Y,
                points[first].X - points[last].X, points[first].Y - points[last].Y);
        }

        /// <summary>
        /// Unit direction from up to two points after center toward up to two before, clamped to
        /// the run, with the immediate neighbours as fallback; it points back toward first.
        /// </summary>
        private static (double X, double Y) EstimateCenterTangent(
            IReadOnlyList<Pnt2d> points, int first, int center, int last)
        {
            int before = Math.Max(first, center - 2);
            int after = Math.Min(last, center + 2);
            return Normalize(points[before].X - points[after].X, points[before].Y - points[after].Y,
                points[center - 1].X - points[center + 1].X, points[center - 1].Y - points[center + 1].Y);
        }

        /// <summary>
        /// Returns a unit vector from (x, y), else from the fallback, else (1, 0), so callers never
        /// receive a zero direction.
        /// </summary>
        private static (double X, double Y) Normalize(double x, double y, double fallbackX, double fallbackY)
        {
            double length = Math.Sqrt(x * x + y * y);
            if (length < 1e-12)
            {
                x = fallbackX;
                y = fallbackY;
                length = Math.Sqrt(x * x + y * y);
            }
            return length < 1e-12 ? (1, 0) : (x / length, y / length);
        }

        private static (double X, double Y) Scale((double X, double Y) vector, double scale) =>
            (vector.X * scale, vector.Y * scale);

        private static (double X, double Y) Negate((double X, double Y) vector) => (-vector.X, -vector.Y);

        private static Pnt2d Add(Pnt2d point, (double X, double Y) vector) =>
            new Pnt2d(point.X + vector.X, point.Y + vector.Y);

        private static double Dot((double X, double Y) left, (double X, double Y) right) =>
            left.X * right.X + left.Y * right.Y;

        private static bool IsFinite(Pnt2d point) =>
            double.IsFinite(point.X) && double.IsFinite(point.Y);

        /// <summary>
        /// Checks the segment count against the cap, the closed flag, that segments and handles are
        /// finite and non-degenerate, that consecutive segments meet within 1e-6 and, for closed
        /// paths, that the last end meets the first start.
        /// </summary>
        private static bool IsSafePath(CurvePath? path, bool closed)
        {
            if (path?.Segments == null || path.Segments.Count == 0 ||
                path.Segments.Count > MaxSegmentsPerPath || path.IsClosed != closed)
            {
                return false;
            }

            for (int i = 0; i < path.Segments.Count; i++)
            {
                var segment = path.Segments[i];
                if (segment == null ||
                    !IsFinite(segment.StartPoint) || !IsFinite(segment.EndPoint) ||
                    segment.StartPoint.Distance(segment.EndPoint) < 1e-9)
                {
                    return false;
                }
                if (segment is Bezier3Segment bezier &&
                    (!IsFinite(bezier.ControlPoint1) || !IsFinite(bezier.ControlPoint2)))
                {
                    return false;
                }
                if (i > 0 && path.Segments[i - 1].EndPoint.Distance(segment.StartPoint) > 1e-6)
                    return false;
            }

            return !closed || path.Segments[^1].EndPoint.Distance(path.Segments[0].StartPoint) <= 1e-6;
        }

        /// <summary>
        /// Drops non-finite samples and any sample within tolerance of the last kept one; for
        /// closed input a last point matching the first is removed because the loop closes by
        /// itself. Null input gives an empty list.
        /// </summary>
        private static List<Pnt2d> RemoveDuplicates(
            IReadOnlyList<Pnt2d> samples,
            bool closed,
            double tolerance,
            CancellationToken cancellationToken)
        {
            var output = new List<Pnt2d>(samples?.Count ?? 0);
            if (samples == null)
                return output;
            for (int i = 0; i < samples.Count; i++)
            {
                // The token is checked once every 16,384 samples.
                if ((i & 0x3fff) == 0) cancellationToken.ThrowIfCancellationRequested();
                var point = samples[i];
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                    continue;
                if (output.Count == 0 || output[^1].Distance(point) > tolerance)
                    output.Add(point);
            }
            if (closed && output.Count > 1 && output[0].Distance(output[^1]) <= tolerance)
                output.RemoveAt(output.Count - 1);
            return output;
        }

        /// <summary>
        /// Splits the ring at point 0 and the point farthest from it, simplifies each half as an
        /// open chain, then rejoins them. With 10 points and anchor 5 the halves are 0..5 and 5..9
        /// followed by 0, so both end points survive simplification.
        /// </summary>
        private static List<Pnt2d> SimplifyClosed(List<Pnt2d> points, double tolerance,
            CancellationToken cancellationToken)
        {
            if (points.Count <= 4 || tolerance <= 0)
                return points;

            int anchor = 1;
            double bestDistance = 0;
            for (int i = 1; i < points.Count; i++)
            {
                if ((i & 0x3fff) == 0) cancellationToken.ThrowIfCancellationRequested();
                double distance = points[0].Distance(points[i]);
                if (distance > bestDistance)
                {
                    bestDistance = distance;
                    anchor = i;
                }
            }

            if (anchor <= 0 || anchor >= points.Count)
                return points;

            var first = points.Take(anchor + 1).ToList();
            var second = points.Skip(anchor).ToList();
            second.Add(points[0]);
            first = SimplifyOpen(first, tolerance, cancellationToken);
            second = SimplifyOpen(second, tolerance, cancellationToken);

            // The second half's first point (the anchor) and last point (point 0) are already in
            // the first half, so only its interior is added.
            var combined = new List<Pnt2d>(first.Count + second.Count - 2);
            combined.AddRange(first);
            for (int i = 1; i < second.Count - 1; i++)
                combined.Add(second[i]);
            // If simplification leaves fewer than three points, the unsimplified ring is returned.
            return combined.Count >= 3 ? combined : points;
        }

        /// <summary>
        /// Ramer–Douglas–Peucker with an explicit stack instead of recursion: each interval keeps
        /// its farthest interior point when that point lies more than tolerance from the chord
        /// segment, then both sub-intervals are processed; end points are always kept.
        /// </summary>
        private static List<Pnt2d> SimplifyOpen(List<Pnt2d> points, double tolerance,
            CancellationToken cancellationToken)
        {
            if (points.Count <= 2 || tolerance <= 0)
                return new List<Pnt2d>(points);

            var keep = new bool[points.Count];
            keep[0] = true;
            keep[^1] = true;
            var stack = new Stack<(int Start, int End)>();
            stack.Push((0, points.Count - 1));
            double toleranceSquared = tolerance * tolerance;

            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var interval = stack.Pop();
                int start = interval.Start;
                int end = interval.End;
                if (end <= start + 1)
                    continue;

                double bestDistance = -1;
                int bestIndex = -1;
                for (int i = start + 1; i < end; i++)
                {
                    if ((i & 0x3fff) == 0) cancellationToken.ThrowIfCancellationRequested();
                    double distance = SegmentDistanceSquared(points[i], points[start], points[end]);
                    if (distance > bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                // When no interior point exceeds the tolerance, the interval is represented by its
                // end points alone.
                if (bestIndex < 0 || bestDistance <= toleranceSquared)
                    continue;

                keep[bestIndex] = true;
                stack.Push((start, bestIndex));
                stack.Push((bestIndex, end));
            }

            var output = new List<Pnt2d>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keep[i])
                    output.Add(points[i]);
            }
            return output;
        }

        /// <summary>
        /// Marks a point as a corner when the direction between its two adjacent edges changes by
        /// at least 50° + 0.55 × cornerSmoothing, so 50° to 105°. Open end points and points next
        /// to a zero-length edge also count as corners.
        /// </summary>
        private static bool[] FindCorners(IReadOnlyList<Pnt2d> points, bool closed, int cornerSmoothing)
        {
            int count = points.Count;
            var result = new bool[count];
            double thresholdDegrees = 50 + Math.Clamp(cornerSmoothing, 0, 100) * 0.55;
            for (int i = 0; i < count; i++)
            {
                if (!closed && (i == 0 || i == count - 1))
                {
                    result[i] = true;
                    continue;
                }

                int previous = (i - 1 + count) % count;
                int next = (i + 1) % count;
                double ax = points[i].X - points[previous].X;
                double ay = points[i].Y - points[previous].Y;
                double bx = points[next].X - points[i].X;
                double by = points[next].Y - points[i].Y;
                double alength = Math.Sqrt(ax * ax + ay * ay);
                double blength = Math.Sqrt(bx * bx + by * by);
                if (alength < 1e-9 || blength < 1e-9)
                {
                    result[i] = true;
                    continue;
                }
                double dot = (ax * bx + ay * by) / (alength * blength);
                result[i] = Math.Acos(Math.Clamp(dot, -1, 1)) >= thresholdDegrees * Math.PI / 180.0;
            }
            return result;
        }

        /// <summary>
        /// Shortens a vector to at most the given length, keeping its direction; near-zero vectors
        /// are returned unchanged.
        /// </summary>
        private static (double X, double Y) Limit((double X, double Y) vector, double maximum)
        {
            double length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);
            if (length <= maximum || length < 1e-12)
                return vector;
            double scale = maximum / length;
            return (vector.X * scale, vector.Y * scale);
        }

        /// <summary>
        /// Squared distance from the point to the segment, found by projecting onto the line and
        /// clamping the projection to the ends; a degenerate segment falls back to the distance to
        /// start.
        /// </summary>
        private static double SegmentDistanceSquared(Pnt2d point, Pnt2d start, Pnt2d end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1e-18)
            {
                double ex = point.X - start.X;
                double ey = point.Y - start.Y;
                return ex * ex + ey * ey;
            }

            double t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
            t = Math.Clamp(t, 0, 1);
            double px = start.X + t * dx;
            double py = start.Y + t * dy;
            double diffX = point.X - px;
            double diffY = point.Y - py;
            return diffX * diffX + diffY * diffY;
        }
    }
}

/*
 * Flattens 2D curve paths made of lines, circular arcs, quadratic and cubic Béziers and rational
 * B-splines into polylines, returning one point array for each path that yields at least two
 * points. The paths arrive either as typed segment objects or as flat serialized records. Build
 * and BuildSerialized walk each path, seed it with the first segment's start point, and pass every
 * segment through TryAppend to a flattener that appends the points after that start, so
 * consecutive segments share one vertex. AppendFiniteEndpoint guards every append by dropping
 * non-finite and near-duplicate points. In lenient mode an unusable segment becomes a straight
 * edge to its end and point limits are capped silently; with requireTolerance set, gaps, bad
 * segments and overflowing point counts throw InvalidOperationException instead. GetLocalTolerance
 * and GetStrictLocalTolerance stand apart from this flow and divide a tolerance by the largest
 * stretch of a 2×2 matrix.
 */
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class ManagedCurveTessellator
{
    /// <summary>
    /// Fallback chord tolerance, used whenever a caller's tolerance is non-finite or not positive.
    /// </summary>
    internal const double DefaultTolerance = 0.01;
    /// <summary>
    /// Shared floor: the smallest tolerance accepted, the smallest usable arc radius, the smallest
    /// sweep worth subdividing, and the distance below which a new point counts as a duplicate of
    /// the previous one.
    /// </summary>
    private const double MinTolerance = 1e-12;
    /// <summary>
    /// Caps Bézier recursion, so one curve can split into at most 2^18 = 262,144 leaf pieces.
    /// </summary>
    private const int MaxSubdivisionDepth = 18;
    private const int MaxPointsPerSegment = 4096;
    /// <summary>
    /// Upper clamp for the per-segment budget; in strict mode it is also the most points one path
    /// may hold.
    /// </summary>
    private const int AbsoluteMaxPointsPerSegment = 2000000;

    /// <summary>
    /// Flattens typed segments. With requireTolerance false the method never throws for bad
    /// geometry and degrades instead; with it true every failure or limit overrun throws.
    /// continuityTolerance is only read in strict mode.
    /// </summary>
    internal static IReadOnlyList<Pnt2d[]> Build(
        IReadOnlyList<CurvePath>? paths,
        double tolerance = DefaultTolerance,
        int maxPointsPerSegment = MaxPointsPerSegment,
        bool requireTolerance = false,
        double continuityTolerance = 1e-7)
    {
        // Null and empty input both give a shared empty array, not a new list.
        if (paths == null || paths.Count == 0)
        {
            return Array.Empty<Pnt2d[]>();
        }

        // Bad tolerances fall back to the default instead of failing; for example, 0 or NaN
        // becomes 0.01 and 1e-20 is raised to 1e-12.
        tolerance = NormalizeTolerance(tolerance);
        maxPointsPerSegment = NormalizePointLimit(maxPointsPerSegment);
        var result = new List<Pnt2d[]>(paths.Count);
        // Only updated in strict mode, so lenient calls have no limit on the total across paths.
        long totalPoints = 0;
        foreach (CurvePath path in paths)
        {
            // Null paths and paths without segments produce no entry, so the result can hold fewer
            // arrays than there are input paths.
            if (path?.Segments == null || path.Segments.Count == 0)
            {
                continue;
            }

            var points = new List<Pnt2d>();
            foreach (CurveSegment segment in path.Segments)
            {
                if (segment == null)
                {
                    continue;
                }

                // Runs before the seed point is added, so for the first segment it only checks
                // that the start is finite and that continuityTolerance is usable; later segments
                // are compared with the last emitted point.
                if (requireTolerance)
                {
                    ValidateContinuity(points, segment.StartPoint, continuityTolerance);
                }

                // Only the first segment of a path supplies a start point; each later segment is
                // assumed to begin where the previous one ended. In lenient mode any gap is
                // bridged by the straight edge to the next emitted point.
                if (points.Count == 0 && IsFinite(segment.StartPoint))
                {
                    points.Add(segment.StartPoint);
                }

                // On failure in lenient mode the segment collapses to a straight line to its
                // declared end point; a non-finite end adds nothing at all.
                if (!TryAppend(segment, points, tolerance, maxPointsPerSegment, requireTolerance))
                {
                    if (requireTolerance)
                    {
                        ThrowInvalidSegment();
                    }

                    AppendFiniteEndpoint(points, segment.EndPoint);
                }

                if (requireTolerance)
                {
                    // The count here is the running total of the whole path so far, not of this
                    // segment alone.
                    if (points.Count > AbsoluteMaxPointsPerSegment)
                    {
                        ThrowToleranceLimit();
                    }
                }
            }

            if (requireTolerance)
            {
                // Done before FinishPath because it snaps the last point onto the first, so
                // FinishPath then sees no gap and adds no extra closing point.
                ValidateClosedPath(points, path.IsClosed, continuityTolerance);
            }

            FinishPath(result, points, path.IsClosed);
            if (requireTolerance)
            {
                // Counted after FinishPath, so a closing point that FinishPath appends is
                // included; a path that FinishPath drops for having fewer than two points still
                // adds its count.
                totalPoints += points.Count;
                if (totalPoints > 2000000L)
                {
                    ThrowToleranceLimit();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Same flow as Build, but it reads each segment from flat coordinate fields and picks the
    /// curve kind by the Type enum instead of by runtime type.
    /// </summary>
    internal static IReadOnlyList<Pnt2d[]> BuildSerialized(
        IReadOnlyList<SerializedPath>? paths,
        double tolerance = DefaultTolerance,
        int maxPointsPerSegment = MaxPointsPerSegment,
        bool requireTolerance = false,
        double continuityTolerance = 1e-7)
    {
        if (paths == null || paths.Count == 0)
        {
            return Array.Empty<Pnt2d[]>();
        }

        tolerance = NormalizeTolerance(tolerance);
        maxPointsPerSegment = NormalizePointLimit(maxPointsPerSegment);
        var result = new List<Pnt2d[]>(paths.Count);
        long totalPoints = 0;
        foreach (SerializedPath path in paths)
        {
            if (path?.Segments == null || path.Segments.Count == 0)
            {
                continue;
            }

            var points = new List<Pnt2d>();
            foreach (SerializedSegment segment in path.Segments)
            {
                if (segment == null)
                {
                    continue;
                }

                // Built from plain fields on every pass, so both points always exist even when
                // they are NaN; the finiteness checks below decide whether they are used.
                var start = new Pnt2d(segment.StartX, segment.StartY);
                var end = new Pnt2d(segment.EndX, segment.EndY);
                if (requireTolerance)
                {
                    ValidateContinuity(points, start, continuityTolerance);
                }

                if (points.Count == 0 && IsFinite(start))
                {
                    points.Add(start);
                }

                if (!TryAppend(segment, points, tolerance, maxPointsPerSegment, requireTolerance))
                {
                    if (requireTolerance)
                    {
                        ThrowInvalidSegment();
                    }

                    AppendFiniteEndpoint(points, end);
                }

                // The same running per-path limit as in Build, written as one condition.
                if (requireTolerance && points.Count > AbsoluteMaxPointsPerSegment)
                {
                    ThrowToleranceLimit();
                }
            }

            if (requireTolerance)
            {
                ValidateClosedPath(points, path.IsClosed, continuityTolerance);
            }

            FinishPath(result, points, path.IsClosed);
            if (requireTolerance)
            {
                totalPoints += points.Count;
                if (totalPoints > 2000000L)
                {
                    ThrowToleranceLimit();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Turns a display tolerance into a tolerance before the 2×2 matrix is applied, by dividing it
    /// by the matrix's largest stretch (its largest singular value). It never returns more than the
    /// normalized display tolerance, and for a degenerate matrix it returns that value unchanged.
    /// </summary>
    internal static double GetLocalTolerance(double m11, double m12, double m21, double m22, double displayTolerance = DefaultTolerance)
    {
        double abs11 = Math.Abs(m11);
        double abs12 = Math.Abs(m12);
        double abs21 = Math.Abs(m21);
        double abs22 = Math.Abs(m22);
        // Dividing every entry by the largest magnitude keeps the squared terms below near 1, so
        // very large or very small matrices neither overflow nor underflow when squared.
        double maxComponent = Math.Max(Math.Max(abs11, abs12), Math.Max(abs21, abs22));
        if (!double.IsFinite(maxComponent) || maxComponent <= 0)
        {
            return NormalizeTolerance(displayTolerance);
        }

        double normalized11 = m11 / maxComponent;
        double normalized12 = m12 / maxComponent;
        double normalized21 = m21 / maxComponent;
        double normalized22 = m22 / maxComponent;
        // Entries of MᵀM for the normalized matrix: the squared column lengths and the dot product
        // of the two columns.
        double normal11 = normalized11 * normalized11 + normalized21 * normalized21;
        double normal22 = normalized12 * normalized12 + normalized22 * normalized22;
        double normal12 = normalized11 * normalized12 + normalized21 * normalized22;
        double trace = normal11 + normal22;
        double delta = normal11 - normal22;
        // Largest eigenvalue of the symmetric 2×2 matrix MᵀM is (trace + √(delta² + 4·normal12²))
        // / 2; its square root is the largest singular value. The Max(0, …) calls keep rounding
        // from producing NaN.
        double eigenSum = Math.Sqrt(Math.Max(0, delta * delta + 4.0 * normal12 * normal12));
        double normalizedMaxScale = Math.Sqrt(Math.Max(0, 0.5 * (trace + eigenSum)));
        double displayToleranceLocal = NormalizeTolerance(displayTolerance);
        // The last test equals maxComponent·normalizedMaxScale ≤ 1: a map that does not enlarge
        // anything keeps the display tolerance, so the tolerance is never loosened. Example:
        // uniform scale 2 gives maxComponent 2 and normalizedMaxScale 1, which is larger than 1,
        // so the result is 0.01 / 2 / 1 = 0.005.
        if (!double.IsFinite(normalizedMaxScale) || normalizedMaxScale <= 0 || maxComponent <= 1.0 / normalizedMaxScale)
        {
            return displayToleranceLocal;
        }

        double local = displayToleranceLocal / maxComponent / normalizedMaxScale;
        // Extreme magnifications are floored at 1e-12 so later subdivision still terminates.
        if (!double.IsFinite(local) || local <= MinTolerance)
        {
            return MinTolerance;
        }

        return local;
    }

    /// <summary>
    /// Like GetLocalTolerance but without clamping or defaults: it may enlarge the tolerance when
    /// the map shrinks (scale 0.5 turns 0.01 into 0.02), and it returns 0 for invalid input instead
    /// of a fallback.
    /// </summary>
    internal static double GetStrictLocalTolerance(double m11, double m12, double m21, double m22, double worldTolerance)
    {
        if (!double.IsFinite(worldTolerance) || worldTolerance <= 0)
        {
            return 0.0;
        }

        double abs11 = Math.Abs(m11);
        double abs12 = Math.Abs(m12);
        double abs21 = Math.Abs(m21);
        double abs22 = Math.Abs(m22);
        double maxComponent = Math.Max(Math.Max(abs11, abs12), Math.Max(abs21, abs22));
        if (!double.IsFinite(maxComponent))
        {
            return 0.0;
        }

        // An all-zero matrix has no stretch to divide by, so the world tolerance is returned as
        // given.
        if (maxComponent <= 0)
        {
            return worldTolerance;
        }

        double normalized11 = m11 / maxComponent;
        double normalized12 = m12 / maxComponent;
        double normalized21 = m21 / maxComponent;
        double normalized22 = m22 / maxComponent;
        double normal11 = normalized11 * normalized11 + normalized21 * normalized21;
        double normal22 = normalized12 * normalized12 + normalized22 * normalized22;
        double normal12 = normalized11 * normalized12 + normalized21 * normalized22;
        double trace = normal11 + normal22;
        double delta = normal11 - normal22;
        double eigenSum = Math.Sqrt(Math.Max(0, delta * delta + 4.0 * normal12 * normal12));
        double normalizedMaxScale = Math.Sqrt(Math.Max(0, 0.5 * (trace + eigenSum)));
        if (!double.IsFinite(normalizedMaxScale) || normalizedMaxScale <= 0)
        {
            return 0.0;
        }

        double local = worldTolerance / maxComponent / normalizedMaxScale;
        // A tiny but non-zero matrix can make the division overflow; the result saturates at
        // double.MaxValue instead of becoming infinite.
        if (double.IsPositiveInfinity(local))
        {
            return double.MaxValue;
        }

        if (!double.IsFinite(local) || local <= 0)
        {
            return 0.0;
        }

        return local;
    }

    /// <summary>
    /// Dispatches on the runtime segment type. Only a false return triggers the caller's fallback
    /// or exception; curve flatteners return false only when their input is unusable, not when they
    /// hit a point limit.
    /// </summary>
    private static bool TryAppend(CurveSegment segment, List<Pnt2d> points, double tolerance, int maxPointsPerSegment, bool requireTolerance)
    {
        switch (segment)
        {
            // A line adds just its end point; the start is already present from the seed or from
            // the previous segment.
            case LineSegment:
                AppendFiniteEndpoint(points, segment.EndPoint);
                return IsFinite(segment.EndPoint);
            case ArcSegment arc:
                return AppendArc(
                    points,
                    arc.Center,
                    arc.Radius,
                    arc.StartAngle,
                    arc.EndAngle,
                    arc.IsCounterClockwise,
                    arc.EndPoint,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            case Bezier2Segment bezier2:
                return AppendQuadratic(
                    points,
                    bezier2.StartPoint,
                    bezier2.ControlPoint,
                    bezier2.EndPoint,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            case Bezier3Segment bezier3:
                return AppendCubic(
                    points,
                    bezier3.StartPoint,
                    bezier3.ControlPoint1,
                    bezier3.ControlPoint2,
                    bezier3.EndPoint,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            case BSplineSegment bSpline:
                return AppendBSpline(
                    points,
                    bSpline.ControlPoints,
                    bSpline.Knots,
                    bSpline.Multiplicities,
                    bSpline.Weights,
                    bSpline.Degree,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            // Unknown segment kinds report failure, which the callers turn into a straight edge or
            // an exception.
            default:
                return false;
        }
    }

    /// <summary>
    /// Serialized counterpart of TryAppend. Fields that a given Type does not use are ignored.
    /// </summary>
    private static bool TryAppend(SerializedSegment segment, List<Pnt2d> points, double tolerance, int maxPointsPerSegment, bool requireTolerance)
    {
        var start = new Pnt2d(segment.StartX, segment.StartY);
        var end = new Pnt2d(segment.EndX, segment.EndY);
        switch (segment.Type)
        {
            case CurveSegmentType.Line:
                AppendFiniteEndpoint(points, end);
                return IsFinite(end);
            case CurveSegmentType.Arc:
                return AppendArc(
                    points,
                    new Pnt2d(segment.CenterX, segment.CenterY),
                    segment.Radius,
                    segment.StartAngle,
                    segment.EndAngle,
                    segment.IsCounterClockwise,
                    end,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            case CurveSegmentType.Bezier2:
                return AppendQuadratic(points, start, new Pnt2d(segment.CP1X, segment.CP1Y), end, tolerance, maxPointsPerSegment, requireTolerance);
            case CurveSegmentType.Bezier3:
                return AppendCubic(
                    points,
                    start,
                    new Pnt2d(segment.CP1X, segment.CP1Y),
                    new Pnt2d(segment.CP2X, segment.CP2Y),
                    end,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            case CurveSegmentType.BSpline:
            {
                // Control points come as parallel X and Y lists, which must both exist and have
                // equal length before they are zipped into points.
                if (segment.ControlPointsX == null
                    || segment.ControlPointsY == null
                    || segment.ControlPointsX.Count != segment.ControlPointsY.Count)
                {
                    return false;
                }

                var controlPoints = new List<Pnt2d>(segment.ControlPointsX.Count);
                for (int i = 0; i < segment.ControlPointsX.Count; i++)
                {
                    controlPoints.Add(new Pnt2d(segment.ControlPointsX[i], segment.ControlPointsY[i]));
                }

                return AppendBSpline(
                    points,
                    controlPoints,
                    segment.Knots,
                    segment.Multiplicities,
                    segment.Weights,
                    segment.Degree,
                    tolerance,
                    maxPointsPerSegment,
                    requireTolerance);
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Appends an arc's points after its start. Interior points are computed from center, radius
    /// and angles, but the last point is declaredEnd, so the next segment joins exactly even if
    /// that end lies slightly off the circle. The start and end points are not checked against the
    /// circle.
    /// </summary>
    private static bool AppendArc(
        List<Pnt2d> points,
        Pnt2d center,
        double radius,
        double startAngle,
        double endAngle,
        bool counterClockwise,
        Pnt2d declaredEnd,
        double tolerance,
        int maxPointsPerSegment,
        bool requireTolerance)
    {
        // A zero, tiny or non-finite radius, or any non-finite angle or center, makes the arc
        // unusable.
        if (!IsFinite(center) || !double.IsFinite(radius) || !double.IsFinite(startAngle) || !double.IsFinite(endAngle) || radius <= MinTolerance)
        {
            return false;
        }

        double difference = endAngle - startAngle;
        double delta;
        // Equal start and end angles mean a full circle in the given direction, not an empty arc.
        if (Math.Abs(difference) <= 1e-9)
        {
            delta = counterClockwise ? Math.PI * 2.0 : -Math.PI * 2.0;
        }
        else if (counterClockwise)
        {
            // Counterclockwise sweeps are brought into (0, 2π], within 1e-9. Example: start 6.109
            // rad (350°), end 0.1745 rad (10°) gives difference −5.934, plus 2π gives 0.349 rad, a
            // 20° sweep.
            delta = difference;
            while (delta <= -1e-9)
            {
                delta += Math.PI * 2.0;
            }

            while (delta > Math.PI * 2.0 + 1e-9)
            {
                delta -= Math.PI * 2.0;
            }
        }
        else
        {
            // Clockwise sweeps are brought into [−2π, 0) the same way; from 10° to 350° clockwise
            // the difference +5.934 becomes −0.349 rad.
            delta = difference;
            while (delta >= 1e-9)
            {
                delta -= Math.PI * 2.0;
            }

            while (delta < -Math.PI * 2.0 - 1e-9)
            {
                delta += Math.PI * 2.0;
            }
        }

        double absDelta = Math.Abs(delta);
        // After wrapping, a sweep can be nearly zero; for example, a counterclockwise difference
        // of −2π + 5e-13 wraps to 5e-13. Such an arc emits only its declared end.
        if (absDelta <= MinTolerance)
        {
            AppendFiniteEndpoint(points, declaredEnd);
            return IsFinite(declaredEnd);
        }

        // Largest step whose chord stays within tolerance of the circle, from sagitta = r·(1 −
        // cos(θ/2)). Example: r = 10 and tolerance 0.01 give acos(0.999) ≈ 0.0447, so the step is
        // about 0.0894 rad. When the radius does not exceed the tolerance, a 6° step is used.
        double maxStep = radius > tolerance
            ? 2.0 * Math.Acos(Math.Clamp(1.0 - tolerance / radius, -1.0, 1.0))
            : Math.PI / 30.0;
        // Guards against a step that is NaN or too small to use; one degree is the fallback.
        if (!double.IsFinite(maxStep) || maxStep <= 1e-9)
        {
            maxStep = Math.PI / 180.0;
        }

        // The step is also capped at 6°, so a full circle gets at least 60 pieces. Example: a
        // quarter arc (1.5708 rad) with a 0.0894 step needs max(17.56, 15) → 18 pieces.
        double rawSegments = Math.Ceiling(Math.Max(absDelta / maxStep, absDelta / (Math.PI / 30.0)));
        // Too many pieces throws in strict mode; otherwise the arc is coarsened to the budget and
        // may exceed the tolerance.
        if (!double.IsFinite(rawSegments) || rawSegments > maxPointsPerSegment)
        {
            if (requireTolerance)
            {
                ThrowToleranceLimit();
            }

            rawSegments = maxPointsPerSegment;
        }

        // At least two pieces, so every drawn arc gets at least one interior point.
        int segmentCount = Math.Clamp((int)rawSegments, 2, maxPointsPerSegment);
        for (int index = 1; index < segmentCount; index++)
        {
            // Each angle is computed from startAngle, not from the previous point, so rounding
            // does not build up along the sweep.
            double angle = startAngle + delta * index / segmentCount;
            AppendFiniteEndpoint(points, new Pnt2d(
                center.X + radius * Math.Cos(angle),
                center.Y + radius * Math.Sin(angle)));
        }

        AppendFiniteEndpoint(points, declaredEnd);
        return true;
    }

    /// <summary>
    /// Non-finite control points fail the segment. Otherwise the curve always counts as appended,
    /// even if limits cut its subdivision short.
    /// </summary>
    private static bool AppendQuadratic(List<Pnt2d> points, Pnt2d p0, Pnt2d p1, Pnt2d p2, double tolerance, int maxPointsPerSegment, bool requireTolerance)
    {
        if (!IsFinite(p0) || !IsFinite(p1) || !IsFinite(p2))
        {
            return false;
        }

        // The budget counts only points added by this segment, measured from the current length of
        // the shared list.
        int basePointCount = points.Count;
        int pointLimit = basePointCount + maxPointsPerSegment;
        AppendQuadraticRecursive(points, p0, p1, p2, tolerance, 0, pointLimit, requireTolerance);
        return true;
    }

    /// <summary>
    /// Adaptive de Casteljau subdivision that emits only each flat piece's end point, left half
    /// first, so points come out in parameter order.
    /// </summary>
    private static void AppendQuadraticRecursive(List<Pnt2d> points, Pnt2d p0, Pnt2d p1, Pnt2d p2, double tolerance, int depth, int limit, bool requireTolerance)
    {
        // Flatness is the distance of the control point from the chord segment.
        if (DistanceToChord(p1, p0, p2) <= tolerance)
        {
            AppendFiniteEndpoint(points, p2);
            return;
        }

        // The limit is checked before each split, so pending halves may still add their end
        // points, and the count can go slightly past it.
        if (points.Count >= limit || depth >= MaxSubdivisionDepth)
        {
            if (requireTolerance)
            {
                ThrowToleranceLimit();
            }

            AppendFiniteEndpoint(points, p2);
            return;
        }

        // Splits at t = 0.5: the left piece is (p0, q0, mid) and the right piece is (mid, q1, p2),
        // and together they trace the original curve exactly.
        Pnt2d q0 = Midpoint(p0, p1);
        Pnt2d q1 = Midpoint(p1, p2);
        Pnt2d mid = Midpoint(q0, q1);
        AppendQuadraticRecursive(points, p0, q0, mid, tolerance, depth + 1, limit, requireTolerance);
        AppendQuadraticRecursive(points, mid, q1, p2, tolerance, depth + 1, limit, requireTolerance);
    }

    /// <summary>
    /// Cubic counterpart of AppendQuadratic with the same failure and budget rules.
    /// </summary>
    private static bool AppendCubic(List<Pnt2d> points, Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, double tolerance, int maxPointsPerSegment, bool requireTolerance)
    {
        if (!IsFinite(p0) || !IsFinite(p1) || !IsFinite(p2) || !IsFinite(p3))
        {
            return false;
        }

        int basePointCount = points.Count;
        int pointLimit = basePointCount + maxPointsPerSegment;
        AppendCubicRecursive(points, p0, p1, p2, p3, tolerance, 0, pointLimit, requireTolerance);
        return true;
    }

    private static void AppendCubicRecursive(List<Pnt2d> points, Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, double tolerance, int depth, int limit, bool requireTolerance)
    {
        // Both inner control points must lie within tolerance of the chord for the piece to count
        // as flat.
        double flatness = Math.Max(DistanceToChord(p1, p0, p3), DistanceToChord(p2, p0, p3));
        if (flatness <= tolerance)
        {
            AppendFiniteEndpoint(points, p3);
            return;
        }

        if (points.Count >= limit || depth >= MaxSubdivisionDepth)
        {
            if (requireTolerance)
            {
                ThrowToleranceLimit();
            }

            AppendFiniteEndpoint(points, p3);
            return;
        }

        // Three levels of midpoints give the t = 0.5 split; s lies on the curve and is shared by
        // both halves.
        Pnt2d q0 = Midpoint(p0, p1);
        Pnt2d q1 = Midpoint(p1, p2);
        Pnt2d q2 = Midpoint(p2, p3);
        Pnt2d r0 = Midpoint(q0, q1);
        Pnt2d r1 = Midpoint(q1, q2);
        Pnt2d s = Midpoint(r0, r1);
        AppendCubicRecursive(points, p0, q0, r0, s, tolerance, depth + 1, limit, requireTolerance);
        AppendCubicRecursive(points, s, r1, q2, p3, tolerance, depth + 1, limit, requireTolerance);
    }

    /// <summary>
    /// Flattens a possibly rational B-spline. The curve is validated, split into Bézier spans by
    /// knot insertion, and each span is flattened adaptively in homogeneous coordinates. Invalid
    /// data returns false; running out of budget stops early but still returns true.
    /// </summary>
    private static bool AppendBSpline(
        List<Pnt2d> points,
        IReadOnlyList<Pnt2d> controlPoints,
        IReadOnlyList<double> knots,
        IReadOnlyList<int> multiplicities,
        IReadOnlyList<double>? weights,
        int degree,
        double tolerance,
        int maxPointsPerSegment,
        bool requireTolerance)
    {
        if (!TryPrepareBSpline(
                controlPoints,
                knots,
                multiplicities,
                weights,
                degree,
                out double[]? expandedKnots,
                out IReadOnlyList<double>? normalizedWeights)
            || expandedKnots == null || normalizedWeights == null)
        {
            return false;
        }

        if (!TryCreateBezierSpans(
                controlPoints,
                normalizedWeights,
                expandedKnots,
                knots,
                degree,
                out List<HomogeneousPoint[]>? spans) || spans == null || spans.Count == 0)
        {
            return false;
        }

        // The curve's first point is the first span's first control point, projected from
        // homogeneous form.
        if (!TryToEuclidean(spans[0][0], out Pnt2d firstPoint))
        {
            return false;
        }

        // Only used when nothing was seeded, for example when the segment's start point is not
        // finite; otherwise the path keeps the declared start point, which is not compared with
        // the curve's own start.
        if (points.Count == 0)
        {
            AppendFiniteEndpoint(points, firstPoint);
        }

        int basePointCount = points.Count;
        int pointLimit = basePointCount + maxPointsPerSegment;
        foreach (HomogeneousPoint[] span in spans)
        {
            // Once the budget is spent, the remaining spans are skipped and only the final end
            // point is added below.
            if (points.Count >= pointLimit)
            {
                if (requireTolerance)
                {
                    ThrowToleranceLimit();
                }

                break;
            }

            if (!AppendRationalBezier(points, span, tolerance, 0, pointLimit, requireTolerance))
            {
                return false;
            }
        }

        // Makes sure the curve's true end is present even when the loop above stopped early;
        // AppendFiniteEndpoint drops it if it is already the last point.
        HomogeneousPoint[] lastSpan = spans[spans.Count - 1];
        if (TryToEuclidean(lastSpan[lastSpan.Length - 1], out Pnt2d endPoint))
        {
            AppendFiniteEndpoint(points, endPoint);
        }

        return true;
    }

    /// <summary>
    /// Converts the B-spline to Bézier spans. Control points are weighted into homogeneous form,
    /// interior knots are raised to multiplicity degree, and then each non-empty knot interval
    /// yields degree + 1 consecutive control points as one span.
    /// </summary>
    private static bool TryCreateBezierSpans(
        IReadOnlyList<Pnt2d> controlPoints,
        IReadOnlyList<double> weights,
        IReadOnlyList<double> expandedKnots,
        IReadOnlyList<double> distinctKnots,
        int degree,
        out List<HomogeneousPoint[]>? spans)
    {
        spans = null;
        // Storing (x·w, y·w, w) makes the rational curve polynomial in every coordinate, so the
        // knot insertion and halving used below stay exact.
        var homogeneous = new List<HomogeneousPoint>(controlPoints.Count);
        for (int i = 0; i < controlPoints.Count; i++)
        {
            double weight = weights[i];
            homogeneous.Add(new HomogeneousPoint(
                controlPoints[i].X * weight,
                controlPoints[i].Y * weight,
                weight));
        }

        var knotVector = new List<double>(expandedKnots);
        // The valid parameter range runs from knot u_degree to knot u_n, where n is the control
        // point count.
        double domainStart = expandedKnots[degree];
        double domainEnd = expandedKnots[controlPoints.Count];
        // Each interior distinct knot within the parameter domain, domain ends included, is raised
        // to multiplicity degree, which makes every non-empty knot interval an independent Bézier
        // span. Knots outside the domain are left as they are.
        // Example: a cubic with an interior knot of multiplicity 1 needs two insertions.
        for (int knotIndex = 1; knotIndex < distinctKnots.Count - 1; knotIndex++)
        {
            double knot = distinctKnots[knotIndex];
            if (knot < domainStart || knot > domainEnd)
            {
                continue;
            }

            // Exact equality is enough, because the expanded vector copies its values straight
            // from the distinct list.
            int existingMultiplicity = CountKnot(knotVector, knot);
            for (int insertIndex = existingMultiplicity; insertIndex < degree; insertIndex++)
            {
                // The out arguments overwrite the same variables that are passed in, and a failure
                // leaves them null, so the method must return at once.
                if (!TryInsertKnotOnce(homogeneous, knotVector, degree, knot, insertIndex, out homogeneous, out knotVector))
                {
                    return false;
                }
            }
        }

        int lastControlIndex = homogeneous.Count - 1;
        var createdSpans = new List<HomogeneousPoint[]>();
        for (int span = degree; span <= lastControlIndex; span++)
        {
            // Repeated knots give zero-length intervals, which produce no span.
            if (knotVector[span + 1] <= knotVector[span])
            {
                continue;
            }

            var bezier = new HomogeneousPoint[degree + 1];
            for (int j = 0; j <= degree; j++)
            {
                // After the insertions, the control points from span − degree to span define the
                // Bézier piece over the interval [u_span, u_span+1).
                bezier[j] = homogeneous[span - degree + j];
            }

            createdSpans.Add(bezier);
        }

        spans = createdSpans;
        return createdSpans.Count > 0;
    }

    /// <summary>
    /// Inserts one knot by Boehm's algorithm, giving one more control point and one more knot while
    /// the curve stays the same. The multiplicity argument is the knot's current count s, and it
    /// must stay below the degree.
    /// </summary>
    private static bool TryInsertKnotOnce(
        IReadOnlyList<HomogeneousPoint> controlPoints,
        IReadOnlyList<double> knotVector,
        int degree,
        double knot,
        int multiplicity,
        out List<HomogeneousPoint> insertedPoints,
        out List<double> insertedKnots)
    {
        insertedPoints = null!;
        insertedKnots = null!;

        int controlPointCount = controlPoints.Count;
        int knotVectorLength = knotVector.Count;
        int lastControlIndex = controlPointCount - 1;
        int lastKnotIndex = knotVectorLength - 1;
        // Requires at least degree + 1 control points and a knot vector with exactly n + degree +
        // 1 entries.
        if (lastControlIndex < degree || lastKnotIndex != lastControlIndex + degree + 1 || multiplicity >= degree)
        {
            return false;
        }

        // Finds the span with u_span ≤ knot < u_span+1. For a knot already present this is the
        // last index of its run. A knot below u_degree or at or beyond the last knot is not found,
        // and the insertion fails.
        int span = -1;
        for (int i = degree; i < lastKnotIndex; i++)
        {
            if (knot >= knotVector[i] && knot < knotVector[i + 1])
            {
                span = i;
                break;
            }
        }

        if (span < 0)
        {
            return false;
        }

        // The new knot goes right after index span, which keeps the vector sorted.
        var newKnots = new List<double>(lastKnotIndex + 2);
        for (int i = 0; i <= span; i++)
        {
            newKnots.Add(knotVector[i]);
        }

        newKnots.Add(knot);
        for (int i = span + 1; i <= lastKnotIndex; i++)
        {
            newKnots.Add(knotVector[i]);
        }

        // Points up to span − degree stay as they are, points from span − s on move up by one
        // index, and only the points in between are blended.
        var newPoints = new HomogeneousPoint[lastControlIndex + 2];
        for (int i = 0; i <= span - degree; i++)
        {
            newPoints[i] = controlPoints[i];
        }

        for (int i = span - multiplicity; i <= lastControlIndex; i++)
        {
            newPoints[i + 1] = controlPoints[i];
        }

        // Example: a cubic with knots [0,0,0,0,1,1,1,1] and 0.5 inserted with s = 0 gives span 3,
        // and i runs 1..3 with α = (0.5 − 0)/(1 − 0) = 0.5, so each new point is the midpoint of
        // two old neighbours.
        for (int i = span - degree + 1; i <= span - multiplicity; i++)
        {
            double denominator = knotVector[i + degree] - knotVector[i];
            // A zero-width knot interval would divide by zero; it fails the insertion.
            if (denominator <= 0)
            {
                return false;
            }

            double alpha = (knot - knotVector[i]) / denominator;
            newPoints[i] = HomogeneousPoint.Lerp(controlPoints[i - 1], controlPoints[i], alpha);
        }

        insertedPoints = new List<HomogeneousPoint>(newPoints);
        insertedKnots = newKnots;
        return true;
    }

    /// <summary>
    /// Flattens one rational Bézier span by halving in homogeneous space and testing flatness on
    /// the projected points. It returns false only when a weight or projection is unusable; budget
    /// and depth limits end with the span's end point instead.
    /// </summary>
    private static bool AppendRationalBezier(List<Pnt2d> points, HomogeneousPoint[] controls, double tolerance, int depth, int pointLimit, bool requireTolerance)
    {
        if (controls == null || controls.Length < 2
            || !TryToEuclidean(controls[0], out Pnt2d start)
            || !TryToEuclidean(controls[controls.Length - 1], out Pnt2d end))
        {
            return false;
        }

        double flatness = 0.0;
        // Each inner control point is projected to ordinary coordinates before its distance from
        // the chord is measured.
        for (int i = 1; i < controls.Length - 1; i++)
        {
            if (!TryToEuclidean(controls[i], out Pnt2d control))
            {
                return false;
            }

            flatness = Math.Max(flatness, DistanceToChord(control, start, end));
        }

        if (flatness <= tolerance)
        {
            AppendFiniteEndpoint(points, end);
            return true;
        }

        if (points.Count >= pointLimit || depth >= MaxSubdivisionDepth)
        {
            if (requireTolerance)
            {
                ThrowToleranceLimit();
            }

            AppendFiniteEndpoint(points, end);
            return true;
        }

        // Halving the homogeneous control points splits the rational curve exactly.
        SplitBezierHalf(controls, out HomogeneousPoint[] left, out HomogeneousPoint[] right);
        // The && stops at the first failing half, so the right half is never emitted after a
        // left-half failure.
        return AppendRationalBezier(points, left, tolerance, depth + 1, pointLimit, requireTolerance)
               && AppendRationalBezier(points, right, tolerance, depth + 1, pointLimit, requireTolerance);
    }

    /// <summary>
    /// Validates the B-spline data and expands the knot list. Knots must be finite and strictly
    /// increasing, each multiplicity must be between 1 and degree + 1, with interior knots at most
    /// degree, and the expanded length must equal the control point count + degree + 1.
    /// </summary>
    private static bool TryPrepareBSpline(
        IReadOnlyList<Pnt2d> controlPoints,
        IReadOnlyList<double> knots,
        IReadOnlyList<int> multiplicities,
        IReadOnlyList<double>? weights,
        int degree,
        out double[]? expandedKnots,
        out IReadOnlyList<double>? normalizedWeights)
    {
        expandedKnots = null;
        normalizedWeights = null;
        if (controlPoints == null || knots == null || multiplicities == null || degree < 1
            || controlPoints.Count <= degree || knots.Count < 2 || knots.Count != multiplicities.Count)
        {
            return false;
        }

        foreach (Pnt2d point in controlPoints)
        {
            if (!IsFinite(point))
            {
                return false;
            }
        }

        // Weights are optional: a null or empty list means every weight is 1 (a polynomial curve).
        // Otherwise there must be one positive finite weight per control point.
        if (weights != null && weights.Count > 0)
        {
            if (weights.Count != controlPoints.Count)
            {
                return false;
            }

            foreach (double weight in weights)
            {
                if (!double.IsFinite(weight) || weight <= 0)
                {
                    return false;
                }
            }

            normalizedWeights = weights;
        }
        else
        {
            var unitWeights = new double[controlPoints.Count];
            Array.Fill(unitWeights, 1.0);
            normalizedWeights = unitWeights;
        }

        long expandedCount = 0;
        for (int i = 0; i < knots.Count; i++)
        {
            double knot = knots[i];
            int multiplicity = multiplicities[i];
            if (!double.IsFinite(knot) || multiplicity <= 0 || multiplicity > degree + 1
                || i > 0 && knot <= knots[i - 1]
                || i > 0 && i < knots.Count - 1 && multiplicity > degree)
            {
                return false;
            }

            expandedCount += multiplicity;
        }

        // Example: a cubic with 4 control points and knots {0, 1} with multiplicities {4, 4}
        // expands to 8 = 4 + 3 + 1 entries and is accepted.
        if (expandedCount != controlPoints.Count + degree + 1L || expandedCount > int.MaxValue)
        {
            return false;
        }

        expandedKnots = new double[(int)expandedCount];
        int write = 0;
        for (int i = 0; i < knots.Count; i++)
        {
            for (int j = 0; j < multiplicities[i]; j++)
            {
                expandedKnots[write++] = knots[i];
            }
        }

        return true;
    }

    /// <summary>
    /// Counts exact matches only; values that differ only by rounding count as different knots.
    /// </summary>
    private static int CountKnot(IReadOnlyList<double> knots, double value)
    {
        int count = 0;
        for (int i = 0; i < knots.Count; i++)
        {
            if (knots[i] == value)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Projects a homogeneous point by dividing by its weight. Weights that are not finite or are
    /// at most 1e-18 are rejected so the division cannot blow up.
    /// </summary>
    private static bool TryToEuclidean(HomogeneousPoint point, out Pnt2d result)
    {
        result = default;
        if (!double.IsFinite(point.Weight) || point.Weight <= 1e-18)
        {
            return false;
        }

        result = new Pnt2d(point.X / point.Weight, point.Y / point.Weight);
        return IsFinite(result);
    }

    /// <summary>
    /// Splits a Bézier of any degree at t = 0.5 with de Casteljau's triangle: after each level of
    /// midpoints, the left half takes the first entry and the right half takes the last entry.
    /// </summary>
    private static void SplitBezierHalf(IReadOnlyList<HomogeneousPoint> controls, out HomogeneousPoint[] left, out HomogeneousPoint[] right)
    {
        int lastIndex = controls.Count - 1;
        left = new HomogeneousPoint[lastIndex + 1];
        right = new HomogeneousPoint[lastIndex + 1];
        var temp = new HomogeneousPoint[lastIndex + 1];
        for (int i = 0; i <= lastIndex; i++)
        {
            temp[i] = controls[i];
        }

        left[0] = temp[0];
        right[lastIndex] = temp[lastIndex];
        // For a cubic (lastIndex 3) the levels hold 3, 2 and 1 midpoints; the single point at
        // level 3 lies on the curve and is shared by both halves.
        for (int level = 1; level <= lastIndex; level++)
        {
            for (int i = 0; i <= lastIndex - level; i++)
            {
                temp[i] = HomogeneousPoint.Lerp(temp[i], temp[i + 1], 0.5);
            }

            left[level] = temp[0];
            right[lastIndex - level] = temp[lastIndex - level];
        }
    }

    /// <summary>
    /// Paths with fewer than two points are dropped. A closed path whose ends differ by more than
    /// 1e-9 gets its first point appended again.
    /// </summary>
    private static void FinishPath(List<Pnt2d[]> result, List<Pnt2d> points, bool isClosed)
    {
        if (points.Count < 2)
        {
            return;
        }

        if (isClosed)
        {
            if (points[0].Distance(points[points.Count - 1]) > 1e-9)
            {
                points.Add(points[0]);
            }
        }

        result.Add(points.ToArray());
    }

    /// <summary>
    /// Every emitted point passes through here. A non-finite point is skipped, and a point within
    /// 1e-12 of the last one is merged, so a zero-length line adds nothing.
    /// </summary>
    private static void AppendFiniteEndpoint(List<Pnt2d> points, Pnt2d point)
    {
        if (!IsFinite(point))
        {
            return;
        }

        if (points.Count == 0 || points[points.Count - 1].Distance(point) > MinTolerance)
        {
            points.Add(point);
        }
    }

    private static double NormalizeTolerance(double tolerance)
    {
        if (!double.IsFinite(tolerance) || tolerance <= 0)
        {
            return DefaultTolerance;
        }

        return Math.Max(tolerance, MinTolerance);
    }

    /// <summary>
    /// Limits the per-segment budget to between 2 and 2,000,000.
    /// </summary>
    private static int NormalizePointLimit(int maxPointsPerSegment)
    {
        return Math.Clamp(maxPointsPerSegment, 2, AbsoluteMaxPointsPerSegment);
    }

    private static void ThrowToleranceLimit()
    {
        throw new InvalidOperationException("Managed curve tessellation cannot meet the requested tolerance within the x86 vertex limit.");
    }

    private static void ThrowInvalidSegment()
    {
        throw new InvalidOperationException("Managed curve tessellation encountered an invalid or unsupported curve segment.");
    }

    /// <summary>
    /// Strict-mode check run before each segment. A non-finite start or an unusable
    /// continuityTolerance counts as an invalid segment; a start farther than the tolerance from
    /// the last emitted point is a gap.
    /// </summary>
    private static void ValidateContinuity(List<Pnt2d> points, Pnt2d segmentStart, double continuityTolerance)
    {
        if (!double.IsFinite(continuityTolerance) || continuityTolerance <= 0 || !IsFinite(segmentStart))
        {
            ThrowInvalidSegment();
        }

        if (points.Count > 0 && points[points.Count - 1].Distance(segmentStart) > continuityTolerance)
        {
            throw new InvalidOperationException("Managed curve path contains a gap larger than the allowed closure tolerance.");
        }
    }

    /// <summary>
    /// Strict-mode closure check. The first and last points must lie within continuityTolerance of
    /// each other.
    /// </summary>
    private static void ValidateClosedPath(List<Pnt2d> points, bool isClosed, double continuityTolerance)
    {
        if (!isClosed)
        {
            return;
        }

        if (points.Count < 2 || points[0].Distance(points[points.Count - 1]) > continuityTolerance)
        {
            throw new InvalidOperationException("Managed curve path is marked closed but contains an open endpoint gap.");
        }

        // Snaps the last point onto the first so the ring closes exactly and FinishPath adds no
        // duplicate.
        points[points.Count - 1] = points[0];
    }

    private static bool IsFinite(Pnt2d point)
    {
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }

    private static Pnt2d Midpoint(Pnt2d a, Pnt2d b)
    {
        return new Pnt2d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
    }

    /// <summary>
    /// Distance from a point to the chord segment, not to the infinite line. The projection is
    /// clamped to the ends, and a chord shorter than 1e-12 counts as its start point.
    /// </summary>
    private static double DistanceToChord(Pnt2d point, Pnt2d start, Pnt2d end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double lenSq = dx * dx + dy * dy;
        if (lenSq <= 1e-24)
        {
            return point.Distance(start);
        }

        // Projection parameter along the chord. Example: chord (0,0)→(2,0) and point (1,1) give t
        // = 0.5, projection (1,0), distance 1; point (3,1) gives t = 1.5 and is measured to (2,0)
        // instead.
        double t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lenSq;
        if (t <= 0)
        {
            return point.Distance(start);
        }

        if (t >= 1)
        {
            return point.Distance(end);
        }

        var projection = new Pnt2d(start.X + t * dx, start.Y + t * dy);
        return point.Distance(projection);
    }

    /// <summary>
    /// A control point in weighted form: X and Y already hold the coordinate times Weight.
    /// </summary>
    private readonly struct HomogeneousPoint
    {
        internal HomogeneousPoint(double x, double y, double weight)
        {
            X = x;
            Y = y;
            Weight = weight;
        }

        internal double X { get; }
        internal double Y { get; }
        internal double Weight { get; }

        /// <summary>
        /// Interpolates all three components linearly, which is what knot insertion and Bézier
        /// halving need for rational curves.
        /// </summary>
        internal static HomogeneousPoint Lerp(HomogeneousPoint start, HomogeneousPoint end, double parameter)
        {
            return new HomogeneousPoint(
                start.X + (end.X - start.X) * parameter,
                start.Y + (end.Y - start.Y) * parameter,
                start.Weight + (end.Weight - start.Weight) * parameter);
        }
    }
}

/*
 * Resamples a millimetre polyline into points spaced a fixed step apart along its 3D length,
 * carrying leftover distance across vertices so spacing runs on through gentle bends. At each
 * interior vertex a corner policy looks at the X/Y turn angle of a parallel vertex list, which may
 * differ from the sampled one, to decide whether to emit that vertex and restart spacing. The
 * first and last segments follow their own rules, and a two-vertex curve is spread evenly between
 * its ends. Each output point is checked against the caller's budget and the cancellation token.
 */
namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>A spray-native point in image-space millimetres with an origin-relative mark height.</summary>
public readonly record struct Mm3dNativeSprayPoint(double X, double Y, double Z = 0);

/// <summary>One native-sampler output point, including the original segment ordinal.</summary>
public readonly record struct Mm3dNativeSpraySample(Mm3dNativeSprayPoint Position, int CurveIndex, int SourceSegmentIndex);

/// <summary>A native corner-table row.  Entries are sorted descending and linearly interpolated.</summary>
public readonly record struct Mm3dNativeSprayAngleScale(double AngleDegrees, double Scale);

/// <summary>
/// Corner-reset policy.  The default policy uses the native angle table.
/// </summary>
public sealed class Mm3dNativeSprayCornerPolicy
{
    /// <summary>Stores rows sorted by angle descending.</summary>
    public IReadOnlyList<Mm3dNativeSprayAngleScale> AngleTable { get; }

    /// <summary>Forces a reset for every interior non-duplicate vertex.</summary>
    public bool ForceCornerReset { get; }

    /// <summary>Disables interior-corner resets.</summary>
    public bool SuppressCornerReset { get; }

    /// <summary>Creates a policy; a null table yields an empty table.</summary>
    public Mm3dNativeSprayCornerPolicy(
        IReadOnlyList<Mm3dNativeSprayAngleScale>? angleTable,
        bool forceCornerReset = false,
        bool suppressCornerReset = false)
    {
        // ResetAt's scan depends on this descending order. A null table becomes empty, which
        // ResetAt rejects only when it reaches a table lookup.
        AngleTable = Array.AsReadOnly((angleTable ?? Array.Empty<Mm3dNativeSprayAngleScale>()).OrderByDescending(item => item.AngleDegrees).ToArray());
        ForceCornerReset = forceCornerReset;
        SuppressCornerReset = suppressCornerReset;
    }

    /// <summary>
    /// Decides whether the vertex `corner` restarts spacing. Suppression and a zero-length
    /// neighbouring segment both give false, and both take precedence over forcing.
    /// </summary>
    internal bool ResetAt(Mm3dNativeSprayPoint before, Mm3dNativeSprayPoint corner, Mm3dNativeSprayPoint after)
    {
        if (SuppressCornerReset || Mm3dNativeSpraySampler.SameNativePoint(before, corner) || Mm3dNativeSpraySampler.SameNativePoint(corner, after))
        {
            return false;
        }

        if (ForceCornerReset) { return true; }
        // The table is validated here rather than in the constructor, so a bad table fails only
        // when an unforced, unsuppressed angle lookup happens.
        if (AngleTable.Count == 0 || AngleTable.Any(item => !double.IsFinite(item.AngleDegrees) || !double.IsFinite(item.Scale)))
        {
            throw new ArgumentException("The active spray corner table must contain finite angle/scale entries.");
        }

        // Only X and Y enter the angle; a change in Z alone never counts as a turn.
        var inAngle = Math.Atan2(corner.Y - before.Y, corner.X - before.X) * 180 / Math.PI;
        var outAngle = Math.Atan2(after.Y - corner.Y, after.X - corner.X) * 180 / Math.PI;
        var turn = Math.Abs(outAngle - inAngle);
        // This folds the turn into 0..180, where 0 is straight on and 180 is a reversal. For
        // example, in -170° and out 170° differ by 340, which becomes 20.
        if (turn > 180) { turn = 360 - turn; }

        var lower = AngleTable[0];
        var scale = 1d;
        // The first row whose angle is at or below the turn is interpolated against the previous,
        // larger row. A turn at or above the first row takes that row's scale, and a turn below
        // every row leaves scale at 1. With the default table, a turn of 75 lies between 90 (scale
        // 1) and 60 (scale 0), giving 0.5, so it resets; a turn of 45 gives 0, so it does not.
        for (var row = 0; row < AngleTable.Count; row++)
        {
            if (turn < AngleTable[row].AngleDegrees) { lower = AngleTable[row]; continue; }
            var span = AngleTable[row].AngleDegrees - lower.AngleDegrees;
            scale = AngleTable[row].Scale;
            // Spans under 1e-3 degrees take the row's own scale instead of dividing by a near-zero
            // span.
            if (Math.Abs(span) > 1e-3) { scale = ((AngleTable[row].Scale - lower.Scale) * (turn - lower.AngleDegrees)) / span + lower.Scale; }
            break;
        }

        if (!double.IsFinite(scale)) { throw new InvalidDataException("The spray corner-table interpolation overflowed."); }
        // Any non-negligible scale means reset. With the default table that is a turn of more than
        // about 60°.
        return Math.Abs(scale) >= 1e-6;
    }

    /// <summary>The native Radius Comp. 4.1.1 table used by existing spray values.</summary>
    public static Mm3dNativeSprayCornerPolicy DefaultNative411 { get; } = new(
        new[]
        {
            new Mm3dNativeSprayAngleScale(180, 1), new Mm3dNativeSprayAngleScale(150, 1), new Mm3dNativeSprayAngleScale(120, 1), new Mm3dNativeSprayAngleScale(90, 1),
            new Mm3dNativeSprayAngleScale(60, 0), new Mm3dNativeSprayAngleScale(30, 0), new Mm3dNativeSprayAngleScale(0, 0)
        });
}

/// <summary>Pure millimetre sampler for spray source curves before laser command conversion.</summary>
public static class Mm3dNativeSpraySampler
{
    /// <summary>
    /// This tolerance is used per axis for coincident points, and for treating a remainder within
    /// it of a full step as a full step.
    /// </summary>
    private const double NativeTolerance = 1e-6;

    /// <summary>
    /// Samples a source curve using the native remainder algorithm.
    /// </summary>
    public static IReadOnlyList<Mm3dNativeSpraySample> SampleCurve(
        IReadOnlyList<Mm3dNativeSprayPoint> points,
        double stepMm,
        int maxSamples,
        int curveIndex = 0,
        CancellationToken cancellationToken = default,
        Mm3dNativeSprayCornerPolicy? cornerPolicy = null,
        IReadOnlyList<Mm3dNativeSprayPoint>? cornerSourcePoints = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2) { throw new ArgumentException("A spray curve requires at least two source vertices.", nameof(points)); }
        if (!double.IsFinite(stepMm) || stepMm <= 0) { throw new ArgumentOutOfRangeException(nameof(stepMm)); }
        if (maxSamples < 1) { throw new ArgumentOutOfRangeException(nameof(maxSamples)); }

        cornerPolicy ??= Mm3dNativeSprayCornerPolicy.DefaultNative411;
        // Corner tests read these vertices while positions come from `points`, matched by index.
        cornerSourcePoints ??= points;
        if (cornerSourcePoints.Count != points.Count) { throw new ArgumentException("Corner source vertices must correspond to the sampling-domain vertices.", nameof(cornerSourcePoints)); }
        foreach (var point in points) { RequireFinite(point); }
        if (!ReferenceEquals(points, cornerSourcePoints)) { foreach (var point in cornerSourcePoints) { RequireFinite(point); } }

        var samples = new List<Mm3dNativeSpraySample>();
        // These fields are shared by every segment. `remainder` is the distance already walked
        // past the last step point. `corner` is the point that spacing is measured from.
        // `lastEmitted` holds points[0] on every path.
        var remainder = 0d;
        var corner = points[0];
        var lastEmitted = points[0];
        var segment = 0;

        // Each output point is tagged with the segment being processed at the moment it is
        // emitted.
        void Emit(Mm3dNativeSprayPoint point)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireFinite(point);
            if (samples.Count >= maxSamples) { throw new InvalidDataException("The spray samples exceed the caller's point budget."); }
            samples.Add(new Mm3dNativeSpraySample(point, curveIndex, segment));
        }

        // This is the floor of length over step for non-negative lengths; for example, 2.5 over 1
        // gives 2.
        int Count(double length)
        {
            var quotient = length / stepMm;
            if (!double.IsFinite(quotient) || quotient >= int.MaxValue) { throw new InvalidDataException("The spray subdivision count cannot be represented."); }
            return (int)quotient;
        }

        // Emits `count` equal intervals from `from` to `to`, and fails before emitting anything if
        // the total would exceed the budget. For example, count 3 with both ends gives from, 1/3,
        // 2/3 and to, which is four points. Count 0 emits only `to`, and only when includeEnd is
        // set.
        void Uniform(Mm3dNativeSprayPoint from, Mm3dNativeSprayPoint to, int count, bool includeStart, bool includeEnd)
        {
            var first = includeStart ? 0 : 1;
            var emitted = Math.Max(0L, count - first) + (includeEnd ? 1 : 0);
            if (emitted > maxSamples - samples.Count) { throw new InvalidDataException("The spray samples exceed the caller's point budget."); }
            var increment = count <= 0 ? default : new Mm3dNativeSprayPoint((to.X - from.X) / count, (to.Y - from.Y) / count, (to.Z - from.Z) / count);
            for (var index = first; index < count; index++)
            {
                Emit(new Mm3dNativeSprayPoint(from.X + increment.X * index, from.Y + increment.Y * index, from.Z + increment.Z * index));
            }

            if (includeEnd) { Emit(to); }
        }

        while (segment < points.Count - 1)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = points[segment];
            var end = points[segment + 1];
            // A reset emits the vertex and drops any carried distance, so the next step is
            // measured from the vertex. It is skipped when the anchor already sits there.
            if (segment > 0 && cornerPolicy.ResetAt(cornerSourcePoints[segment - 1], cornerSourcePoints[segment], cornerSourcePoints[segment + 1]) && !SameNativePoint(start, corner))
            {
                corner = start;
                Emit(start);
                remainder = 0;
            }

            // 1 is a two-vertex curve, 2 the first segment, 3 an interior segment and 4 the last
            // segment.
            var kind = points.Count == 2 ? 1 : segment == 0 ? 2 : segment == points.Count - 2 ? 4 : 3;
            var length = Distance(start, end);
            var n = Count(length);
            var r = length - n * stepMm;
            // This absorbs floating-point shortfall. For length 0.3 and step 0.1, the quotient is
            // 2.9999999999999996, so n = 2 and r ≈ 0.1; this step bumps it to n = 3 and r = 0.
            if (Math.Abs(stepMm - r) < NativeTolerance) { n++; r = 0; }
            var oldRemainder = remainder;
            var next = remainder + r;
            if (!double.IsFinite(next)) { throw new InvalidDataException("The spray remainder overflowed."); }

            if (kind == 1)
            {
                // The interval count is rounded to the nearest whole and both ends are kept.
                // Length 2.6 with step 1 gives 3 intervals (0, 0.867, 1.733, 2.6); length 2.4
                // gives 2 intervals (0, 1.2, 2.4).
                var count = next > stepMm * 0.5 ? checked(n + 1) : Math.Max(n, 1);
                Uniform(start, end, count, true, true);
            }
            else if (kind == 2)
            {
                if (n > 0)
                {
                    // Exact steps run from the start, and the overshoot r is carried forward.
                    // Length 2.5 with step 1 emits 0, 1 and 2, anchors at 2 and carries 0.5.
                    corner = next > 0 ? Along(start, end, n * stepMm, length) : end;
                    lastEmitted = start;
                    Uniform(start, corner, n, true, true);
                }
                else { Emit(start); corner = lastEmitted = start; }
                remainder = next;
            }
            else if (kind == 3)
            {
                // For a segment shorter than a step, one point is emitted only once the carried
                // distance plus this segment reaches a step; otherwise the whole length is added
                // to the carry.
                if (next > 0 && n == 0)
                {
                    var leading = next - stepMm;
                    if (leading >= 0)
                    {
                        // The point lies `leading` back from the end, which is step minus the old
                        // carry from the start.
                        corner = Along(end, start, leading, length);
                        Emit(corner);
                        remainder = leading;
                    }
                    else { remainder = next; }
                }
                else if (n > 0)
                {
                    // The first point completes the step begun on earlier segments. Whole steps
                    // then follow, and the distance left short of the end is carried.
                    corner = Along(start, end, stepMm - remainder, length);
                    Emit(corner);
                    var tail = Distance(corner, end);
                    var tailCount = Count(tail);
                    var finalRemainder = tail - tailCount * stepMm;
                    var tailEnd = tail == 0 ? corner : Along(corner, end, tailCount * stepMm, tail);
                    if (finalRemainder == 0) { tailEnd = end; }
                    Uniform(corner, tailEnd, tailCount, false, true);
                    corner = tailEnd;
                    remainder = Distance(tailEnd, end);
                }
                else { remainder = next; }
            }
            else
            {
                // On the last segment a short run may give one more step point, and then the end
                // vertex.
                if (next > 0 && n == 0)
                {
                    var leading = next - stepMm;
                    if (leading >= 0)
                    {
                        corner = Along(end, start, leading, length);
                        Emit(corner);
                        if (SameNativePoint(corner, end))
                        {
                            remainder = 0;
                            segment++;
                            continue;
                        }
                    }

                    // The end is skipped when it coincides with the curve's first vertex, as on a
                    // closed contour.
                    if (!SameNativePoint(lastEmitted, end)) { Emit(end); }
                    remainder = 0;
                }
                else if (n > 0)
                {
                    // With nothing carried, the count is rounded up so spacing shrinks to land
                    // exactly on the end. Length 2.5 with step 1 gives 3 intervals: 0.833, 1.667
                    // and 2.5.
                    if (remainder == 0)
                    {
                        if (next > 0) { n++; }
                    }
                    else
                    {
                        // With distance carried, the pending step is finished first. The rest is
                        // split into floor(tail/step) intervals, at least one, so the final gap
                        // can exceed a step; for example, carry 0.4 on length 2.5 gives points at
                        // 0.6 and 2.5.
                        corner = Along(start, end, stepMm - remainder, length);
                        Emit(corner);
                        n = Math.Max(1, Count(Distance(corner, end)));
                    }

                    Uniform(corner, end, n, false, !SameNativePoint(lastEmitted, end));
                    corner = end;
                    remainder = 0;
                }
                else { remainder = 0; }
            }
            
            segment++;
        }

        return samples.AsReadOnly();
    }

    /// <summary>Checks coordinates before the first comparison/transform.</summary>
    private static void RequireFinite(Mm3dNativeSprayPoint point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
        {
            throw new ArgumentException("Spray source coordinates must be finite millimetres.");
        }
    }

    /// <summary>
    /// Length includes Z, so spacing follows the full 3D path.
    /// </summary>
    private static double Distance(Mm3dNativeSprayPoint a, Mm3dNativeSprayPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        var result = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (!double.IsFinite(result)) { throw new InvalidDataException("The spray segment length cannot be represented."); }
        return result;
    }

    /// <summary>
    /// Moves `distance` from a toward b, where `length` is the a-to-b distance. For example,
    /// distance 1 of length 4 gives the quarter point.
    /// </summary>
    private static Mm3dNativeSprayPoint Along(Mm3dNativeSprayPoint a, Mm3dNativeSprayPoint b, double distance, double length) => new(
        a.X + (b.X - a.X) * distance / length,
        a.Y + (b.Y - a.Y) * distance / length,
        a.Z + (b.Z - a.Z) * distance / length);

    /// <summary>
    /// Each axis is compared separately, so the tolerance region is a cube rather than a sphere.
    /// </summary>
    internal static bool SameNativePoint(Mm3dNativeSprayPoint a, Mm3dNativeSprayPoint b) =>
        Math.Abs(a.X - b.X) <= NativeTolerance && Math.Abs(a.Y - b.Y) <= NativeTolerance && Math.Abs(a.Z - b.Z) <= NativeTolerance;
}

/*
 * Clips laser pen groups to a square marking field centred on the origin, testing only X and Y
 * against ±fieldSizeMm/2. A first pass validates every group and track, counts points and
 * segments, and notes whether any point lies outside. If none does, the filtered input comes back
 * unchanged with its statistics. Otherwise a second pass keeps inside tracks, filters point-style
 * tracks point by point, and cuts strokes at the field edges with exact rational arithmetic,
 * splitting multi-pass fragments into single-pass copies. One Counters instance carries the
 * statistics, the cancellation token, boundary-point indices per output track and the 32-bit
 * address-space checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.Usb;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Laser.Protocol.CC3D;

public static class CC3DFieldClipper
{
    public const int MaximumPoints = 2_000_000;
    public const int MaximumTracks = 200_000;
    /// <summary>
    /// Besides its name, this value is the point-count threshold above which list growth or cloning
    /// triggers an address-space check in Counters.
    /// </summary>
    public const int MaximumGroups = 65_536;

    public static CC3DFieldClipResult Clip(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        double fieldSizeMm,
        double toleranceMm = 1e-6,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<TELVIBEXPenGroup> markable = ObjectMarkingParticipation.FilterGroups(groups);
        // The filtered flag is true when FilterGroups returned a different list instance, and it
        // is passed through to the result.
        bool filtered = !ReferenceEquals(groups, markable);
        groups = markable;
        // Checking half for zero rejects a subnormal field size whose half underflows, such as
        // double.Epsilon, which halves to 0.
        double half = fieldSizeMm / 2.0;
        if (!double.IsFinite(fieldSizeMm) || fieldSizeMm <= 0 || half == 0)
            throw new ArgumentOutOfRangeException(nameof(fieldSizeMm));
        // The tolerance may widen the field by at most 1e-6, and by no more than half itself.
        if (!double.IsFinite(toleranceMm) || toleranceMm < 0 ||
            toleranceMm > Math.Min(half, 1e-6)) throw new ArgumentOutOfRangeException(nameof(toleranceMm));
        var count = new Counters(cancellationToken);
        bool hasOutside = false, hasNonEmptyGeometry = false;
        foreach (TELVIBEXPenGroup g in groups)
        {
            if (g is null) throw new InvalidDataException("CC3D pen group is null.");
            // Vector-point and jitter groups are accepted only when they carry no markable
            // geometry; see IsStageControlOnly.
            if (g.VectorPointMode == true && !IsStageControlOnly(g))
                throw new NotSupportedException("CC3D vector-point mode requires an explicit spacing/pulse-count compiler.");
            if (g.JitterEnabled == true && !IsStageControlOnly(g))
                throw new NotSupportedException("CC3D wobble/jitter geometry is not yet expanded by the protocol compiler.");
            if (g.Tracks is null) continue;
            foreach (LaserTrack t in g.Tracks)
            {
                if (t is null) continue;
                // The checked increment turns an int overflow of the track count into an
                // OverflowException.
                count.SourceTracks = checked(count.SourceTracks + 1);
                if (t.IsInputWait || t.IsOutputWrite)
                    throw new NotSupportedException("CC3D IO tracks require an explicit IO mapping.");
                if (t.AdjustPowerByGray && (g.EngravingStage is null || !t.IsDelayOnly))
                    throw new NotSupportedException("CC3D grayscale-per-point power is not yet encoded.");
                if (t.Points is null) continue;
                count.SourcePoints += t.Points.Count;
                // These checks run before clipping so that index lookups later in AddPoint and
                // InterpolateGray stay in range.
                if (t.PointGrayscales is not null && t.PointGrayscales.Count != t.Points.Count) throw new InvalidDataException("Point grayscale metadata does not match its source coordinates.");
                ValidateIndices(t.AnchorIndices, t.Points.Count);
                ValidateIndices(t.CornerIndices, t.Points.Count);
                int scanned = 0;
                foreach (Pnt p in t.Points)
                {
                    // Cancellation is polled on the 1st, 4097th, 8193rd… point, because the mask
                    // keeps the check cheap on long tracks.
                    if ((scanned++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                        throw new InvalidDataException("CC3D clipping requires finite source XYZ coordinates.");
                    // Inside uses the tolerance, so with a 100 mm field and tolerance 1e-6, X =
                    // 50.0000005 still counts as inside.
                    if (!Inside(p, half, toleranceMm)) { hasOutside = true; count.OutsidePoints++; }
                }
                if (!t.IsDelayOnly && t.Points.Count > 0) hasNonEmptyGeometry = true;
                count.SourceSegments += SegmentCount(t);
            }
        }
        // Fast path: no point lies outside, so result counts equal source counts and the filtered
        // group list is returned as is.
        if (!hasOutside)
        {
            count.ResultPoints = count.SourcePoints;
            count.ResultTracks = count.SourceTracks;
            count.ResultSegments = count.SourceSegments;
            return new CC3DFieldClipResult(groups, count.Snapshot(), filtered, !hasNonEmptyGeometry, count.BoundaryPoints);
        }
        var result = new List<TELVIBEXPenGroup>();
        bool resultHasNonEmptyGeometry = false;
        foreach (TELVIBEXPenGroup g in groups)
        {
            var tracks = new List<LaserTrack?>();
            bool changed = false;
            foreach (LaserTrack? t in g.Tracks ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null tracks are kept as null entries so track positions in a rebuilt group are
                // preserved.
                if (t is null) { tracks.Add(null); continue; }
                bool fullyInside = true;
                int scanned = 0;
                foreach (Pnt p in t.Points ?? [])
                {
                    if ((scanned++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    if (!Inside(p, half, toleranceMm)) { fullyInside = false; break; }
                }
                // Delay-only tracks are kept whole even when their points lie outside, since they
                // produce no marking geometry.
                if (fullyInside || t.IsDelayOnly)
                {
                    AddResult(t, tracks, count);
                    if (!t.IsDelayOnly && t.Points?.Count > 0) resultHasNonEmptyGeometry = true;
                    continue;
                }
                changed = true;
                // Point clouds, dot-mode tracks and single-point tracks are clipped by dropping
                // outside points; other tracks are cut segment by segment.
                List<LaserTrack> clipped = t.IsPointCloud || t.IsDotMode || t.Points.Count == 1
                    ? ClipPoints(t, half, toleranceMm, count)
                    : ClipStroke(t, half, count);
                // A track with nothing left adds no entry and marks the group as changed.
                if (clipped.Count == 0) { count.RemovedTracks++; continue; }
                resultHasNonEmptyGeometry = true;
                int passes = Math.Max(1, t.Passes);
                // Several fragments with several passes are expanded into single-pass tracks,
                // pass-major. With 2 fragments and Passes = 3, the order is f1, f2, f1′, f2′, f1″,
                // f2″. The first pass reuses the fragments and later passes use deep clones.
                if (clipped.Count > 1 && passes > 1)
                {
                    EnsurePassExpansionFits(clipped, passes, tracks.Count);
                    for (int pass = 0; pass < passes; pass++)
                    foreach (LaserTrack fragment in clipped)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (pass != 0) count.BeforeClone(fragment);
                        LaserTrack output = pass == 0 ? fragment : fragment.DeepClone();
                        output.UnsplitMarkingPasses = MarkingPassCount.ForTrack(t);
                        output.Passes = 1;
                        // Clones get their own copy of the boundary index set, keyed by the
                        // clone's reference.
                        if (pass != 0 && count.BoundaryPoints.TryGetValue(fragment, out HashSet<int>? boundaries))
                            count.BoundaryPoints[output] = new HashSet<int>(boundaries);
                        AddResult(output, tracks, count);
                    }
                }
                else foreach (LaserTrack fragment in clipped) AddResult(fragment, tracks, count);
            }
            // A changed group whose tracks were all removed is dropped, while an unchanged group
            // is kept by reference even if it is empty.
            if (tracks.Count > 0 || !changed) result.Add(changed ? CopyGroup(g, tracks) : g);
        }
        return new CC3DFieldClipResult(result.AsReadOnly(), count.Snapshot(), true, !resultHasNonEmptyGeometry, count.BoundaryPoints);
    }

    /// <summary>
    /// Rejects any anchor or corner index outside 0..count-1; a null set passes.
    /// </summary>
    private static void ValidateIndices(HashSet<int>? indices, int count)
    {
        if (indices is null) return;
        foreach (int index in indices)
            if (index < 0 || index >= count) throw new InvalidDataException("CC3D source point-index metadata is invalid.");
    }

    /// <summary>
    /// The bounds are inclusive and Z is ignored, so the field is an infinite square prism along Z.
    /// </summary>
    private static bool Inside(Pnt p, double half, double tolerance) =>
        p.X >= -half - tolerance && p.X <= half + tolerance &&
        p.Y >= -half - tolerance && p.Y <= half + tolerance;

    /// <summary>
    /// The 1e-9 per-axis test is followed by a squared-distance test, so dx = dy = dz = 0.9e-9
    /// still counts as different (2.43e-18 &gt; 1e-18).
    /// </summary>
    private static bool Different(Pnt a, Pnt b)
    {
        double dx = Math.Abs(a.X - b.X), dy = Math.Abs(a.Y - b.Y), dz = Math.Abs(a.Z - b.Z);
        return dx > 1e-9 || dy > 1e-9 || dz > 1e-9 || dx * dx + dy * dy + dz * dz > 1e-18;
    }

    /// <summary>
    /// Delay, point-cloud and dot tracks have no segments. An open track of n points has n−1
    /// segments. A closed track adds a closing segment unless its last point repeats its first:
    /// four distinct corners give 4, and five points ending on the start also give 4.
    /// </summary>
    private static long SegmentCount(LaserTrack track)
    {
        if (track.IsDelayOnly || track.IsPointCloud || track.IsDotMode) return 0;
        int n = track.Points?.Count ?? 0;
        if (n < 2) return 0;
        int ordered = n - 1;
        if (track.IsClosed && Different(track.Points![0], track.Points[^1])) ordered++;
        return ordered;
    }

    private static void AddResult(LaserTrack track, List<LaserTrack?> target, Counters count)
    {
        count.ResultPoints += track.Points?.Count ?? 0;
        count.ResultTracks++;
        count.ResultSegments += SegmentCount(track);
        target.Add(track);
    }
    /// <summary>
    /// Copies the track parameters and keeps only points inside the tolerant field, passing source
    /// indices so anchor, corner and gray data carry over; the result is never closed.
    /// </summary>
    private static List<LaserTrack> ClipPoints(LaserTrack source, double half, double tolerance, Counters count)
    {
        var track = source.CloneParameters();
        track.IsClosed = false;
        int i = 0;
        foreach (Pnt p in source.Points)
        {
            if ((i & 0xFFF) == 0) count.Cancellation.ThrowIfCancellationRequested();
            if (Inside(p, half, tolerance)) AddPoint(track, source, p, i, null, count);
            i++;
        }
        return track.Points.Count == 0 ? [] : [track];
    }

    /// <summary>
    /// Walks every segment, including the closing one, because b wraps modulo the point count.
    /// Consecutive fully kept segments share one fragment. A clipped start or end point closes the
    /// current fragment and begins a new one, and fragments with fewer than two points are
    /// discarded. Unlike point filtering, this uses the exact field with no tolerance.
    /// </summary>
    private static List<LaserTrack> ClipStroke(LaserTrack source, double half, Counters count)
    {
        var fragments = new List<LaserTrack>();
        LaserTrack? current = null;
        bool previousEndOriginal = false;
        // Records the index of each edge-intersection point in BoundaryPoints for the current
        // fragment and counts it.
        void AddedPoint(bool intersection)
        {
            if (!intersection) return;
            if (!count.BoundaryPoints.TryGetValue(current!, out HashSet<int>? boundaries))
                count.BoundaryPoints[current!] = boundaries = [];
            boundaries.Add(current!.Points.Count - 1);
            count.Intersections++;
        }
        void Flush()
        { if (current?.Points.Count > 1) fragments.Add(current); current = null; previousEndOriginal = false; }
        long segments = SegmentCount(source);
        for (int i = 0; i < segments; i++)
        {
            if ((i & 0xFFF) == 0) count.Cancellation.ThrowIfCancellationRequested();
            int a = i, b = (i + 1) % source.Points.Count;
            Pnt p = source.Points[a], q = source.Points[b];
            // Zero-length segments are skipped without ending the current fragment.
            if (!Different(p, q)) continue;
            // A segment wholly outside, or one that clips to a single point, is counted as removed
            // and breaks the fragment.
            if (!ClipSegment(p, q, half, out Pnt start, out Pnt end, out bool startOriginal, out bool endOriginal, out double cs, out double ce) || !Different(start, end))
            { count.RemovedSegments++; Flush(); continue; }
            if (!startOriginal || !endOriginal) count.ClippedSegments++;
            if (current is null || !previousEndOriginal || !startOriginal)
            {
                Flush();
                count.BeforeFragment();
                current = source.CloneParameters();
                current.IsClosed = false;
                AddPoint(current, source, start, startOriginal ? a : (int?)null,
                    InterpolateGray(source, a, b, cs), count);
                AddedPoint(!startOriginal);
            }
            AddPoint(current, source, end, endOriginal ? b : (int?)null,
                InterpolateGray(source, a, b, ce), count);
            AddedPoint(!endOriginal);
            previousEndOriginal = endOriginal;
            // An end point cut at the edge means the following segment starts outside the field,
            // so the fragment is closed here.
            if (!endOriginal) Flush();
        }
        Flush();
        return fragments;
    }

    /// <summary>
    /// Linear gray interpolation at parameter t, rounded and clamped to a byte. Grays 100 and 200
    /// at t = 0.25 give 125.
    /// </summary>
    private static byte? InterpolateGray(LaserTrack source, int a, int b, double t) =>
        source.PointGrayscales is null ? null :
        (byte)Math.Clamp((int)Math.Round(source.PointGrayscales[a] * (1 - t) + source.PointGrayscales[b] * t), 0, 255);

    private static void AddPoint(LaserTrack target, LaserTrack source, Pnt point, int? sourceIndex, byte? interpolatedGray, Counters count)
    {
        // The headroom check runs before the point is added, so growth is vetted before the list
        // can reallocate.
        count.BeforePoint(target);
        int index = target.Points.Count;
        target.Points.Add(point);
        // Intersection points, which have no source index, always become anchors; corners are only
        // inherited from source points.
        if (sourceIndex is null || source.AnchorIndices?.Contains(sourceIndex.Value) == true)
            (target.AnchorIndices ??= []).Add(index);
        if (sourceIndex is not null && source.CornerIndices?.Contains(sourceIndex.Value) == true)
            (target.CornerIndices ??= []).Add(index);
        if (target.PointGrayscales is not null)
            target.PointGrayscales.Add(sourceIndex is int i ? source.PointGrayscales![i] : interpolatedGray!.Value);
    }

    // Exact binary64 arithmetic avoids combining rounding or cancellation.
    private static (BigInteger N, int Exp) Dyadic(double value)
    {
        // Splits the double into an integer N and exponent so that value = N·2^Exp exactly, and
        // subnormals omit the implicit bit. For 1.5, N = 3·2^51 and Exp = −52.
        long bits = BitConverter.DoubleToInt64Bits(value);
        int exponent = (int)((bits >> 52) & 0x7FF);
        long mantissa = bits & 0xFFFFFFFFFFFFFL;
        if (exponent != 0) mantissa |= 0x10000000000000L;
        if (bits < 0) mantissa = -mantissa;
        return (new BigInteger(mantissa), exponent == 0 ? -1074 : exponent - 1023 - 52);
    }
    /// <summary>
    /// Liang–Barsky clipping against the exact square of half-width half. Segments with both ends
    /// beyond the same edge are rejected quickly, and segments wholly inside are returned unchanged
    /// with t from 0 to 1. Otherwise every coordinate is scaled to integers on a common binary
    /// exponent, and the entry and exit parameters are kept as exact fractions.
    /// </summary>
    private static bool ClipSegment(Pnt a, Pnt b, double half, out Pnt start, out Pnt end, out bool startOriginal, out bool endOriginal, out double t0, out double t1)
    {
        start = end = default; startOriginal = endOriginal = false; t0 = t1 = 0;
        if ((a.X < -half && b.X < -half) || (a.X > half && b.X > half) ||
            (a.Y < -half && b.Y < -half) || (a.Y > half && b.Y > half)) return false;
        if (Inside(a, half, 0) && Inside(b, half, 0))
        { start = a; end = b; startOriginal = endOriginal = true; t1 = 1; return true; }
        var values = new[] { Dyadic(a.X), Dyadic(a.Y), Dyadic(a.Z), Dyadic(b.X), Dyadic(b.Y), Dyadic(b.Z), Dyadic(half) };
        int exp = values[6].Exp;
        // The exponent starts from half, which is nonzero, and drops to the smallest exponent
        // among the nonzero values, so every left shift below is non-negative.
        foreach ((BigInteger N, int Exp) value in values) if (!value.N.IsZero) exp = Math.Min(exp, value.Exp);
        var s = new BigInteger[7];
        for (int i = 0; i < s.Length; i++) s[i] = values[i].N << (values[i].N.IsZero ? 0 : values[i].Exp - exp);
        Fraction enter = Fraction.Zero, exit = Fraction.One;
        // Narrows enter and exit to the parameter range where this axis lies within ±half. For X
        // from −100 to 100 with half 50, this gives enter = 50/200 = 0.25 and exit = 150/200 =
        // 0.75. A segment parallel to the axis passes only if its constant coordinate is in range.
        bool Axis(BigInteger first, BigInteger last)
        {
            BigInteger delta = last - first;
            if (delta.IsZero) return first >= -s[6] && first <= s[6];
            Fraction lower, upper;
            if (delta.Sign > 0) { lower = new(-s[6] - first, delta); upper = new(s[6] - first, delta); }
            else { lower = new(first - s[6], -delta); upper = new(first + s[6], -delta); }
            if (lower.Compare(enter) > 0) enter = lower; if (upper.Compare(exit) < 0) exit = upper;
            // An empty range, or one that collapses to a single parameter, rejects the segment.
            return enter.Compare(exit) < 0;
        }
        Pnt At(Fraction t)
        {
            // The point a + t(b−a) is formed exactly and rounded once. X and Y are clamped so
            // rounding cannot place a cut point beyond the edge, while Z is only interpolated.
            double x = Math.Clamp(Ratio(s[0] * t.D + (s[3] - s[0]) * t.N, t.D, exp), -half, half);
            double y = Math.Clamp(Ratio(s[1] * t.D + (s[4] - s[1]) * t.N, t.D, exp), -half, half);
            double z = Ratio(s[2] * t.D + (s[5] - s[2]) * t.N, t.D, exp);
            return new Pnt(x, y, z);
        }
        if (!Axis(s[0], s[3]) || !Axis(s[1], s[4])) return false;
        // An exact parameter of 0 or 1 means the endpoint was not cut, so the unmodified source
        // point is reused.
        startOriginal = enter.N.IsZero;
        endOriginal = exit.N == exit.D;
        start = startOriginal ? a : At(enter);
        end = endOriginal ? b : At(exit);
        // Parameters are returned as doubles for grayscale interpolation.
        t0 = Ratio(enter.N, enter.D, 0);
        t1 = Ratio(exit.N, exit.D, 0);
        return true;
    }

    /// <summary>
    /// Rounds numerator/denominator·2^exponent to the nearest double, with ties to even. The
    /// denominator is assumed positive.
    /// </summary>
    private static double Ratio(BigInteger numerator, BigInteger denominator, int exponent)
    {
        if (numerator.IsZero) return 0;
        bool negative = numerator.Sign < 0;
        numerator = BigInteger.Abs(numerator);
        // Bit lengths estimate floor(log2(num/den)), and the comparison corrects an overshoot of
        // one.
        int magnitudeExponent = checked((int)(numerator.GetBitLength() - denominator.GetBitLength()));
        if (magnitudeExponent >= 0 ? numerator < (denominator << magnitudeExponent) : (numerator << -magnitudeExponent) < denominator)
            magnitudeExponent--;
        // Keeps 53 significant bits but never goes below the subnormal limit. For 1/4 with
        // exponent 0, the magnitude is −2 and the shift is −54, so 2^54/4 = 2^52, then
        // ScaleB(2^52, −54) = 0.25.
        int shift = Math.Max(magnitudeExponent - 52, -1074 - exponent);
        BigInteger scaled = shift < 0 ? numerator << -shift : numerator;
        BigInteger divisor = shift > 0 ? denominator << shift : denominator;
        var quotient = BigInteger.DivRem(scaled, divisor, out BigInteger remainder);
        int rounding = (remainder * 2).CompareTo(divisor);
        // A quotient rounded up to 2^53 is still exact in a double.
        if (rounding > 0 || (rounding == 0 && !quotient.IsEven)) quotient++;
        double result = Math.ScaleB((double)quotient, shift + exponent);
        return negative ? -result : result;
    }
    /// <summary>
    /// Compare uses cross-multiplication, which is valid because every Fraction built here has a
    /// positive denominator.
    /// </summary>
    private readonly record struct Fraction(BigInteger N, BigInteger D)
    {
        public static Fraction Zero => new(BigInteger.Zero, BigInteger.One);
        public static Fraction One => new(BigInteger.One, BigInteger.One);
        public int Compare(Fraction other) => (N * other.D).CompareTo(other.N * D);
    }

    private static TELVIBEXPenGroup CopyGroup(TELVIBEXPenGroup source, List<LaserTrack?> tracks) =>
        source.WithTracks(tracks);

    /// <summary>
    /// True when the group has an engraving stage and every non-null track is delay-only, an IO
    /// track, suppressed, or without points.
    /// </summary>
    private static bool IsStageControlOnly(TELVIBEXPenGroup group)
    {
        if (group.EngravingStage is null) return false;
        foreach (LaserTrack t in group.Tracks ?? [])
            if (t is not null && !t.IsDelayOnly && !t.IsInputWait && !t.IsOutputWrite &&
                !ObjectMarkingParticipation.IsSuppressed(t) && t.Points?.Count > 0) return false;
        return true;
    }

    /// <summary>
    /// Mutable state for a single Clip call, shared by every clipping helper.
    /// </summary>
    private sealed class Counters
    {
        public readonly CancellationToken Cancellation;
        private long _generatedPoints, _generatedFragments;
        /// <summary>
        /// Keys compare by reference, so distinct tracks with equal contents keep separate sets of
        /// edge-intersection point indices.
        /// </summary>
        public Dictionary<LaserTrack, HashSet<int>> BoundaryPoints { get; } = new(ReferenceEqualityComparer.Instance);
        public long SourcePoints, ResultPoints, OutsidePoints, SourceSegments, ResultSegments,
            ClippedSegments, RemovedSegments, Intersections;
        public int SourceTracks, ResultTracks, RemovedTracks;

        public Counters(CancellationToken cancellation) => Cancellation = cancellation;

        public void BeforePoint(LaserTrack target)
        {
            // Every 65,536th generated point requires 4 MiB of free address space.
            if ((++_generatedPoints & 0xFFFF) == 0) EnsureHeadroom(4L << 20, 0);
            // A full list of at least 65,536 slots is about to grow, so room is checked for a
            // doubled buffer at 24 bytes per point. A capacity of 65,536 needs 3,145,728
            // contiguous bytes.
            if (target.Points.Count == target.Points.Capacity && target.Points.Capacity >= MaximumGroups)
            {
                long bytes = checked((long)target.Points.Capacity * 2 * 24);
                EnsureHeadroom(bytes, bytes);
            }
        }
        public void BeforeFragment()
        { if ((++_generatedFragments & 0xFFF) == 0) EnsureHeadroom(4 << 20, 0); }
        public void BeforeClone(LaserTrack fragment)
        {
            BeforeFragment();
            // Cloning a large fragment needs one contiguous block for its point list.
            if (fragment.Points.Count >= CC3DFieldClipper.MaximumGroups)
            {
                long bytes = checked((long)fragment.Points.Count * 24);
                EnsureHeadroom(bytes, bytes);
            }
        }

        public CC3DFieldClipStatistics Snapshot() => new(
            SourcePoints, ResultPoints, OutsidePoints, SourceSegments, ResultSegments,
            ClippedSegments, RemovedSegments, Intersections, SourceTracks, ResultTracks, RemovedTracks);
    }

    /// <summary>
    /// Does nothing in 64-bit processes. Otherwise it requires total free space of at least the
    /// request plus 256 MiB, and a largest free region of at least the largest single allocation or
    /// 64 MiB.
    /// </summary>
    private static void EnsureHeadroom(long additionalBytes, long largestAllocationBytes)
    {
        if (IntPtr.Size != 4) return;
        ProcessAddressSpaceSnapshot address = ProcessAddressSpaceGuard.CaptureCurrent();
        const long Reserve = 256L << 20, MinimumRegion = 64L << 20;
        ulong additional = checked((ulong)additionalBytes), largest = checked((ulong)largestAllocationBytes);
        if (additional > ulong.MaxValue - (ulong)Reserve || address.TotalFreeBytes < additional + (ulong)Reserve ||
            address.LargestFreeRegionBytes < Math.Max(largest, (ulong)MinimumRegion))
            throw new InvalidDataException("CC3D clipping cannot allocate the required x86 address space.");
    }

    /// <summary>
    /// Estimates the cost of expanding passes: one pointer slot per resulting track, plus, for each
    /// extra pass of each fragment, 512 bytes plus 24 bytes per point, anchor and corner index and
    /// one byte per gray. Arithmetic overflow is reported as InvalidDataException.
    /// </summary>
    private static void EnsurePassExpansionFits(List<LaserTrack> fragments, int passes, int existingTracks)
    {
        try
        {
            long expanded = checked((long)fragments.Count * passes + existingTracks);
            // The total track count is compared against a fixed ceiling before any memory is
            // estimated.
            if (expanded > 2_147_483_583L)
                throw new InvalidDataException("CC3D clipped pass expansion exceeds the representable track count.");
            long additional = checked(expanded * IntPtr.Size), largest = 0;
            foreach (LaserTrack fragment in fragments)
            {
                long points = checked((long)fragment.Points.Count * 24);
                largest = Math.Max(largest, points);
                long retained = checked(512 + points + ((long)(fragment.AnchorIndices?.Count ?? 0) * 24) +
                    ((long)(fragment.CornerIndices?.Count ?? 0) * 24) + (fragment.PointGrayscales?.Count ?? 0));
                additional = checked(additional + checked(retained * (passes - 1)));
            }
            EnsureHeadroom(additional, largest);
        }
        catch (OverflowException overflow)
        {
            throw new InvalidDataException("CC3D clipped pass expansion is too large.", overflow);
        }
    }
}

/*
 * Merges filled text outlines into non-overlapping contours and cuts small gaps into contour paths
 * wherever one path crosses another. Union turns closed contours into integer Clipper paths,
 * unions each glyph and then all glyphs, and scales the results back; open polylines pass through
 * unchanged. Jump indexes every non-degenerate segment in a bounding-box tree, tests each pair
 * once for a true crossing, and records an arc-length interval around the crossing on the later
 * segment's path. It then merges those intervals and slices the path into the pieces that lie
 * outside them. Validate and CheckOutput keep running point totals, which cap input and output
 * size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Clipper2Lib;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class TextContourOperations
{
    /// <summary>
    /// Shared tolerance for coincident points, zero-length segments, box padding and merging of cut
    /// intervals.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Cap on the total number of points across all input paths of one call, summed by Validate.
    /// </summary>
    private const int InputLimit = 2_000_000;
    /// <summary>
    /// Cap on the total number of output points, and also on the number of crossings Jump records.
    /// </summary>
    private const int OutputLimit = 1_000_000;
    private const double Scale = 10000d;

    /// <summary>
    /// Closed contours are rounded to a grid of coordinateQuantum, so any two points that round to
    /// the same cell merge. The result lists the unioned closed outlines first, each repeating its
    /// first point at the end, followed by the open lines in input order.
    /// </summary>
    internal static IReadOnlyList<Pnt2d[]> Union(IReadOnlyList<IReadOnlyList<Pnt2d[]>> glyphs, double coordinateQuantum = 1e-4)
    {
        if (glyphs is null) throw new ArgumentNullException(nameof(glyphs));
        if (!double.IsFinite(coordinateQuantum) || coordinateQuantum <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(coordinateQuantum));
        // For example, a quantum of 1e-4 gives a divisor of 10000, so x = 1.23456 becomes 12346
        // and comes back as 1.2346.
        var divisor = 1.0 / coordinateQuantum;
        if (!double.IsFinite(divisor)) throw new ArgumentOutOfRangeException(nameof(coordinateQuantum));
        var union = new Paths64();
        var open = new List<Pnt2d[]>();
        long inputCount = 0;
        foreach (var contours in glyphs)
        {
            var closed = new Paths64();
            // A null contour list for a glyph counts as a glyph with no contours.
            foreach (var path in contours ?? Array.Empty<Pnt2d[]>())
            {
                Validate(path, ref inputCount);
                // A contour is closed only if it has at least four points and its ends lie within
                // 1e-7. Other contours with two or more points are kept as open lines, and shorter
                // ones are dropped.
                if (path.Length < 4 || path[0].Distance(path[^1]) > 1e-7)
                {
                    if (path.Length > 1) open.Add(path);
                    continue;
                }
                // The repeated closing point is left out because Clipper treats each path as
                // implicitly closed.
                var clean = new Path64(path.Length - 1);
                for (var i = 0; i < path.Length - 1; i++)
                {
                    var x = path[i].X * divisor;
                    var y = path[i].Y * divisor;
                    // Bounding scaled values at 1e15 keeps the rounded values inside the long
                    // range and exact as doubles.
                    if (Math.Abs(x) > 1e15 || Math.Abs(y) > 1e15)
                        throw new ArgumentException("Text contour coordinates exceed the supported integer range.");
                    clean.Add(new Point64((long)Math.Round(x), (long)Math.Round(y)));
                }
                closed.Add(clean);
            }
            union.AddRange(Clipper.Union(closed, FillRule.NonZero));
        }
        union = Clipper.Union(union, FillRule.NonZero);
        var result = new List<Pnt2d[]>(union.Count + open.Count);
        long outputCount = 0;
        foreach (var path in union)
        {
            // Outputs with fewer than three vertices enclose no area and are skipped.
            if (path.Count < 3) continue;
            CheckOutput(ref outputCount, path.Count + 1);
            var outline = new Pnt2d[path.Count + 1];
            for (var i = 0; i < path.Count; i++) outline[i] = new Pnt2d(path[i].X / divisor, path[i].Y / divisor);
            outline[^1] = outline[0];
            result.Add(outline);
        }
        // Open lines are returned as the same array instances, but their points still count toward
        // the output limit.
        foreach (var line in open)
        {
            CheckOutput(ref outputCount, line.Length);
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// Every path that is crossed by an earlier segment loses a stretch of length gap centred on
    /// the crossing. When sourceIndices is given, each entry tells which input path the output at
    /// the same position came from.
    /// </summary>
    internal static IReadOnlyList<Pnt2d[]> Jump(IReadOnlyList<Pnt2d[]> paths, double gap,
        List<int>? sourceIndices = null, double endpointTolerance = Epsilon)
    {
        if (paths is null) throw new ArgumentNullException(nameof(paths));
        if (!double.IsFinite(gap) || gap < 0.0) throw new ArgumentOutOfRangeException(nameof(gap));
        // The identity mapping set up here stays valid for every early return that hands back the
        // input list unchanged.
        sourceIndices?.Clear();
        sourceIndices?.AddRange(Enumerable.Range(0, paths.Count));
        if (gap == 0.0 || paths.Count == 0) return paths;
        long inputCount = 0;
        var segments = new List<Segment>();
        var lengths = new double[paths.Count][];
        for (var p = 0; p < paths.Count; p++)
        {
            var path = paths[p];
            Validate(path, ref inputCount);
            // offsets[i] is the arc length from the start of the path to vertex i. For example,
            // vertices (0,0), (3,0), (3,4) give 0, 3, 7.
            var offsets = lengths[p] = new double[path.Length];
            for (var i = 1; i < path.Length; i++)
            {
                var length = path[i - 1].Distance(path[i]);
                offsets[i] = offsets[i - 1] + length;
                if (!double.IsFinite(offsets[i])) throw new ArgumentException("Text contour lengths exceed the finite coordinate range.");
                // Zero-length segments are left out of the crossing test, but their length still
                // adds to the offsets, so the offsets stay continuous.
                if (length <= Epsilon) continue;
                segments.Add(new Segment(p, i - 1, path[i - 1], path[i], offsets[i - 1], length));
            }
        }
        if (segments.Count < 2) return paths;

        var tree = new SegmentIndex(segments);
        var cuts = new List<(double From, double To)>?[paths.Count];
        long cutCount = 0;
        // Only earlier segments are accepted, so each pair is tested once and the cut always lands
        // on the path of the later segment.
        for (var later = 0; later < segments.Count; later++)
        {
            var target = segments[later];
            tree.Visit(target, earlierIndex =>
            {
                // The tree also reports the target itself and all later segments, so these are
                // filtered out here.
                if (earlierIndex >= later) return;
                var earlier = segments[earlierIndex];
                // Neighbouring segments of one path share a vertex, and so do the first and last
                // segments of a closed path. Those shared vertices would otherwise register as
                // crossings.
                if (earlier.Path == target.Path && (Math.Abs(earlier.Index - target.Index) <= 1 ||
                    IsClosurePair(earlier, target, paths[target.Path]))) return;
                if (!Crossing(earlier, target, paths, endpointTolerance, out var fraction)) return;
                // bFraction is measured along the target, so this gives the crossing's arc-length
                // position on the target's path.
                var center = target.Offset + target.Length * fraction;
                var distances = lengths[target.Path];
                var total = distances[^1];
                cuts[target.Path] ??= new List<(double, double)>();
                if (++cutCount > OutputLimit)
                    throw new InvalidOperationException("Text jump intersections exceed the x86 output capacity.");
                var forward = center - gap * 0.5;
                var backward = center + gap * 0.5;
                var closed = IsClosed(paths[target.Path]);
                // If the gap covers the whole loop, the entire closed path is removed.
                if (closed && gap >= total) { cuts[target.Path]!.Add((0, total)); return; }
                if (closed && forward < 0) cuts[target.Path]!.Add((total + forward, total));
                if (closed && backward > total) cuts[target.Path]!.Add((0, backward - total));
                cuts[target.Path]!.Add((Math.Max(0, forward), Math.Min(total, backward)));
            });
        }
        if (cutCount == 0) return paths;

        var result = new List<Pnt2d[]>();
        sourceIndices?.Clear();
        long outputCount = 0;
        for (var p = 0; p < paths.Count; p++)
        {
            var path = paths[p];
            if (cuts[p] is null)
            {
                CheckOutput(ref outputCount, path.Length);
                result.Add(path);
                sourceIndices?.Add(p);
                continue;
            }
            var intervals = new List<(double From, double To)>();
            // Intervals are sorted by start, and overlapping ones, or ones that touch within
            // Epsilon, are merged into a single interval. Empty intervals are dropped.
            foreach (var cut in cuts[p]!.OrderBy(c => c.From))
            {
                if (cut.To <= cut.From) continue;
                if (intervals.Count > 0 && cut.From <= intervals[^1].To + Epsilon)
                    intervals[^1] = (intervals[^1].From, Math.Max(intervals[^1].To, cut.To));
                else intervals.Add(cut);
            }
            var pieces = new List<Pnt2d[]>();
            var next = 0.0;
            var total = lengths[p][^1];
            foreach (var cut in intervals)
            {
                // Only the stretches between merged intervals become output pieces, and the
                // pointer never moves backwards.
                if (cut.From > next + Epsilon) pieces.Add(Slice(path, lengths[p], next, cut.From));
                next = Math.Max(next, cut.To);
            }
            if (next < total - Epsilon) pieces.Add(Slice(path, lengths[p], next, total));
            // When neither end of a closed path was cut, the last piece ends at the seam where the
            // first piece begins. Joining them turns the loop into one open piece and drops the
            // duplicate seam point.
            if (IsClosed(path) && pieces.Count > 1 && intervals[0].From > Epsilon && intervals[^1].To < total - Epsilon)
            {
                // Join the split ends into one connected open contour after closed-loop unfolding.
                var joined = pieces[^1].Concat(pieces[0].Skip(1)).ToArray();
                pieces[0] = joined;
                pieces.RemoveAt(pieces.Count - 1);
            }
            foreach (var piece in pieces)
            {
                CheckOutput(ref outputCount, piece.Length);
                result.Add(piece);
                sourceIndices?.Add(p);
            }
        }
        return result;
    }

    /// <summary>
    /// Index is the segment's start vertex in its path, and Offset is the arc length at A.
    /// </summary>
    private readonly record struct Segment(int Path, int Index, Pnt2d A, Pnt2d B, double Offset, double Length)
    {
        public double MinX => Math.Min(A.X, B.X);
        public double MaxX => Math.Max(A.X, B.X);
        public double MinY => Math.Min(A.Y, B.Y);
        public double MaxY => Math.Max(A.Y, B.Y);
    }

    /// <summary>
    /// Bounding-box tree over segments. Nodes hold a range of _Order, which Build reorders so that
    /// every subtree's segments sit next to each other.
    /// </summary>
    private sealed class SegmentIndex
    {
        private readonly List<Segment> _Segments;
        private readonly int[] _Order;
        private readonly List<Node> _Nodes = new();
        /// <summary>
        /// The root is built first, so it always has node id 0, which Visit relies on.
        /// </summary>
        public SegmentIndex(List<Segment> segments) { _Segments = segments; _Order = Enumerable.Range(0, segments.Count).ToArray(); Build(0, segments.Count); }
        private int Build(int start, int count)
        {
            var minX = double.PositiveInfinity; var minY = minX;
            var maxX = double.NegativeInfinity; var maxY = maxX;
            for (var i = start; i < start + count; i++)
            {
                var s = _Segments[_Order[i]];
                minX = Math.Min(minX, s.MinX); minY = Math.Min(minY, s.MinY);
                maxX = Math.Max(maxX, s.MaxX); maxY = Math.Max(maxY, s.MaxY);
            }
            // The node's slot is reserved before recursion so that its id is known before its
            // children are added.
            var id = _Nodes.Count; _Nodes.Add(default);
            var left = -1; var right = -1;
            // Ranges of eight or fewer segments become leaves, and leaves have Left and Right set
            // to -1.
            if (count > 8)
            {
                var xAxis = maxX - minX >= maxY - minY;
                // The range is sorted by box centre along its wider axis and split at the middle.
                Array.Sort(_Order, start, count, Comparer<int>.Create((a, b) =>
                {
                    var sa = _Segments[a]; var sb = _Segments[b];
                    return xAxis ? (sa.MinX + sa.MaxX).CompareTo(sb.MinX + sb.MaxX) :
                        (sa.MinY + sa.MaxY).CompareTo(sb.MinY + sb.MaxY);
                }));
                left = Build(start, count / 2);
                right = Build(start + count / 2, count - count / 2);
            }
            _Nodes[id] = new Node(minX, minY, maxX, maxY, start, count, left, right);
            return id;
        }
        public void Visit(Segment segment, Action<int> visitor) => Visit(0, segment, visitor);
        private void Visit(int id, Segment segment, Action<int> visitor)
        {
            var node = _Nodes[id];
            // A subtree is skipped when its box misses the segment's box padded by Epsilon.
            if (node.MaxX < segment.MinX - Epsilon || node.MinX > segment.MaxX + Epsilon ||
                node.MaxY < segment.MinY - Epsilon || node.MinY > segment.MaxY + Epsilon) return;
            if (node.Left >= 0) { Visit(node.Left, segment, visitor); Visit(node.Right, segment, visitor); return; }
            for (var i = node.Start; i < node.Start + node.Count; i++) visitor(_Order[i]);
        }
        private readonly record struct Node(double MinX, double MinY, double MaxX, double MaxY, int Start, int Count, int Left, int Right);
    }

    /// <summary>
    /// IsClosed needs at least three points and ends within Epsilon, which is a tighter check than
    /// the one Union uses.
    /// </summary>
    private static bool IsClosed(Pnt2d[] line) => line.Length > 2 && line[0].Distance(line[^1]) <= Epsilon;

    /// <summary>
    /// Index 0 and index Length - 2 are the two segments that meet at the closing vertex.
    /// </summary>
    private static bool IsClosurePair(Segment a, Segment b, Pnt2d[] line) =>
        IsClosed(line) && Math.Min(a.Index, b.Index) == 0 && Math.Max(a.Index, b.Index) == line.Length - 2;

    /// <summary>
    /// The count is cumulative for the caller, so it is added to before the coordinates are
    /// checked.
    /// </summary>
    private static void Validate(Pnt2d[] line, ref long count)
    {
        if (line is null) throw new ArgumentException("A text contour is missing.");
        if ((count += line.Length) > InputLimit)
            throw new InvalidOperationException("Text contours exceed the x86 input capacity.");
        foreach (var p in line)
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                throw new ArgumentException("A text contour contains a non-finite coordinate.");
    }

    private static void CheckOutput(ref long count, int added)
    {
        if ((count += added) > OutputLimit)
            throw new InvalidOperationException("Text contours exceed the x86 output capacity.");
    }

    /// <summary>
    /// This is the z-component of the 2D cross product. Its sign tells which side of the first
    /// vector the second lies on.
    /// </summary>
    private static double Cross(double x1, double y1, double x2, double y2) => x1 * y2 - y1 * x2;

    /// <summary>
    /// Standard parametric segment intersection, where ca and cb are the positions of the crossing
    /// along a and b as fractions from 0 to 1.
    /// </summary>
    private static bool Crossing(Segment a, Segment b, IReadOnlyList<Pnt2d[]> paths,
        double endpointTolerance, out double bFraction)
    {
        bFraction = 0;
        var r1 = a.B.X - a.A.X; var s1 = a.B.Y - a.A.Y;
        var r2 = b.B.X - b.A.X; var s2 = b.B.Y - b.A.Y;
        var denominator = Cross(r1, s1, r2, s2);
        // Parallel or collinear segments, judged relative to the product of their lengths, never
        // count as crossing.
        if (Math.Abs(denominator) <= 1e-12 * a.Length * b.Length) return false;
        var qx = b.A.X - a.A.X; var qy = b.A.Y - a.A.Y;
        var ca = Cross(qx, qy, r2, s2) / denominator;
        var cb = Cross(qx, qy, r1, s1) / denominator;
        // A small tolerance lets crossings that fall exactly on a segment's end vertex through.
        if (ca < -Epsilon || ca > 1.000000001 || cb < -Epsilon || cb > 1.000000001) return false;
        // With the default tolerance this test is skipped. With a larger one, a free end of an
        // open path that merely reaches the other segment is not treated as a crossing.
        if (endpointTolerance > Epsilon &&
            (EndpointTouches(a, b, paths[a.Path], endpointTolerance) ||
             EndpointTouches(b, a, paths[b.Path], endpointTolerance))) return false;
        // Both segments must really pass through each other, not just touch where a hit lands on a
        // vertex.
        if (!ThroughVertex(a, ca, b, paths[a.Path]) || !ThroughVertex(b, cb, a, paths[b.Path])) return false;
        bFraction = Math.Clamp(cb, 0, 1);
        return true;
    }

    private static bool EndpointTouches(Segment source, Segment other, Pnt2d[] path, double tolerance)
    {
        var closed = IsClosed(path);
        bool Near(Pnt2d point)
        {
            var dx = other.B.X - other.A.X;
            var dy = other.B.Y - other.A.Y;
            var fraction = Math.Clamp(((point.X - other.A.X) * dx + (point.Y - other.A.Y) * dy) /
                (other.Length * other.Length), 0, 1);
            return point.Distance(new Pnt2d(other.A.X + fraction * dx, other.A.Y + fraction * dy)) <= tolerance;
        }

        // Closed paths have no free ends.
        if (closed) return false;
        // Only the start point of the first segment and the end point of the last segment are free
        // ends.
        return source.Index == 0 && Near(source.A) || source.Index == path.Length - 2 && Near(source.B);
    }

    private static bool ThroughVertex(Segment segment, double fraction, Segment other, Pnt2d[] path)
    {
        // A hit strictly inside the segment is always a real crossing.
        if (fraction is > Epsilon and < 0.999999999) return true;
        var vertex = fraction <= Epsilon ? segment.Index : segment.Index + 1;
        var closed = IsClosed(path);
        var unique = closed ? path.Length - 1 : path.Length;
        // A hit on an open path's end vertex has only one neighbour, so it never counts.
        if (!closed && (vertex == 0 || vertex == path.Length - 1)) return false;
        // This maps a closed path's final vertex onto vertex 0.
        vertex %= unique;
        // Walks away from the vertex, skipping points that coincide with it, and wraps around only
        // on closed paths.
        bool Neighbor(int direction, out Pnt2d point)
        {
            point = default;
            for (var step = 1; step < unique; step++)
            {
                var i = vertex + direction * step;
                if (!closed && (i < 0 || i >= unique)) return false;
                i = (i % unique + unique) % unique;
                if (path[i].Distance(path[vertex]) <= Epsilon) continue;
                point = path[i];
                return true;
            }
            return false;
        }
        if (!Neighbor(-1, out var before) || !Neighbor(1, out var after)) return false;
        var dx = other.B.X - other.A.X;
        var dy = other.B.Y - other.A.Y;
        // For example, with other running from (0,0) to (2,0), a neighbour before at (1,-1) and
        // one after at (1,1), the values are -2 and 2. The product is negative, so the path
        // crosses. A neighbour lying on the line gives 0 and rejects the hit.
        var beforeDenominator = Cross(dx, dy, before.X - other.A.X, before.Y - other.A.Y);
        var afterDenominator = Cross(dx, dy, after.X - other.A.X, after.Y - other.A.Y);
        return beforeDenominator * afterDenominator < 0;
    }

    /// <summary>
    /// Returns the part of path between two arc lengths, with its endpoints interpolated. The
    /// result is empty when from is at or beyond the total length.
    /// </summary>
    private static Pnt2d[] Slice(Pnt2d[] path, double[] distances, double from, double to)
    {
        var result = new List<Pnt2d>();
        var low = 1;
        var high = distances.Length;
        // Binary search for the first vertex whose offset is greater than from, so that index - 1
        // starts the first segment that overlaps the range.
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            if (distances[mid] <= from) low = mid + 1;
            else high = mid;
        }
        var index = low;
        // For example, vertices (0,0), (1,0), (1,1) with the range 0.5 to 1.5 give (0.5,0), (1,0),
        // (1,0.5).
        while (index < path.Length && distances[index - 1] < to)
        {
            var lo = distances[index - 1];
            var hi = distances[index];
            Pnt2d At(double value) =>
                new(path[index - 1].X + (path[index].X - path[index - 1].X) * ((value - lo) / (hi - lo)),
                    path[index - 1].Y + (path[index].Y - path[index - 1].Y) * ((value - lo) / (hi - lo)));
            if (!(hi <= from) && !(lo >= to) && hi - lo > Epsilon)
            {
                var start = Math.Max(from, lo);
                var end = Math.Min(to, hi);
                var first = At(start);
                // Inner vertices appear as both the end of one segment and the start of the next,
                // so points within Epsilon of the previous one are skipped.
                if (result.Count == 0 || result[^1].Distance(first) > Epsilon)
                    result.Add(first);
                var last = At(end);
                if (result.Count == 0 || result[^1].Distance(last) > Epsilon)
                    result.Add(last);
            }
            index++;
        }
        return result.ToArray();
    }
}

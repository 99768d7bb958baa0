/*
 * Turns a triangle mesh into per-layer 2D geometry for relief slicing. AddTriangleSection cuts
 * triangles at a height into XY segments, StitchLoops chains those segments into polylines, and
 * ClosedRings turns the chains into flat rings or throws on an open contour. PrepareSectionFaces
 * uses a shared edge-incidence map to pick sliver triangles to skip and small triangular holes to
 * patch. UnionProjectedTriangles merges integer-projected triangles into Clipper regions, either
 * by cancelling shared edges and tracing what is left or by plain face union. The layer helpers
 * decide which layers run and with which decision, AddProgramGeometry emits contour and fill
 * tracks, and CaptureStack slices a whole model with layer filtering turned off.
 */
using System.IO;
using Clipper2Lib;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Relief;

public static partial class ReliefSlicer
{
    /// <summary>
    /// Chains segments into polylines by joining endpoints that lie within tol of each other; a
    /// segment can be matched at either end, so segment direction is not assumed. A chain grows
    /// only from its tail, so an open run seeded mid-way ends up split across separate chains,
    /// while a closed loop ends with a point repeating its start.
    /// </summary>
    private static List<List<double[]>> StitchLoops(
        List<Seg> segs, double tol = 1e-6)
    {
        var loops = new List<List<double[]>>();
        int n = segs.Count; if (n == 0) return loops;
        // Grid cells are tol wide; the 1e-9 floor keeps a zero tol from dividing by zero.
        double inv = 1.0 / Math.Max(1e-9, tol);
        double tolSq = tol * tol;
        // Colliding cell hashes only add extra candidates, since every candidate is still checked
        // by distance below.
        long Cell(long cx, long cy) => cx * 73856093L ^ cy * 19349663L;
        // Hash grid over the 2n endpoints (ref id = 2*seg + (end?1:0)).
        var buckets = new Dictionary<long, List<int>>();
        void Put(double at, double ax, int refId)
        {
            long key = Cell((long)Math.Round(at * inv),
                            (long)Math.Round(ax * inv));
            if (!buckets.TryGetValue(key, out var list))
                buckets[key] = list = new List<int>();
            list.Add(refId);
        }
        // An endpoint ref decodes as r >> 1 for the segment, with the low bit picking B over A.
        double EX(int r) => (r & 1) != 0
            ? segs[r >> 1].Bx : segs[r >> 1].Ax;
        double EY(int r) => (r & 1) != 0
            ? segs[r >> 1].By : segs[r >> 1].Ay;
        for (int i = 0; i < n; i++) { Put(segs[i].Ax, segs[i].Ay, i * 2); Put(segs[i].Bx, segs[i].By, i * 2 + 1); }
        // used marks whole segments: once a segment joins a chain neither of its ends is offered
        // again, the seed's own ends included.
        var used = new bool[n];
        for (int s0 = 0; s0 < n; s0++)
        {
            if (used[s0]) continue;
            used[s0] = true;
            var chain = new List<double[]> {
                new[]{segs[s0].Ax,segs[s0].Ay},
                new[]{segs[s0].Bx,segs[s0].By}};
            while (true)
            {
                var tip = chain[^1];
                // Gather unused endpoints in the 3x3 cells around tip.
                long gx = (long)Math.Round(tip[0] * inv),
                     gy = (long)Math.Round(tip[1] * inv);
                // A point within tol of the tip rounds to a cell index at most one away on each
                // axis, so the 3x3 block reaches every candidate.
                int best = -1;
                double bestD = tolSq;
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        if (!buckets.TryGetValue(
                            Cell(gx + a, gy + b), out var list)) continue;
                        foreach (int r in list)
                        {
                            if (used[r >> 1]) continue;
                            double dx = EX(r) - tip[0], dy = EY(r) - tip[1];
                            double d2 = dx * dx + dy * dy;
                            // Keeps the closest endpoint within tol; on equal distance the first
                            // one found stays, so ties follow bucket order.
                            if (d2 <= bestD && (best < 0 || d2 < bestD))
                            { best = r; bestD = d2; }
                        }
                    }
                double cdx = tip[0] - chain[0][0], cdy = tip[1] - chain[0][1];
                double cDist = cdx * cdx + cdy * cdy;
                // The chain closes when its start is within tol and no candidate is strictly
                // closer, and otherwise stops only when nothing is in reach. Example: segments
                // A-B, B-C, C-A give A,B then A,B,C then A,B,C,A, which breaks with the start at
                // distance 0.
                if ((cDist <= tolSq && (best < 0 || cDist <= bestD))
                    || best < 0) break;
                used[best >> 1] = true;
                // best ^ 1 is the other end of the matched segment, which becomes the new tip.
                int o = best ^ 1;
                chain.Add(new[] { EX(o), EY(o) });
            }
            loops.Add(chain);
        }
        return loops;
    }

    /// <summary>
    /// Pass one feeds each edge into the incidence map with its squared length and, for slivers,
    /// the longest-edge index; pass two feeds every edge again in plain form. A sliver is skipped
    /// only when all three of its edges test closed, and its edges are then removed, so later
    /// slivers and the pinhole search see the mesh without it.
    /// </summary>
    private static (HashSet<int> skip, List<(Pnt p1, Pnt p2, Pnt p3)> fills) PrepareSectionFaces(
        IReadOnlyList<(Pnt p1, Pnt p2, Pnt p3)> triangles,
        CancellationToken cancellation)
    {
        var shortEdges = new List<(int face, int opposite)>();
        var incidence = new Dictionary<SliceMeshEdge, SliceMeshEdgeUse>();
        for (int face = 0; face < triangles.Count; face++)
        {
            // Cancellation is polled at faces 0, 4096, 8192 and so on.
            if ((face & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            var (p1, p2, p3) = triangles[face];
            int longest = ThinTriangleLongestEdge(
                p1, p2, p3, out var squared);
            if (longest >= 0) shortEdges.Add((face, longest));
            AddSliceMeshEdge(incidence, p1, p2, squared.a, longest);
            AddSliceMeshEdge(incidence, p2, p3, squared.b, longest);
            AddSliceMeshEdge(incidence, p3, p1, squared.c, longest);
        }
        var skip = new HashSet<int>();
        // With no recorded edges there is nothing to skip or patch.
        if (incidence.Count == 0) return (skip, new List<(Pnt p1, Pnt p2, Pnt p3)>());
        for (int index = 0; index < triangles.Count; index++)
        {
            if ((index & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            var (p1, p2, p3) = triangles[index];
            AddSliceMeshEdge(incidence, p1, p2);
            AddSliceMeshEdge(incidence, p2, p3);
            AddSliceMeshEdge(incidence, p3, p1);
        }
        foreach (var (face, longest) in shortEdges)
        {
            if ((face & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            var (p1, p2, p3) = triangles[face];
            // The flag says whether this edge is the sliver's longest one (index 0 is p1-p2, 1 is
            // p2-p3, 2 is p3-p1).
            if (!SliceMeshEdgeIsClosed(incidence, p1, p2, longest == 0) ||
                !SliceMeshEdgeIsClosed(incidence, p2, p3, longest == 1) ||
                !SliceMeshEdgeIsClosed(incidence, p3, p1, longest == 2))
                continue;
            skip.Add(face);
            RemoveSliceMeshEdge(incidence, p1, p2);
            RemoveSliceMeshEdge(incidence, p2, p3);
            RemoveSliceMeshEdge(incidence, p3, p1);
        }
        // If the removals emptied the incidence map, the skip set is cleared and every sliver
        // stays.
        skip.RemoveWhere(face => incidence.Count == 0);
        return (skip, FindTriangularPinholePatches(incidence, cancellation));
    }

    /// <summary>
    /// Returns a filling triangle for each hole bounded by exactly three short boundary edges. Only
    /// edges with one use, no removals and squared length in (0, RepairSeamWidthSquared] take part,
    /// each oriented by the sign of its Balance.
    /// </summary>
    private static List<(Pnt p1, Pnt p2, Pnt p3)> FindTriangularPinholePatches(
        Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence,
        CancellationToken cancellation)
    {
        bool IsShortEdge(SliceMeshEdge edge)
        {
            var start = edge.Start;
            var end = edge.End;
            double dx = start.Item1 - end.Item1;
            double dy = start.Item2 - end.Item2;
            double dz = start.Item3 - end.Item3;
            double length = dx * dx + dy * dy + dz * dz;
            return length > 0 && length <= RepairSeamWidthSquared;
        }
        var byStart = new Dictionary<(double x, double y, double z), (double x, double y, double z)?>();
        var startCount = new Dictionary<(double x, double y, double z), int>();
        int scannedEdges = 0;
        foreach (var (edge, use) in incidence)
        {
            if ((scannedEdges++ & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            if (use.Count != 1 || use.Removals != 0 || !IsShortEdge(edge)) continue;
            var start = use.Balance > 0 ? edge.End : edge.Start;
            var next = use.Balance > 0 ? edge.Start : edge.End;
            // A vertex with two outgoing candidates is set to null so it never starts a patch.
            if (!byStart.TryAdd(start, next)) byStart[start] = null;
            // Incoming count per vertex; a patch needs exactly one incoming edge at each corner.
            startCount[next] = startCount.GetValueOrDefault(next) + 1;
        }
        var patches = new List<(Pnt p1, Pnt p2, Pnt p3)>();
        foreach (var pair in byStart)
        {
            var p1 = pair.Key;
            if (pair.Value is not { } p2) continue;
            // Accepts only a directed cycle p1→p2→p3→p1 with p1 lexicographically smallest, so
            // each cycle is reported once rather than from all three corners.
            if (p1.CompareTo(p2) >= 0 || !byStart.TryGetValue(p2, out var p3opt) ||
                p3opt is not { } p3 || p1.CompareTo(p3) >= 0 ||
                !byStart.TryGetValue(p3, out var back) || back is null || (back.Value.x != p1.x || back.Value.y != p1.y || back.Value.z != p1.z) ||
                startCount.GetValueOrDefault(p1) != 1 ||
                startCount.GetValueOrDefault(p2) != 1 ||
                startCount.GetValueOrDefault(p3) != 1) continue;
            var ux = p2.x - p1.x; var uy = p2.y - p1.y; var uz = p2.z - p1.z;
            var vx = p3.x - p1.x; var vy = p3.y - p1.y; var vz = p3.z - p1.z;
            // Drops collinear corners, where the cross product of p1→p2 and p1→p3 is exactly zero.
            if (uy * vz - uz * vy == 0 && uz * vx - ux * vz == 0 && ux * vy - uy * vx == 0) continue;
            patches.Add((new Pnt(p1.x, p1.y, p1.z), new Pnt(p2.x, p2.y, p2.z), new Pnt(p3.x, p3.y, p3.z)));
        }
        return patches;
    }

    /// <summary>
    /// Returns the longest-edge index if the triangle is a sliver, else -1. area is |cross|², which
    /// equals L²h² for longest edge length L and height h over it; since longest holds L², the
    /// tests reduce to h² ≤ RepairSeamWidthSquared and, as 0.00390625 is 1/256, h ≤ L/16. Zero or
    /// NaN area returns -1.
    /// </summary>
    private static int ThinTriangleLongestEdge(
        Pnt p1, Pnt p2, Pnt p3,
        out (double a, double b, double c) squared)
    {
        double ax = p2.X - p1.X, ay = p2.Y - p1.Y, az = p2.Z - p1.Z;
        double bx = p3.X - p1.X, by = p3.Y - p1.Y, bz = p3.Z - p1.Z;
        double cx = ay * bz - az * by, cy = az * bx - ax * bz,
            cz = ax * by - ay * bx;
        double area = cx * cx + cy * cy + cz * cz;
        double q0 = ax * ax + ay * ay + az * az;
        double q1 = bx * bx + by * by + bz * bz;
        double qx = p3.X - p2.X, qy = p3.Y - p2.Y, qz = p3.Z - p2.Z;
        double q2 = qx * qx + qy * qy + qz * qz;
        // q1 is |p3-p1|² and q2 is |p3-p2|², so they swap places to follow the edge order p1-p2,
        // p2-p3, p3-p1.
        squared = (q0, q2, q1);
        double longest = Math.Max(q0, Math.Max(q1, q2));
        if (!(area > 0) || area > RepairSeamWidthSquared * longest ||
            area > 0.00390625 * longest * longest)
            return -1;
        // On equal lengths edge 0 wins, then edge 1.
        return longest == q0 ? 0 : longest == q2 ? 1 : 2;
    }

    /// <summary>
    /// Appends the XY segment where the horizontal plane at z crosses the triangle, if it does.
    /// </summary>
    private static void AddTriangleSection(
        (Pnt p1, Pnt p2, Pnt p3) t, double z, List<Seg> segments)
    {
        var (vertexA, vertexB, vertexC) = t;
        double a = vertexA.Z - z, b = vertexB.Z - z, c = vertexC.Z - z;
        // Skips triangles with all vertices below the plane, or all on or above it.
        if ((a < 0 && b < 0 && c < 0) || (a >= 0 && b >= 0 && c >= 0)) return;
        // A vertex exactly on the plane counts as just above it, so each remaining triangle
        // changes sign strictly on exactly two edges and never yields a crossing twice at a
        // vertex. Example: heights -1, 1, 1 cross on A-B and C-A, each at t = 0.5.
        if (a == 0) a = 1e-12;
        if (b == 0) b = 1e-12;
        if (c == 0) c = 1e-12;
        int count = 0;
        double firstX = 0, firstY = 0;
        void Intersect(Pnt from, Pnt to, double start, double end)
        {
            if (!(start * end < 0)) return;
            // Opposite signs keep the denominator nonzero and t inside (0, 1).
            double t = start / (start - end);
            double x = from.X + (to.X - from.X) * t;
            double y = from.Y + (to.Y - from.Y) * t;
            // The first crossing is held and the second ends the segment, in edge order A-B, B-C,
            // C-A.
            if (count++ == 0) { firstX = x; firstY = y; return; }
            segments.Add(new Seg(firstX, firstY, x, y));
        }
        Intersect(vertexA, vertexB, a, b);
        Intersect(vertexB, vertexC, b, c);
        Intersect(vertexC, vertexA, c, a);
    }

    /// <summary>
    /// Without a run from the options, every index 0..count-1 is used; BottomUp reverses the order,
    /// and any index the run maps outside [0, count) is dropped.
    /// </summary>
    private static IEnumerable<int> EnumeratePhysicalIndices(
        int count, ReliefSliceOptions options)
    {
        var run = options.ProcessingRun ?? new ReliefProcessingRun(0, count - 1, 1);
        // A count of 0 gives the run 0..-1, which yields nothing.
        if (run.First > run.Last) yield break;
        for (int ordinal = 0; ordinal < run.Count; ordinal++)
        {
            int actual = run.IndexAt(
                options.BottomUp ? run.Count - 1 - ordinal : ordinal);
            // The unsigned cast turns negatives into large values, so one comparison checks both
            // bounds.
            if ((uint)actual < (uint)count) yield return actual;
        }
    }

    private static bool UsesLegacyLayerWindow(ReliefSliceOptions options)
        => options.DotFill || options.Program is null
            || options.Program.IsLegacy;

    /// <summary>
    /// Dot fill always resolves with the legacy program, whatever program is set.
    /// </summary>
    private static bool TryLayerDecision(
        ReliefSliceOptions options, int index,
        out ReliefLayerDecision decision)
        => (options.DotFill
            ? ReliefProcessingProgram.Legacy
            : options.Program ?? ReliefProcessingProgram.Legacy)
            .TryResolve(index, options, out decision);

    /// <summary>
    /// Whether a layer lies in the options' range: the legacy layer window (LayerStart..LayerEnd)
    /// where it applies, and the explicit Z endpoints where they are set and the world Z is known.
    /// </summary>
    internal static bool IsInLayerRange(ReliefSliceOptions options, int index, double? worldZ)
        => (!UsesLegacyLayerWindow(options) ||
            (index >= options.LayerStart && index <= options.LayerEnd)) &&
           (worldZ is not { } z ||
            (!(z > options.ZStartMm) && !(z < options.ZEndMm)));

    /// <summary>
    /// scheduled reports whether the layer would actually run. For the preview layer the return
    /// comes from TryResolveForInspection, which also replaces the decision, so it can be shown
    /// even when not scheduled.
    /// </summary>
    private static bool TryStackLayerDecision(
        ReliefSliceOptions options, int index, double? worldZ,
        int? previewLayer, out ReliefLayerDecision decision,
        out bool scheduled)
    {
        bool resolved = TryLayerDecision(options, index, out decision);
        // NaN Z endpoints pass the range test because both comparisons are false; a set ZStartMm
        // is the upper bound and ZEndMm the lower.
        scheduled = resolved && IsInLayerRange(options, index, worldZ);
        return previewLayer == index
            ? (options.DotFill
                ? ReliefProcessingProgram.Legacy
                : options.Program ?? ReliefProcessingProgram.Legacy)
                .TryResolveForInspection(index, options, out decision)
            : scheduled;
    }

    /// <summary>
    /// Derives the layer's options from baseline through the decision, emits contour and fill in
    /// the order FillFirst selects, and returns those options.
    /// </summary>
    private static ReliefSliceOptions AddProgramGeometry(
        ReliefLayer layer, List<Seg> region, List<Seg> outline,
        ReliefSliceOptions baseline, ReliefLayerDecision decision,
        bool planar, CancellationToken ct,
        List<Seg>? extraOutline = null, bool isFloor = false,
        List<Seg>? fillBoundaryFallback = null)
    {
        var options = decision.Options(baseline);
        // The stock floor below the model has no model wall, so it gets no contour.
        void Outline()
        {
            // Extra outline segments go out after the contour as plain tracks at mark speed.
            if (!decision.ContourEnabled || isFloor) return;
            AddContour(layer, outline, options.MarkSpeed,
                options.AutoConnectMm);
            if (extraOutline != null)
                foreach (var seg in extraOutline)
                    layer.Tracks.Add(Track(seg.Ax, seg.Ay, seg.Bx,
                        seg.By, options.MarkSpeed, HatchStyle.None));
        }
        if (!decision.FillFirst) Outline();
        if (decision.FillEnabled)
        {
            // A region that does not close into loops is filled inside the fallback boundary
            // instead, when one is given.
            if (fillBoundaryFallback != null && StitchLoops(region).Any(loop =>
                    Math.Abs(loop[0][0] - loop[^1][0]) > 1e-6 || Math.Abs(loop[0][1] - loop[^1][1]) > 1e-6))
                region = fillBoundaryFallback;
            // Planar layers use AddPlanarFill, which also gets the cancellation token.
            if (planar)
                AddPlanarFill(layer, region, options, decision.AngleDeg, ct);
            else
                AddFill(layer, region, options, decision.AngleDeg);
        }
        if (decision.FillFirst) Outline();
        return options;
    }

    /// <summary>
    /// Stamps the layer's tracks from index 0 and wraps any AppendCleaning callback so its output
    /// is stamped with the same slots.
    /// </summary>
    private static void StampLayerTracks(ReliefLayer layer, int sourceSlot,
        int processSlot)
    {
        StampTracks(layer, 0, sourceSlot, processSlot);
        // The earlier callback is read into a local; the new lambda calls it through that local,
        // so it does not call itself.
        var append = layer.AppendCleaning;
        if (append != null)
            layer.AppendCleaning = cleaned =>
                StampAppendedCleaning(cleaned, append, sourceSlot, processSlot);
    }

    /// <summary>
    /// Triangles are turned counter-clockwise and zero-area ones dropped. Edges get a signed count
    /// per direction, so an edge shared by two neighbours cancels and only outlines reach
    /// TraceProjectedBoundaries. Once heavy overlap appears, triangles are unioned as faces in
    /// batches of 1024 instead. Each flush is unioned with NonZero, and several flushes get a final
    /// union.
    /// </summary>
    private static Paths64 UnionProjectedTriangles(
        IEnumerable<(Point64 p1, Point64 p2, Point64 p3)> triangles,
        Action? batchReady = null)
    {
        var edges = new Dictionary<(Point64, Point64), int>();
        var regions = new Paths64();
        var faces = new Paths64(1024);
        int edgeUses = 0;
        int batches = 0;
        // Keys an edge by its lexicographically smaller end; its count moves +1 in that direction
        // and -1 in the other, and the key is removed at zero. Returns the new absolute count and
        // keeps edgeUses as the sum of them. Example: A→B then B→A gives 1, then 0.
        int AddEdge(Point64 from, Point64 to)
        {
            bool forward = from.X < to.X || (from.X == to.X && from.Y < to.Y);
            var key = forward ? (from, to) : (to, from);
            edges.TryGetValue(key, out int previous);
            int next = previous + (forward ? 1 : -1);
            int uses = Math.Abs(next);
            edgeUses += uses - Math.Abs(previous);
            if (next == 0) edges.Remove(key);
            else edges[key] = next;
            return uses;
        }
        void FlushEdges()
        {
            if (edges.Count == 0) return;
            var traced = TraceProjectedBoundaries(edges, batchReady);
            regions.AddRange(Clipper.Union(traced, FillRule.NonZero));
            batches++;
            edges.Clear();
            edgeUses = 0;
        }
        void FlushFaces()
        {
            if (faces.Count == 0) return;
            regions.AddRange(Clipper.Union(faces, FillRule.NonZero));
            batches++;
            faces.Clear();
        }
        int visited = 0;
        bool unionFaces = false;
        foreach (var (p1, p2, p3) in triangles)
        {
            // batchReady runs at the first triangle, every 1024 after it, and once at the end.
            if ((visited++ & 1023) == 0) batchReady?.Invoke();
            // Int128 keeps products of 64-bit coordinate differences from overflowing.
            Int128 cross = ((Int128)p2.X - p1.X) * ((Int128)p3.Y - p1.Y)
                - ((Int128)p2.Y - p1.Y) * ((Int128)p3.X - p1.X);
            if (cross == 0) continue;
            Point64 b, c;
            // Swapping b and c makes every kept triangle counter-clockwise, which edge
            // cancellation relies on.
            if (cross > 0) { b = p2; c = p3; }
            else { b = p3; c = p2; }
            if (unionFaces)
            {
                faces.Add(new Path64(3) { p1, b, c });
                if (faces.Count == 1024) FlushFaces();
            }
            else
            {
                // An edge shared by 16 or more triangles switches to face union.
                unionFaces = Math.Max(AddEdge(p1, b),
                    Math.Max(AddEdge(b, c), AddEdge(c, p1))) >= 16;
                // Edge mode also flushes at 524288 distinct edges or 1048576 total uses; the
                // triangle that switched to face mode is already in edges and leaves with that
                // flush.
                if (unionFaces || edges.Count >= 524288 || edgeUses >= 1048576)
                    FlushEdges();
            }
        }
        // Flushes what either mode still holds; a single batch needs no final union.
        FlushEdges();
        FlushFaces();
        batchReady?.Invoke();
        if (batches <= 1) return regions;
        return Clipper.Union(regions, FillRule.NonZero);
    }

    /// <summary>
    /// Orients each edge by the sign of its count and stores its absolute count in a per-vertex
    /// linked list, where heads holds the newest link and next the earlier ones. Each walk follows
    /// links, spending one use per step, until it returns to its start. Reaching a vertex with no
    /// unused outgoing link means in and out uses differ, and the walk throws.
    /// </summary>
    private static Paths64 TraceProjectedBoundaries(
        Dictionary<(Point64 from, Point64 to), int> edges,
        Action? batchReady)
    {
        var heads = new Dictionary<Point64, int>();
        var links = new (Point64 to, int next, int count)[edges.Count];
        int linkCount = 0;
        foreach (var (edge, multiplicity) in edges)
        {
            if ((linkCount & 4095) == 0) batchReady?.Invoke();
            Point64 from, to;
            if (multiplicity <= 0) { from = edge.to; to = edge.from; }
            else { from = edge.from; to = edge.to; }
            int next = heads.TryGetValue(from, out int head) ? head : -1;
            heads[from] = linkCount;
            links[linkCount++] = (to, next, Math.Abs(multiplicity));
        }
        var result = new Paths64();
        int steps = 0;
        foreach (var start in heads.Keys)
        {
            // Walks restart here until this vertex's outgoing uses are spent; a path may pass a
            // vertex more than once, and the later NonZero union resolves that.
            while (heads[start] >= 0)
            {
                var path = new Path64();
                var point = start;
                do
                {
                    if ((steps++ & 4095) == 0) batchReady?.Invoke();
                    path.Add(point);
                    int index = heads[point];
                    if (index < 0)
                        throw new InvalidDataException(
                            "Unbalanced projected mesh boundary.");
                    ref var link = ref links[index];
                    // A link leaves its list only when its last use is taken.
                    if (--link.count == 0) heads[point] = link.next;
                    point = link.to;
                } while (point != start);
                result.Add(path);
            }
        }
        return result;
    }

    /// <summary>
    /// The copied options are forced to all layers, top-down order, stride 1, the legacy program,
    /// no dot fill, FitFraction 0 and NaN Z bounds, so IsInLayerRange filters nothing.
    /// </summary>
    public static ReliefSliceStackData CaptureStack(
        IReadOnlyList<(Pnt p1, Pnt p2, Pnt p3)> mesh,
        ReliefSliceOptions settings,
        CancellationToken ct = default)
    {
        if (mesh == null || mesh.Count == 0)
            throw new ArgumentException("Empty relief model.");
        var opts = (settings ?? new ReliefSliceOptions()).Copy();
        // Checked on the copy, before the overrides below.
        if (!double.IsFinite(opts.LayerHeightMm) || opts.LayerHeightMm <= 0)
            throw new ArgumentException("请输入有效的切片层高。");
        opts.FitFraction = 0;
        opts.DotFill = false;
        opts.LayerStart = 0; opts.LayerEnd = int.MaxValue;
        opts.LayerStrideN = 1; opts.BottomUp = false;
        opts.Program = ReliefProcessingProgram.Legacy;
        opts.ZStartMm = opts.ZEndMm = double.NaN;
        var sections = new List<ReliefSliceSection>();
        double footX = 0, footY = 0;
        double[][]? stockPolygon = null;
        double[][]? footprint = null;
        // The loop body is empty: the sequence is drained for its callbacks, one storing each
        // layer's rings and the other the stock ring, footprint and origin.
        foreach (var _ in SliceMesh(mesh, opts, ct, null,
            (index, z, segments) =>
                sections.Add(new ReliefSliceSection(index, z, ClosedRings(segments))),
            (stock, outline, originX, originY) =>
            {
                stockPolygon = ClosedRings(stock);
                footprint = ClosedRings(outline);
                footX = originX; footY = originY;
            }))
        {
        }
        // Uses the origin reported during slicing, so it must follow the loop.
        var source = ReliefSliceSource.Capture(mesh, opts, footX, footY);
        return new ReliefSliceStackData(
            sections.ToArray(), stockPolygon, footprint, footX, footY,
            HorizontalPlaneLayout(source.ThicknessMm, opts.LayerHeightMm,
                opts.MaxLayers, false).Item2,
            source, source.ThicknessMm, source.WorldTopZMm);
    }

    // Stitch into closed rings; a chain whose ends do not meet within 1e-6 throws.
    private static double[][] ClosedRings(
        List<Seg> segments, int? modelLayerNumber = default)
    {
        var rings = new List<double[]>();
        foreach (var chain in StitchLoops(segments, 1e-6))
        {
            var start = chain[0]; var last = chain[^1];
            // With a model layer number the open contour is reported for that layer; without one a
            // localized InvalidOperationException is thrown.
            if (Math.Abs(start[0] - last[0]) > 1e-6 ||
                Math.Abs(start[1] - last[1]) > 1e-6)
                throw modelLayerNumber is { } number
                    ? new ReliefOpenModelContourException(number)
                    : new InvalidOperationException(
                        TELVIBEX.Resources.Localization.Tr.T("Relief_CustomOpenSlice"));
            // A chain under 4 points has fewer than three distinct corners and is dropped; a
            // zero-length segment, for instance, gives a 2-point chain. Otherwise the repeated
            // closing point goes, so A,B,C,A becomes [Ax,Ay,Bx,By,Cx,Cy].
            if (chain.Count >= 4)
                rings.Add(chain.Take(chain.Count - 1)
                    .SelectMany(p => p).ToArray());
        }
        return rings.ToArray();
    }
}

/*
 * Builds a map of a triangulated work piece for projecting artwork onto it from above.
 * Construction drops zero-area triangles through an index table, picks as seed the face whose plan
 * covers the anchor at the greatest height, and turns its normal upward. It then links each face
 * side to the next face on the same edge, by welding indexed vertices or by sorting edge keys, and
 * orders faces along a Morton curve under a bounding-box hierarchy. The hierarchy answers plan
 * coverage, nearness and downward landing queries, while folds about shared edges and a per-walk
 * cache serve the traversal.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>
/// Owns the tessellated work piece and finds its downward projection.
/// Projection, triangle lookup, crossings and adjacency run on a bounding-box
/// hierarchy and integer adjacency links. Triangle records stay in place;
/// degenerate faces are skipped through an index table.
/// </summary>
internal sealed partial class CoatMeshMap : IDisposable
{
    private IReadOnlyList<CoatTriangle> _triangles;
    /// <summary>
    /// Faces with a nonzero cross product; face numbers 0 to FaceCount-1 are used everywhere else.
    /// </summary>
    private int _faceCount;
    private bool _disposed;
    /// <summary>
    /// Set by the public constructor to the face whose plan covers the anchor with the highest hit.
    /// </summary>
    private readonly int _seed;
    private readonly CoatPoint _anchor;
    private readonly CoatPoint _seedPoint;
    /// <summary>
    /// Seed face normal, negated when its Z is negative.
    /// </summary>
    private readonly CoatPoint _normal;
    /// <summary>
    /// Empty when no triangle was dropped, and face numbers are then list positions; otherwise
    /// entry f is the list position of face f.
    /// </summary>
    private int[] _faceIndices = [];
    /// <summary>
    /// Indexed by edge number face*3+side: the next edge, in another face, with the same quantised
    /// endpoints, closing into a ring; an edge used by one face links into its own face.
    /// </summary>
    private int[] _nextIncident = [];
    /// <summary>
    /// Face numbers in Morton order; each leaf names a contiguous slice of it.
    /// </summary>
    private int[] _spatialOrder = [];
    /// <summary>
    /// Preorder hierarchy with the root at 0, each left child at node+1 and each right child at its
    /// parent's Offset.
    /// </summary>
    private BoundsNode[] _spatialNodes = [];
    /// <summary>
    /// Created on first request by LineBatch under a lock on this map and published with
    /// Volatile.Write, so later lines reuse it.
    /// </summary>
    private LineBatch.Development? _lineDevelopment;

    /// <summary>No cache below 64 faces. Otherwise a power-of-two table of at
    /// most maximumSlots entries, or none when the workspace cannot spare
    /// the memory.</summary>
    internal SamplingCache? CreateSamplingCache(int maximumSlots = 32768)
    {
        // Example: 100 faces give min(100, 32768) = 100, rounded up to 128 slots; 50,000 faces are
        // capped at 32,768. The power of two lets a slot be picked with a mask.
        if (FaceCount < 64) return null;
        int slots = (int)System.Numerics.BitOperations.RoundUpToPowerOf2(
            (uint)Math.Min(FaceCount, maximumSlots));
        if (!SurfaceCoatWorkspace.CanAllocateTemporary(SamplingCache.Bytes(slots))) return null;
        try { return new SamplingCache(this, slots); }
        catch (OutOfMemoryException) { return null; }
    }
    public int FaceCount => _faceCount;
    /// <summary>
    /// Counted once per edge whose ring holds more than two faces; LineBatch builds no shared
    /// development while it is nonzero.
    /// </summary>
    public int NonManifoldEdgeCount { get; private set; }

    internal readonly record struct StorageEstimate(
        long MaximumConstructionBytes,
        long MaximumArrayBytes,
        long RetainedBytes);

    /// <summary>Construction keeps about four 32-bit face integers per
    /// triangle (adjacency, face filter and two radix-sort buffers), plus the
    /// retained copy of the caller's triangles. Spatial bounds are 32 bytes
    /// per eight-face leaf and less in the levels above it.</summary>
    internal static StorageEstimate EstimateStorage(int triangleCount)
    {
        if (triangleCount < 0) throw new ArgumentOutOfRangeException(nameof(triangleCount));
        // 715,827,882 is int.MaxValue / 3 rounded down, the largest face count whose edge numbers
        // face*3+side, and their count, fit an int; beyond it every size is reported as unbounded.
        if (triangleCount > 715_827_882)
            return new StorageEstimate(long.MaxValue, long.MaxValue, long.MaxValue);
        long faces = triangleCount;
        // Example: 1000 triangles need 125 leaves, padded to 128, so 255 nodes of 32 bytes, 8160
        // bytes; construction is then max(16000, 8160) + 32 = 16032.
        long nodeBytes = (long)MaximumNodeCount(triangleCount) * Unsafe.SizeOf<BoundsNode>();
        long construction = Math.Max(16L * faces, nodeBytes) + 32;
        return new StorageEstimate(
            32L * faces + nodeBytes + 65536,
            construction,
            20L * faces + nodeBytes + 65536);
    }

    /// <summary>
    /// Node count of a full binary tree over the leaf count rounded up to a power of two, which
    /// bounds the balanced split in BuildBounds. Example: 20 faces give 3 leaves, padded to 4, so 7
    /// nodes; zero faces give none.
    /// </summary>
    private static int MaximumNodeCount(int count)
    {
        if (count == 0) return 0;
        long leaves = (count + 7L) / 8;
        long capacity = 1;
        while (capacity < leaves) capacity <<= 1;
        return checked((int)(2 * capacity - 1));
    }
    /// <summary>
    /// Validates and filters only: every vertex must be finite, and faces whose cross product has
    /// zero length are left out, the second pass running only when some face was dropped.
    /// FindCenteredAnchor uses this constructor alone, so the anchor, seed and adjacency stay unset
    /// there.
    /// </summary>
    private CoatMeshMap(IReadOnlyList<CoatTriangle> triangles, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(triangles);
        if (triangles.Count > 715_827_882) throw new ArgumentOutOfRangeException(nameof(triangles));
        _triangles = triangles;
        int kept = 0;
        for (int i = 0; i < triangles.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            CoatTriangle t = triangles[i];
            if (!t.A.IsFinite || !t.B.IsFinite || !t.C.IsFinite)
                throw new ArgumentException("Nonfinite mesh vertex");
            // The test is exact, so only triangles whose cross product evaluates to exactly zero
            // are dropped.
            if ((t.B - t.A).Cross(t.C - t.A).Length > 0) kept++;
        }
        _faceCount = kept;
        if (kept == triangles.Count) return;
        // Degenerate faces are left out through an index table.
        _faceIndices = new int[kept];
        // Kept positions are written in ascending order, so face numbers keep the caller's
        // triangle order.
        for (int i = 0, next = 0; i < triangles.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            CoatTriangle t = triangles[i];
            if ((t.B - t.A).Cross(t.C - t.A).Length > 0) _faceIndices[next++] = i;
        }
    }
    public CoatMeshMap(IReadOnlyList<CoatTriangle> triangles, CoatPoint anchor,
        CancellationToken cancel = default, Action<string>? observe = null) : this(triangles, cancel)
    {
        if (!anchor.IsFinite) throw new ArgumentException("Nonfinite artwork anchor");
        // Only the plan position of the anchor is used.
        CoatPoint projectedAnchor = anchor with { Z = 0 };
        _anchor = projectedAnchor;
        observe?.Invoke("coat.index.faces");
        _seed = -1;
        double top = double.NegativeInfinity;
        CoatPoint seedPoint = default;
        // Each face whose plan covers the anchor gives a hit at its own height; the highest wins,
        // and the strict comparison keeps the lower face number on a tie.
        for (int i = 0; i < FaceCount; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (TryProjectTop(Triangle(i), _anchor, out CoatPoint candidate) &&
                candidate.Z > top)
            { _seed = i; top = candidate.Z; seedPoint = candidate; }
        }
        if (_seed < 0) throw new CoatMapException(
            "Artwork anchor does not intersect the model from above") { IsBoundary = true };
        _seedPoint = seedPoint;
        CoatPoint n = GetFace(_seed).Normal;
        // A hit needs a nonzero plan determinant, which is the normal's Z, so the seed normal is
        // never horizontal and the flip makes it point upward.
        _normal = n.Z < 0 ? n * -1 : n;
        // The indexed build declines non-indexed sources, sources with more vertices than faces
        // and sources with dropped faces; the edge sort then runs instead.
        if (!TryBuildIndexedAdjacency(cancel)) BuildAdjacency(cancel, observe);
        else observe?.Invoke("coat.index.workpiece");
        BuildSpatialIndex(cancel); observe?.Invoke("coat.index.spatial");
    }

    private void BuildSpatialIndex(CancellationToken cancel) => BuildMortonIndex(cancel);
    /// <summary>
    /// Solves the plan barycentric weights of point's X and Y and lifts them onto the triangle's
    /// plane; point's Z is ignored. denom is twice the signed plan area, zero for faces seen
    /// edge-on from above, which never hit, and a slack of 1e-8 admits edges and corners. Example:
    /// A(0,0,1), B(2,0,1), C(0,2,3) and point (1,0.5) give denom 4, l1 0.5, l2 0.25 and hit
    /// (1,0.5,1.5).
    /// </summary>
    private static bool TryProjectTop(CoatTriangle t, CoatPoint point, out CoatPoint hit)
    {
        hit = default;
        CoatPoint ab = t.B - t.A, ac = t.C - t.A, ap = point - t.A;
        double denom = ab.X * ac.Y - ab.Y * ac.X;
        if (denom == 0) return false;
        double l1 = (ap.X * ac.Y - ap.Y * ac.X) / denom;
        double l2 = (ab.X * ap.Y - ab.Y * ap.X) / denom;
        if (!double.IsFinite(l1) || !double.IsFinite(l2) ||
            l1 < -1e-8 || l2 < -1e-8 || l1 + l2 > 1 + 1e-8) return false;
        hit = t.A + ab * l1 + ac * l2;
        return hit.IsFinite;
    }
    /// <summary>
    /// Returns a plan point at Z 0. That is the centre of the model's plan bounds if any triangle
    /// covers it. Otherwise it is the grid probe nearest that centre whose own point and every
    /// footprint offset are covered, or failing that the covered face centroid nearest the centre,
    /// and as a last resort the centre itself. Coverage past the first test runs on a temporary
    /// filtered map that is disposed on return.
    /// </summary>
    internal static CoatPoint FindCenteredAnchor(IReadOnlyList<CoatTriangle> triangles,
        IReadOnlyList<CoatPoint> footprint, System.Threading.CancellationToken cancel)
    {
        // The preferred anchor is the plan centre of the model's bounding box.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < triangles.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var (lo, hi) = Bounds(triangles[i]);
            minX = Math.Min(minX, lo.X); minY = Math.Min(minY, lo.Y);
            maxX = Math.Max(maxX, hi.X); maxY = Math.Max(maxY, hi.Y);
        }
        // Halving before adding keeps the sum from overflowing near the limits of the double
        // range.
        CoatPoint preferred = new(minX / 2 + maxX / 2, minY / 2 + maxY / 2, 0);
        for (int i = 0; i < triangles.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (TryProjectTop(triangles[i], preferred, out _)) return preferred;
        }
        var estimate = EstimateStorage(triangles.Count);
        SurfaceCoatWorkspace.EnsureTemporary(estimate.RetainedBytes);
        SurfaceMeshMemoryBudget.EnsureCoatHeadroom(triangles.Count);
        using var index = new CoatMeshMap(triangles, cancel);
        if (index.FaceCount == 0) return preferred;
        // The private constructor builds no index, so it is built here; coverage needs no
        // adjacency.
        index.BuildSpatialIndex(cancel);
        BoundsNode root = index._spatialNodes[0];
        // Otherwise take the raster point over the model bounds that lies
        // nearest to the preferred anchor and whose whole footprint is
        // covered; failing that, the nearest covered face centroid.
        var probes = new List<CoatPoint>(65 * 65);
        // 65 by 65 probes span the float root box edge to edge in 64 steps; a box from X 0 to 128
        // gives X 0, 2, and so on up to 128.
        for (int sx = 0; sx <= 64; sx++) for (int sy = 0; sy <= 64; sy++)
            probes.Add(new CoatPoint(
                root.Min.X + (root.Max.X - root.Min.X) * sx / 64f,
                root.Min.Y + (root.Max.Y - root.Min.Y) * sy / 64f, 0));
        // OrderBy is stable, so probes at equal squared distance keep their X-major order.
        foreach (var point in probes.OrderBy(p => (p - preferred).Dot(p - preferred)))
            if (index.CoversProjection(0, point, cancel) &&
                footprint.All(offset => index.CoversProjection(0, point + offset, cancel)))
                return point;
        CoatPoint fallback = preferred;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < index.FaceCount; i++)
        {
            cancel.ThrowIfCancellationRequested();
            CoatTriangle t = index.Triangle(i);
            CoatPoint raster = (t.A + t.B + t.C) * (1.0 / 3); raster = raster with { Z = 0 };
            CoatPoint candidate = raster;
            double d = (candidate - preferred).Dot(candidate - preferred);
            // The distance is checked first so the coverage tests run only for centroids strictly
            // nearer than the best so far; an equal distance keeps the earlier face.
            if (d >= bestDistance) continue;
            if (!index.CoversProjection(0, candidate, cancel)) continue;
            if (!footprint.All(offset => index.CoversProjection(0, candidate + offset, cancel)))
                continue;
            fallback = candidate; bestDistance = d;
        }
        return fallback;
    }
    /// <summary>
    /// Reports whether any face covers point from above, in plan only. Nodes whose plan box misses
    /// the point are pruned, inner nodes try the left child at node+1 and then the right child at
    /// Offset, and leaves test each of their faces.
    /// </summary>
    private bool CoversProjection(int node, CoatPoint point, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        BoundsNode item = _spatialNodes[node];
        if (point.X < item.Min.X || point.X > item.Max.X || point.Y < item.Min.Y || point.Y > item.Max.Y)
            return false;
        if (item.Count == 0)
            return CoversProjection(node + 1, point, cancel) ||
                   CoversProjection(item.Offset, point, cancel);
        for (int i = item.Offset; i < item.Offset + item.Count; i++)
            if (TryProjectTop(Triangle(_spatialOrder[i]), point, out _)) return true;
        return false;
    }

    /// <summary>
    /// Side s is the edge opposite corner s: side 0 runs B to C, side 1 C to A and side 2 A to B.
    /// The two keys are sorted, so both windings of an edge give the same pair.
    /// </summary>
    private void EdgeKeys(int edge, out VertexKey a, out VertexKey b)
    {
        CoatTriangle t = Triangle(edge / 3);
        int side = edge % 3;
        a = VertexKey.Create(side == 0 ? t.B : side == 1 ? t.C : t.A);
        b = VertexKey.Create(side == 0 ? t.C : side == 1 ? t.A : t.B);
        if (a.CompareTo(b) > 0) (a, b) = (b, a);
    }
    /// <summary>
    /// Callers pass keys sorted by EdgeKeys, so the hash does not depend on winding; WeldVertices
    /// passes one key twice.
    /// </summary>
    private static int HashEdge(VertexKey a, VertexKey b)
    {
        // FNV-1a style mixing of the six endpoint coordinates, one 64-bit
        // word at a time; the high half is folded into the result.
        unchecked
        {
            long h = (long)14695981039346656037UL;
            h = (h ^ a.X) * 1099511628211L; h = (h ^ a.Y) * 1099511628211L;
            h = (h ^ a.Z) * 1099511628211L; h = (h ^ b.X) * 1099511628211L;
            h = (h ^ b.Y) * 1099511628211L; h = (h ^ b.Z) * 1099511628211L;
            return (int)(h ^ (h >>> 32));
        }
    }
    /// <summary>
    /// _nextIncident first holds each edge's hash. Edges are sorted by hash, endpoints and number,
    /// and each run of equal edges becomes a ring: each face in the run links to the next face's
    /// first edge, and the last wraps to the run's first edge. Example: a run of edges 6, 20 and 31
    /// (faces 2, 6 and 10) gives 6→20, 20→31 and 31→6 and counts one non-manifold edge; a lone edge
    /// links to itself.
    /// </summary>
    private unsafe void BuildAdjacency(CancellationToken cancel, Action<string>? observe)
    {
        int n = checked(FaceCount * 3);
        _nextIncident = new int[n];
        // Unmanaged and not zeroed; the first loop writes every entry, and finally frees it.
        int* order = (int*)NativeMemory.Alloc((nuint)n, sizeof(int));
        try
        {
            Span<int> edges = new(order, n);
            for (int i = 0; i < n; i++)
            {
                cancel.ThrowIfCancellationRequested();
                edges[i] = i; EdgeKeys(i, out VertexKey a, out VertexKey b);
                _nextIncident[i] = HashEdge(a, b);
            }
            // Span sorting wraps an exception from the comparer in InvalidOperationException, so a
            // wrapped cancellation is rethrown as the token's own OperationCanceledException.
            try { edges.Sort(new EdgeComparer(this, _nextIncident, cancel)); }
            catch (InvalidOperationException ex) when (ex.InnerException is OperationCanceledException)
            { cancel.ThrowIfCancellationRequested(); throw; }
            observe?.Invoke("coat.index.edges");
            // Entries for edges at sorted positions from first on still hold hashes, because links
            // are written only for the finished run.
            for (int i = 0; i < n;)
            {
                cancel.ThrowIfCancellationRequested();
                EdgeKeys(edges[i], out VertexKey a, out VertexKey b);
                int first = i + 1;
                int hash = _nextIncident[edges[i]];
                // One run per edge. Equal edges are adjacent after the sort;
                // the run ends at the first differing endpoint.
                while (first < n && _nextIncident[edges[first]] == hash)
                {
                    if ((first & 255) == 0) cancel.ThrowIfCancellationRequested();
                    EdgeKeys(edges[first], out VertexKey c, out VertexKey d);
                    // Equal hashes with different endpoints are a collision; the run ends there
                    // and the other edge starts its own run.
                    if (a != c || b != d) break;
                    first++;
                }
                int uses = 0;
                for (int j = i; j < first;)
                {
                    if ((uses & 255) == 0) cancel.ThrowIfCancellationRequested();
                    // Ties sort by edge number, so a face's edges in one run are adjacent, form
                    // one group and all link onward to the next face.
                    int k = j + 1, face = edges[j] / 3;
                    while (k < first && edges[k] / 3 == face) k++;
                    int next = edges[k < first ? k : i];
                    while (j < k) _nextIncident[edges[j++]] = next;
                    uses++;
                }
                if (uses > 2) NonManifoldEdgeCount++;
                i = first;
            }
        }
        finally { NativeMemory.Free(order); }
        observe?.Invoke("coat.index.adjacency");
    }
    private Incidents GetIncidents(int face, int side) => new(_nextIncident, face * 3 + side);
    /// <summary>
    /// Swaps every array for an empty one and sets the face count to zero; repeating it changes
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        _disposed = true; _triangles = Array.Empty<CoatTriangle>();
        _faceIndices = []; _faceCount = 0; _nextIncident = []; _spatialOrder = []; _spatialNodes = [];
    }
    private void ThrowIfDisposed()
    { if (_disposed) throw new ObjectDisposedException(nameof(CoatMeshMap)); }
    private static (CoatPoint Min, CoatPoint Max) Bounds(CoatTriangle t) => (
        new CoatPoint(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)), Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)),
                      Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z))),
        new CoatPoint(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)), Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)),
                      Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z))));
    /// <summary>
    /// Reports whether p lies within tolerance of any face in three dimensions. The tolerance
    /// widens each node box and each face's own box before the exact NearFace test; inner nodes try
    /// node+1, then Offset.
    /// </summary>
    private bool NearMesh(int node, CoatPoint p, double tolerance)
    {
        BoundsNode item = _spatialNodes[node];
        if (p.X < item.Min.X - tolerance || p.X > item.Max.X + tolerance ||
            p.Y < item.Min.Y - tolerance || p.Y > item.Max.Y + tolerance ||
            p.Z < item.Min.Z - tolerance || p.Z > item.Max.Z + tolerance) return false;
        if (item.Count == 0)
            return NearMesh(node + 1, p, tolerance) || NearMesh(item.Offset, p, tolerance);
        for (int i = item.Offset; i < item.Offset + item.Count; i++)
        {
            CoatTriangle t = Triangle(_spatialOrder[i]);
            var (lo, hi) = Bounds(t);
            if (p.X < lo.X - tolerance || p.X > hi.X + tolerance ||
                p.Y < lo.Y - tolerance || p.Y > hi.Y + tolerance ||
                p.Z < lo.Z - tolerance || p.Z > hi.Z + tolerance) continue;
            if (NearFace(new Face(t), p, tolerance))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The signed distance to the plane must be within tolerance. The foot of the perpendicular is
    /// then tested with barycentric weights; outside the face, p's 3D distance to each edge segment
    /// decides, taken at the clamped parameter t. Example: edge (0,0,0)-(2,0,0) and p (3,0.05,0)
    /// give t = 1.5 clamped to 1, a distance near 1.001.
    /// </summary>
    private static bool NearFace(Face f, CoatPoint p, double tolerance)
    {
        double dist = (p - f[0]).Dot(f.Normal);
        if (Math.Abs(dist) > tolerance) return false;
        CoatPoint proj = p - f.Normal * dist;
        var (u, v, w) = f.Bary(proj);
        if (u >= 0 && v >= 0 && w >= 0) return true;
        // The projection may fall just outside the triangle; fall back to the
        // distance from each of the three edges.
        for (int side = 0; side < 3; side++)
        {
            CoatPoint a = f[side], b = f[(side + 1) % 3];
            CoatPoint edge = b - a;
            CoatPoint offset = p - a;
            double len2 = edge.Dot(edge);
            double t = len2 > 0 ? Math.Clamp(offset.Dot(edge) / len2, 0, 1) : 0;
            if ((offset - edge * t).Length <= tolerance) return true;
        }
        return false;
    }

    /// <summary>Whether the two mapped contacts describe one straight line
    /// rather than two back contacts joined by fold profile.</summary>
    public bool ChordFits(CoatMappedPoint a, CoatMappedPoint b, double tolerance,
        SamplingCache? sampling = null)
    {
        ThrowIfDisposed();
        if (a.Face == b.Face) return true;
        var first = GetFace(a.Face, sampling);
        var last = GetFace(b.Face, sampling);
        bool Near(CoatPoint p) =>
            NearFace(first, p, tolerance) || NearFace(last, p, tolerance) || NearMesh(0, p, tolerance);
        return Near((a.Point + b.Point) * 0.5) &&
               Near(a.Point * 0.75 + b.Point * 0.25) && Near(a.Point * 0.25 + b.Point * 0.75);
    }

    /// <summary>
    /// Finds the highest face strictly below origin on the vertical through it; direction only
    /// settles hits on edges. face stays -1 when nothing lies below.
    /// </summary>
    private bool TryLandBelow(CoatPoint origin, CoatPoint direction, out int face,
        out CoatPoint point, CancellationToken cancel)
    {
        face = -1; point = default;
        double highest = double.NegativeInfinity;
        FindBelow(0, origin, direction, ref face, ref point, ref highest, cancel);
        return face >= 0;
    }

    /// <summary>
    /// Depth-first over the hierarchy, pruning nodes whose plan box misses origin by more than 1e-9
    /// or whose lowest point is not at least 1e-6 below it. highest carries the best height across
    /// calls.
    /// </summary>
    private void FindBelow(int node, CoatPoint origin, CoatPoint direction,
        ref int face, ref CoatPoint point, ref double highest, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        BoundsNode item = _spatialNodes[node];
        if (origin.X < item.Min.X - 1e-9 || origin.X > item.Max.X + 1e-9 ||
            origin.Y < item.Min.Y - 1e-9 || origin.Y > item.Max.Y + 1e-9 ||
            item.Min.Z >= origin.Z - 1e-6) return;
        if (item.Count == 0)
        {
            FindBelow(node + 1, origin, direction, ref face, ref point, ref highest, cancel);
            FindBelow(item.Offset, origin, direction, ref face, ref point, ref highest, cancel);
            return;
        }
        for (int orderIndex = item.Offset; orderIndex < item.Offset + item.Count; orderIndex++)
        {
            int part = _spatialOrder[orderIndex]; CoatTriangle t = Triangle(part);
            var (lo, hi) = Bounds(t);
            if (origin.X < lo.X - 1e-9 || origin.X > hi.X + 1e-9 ||
                origin.Y < lo.Y - 1e-9 || origin.Y > hi.Y + 1e-9 ||
                lo.Z >= origin.Z - 1e-6) continue;
            Face f = new(t);
            CoatPoint ab = f[1] - f[0], ac = f[2] - f[0], ao = origin - f[0];
            double denom = ab.X * ac.Y - ab.Y * ac.X;
            if (Math.Abs(denom) < 1e-16) continue;
            double l1 = (ao.X * ac.Y - ao.Y * ac.X) / denom;
            double l2 = (ab.X * ao.Y - ab.Y * ao.X) / denom;
            if (l1 < -1e-9 || l2 < -1e-9 || l1 + l2 > 1 + 1e-9) continue;
            CoatPoint hit = f[0] + ab * l1 + ac * l2;
            // Only hits more than 1e-6 below origin count; a lower hit loses, and an equal height
            // keeps the smaller face number.
            if (hit.Z >= origin.Z - 1e-6 || hit.Z < highest ||
                (hit.Z == highest && part >= face)) continue;
            // direction is flattened into the face plane and the hit nudged 1e-6 along it. When
            // the hit sits on an edge in plan, with one plan weight within 1e-10 of zero, and the
            // nudge leaves the face across that edge, the face is passed over for one the nudge
            // enters. 1 - l1 - l2 pairs with u for corner A, l1 with v for B and l2 with w for C.
            CoatPoint tiltless = direction - f.Normal * direction.Dot(f.Normal);
            var (u, v, w) = f.Bary(hit + tiltless * 1e-6);
            if (1 - l1 - l2 <= 1e-10 && u < -1e-10) continue;
            if (l1 <= 1e-10 && v < -1e-10) continue;
            if (l2 <= 1e-10 && w < -1e-10) continue;
            highest = hit.Z; point = hit; face = part;
        }
    }

    /// <summary>
    /// The angle is signed about the hinge from corner side+1 to side+2 of current. Example: normal
    /// (0,0,1), n2 (0,1,0) and axis (1,0,0) give axis·(normal×n2) = -1 and normal·n2 = 0, so -90
    /// degrees, and Fold.Rotate then takes (0,0,1) to (0,1,0).
    /// </summary>
    private static Fold ComputeFold(in Face current, int side, in Face next, CoatPoint normal)
    {
        CoatPoint n2 = OrientAdjacentNormal(in current, side, in next, normal);
        // The shared edge direction gives the hinge axis. Its angle measured
        // from the parent normal rotates a path projection into each child.
        CoatPoint axis = (current[(side + 2) % 3] - current[(side + 1) % 3]).Unit;
        double angle = Math.Atan2(axis.Dot(normal.Cross(n2)), normal.Dot(n2));
        return new Fold(n2, axis, Math.Cos(angle), Math.Sin(angle));
    }
    /// <summary>
    /// Returns next's normal turned to the side that normal lies on; inward is +1 when normal
    /// agrees with current's normal. A neighbour that runs the shared edge the opposite way keeps
    /// its normal times inward, and one that runs it the same way is negated as well. Endpoints
    /// match by quantised keys, and no match throws.
    /// </summary>
    private static CoatPoint OrientAdjacentNormal(in Face current, int side, in Face next, CoatPoint normal)
    {
        VertexKey ka = VertexKey.Create(current[(side + 1) % 3]);
        VertexKey kb = VertexKey.Create(current[(side + 2) % 3]);
        double inward = normal.Dot(current.Normal) >= 0 ? 1 : -1;
        for (int i = 0; i < 3; i++)
        {
            VertexKey a = VertexKey.Create(next[(i + 1) % 3]);
            VertexKey b = VertexKey.Create(next[(i + 2) % 3]);
            if (ka == b && kb == a) return next.Normal * inward;
            if (ka == a && kb == b) return next.Normal * -inward;
        }
        throw new CoatMapException("Adjacent triangles do not share the crossed edge");
    }
    /// <summary>
    /// Rodrigues rotation of v about axis; axis must be unit length for v's length to be kept.
    /// </summary>
    private static CoatPoint Rotate(CoatPoint v, CoatPoint axis, double angle) =>
        v * Math.Cos(angle) + axis.Cross(v) * Math.Sin(angle) +
        axis * (axis.Dot(v) * (1 - Math.Cos(angle)));

    /// <summary>Adjacency for sources that keep indexed storage. Vertices are
    /// welded, corners are linked per vertex, and each face side is joined to
    /// the next face sharing that edge. Everything stored is an integer array.</summary>
    private bool TryBuildIndexedAdjacency(CancellationToken cancel)
    {
        IReadOnlyList<CoatTriangle> source = _triangles;
        // Index triples are read at 3 * face number, so this build needs face numbers equal to
        // list positions and declines when any face was dropped.
        if (source is not ICoatIndexedTriangles indexed ||
            indexed.VertexCount > FaceCount || _faceIndices.Length != 0) return false;
        ReadOnlySpan<int> indices = indexed.Indices;
        int vertices = indexed.VertexCount;
        // One buffer holds the weld map in its first half and the head of each welded vertex's
        // corner list in its second half.
        using var vertexScratch = new IndexScratch(checked(2 * vertices));
        Span<int> weld = vertexScratch.Span[..vertices];
        Span<int> first = vertexScratch.Span[vertices..];
        using var cornerScratch = new IndexScratch(indices.Length);
        Span<int> next = cornerScratch.Span;

        WeldVertices(indexed, weld, cancel);
        first.Fill(-1);
        // Filled from the last corner down, so each vertex's list runs in ascending corner, and so
        // face, order.
        for (int corner = indices.Length - 1; corner >= 0; corner--)
        {
            if ((corner & 4095) == 0) cancel.ThrowIfCancellationRequested();
            int vertex = weld[indices[corner]];
            next[corner] = first[vertex];
            first[vertex] = corner;
        }

        _nextIncident = new int[indices.Length];
        int nonManifold = 0;
        // Chunks of 8192 faces write only their own faces' entries, so they run in parallel over
        // shared read-only lists and sum with Interlocked. Zero faces still give one empty chunk.
        int chunks = (FaceCount - 1) / 8192 + 1;
        if (chunks == 1) LinkChunk(0);
        else Parallel.For(0, chunks, new ParallelOptions
        {
            CancellationToken = cancel,
            MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 16)
        }, LinkChunk);
        NonManifoldEdgeCount = nonManifold;
        return true;

        void LinkChunk(int chunk)
        {
            ReadOnlySpan<int> ids = indexed.Indices;
            Span<int> weldMap = vertexScratch.Span[..vertices];
            Span<int> head = vertexScratch.Span[vertices..];
            Span<int> links = cornerScratch.Span;
            int begin = chunk * 8192, end = Math.Min(FaceCount, begin + 8192), count = 0;
            for (int tri = begin; tri < end; tri++)
            {
                if ((tri & 1023) == 0) cancel.ThrowIfCancellationRequested();
                int a0 = 3 * tri, a = weldMap[ids[a0]], b = weldMap[ids[a0 + 1]],
                    c = weldMap[ids[a0 + 2]];
                for (int side = 0; side < 3; side++)
                {
                    int i = side == 0 ? b : side == 1 ? c : a;
                    int j = side == 0 ? c : side == 1 ? a : b;
                    int start = -1, result = -1, selected = -1, uses = 0;
                    // Every face on the edge has a corner at both endpoints, so either vertex's
                    // list finds them all.
                    for (int corner = head[Math.Min(i, j)]; corner >= 0; corner = links[corner])
                    {
                        // face is the face's first corner, 3 * face number.
                        int face = corner / 3 * 3;
                        if (face == selected) continue;
                        selected = face;
                        int p = weldMap[ids[face]], q = weldMap[ids[face + 1]],
                            r = weldMap[ids[face + 2]];
                        int edge = SameEdge(i, j, q, r) ? 0 :
                            SameEdge(i, j, r, p) ? 1 : SameEdge(i, j, p, q) ? 2 : -1;
                        if (edge < 0) continue;
                        int incoming = face + edge;
                        if (start < 0) start = incoming;
                        // Example: faces 3, 7 and 9 share an edge. Face 7 meets face 3 as start,
                        // then itself, then face 9 as result, and links to 9. Face 9 finds no
                        // higher face and wraps to face 3. Face 3 is the start and walks on to
                        // three uses, so it counts one non-manifold edge.
                        if (face > a0 && result < 0) result = incoming;
                        uses++;
                        // The walk stops once the link is known, unless this side is the ring's
                        // start and still has to learn whether more than two faces share the edge.
                        if (result >= 0 && (start != a0 + side || uses > 2)) break;
                    }
                    _nextIncident[a0 + side] = result >= 0 ? result : start;
                    if (start == a0 + side && uses > 2) count++;
                }
            }
            Interlocked.Add(ref nonManifold, count);
        }
    }
    private static bool SameEdge(int a, int b, int c, int d) =>
        (a == c && b == d) || (a == d && b == c);
    /// <summary>
    /// Maps each vertex to the lowest-numbered vertex with the same quantised key, using linear
    /// probing. Slots hold vertex number plus one, so zeroed memory means empty. Example: vertices
    /// 0, 1 and 2, with 2 matching 0, give weld 0, 1, 0.
    /// </summary>
    private static unsafe void WeldVertices(ICoatIndexedTriangles indexed, Span<int> weld,
        CancellationToken cancel)
    {
        // Open-addressed power-of-two table of one-based vertex numbers in
        // unmanaged memory, at most half full. No comparison sort and no
        // managed dictionary.
        int size = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)(weld.Length * 2));
        int* table = (int*)NativeMemory.AllocZeroed((nuint)size, 4);
        if (table == null) throw new OutOfMemoryException();
        try
        {
        Span<int> slots = new(table, size);
        int mask = size - 1;
        for (int i = 0; i < weld.Length; i++)
        {
            if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
            var key = VertexKey.Create(indexed.Vertex(i));
            int slot = HashEdge(key, key) & mask;
            while (slots[slot] != 0 && VertexKey.Create(indexed.Vertex(slots[slot] - 1)) != key)
                slot = (slot + 1) & mask;
            if (slots[slot] == 0) slots[slot] = i + 1;
            weld[i] = slots[slot] - 1;
        }
        }
        finally { NativeMemory.Free(table); }
    }

    /// <summary>Deterministic Morton spatial order. The face number lives in
    /// the low 32 bits, so plain integer comparison breaks ties by face.
    /// Centroids are quantised to ten bits per axis over the model extent.
    /// Large meshes compute bounds and codes in parallel and radix-sort the
    /// code half, then the bounding-box hierarchy is built over the order.</summary>
    private unsafe void BuildMortonIndex(CancellationToken cancel)
    {
        _spatialOrder = new int[FaceCount];
        _spatialNodes = new BoundsNode[MaximumNodeCount(FaceCount)];
        if (FaceCount == 0) return;
        // Below 131072 faces one job does all the work; above it, up to 16 jobs, bounded by the
        // processor count.
        int jobs = FaceCount >= 131072 ? Math.Min(Environment.ProcessorCount, 16) : 1;
        var options = new ParallelOptions { CancellationToken = cancel, MaxDegreeOfParallelism = jobs };
        // Even split of faces, in long arithmetic so FaceCount * job cannot overflow; 200,000
        // faces over 16 jobs start job 1 at 12,500.
        int Begin(int job) => (int)((long)FaceCount * job / jobs);
        void Run(Action<int> work)
        { if (jobs == 1) work(0); else Parallel.For(0, jobs, options, work); }
        var bounds = new (CoatPoint Min, CoatPoint Max)[jobs];
        Run(job =>
        {
            int end = Begin(job + 1);
            CoatPoint lo = new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                      hi = new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
            for (int i = Begin(job); i < end; i++)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                var (a, b) = Bounds(Triangle(i));
                lo = Min(lo, a); hi = Max(hi, b);
            }
            bounds[job] = (lo, hi);
        });
        CoatPoint minimum = bounds[0].Min, maximum = bounds[0].Max;
        foreach (var item in bounds) { minimum = Min(minimum, item.Min); maximum = Max(maximum, item.Max); }
        CoatPoint extent = maximum - minimum;
        // A flat axis gets scale 0, so every centroid quantises to 0 on it; elsewhere the model
        // minimum maps to 0 and the maximum to 1023.
        CoatPoint scale = new(
            extent.X > 0 ? 1023 / extent.X : 0,
            extent.Y > 0 ? 1023 / extent.Y : 0,
            extent.Z > 0 ? 1023 / extent.Z : 0);
        ulong* tagged = (ulong*)NativeMemory.Alloc((nuint)FaceCount, sizeof(ulong));
        if (tagged == null) throw new OutOfMemoryException();
        try
        {
        Run(job =>
        {
            int end = Begin(job + 1);
            for (int i = Begin(job); i < end; i++)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                CoatTriangle t = Triangle(i);
                CoatPoint centre = (t.A + t.B + t.C) * (1.0 / 3) - minimum;
                // Bit k of the X cell goes to bit 3k, of Y to 3k+1 and of Z to 3k+2, a 30-bit
                // code. Example: X cells 1 and 2 give codes 1 and 8, Y cell 1 gives 2 and Z cell 1
                // gives 4.
                ulong code = (Spread(centre.X * scale.X) | Spread(centre.Y * scale.Y) << 1 |
                              Spread(centre.Z * scale.Z) << 2);
                tagged[i] = code << 32 | (uint)i;
            }
        });
        // Numeric order on both 32-bit halves replicates the two-key
        // (Morton code, face id) sort with no separate second array. Small
        // meshes keep the comparison sort; larger ones use four stable
        // byte-wise passes over the code half.
        Span<ulong> keys = new(tagged, FaceCount);
        // The radix passes look only at the code half, but faces were written in ascending order
        // and each pass is stable, so equal codes stay in face order, as the comparison sort would
        // leave them.
        if (FaceCount >= 131072 && _faceIndices.Length == 0) RadixSort(keys, cancel);
        else keys.Sort();
        cancel.ThrowIfCancellationRequested();
        for (int i = 0; i < FaceCount; i++) _spatialOrder[i] = (int)keys[i];
        }
        finally { NativeMemory.Free(tagged); }
        // 16 jobs split the top four levels in parallel; one job gives depth 0 and a sequential
        // build.
        int depth = System.Numerics.BitOperations.Log2((uint)jobs);
        BuildBounds(0, 0, FaceCount, depth, options);
    }
    /// <summary>
    /// Least-significant-digit radix sort over bytes 4 to 7, with a count, a prefix sum and a
    /// stable scatter per byte. Four passes swap between keys and the scratch block an even number
    /// of times, so the sorted data ends back in keys.
    /// </summary>
    private static unsafe void RadixSort(Span<ulong> keys, CancellationToken cancel)
    {
        ulong* other = (ulong*)NativeMemory.Alloc((nuint)keys.Length, sizeof(ulong));
        if (other == null) throw new OutOfMemoryException();
        try
        {
        Span<ulong> source = keys, destination = new(other, keys.Length);
        Span<int> positions = stackalloc int[256];
        for (int shift = 32; shift < 64; shift += 8)
        {
            cancel.ThrowIfCancellationRequested();
            positions.Clear();
            foreach (ulong key in source) positions[(byte)(key >> shift)]++;
            int next = 0;
            for (int i = 0; i < positions.Length; i++)
            { int n = positions[i]; positions[i] = next; next += n; }
            foreach (ulong key in source) destination[positions[(byte)(key >> shift)]++] = key;
            Span<ulong> swap = source; source = destination; destination = swap;
        }
        }
        finally { NativeMemory.Free(other); }
    }
    /// <summary>
    /// Clamps to 0..1023, truncates and spreads the ten bits so two zero bits follow each one; 2
    /// (binary 10) becomes 8 (binary 1000).
    /// </summary>
    private static uint Spread(double value)
    {
        uint x = (uint)Math.Clamp(value, 0, 1023);
        x = (x | x << 16) & 0x030000FF;
        x = (x | x << 8) & 0x0300F00F;
        x = (x | x << 4) & 0x030C30C3;
        return (x | x << 2) & 0x09249249;
    }

    /// <summary>
    /// Fills nodes in preorder for _spatialOrder[start..start+count). Slices of at most eight faces
    /// become leaves; larger ones split in half, the left subtree at node+1 and the right after the
    /// left's maximum node count. Example: 20 faces put the root at 0, left at 1 with leaves 2 and
    /// 3, and right at 4 with leaves 5 and 6. Sibling subtrees write disjoint nodes, and the parent
    /// is written after both return.
    /// </summary>
    private void BuildBounds(int node, int start, int count, int parallelDepth, ParallelOptions options)
    {
        if (count <= 8)
        {
            // Leaves whose node index is a multiple of 256 check cancellation.
            if ((node & 255) == 0) options.CancellationToken.ThrowIfCancellationRequested();
            var (lo, hi) = Bounds(Triangle(_spatialOrder[start]));
            for (int i = start + 1; i < start + count; i++)
            {
                var (a, b) = Bounds(Triangle(_spatialOrder[i])); lo = Min(lo, a); hi = Max(hi, b);
            }
            _spatialNodes[node] = new BoundsNode(lo, hi, start, count);
            return;
        }
        int half = count / 2, left = node + 1, right = left + MaximumNodeCount(half);
        // The top levels build sibling subtrees in parallel. The layout is a
        // fixed balanced split with eight-face leaves.
        if (parallelDepth > 0)
        {
            Parallel.Invoke(options,
                () => BuildBounds(left, start, half, parallelDepth - 1, options),
                () => BuildBounds(right, start + half, count - half, parallelDepth - 1, options));
        }
        else
        {
            BuildBounds(left, start, half, 0, options);
            BuildBounds(right, start + half, count - half, 0, options);
        }
        _spatialNodes[node] = new BoundsNode(
            System.Numerics.Vector3.Min(_spatialNodes[left].Min, _spatialNodes[right].Min),
            System.Numerics.Vector3.Max(_spatialNodes[left].Max, _spatialNodes[right].Max), right);
    }

    private static CoatPoint Min(CoatPoint a, CoatPoint b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    private static CoatPoint Max(CoatPoint a, CoatPoint b) =>
        new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    /// <summary>Quantised vertex identity, ordered by X, then Y, then Z.</summary>
    private readonly record struct VertexKey(long X, long Y, long Z) : IComparable<VertexKey>
    {
        /// <summary>
        /// Example: X 1.234567 becomes 123457. The checked conversion throws for coordinates that
        /// no longer fit a long once scaled.
        /// </summary>
        public static VertexKey Create(CoatPoint p) => checked(new VertexKey(
            // Coordinates are rounded to 1e-5 model units, so double storage
            // noise below that collapses into one key.
            (long)Math.Round(p.X * 100000), (long)Math.Round(p.Y * 100000),
            (long)Math.Round(p.Z * 100000)));
        public int CompareTo(VertexKey b)
        {
            int c = X.CompareTo(b.X); if (c != 0) return c;
            c = Y.CompareTo(b.Y); return c != 0 ? c : Z.CompareTo(b.Z);
        }
    }

    /// <summary>Direct-mapped cache of face frames and folds for one artwork
    /// walk, held in one zeroed native block.</summary>
    internal sealed partial class SamplingCache : IDisposable
    {
        private readonly unsafe FaceEntry* _faces;
        private readonly unsafe FoldEntry* _folds;
        private readonly CoatMeshMap _map;
        private unsafe void* _buffer;
        private readonly int _mask;

        /// <summary>
        /// Face entries come first in the block and fold entries follow, each table slots long;
        /// keys are stored plus one, so the zeroed block starts with every slot empty.
        /// </summary>
        internal unsafe SamplingCache(CoatMeshMap map, int slots)
        {
            _map = map; _mask = slots - 1;
            _buffer = NativeMemory.AllocZeroed((nuint)Bytes(slots));
            if (_buffer == null) throw new OutOfMemoryException();
            _faces = (FaceEntry*)_buffer;
            _folds = (FoldEntry*)(_faces + slots);
        }
        internal static long Bytes(int slots) =>
            256L + (Unsafe.SizeOf<FaceEntry>() + Unsafe.SizeOf<FoldEntry>()) * (long)slots;

        /// <summary>
        /// Overwrites whatever fold held slot edge &amp; mask.
        /// </summary>
        internal unsafe void RememberFold(int edge, int previous, CoatPoint normal, int next, Fold fold) =>
            _folds[edge & _mask] = new FoldEntry(edge + 1, previous, normal, next, fold);
        /// <summary>
        /// A fold remembered for the same edge, leaving face and incoming normal; next is the edge
        /// crossed into. A miss gives next -1.
        /// </summary>
        internal unsafe bool TryGetFold(int edge, int previous, CoatPoint normal, out int next, out Fold fold)
        {
            FoldEntry entry = _folds[edge & _mask];
            // A hit needs the same edge, the same previous face and an exactly equal incoming
            // normal; a slot taken by another edge misses.
            bool hit = entry.Edge == edge + 1 && entry.Previous == previous && entry.IncomingNormal == normal;
            next = hit ? entry.Next : -1;
            fold = hit ? entry.Fold : default;
            return hit;
        }
        /// <summary>
        /// Faces are stored plus one like edges; a face that misses its slot is built and replaces
        /// the slot's older face.
        /// </summary>
        internal unsafe Face GetFace(int face)
        {
            // The slot is face & mask, so two faces with equal low bits evict each other.
            ref FaceEntry entry = ref _faces[face & _mask];
            if (entry.Face != face + 1)
            {
                entry.Geometry = _map.GetFace(face);
                entry.Face = face + 1;
            }
            return entry.Geometry;
        }
        public unsafe void Dispose() { NativeMemory.Free(_buffer); _buffer = null; }
        private struct FaceEntry
        {
            internal int Face;
            internal Face Geometry;
        }
        private readonly record struct FoldEntry(int Edge, int Previous, CoatPoint IncomingNormal,
            int Next, Fold Fold);
    }
}

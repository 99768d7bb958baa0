/*
 * Turns planar outlines into offset outlines, taking input either as an OCCT shape or as 2D point
 * arrays. Every input point is rounded to Clipper2 integer units of 10 000 per millimetre, and its
 * Z value is dropped. Points are sorted into closed and open paths. _OffsetPaths grows or shrinks
 * the closed paths with Clipper2 and walks each open path with its own offset code. Results are
 * turned back into millimetre line segments, or into a compound of straight edges at z = 0. The
 * class keeps no state between calls. Each public entry point returns null rather than throwing
 * when input is invalid, a size limit is passed or an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// Offsets planar TopoDS shapes while preserving disconnected closed/open contours.
    /// Closed outer boundaries and holes share one Clipper2 offset container; original
    /// open polylines are offset separately so distinct components remain distinct.
    /// </summary>
    public static class OffsetAlgorithm2D
    {
        /// <summary>
        /// Largest allowed offset distance in millimetres. It applies to the absolute value, so a
        /// negative (shrinking) distance is checked the same way.
        /// </summary>
        public const double MaximumOffsetDistanceMm = 1_000_000.0;
        /// <summary>
        /// Limit on the total number of points across all input paths of one call. It is checked
        /// with checked arithmetic while paths are built and again in _OffsetPaths.
        /// </summary>
        public const int MaximumInputPointCount = 250_000;
        /// <summary>
        /// Budget shared by all closed and open offset results of one call. _PathsToLines also uses
        /// it as the largest number of output lines.
        /// </summary>
        public const int MaximumResultSegmentCount = 100_000;

        private const double Scale = 10_000.0; // 0.1 µm integer precision.
        /// <summary>
        /// Distances whose magnitude is below this are rejected. Smaller values would round to
        /// nearly nothing at 0.1 µm resolution.
        /// </summary>
        private const double MinimumOffsetDistanceMm = 1e-6;
        /// <summary>
        /// Input coordinates above this are refused before rounding. 1e8 mm × 10 000 = 1e12 units,
        /// which fits easily in a long and equals the bound _PathsToLines checks on output.
        /// </summary>
        private const double MaximumCoordinateMm = 100_000_000.0;
        /// <summary>
        /// A point contour counts as closed when its ends lie within 0.00015 mm, which is 1.5
        /// Clipper units.
        /// </summary>
        private const double ClosureToleranceMm = 0.00015;
        /// <summary>
        /// Limit on the number of edges in one wire, and separately on the total number of
        /// standalone edges, before extraction gives up.
        /// </summary>
        private const int MaximumEdgesPerConnectedSet = 4000;
        /// <summary>
        /// Target spacing in millimetres between samples on curved edges and round joins.
        /// </summary>
        private const double DiscretizeDeflection = 0.05;

        /// <summary>
        /// Reads the shape's wires and loose edges, offsets them, and rebuilds the result as
        /// straight edges. Null means invalid input, a degenerate closed contour, a passed limit,
        /// an empty result or any exception.
        /// </summary>
        public static TopoDS_Shape Offset(TopoDS_Shape source, double distance, bool roundCorners, bool offsetInside = true)
        {
            try
            {
                if (source == null || source.IsNull()) return null;
                if (!IsOffsetDistanceValid(distance)) return null;

                Paths64 closedPaths = new Paths64();
                Paths64 openPaths = new Paths64();
                // _ExtractPaths returns false for a degenerate closed contour or too many edges.
                // That rejects the whole shape, not just one contour.
                if (!_ExtractPaths(source, closedPaths, openPaths)) return null;
                if (closedPaths.Count == 0 && openPaths.Count == 0) return null;
                List<(Path64 Path, bool Closed)> offsetPaths = _OffsetPaths(closedPaths, openPaths, distance, roundCorners, offsetInside);
                if (offsetPaths == null || offsetPaths.Count == 0) return null;
                return _PathsToCompound(offsetPaths);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Point-array counterpart of Offset. Each array is one contour in millimetres. The result
        /// is a flat list of segments with no grouping by contour, or null on any failure.
        /// </summary>
        public static List<(Pnt2d From, Pnt2d To)> OffsetPolylines(IReadOnlyList<Pnt2d[]> polylines, double distance, bool roundCorners, bool offsetInside = true)
        {
            try
            {
                if (polylines == null || polylines.Count == 0) return null;
                if (!IsOffsetDistanceValid(distance)) return null;

                Paths64 closedPaths = new Paths64();
                Paths64 openPaths = new Paths64();
                int inputPointCount = 0;
                foreach (Pnt2d[] contour in polylines)
                {
                    // Arrays that are null or have fewer than two points are skipped silently.
                    // They do not fail the call.
                    if (contour == null || contour.Length < 2) continue;
                    inputPointCount = checked(inputPointCount + contour.Length);
                    if (inputPointCount > MaximumInputPointCount) return null;

                    // Closure is judged in millimetres before rounding. A three-point array whose
                    // last point repeats the first therefore becomes a closed contour with two
                    // distinct points, which is rejected below.
                    bool closed = contour.Length >= 3 && _Distance(contour[0], contour[contour.Length - 1]) <= ClosureToleranceMm;
                    Path64 path = new Path64();
                    for (int i = 0; i < contour.Length; i++)
                    {
                        Point64 point;
                        if (!_TryToPoint64(contour[i], out point)) return null;
                        // Consecutive points that round to the same integer point are merged, so
                        // near-duplicate input does not create zero-length segments.
                        if (path.Count == 0 || path[path.Count - 1].X != point.X || path[path.Count - 1].Y != point.Y)
                            path.Add(point);
                    }

                    if (closed)
                    {
                        // The repeated end point is removed only if it rounded to exactly the
                        // first point. An end that lay within 1.5 units but rounded differently
                        // stays as a separate vertex.
                        if (path.Count > 1 && path[0].X == path[path.Count - 1].X && path[0].Y == path[path.Count - 1].Y)
                            path.RemoveAt(path.Count - 1);
                        // One degenerate closed contour fails the whole call. The area is in
                        // square Clipper units, so 0.5 equals 0.5e-8 mm².
                        if (_UniquePointCount(path, 3) < 3 || Math.Abs(_SignedAreaWithDirectClosure(path)) < 0.5) return null;
                        closedPaths.Add(path);
                    }
                    else if (path.Count >= 2)
                    {
                        openPaths.Add(path);
                    }
                }

                if (closedPaths.Count == 0 && openPaths.Count == 0) return null;
                List<(Path64 Path, bool Closed)> offsetPaths = _OffsetPaths(closedPaths, openPaths, distance, roundCorners, offsetInside);
                return offsetPaths == null ? null : _PathsToLines(offsetPaths);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// For example, 0.0000005 and 2 000 000 are both rejected, while -0.5 passes.
        /// </summary>
        public static bool IsOffsetDistanceValid(double distance) =>
            double.IsFinite(distance) && Math.Abs(distance) >= MinimumOffsetDistanceMm && Math.Abs(distance) <= MaximumOffsetDistanceMm;

        /// <summary>
        /// Offsets closed paths as one set through Clipper2, then offsets each open path on its
        /// own, keeping them as separate results. The sign of distance sets grow or shrink for
        /// closed paths. offsetInside only affects open paths, which use the distance's magnitude.
        /// Returns null if a count limit is passed or nothing remains.
        /// </summary>
        private static List<(Path64 Path, bool Closed)> _OffsetPaths(
            Paths64 closedPaths,
            Paths64 openPaths,
            double distance,
            bool roundCorners,
            bool offsetInside)
        {
            if (!IsOffsetDistanceValid(distance)) return null;

            int inputPointCount = 0;
            foreach (Path64 path in closedPaths)
            {
                // Unlike open paths, a closed path with fewer than three points fails the whole
                // call instead of being skipped.
                if (path == null || path.Count < 3) return null;
                inputPointCount = checked(inputPointCount + path.Count);
                if (inputPointCount > MaximumInputPointCount) return null;
            }
            foreach (Path64 path in openPaths)
            {
                if (path == null || path.Count < 2) continue;
                inputPointCount = checked(inputPointCount + path.Count);
                if (inputPointCount > MaximumInputPointCount) return null;
            }

            JoinType joinType = roundCorners ? JoinType.Round : JoinType.Miter;
            List<(Path64 Path, bool Closed)> results = new List<(Path64, bool)>();
            int resultSegmentCount = 0;
            int closedOffsetResultCount = 0;
            if (closedPaths.Count > 0)
            {
                // The union with EvenOdd merges overlapping outlines first, and makes a contour
                // inside another act as a hole. The two are then offset together by distance ×
                // Scale units. The miter limit of 2.0 caps how far sharp miter corners reach, and
                // an arc tolerance of 0 leaves arc accuracy to Clipper2's default.
                Paths64 closedResults = Clipper.InflatePaths(Clipper.Union(closedPaths, FillRule.EvenOdd), distance * Scale, joinType, EndType.Polygon, 2.0, 0.0);
                if (closedResults != null)
                {
                    foreach (Path64 path in closedResults)
                    {
                        if (path == null || path.Count < 3) continue;
                        // A closed result of n points has n segments, so its full point count is
                        // charged to the budget.
                        resultSegmentCount = checked(resultSegmentCount + path.Count);
                        if (resultSegmentCount > MaximumResultSegmentCount) return null;
                        results.Add((path, true));
                        closedOffsetResultCount++;
                    }
                }
            }

            // A shrink that makes every closed contour vanish fails the whole call, even when open
            // paths could still be offset.
            if (distance < 0.0 && closedPaths.Count > 0 && closedOffsetResultCount == 0)
                return null;

            foreach (Path64 openPath in openPaths)
            {
                if (openPath == null || openPath.Count < 2) continue;
                // Each open path receives only what is left of the shared budget.
                // _OffsetOpenPolylineV2 can then refuse up front, from its own estimate, before
                // building anything.
                int remainingSegments = MaximumResultSegmentCount - resultSegmentCount;
                if (remainingSegments <= 0) return null;
                Path64 offsetOpenPath = _OffsetOpenPolylineV2(openPath, Math.Abs(distance), joinType, offsetInside, remainingSegments, out bool exceededLimit);
                // An open path that would pass the budget ends the whole call. It is not dropped
                // while the others are kept.
                if (exceededLimit) return null;
                if (offsetOpenPath != null && offsetOpenPath.Count >= 2)
                {
                    // An open result of n points contributes n - 1 segments.
                    int appendedSegments = offsetOpenPath.Count - 1;
                    resultSegmentCount = checked(resultSegmentCount + appendedSegments);
                    if (resultSegmentCount > MaximumResultSegmentCount) return null;
                    results.Add((offsetOpenPath, false));
                }
            }

            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Fills closedPaths and openPaths from the shape in two passes. The first pass reads the
        /// edges of each wire. The second reads edges that lie outside any wire, grouped by
        /// touching endpoints. Returns false for a degenerate closed contour or when an edge limit
        /// is passed. Empty or unconnectable pieces are just skipped.
        /// </summary>
        private static bool _ExtractPaths(TopoDS_Shape source, Paths64 closedPaths, Paths64 openPaths)
        {
            // 1) Wires are the primary source for offsets.
            TopExp_Explorer wireExp = new TopExp_Explorer(source, TopAbs_ShapeEnum.TopAbs_WIRE);
            while (wireExp.More())
            {
                TopoDS_Wire wire = TopoDS.Wire(wireExp.Current());
                wireExp.Next();
                if (wire == null || wire.IsNull()) continue;
                TopExp_Explorer edgeExp = new TopExp_Explorer(wire, TopAbs_ShapeEnum.TopAbs_EDGE);
                List<TopoDS_Edge> edges = new List<TopoDS_Edge>();
                while (edgeExp.More())
                {
                    TopoDS_Edge edge = TopoDS.Edge(edgeExp.Current());
                    if (edge != null && !edge.IsNull()) edges.Add(edge);
                    edgeExp.Next();
                }
                if (edges.Count == 0) continue;
                // The limit is per wire, so a shape with many moderate wires is still accepted.
                if (edges.Count > MaximumEdgesPerConnectedSet) return false;

                Path64 wirePath = _WireToPath(edges);
                if (wirePath == null || wirePath.Count < 2) continue;
                bool pathClosed = _PathClosed(wirePath);
                // A wire counts as closed if OCCT reports it closed, or if the built path's ends
                // meet within 0.001 mm.
                if (wire.Closed() || pathClosed)
                {
                    // The duplicate end is dropped only when the ends actually meet. A wire that
                    // OCCT reports closed, but whose path ends more than 0.001 mm apart, keeps
                    // both end points.
                    if (pathClosed) wirePath.RemoveAt(wirePath.Count - 1);
                    if (_UniquePointCount(wirePath, 3) < 3 || Math.Abs(_SignedAreaWithDirectClosure(wirePath)) < 0.5) return false;
                    closedPaths.Add(wirePath);
                }
                else if (wirePath.Count >= 2)
                {
                    openPaths.Add(wirePath);
                }
            }

            // 2) Standalone edges may already be the visible wire representation.
            TopExp_Explorer standaloneEdges = new TopExp_Explorer(source, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_WIRE);
            // The explorer above is given TopAbs_WIRE as the shape type to skip, so it visits only
            // edges that are not inside a wire. Wire edges are therefore not read twice.
            List<TopoDS_Edge> allEdges = new List<TopoDS_Edge>();
            while (standaloneEdges.More())
            {
                TopoDS_Edge edge = TopoDS.Edge(standaloneEdges.Current());
                standaloneEdges.Next();
                if (edge != null && !edge.IsNull() && !BRep_Tool.Degenerated(edge))
                {
                    // Degenerated edges, which have no length, are left out so they cannot join
                    // unrelated groups at one point.
                    allEdges.Add(edge);
                    if (allEdges.Count > MaximumEdgesPerConnectedSet) return false;
                }
            }

            // Each connected group is chained into one path. Groups with branches lose the edges
            // the greedy walk in _WireToPath cannot reach.
            foreach (List<TopoDS_Edge> group in _GroupConnectedEdges(allEdges, 0.001))
            {
                Path64 standalonePath = _WireToPath(group);
                if (standalonePath == null || standalonePath.Count < 2) continue;
                if (_PathClosed(standalonePath))
                {
                    standalonePath.RemoveAt(standalonePath.Count - 1);
                    if (_UniquePointCount(standalonePath, 3) < 3 || Math.Abs(_SignedAreaWithDirectClosure(standalonePath)) < 0.5) return false;
                    closedPaths.Add(standalonePath);
                }
                else
                {
                    openPaths.Add(standalonePath);
                }
            }
            return true;
        }

        /// <summary>
        /// Chains edges end to end into one integer path in walk order. Each edge is flipped as
        /// needed, and every edge is sampled through _DiscretizeEdge. Returns null if a point
        /// cannot be rounded or the path passes the point limit. Edges that never connect to the
        /// running end are left out.
        /// </summary>
        private static Path64 _WireToPath(List<TopoDS_Edge> edges)
        {
            // The tolerance is 0.001 mm measured in 3D, unlike the X/Y-only test in
            // _GroupConnectedEdges.
            bool Eq(Pnt ax, Pnt br) => ax.Distance(br) < 0.001;

            Path64 path = new Path64();
            if (edges == null || edges.Count == 0) return path;

            int edgeCount = edges.Count;
            // Endpoints are evaluated once here, so the neighbour counting and chaining below
            // compare cached points.
            Pnt[] eS = new Pnt[edgeCount];
            Pnt[] eE = new Pnt[edgeCount];
            for (int ei = 0; ei < edgeCount; ei++)
            {
                try
                {
                    BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edges[ei]);
                    eS[ei] = adaptor.Value(adaptor.FirstParameter());
                    eE[ei] = adaptor.Value(adaptor.LastParameter());
                }
                catch { eS[ei] = Pnt.Origin; eE[ei] = Pnt.Origin; }
            }

            // The walk starts at a free end, meaning an endpoint no other edge touches. If an
            // edge's start is free, it runs forward. If its end is free, it runs reversed so the
            // walk begins at that end. For a loop with no free end, the search finds nothing and
            // the walk starts forward from edge 0.
            int fs = 0; bool fd = false;
            for (int i = 0; i < edgeCount; i++)
            {
                int ns = 0, nd = 0;
                for (int j = 0; j < edgeCount; j++)
                {
                    if (i == j) continue;
                    if (Eq(eS[i], eS[j]) || Eq(eS[i], eE[j])) ns++;
                    if (Eq(eE[i], eS[j]) || Eq(eE[i], eE[j])) nd++;
                }
                if (ns == 0) { fs = i; fd = false; break; }
                if (nd == 0) { fs = i; fd = true; break; }
            }

            // Example: A runs (0,0)→(1,0), B runs (1,0)→(1,1), C runs (2,1)→(1,1). A's start is
            // free, so A runs forward. B's start matches (1,0), so B runs forward. C's end matches
            // (1,1), so C runs reversed and the path ends at (2,1).
            bool[] used = new bool[edgeCount];
            int ce = fs;
            bool rev = fd;
            used[ce] = true;

            List<Pnt> first = _DiscretizeEdge(edges[ce]);
            if (rev) first.Reverse();
            foreach (Pnt op in first)
            {
                if (!_TryToPoint64(op, out Point64 p))
                    return null;
                if (path.Count == 0 || path[path.Count - 1].X != p.X || path[path.Count - 1].Y != p.Y)
                    path.Add(p);
            }

            // currentEnd is read from the cached endpoints, not the last sample, so the matching
            // below uses exact curve ends.
            Pnt currentEnd = rev ? eS[ce] : eE[ce];

            // Each pass adds at most one edge, and the first unused match in list order wins. At a
            // branch point, the edge that comes earlier in the list is taken.
            for (int pass = 1; pass < edgeCount; pass++)
            {
                int nextEdge = -1;
                bool nextRev = false;

                for (int i = 0; i < edgeCount; i++)
                {
                    if (!used[i])
                    {
                        if (Eq(eS[i], currentEnd)) { nextEdge = i; nextRev = false; break; }
                        if (Eq(eE[i], currentEnd)) { nextEdge = i; nextRev = true; break; }
                    }
                }

                // No unused edge touches the running end. The path stops here, and the other edges
                // are not added.
                if (nextEdge < 0) break;
                used[nextEdge] = true;

                List<Pnt> pts = _DiscretizeEdge(edges[nextEdge]);
                if (nextRev) pts.Reverse();

                // The first sample of the next edge duplicates the running end, so it is skipped.
                int startIdx = (pts.Count > 0 && Eq(pts[0], currentEnd)) ? 1 : 0;
                for (int pi = startIdx; pi < pts.Count; pi++)
                {
                    if (!_TryToPoint64(pts[pi], out Point64 p))
                        return null;
                    if (path.Count == 0 || path[path.Count - 1].X != p.X || path[path.Count - 1].Y != p.Y)
                        path.Add(p);
                    // Only edges after the first are checked against the point limit. The first
                    // edge gives at most 2001 samples.
                    if (path.Count > MaximumInputPointCount)
                        return null;
                }

                ce = nextEdge;
                rev = nextRev;
                currentEnd = rev ? eS[ce] : eE[ce];
            }

            return path;
        }

        /// <summary>
        /// Samples an edge uniformly in parameter. The number of segments is set by an estimated
        /// length, so samples fall about 0.05 mm apart. An invalid parameter range gives an empty
        /// list, and an exception gives whatever samples were taken before it.
        /// </summary>
        private static List<Pnt> _DiscretizeEdge(TopoDS_Edge edge)
        {
            List<Pnt> pts = new List<Pnt>();
            try
            {
                BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edge);
                double first = adaptor.FirstParameter();
                double last = adaptor.LastParameter();
                if (!double.IsFinite(first) || !double.IsFinite(last) || last <= first)
                    return pts;

                // The length is estimated from a 20-chord polyline. That can undercount tight
                // curves, but it only sets the sample count.
                Pnt[] evaluated = new Pnt[21];
                for (int i = 0; i <= 20; i++)
                {
                    double parameter = first + (last - first) * i / 20.0;
                    evaluated[i] = adaptor.Value(parameter);
                }
                double evaluatedLength = 0.0;
                for (int i = 1; i <= 20; i++)
                    evaluatedLength += evaluated[i - 1].Distance(evaluated[i]);
                if (!double.IsFinite(evaluatedLength)) return pts;
                // Example: a length of 1.0 mm gives ceil(1.0 / 0.05) = 20 segments and 21 points.
                // A straight 0.01 mm edge still gets 2 segments and 3 points, and 300 mm is capped
                // at 2000.
                int segments = Math.Max(2, (int)Math.Ceiling(evaluatedLength / DiscretizeDeflection));
                segments = Math.Min(segments, 2000);
                for (int i = 0; i <= segments; i++)
                {
                    double param = first + (last - first) * i / segments;
                    pts.Add(adaptor.Value(param));
                }
            }
            catch { }
            return pts;
        }

        /// <summary>
        /// Splits edges into groups whose endpoints touch, using union-find. Each pair is compared
        /// once, so the cost is O(n²) for n edges. Within a group, edges keep their input order.
        /// The order of the groups follows the dictionary's enumeration.
        /// </summary>
        private static List<List<TopoDS_Edge>> _GroupConnectedEdges(List<TopoDS_Edge> edges, double tol)
        {
            int n = edges.Count;
            if (n == 0)
                return new List<List<TopoDS_Edge>>();

            // Cache each edge's endpoints once instead of re-evaluating the curve
            // (BRepAdaptor_Curve.Value is expensive) inside the O(n^2) union loop.
            (Pnt start, Pnt end)[] ends = new (Pnt, Pnt)[n];
            for (int i = 0; i < n; i++)
            {
                try
                {
                    BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edges[i]);
                    ends[i] = (adaptor.Value(adaptor.FirstParameter()), adaptor.Value(adaptor.LastParameter()));
                }
                catch
                {
                    // An edge that cannot be evaluated gets both ends at the origin. It can then
                    // join any other edge that touches the origin.
                    ends[i] = (Pnt.Origin, Pnt.Origin);
                }
            }

            int[] parent = new int[n];

            // Path halving points each visited node at its grandparent, which keeps later lookups
            // short.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            void Union(int a, int b)
            {
                int ra = Find(a);
                int rb = Find(b);
                if (ra != rb) parent[ra] = rb;
            }

            // Only X and Y are compared, each with a strict bound, so edges at different heights
            // over the same XY point still connect.
            bool Eq(Pnt p, Pnt q)
            {
                return Math.Abs(p.X - q.X) < tol && Math.Abs(p.Y - q.Y) < tol;
            }

            for (int i = 0; i < n; i++) parent[i] = i;

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    (Pnt cAi, Pnt cEi) = ends[i];
                    (Pnt cAj, Pnt cEj) = ends[j];
                    // Sharing any one of the four endpoint pairings is enough to merge two edges.
                    if (Eq(cAi, cAj) || Eq(cAi, cEj) || Eq(cEi, cAj) || Eq(cEi, cEj))
                        Union(i, j);
                }
            }

            // Keying by root gives exactly one list per connected component.
            Dictionary<int, List<TopoDS_Edge>> groups = new Dictionary<int, List<TopoDS_Edge>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                if (!groups.TryGetValue(root, out List<TopoDS_Edge> group))
                {
                    group = new List<TopoDS_Edge>();
                    groups[root] = group;
                }
                group.Add(edges[i]);
            }

            return new List<List<TopoDS_Edge>>(groups.Values);
        }

        private static bool _TryToPoint64(Pnt2d point, out Point64 quantized) =>
            _TryToPoint64(point.X, point.Y, out quantized);

        private static bool _TryToPoint64(Pnt point, out Point64 quantized) =>
            _TryToPoint64(point.X, point.Y, out quantized);

        /// <summary>
        /// Rounds millimetres to the nearest integer unit. For example, 12.34567 mm becomes
        /// 123456.7, which rounds to 123457. Returns false, with a default point, for NaN, infinity
        /// or a coordinate beyond 1e8 mm.
        /// </summary>
        private static bool _TryToPoint64(double x, double y, out Point64 quantized)
        {
            quantized = default(Point64);
            if (!double.IsFinite(x) || !double.IsFinite(y))
                return false;
            if (Math.Abs(x) > MaximumCoordinateMm || Math.Abs(y) > MaximumCoordinateMm)
                return false;
            quantized = new Point64((long)Math.Round(x * Scale), (long)Math.Round(y * Scale));
            return true;
        }

        private static double _Distance(Pnt2d a, Pnt2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Stops as soon as stopAfter distinct points are seen, so the result is at most stopAfter.
        /// It only answers whether there are at least that many.
        /// </summary>
        private static int _UniquePointCount(Path64 path, int stopAfter)
        {
            HashSet<(long X, long Y)> points = new HashSet<(long X, long Y)>();
            foreach (Point64 point in path)
            {
                points.Add((point.X, point.Y));
                if (points.Count >= stopAfter) break;
            }
            return points.Count;
        }

        private static bool _PathClosed(Path64 path)
        {
            // Fewer than four points cannot form a closed loop once the repeated end is removed.
            if (path == null || path.Count < 4) return false;
            Point64 f = path[0];
            Point64 l = path[path.Count - 1];
            double dx = (double)f.X - l.X;
            double dy = (double)f.Y - l.Y;
            return dx * dx + dy * dy < 100.0; // 0.001mm in Clipper units.
        }

        /// <summary>
        /// Converts integer paths back to millimetre segments. A closed path also gets its segment
        /// from the last point back to the first. Zero-length segments are skipped. An out-of-range
        /// coordinate, or more than MaximumResultSegmentCount segments, fails the whole call with
        /// null.
        /// </summary>
        private static List<(Pnt2d From, Pnt2d To)> _PathsToLines(IEnumerable<(Path64 Path, bool Closed)> paths)
        {
            List<(Pnt2d From, Pnt2d To)> lines = new List<(Pnt2d From, Pnt2d To)>();
            // 1e12 units equals MaximumCoordinateMm after scaling, so offsets may grow up to that
            // bound but not past it.
            const long maximumCoordinate = 1_000_000_000_000L;
            foreach ((Path64 path, bool closed) in paths)
            {
                if (path == null || path.Count < 2) continue;
                int count = path.Count;
                // For a closed path, index (i + 1) % count wraps the last segment back to point 0.
                int segmentCount = closed ? count : count - 1;
                for (int i = 0; i < segmentCount; i++)
                {
                    Point64 a = path[i];
                    Point64 b = path[(i + 1) % count];
                    if (a.X == b.X && a.Y == b.Y) continue;
                    if (a.X < -maximumCoordinate || a.X > maximumCoordinate || a.Y < -maximumCoordinate || a.Y > maximumCoordinate ||
                        b.X < -maximumCoordinate || b.X > maximumCoordinate || b.Y < -maximumCoordinate || b.Y > maximumCoordinate)
                        return null;

                    Pnt2d from = new Pnt2d(a.X / Scale, a.Y / Scale);
                    Pnt2d to = new Pnt2d(b.X / Scale, b.Y / Scale);
                    if (from.Distance(to) < 1e-9) continue;
                    if (lines.Count >= MaximumResultSegmentCount) return null;
                    lines.Add((from, to));
                }
            }
            return lines.Count > 0 ? lines : null;
        }

        /// <summary>
        /// Builds one straight edge per segment at z = 0 and puts them all in a single compound.
        /// Segments are not joined into wires, so connectivity exists only through shared
        /// coordinates. An edge that fails to build is skipped. Null is returned when no edge was
        /// added.
        /// </summary>
        private static TopoDS_Shape _PathsToCompound(IEnumerable<(Path64 Path, bool Closed)> paths)
        {
            try
            {
                List<(Pnt2d From, Pnt2d To)> offsetLines = _PathsToLines(paths);
                if (offsetLines == null || offsetLines.Count == 0) return null;

                BRep_Builder builder = new BRep_Builder();
                TopoDS_Compound compound = new TopoDS_Compound();
                builder.MakeCompound(compound);
                bool added = false;

                foreach ((Pnt2d from, Pnt2d to) in offsetLines)
                {
                    try
                    {
                        TopoDS_Edge edge = new BRepBuilderAPI_MakeEdge(
                            new Pnt(from.X, from.Y, 0.0), new Pnt(to.X, to.Y, 0.0)).Edge();
                        if (!edge.IsNull())
                        {
                            builder.Add(compound, edge);
                            added = true;
                        }
                    }
                    catch { }
                }
                return added ? compound : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Offsets one open path to one side by distance millimetres, which must be positive. Each
        /// segment is shifted along its normal, and neighbouring segments are joined with round
        /// arcs or miters. exceededLimit is set only when the size estimate passes maximumSegments.
        /// Other failures just return null.
        /// </summary>
        private static Path64 _OffsetOpenPolylineV2(Path64 sourcePath, double distance, JoinType joinType, bool offsetInside, int maximumSegments, out bool exceededLimit)
        {
            exceededLimit = false;
            if (sourcePath == null || sourcePath.Count < 2 || !double.IsFinite(distance) || distance < MinimumOffsetDistanceMm)
                return null;

            // Remove pathologically close/collinear vertices before expanding the open
            // polyline.  A frame contains long aligned strokes; duplicate repeated raster
            // vertices can otherwise create invalid scale-dependent joins.
            sourcePath = _SimplifyOpenPath(sourcePath, distanceToleranceMm: 0.020, angleToleranceDeg: 0.50);
            if (sourcePath.Count < 2) return null;

            int originalVertexCount = sourcePath.Count;
            long estimatedSegments;
            if (joinType == JoinType.Round)
            {
                // 97 per interior vertex matches the worst round join: the segment end point plus
                // up to 96 arc points. For example, 5 vertices give 2 + 3 × 97 = 293.
                estimatedSegments = 2L + Math.Max(0, originalVertexCount - 2) * 97L;
            }
            else
            {
                // An open miter join is normally a handful of segments.
                estimatedSegments = 2L + Math.Max(0, originalVertexCount - 2) * 2L;
            }
            // The allowance is maximumSegments + 1 because the estimate counts points, and n
            // points form n - 1 segments.
            if (maximumSegments <= 0 || estimatedSegments > maximumSegments + 1L)
            {
                exceededLimit = true;
                return null;
            }

            // The sign comes from the shoelace area with a direct closing chord, so the side
            // depends on the stroke's overall turning. A collinear stroke has zero area and uses
            // +1.
            double srcArea = _SignedAreaWithDirectClosure(sourcePath);
            double baseNormalSign = Math.Abs(srcArea) > 1e-9 ? Math.Sign(srcArea) : 1.0;

            List<(double X, double Y)> sourcePoints = new List<(double, double)>();
            List<(double X, double Y)> destinationPoints = new List<(double, double)>();
            List<int> sourceSegmentIndexes = new List<int>();
            // Do not infer the offset direction from the geometry of the stroke.
            // Open frame strokes follow UI Inside/Outside selection.
            double desiredNormalSign = offsetInside ? baseNormalSign : -baseNormalSign;

            // delta is the offset in integer units. All points below stay in units, as unrounded
            // doubles.
            double delta = distance * Scale;
            for (int si = 0; si < originalVertexCount - 1; si++)
            {
                Point64 sStart = sourcePath[si];
                Point64 sEnd = sourcePath[si + 1];
                double dx = sEnd.X - sStart.X;
                double dy = sEnd.Y - sStart.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length < 1e-9) continue;
                // (nx, ny) is the left normal of the segment. Multiplying by desiredNormalSign
                // moves the copy to the left or right side.
                double nx = -dy / length;
                double ny = dx / length;
                double ox = nx * desiredNormalSign * delta;
                double oy = ny * desiredNormalSign * delta;
                sourcePoints.Add((sStart.X + ox, sStart.Y + oy));
                destinationPoints.Add((sEnd.X + ox, sEnd.Y + oy));
                // sourceSegmentIndexes maps each kept offset segment back to its source start
                // vertex, so index + 1 is the vertex shared with the next segment.
                sourceSegmentIndexes.Add(si);
            }
            if (sourcePoints.Count == 0) return null;

            Path64 outPath = new Path64();
            // The first point is the shifted start of the first segment. This offset has no end
            // caps.
            AddRawOpenPoint(sourcePoints[0]);

            for (int i = 0; i <= sourcePoints.Count - 2; i++)
            {
                // A turn toward the offset side is an inner corner; it takes the miter path below.
                double turn = (destinationPoints[i].X - sourcePoints[i].X) * (destinationPoints[i + 1].Y - sourcePoints[i + 1].Y) -
                              (destinationPoints[i].Y - sourcePoints[i].Y) * (destinationPoints[i + 1].X - sourcePoints[i + 1].X);
                // When the turn is away from the offset side, the offset copies leave a gap, and
                // the round case fills it with an arc around the shared source vertex. Collinear
                // segments (turn 0) also go this way, and their near-zero arc collapses in
                // AddRawOpenPoint.
                if (joinType == JoinType.Round && turn * desiredNormalSign <= 0.0)
                {
                    AddRawOpenPoint(destinationPoints[i]);
                    AddRoundArc(sourcePath[sourceSegmentIndexes[i] + 1], destinationPoints[i], sourcePoints[i + 1]);
                }
                else
                {
                    (double X, double Y)? intersection = _LineLineIntersect(sourcePoints[i], destinationPoints[i], sourcePoints[i + 1], destinationPoints[i + 1]);
                    // The miter point is accepted only within ten offset distances of the shared
                    // vertex. For example, at 1 mm that is 100 000 units. Sharper corners fall
                    // back to joining the two segment ends directly.
                    Point64 shared = sourcePath[sourceSegmentIndexes[i] + 1];
                    double epsilon = distance * Scale;
                    if (intersection.HasValue &&
                        Math.Sqrt(Math.Pow(intersection.Value.X - shared.X, 2.0) + Math.Pow(intersection.Value.Y - shared.Y, 2.0)) <= epsilon * 10.0)
                    {
                        AddRawOpenPoint(intersection.Value);
                    }
                    else
                    {
                        // If the lines are parallel or the miter is too long, both segment ends
                        // are added. This gives a bevel across an open corner, or a small
                        // backtrack across a closed one.
                        AddRawOpenPoint(destinationPoints[i]);
                        AddRawOpenPoint(sourcePoints[i + 1]);
                    }
                }
            }

            // The last point is the shifted end of the last segment.
            AddRawOpenPoint(destinationPoints[destinationPoints.Count - 1]);
            return outPath.Count >= 2 ? outPath : null;

            // Rounds to the nearest unit and skips a point equal to the last one, so arcs and
            // miters landing on the same point add nothing.
            void AddRawOpenPoint((double X, double Y) point)
            {
                Point64 p = new Point64((long)Math.Round(point.X), (long)Math.Round(point.Y));
                if (outPath.Count == 0 || outPath[outPath.Count - 1].X != p.X || outPath[outPath.Count - 1].Y != p.Y)
                    outPath.Add(p);
            }

            // Walks from the angle of from to the angle of to around center at radius delta. Step
            // 0 is left out because from was added just before. The last step lands on the start
            // of the next offset segment.
            void AddRoundArc(Point64 center, (double X, double Y) from, (double X, double Y) to)
            {
                double start = Math.Atan2(from.Y - center.Y, from.X - center.X);
                double end = Math.Atan2(to.Y - center.Y, to.X - center.X);
                // The angle difference is wrapped into [-π, π], so the arc always takes the
                // shorter way around.
                double angle = end - start;
                while (angle > Math.PI) angle -= 2.0 * Math.PI;
                while (angle < -Math.PI) angle += 2.0 * Math.PI;
                // The step count is the arc length in mm divided by 0.05, clamped to [2, 96]. For
                // example, a 90° turn at 1 mm gives ceil(1.5708 / 0.05) = 32 steps.
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(angle) * distance / DiscretizeDeflection));
                steps = Math.Min(steps, 96);
                for (int step = 1; step <= steps; step++)
                {
                    double parameter = start + angle * step / steps;
                    AddRawOpenPoint((center.X + Math.Cos(parameter) * delta, center.Y + Math.Sin(parameter) * delta));
                }
            }
        }

        /// <summary>
        /// Removes vertices that are too close to the last kept vertex, or that barely change
        /// direction. The first and last points are always kept. A path of two points or fewer is
        /// returned as it is (the same instance), and null becomes an empty path.
        /// </summary>
        private static Path64 _SimplifyOpenPath(Path64 path, double distanceToleranceMm, double angleToleranceDeg)
        {
            if (path == null || path.Count <= 2) return path ?? new Path64();
            double distanceTolerance = distanceToleranceMm * Scale;
            // The angle test works on the sine of the turn, so it is checked against the sine of
            // the tolerance.
            double angularToleranceSin = Math.Sin(angleToleranceDeg * Math.PI / 180.0);

            Path64 simplified = new Path64();
            simplified.Add(path[0]);
            // previous is the last kept vertex. current is the candidate that is decided once next
            // is known.
            Point64 previous = path[0];
            Point64 current = path[1];

            for (int i = 2; i < path.Count; i++)
            {
                Point64 next = path[i];
                // A next point within tolerance of previous replaces the candidate, so clustered
                // points collapse toward the later one.
                if (_Distance(previous, next) < distanceTolerance)
                {
                    current = next;
                    continue;
                }

                double ax = current.X - previous.X;
                double ay = current.Y - previous.Y;
                double bx = next.X - current.X;
                double by = next.Y - current.Y;
                double lengthA = Math.Sqrt(ax * ax + ay * ay);
                double lengthB = Math.Sqrt(bx * bx + by * by);
                if (lengthA < 1e-9 || lengthB < 1e-9)
                {
                    current = next;
                    continue;
                }

                // Example in units: (0,0), (10000,1), (20000,0). The cross product is |-20000|,
                // divided by about 1e8, giving 0.0002, which is below 0.0087, and the two
                // directions agree. The middle point is dropped.
                double sinTurn = Math.Abs(ax * by - ay * bx) / (lengthA * lengthB);
                bool sameDirection = (ax * bx + ay * by) / (lengthA * lengthB) > 0.0;
                // A reversal (dot product ≤ 0) keeps the vertex even at zero sine, so a U-turn
                // stroke is not flattened into one line.
                if (sinTurn > angularToleranceSin || !sameDirection)
                {
                    simplified.Add(current);
                    previous = current;
                }
                current = next;
            }

            // There is no artificial closing segment in an open path.
            if (simplified[simplified.Count - 1].X != path[path.Count - 1].X ||
                simplified[simplified.Count - 1].Y != path[path.Count - 1].Y)
            {
                // The original last point is appended if the loop did not keep it, so the end is
                // never lost.
                simplified.Add(path[path.Count - 1]);
            }
            return simplified;
        }

        private static double _Distance(Point64 a, Point64 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Shoelace area, including the edge from the last point back to the first. It is positive
        /// for counterclockwise order with Y up. Example: (0,0), (10,0), (10,10), (0,10) sums to
        /// 200, giving an area of 100.
        /// </summary>
        private static double _SignedAreaWithDirectClosure(Path64 path)
        {
            if (path == null || path.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < path.Count; i++)
            {
                Point64 a = path[i];
                Point64 b = path[(i + 1) % path.Count];
                sum += (double)a.X * b.Y - (double)b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// The Conditional attribute makes the compiler drop calls to this method unless DEBUG is
        /// defined. Its body does nothing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void _DebugOpenOffset(
            Path64 rawSourcePath,
            Path64 sourcePath,
            Path64 resultPath,
            double distance,
            bool offsetInside,
            JoinType joinType,
            double signedArea,
            double normalSign) { }

        /// <summary>
        /// Offsets an open path in millimetres. Every segment moves along one normal, and the side
        /// is chosen by comparing centroid positions across the chord from the first to the last
        /// point. Consecutive offset lines are joined at their intersections. The path is then
        /// extended by where the first-to-last closure crosses it. Needs at least three points, and
        /// returns at most one path.
        /// </summary>
        private static List<Path64> _OffsetOpenPolyline(Path64 sourcePath, double distance, bool offsetInside)
        {
            List<Path64> results = new List<Path64>();
            if (sourcePath == null || sourcePath.Count < 3 || distance < MinimumOffsetDistanceMm) return results;

            int count = sourcePath.Count;
            (double X, double Y)[] src = new (double, double)[count];
            // Points are converted back to millimetres here, so distance is applied unscaled
            // below.
            for (int i = 0; i < count; i++) src[i] = (sourcePath[i].X / Scale, sourcePath[i].Y / Scale);

            (double X, double Y) a = src[0];
            (double X, double Y) b = src[count - 1];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return results;

            // (n1x, n1y) is the left normal of the chord from the first to the last point. Both
            // side values below are measured along it.
            double n1x = -dy / len, n1y = dx / len;

            // Centroid of the strip before offset.
            double cx = 0, cy = 0;
            for (int i = 0; i < count; i++) { cx += src[i].X; cy += src[i].Y; }
            cx /= count; cy /= count;
            // sideA is the signed distance of the source centroid from the chord.
            double sideA = (cx - a.X) * n1x + (cy - a.Y) * n1y;

            // Offset each segment along its left normal.
            (double X, double Y)[] segA = new (double, double)[count - 1];
            (double X, double Y)[] segB = new (double, double)[count - 1];

            for (int i = 0; i < count - 1; i++)
            {
                (double X, double Y) p1 = src[i];
                (double X, double Y) p2 = src[i + 1];
                double segDx = p2.X - p1.X;
                double segDy = p2.Y - p1.Y;
                double segLen = System.Math.Sqrt(segDx * segDx + segDy * segDy);
                // A zero-length segment is copied without an offset, so it still takes up a slot
                // in the arrays.
                if (segLen < 1e-9)
                {
                    segA[i] = p1;
                    segB[i] = p2;
                    continue;
                }

                double nx = -segDy / segLen;
                double ny = segDx / segLen;
                segA[i] = (p1.X + nx * distance, p1.Y + ny * distance);
                segB[i] = (p2.X + nx * distance, p2.Y + ny * distance);
            }

            // Centroid of the offset segment midpoints.
            int segmentCount = count - 1;
            double mx = 0, my = 0;
            for (int i = 0; i < segmentCount; i++)
            {
                mx += (segA[i].X + segB[i].X) * 0.5;
                my += (segA[i].Y + segB[i].Y) * 0.5;
            }
            mx /= segmentCount; my /= segmentCount;
            // sideB is the same measure for the centroid of the offset segment midpoints.
            // Comparing it with sideA shows whether the left shift moved away from or toward the
            // chord.
            double sideB = (mx - a.X) * n1x + (my - a.Y) * n1y;

            bool swapOffset = false;
            // Inside keeps the left shift unless that moved the centroid farther out on the same
            // side. Outside keeps it only in that case. Otherwise the segments are rebuilt below.
            if (offsetInside)
            {
                if (System.Math.Abs(sideB) > System.Math.Abs(sideA) && System.Math.Sign(sideB) == System.Math.Sign(sideA))
                {
                    swapOffset = true;
                }
            }
            else
            {
                if (!(System.Math.Abs(sideB) > System.Math.Abs(sideA)) || !(System.Math.Sign(sideB) == System.Math.Sign(sideA)))
                {
                    swapOffset = true;
                }
            }

            if (swapOffset)
            {
                for (int i = 0; i < segmentCount; i++)
                {
                    (double X, double Y) p1 = src[i];
                    (double X, double Y) p2 = src[i + 1];
                    double segDx = p2.X - p1.X;
                    double segDy = p2.Y - p1.Y;
                    double segLen = System.Math.Sqrt(segDx * segDx + segDy * segDy);
                    if (segLen < 1e-9) continue;
                    // (nx, ny) is the right normal, the reverse of the first pass.
                    double nx = segDy / segLen;
                    double ny = -segDx / segLen;
                    double dist = distance;
                    segA[i] = (p1.X + nx * dist, p1.Y + ny * dist);
                    segB[i] = (p2.X + nx * dist, p2.Y + ny * dist);
                }
            }

            // Intersect consecutive OFFSET segments.
            List<(double X, double Y)> outPts = new List<(double X, double Y)>();
            outPts.Add(segA[0]);

            for (int i = 0; i < count - 2; i++)
            {
                // Element T holds the parameter along the first line, and U the parameter along
                // the second.
                var intersect = _LineLineIntersectWithParams(segA[i], segB[i], segA[i + 1], segB[i + 1]);
                if (intersect.HasValue)
                {
                    double t = intersect.Value.T;
                    double u = intersect.Value.U;
                    // The intersection is used if it lies at the end of one segment and the start
                    // of the next, or strictly inside both. Otherwise both segment ends are added.
                    bool isShared = (t > 0.999999 && u < 1e-6);
                    bool isInside = (t > 1e-6 && t < 0.999999 && u > 1e-6 && u < 0.999999);
                    if (isShared || isInside)
                    {
                        outPts.Add((intersect.Value.X, intersect.Value.Y));
                        continue;
                    }
                }
                outPts.Add(segB[i]);
                outPts.Add(segA[i + 1]);
            }
            // segB[count - 2] is the shifted end of the last segment.
            outPts.Add(segB[count - 2]);

            if (outPts.Count < 2) return results;

            (double X, double Y) O0 = outPts[0];
            (double X, double Y) O1 = outPts[outPts.Count - 1];

            // Crossings of the O0 -> O1 closure with the offset polyline.
            List<(double X, double Y, double T)> closureIntersects = new List<(double X, double Y, double T)>();
            // Crossings are collected between the straight segment from the first to the last
            // output point and each output segment.
            for (int i = 0; i < outPts.Count - 1; i++)
            {
                (double X, double Y) o1 = outPts[i];
                (double X, double Y) o2 = outPts[i + 1];
                var intersect = _SegmentSegmentIntersect(O0, O1, o1, o2);
                if (intersect.HasValue) closureIntersects.Add((intersect.Value.X, intersect.Value.Y, intersect.Value.T));
            }
            // Sorting by the closure parameter makes the first and last entries the crossings
            // nearest each end.
            closureIntersects.Sort((x, y) => x.T.CompareTo(y.T));

            Path64 resultPath = new Path64();
            // Coordinates are scaled back to units and cast, which truncates toward zero rather
            // than rounding.
            if (closureIntersects.Count == 0) {
                // Closure does not cross the offset boundary. Just output it directly without forming a hull.
                foreach ((double x, double y) in outPts)
                    resultPath.Add(new Point64((long)(x * Scale), (long)(y * Scale)));
            } else {
                var pIn = closureIntersects[0];
                var pOut = closureIntersects[closureIntersects.Count - 1];
                foreach ((double x, double y) in outPts)
                    resultPath.Add(new Point64((long)(x * Scale), (long)(y * Scale)));
                // The crossing nearest the last point is added first, then the one nearest the
                // first point, which takes the path back toward its start.
                resultPath.Add(new Point64((long)(pOut.X * Scale), (long)(pOut.Y * Scale)));
                resultPath.Add(new Point64((long)(pIn.X * Scale), (long)(pIn.Y * Scale)));
            }

            if (resultPath.Count >= 3)
                results.Add(resultPath);

            return results;
        }

        /// <summary>
        /// Intersects two infinite lines given by point pairs and returns the point on the first
        /// line. Null when the determinant is below 1e-12, meaning the lines are nearly parallel.
        /// Inputs may be in any unit.
        /// </summary>
        private static (double X, double Y)? _LineLineIntersect((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
        {
            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;
            double x4 = p4.X, y4 = p4.Y;

            double d = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(d) < 1e-12) return null;

            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / d;
            return (x1 + t * (x2 - x1), y1 + t * (y2 - y1));
        }

        private static (double T, double U, double X, double Y)? _LineLineIntersectWithParams((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
        {
            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;
            double x4 = p4.X, y4 = p4.Y;

            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = x4 - x3, dy2 = y4 - y3;

            double d = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(d) < 1e-12) return null;

            double dx = x3 - x1, dy = y3 - y1;
            double u = (dx * dy2 - dy * dx2) / d;
            double t = (dx * dy1 - dy * dx1) / d;

            // u is the parameter along the first line and t along the second. They are returned in
            // that order, so element T is u.
            return (u, t, x1 + u * dx1, y1 + u * dy1);
        }

        /// <summary>
        /// Like the line version, but both parameters must lie within [0, 1] with a 1e-6 margin, so
        /// endpoints that only touch count as crossings. Returns the parameter along the first
        /// segment and the point.
        /// </summary>
        private static (double T, double X, double Y)? _SegmentSegmentIntersect((double X, double Y) a1, (double X, double Y) a2, (double X, double Y) b1, (double X, double Y) b2)
        {
            double x1 = a1.X, y1 = a1.Y;
            double x2 = a2.X, y2 = a2.Y;
            double x3 = b1.X, y3 = b1.Y;
            double x4 = b2.X, y4 = b2.Y;

            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = x4 - x3, dy2 = y4 - y3;

            double d = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(d) < 1e-12) return null;

            double dx = x3 - x1, dy = y3 - y1;
            double u = (dx * dy2 - dy * dx2) / d;
            double t = (dx * dy1 - dy * dx1) / d;

            if (u < -1e-6 || u > 1.000001) return null;
            if (t < -1e-6 || t > 1.000001) return null;

            return (u, x1 + u * dx1, y1 + u * dy1);
        }
    }
}

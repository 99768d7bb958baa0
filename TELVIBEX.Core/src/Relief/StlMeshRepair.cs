/*
 * Cleans a triangle list in place and closes holes in it. Repair welds vertices by exact
 * coordinates, drops faces that are non-finite, zero-area or repeat a kept face's vertex set, and
 * counts how many faces use each edge. Edges used once are chained into loops, and each loop of 3
 * to 256 vertices is ear-clipped into a patch appended to the same list. The result wraps that
 * list with counts of removed and added faces, filled holes, and boundary and non-manifold edges
 * still left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    public sealed class StlMeshRepairResult
    {
        public List<(Pnt A, Pnt B, Pnt C)> Triangles { get; internal set; } = null!;
        public int RemovedFaces { get; internal set; }
        public int FilledHoles { get; internal set; }
        public int AddedFaces { get; internal set; }
        public int RemainingBoundaryEdges { get; internal set; }
        public int NonManifoldEdges { get; internal set; }
        public bool HasChanges => RemovedFaces > 0 || AddedFaces > 0;
    }

    /// <summary>
    /// STL 三角网格清洗：删除非有限、零面积和重复的面，并用平面边界环补洞。
    /// </summary>
    public static class StlMeshRepair
    {
        private const int MaxLoopVertices = 256;

        public static StlMeshRepairResult Repair(
            List<(Pnt A, Pnt B, Pnt C)> triangles)
        {
            ArgumentNullException.ThrowIfNull(triangles);
            var result = new StlMeshRepairResult { Triangles = triangles };
            var cap = triangles.Count / 2;
            var vertices = new List<Pnt>(cap);
            // Keyed by the coordinate triple, so only points with equal coordinates share an id;
            // near-coincident points stay separate.
            var ids = new Dictionary<(double X, double Y, double Z), int>(cap);
            var edges = new Dictionary<ulong, int>(triangles.Count * 3 / 2, EdgeComparer.Instance);
            var faces = new HashSet<(int A, int B, int C)>(triangles.Count);

            int Vertex(Pnt p)
            {
                var key = (p.X, p.Y, p.Z);
                if (ids.TryGetValue(key, out var id)) return id;
                id = vertices.Count;
                vertices.Add(p);
                ids.Add(key, id);
                return id;
            }

            void AddEdge(int a, int b)
            {
                // A counter's absolute value is the number of faces using the edge, and its sign
                // records the first use: +1 when that face went from the lower id to the higher.
                // Later uses keep that sign whatever their direction, so edge (2,5) then (5,2)
                // leaves +2.
                ref var count = ref CollectionsMarshal.GetValueRefOrAddDefault(edges, EdgeKey(a, b), out var exists);
                var sign = exists ? Math.Sign(count) : (a < b ? 1 : -1);
                count += sign;
            }

            void Fill(List<int> loop)
            {
                // Edges are passed so no ear's diagonal lands on an edge already in the mesh. A
                // patch is all-or-nothing: if any piece repeats an existing face or has no area,
                // nothing is added; otherwise its edges are counted so later loops and the final
                // tally see the hole as closed.
                var patch = Triangulate(loop, vertices, edges);
                if (patch is null) return;
                foreach (var face in patch)
                {
                    if (faces.Contains(FaceKey(face.A, face.B, face.C))
                        || !HasArea(vertices[face.A], vertices[face.B], vertices[face.C]))
                        return;
                }
                foreach (var face in patch)
                {
                    triangles.Add((vertices[face.A], vertices[face.B], vertices[face.C]));
                    faces.Add(FaceKey(face.A, face.B, face.C));
                    AddEdge(face.A, face.B); AddEdge(face.B, face.C); AddEdge(face.C, face.A);
                }
                result.FilledHoles++;
                result.AddedFaces += patch.Count;
            }

            // 删除非有限和零面积的面，并去掉与已保留面顶点相同的重复面。
            var retained = 0;
            // Compacts the list in place: kept faces move down to index retained, and the tail is
            // cut off after the loop.
            for (var i = 0; i < triangles.Count; i++)
            {
                var tri = triangles[i];
                if (!Finite(tri.A) || !Finite(tri.B) || !Finite(tri.C)
                    || !HasArea(tri.A, tri.B, tri.C)) { result.RemovedFaces++; continue; }

                var ia = Vertex(tri.A); var ib = Vertex(tri.B); var ic = Vertex(tri.C);
                // FaceKey sorts the ids, so a face with the same three vertices in any order or
                // winding counts as a duplicate.
                if (!faces.Add(FaceKey(ia, ib, ic))) { result.RemovedFaces++; continue; }
                triangles[retained++] = tri;
                AddEdge(ia, ib); AddEdge(ib, ic); AddEdge(ic, ia);
            }
            if (retained < triangles.Count) triangles.RemoveRange(retained, triangles.Count - retained);
            if (triangles.Count == 0) throw new InvalidDataException("STL contains no usable triangle faces.");

            // 收集边界边（取与已有面相反的方向），沿边追踪闭合环并补洞。
            var boundary = new List<(int From, int To)>();
            var outgoing = new Dictionary<int, List<int>>();
            foreach (var kv in edges)
            {
                var key = kv.Key; var count = kv.Value;
                if (Math.Abs(count) == 1)
                {
                    // Keys hold the lower id in the high 32 bits. A positive count means the
                    // single face ran low to high, so the boundary edge is stored high to low,
                    // opposite to it: face edge (2,5) yields boundary edge (5,2), letting patches
                    // wind like their neighbours.
                    var from = (int)(key >> 32);
                    var to = (int)key;
                    if (count > 0) (from, to) = (to, from);
                    var index = boundary.Count;
                    boundary.Add((from, to));
                    if (!outgoing.TryGetValue(from, out var list)) outgoing[from] = list = [];
                    list.Add(index);
                }
            }

            // Walks unused boundary edges, recording vertices in path and their positions in pos.
            // Reaching a vertex already on the path closes a loop; that stretch is filled if its
            // size is in range, then cut from the path, which splits boundaries that touch
            // themselves at a vertex. The walk stops where no unused outgoing edge remains,
            // leaving any open stretch unfilled.
            var visited = new bool[boundary.Count];
            for (var start = 0; start < boundary.Count; start++)
            {
                if (visited[start]) continue;
                var path = new List<int>();
                var pos = new Dictionary<int, int>();
                var v = boundary[start].From;
                while (true)
                {
                    if (pos.TryGetValue(v, out var cycleStart))
                    {
                        var loop = path.GetRange(cycleStart, path.Count - cycleStart);
                        if (loop.Count >= 3 && loop.Count <= MaxLoopVertices) Fill(loop);
                        for (var i = path.Count - 1; i >= cycleStart; i--)
                        {
                            pos.Remove(path[i]);
                            path.RemoveAt(i);
                        }
                    }
                    pos[v] = path.Count;
                    path.Add(v);
                    var next = -1;
                    if (outgoing.TryGetValue(v, out var candidates))
                        foreach (var id in candidates)
                            if (!visited[id]) { next = id; break; }
                    if (next < 0) break;
                    visited[next] = true;
                    v = boundary[next].To;
                }
            }

            // Counted after filling, so edges closed by patches no longer show as boundary; more
            // than two uses marks an edge non-manifold.
            foreach (var count in edges.Values)
            {
                var abs = Math.Abs(count);
                if (abs == 1) result.RemainingBoundaryEdges++;
                else if (abs > 2) result.NonManifoldEdges++;
            }
            return result;
        }

        /// <summary>用耳切法三角化平面环；面积退化、非有限或找不到可用的耳时返回 null。</summary>
        internal static List<(int A, int B, int C)>? TriangulatePlanarLoop(List<int> loop, List<Pnt> vertices)
            => Triangulate(loop, vertices, null);

        private static List<(int A, int B, int C)>? Triangulate(List<int> loop, List<Pnt> vertices, Dictionary<ulong, int>? edges)
        {
            var axis = 0;
            (double, double) Project(int id)
            {
                var p = vertices[id];
                return axis == 0 ? (p.Y, p.Z) : axis == 1 ? (p.Z, p.X) : (p.X, p.Y);
            }
            double Cross(int a, int b, int c)
            {
                var (ax, ay) = Project(a);
                var (bx, by) = Project(b);
                var (cx, cy) = Project(c);
                return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            }

            // sx, sy and sz are Newell sums, twice the loop's signed area projected onto the YZ,
            // ZX and XY planes. The largest picks the plane to project onto, and Project keeps
            // each pair's handedness so Cross has the same sign as the chosen sum; eps scales the
            // collinearity tolerance to the loop's size.
            double sx = 0, sy = 0, sz = 0; for (int i = 0; i < loop.Count; i++)
            {
                var a = vertices[loop[i]]; var b = vertices[loop[(i + 1) % loop.Count]];
                sx += (a.Y - b.Y) * (a.Z + b.Z); sy += (a.Z - b.Z) * (a.X + b.X); sz += (a.X - b.X) * (a.Y + b.Y);
            }
            axis = Math.Abs(sx) > Math.Abs(sy) ? 0 : 1;
            if (Math.Abs(sz) > (axis == 0 ? Math.Abs(sx) : Math.Abs(sy))) axis = 2;
            var area = axis == 0 ? sx : axis == 1 ? sy : sz;
            if (!double.IsFinite(area) || Math.Abs(area) < 1e-20) return null;
            var orientation = Math.Sign(area);
            var eps = Math.Abs(area) * 1e-12;

            var work = new List<int>(loop);
            var pieces = new List<(int, int, int)>();
            while (work.Count > 3)
            {
                var earFound = false;
                for (var i = 0; i < work.Count; i++)
                {
                    var a = work[(i + work.Count - 1) % work.Count];
                    var b = work[i]; var c = work[(i + 1) % work.Count];
                    // Skips reflex or nearly straight corners at b.
                    if (Cross(a, b, c) * orientation <= eps) continue;
                    // Only Repair passes edges; TriangulatePlanarLoop passes null and skips this
                    // check.
                    if (edges?.ContainsKey(EdgeKey(a, c)) == true) continue;
                    var intersects = false;
                    // Rejects the ear if any other loop vertex lies inside it or on its edges,
                    // within eps.
                    foreach (var q in work)
                    {
                        if (q == a || q == b || q == c) continue;
                        if (Cross(a, b, q) * orientation >= -eps
                            && Cross(b, c, q) * orientation >= -eps
                            && Cross(c, a, q) * orientation >= -eps)
                        { intersects = true; break; }
                    }
                    if (intersects) continue;
                    // Pieces keep loop order a,b,c, so each triangle winds like the loop; after
                    // one ear is removed the scan restarts from index 0.
                    pieces.Add((a, b, c)); work.RemoveAt(i); earFound = true; break;
                }
                if (!earFound) return null;
            }
            // The last three vertices must still turn the same way as the loop, otherwise the
            // whole patch is dropped.
            if (Cross(work[0], work[1], work[2]) * orientation <= eps) return null;
            pieces.Add((work[0], work[1], work[2]));
            return pieces;
        }

        private static bool Finite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

        /// <summary>
        /// The zero-area test is exact: any non-zero cross product passes however small, and one
        /// that overflows to infinity fails.
        /// </summary>
        private static bool HasArea(Pnt a, Pnt b, Pnt c)
        {
            var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
            var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
            var x = uy * vz - uz * vy; var y = uz * vx - ux * vz; var z = ux * vy - uy * vx;
            return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z)
                && (x != 0 || y != 0 || z != 0);
        }

        private static ulong EdgeKey(int a, int b)
        {
            // Packs the smaller id high and the larger low, so both directions of an edge give one
            // key.
            return ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        }

        private static (int, int, int) FaceKey(int a, int b, int c)
        {
            // Three compare-and-swaps sort the ids: (7,3,5) becomes (3,7,5), then (3,5,7).
            if (a > b) (a, b) = (b, a);
            if (b > c) (b, c) = (c, b);
            if (a > b) (a, b) = (b, a);
            return (a, b, c);
        }

        private sealed class EdgeComparer : IEqualityComparer<ulong>
        {
            internal static readonly EdgeComparer Instance = new();
            public bool Equals(ulong x, ulong y) => x == y;
            /// <summary>
            /// Multiply-xorshift rounds spread every key bit before folding to 32 bits; a bare XOR
            /// of the halves would give (0,3) and (1,2) the same hash.
            /// </summary>
            public int GetHashCode(ulong value)
            {
                value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9ul;
                value = (value ^ (value >> 27)) * 0x94d049bb133111ebul;
                value ^= value >> 31;
                return (int)(value ^ (value >> 32));
            }
        }
    }
}

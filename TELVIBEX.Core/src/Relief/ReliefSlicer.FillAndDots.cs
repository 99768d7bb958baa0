/*
 * Turns relief slice regions, given as lists of 2D segments, into laser tracks: frame outlines,
 * hatch or concentric fills, contours and cleaning passes. It also scatters dots over triangle
 * surfaces into per-layer buckets and reorders dot lists so that consecutive marks land apart.
 * ScanlineFill is the core filler: it rotates the edges so the hatch rows run along X, pairs the
 * sorted crossings of each row into spans, and rotates those spans back. ShrinkSegs then pulls
 * every span end in by half the spot size. Cleaning can be deferred through a callback on the
 * layer, and polygon boolean work is done by Clipper2 on integer-scaled coordinates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Relief
{
    public static partial class ReliefSlicer
    {
        /// <summary>
        /// The outline is chosen by priority: a circle, then a square (only when FrameRadiusMm &gt;
        /// 0), then a rectangle (only when both half sizes exceed 1e-9), and finally the raw
        /// bounds. A circle with no radius set uses half the bounds diagonal, so a 30 by 40 box
        /// gives radius 25. The circle, square and rectangle are centred on (ox, oy); the fallback
        /// box uses the given bounds directly and ignores the offset.
        /// </summary>
        private static List<Seg> BuildFrame(ReliefSliceOptions o, double s, double fxmin, double fxmax, double fymin, double fymax, double ox = 0, double oy = 0)
        {
            var segs = new List<Seg>();
            if (o.FrameShape == ReliefFrameShape.Circle)
            {
                double radius = o.FrameRadiusMm > 0
                    ? o.FrameRadiusMm * s
                    : 0.5 * Math.Sqrt((fxmax - fxmin) * (fxmax - fxmin) + (fymax - fymin) * (fymax - fymin));
                // The chord chain starts at angle 0. At i = 64, t reaches 2π, so the last chord
                // ends back at the start point, apart from floating rounding.
                double px = ox + radius, py = oy;
                for (int i = 1; i <= 64; i++)
                {
                    double t = 2 * Math.PI * i / 64.0;
                    double nx = ox + radius * Math.Cos(t);
                    double ny = oy + radius * Math.Sin(t);
                    segs.Add(new Seg(px, py, nx, ny));
                    px = nx;
                    py = ny;
                }
            }
            else if (o.FrameShape == ReliefFrameShape.Square && o.FrameRadiusMm > 0)
            {
                // h is a half side, so the square's side is 2 * FrameRadiusMm * s.
                double h = o.FrameRadiusMm * s;
                segs.Add(new Seg(ox - h, oy - h, ox + h, oy - h));
                segs.Add(new Seg(ox + h, oy - h, ox + h, oy + h));
                segs.Add(new Seg(ox + h, oy + h, ox - h, oy + h));
                segs.Add(new Seg(ox - h, oy + h, ox - h, oy - h));
            }
            else if (o.FrameRectHalfXMm > 1e-9 && o.FrameRectHalfYMm > 1e-9)
            {
                double hx = o.FrameRectHalfXMm * s;
                double hy = o.FrameRectHalfYMm * s;
                segs.Add(new Seg(ox - hx, oy - hy, ox + hx, oy - hy));
                segs.Add(new Seg(ox + hx, oy - hy, ox + hx, oy + hy));
                segs.Add(new Seg(ox + hx, oy + hy, ox - hx, oy + hy));
                segs.Add(new Seg(ox - hx, oy + hy, ox - hx, oy - hy));
            }
            else
            {
                segs.Add(new Seg(fxmin, fymin, fxmax, fymin));
                segs.Add(new Seg(fxmax, fymin, fxmax, fymax));
                segs.Add(new Seg(fxmax, fymax, fxmin, fymax));
                segs.Add(new Seg(fxmin, fymax, fxmin, fymin));
            }
            return segs;
        }

        /// <summary>
        /// Subtracts the centre from all three coordinates first, then scales uniformly, so the
        /// centre maps to the origin.
        /// </summary>
        private static Pnt Tr(Pnt p, double cx, double cy, double cz, double s)
        {
            return new Pnt((p.X - cx) * s, (p.Y - cy) * s, (p.Z - cz) * s);
        }

        /// <summary>
        /// Each edge is rotated by −angDeg, so the hatch direction becomes the X axis. Rows are
        /// swept at constant Y, and each span found is rotated back by +angDeg. Example: at 90°,
        /// cos = 0 and sin = 1, so rotated Y equals −x, and each row becomes a vertical line in the
        /// original frame.
        /// </summary>
        private static List<Seg> ScanlineFill(List<Seg> segs, double spacing, double angDeg, bool bidir = true,
            bool dotFillDebugLog = false)
        {
            double rad = angDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            var rotated = new List<Seg>(segs.Count);
            double yMin = 1e30, yMax = -1e30;
            foreach (var sg in segs)
            {
                double ax = sg.Ax * cos + sg.Ay * sin;
                double ay = -sg.Ax * sin + sg.Ay * cos;
                double bx = sg.Bx * cos + sg.By * sin;
                double by = -sg.Bx * sin + sg.By * cos;
                rotated.Add(new Seg(ax, ay, bx, by));
                yMin = Math.Min(yMin, Math.Min(ay, by));
                yMax = Math.Max(yMax, Math.Max(ay, by));
            }

            var result = new List<Seg>();
            // The spacing is floored at RepairSeamWidthSquared, so a zero or negative spacing
            // cannot stall the row loop.
            if (spacing < RepairSeamWidthSquared) spacing = RepairSeamWidthSquared;
            int row = 0;
            var xs = new List<double>();
            // The first row sits half a spacing above the lowest rotated point. Rows then step
            // upward until they pass yMax. row counts every row scanned, including rows that yield
            // no span.
            for (double y = yMin + spacing * 0.5; y < yMax; y += spacing, row++)
            {
                xs.Clear();
                foreach (var sg in rotated)
                {
                    double lo = Math.Min(sg.Ay, sg.By);
                    double hi = Math.Max(sg.Ay, sg.By);
                    // The half-open test [lo, hi) counts a vertex shared by two edges only once.
                    // Horizontal edges are skipped because they would need a division by about
                    // zero.
                    if (y < lo || y >= hi || Math.Abs(sg.By - sg.Ay) < 1e-12) continue;
                    xs.Add(sg.Ax + (sg.Bx - sg.Ax) * (y - sg.Ay) / (sg.By - sg.Ay));
                }
                // Crossings are paired in sorted order, first with second, third with fourth, and
                // so on, which is the even-odd rule. An odd count leaves the last crossing
                // unpaired.
                if (xs.Count < 2) continue;

                xs.Sort();
                // With bidir set, odd rows reverse both the order of their pairs and each span's
                // direction, which gives a serpentine path.
                bool reverse = bidir && (row & 1) == 1;
                int pairs = xs.Count / 2;
                for (int i = 0; i < pairs; i++)
                {
                    // Example: with 6 crossings there are 3 pairs. On a reversed row, i = 0
                    // selects idx 4, so the rightmost pair comes first.
                    int idx = (reverse ? pairs - 1 - i : i) * 2;
                    double x0 = xs[idx];
                    double x1 = xs[idx + 1];
                    if (x1 - x0 < 1e-6) continue;
                    double sx = reverse ? x1 : x0;
                    double ex = reverse ? x0 : x1;
                    // This is the inverse of the rotation used at the top, applied to both ends of
                    // the span.
                    result.Add(new Seg(sx * cos - y * sin, sx * sin + y * cos, ex * cos - y * sin, ex * sin + y * cos));
                }
            }
            // The debug log records one line per fill: input edges, rows scanned and spans kept.
            if (dotFillDebugLog)
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("Relief.DotFill", null,
                    new Dictionary<string, object> { ["edges"] = segs.Count, ["rows"] = row,
                        ["spans"] = result.Count, ["spacing"] = spacing, ["angle"] = angDeg });
            return result;
        }

        /// <summary>
        /// Shortens each segment by r at both ends along its own direction. Example: length 1.0
        /// with r = 0.05 leaves 0.9. Segments of length 2r or less are dropped. When r ≤ 1e-9 or
        /// the list is empty, the input list itself is returned.
        /// </summary>
        private static List<Seg> ShrinkSegs(List<Seg> segs, double r)
        {
            if (r <= 1e-9 || segs.Count == 0) return segs;
            var result = new List<Seg>(segs.Count);
            foreach (var sg in segs)
            {
                double dx = sg.Bx - sg.Ax;
                double dy = sg.By - sg.Ay;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 2 * r) continue;
                double ux = dx / len;
                double uy = dy / len;
                result.Add(new Seg(sg.Ax + ux * r, sg.Ay + uy * r, sg.Bx - ux * r, sg.By - uy * r));
            }
            return result;
        }

        /// <summary>
        /// This is an xorshift32 step with shifts 13, 17 and 5. The low 24 bits are divided by
        /// 2^24, giving a value in [0, 1). A state of zero stays zero forever, which is why callers
        /// replace a zero seed.
        /// </summary>
        private static double NextRand(ref uint s)
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return (s & 0xFFFFFFu) / 16777216.0;
        }

        /// <summary>
        /// Places random points over the triangles at an average of 1/pitch² per unit of area. Each
        /// point goes into the layer bucket that its height falls in. A single generator runs
        /// across all triangles, so the output depends on the order of the triangles. Layers that
        /// receive no point keep a null bucket, and the array always has at least one slot.
        /// </summary>
        private static List<(double, double)>[] BuildSurfaceDotBuckets(List<(Pnt, Pnt, Pnt)> tris, double zTop, double layerH, int layerCount, double pitch, uint seed, CancellationToken cancellationToken)
        {
            var buckets = new List<(double, double)>[Math.Max(1, layerCount)];
            double density = 1.0 / (pitch * pitch);
            uint rng = seed == 0 ? 2654435769u : seed;
            foreach (var tri in tris)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var p0 = tri.Item1;
                double e1x = tri.Item2.X - p0.X;
                double e1y = tri.Item2.Y - p0.Y;
                double e1z = tri.Item2.Z - p0.Z;
                double e2x = tri.Item3.X - p0.X;
                double e2y = tri.Item3.Y - p0.Y;
                double e2z = tri.Item3.Z - p0.Z;
                // This cross product of the two edges has a magnitude equal to twice the
                // triangle's area. Degenerate triangles get zero area and are skipped.
                double nx = e1y * e2z - e1z * e2y;
                double ny = e1z * e2x - e1x * e2z;
                double nz = e1x * e2y - e1y * e2x;
                double area = 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (area <= 0) continue;

                double expected = area * density;
                // The expected count is rounded stochastically. With expected = 2.3, the triangle
                // gets 2 dots, plus a third with probability 0.3.
                int count = (int)expected;
                if (NextRand(ref rng) < expected - count) count++;
                for (int i = 0; i < count; i++)
                {
                    if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    double u = NextRand(ref rng);
                    double v = NextRand(ref rng);
                    // Points where u + v > 1 lie in the far half of the unit square. Reflecting
                    // them folds that half onto the triangle, so the samples stay uniform over the
                    // triangle.
                    if (u + v > 1)
                    {
                        u = 1 - u;
                        v = 1 - v;
                    }
                    double x = p0.X + e1x * u + e2x * v;
                    double y = p0.Y + e1y * u + e2y * v;
                    double z = p0.Z + e1z * u + e2z * v;
                    // Layers are counted down from zTop. Example: zTop = 5, layerH = 0.5 and z =
                    // 3.8 give floor(2.4) = 2. Out-of-range indices are clamped to the first or
                    // last bucket.
                    int layer = (int)Math.Floor((zTop - z) / layerH);
                    if (layer < 0) layer = 0;
                    if (layer >= buckets.Length) layer = buckets.Length - 1;
                    (buckets[layer] ??= new List<(double, double)>()).Add((x, y));
                }
            }
            return buckets;
        }

        /// <summary>
        /// Mode 0, a null list or fewer than 3 dots returns the input unchanged. Mode 1 interleaves
        /// with stride 5. Mode 3 uses the grid tour. Any other mode shuffles with Fisher–Yates,
        /// using the seed, or a fixed constant when the seed is 0.
        /// </summary>
        private static List<Pnt> OrderDots(List<Pnt> dots, int mode, uint seed, double minSpacing, CancellationToken cancellationToken)
        {
            if (dots == null || dots.Count < 3 || mode == 0) return dots;
            if (mode == 1)
            {
                var interleaved = new List<Pnt>(dots.Count);
                // Example with 12 dots: the order is 0,5,10, then 1,6,11, then 2,7, then 3,8, then
                // 4,9.
                for (int start = 0; start < 5; start++)
                {
                    for (int i = start; i < dots.Count; i += 5)
                    {
                        if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                        interleaved.Add(dots[i]);
                    }
                }
                return interleaved;
            }
            if (mode == 3) return OrderDotsOptimized(dots, minSpacing, cancellationToken);

            // The shuffle works on a copy, so the caller's list keeps its order.
            var shuffled = new List<Pnt>(dots);
            uint rng = seed == 0 ? 625341585u : seed;
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                // NextRand is below 1, so j falls in [0, i]. The clamp on the next line keeps that
                // bound whatever the floating rounding.
                int j = (int)(NextRand(ref rng) * (i + 1));
                if (j > i) j = i;
                (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
            }
            return shuffled;
        }

        /// <summary>
        /// Bins the dots into square cells of half minSpacing and orders the cells into a tour. It
        /// then repeatedly takes one point from each cell in four interleaved lanes of that tour,
        /// so consecutive marks come from cells four tour steps apart. Within a cell, points leave
        /// in input order. The output holds exactly the input points.
        /// </summary>
        private static List<Pnt> OrderDotsOptimized(List<Pnt> dots, double minSpacing, CancellationToken cancellationToken)
        {
            int count = dots.Count;
            if (count < 3) return dots;
            double cell = Math.Max(1e-6, minSpacing * 0.5);
            // The buckets list keeps the cells in the order they were first seen. The dictionary
            // finds a cell by its packed key.
            var grid = new Dictionary<long, DotCellBucket>(Math.Min(count, 65536));
            var buckets = new List<DotCellBucket>();
            for (int i = 0; i < count; i++)
            {
                if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                int gx = (int)Math.Floor(dots[i].X / cell);
                int gy = (int)Math.Floor(dots[i].Y / cell);
                long key = DotCellKey(gx, gy);
                if (!grid.TryGetValue(key, out var bucket))
                {
                    bucket = new DotCellBucket(gx, gy);
                    grid.Add(key, bucket);
                    buckets.Add(bucket);
                }
                bucket.Points.Add(dots[i]);
            }

            var tour = BuildDotCellTour(grid, buckets, cancellationToken);
            var result = new List<Pnt>(count);
            bool forward = true;
            while (tour.Count > 0)
            {
                for (int lane = 0; lane < 4 && lane < tour.Count; lane++)
                {
                    // last is the largest tour index that is ≤ Count − 1 and has the lane's
                    // residue mod 4. Example: Count = 10 and lane = 1 give 1 + 2 * 4 = 9, and lane
                    // = 3 gives 3 + 1 * 4 = 7.
                    int last = lane + (tour.Count - 1 - lane) / 4 * 4;
                    if (forward)
                    {
                        for (int i = lane; i <= last; i += 4) TakeNext(tour[i]);
                    }
                    else
                    {
                        for (int i = last; i >= lane; i -= 4) TakeNext(tour[i]);
                    }
                    // The direction flips after every lane, not after every pass. It carries over
                    // between passes, so the walk snakes back and forth.
                    forward = !forward;
                }
                // Every pass takes at least one point from each remaining cell, and exhausted
                // cells are removed here, so the loop always ends.
                tour.RemoveAll(bucket => bucket.Next >= bucket.Points.Count);
            }
            return result;

            // Reads the cell's next point and advances its cursor. Cells are removed by the caller
            // once the cursor passes the end.
            void TakeNext(DotCellBucket bucket)
            {
                if ((result.Count & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                result.Add(bucket.Points[bucket.Next++]);
            }
        }

        /// <summary>
        /// Sorts the cells along a Hilbert curve laid over their bounding box. It then walks
        /// greedily from the first cell to the nearest unvisited cell within 8 rings. When none is
        /// that close, it jumps to the earliest unvisited cell in Hilbert order. It sets Visited on
        /// the buckets and assumes at least one bucket exists.
        /// </summary>
        private static List<DotCellBucket> BuildDotCellTour(Dictionary<long, DotCellBucket> grid, List<DotCellBucket> buckets, CancellationToken cancellationToken)
        {
            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;
            foreach (var bucket in buckets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                minX = Math.Min(minX, bucket.Gx);
                maxX = Math.Max(maxX, bucket.Gx);
                minY = Math.Min(minY, bucket.Gy);
                maxY = Math.Max(maxY, bucket.Gy);
            }

            // The Hilbert grid must be square with a power-of-two side. side grows to the smallest
            // power of two that covers the larger extent, capped at 2^30.
            long extent = Math.Max((long)maxX - minX, (long)maxY - minY) + 1;
            int side = 1;
            while (side < extent && side < 1 << 30) side <<= 1;

            var ordered = buckets.ToArray();
            var keys = new long[ordered.Length];
            for (int i = 0; i < ordered.Length; i++)
            {
                if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                keys[i] = HilbertIndex(side, ordered[i].Gx - minX, ordered[i].Gy - minY);
            }
            // Sorts the keys and the cells together, so ordered ends up in Hilbert order.
            Array.Sort(keys, ordered);

            var tour = new List<DotCellBucket>(ordered.Length);
            int nextUnvisited = 0;
            var current = ordered[0];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                current.Visited = true;
                tour.Add(current);
                if (tour.Count == ordered.Length) break;

                DotCellBucket best = null;
                long bestDist = long.MaxValue;
                for (int ring = 1; ring <= 8; ring++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // On the ring's left and right columns every dy is visited. On the inner
                        // columns, a step of 2 * ring jumps from −ring straight to +ring, so only
                        // the ring's perimeter is scanned.
                        int stepY = dx == -ring || dx == ring ? 1 : 2 * ring;
                        for (int dy = -ring; dy <= ring; dy += stepY)
                        {
                            if (grid.TryGetValue(DotCellKey(current.Gx + dx, current.Gy + dy), out var candidate) && !candidate.Visited)
                            {
                                long dist = (long)dx * dx + (long)dy * dy;
                                if (dist < bestDist)
                                {
                                    best = candidate;
                                    bestDist = dist;
                                }
                            }
                        }
                    }
                    // The search stops at the first ring whose best squared distance is at most
                    // ring². Example: a diagonal neighbour at distance 2 found in ring 1 does not
                    // stop it, but ring 2 accepts it, since 2 ≤ 4, unless ring 2 holds something
                    // closer.
                    if (best != null && bestDist <= (long)ring * ring) break;
                }

                // nextUnvisited only moves forward, because a visited cell is never reset, so
                // these fallback scans stay linear overall.
                if (best == null)
                {
                    while (ordered[nextUnvisited].Visited) nextUnvisited++;
                    best = ordered[nextUnvisited];
                }
                current = best;
            }
            return tour;
        }

        /// <summary>
        /// gx fills the high 32 bits and gy the low 32 bits. The uint cast stops a negative gy from
        /// sign-extending over gx. Example: gx = 1 and gy = −1 give 0x1_FFFFFFFF.
        /// </summary>
        private static long DotCellKey(int gx, int gy)
        {
            return ((long)gx << 32) ^ (uint)gy;
        }

        /// <summary>
        /// Converts a cell (x, y) inside a side-by-side grid to its distance along a Hilbert curve.
        /// At each level it adds s² times the quadrant number, then rotates or reflects the
        /// coordinates into that quadrant's frame. Example with side = 2: (0,0) gives 0, (0,1)
        /// gives 1, (1,1) gives 2 and (1,0) gives 3.
        /// </summary>
        private static long HilbertIndex(int side, int x, int y)
        {
            long index = 0;
            for (int s = side / 2; s > 0; s /= 2)
            {
                int rx = (x & s) != 0 ? 1 : 0;
                int ry = (y & s) != 0 ? 1 : 0;
                index += (long)s * s * ((3 * rx) ^ ry);
                if (ry == 0)
                {
                    if (rx == 1)
                    {
                        x = side - 1 - x;
                        y = side - 1 - y;
                    }
                    (x, y) = (y, x);
                }
            }
            return index;
        }

        /// <summary>
        /// Places dots evenly along the segment, including both ends. The count of intervals is
        /// floor(len / pitch) with a minimum of 1, so the real spacing is at least pitch. Example:
        /// len 10 and pitch 3 give 3 intervals of about 3.33, so 4 dots. A zero-length segment adds
        /// a single dot. All dots get Z = 0.
        /// </summary>
        private static void SampleDots(Seg s, double pitch, List<Pnt> dots, CancellationToken cancellationToken)
        {
            double dx = s.Bx - s.Ax;
            double dy = s.By - s.Ay;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                dots.Add(new Pnt(s.Ax, s.Ay, 0));
                return;
            }
            int steps = Math.Max(1, (int)Math.Floor(len / pitch));
            for (int i = 0; i <= steps; i++)
            {
                if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                double d = (double)i / steps * len;
                if (d > len + 1e-9) break;
                dots.Add(new Pnt(s.Ax + dx * d / len, s.Ay + dy * d / len, 0));
            }
        }

        /// <summary>
        /// Builds an open two-point track at Z = 0 carrying the given speed and fill style.
        /// </summary>
        private static LaserTrack Track(double ax, double ay, double bx, double by, double speed, HatchStyle fillStyle = HatchStyle.None)
        {
            return new LaserTrack
            {
                IsClosed = false,
                MarkSpeed = speed,
                FillStyle = fillStyle,
                Points = new List<Pnt> { new Pnt(ax, ay, 0), new Pnt(bx, by, 0) }
            };
        }

        /// <summary>
        /// Builds an open polyline track at Z = 0. Its fill style is left at the track's default.
        /// </summary>
        private static LaserTrack TrackPoly(List<double[]> pts, double speed)
        {
            var points = new List<Pnt>(pts.Count);
            foreach (var p in pts) points.Add(new Pnt(p[0], p[1], 0));
            return new LaserTrack { IsClosed = false, MarkSpeed = speed, Points = points };
        }

        /// <summary>
        /// Splits each piece of the polyline so that no step exceeds maxSpacing, ending each piece
        /// exactly at its end point. Zero-length pieces are skipped. Fewer than two points returns
        /// the input, or an empty list for null. When every piece is degenerate, a single copy of
        /// the first point is returned.
        /// </summary>
        private static List<double[]> DensifyPolyline(List<double[]> points, double maxSpacing)
        {
            if (points == null || points.Count < 2) return points ?? new List<double[]>();
            maxSpacing = Math.Max(RepairSeamWidthSquared, maxSpacing);

            double total = 0;
            int segCount = 0;
            for (int i = 1; i < points.Count; i++)
            {
                double dx = points[i][0] - points[i - 1][0];
                double dy = points[i][1] - points[i - 1][1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-12) continue;
                total += len;
                segCount++;
            }
            if (segCount == 0) return new List<double[]> { new[] { points[0][0], points[0][1] } };

            // For inputs under a million points, the spacing is raised so the output stays near
            // one million points. Example: a total of 2000 with 999 pieces gives a budget of
            // 999000, so the spacing becomes at least about 0.002.
            if (points.Count < 1000000)
            {
                int budget = Math.Max(1, 1000000 - segCount - 1);
                maxSpacing = Math.Max(maxSpacing, total / budget);
            }

            var result = new List<double[]>(Math.Max(points.Count, segCount + 1)) { new[] { points[0][0], points[0][1] } };
            for (int i = 1; i < points.Count; i++)
            {
                double x0 = points[i - 1][0];
                double y0 = points[i - 1][1];
                double x1 = points[i][0];
                double y1 = points[i][1];
                double dx = x1 - x0;
                double dy = y1 - y0;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-12) continue;
                int n = Math.Max(1, (int)Math.Ceiling(len / maxSpacing));
                for (int j = 1; j <= n; j++)
                {
                    double t = (double)j / n;
                    result.Add(new[] { x0 + dx * t, y0 + dy * t });
                }
            }
            return result;
        }

        /// <summary>
        /// Concentric fills go to PreciseHatchAlgorithm with an outline margin of half the spot
        /// size. Every other pattern is a scanline hatch, with a second pass turned 90° for Cross.
        /// Unidirectional turns off the serpentine. Hatch spans are trimmed by half the spot size
        /// at each end.
        /// </summary>
        private static void AddFill(ReliefLayer layer, List<Seg> region, ReliefSliceOptions o, double ang)
        {
            if (o.FillPattern == ReliefFillPattern.Concentric)
            {
                var loops = StitchLoops(region, 1e-6).ConvertAll(loop => loop.ConvertAll(p => new Pnt2d(p[0], p[1])).ToArray());
                var config = new EngravingConfig
                {
                    IsFillEnabled = true,
                    Style = HatchStyle.Concentric,
                    HatchSpacing = o.HatchMm,
                    OutlineMargin = Math.Max(0, o.SpotSizeMm * 0.5)
                };
                // Flat holds four numbers per segment, start X, start Y, end X and end Y, so it is
                // read in steps of 4.
                double[] flat = PreciseHatchAlgorithm.GenerateSegments(loops, config, Clipper2Lib.FillRule.EvenOdd).Flat;
                for (int i = 0; i < flat.Length; i += 4)
                    layer.Tracks.Add(Track(flat[i], flat[i + 1], flat[i + 2], flat[i + 3], o.MarkSpeed, HatchStyle.Concentric));
                return;
            }

            bool bidir = o.FillPattern != ReliefFillPattern.Unidirectional;
            var segs = ScanlineFill(region, o.HatchMm, ang, bidir);
            if (o.FillPattern == ReliefFillPattern.Cross)
                segs.AddRange(ScanlineFill(region, o.HatchMm, ang + 90, bidir));
            segs = ShrinkSegs(segs, o.SpotSizeMm * 0.5);
            foreach (var sg in segs)
                layer.Tracks.Add(Track(sg.Ax, sg.Ay, sg.Bx, sg.By, o.MarkSpeed, HatchStyle.ParallelNoConnect));
        }

        /// <summary>
        /// When autoConnectMm is positive, segments whose ends lie within that distance are
        /// stitched into polyline tracks. Otherwise each segment becomes its own two-point track.
        /// </summary>
        private static void AddContour(ReliefLayer layer, List<Seg> segs, double speed, double autoConnectMm)
        {
            if (autoConnectMm > 0)
            {
                foreach (var loop in StitchLoops(segs, autoConnectMm))
                    layer.Tracks.Add(TrackPoly(loop, speed));
            }
            else
            {
                foreach (var sg in segs)
                    layer.Tracks.Add(Track(sg.Ax, sg.Ay, sg.Bx, sg.By, speed, HatchStyle.None));
            }
        }

        /// <summary>
        /// Does nothing unless cleaning every N layers is enabled. It stores a callback that later
        /// appends cleaning tracks to a merged layer. Only those new tracks are shifted by the
        /// offset, so the region and stock must be given in coordinates before that offset. Points
        /// are replaced in place in each track's list.
        /// </summary>
        private static void DeferPlaneCleaning(ReliefLayer layer, List<Seg> region, List<Seg> stock, ReliefSliceOptions options, double scale, double offsetX, double offsetY)
        {
            if (options.CleaningEveryNLayers <= 0) return;
            layer.AppendCleaning = merged =>
            {
                int first = merged.Tracks.Count;
                AddCleaning(merged, region, stock, options, scale);
                for (int i = first; i < merged.Tracks.Count; i++)
                {
                    var pts = merged.Tracks[i].Points;
                    for (int j = 0; j < pts.Count; j++)
                    {
                        var p = pts[j];
                        pts[j] = new Pnt(p.X + offsetX, p.Y + offsetY, p.Z);
                    }
                }
            };
        }

        /// <summary>
        /// Chooses the region to clean. With auto size, it uses the whole-area region when
        /// requested and not empty, otherwise the processed region. With a fixed radius, it uses a
        /// square or a 64-chord circle centred at the origin, scaled by s. Failing both, it uses
        /// the processed region. Hatch and optional contour follow, and every track added here is
        /// flagged as cleaning.
        /// </summary>
        private static void AddCleaning(ReliefLayer layer, List<Seg> processedRegion, List<Seg> wholeAreaRegion, ReliefSliceOptions o, double s)
        {
            int first = layer.Tracks.Count;
            List<Seg> region;
            if (o.CleaningAutoSize && o.CleaningWholeArea && wholeAreaRegion != null && wholeAreaRegion.Count > 0)
            {
                region = wholeAreaRegion;
            }
            else if (o.CleaningAutoSize)
            {
                region = processedRegion;
            }
            else if (o.CleaningRadiusMm > 1e-9)
            {
                region = new List<Seg>();
                double r = o.CleaningRadiusMm * s;
                if (o.CleaningShape == ReliefFrameShape.Square)
                {
                    region.Add(new Seg(-r, -r, r, -r));
                    region.Add(new Seg(r, -r, r, r));
                    region.Add(new Seg(r, r, -r, r));
                    region.Add(new Seg(-r, r, -r, -r));
                }
                else
                {
                    double px = r, py = 0;
                    for (int i = 1; i <= 64; i++)
                    {
                        double t = 2 * Math.PI * i / 64.0;
                        double nx = r * Math.Cos(t);
                        double ny = r * Math.Sin(t);
                        region.Add(new Seg(px, py, nx, ny));
                        px = nx;
                        py = ny;
                    }
                }
            }
            else
            {
                region = processedRegion;
            }

            // A fixed-size shape with a Custom frame is cut down to its overlap with the
            // whole-area region. That call yields null when either input has an open loop, and
            // then nothing is added.
            if (!o.CleaningAutoSize && o.CleaningRadiusMm > 1e-9 && o.FrameShape == ReliefFrameShape.Custom && wholeAreaRegion != null)
                region = ReliefRemovalBoundary(wholeAreaRegion, region, true);
            if (region == null || region.Count == 0) return;

            // An explicit cleaning spacing wins. Otherwise the normal hatch spacing is used,
            // floored at RepairSeamWidthSquared.
            double spacing = o.CleaningHatchMm > 1e-9 ? o.CleaningHatchMm : Math.Max(RepairSeamWidthSquared, o.HatchMm);
            // Cleaning always hatches as a serpentine, whatever fill pattern is set.
            foreach (var sg in ShrinkSegs(ScanlineFill(region, spacing, o.CleaningAngleDeg, true), o.SpotSizeMm * 0.5))
                layer.Tracks.Add(Track(sg.Ax, sg.Ay, sg.Bx, sg.By, o.MarkSpeed, HatchStyle.ParallelNoConnect));
            if (o.CleaningContourEnabled)
                AddContour(layer, region, o.MarkSpeed, o.AutoConnectMm);
            // The flag also covers the contour tracks added just above, since the range starts at
            // the count taken on entry.
            for (int i = first; i < layer.Tracks.Count; i++)
                layer.Tracks[i].IsCleaning = true;
        }

        /// <summary>
        /// Returns frame minus model, or their intersection, under EvenOdd in scaled integer
        /// coordinates. Returns null when either input has an open loop, unless
        /// allowOpenSourceSynthesis lets an open model chain be closed from its last point back
        /// to its first.
        /// </summary>
        private static List<Seg> ReliefRemovalBoundary(List<Seg> frame, List<Seg> model, bool intersect = false,
            bool allowOpenSourceSynthesis = false)
        {
            // Stitches the segments into loops and scales each vertex by FootprintCoordinateScale,
            // rounding to integer Clipper points. It returns null as soon as a loop fails the
            // closure check without synthesis.
            Clipper2Lib.Paths64 Paths(List<Seg> segments, bool synthesize)
            {
                var paths = new Clipper2Lib.Paths64();
                foreach (var loop in StitchLoops(segments, 1e-6))
                {
                    double[] head = loop[0];
                    double[] tail = loop[loop.Count - 1];
                    // One loop that fails to close within 1e-6 voids the whole result, unless
                    // synthesis closes it.
                    bool open = Math.Abs(head[0] - tail[0]) > 1e-6 || Math.Abs(head[1] - tail[1]) > 1e-6;
                    if (open && !synthesize) return null;
                    // A closed loop repeats its first point last, and that repeat is dropped
                    // because Clipper paths are closed implicitly. An open chain keeps every
                    // point. Fewer than three distinct vertices give no path.
                    int count = open ? loop.Count : loop.Count - 1;
                    if (count < 3) continue;
                    var path = new Clipper2Lib.Path64(count);
                    for (int i = 0; i < count; i++)
                        path.Add(new Clipper2Lib.Point64(Math.Round(loop[i][0] * FootprintCoordinateScale), Math.Round(loop[i][1] * FootprintCoordinateScale)));
                    paths.Add(path);
                }
                return paths;
            }

            // The frame is never synthesized, so an open frame loop always voids the result.
            var framePaths = Paths(frame, false);
            var modelPaths = Paths(model, allowOpenSourceSynthesis);
            if (framePaths is null || modelPaths is null) return null;

            var clipped = intersect
                ? Clipper2Lib.Clipper.Intersect(framePaths, modelPaths, Clipper2Lib.FillRule.EvenOdd)
                : Clipper2Lib.Clipper.Difference(framePaths, modelPaths, Clipper2Lib.FillRule.EvenOdd);
            var result = new List<Seg>();
            // Each output path is converted back to a closed ring of segments. The modulo joins
            // the last vertex to the first, and dividing by the scale undoes the integer
            // conversion.
            foreach (var path in clipped)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    var a = path[i];
                    var b = path[(i + 1) % path.Count];
                    result.Add(new Seg(a.X / FootprintCoordinateScale, a.Y / FootprintCoordinateScale, b.X / FootprintCoordinateScale, b.Y / FootprintCoordinateScale));
                }
            }
            return result;
        }
    }
}

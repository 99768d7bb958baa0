/*
 * Orders laser tracks into a cutting sequence that keeps the jumps between them short. Open tracks
 * may be entered from whichever end is nearer, and a reversed copy is emitted when the far end is
 * chosen. OptimizeLayerByLayer groups tracks by the Z of their first point and visits the layers
 * from high to low or from low to high. It runs Optimize on each layer, starting from where the
 * previous layer ended. Optimize builds a greedy nearest-neighbour chain, using a plain scan over
 * all remaining tracks below 200 tracks and a uniform XY bucket grid with ring search from 200 up.
 */
using TELVIBEX.Occt;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Holds no state: every entry point is static and keeps its working data in locals, so calls
    /// share nothing.
    /// </summary>
    public class PathOptimizer
    {
        /// <summary>
        /// The Z difference is multiplied before squaring, so 1 unit of Z costs as much as 3 units
        /// of X or Y; for example dz = 1 contributes 9, while dx = 1 contributes 1.
        /// </summary>
        private const double Z_AXIS_WEIGHT = 3.0; // Z 向距离权重

        // ─────────────────────────────────────────────────────
        // 逐层排序入口
        // 将轨迹按 Z 分层, 每层内再做最近邻 TSP 排序;
        // 逐层排序保证层与层之间的扫描顺序稳定, 减少跨层空跳次数。
        // originalTracks : 原始轨迹列表
        // startPoint     : 排序链起点
        // topToBottom    : true=从高层开始; false=从低层开始
        // ─────────────────────────────────────────────────────
        public static List<LaserTrack> OptimizeLayerByLayer(
            List<LaserTrack> originalTracks, Pnt startPoint, bool topToBottom = true)
        {
            // Null and empty input both return a new empty list rather than null.
            if (originalTracks == null || originalTracks.Count == 0)
                return new List<LaserTrack>();

            // 按 Z 分层（保留 3 位小数，容忍浮点毛刺）
            var layers = originalTracks.GroupBy(t =>
                t.Points.Count > 0 ? Math.Round(t.Points[0].Z, 3) : 0.0);

            // Layers are keyed by the first point's Z rounded to 3 decimals, so Z values of 5.0004
            // and 4.9996 share layer 5.0. Tracks without points all land in layer 0.0.
            var orderedLayers = topToBottom
                ? layers.OrderByDescending(g => g.Key)
                : layers.OrderBy(g => g.Key);

            var finalResult = new List<LaserTrack>(originalTracks.Count);
            // The chain position carries across layers, so each layer's first track is the one
            // nearest to where the previous layer's last track ended.
            var currentPos = startPoint;

            foreach (var layer in orderedLayers)
            {
                // 每层内独立做排序优化（少于 200 条时走 brute-force）
                var layerOpt = Optimize(layer.ToList(), currentPos);

                finalResult.AddRange(layerOpt);

                // 用本层最末颗轨迹终点作为下层排序起点
                if (layerOpt.Count > 0)
                {
                    // If the layer's last track has no points, currentPos keeps its earlier value.
                    var last = layerOpt.Last();
                    if (last.Points.Count > 0)
                        currentPos = last.Points.Last();
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Starting at startPoint, repeatedly takes the unvisited track whose entry point is
        /// closest, then continues from that track's last point. Closed tracks are entered only at
        /// Points[0]. Open tracks may also be entered at their last point, in which case a reversed
        /// copy is added. Below 200 tracks this delegates to the exhaustive scan; otherwise it
        /// buckets the track endpoints into a grid.
        /// </summary>
        public static List<LaserTrack> Optimize(List<LaserTrack> originalTracks, Pnt startPoint) {
             if (originalTracks == null || originalTracks.Count == 0) return new List<LaserTrack>();
            int n = originalTracks.Count;

            if (n < 200) {
                return OptimizeBruteForce(originalTracks, startPoint);
            }

            var result = new List<LaserTrack>(n);

            // Bounding box in XY over every candidate entry point: each track's start and, for
            // open tracks, its end. Tracks without points add nothing.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++) {
                var track = originalTracks[i];
                if (track.Points.Count == 0) continue;
                var start = track.Points[0];
                if (start.X < minX) minX = start.X; if (start.X > maxX) maxX = start.X;
                if (start.Y < minY) minY = start.Y; if (start.Y > maxY) maxY = start.Y;

                if (!track.IsClosed) {
                    var end = track.Points[track.Points.Count - 1];
                    if (end.X < minX) minX = end.X; if (end.X > maxX) maxX = end.X;
                    if (end.Y < minY) minY = end.Y; if (end.Y > maxY) maxY = end.Y;
                }
            }

            // Pads the box so that edge points map inside the grid. After the shift, width is the
            // X span plus 3; for example, an X span of 199 gives a width of 202.
            minX -= 1.0; minY -= 1.0;
            double width = maxX - minX + 2.0; 
            double height = maxY - minY + 2.0;

            // Aims for about five tracks per cell and splits the cells between X and Y by aspect
            // ratio. Example: n = 1000 gives 200 cells. Width 202 and height 102 give an aspect of
            // about 1.98, so gridW = (int)sqrt(396) = 19 and gridH = (int)sqrt(101) = 10.
            int targetCells = n / 5; 
            if (targetCells < 1) targetCells = 1;

            double aspect = height > 0 ? width / height : 1.0;
            int gridW = (int)Math.Sqrt(targetCells * aspect);
            int gridH = (int)Math.Sqrt(targetCells / aspect);
            if (gridW < 1) gridW = 1;
            if (gridH < 1) gridH = 1;

            double stepX = width / gridW;
            double stepY = height / gridH;

            // Each bucket holds the head index of a singly linked list for its cell, with -1
            // meaning empty. nextEntry links the entries and entryTrackIndex names each entry's
            // track.
            int[] buckets = new int[gridW * gridH];
            for (int i = 0; i < buckets.Length; i++) buckets[i] = -1;

            // Each track adds at most two entries (its start, plus its end when open), so n * 2
            // slots hold them all.
            int capacity = n * 2; 
            int[] nextEntry = new int[capacity];
            int[] entryTrackIndex = new int[capacity];
            int entryCount = 0;

            // Maps a point to its cell, clamping to the grid edge, and pushes a new entry at the
            // front of that cell's list. Cells are row-major: cell (gx, gy) sits at gy * gridW +
            // gx.
            void AddToBucket(Pnt p, int trackIdx) {
                if (entryCount >= capacity) return;
                int gx = (int)((p.X - minX) / stepX);
                int gy = (int)((p.Y - minY) / stepY);
                if (gx < 0) gx = 0; if (gx >= gridW) gx = gridW - 1;
                if (gy < 0) gy = 0; if (gy >= gridH) gy = gridH - 1;

                int cellIdx = gy * gridW + gx;
                nextEntry[entryCount] = buckets[cellIdx];
                entryTrackIndex[entryCount] = trackIdx;
                buckets[cellIdx] = entryCount;
                entryCount++;
            }

            // Tracks without points get no entry, so the ring search never picks them; they are
            // added later by the fallback branch.
            for (int i = 0; i < n; i++) {
                var track = originalTracks[i];
                if (track.Points.Count == 0) continue;
                AddToBucket(track.Points[0], i);
                if (!track.IsClosed) {
                    AddToBucket(track.Points[track.Points.Count - 1], i);
                }
            }

            // visited is indexed by track position, not by entry, so once an open track is chosen,
            // both of its endpoint entries are skipped.
            var visited = new System.Collections.BitArray(n);
            int visitedCount = 0;
            var currentPos = startPoint;

            while (visitedCount < n) {
                int bestTrackIdx = -1;
                double minDistSq = double.MaxValue;
                bool reverse = false;

                // The search starts from the current position's cell, clamped, so a position
                // outside the box searches from the nearest edge cell.
                int cx = (int)((currentPos.X - minX) / stepX);
                int cy = (int)((currentPos.Y - minY) / stepY);
                if (cx < 0) cx = 0; else if (cx >= gridW) cx = gridW - 1;
                if (cy < 0) cy = 0; else if (cy >= gridH) cy = gridH - 1;

                int maxRadius = Math.Max(gridW, gridH);
                bool found = false;

                // Scans square rings of cells outward, where r = 0 is the start cell itself. Once
                // any candidate is found, the search finishes that ring and continues at most
                // through ring 2, then stops. Farther rings are not compared.
                for (int r = 0; r <= maxRadius; r++) {
                    if (found && r > 2) {
                        break;
                    }

                    int startX = Math.Max(0, cx - r);
                    int endX = Math.Min(gridW - 1, cx + r);
                    int startY = Math.Max(0, cy - r);
                    int endY = Math.Min(gridH - 1, cy + r);

                    for (int ix = startX; ix <= endX; ix++) {
                        for (int iy = startY; iy <= endY; iy++) {
                            // Skips cells strictly inside the square, since the inner rings were
                            // already scanned; only the border of the (2r+1)-wide square is
                            // visited.
                            if (r > 0 && ix > cx - r && ix < cx + r && iy > cy - r && iy < cy + r) continue;

                            int bIdx = iy * gridW + ix;
                            int eIdx = buckets[bIdx];
                            while (eIdx != -1) {
                                int tIdx = entryTrackIndex[eIdx];
                                if (!visited[tIdx]) {
                                    var track = originalTracks[tIdx];
                                    
                                    // Squared distances order the candidates the same way true
                                    // distances would. Strict < keeps the first candidate met when
                                    // two are tied.
                                    double d1 = DistSq(currentPos, track.Points[0]);
                                    if (d1 < minDistSq) { minDistSq = d1; bestTrackIdx = tIdx; reverse = false; found = true; }

                                    if (!track.IsClosed) {
                                        double d2 = DistSq(currentPos, track.Points[track.Points.Count - 1]);
                                        if (d2 < minDistSq) { minDistSq = d2; bestTrackIdx = tIdx; reverse = true; found = true; }
                                    }
                                }
                                eIdx = nextEntry[eIdx];
                            }
                        }
                    }
                    if (found && r > 1) break; 
                }

                // bestTrackIdx stays -1 only when no unvisited track has an entry, which happens
                // when all the remaining tracks have no points.
                if (bestTrackIdx != -1) {
                    visited[bestTrackIdx] = true;
                    visitedCount++;
                    var track = originalTracks[bestTrackIdx];

                    if (reverse)
                    {
                        // The copy gets its own point list, so reversing it leaves the caller's
                        // track in its original order. Timing is copied before the points are
                        // reversed.
                        var revTrack = new LaserTrack
                        {
                            IsClosed = track.IsClosed,
                            Points = new List<Pnt>(track.Points)
                        };
                        revTrack.CopyTimingFrom(track);
                        revTrack.Points.Reverse();
                        result.Add(revTrack);
                        currentPos = revTrack.Points.Last();
                    }
                    else
                    {
                        result.Add(track);
                        currentPos = track.Points.Last();
                    }
                } else {
                    // The fallback adds the first unvisited track in input order, so tracks
                    // without points end up at the tail in their original order and leave
                    // currentPos unchanged.
                    int idx = -1;
                    for (int i = 0; i < n; i++) {
                        if (!visited[i]) { idx = i; break; }
                    }
                    if (idx == -1) break;
                    visited[idx] = true;
                    visitedCount++;
                    result.Add(originalTracks[idx]);
                    if (originalTracks[idx].Points.Count > 0)
                        currentPos = originalTracks[idx].Points.Last();
                }
            }
            return result;
        }

        /// <summary>
        /// Squared weighted distance; it ranks points in the same order as
        /// CalculateWeightedDistance, because sqrt is monotonic.
        /// </summary>
        private static double DistSq(Pnt p1, Pnt p2) {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            double dz = (p1.Z - p2.Z) * Z_AXIS_WEIGHT;
            return dx*dx + dy*dy + dz*dz;
        }

        /// <summary>
        /// Each step measures every remaining track, so the work grows with the square of the track
        /// count. Because the pool is a set, the same track object listed twice is placed only
        /// once.
        /// </summary>
        private static List<LaserTrack> OptimizeBruteForce(List<LaserTrack> originalTracks, Pnt startPoint) {
             var result = new List<LaserTrack>(originalTracks.Count);
            var pool = new HashSet<LaserTrack>(originalTracks);
            var currentPos = startPoint;

            while (pool.Count > 0) {
                LaserTrack bestTrack = null;
                double minDist = double.MaxValue;
                bool reverse = false;

                foreach (var track in pool) {
                    // Tracks without points are never chosen. Once only such tracks remain,
                    // bestTrack stays null and the loop ends, so these tracks are left out of the
                    // result.
                    if (track.Points.Count == 0) continue;
                    
                    var p1 = track.Points[0];
                    double d1 = CalculateWeightedDistance(currentPos, p1);
                    
                    if (d1 < minDist) {
                        minDist = d1;
                        bestTrack = track;
                        reverse = false;
                    }

                    if (!track.IsClosed) {
                        var p2 = track.Points[track.Points.Count - 1];
                        double d2 = CalculateWeightedDistance(currentPos, p2);
                        if (d2 < minDist) {
                            minDist = d2;
                            bestTrack = track;
                            reverse = true;
                        }
                    }
                }

                if (bestTrack == null) break;

                pool.Remove(bestTrack);

                // A reversed entry adds a copy with its points in reverse order. The original
                // object is then in neither the result nor the pool.
                if (reverse)
                {
                    var revTrack = new LaserTrack
                    {
                        IsClosed = bestTrack.IsClosed,
                        Points = new List<Pnt>(bestTrack.Points)
                    };
                    revTrack.CopyTimingFrom(bestTrack);
                    revTrack.Points.Reverse();
                    
                    result.Add(revTrack);
                    currentPos = revTrack.Points.Last();
                }
                else
                {
                    result.Add(bestTrack);
                    currentPos = bestTrack.Points.Last();
                }
            }

            return result;
        }

        /// <summary>
        /// True Euclidean distance, with the same Z weighting as DistSq.
        /// </summary>
        private static double CalculateWeightedDistance(Pnt p1, Pnt p2)
        {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            double dz = (p1.Z - p2.Z) * Z_AXIS_WEIGHT;
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // ─────────────────────────────────────────────────────────
        // 空间网格辅助类：用于快速最近邻查询
        // ─────────────────────────────────────────────────────────
        private class SpatialGrid
        {
            private readonly List<LaserTrack> _tracks;
            /// <summary>
            /// One list of track indices per cell, indexed [x, y]; a cell stays null until a point
            /// lands in it.
            /// </summary>
            private readonly List<int>[,] _buckets;
            private readonly double _minX, _minY, _stepX, _stepY;
            private readonly int _gridW, _gridH;

            /// <summary>
            /// Sized like the grid in Optimize, except that closed tracks' ends also widen the box
            /// and width is taken before the shift, so width is the X span plus 2.
            /// </summary>
            public SpatialGrid(List<LaserTrack> tracks)
            {
                _tracks = tracks;

                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;

                foreach (var t in tracks)
                {
                    if (t.Points.Count == 0) continue;
                    var start = t.Points[0];
                    var end   = t.Points[t.Points.Count - 1];
                    if (start.X < minX) minX = start.X; if (start.X > maxX) maxX = start.X;
                    if (start.Y < minY) minY = start.Y; if (start.Y > maxY) maxY = start.Y;
                    if (end.X   < minX) minX = end.X;   if (end.X   > maxX) maxX = end.X;
                    if (end.Y   < minY) minY = end.Y;   if (end.Y   > maxY) maxY = end.Y;
                }

                _minX = minX - 1.0; _minY = minY - 1.0;
                double width  = maxX - minX + 2.0;
                double height = maxY - minY + 2.0;

                int targetCells = tracks.Count / 5;
                if (targetCells < 1) targetCells = 1;

                // height is at least 2 here, so the division is always defined.
                double aspect = width / height;
                _gridW = (int)Math.Sqrt(targetCells * aspect); if (_gridW < 1) _gridW = 1;
                _gridH = (int)Math.Sqrt(targetCells / aspect); if (_gridH < 1) _gridH = 1;
                _stepX = width  / _gridW;
                _stepY = height / _gridH;

                _buckets = new List<int>[_gridW, _gridH];
                for (int i = 0; i < tracks.Count; i++)
                {
                    var t = tracks[i];
                    if (t.Points.Count == 0) continue;
                    AddToBucket(t.Points[0], i);
                    if (!t.IsClosed) AddToBucket(t.Points[t.Points.Count - 1], i);
                }
            }

            private void AddToBucket(Pnt p, int trackIndex)
            {
                int gx = (int)((p.X - _minX) / _stepX);
                int gy = (int)((p.Y - _minY) / _stepY);
                gx = Math.Clamp(gx, 0, _gridW - 1);
                gy = Math.Clamp(gy, 0, _gridH - 1);
                _buckets[gx, gy] ??= new List<int>();
                _buckets[gx, gy].Add(trackIndex);
            }

            /// <summary>找出离 pos 最近的未访问轨迹。返回 (trackIdx, reverse)；reverse=true 表示从终点切入。</summary>
            public (int bestIdx, bool reverse) FindNearest(Pnt pos, bool[] visited)
            {
                // visited is indexed like the track list. The method returns (-1, false) when no
                // unvisited track with points has an entry.
                int cx = Math.Clamp((int)((pos.X - _minX) / _stepX), 0, _gridW - 1);
                int cy = Math.Clamp((int)((pos.Y - _minY) / _stepY), 0, _gridH - 1);

                int bestIdx = -1;
                double bestDist = double.MaxValue;
                bool bestReverse = false;

                int maxRadius = Math.Max(_gridW, _gridH);
                for (int r = 0; r <= maxRadius; r++)
                {
                    bool ringFound = false;

                    int sx = Math.Max(0, cx - r), ex = Math.Min(_gridW - 1, cx + r);
                    int sy = Math.Max(0, cy - r), ey = Math.Min(_gridH - 1, cy + r);

                    for (int ix = sx; ix <= ex; ix++)
                    for (int iy = sy; iy <= ey; iy++)
                    {
                        if (r > 0 && ix > cx - r && ix < cx + r && iy > cy - r && iy < cy + r) continue; // 只扫外圈
                        var bucket = _buckets[ix, iy];
                        if (bucket == null) continue;
                        foreach (var tIdx in bucket)
                        {
                            if (visited[tIdx]) continue;
                            var track = _tracks[tIdx];
                            if (track.Points.Count == 0) continue;

                            double d1 = DistSq(pos, track.Points[0]);
                            if (d1 < bestDist) { bestDist = d1; bestIdx = tIdx; bestReverse = false; ringFound = true; }

                            if (!track.IsClosed)
                            {
                                double d2 = DistSq(pos, track.Points[track.Points.Count - 1]);
                                if (d2 < bestDist) { bestDist = d2; bestIdx = tIdx; bestReverse = true; ringFound = true; }
                            }
                        }
                    }

                    // The search stops only when a ring beyond 2 improves the best. If the best is
                    // found in rings 0 to 2 and never improved, the scan continues through every
                    // ring up to maxRadius.
                    if (bestIdx != -1 && ringFound && r > 2) break;
                }

                return (bestIdx, bestReverse);
            }

            private double DistSq(Pnt p1, Pnt p2)
            {
                double dx = p1.X - p2.X, dy = p1.Y - p2.Y, dz = (p1.Z - p2.Z) * Z_AXIS_WEIGHT;
                return dx * dx + dy * dy + dz * dz;
            }
        }
    }
}

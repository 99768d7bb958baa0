/*
 * Turns an OCCT shape, or ready-made integer paths, into concentric contour-parallel hatch
 * segments. DiscretizeShape walks faces or wires and turns each edge into a 2D polyline by
 * adaptive subdivision. The cached wrappers scale those polylines by Scale into Clipper Paths64
 * and remember them in two static weak-reference dictionaries keyed by a shape hash.
 * GenerateConcentricCore then simplifies and unions the paths, splits them into bounding-box
 * groups, and builds inward offset levels for each group, either by direct offsets or by
 * interpolating between keyframes. It emits each level's loops as segments in the order the
 * OffsetStrategy asks for. The static DisableConcentricInterpolation flag changes the keyframe
 * step and the level-generation route for every caller at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Clipper2Lib;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

/// <summary>
/// Clipper2 高性能轮廓偏移 + 增量缓存：生成同心圆填充路径。
/// </summary>
public static class ClipperHatchAlgorithm
{
    /// <summary>
    /// When true, GenerateConcentricCore uses a keyframe step of 1 and
    /// GenerateAllLevelsWithInterpolation skips its parallel batch, so every level comes from a
    /// real offset. Because the field is static and mutable, setting it affects all threads and all
    /// later calls.
    /// </summary>
    public static bool DisableConcentricInterpolation = false;

    /// <summary>Clipper 整数坐标的缩放系数。</summary>
    private const double Scale = 10000.0;

    /// <summary>缓存最大条目数（超过时先清理失效引用）。</summary>
    private const int MaxCacheSize = 1000;

    /// <summary>塌缩迭代上限，防止几何退化死循环。</summary>
    private const int MaxLevelsCap = 200000;

    /// <summary>
    /// Maps a ComputeShapeHash key to a weak reference to the contour list. A key is matched by
    /// hash alone, and the garbage collector may clear an entry's target at any time, which turns
    /// it into a dead entry.
    /// </summary>
    private static readonly ConcurrentDictionary<long, WeakReference<List<List<Pnt2d>>>> _discretizeCache
        = new ConcurrentDictionary<long, WeakReference<List<List<Pnt2d>>>>();

    /// <summary>
    /// Keeps Paths64 results separate from the contour cache. Its key also folds in the scale, so
    /// the same shape converted at two scales gets two entries.
    /// </summary>
    private static readonly ConcurrentDictionary<long, WeakReference<Paths64>> _paths64Cache
        = new ConcurrentDictionary<long, WeakReference<Paths64>>();

    // 估计层数不超过此阈值时，一次性并行计算全部 offset 层。
    private const int ParallelAllLevelsThreshold = 4096;

    /// <summary>
    /// An edge key that ignores direction, built from the edge's rounded, scaled XY endpoints.
    /// RebuildContoursFromEdges uses it to count how many times an edge occurs. Two different
    /// curves with the same endpoints, such as a line and an arc, produce the same key.
    /// </summary>
    private readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        private readonly long _x1, _y1, _x2, _y2;

        public EdgeKey(long x1, long y1, long x2, long y2)
        {
            // Stores the lexicographically smaller endpoint first, so (5,0)-(1,2) and (1,2)-(5,0)
            // both become (1,2)-(5,0) and compare equal.
            if (x1 > x2 || (x1 == x2 && y1 > y2))
            {
                _x1 = x2;
                _y1 = y2;
                _x2 = x1;
                _y2 = y1;
            }
            else
            {
                _x1 = x1;
                _y1 = y1;
                _x2 = x2;
                _y2 = y2;
            }
        }

        /// <summary>
        /// Combines the four coordinates in a long with wrapping arithmetic and keeps the low 32
        /// bits as the hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                long hash = 17;
                hash = hash * 31 + _x1;
                hash = hash * 31 + _y1;
                hash = hash * 31 + _x2;
                hash = hash * 31 + _y2;
                return (int)hash;
            }
        }

        public bool Equals(EdgeKey other) =>
            _x1 == other._x1 && _y1 == other._y1 && _x2 == other._x2 && _y2 == other._y2;

        public override bool Equals(object obj) =>
            obj is EdgeKey key && Equals(key);

        public static bool operator ==(EdgeKey left, EdgeKey right) =>
            left.Equals(right);

        public static bool operator !=(EdgeKey left, EdgeKey right) =>
            !left.Equals(right);
    }

    /// <summary>
    /// Evaluates the curve at its first and last parameters, whatever the edge orientation, and
    /// ignores Z.
    /// </summary>
    private static EdgeKey GetEdgeKeyStruct(TopoDS_Edge edge)
    {
        BRepAdaptor_Curve curve = new BRepAdaptor_Curve(edge);
        Pnt p1 = curve.Value(curve.FirstParameter());
        Pnt p2 = curve.Value(curve.LastParameter());

        // Rounds to the Scale grid, so 1.23456 becomes 12345.6 and then 12346. Endpoints closer
        // than about 0.00005 can therefore collapse into one key.
        long x1 = (long)Math.Round(p1.X * Scale);
        long y1 = (long)Math.Round(p1.Y * Scale);
        long x2 = (long)Math.Round(p2.X * Scale);
        long y2 = (long)Math.Round(p2.Y * Scale);

        return new EdgeKey(x1, y1, x2, y2);
    }

    /// <summary>
    /// Returns 0 for a null shape. Otherwise it mixes the TShape, Location, Orientation and
    /// deflection hashes with a sample of vertex coordinates, so the same geometry at a different
    /// deflection gets a different key.
    /// </summary>
    private static long ComputeShapeHash(TopoDS_Shape shape, double deflection)
    {
        if (shape == null) return 0;

        long hash = 17;
        unchecked
        {
            hash = hash * 31 + shape.TShape()?.GetHashCode() ?? 0;
            hash = hash * 31 + shape.Location()?.GetHashCode() ?? 0;
            hash = hash * 31 + shape.Orientation().GetHashCode();
            hash = hash * 31 + deflection.GetHashCode();

            // Samples at most 40 vertices, in explorer order, to keep the cost bounded on large
            // shapes. The sample count, capped at 40, is mixed in at the end.
            int cnt = 0;
            TopExp_Explorer exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_VERTEX);
            while (exp.More() && cnt < 40)
            {
                TopoDS_Vertex v = TopoDS.Vertex(exp.Current());
                Pnt p = BRep_Tool.Pnt(v);
                // Truncates each coordinate times 1e6 toward zero and XORs X with Y. Z takes no
                // part.
                hash = hash * 31 + (((long)(p.X * 1e6)) ^ ((long)(p.Y * 1e6)));
                cnt++;
                exp.Next();
            }
            // Mixes in how many vertices were sampled, so shapes that differ only in vertex count
            // below the cap get different keys.
            hash = hash * 31 + cnt;
        }

        return hash;
    }

    /// <summary>带缓存版本的 DiscretizeShape，基于弱引用 + 哈希键的自动内存管理。</summary>
    public static List<List<Pnt2d>> DiscretizeShapeCached(TopoDS_Shape shape, double deflection = 0.005, double angleTolerance = 0.1)
    {
        // The key does not include angleTolerance, so two calls that differ only in angle
        // tolerance share one entry.
        long shapeHash = ComputeShapeHash(shape, deflection);

        // On a hit, the same list instance is returned. Every caller shares that object, so
        // changing it changes what later cache hits see.
        if (_discretizeCache.TryGetValue(shapeHash, out WeakReference<List<List<Pnt2d>>> weakRef))
        {
            if (weakRef.TryGetTarget(out List<List<Pnt2d>> cachedResult))
            {
                return cachedResult;
            }
            // Drops the dead entry before recomputing, so the TryAdd below can store the fresh
            // result under the same key.
            _discretizeCache.TryRemove(shapeHash, out _);
        }

        List<List<Pnt2d>> result = DiscretizeShape(shape, deflection, angleTolerance);

        // Cleanup runs only when the count exceeds MaxCacheSize, and it removes only entries whose
        // targets were collected. Entries still alive stay, so the dictionary can stay above the
        // limit.
        if (_discretizeCache.Count > MaxCacheSize)
        {
            List<long> deadKeys = new List<long>();
            foreach (KeyValuePair<long, WeakReference<List<List<Pnt2d>>>> kvp in _discretizeCache)
            {
                if (!kvp.Value.TryGetTarget(out _))
                    deadKeys.Add(kvp.Key);
            }
            foreach (long key in deadKeys)
                _discretizeCache.TryRemove(key, out _);
        }

        // If another thread stored the same key in the meantime, TryAdd fails and this result is
        // returned but not cached.
        _discretizeCache.TryAdd(shapeHash, new WeakReference<List<List<Pnt2d>>>(result));
        return result;
    }

    /// <summary>带缓存版本的 DiscretizeShapeAsPaths64，基于弱引用 + 哈希键的自动内存管理。</summary>
    public static Paths64 DiscretizeShapeAsPaths64Cached(TopoDS_Shape shape, double scale, double deflection = 0.005, double angleTolerance = 0.1)
    {
        // Extends the shape hash with the scale and a fixed constant. Like the contour cache, it
        // ignores angleTolerance.
        long shapeHash = ComputeShapeHash(shape, deflection);
        shapeHash = shapeHash * 31 + scale.GetHashCode();
        shapeHash = shapeHash * 31 + 0x50617468; // "Path"

        if (_paths64Cache.TryGetValue(shapeHash, out WeakReference<Paths64> weakRef))
        {
            if (weakRef.TryGetTarget(out Paths64 cachedResult))
            {
                return cachedResult;
            }
            _paths64Cache.TryRemove(shapeHash, out _);
        }

        // Goes through the contour cache, so a miss here can still reuse discretized contours from
        // an earlier call with the same shape and deflection.
        List<List<Pnt2d>> contours = DiscretizeShapeCached(shape, deflection, angleTolerance);
        Paths64 result = new Paths64(contours.Count);
        foreach (List<Pnt2d> contour in contours)
        {
            Path64 path = new Path64(contour.Count);
            foreach (Pnt2d p in contour)
            {
                // Each contour keeps its explicit closing point, if it has one. Clipper treats a
                // polygon path as closed anyway.
                path.Add(new Point64(p.X * scale, p.Y * scale));
            }
            result.Add(path);
        }

        if (_paths64Cache.Count > MaxCacheSize)
        {
            List<long> deadKeys = new List<long>();
            foreach (KeyValuePair<long, WeakReference<Paths64>> kvp in _paths64Cache)
            {
                if (!kvp.Value.TryGetTarget(out _))
                    deadKeys.Add(kvp.Key);
            }
            foreach (long key in deadKeys)
                _paths64Cache.TryRemove(key, out _);
        }

        _paths64Cache.TryAdd(shapeHash, new WeakReference<Paths64>(result));
        return result;
    }

    /// <summary>从闭合轮廓点集直接构建归一化路径（去掉重复终点 + Union）。</summary>
    public static Paths64 ContoursToPaths64Normalized(IReadOnlyList<Pnt2d[]> contours, double scale)
    {
        // Uses even-odd filling, so a contour nested inside another becomes a hole whatever its
        // winding.
        return ContoursToPaths64Normalized(contours, scale, FillRule.EvenOdd);
    }

    /// <summary>从闭合轮廓点集直接构建归一化路径（去掉重复终点 + Union）。</summary>
    public static Paths64 ContoursToPaths64Normalized(IReadOnlyList<Pnt2d[]> contours, double scale, FillRule fillRule)
    {
        // Null or empty input gives an empty result without calling Clipper.
        if (contours == null || contours.Count == 0)
            return new Paths64();

        Paths64 result = new Paths64(contours.Count);
        foreach (Pnt2d[] pointsArray in contours)
        {
            // A contour must repeat its first point at the end, so the minimum is three distinct
            // points plus that repeat.
            if (pointsArray == null || pointsArray.Length < 4)
                continue;
            // Contours that are not explicitly closed to within 1e-9 are skipped entirely, not
            // closed here.
            if (pointsArray[0].Distance(pointsArray[pointsArray.Length - 1]) >= 1e-9)
                continue;

            // Drops the repeated closing point, because Clipper polygon paths are implicitly
            // closed.
            int len = pointsArray.Length - 1;
            Path64 path = new Path64(len);
            for (int i = 0; i < len; i++)
            {
                // The cast truncates toward zero: at scale 10000, 1.23459 becomes 12345.9 and then
                // 12345.
                path.Add(new Point64(
                    (long)(pointsArray[i].X * scale),
                    (long)(pointsArray[i].Y * scale)));
            }
            result.Add(path);
        }

        // The union resolves overlaps and self-intersections under the given fill rule. When
        // nothing survived the filters, the empty list is returned without calling Clipper.
        return result.Count > 0 ? Clipper.Union(result, fillRule) : result;
    }

    /// <summary>从预处理后的 Paths64 生成 concentric hatch 线段。</summary>
    public static List<(Pnt, Pnt)> GenerateConcentricFromPaths64(Paths64 subjectPaths, EngravingConfig config)
    {
        // Passes no shape, so discretization is skipped. Simplification, union and all later
        // stages still run on the given paths, which must already be in Scale units.
        return GenerateConcentricCore(null, subjectPaths, config);
    }

    /// <summary>生成同心圆填充扫描线。</summary>
    public static List<(Pnt, Pnt)> GenerateConcentric(TopoDS_Shape shape, EngravingConfig config)
    {
        // Passes no direct paths, so the shape is discretized at a tolerance derived from the
        // hatch spacing.
        return GenerateConcentricCore(shape, null, config);
    }

    /// <summary>
    /// Runs the pipeline: discretize, simplify large inputs, union overlapping paths, split into
    /// groups, build inset levels, then emit each loop as segments in strategy order. Returns an
    /// empty list when both sources are null or any stage leaves no paths.
    /// </summary>
    private static List<(Pnt, Pnt)> GenerateConcentricCore(TopoDS_Shape shape, Paths64 directPaths, EngravingConfig config)
    {
        List<(Pnt, Pnt)> resultLines = new List<(Pnt, Pnt)>();
        if (shape == null && directPaths == null) return resultLines;

        // P1: 只在调试器附加时启用计时开销（非调试器直接留空）
        bool isDiagEnabled = Debugger.IsAttached;
        long totalWatch = isDiagEnabled ? Stopwatch.GetTimestamp() : 0;

        // Linear tolerance 自适应
        double linearTolerance = Math.Min(
            Math.Max(((config.HatchSpacing < 0.001) ? 0.001 : config.HatchSpacing) * 0.25, 0.005),
            0.05);

        long discWatch = isDiagEnabled ? Stopwatch.GetTimestamp() : 0;
        // The deflection is the spacing (at least 0.001) times 0.25, clamped to [0.005, 0.05]. A
        // spacing of 0.1 gives 0.025, a spacing of 0.01 gives 0.005, and a spacing of 1 gives
        // 0.05. The angle tolerance is fixed at 0.1 radian.
        Paths64 subjectPaths = directPaths ?? DiscretizeShapeAsPaths64Cached(shape, Scale, linearTolerance, 0.1);
        _ = discWatch;
        // A shape with no discretizable contour yields no lines.
        if (subjectPaths.Count == 0) return resultLines;

        // L3: 总顶点数超过 256 时先简化再 Union
        {
            // Counts vertices over all paths to decide whether simplification is worth doing.
            int totalPts = 0;
            for (int i = 0; i < subjectPaths.Count; i++)
                totalPts += subjectPaths[i].Count;
            // The simplification tolerance is the deflection in Scale units, so 0.025 becomes 250.
            // Inputs with at most 256 vertices are left as they are.
            if (totalPts > 256)
            {
                double eps = linearTolerance * Scale;
                subjectPaths = Clipper.SimplifyPaths(subjectPaths, eps, isClosedPaths: true);
            }
        }

        // Simplification can collapse every path, so emptiness is checked again.
        if (subjectPaths.Count == 0) return resultLines;

        long unionWatch = isDiagEnabled ? Stopwatch.GetTimestamp() : 0;

        // P0: 仅当多条路径有包围盒重叠时才 Union
        if (subjectPaths.Count > 1 && HasOverlappingBounds(subjectPaths))
        {
            // Non-zero union merges paths whose boxes touch or overlap. Paths whose boxes are all
            // apart skip Clipper's union.
            subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);
        }
        _ = unionWatch;

        // 预估容量：基于路径总点数 × 层数估计，减少 List 扩容次数
        Rect64 bounds = Clipper.GetBounds(subjectPaths);
        // Converts the box back to model units for the capacity estimate.
        double bw = (bounds.right - bounds.left) / Scale;
        double bh = (bounds.bottom - bounds.top) / Scale;
        double maxSize = Math.Max(bw, bh);
        int totalPathPts = 0;
        foreach (Path64 p in subjectPaths)
            totalPathPts += p.Count;
        double sp = (config.HatchSpacing < 0.001) ? 0.001 : config.HatchSpacing;
        // Levels are estimated from the larger box side. For a 10-unit side and spacing 0.1 this
        // gives 50.
        int estLevels = Math.Max(1, (int)(maxSize / (2.0 * sp)));
        // Strategies that run through the levels in both directions emit every level twice.
        int varDir = (config.OffsetStrategy == OffsetStrategy.InwardOutwardVariable
                   || config.OffsetStrategy == OffsetStrategy.OutwardInwardVariable) ? 2 : 1;
        // With 50 levels and 2000 path points the estimate is 50 × 2000 / 2 = 50000 segments,
        // doubled to 100000 for the two-way strategies.
        int estLines = (int)((long)estLevels * totalPathPts / 2 * varDir);
        // This only pre-sizes the list, clamped to [256, 5000000], and does not limit the output.
        resultLines = new List<(Pnt, Pnt)>(Math.Min(Math.Max(estLines, 256), 5000000));

        // Uses the same 0.001 floor on spacing as the estimate above.
        double spacing = (config.HatchSpacing < 0.001) ? 0.001 : config.HatchSpacing;
        double userMargin = (config.OutlineMargin > 0.0) ? config.OutlineMargin : 0.0;
        // Without a positive margin the first ring sits one spacing inside the boundary. With
        // margin 0.05 and spacing 0.2 the rings sit at insets 0.05, 0.25, 0.45 and so on.
        double firstInset = (userMargin > 1e-6) ? userMargin : spacing;
        double spacingScaled = spacing * Scale;

        // 动态 keyframe 间隔（分级阈值）
        bounds = Clipper.GetBounds(subjectPaths);
        // This estimate uses the smaller box side, because inset rings collapse across the narrow
        // direction first.
        double bboxW = (bounds.right - bounds.left) / Scale;
        double bboxH = (bounds.bottom - bounds.top) / Scale;
        // Min, not Max: a 20 × 2 box with spacing 0.2 gives 2 / 0.4 = 5 levels.
        double maxDim = Math.Min(bboxW, bboxH);
        int estLevels2 = Math.Max(1, (int)(maxDim / (2.0 * spacing)));
        // Levels from 0 to 4 use a real offset for every ring, up to 32 use a keyframe every 4
        // rings, and more use one every 8. An estimate of 12 gives a step of 4.
        int keyframeStep;
        if (DisableConcentricInterpolation)
            keyframeStep = 1;
        else if (estLevels2 <= 4)
            keyframeStep = 1;
        else if (estLevels2 <= 32)
            keyframeStep = 4;
        else
            keyframeStep = 8;
        // Loops smaller than 1% of a spacing square are dropped. For spacing 0.1 that is 1000 ×
        // 1000 × 0.01 = 10000 scaled units squared, or 0.0001 model units squared.
        long minAreaThreshold = (long)(spacingScaled * spacingScaled * 0.01);

        long settingsWatch = isDiagEnabled ? Stopwatch.GetTimestamp() : 0;
        double firstOffsetScaled = firstInset * Scale;
        _ = settingsWatch;

        // 连通域检测 + 分区 offset + 合并
        long offsetLoopWatch = isDiagEnabled ? Stopwatch.GetTimestamp() : 0;
        // Paths whose boxes do not connect are offset independently, so one small island's
        // collapse does not stop the levels of the others.
        List<Paths64> components = PartitionDisjointComponents(subjectPaths);
        List<Paths64> allLevels;
        // With one group, the whole path set is offset at once.
        if (components.Count <= 1)
        {
            allLevels = GenerateAllLevelsWithInterpolation(
                subjectPaths, firstOffsetScaled, spacingScaled, minAreaThreshold, keyframeStep);
        }
        else
        {
            // 连通域并行 offset（Clipper 静态方法线程安全）
            List<Paths64>[] perComp = new List<Paths64>[components.Count];
            // Each task writes only its own array slot, so no locking is needed around perComp.
            System.Threading.Tasks.Parallel.For(0, components.Count, ci =>
            {
                perComp[ci] = GenerateAllLevelsWithInterpolation(
                    components[ci], firstOffsetScaled, spacingScaled, minAreaThreshold, keyframeStep);
            });

            // 按层合并
            int maxLevelsAll = 0;
            // Level k of the result joins level k of every group in group order. Groups that
            // collapse sooner simply stop contributing.
            foreach (List<Paths64> pc in perComp)
                if (pc != null && pc.Count > maxLevelsAll) maxLevelsAll = pc.Count;
            allLevels = new List<Paths64>(maxLevelsAll);
            for (int ci = 0; ci < maxLevelsAll; ci++)
            {
                Paths64 merged = new Paths64();
                for (int j = 0; j < perComp.Length; j++)
                {
                    if (perComp[j] != null && ci < perComp[j].Count)
                        merged.AddRange(perComp[j][ci]);
                }
                allLevels.Add(merged);
            }
        }
        long offsetLoopElapsed = (isDiagEnabled ? Stopwatch.GetTimestamp() - offsetLoopWatch : 0);

        // Even the first inset can collapse, for example when the margin exceeds half the part
        // width.
        if (allLevels.Count == 0) return resultLines;

        // True for every strategy that visits the levels from innermost outward at some point. All
        // other strategies take the plain outer-to-inner loop below.
        bool hasOuterInward = (config.OffsetStrategy == OffsetStrategy.OutwardFixed
                            || config.OffsetStrategy == OffsetStrategy.OutwardVariable
                            || config.OffsetStrategy == OffsetStrategy.InwardOutwardVariable
                            || config.OffsetStrategy == OffsetStrategy.OutwardInwardVariable);

        // With a variable start, each loop after the first begins at its vertex nearest where the
        // previous loop ended, which shortens the moves between loops. Otherwise every loop starts
        // at its vertex 0.
        bool useVariableStart = config.OffsetStrategy == OffsetStrategy.InwardVariable
                             || config.OffsetStrategy == OffsetStrategy.OutwardVariable
                             || config.OffsetStrategy == OffsetStrategy.InwardOutwardVariable
                             || config.OffsetStrategy == OffsetStrategy.OutwardInwardVariable;
        // Shared through the closure across every appendLevel call, so the nearest-start search
        // spans level and group boundaries.
        Pnt lastEndPoint = new Pnt(0, 0, 0);
        bool isFirstPath = true;

        // Emits each path as a closed ring of nPts segments that starts and ends at path[offset],
        // converting back to model units by multiplying by 1/Scale.
        void appendLevel(Paths64 levelPaths)
        {
            foreach (Path64 path in levelPaths)
            {
                // A path needs two points to make a segment.
                if (path.Count < 2) continue;

                int nPts = path.Count;
                int offset = 0;

                if (useVariableStart && !isFirstPath)
                {
                    // Converts the previous end point back to the integer grid, truncating, so
                    // distances are compared in Scale units.
                    long targetX = (long)(lastEndPoint.X * Scale);
                    long targetY = (long)(lastEndPoint.Y * Scale);
                    long minDistSq = long.MaxValue;

                    // Large paths use an approximate nearest search. For 200 points the step is 6,
                    // samples are taken at 0, 6, …, 198, and if 96 wins the search is refined over
                    // 90..102. A vertex nearer than any sampled region can be missed.
                    if (nPts > 64)
                    {
                        // 两级搜索：粗采样 + 邻域精确化
                        int step = nPts / 32;
                        // Keeps the coarse stride at least 2 for 65 to 95 points, where integer
                        // division would give 1 or 2.
                        if (step < 2) step = 2;
                        int bestApprox = 0;
                        for (int i = 0; i < nPts; i += step)
                        {
                            long dx = path[i].X - targetX;
                            long dy = path[i].Y - targetY;
                            long distSq = dx * dx + dy * dy;
                            if (distSq < minDistSq)
                            {
                                minDistSq = distSq;
                                bestApprox = i;
                            }
                        }
                        // Seeds the refinement with the coarse winner, so the result is never
                        // worse than the sample.
                        offset = bestApprox;
                        // Clamps the refinement window to valid indices. It does not wrap around
                        // the end of the ring.
                        int lo = Math.Max(0, bestApprox - step);
                        int hi = Math.Min(nPts - 1, bestApprox + step);
                        for (int i = lo; i <= hi; i++)
                        {
                            long dx = path[i].X - targetX;
                            long dy = path[i].Y - targetY;
                            long distSq = dx * dx + dy * dy;
                            if (distSq < minDistSq)
                            {
                                minDistSq = distSq;
                                offset = i;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < nPts; i++)
                        {
                            long dx = path[i].X - targetX;
                            long dy = path[i].Y - targetY;
                            long distSq = dx * dx + dy * dy;
                            if (distSq < minDistSq)
                            {
                                minDistSq = distSq;
                                offset = i;
                            }
                        }
                    }
                }

                // The ring starts at the chosen vertex, with Z fixed at 0.
                Pnt curPt = new Pnt(path[offset].X * 0.0001, path[offset].Y * 0.0001, 0.0);
                // Runs to nPts inclusive so the last index wraps back to offset and closes the
                // ring. With 4 points and offset 2 the segments are 2-3, 3-0, 0-1, 1-2.
                for (int i = 1; i <= nPts; i++)
                {
                    int curIdx = (offset + i) % nPts;
                    Pnt nextPt = new Pnt(path[curIdx].X * 0.0001, path[curIdx].Y * 0.0001, 0.0);
                    resultLines.Add((curPt, nextPt));
                    curPt = nextPt;
                }

                // A closed ring ends where it started, so the end point is the start vertex.
                int endIdx = offset;
                lastEndPoint = new Pnt(path[endIdx].X * 0.0001, path[endIdx].Y * 0.0001, 0.0);
                isFirstPath = false;
            }
        }

        // Visits the levels from outermost inset to innermost.
        if (!hasOuterInward)
        {
            for (int level = 0; level < allLevels.Count; level++)
            {
                appendLevel(allLevels[level]);
                // Stops after the whole level that pushed the count past 5000000. Only this branch
                // checks the cap.
                if (resultLines.Count > 5000000) break;
            }
        }
        else
        {
            // Level 0 is the outermost inset and n-1 the innermost.
            int n = allLevels.Count;
            switch (config.OffsetStrategy)
            {
                case OffsetStrategy.OutwardFixed:
                case OffsetStrategy.OutwardVariable:
                    // Innermost first, moving outward.
                    for (int i = n - 1; i >= 0; i--)
                        appendLevel(allLevels[i]);
                    break;
                case OffsetStrategy.InwardOutwardVariable:
                    // Out-to-in and then back out, so every level is emitted twice and the
                    // innermost level is emitted twice in a row.
                    for (int i = 0; i < n; i++)
                        appendLevel(allLevels[i]);
                    for (int i = n - 1; i >= 0; i--)
                        appendLevel(allLevels[i]);
                    break;
                case OffsetStrategy.OutwardInwardVariable:
                    // In-to-out and then back in, with the outermost level repeated at the turn.
                    for (int i = n - 1; i >= 0; i--)
                        appendLevel(allLevels[i]);
                    for (int i = 0; i < n; i++)
                        appendLevel(allLevels[i]);
                    break;
            }
        }

        if (isDiagEnabled)
        {
            long totalElapsedTicks = Stopwatch.GetTimestamp() - totalWatch;
            long discElapsedTicks = discWatch == 0 ? 0 : (isDiagEnabled ? unionWatch - discWatch : 0);
            long unionElapsedTicks = unionWatch == 0 ? 0 : (isDiagEnabled ? settingsWatch - unionWatch : 0);
            double diagMs = 1000.0 / Stopwatch.Frequency;
            _ = totalElapsedTicks;
            _ = discElapsedTicks;
            _ = unionElapsedTicks;
            _ = offsetLoopElapsed;
            _ = diagMs;
        }

        // Reversal runs last, so it also undoes the nearest-start ordering by walking the whole
        // toolpath backward.
        if (config.ReverseFillDirection)
        {
            _ReverseLinesInPlace(resultLines);
        }

        return resultLines;
    }

    /// <summary>
    /// 原地反转扫描线方向：先反转线段顺序，再交换每条线段的起终点。
    /// </summary>
    internal static void _ReverseLinesInPlace(List<(Pnt, Pnt)> lines)
    {
        // Reversing the list order and swapping the ends of each segment traverses the same
        // polyline backward: [(a,b),(b,c)] becomes [(c,b),(b,a)].
        if (lines == null || lines.Count == 0) return;
        lines.Reverse();
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            lines[i] = (line.Item2, line.Item1);
        }
    }

    /// <summary>
    /// Callers pass a negative delta to shrink the polygons. The miter limit of 2 keeps sharp
    /// corners square-ish without long spikes.
    /// </summary>
    private static Paths64 _OffsetOnce(Paths64 subjectPaths, double delta, long minAreaThreshold)
    {
        // L1: 斜接连接（miterLimit 2），闭合多边形偏移
        Paths64 result = Clipper.InflatePaths(subjectPaths, delta, JoinType.Miter, EndType.Polygon, 2.0, 0.0);
        // Normalizes the result with a union and removes tiny loops, so an empty result means the
        // region has collapsed at this depth.
        FilterDegeneratePaths(result, minAreaThreshold);
        return result;
    }

    /// <summary>
    /// 将轮廓路径按包围盒重叠用并查集分组。
    /// 用轴对齐盒判定相交 — 对纯圆环嵌套 / 轮廓 + 孔 / 多孔齿形
    /// 这类高频 case，AABB 判定足够准确。
    /// </summary>
    internal static List<Paths64> PartitionDisjointComponents(Paths64 paths)
    {
        // Zero or one path gives a single group holding the input object itself.
        int n = paths.Count;
        List<Paths64> components = new List<Paths64>();
        if (n <= 1)
        {
            components.Add(paths);
            return components;
        }

        // Computes an axis-aligned box for each path in Scale units.
        long[] xMins = new long[n], yMins = new long[n], xMaxs = new long[n], yMaxs = new long[n];
        for (int i = 0; i < n; i++)
        {
            long minX = long.MaxValue, minY = long.MaxValue;
            long maxX = long.MinValue, maxY = long.MinValue;
            Path64 path = paths[i];
            for (int p = 0; p < path.Count; p++)
            {
                Point64 pt = path[p];
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.Y > maxY) maxY = pt.Y;
            }
            xMins[i] = minX; yMins[i] = minY; xMaxs[i] = maxX; yMaxs[i] = maxY;
        }

        // A union-find over path indices, where each index starts as its own root.
        int[] parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;

        // Uses path halving, which points each visited node at its grandparent to shorten later
        // searches.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

        for (int i = 0; i < n; i++)
        {
            // Boxes that only touch count as overlapping, since the separation test uses strict
            // comparisons.
            int ri = Find(i);
            for (int j = i + 1; j < n; j++)
            {
                // Grouping is transitive: if A overlaps B and B overlaps C, all three share a
                // group even when A and C are apart.
                bool separated = (xMins[i] > xMaxs[j] || xMins[j] > xMaxs[i]
                                || yMins[i] > yMaxs[j] || yMins[j] > yMaxs[i]);
                if (separated) continue;
                int rj = Find(j);
                // Refreshes ri after linking, because later j iterations compare against i's
                // current root.
                if (ri != rj) { parent[rj] = ri; ri = Find(i); }
            }
        }

        // Paths keep their input order inside each group, and groups come out in the dictionary's
        // enumeration order.
        Dictionary<int, Paths64> groups = new Dictionary<int, Paths64>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(i);
            if (!groups.TryGetValue(r, out Paths64 group))
            {
                group = new Paths64();
                groups[r] = group;
            }
            group.Add(paths[i]);
        }

        components.AddRange(groups.Values);
        return components;
    }

    /// <summary>
    /// Returns inset levels ordered by depth, each a Paths64 at firstOffset + k × spacing. The list
    /// ends at the first empty offset, or at MaxLevelsCap, which may be overshot by up to one
    /// keyframe step.
    /// </summary>
    private static List<Paths64> GenerateAllLevelsWithInterpolation(
        Paths64 subjectPaths,
        double firstOffsetScaled,
        double spacingScaled,
        long minAreaThreshold,
        int keyframeStep)
    {
        // The parallel batch runs only when interpolation is enabled. It then computes every level
        // as a real offset, and keyframeStep is not used on that path.
        if (!DisableConcentricInterpolation)
        {
            Rect64 bounds = Clipper.GetBounds(subjectPaths);
            double bw = bounds.right - bounds.left;
            double bh = bounds.bottom - bounds.top;
            // 粗估层数：最小边界尺寸 / (2 × spacing) + 余量，确保覆盖塌缩
            int estLevels = (int)Math.Ceiling(Math.Min(bw, bh) / 2.0 / spacingScaled) + 4;

            // For a smaller side of 50000 scaled units and spacing 1000, the estimate is ceil(25)
            // + 4 = 29 offsets. Estimates above 4096 fall through to the sequential loop.
            if (estLevels >= 1 && estLevels <= ParallelAllLevelsThreshold)
            {
                // Level i uses delta first + i × spacing, the same depths the sequential loop
                // produces.
                double[] deltas = new double[estLevels];
                for (int i = 0; i < estLevels; i++)
                {
                    deltas[i] = firstOffsetScaled + i * spacingScaled;
                }

                Paths64[] raw = new Paths64[estLevels];
                // Each offset depends only on the shared input and its own delta, so the levels
                // run independently into separate slots.
                Parallel.For(0, estLevels, i =>
                {
                    raw[i] = _OffsetOnce(subjectPaths, -deltas[i], minAreaThreshold);
                });

                List<Paths64> parallelResult = new List<Paths64>(estLevels);
                for (int j = 0; j < estLevels; j++)
                {
                    // Stops at the first collapsed level and drops any later non-empty ones, so
                    // the result stays a contiguous run of depths.
                    if (raw[j].Count == 0) break;
                    parallelResult.Add(raw[j]);
                }

                return parallelResult;
            }
        }

        // Sequential route: the first level is always a real offset, and its collapse means no
        // levels at all.
        List<Paths64> result = new List<Paths64>();
        var firstResult = _OffsetOnce(subjectPaths, -firstOffsetScaled, minAreaThreshold);
        if (firstResult.Count == 0) return result;
        result.Add(firstResult);

        double currentDelta = firstOffsetScaled;

        // With a step of 1, each level is a real offset until one collapses or the cap is reached.
        if (keyframeStep <= 1)
        {
            while (result.Count < MaxLevelsCap)
            {
                currentDelta += spacingScaled;
                var next = _OffsetOnce(subjectPaths, -currentDelta, minAreaThreshold);
                if (next.Count == 0) break;
                result.Add(next);
            }
            return result;
        }

        // prevKeyframe always holds the last level computed by a real offset, the base for the
        // next interpolation.
        Paths64 prevKeyframe = firstResult;
        while (result.Count < MaxLevelsCap)
        {
            // With step 4, this jumps 4 spacings past the last real level.
            double nextKeyDelta = currentDelta + keyframeStep * spacingScaled;
            var nextKeyframe = _OffsetOnce(subjectPaths, -nextKeyDelta, minAreaThreshold);

            // If the region collapsed inside the jump, the skipped depths are computed one by one
            // up to the first empty level, and generation ends.
            if (nextKeyframe.Count == 0)
            {
                for (int s = 1; s <= keyframeStep; s++)
                {
                    double d = currentDelta + s * spacingScaled;
                    var fine = _OffsetOnce(subjectPaths, -d, minAreaThreshold);
                    if (fine.Count == 0) break;
                    result.Add(fine);
                }
                break;
            }

            // When the two keyframes match in structure, the step - 1 rings between them are
            // blended linearly. With step 4 the blends use t = 0.25, 0.5 and 0.75, followed by the
            // keyframe itself.
            if (CanInterpolateBetween(prevKeyframe, nextKeyframe))
            {
                for (int s = 1; s < keyframeStep; s++)
                {
                    double t = s / (double)keyframeStep;
                    result.Add(InterpolatePaths(prevKeyframe, nextKeyframe, t));
                }
                result.Add(nextKeyframe);
                currentDelta = nextKeyDelta;
            }
            else
            {
                // When they cannot be paired, every depth in the step gets a real offset. backstop
                // tracks the last one, or becomes null on collapse.
                Paths64 backstop = prevKeyframe;
                for (int s = 1; s <= keyframeStep; s++)
                {
                    double d = currentDelta + s * spacingScaled;
                    var fine = _OffsetOnce(subjectPaths, -d, minAreaThreshold);
                    if (fine.Count == 0)
                    {
                        backstop = null;
                        break;
                    }
                    result.Add(fine);
                    backstop = fine;
                }
                // A collapse inside the fine steps ends generation while keeping the rings already
                // added.
                if (backstop == null) break;
                currentDelta += keyframeStep * spacingScaled;
                // The last fine ring sits at the same depth as the rejected keyframe and becomes
                // the next base.
                nextKeyframe = backstop;
            }

            // Advances the base so each interpolation spans only one step.
            prevKeyframe = nextKeyframe;
        }

        return result;
    }

    /// <summary>
    /// Pairing works by index, path to path and vertex to vertex. It needs equal path counts, equal
    /// vertex counts for each pair, and start points that line up.
    /// </summary>
    private static bool CanInterpolateBetween(Paths64 a, Paths64 b)
    {
        // A change in the number of loops, such as a split or a merge, always forces real offsets.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Count != b[i].Count) return false;
            // Index pairing also needs b[i] to start at its vertex nearest to a[i]'s start, with
            // no other path of b starting nearer.
            long d0 = DistSq(a[i][0], b[i][0]);
            // Rejects the pair if b[i] has any vertex nearer to a[i]'s start than its own start
            // vertex.
            for (int k = 1; k < b[i].Count; k++)
                if (DistSq(a[i][0], b[i][k]) < d0) return false;
            // Rejects the pair if another path of b starts nearer to a[i]'s start, since index
            // pairing would then match the wrong loops.
            for (int j = 0; j < b.Count; j++)
                if (j != i && DistSq(a[i][0], b[j][0]) < d0) return false;
        }
        return true;
    }

    /// <summary>
    /// Squared distance avoids a square root. Only comparisons use it.
    /// </summary>
    private static long DistSq(Point64 p, Point64 q)
    {
        long dx = p.X - q.X;
        long dy = p.Y - q.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Requires a and b to have matching path and vertex counts, as CanInterpolateBetween checks.
    /// Each vertex is blended and rounded: x 1000 and 3000 at t = 0.25 give 1500.
    /// </summary>
    private static Paths64 InterpolatePaths(Paths64 a, Paths64 b, double t)
    {
        double oneMinusT = 1.0 - t;
        Paths64 result = new Paths64(a.Count);

        for (int pi = 0; pi < a.Count; pi++)
        {
            Path64 pathA = a[pi];
            Path64 pathB = b[pi];
            int ptCount = pathA.Count;
            Path64 newPath = new Path64(ptCount);

            for (int pti = 0; pti < ptCount; pti++)
            {
                // Math.Round uses banker's rounding, so a blend landing exactly on .5 rounds to
                // the even integer.
                long x = (long)Math.Round(pathA[pti].X * oneMinusT + pathB[pti].X * t);
                long y = (long)Math.Round(pathA[pti].Y * oneMinusT + pathB[pti].Y * t);
                newPath.Add(new Point64(x, y));
            }
            result.Add(newPath);
        }

        return result;
    }

    /// <summary>
    /// Replaces the list's contents in place, so the caller's Paths64 object is updated.
    /// </summary>
    private static void FilterDegeneratePaths(Paths64 paths, long minAreaThreshold)
    {
        if (paths.Count == 0) return;

        // The non-zero union merges overlapping or self-intersecting offset output into clean
        // outer loops and holes.
        Paths64 merged = Clipper.Union(paths, FillRule.NonZero);

        paths.Clear();
        for (int i = 0; i < merged.Count; i++)
        {
            paths.Add(merged[i]);
        }

        // Walks backward so RemoveAt does not shift indices that are still to be checked. Area is
        // absolute, so tiny holes are removed as well as tiny outers.
        for (int i = paths.Count - 1; i >= 0; --i)
        {
            double area = Math.Abs(Clipper.Area(paths[i]));
            if (area < minAreaThreshold)
            {
                paths.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns closed XY polylines in model units. Z is dropped. A null shape gives an empty list.
    /// </summary>
    public static List<List<Pnt2d>> DiscretizeShape(TopoDS_Shape shape, double deflection = 0.005, double angleTolerance = 0.1)
    {
        List<List<Pnt2d>> contours = new List<List<Pnt2d>>();
        if (shape == null) return contours;

        TopExp_Explorer faceExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        // The face route keeps hole orientation. The wire route takes the wires as they come.
        if (faceExp.More())
        {
            // Collects every wire of every face into one flat list of contours.
            contours = DiscretizeFaces(shape, deflection, angleTolerance);
            if (contours.Count == 0)
            {
                // Used only when no face wire produced a polygon with more than 2 points. It then
                // rebuilds boundaries from the shape's edges.
                contours = RebuildContoursFromEdges(shape, deflection, angleTolerance);
            }
        }
        else
        {
            // Edges that do not belong to a wire are not picked up on this route.
            List<TopoDS_Wire> wires = ExtractWires(shape);
            foreach (TopoDS_Wire wire in wires)
            {
                List<Pnt2d> discretized = DiscretizeWire(wire, deflection, angleTolerance);
                if (discretized != null && discretized.Count > 2)
                {
                    contours.Add(discretized);
                }
            }
        }

        return contours;
    }

    /// <summary>
    /// Outer wires are made counter-clockwise (positive area) and inner wires clockwise, so the
    /// later union treats inner wires as holes.
    /// </summary>
    private static List<List<Pnt2d>> DiscretizeFaces(TopoDS_Shape shape, double deflection, double angleTolerance)
    {
        List<List<Pnt2d>> contours = new List<List<Pnt2d>>();

        TopExp_Explorer faceExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        while (faceExp.More())
        {
            TopoDS_Face face = TopoDS.Face(faceExp.Current());
            // Each wire is compared to this one to tell the outer boundary from holes.
            TopoDS_Wire outerWire = BRepTools.OuterWire(face);

            TopExp_Explorer wireExp = new TopExp_Explorer(face, TopAbs_ShapeEnum.TopAbs_WIRE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (wireExp.More())
            {
                TopoDS_Wire wire = TopoDS.Wire(wireExp.Current());
                List<Pnt2d> discretized = DiscretizeWire(wire, deflection, angleTolerance);
                if (discretized != null && discretized.Count > 2)
                {
                    // A face without an outer wire treats all its wires as holes.
                    bool isOuter = outerWire != null && wire.IsSame(outerWire);
                    contours.Add(EnsurePolygonOrientation(discretized, isOuter));
                }
                wireExp.Next();
            }

            faceExp.Next();
        }

        return contours;
    }

    /// <summary>
    /// Edges are counted by their direction-free endpoint key. An edge shared by two faces occurs
    /// twice, so edges seen exactly once are treated as the free boundary.
    /// </summary>
    private static List<List<Pnt2d>> RebuildContoursFromEdges(TopoDS_Shape shape, double deflection, double angleTolerance)
    {
        List<List<Pnt2d>> contours = new List<List<Pnt2d>>();
        // The first edge seen for a key is kept as the sample to chain into wires.
        Dictionary<EdgeKey, int> edgeMap = new Dictionary<EdgeKey, int>();
        Dictionary<EdgeKey, TopoDS_Edge> edgeSample = new Dictionary<EdgeKey, TopoDS_Edge>();

        TopExp_Explorer exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        while (exp.More())
        {
            TopoDS_Edge edge = TopoDS.Edge(exp.Current());
            EdgeKey key = GetEdgeKeyStruct(edge);

            // Counts occurrences. Only the count matters, not which face the edge came from.
            if (edgeMap.TryGetValue(key, out int count))
            {
                edgeMap[key] = count + 1;
            }
            else
            {
                edgeMap[key] = 1;
                edgeSample[key] = edge;
            }

            exp.Next();
        }

        // Boundary edges keep the enumeration order of the dictionary.
        List<TopoDS_Edge> outerEdges = new List<TopoDS_Edge>();
        foreach (KeyValuePair<EdgeKey, int> entry in edgeMap)
        {
            if (entry.Value == 1)
            {
                outerEdges.Add(edgeSample[entry.Key]);
            }
        }

        // When every edge is shared, as on a closed shell, there is no boundary, and the plain
        // per-face wires are used.
        if (outerEdges.Count == 0)
        {
            return FallbackDiscretize(shape, deflection, angleTolerance);
        }

        // The resulting contours are not orientation-normalized, unlike the face route.
        List<TopoDS_Wire> wires = BuildWiresFromEdges(outerEdges);
        foreach (TopoDS_Wire wire in wires)
        {
            List<Pnt2d> discretized = DiscretizeWire(wire, deflection, angleTolerance);
            if (discretized != null && discretized.Count > 2)
            {
                contours.Add(discretized);
            }
        }

        return contours;
    }

    /// <summary>
    /// Returns a polyline that follows the wire's connection order, with shared edge endpoints
    /// removed, and closed explicitly when its ends are far apart.
    /// </summary>
    private static List<Pnt2d> DiscretizeWire(TopoDS_Wire wire, double deflection, double angleTolerance)
    {
        List<Pnt2d> contour = new List<Pnt2d>();
        // Open wires first get a straight closing edge when their gap is large enough.
        BRepTools_WireExplorer exp = new BRepTools_WireExplorer(EnsureClosedWireFast(wire, deflection));

        while (exp.More())
        {
            TopoDS_Edge edge = exp.Current();
            BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edge);
            double first = adaptor.FirstParameter();
            double last = adaptor.LastParameter();
            List<Pnt> points = new List<Pnt>();
            points.Add(adaptor.Value(first));

            // The subdivision appends points after the first, ending at the edge's last parameter,
            // so the list runs from first to last.
            AdaptiveSubdivide(adaptor, first, last, points[0], adaptor.Value(last), deflection, angleTolerance, points, 0);

            // Reversed edges are traversed backward in the wire, so their points are flipped to
            // keep the contour continuous.
            if (edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED)
            {
                points.Reverse();
            }

            // From the second edge on, the first point repeats the previous edge's last point and
            // is skipped.
            int startIdx = (contour.Count == 0) ? 0 : 1;
            for (int i = startIdx; i < points.Count; i++)
            {
                contour.Add(new Pnt2d(points[i].X, points[i].Y));
            }

            exp.Next();
        }

        // The closing point is appended only when the gap exceeds the tolerance. A nearly closed
        // contour ends just short of its start.
        if (contour.Count > 2)
        {
            Pnt2d first = contour[0];
            Pnt2d last = contour[contour.Count - 1];
            double dx = last.X - first.X;
            double dy = last.Y - first.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // The tolerance is five times the deflection, but at least 0.01. A deflection of 0.005
            // gives 0.025.
            double closeTol = Math.Max(deflection * 5.0, 0.01);
            if (dist > closeTol)
            {
                contour.Add(new Pnt2d(first.X, first.Y));
            }
        }

        return contour;
    }

    /// <summary>
    /// Returns null or closed wires unchanged. Otherwise it may rebuild the wire with a straight
    /// edge that bridges the gap.
    /// </summary>
    private static TopoDS_Wire EnsureClosedWireFast(TopoDS_Wire wire, double deflection)
    {
        // Null passes through unchanged.
        if (wire == null) return wire;
        if (wire.Closed()) return wire;

        List<TopoDS_Edge> edges = new List<TopoDS_Edge>();
        Pnt first = default(Pnt);
        Pnt last = default(Pnt);

        BRepTools_WireExplorer exp = new BRepTools_WireExplorer(wire);
        while (exp.More())
        {
            TopoDS_Edge edge = exp.Current();
            BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edge);
            Pnt p1 = adaptor.Value(adaptor.FirstParameter());
            Pnt p2 = adaptor.Value(adaptor.LastParameter());
            // Endpoints are taken in parameter order, ignoring edge orientation.
            if (edges.Count == 0) first = p1;
            last = p2;
            edges.Add(edge);
            exp.Next();
        }

        // A wire with no edges has nothing to close.
        if (edges.Count == 0) return wire;

        // Uses the same closing tolerance as DiscretizeWire, so both treat a gap the same way.
        double dist = first.Distance(last);
        double closeTol = Math.Max(deflection * 5.0, 0.01);
        if (dist > closeTol)
        {
            // Builds a straight segment from the last end back to the first start.
            TopoDS_Edge closing = new BRepBuilderAPI_MakeEdge(last, first).Edge();
            BRepBuilderAPI_MakeWire mw = new BRepBuilderAPI_MakeWire();
            foreach (TopoDS_Edge e in edges) mw.Add(e);
            mw.Add(closing);
            // Returns the original open wire if the builder fails.
            if (mw.IsDone())
                return mw.Wire();
        }

        return wire;
    }

    /// <summary>
    /// Same traversal as DiscretizeFaces, but without orientation correction.
    /// </summary>
    private static List<List<Pnt2d>> FallbackDiscretize(TopoDS_Shape shape, double deflection, double angleTolerance)
    {
        List<List<Pnt2d>> contours = new List<List<Pnt2d>>();

        TopExp_Explorer exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        while (exp.More())
        {
            TopoDS_Face face = TopoDS.Face(exp.Current());
            TopExp_Explorer wires = new TopExp_Explorer(face, TopAbs_ShapeEnum.TopAbs_WIRE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (wires.More())
            {
                TopoDS_Wire wire = TopoDS.Wire(wires.Current());
                List<Pnt2d> discretized = DiscretizeWire(wire, deflection, angleTolerance);
                if (discretized != null && discretized.Count > 2)
                {
                    contours.Add(discretized);
                }
                wires.Next();
            }

            exp.Next();
        }

        return contours;
    }

    /// <summary>
    /// Assumes a non-null shape; DiscretizeShape checks for null first.
    /// </summary>
    private static List<TopoDS_Wire> ExtractWires(TopoDS_Shape shape)
    {
        List<TopoDS_Wire> wires = new List<TopoDS_Wire>();
        // A shape that is itself a wire is used directly. Exploring it would give the same single
        // wire.
        if (shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_WIRE)
        {
            wires.Add(TopoDS.Wire(shape));
        }
        else
        {
            // Wires nested in compounds are found at any depth.
            TopExp_Explorer exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_WIRE);
            while (exp.More())
            {
                wires.Add(TopoDS.Wire(exp.Current()));
                exp.Next();
            }
        }
        return wires;
    }

    /// <summary>
    /// 按端点（缩放取整后）邻接关系把散边串成线框：从种子边向终点方向延伸，再向起点方向回溯。
    /// </summary>
    private static List<TopoDS_Wire> BuildWiresFromEdges(List<TopoDS_Edge> edges)
    {
        List<TopoDS_Wire> wires = new List<TopoDS_Wire>();
        if (edges.Count == 0) return wires;

        // Endpoints go on the same Scale grid as EdgeKey, so edges meet when their endpoints round
        // to the same point.
        int n = edges.Count;
        (long, long)[] starts = new (long, long)[n];
        (long, long)[] ends = new (long, long)[n];
        for (int i = 0; i < n; i++)
        {
            BRepAdaptor_Curve curve = new BRepAdaptor_Curve(edges[i]);
            Pnt p1 = curve.Value(curve.FirstParameter());
            Pnt p2 = curve.Value(curve.LastParameter());
            // Rounds to the nearest grid point: 0.12345 × 10000 becomes 1235 after rounding 1234.5
            // to even.
            starts[i] = ((long)Math.Round(p1.X * Scale), (long)Math.Round(p1.Y * Scale));
            ends[i] = ((long)Math.Round(p2.X * Scale), (long)Math.Round(p2.Y * Scale));
        }

        // Maps each grid point to the edges touching it.
        Dictionary<(long, long), List<int>> adjacency = new Dictionary<(long, long), List<int>>(n * 2);
        for (int i = 0; i < n; i++)
        {
            AddToAdjacency(adjacency, starts[i], i);
            // An edge that starts and ends at the same point is registered once, so it is not
            // listed twice at that vertex.
            if (starts[i].Item1 != ends[i].Item1 || starts[i].Item2 != ends[i].Item2)
            {
                AddToAdjacency(adjacency, ends[i], i);
            }
        }

        bool[] used = new bool[n];
        // Every edge not yet used starts a new chain, so every boundary edge ends up in some wire
        // attempt.
        for (int seed = 0; seed < n; seed++)
        {
            if (used[seed]) continue;

            List<int> forward = new List<int> { seed };
            used[seed] = true;

            // 沿终点方向延伸
            (long, long) cursor = ends[seed];
            // Moves the cursor to the far end of each picked edge, whichever end touches the
            // cursor. The chain stops at a dead end or when all edges at the cursor are used.
            while (adjacency.TryGetValue(cursor, out List<int> forwardCandidates))
            {
                int next = -1;
                foreach (int candidate in forwardCandidates)
                {
                    if (!used[candidate])
                    {
                        next = candidate;
                        break;
                    }
                }
                if (next < 0) break;

                used[next] = true;
                forward.Add(next);
                // Continues from the end that is not at the cursor, so edges stored in either
                // direction chain correctly.
                cursor = (cursor.Item1 == starts[next].Item1 && cursor.Item2 == starts[next].Item2)
                    ? ends[next]
                    : starts[next];
            }

            // 沿起点方向回溯
            cursor = starts[seed];
            // The stack makes the edge found last, the farthest back, come out first, so edges are
            // added in path order.
            Stack<int> backward = new Stack<int>();
            while (adjacency.TryGetValue(cursor, out List<int> backwardCandidates))
            {
                int next = -1;
                foreach (int candidate in backwardCandidates)
                {
                    if (!used[candidate])
                    {
                        next = candidate;
                        break;
                    }
                }
                if (next < 0) break;

                used[next] = true;
                backward.Push(next);
                // Mirrors the forward step: the cursor moves to whichever end of the picked edge
                // is not at the current point.
                cursor = (cursor.Item1 == ends[next].Item1 && cursor.Item2 == ends[next].Item2)
                    ? starts[next]
                    : ends[next];
            }

            // Adds the backward edges farthest first, then the seed and the forward edges, so the
            // builder receives one connected sequence.
            BRepBuilderAPI_MakeWire mw = new BRepBuilderAPI_MakeWire();
            while (backward.Count > 0)
            {
                mw.Add(edges[backward.Pop()]);
            }
            foreach (int idx in forward)
            {
                mw.Add(edges[idx]);
            }
            // Chains the builder cannot join are dropped, and their edges stay marked as used.
            if (mw.IsDone())
            {
                wires.Add(mw.Wire());
            }
        }

        return wires;
    }

    /// <summary>
    /// New lists start with capacity 2, the usual count at a vertex shared by two edges.
    /// </summary>
    private static void AddToAdjacency(Dictionary<(long, long), List<int>> adj, (long, long) key, int idx)
    {
        if (!adj.TryGetValue(key, out List<int> list))
        {
            list = new List<int>(2);
            adj[key] = list;
        }
        list.Add(idx);
    }

    /// <summary>
    /// 判定路径集合中是否有包围盒重叠的路径对。
    /// 小集合（≤8）直接 O(n²) 逐对判相交；
    /// 大集合（>8）先用面积近似检测——若各路径包围盒面积之和 > 总包围盒面积，则判定重叠；否则逐对判相交。
    /// </summary>
    private static bool HasOverlappingBounds(Paths64 paths)
    {
        // Zero or one path cannot overlap.
        int n = paths.Count;
        if (n <= 1) return false;

        // Each path is wrapped in a Paths64 to get its own box.
        Rect64[] rects = new Rect64[n];
        for (int i = 0; i < n; i++)
        {
            Paths64 single = new Paths64();
            single.Add(paths[i]);
            rects[i] = Clipper.GetBounds(single);
        }

        if (n > 8)
        {
            // 大集合用面积近似检测重叠：各路径包围盒面积之和 > 总包围盒面积 ⇒ 判定重叠
            Rect64 total = Clipper.GetBounds(paths);
            // The cast comes before the multiply, so the product is formed in double. For example,
            // two 10 × 10 boxes that overlap by 5 in X inside a 15 × 10 total give 200 > 150,
            // which proves an overlap.
            double totalArea = (double)(total.right - total.left) * (total.bottom - total.top);
            double sumPathArea = 0;
            foreach (Rect64 r in rects)
                sumPathArea += (double)(r.right - r.left) * (r.bottom - r.top);
            // Boxes that do not overlap all fit inside the total box, so their areas cannot sum
            // beyond it. Exceeding it proves that some pair overlaps; otherwise every pair is
            // compared below.
            if (sumPathArea > totalArea) return true;
        }

        // Every pair is compared, and boxes that only touch count as overlapping.
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                if (rects[i].left <= rects[j].right && rects[j].left <= rects[i].right
                 && rects[i].top <= rects[j].bottom && rects[j].top <= rects[i].bottom)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rotates the list to start at the point nearest the reference. Ties keep the earliest index,
    /// and the same instance is returned when index 0 is already nearest.
    /// </summary>
    private static List<Pnt> ReorderPointsForClosestStart(List<Pnt> points, Pnt referencePoint)
    {
        int closestIndex = 0;
        double minDistSq = double.MaxValue;

        for (int i = 0; i < points.Count; i++)
        {
            double distSq = points[i].SquareDistance(referencePoint);
            if (distSq < minDistSq)
            {
                minDistSq = distSq;
                closestIndex = i;
            }
        }

        // No rotation is needed, so the input list is returned as is.
        if (closestIndex == 0) return points;

        List<Pnt> newPoints = new List<Pnt>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            newPoints.Add(points[(closestIndex + i) % points.Count]);
        }
        return newPoints;
    }

    /// <summary>
    /// Returns the input list when its orientation is already right, otherwise a reversed copy.
    /// Lists with fewer than 3 points are returned unchanged.
    /// </summary>
    private static List<Pnt2d> EnsurePolygonOrientation(List<Pnt2d> polygon, bool isOuter)
    {
        if (polygon == null || polygon.Count < 3) return polygon;

        double area = CalculatePolygonArea(polygon);
        // Positive shoelace area means counter-clockwise with Y up. Zero area counts as clockwise,
        // so a degenerate outer contour is reversed.
        bool isCCW = area > 0;

        if (isOuter && !isCCW)
        {
            List<Pnt2d> reversed = new List<Pnt2d>(polygon.Count);
            for (int i = polygon.Count - 1; i >= 0; i--) reversed.Add(polygon[i]);
            return reversed;
        }
        if (!isOuter && isCCW)
        {
            List<Pnt2d> reversed = new List<Pnt2d>(polygon.Count);
            for (int i = polygon.Count - 1; i >= 0; i--) reversed.Add(polygon[i]);
            return reversed;
        }

        return polygon;
    }

    /// <summary>
    /// Shoelace formula with wraparound. A repeated closing point adds a zero term. For (0,0),
    /// (1,0), (1,1), (0,1) the result is +1.
    /// </summary>
    private static double CalculatePolygonArea(List<Pnt2d> polygon)
    {
        if (polygon == null || polygon.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            // The modulo closes the polygon from the last point back to the first.
            int j = (i + 1) % polygon.Count;
            area += polygon[i].X * polygon[j].Y;
            area -= polygon[j].X * polygon[i].Y;
        }
        return area / 2.0;
    }

    /// <summary>
    /// Appends points for the parameter range, excluding p1, which the caller has already added.
    /// The depth parameter is not read, because work always starts at depth 0.
    /// </summary>
    public static void AdaptiveSubdivide(BRepAdaptor_Curve curve, double u1, double u2,
        Pnt p1, Pnt p2, double deflection, double angleTol, List<Pnt> resultList, int depth)
    {
        // Compares squared lengths so no square root is needed. A deflection of 0.005 gives
        // 2.5e-5.
        double deflectionSq = deflection * deflection;

        Stack<(double u1, double u2, Pnt p1, Pnt p2, int depth)> workStack =
            new Stack<(double u1, double u2, Pnt p1, Pnt p2, int depth)>(64);

        // Uses an explicit stack instead of recursion.
        workStack.Push((u1, u2, p1, p2, 0));
        while (workStack.Count > 0)
        {
            var item = workStack.Pop();
            double curU1 = item.u1;
            double curU2 = item.u2;
            Pnt curP1 = item.p1;
            Pnt curP2 = item.p2;
            int curDepth = item.depth;

            // Items past depth 16 are accepted without evaluation, which caps the output at 2^17
            // segments per call.
            if (curDepth > 16)
            {
                resultList.Add(curP2);
                continue;
            }

            double uMid = (curU1 + curU2) * 0.5;
            Pnt pMid = curve.Value(uMid);

            // The chord midpoint is compared with the curve point at the middle parameter. Their
            // distance measures how far the curve sags from the chord.
            double midX = (curP1.X + curP2.X) * 0.5;
            double midY = (curP1.Y + curP2.Y) * 0.5;
            double midZ = (curP1.Z + curP2.Z) * 0.5;

            double dxDev = pMid.X - midX;
            double dyDev = pMid.Y - midY;
            double dzDev = pMid.Z - midZ;
            bool shouldSubdivide = (dxDev * dxDev + dyDev * dyDev + dzDev * dzDev) > deflectionSq;

            // Checked only at depths below 5. It catches curves whose midpoint happens to lie near
            // the chord while the curve still turns, such as S-bends or a full circle.
            bool shouldSubdivide2 = false;
            if (!shouldSubdivide && curDepth < 5)
            {
                double v1x = pMid.X - curP1.X, v1y = pMid.Y - curP1.Y, v1z = pMid.Z - curP1.Z;
                double v2x = curP2.X - pMid.X, v2y = curP2.Y - pMid.Y, v2z = curP2.Z - pMid.Z;
                double lenSq1 = v1x * v1x + v1y * v1y + v1z * v1z;
                double lenSq2 = v2x * v2x + v2y * v2y + v2z * v2z;

                // Skips the angle test when either half-chord is almost zero length, where the
                // direction is undefined.
                if (lenSq1 > 1e-10 && lenSq2 > 1e-10)
                {
                    double len1 = Math.Sqrt(lenSq1);
                    double len2 = Math.Sqrt(lenSq2);
                    // The cosine is clamped into [-1, 1] before Acos, because rounding can push it
                    // slightly outside. The default 0.1 radian is about 5.7 degrees of turn.
                    double dot = (v1x * v2x + v1y * v2y + v1z * v2z) / (len1 * len2);
                    if (dot < -1.0) dot = -1.0;
                    if (dot > 1.0) dot = 1.0;
                    double angle = Math.Acos(dot);
                    if (angle > angleTol)
                    {
                        shouldSubdivide2 = true;
                    }
                }
            }

            // Either test splits the range in two. Otherwise the end point is accepted.
            if (shouldSubdivide || shouldSubdivide2)
            {
                // The second half is pushed first so the first half pops first, keeping the
                // appended points in increasing parameter order.
                workStack.Push((uMid, curU2, pMid, curP2, curDepth + 1));
                workStack.Push((curU1, uMid, curP1, pMid, curDepth + 1));
            }
            else
            {
                resultList.Add(curP2);
            }
        }
    }

    /// <summary>
    /// Holds only a parent array for union-find, with the field layout left to the runtime.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct UnionFindArrays
    {
        public int[] parent;
    }
}

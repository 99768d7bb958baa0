/*
 * Maps world-space points and curves through a coat mesh map and back to world space. A point goes
 * world → target (inverse of targetToWorld) → the layout frame → rotation and offset around the
 * layout anchor. It is then mapped by CoatMeshMap, and the result goes frame → target → world. The
 * constructor builds or reuses the map, keeping one cached map per mesh only for the most recently
 * cached mesh. MapEdges spreads edges over parallel workers. MapCurve subdivides adaptively and
 * splits strokes where the mapping jumps between layers. TryUnproject inverts the projection
 * numerically.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using TELVIBEX.Core.SurfaceMapping;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

internal sealed class SurfaceCoatMapping : IDisposable
{
    /// <summary>
    /// Keys are held weakly, so an entry disappears once its mesh is collected; entries are added
    /// only through Cache, which first drops the entry of the previously cached mesh.
    /// </summary>
    private static readonly ConditionalWeakTable<SurfaceCoatMesh, CachedChart> ChartCache = new();

    /// <summary>
    /// 64 MiB (67,108,864 bytes) cap on a map's estimated retained size; larger maps are never
    /// cached and stay owned by this instance.
    /// </summary>
    private const long MaximumCachedIndexBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Weak reference so that remembering the last cached mesh does not keep it alive.
    /// </summary>
    private static WeakReference<SurfaceCoatMesh>? _lastCachedMesh;

    private readonly CoatMeshMap _map;
    /// <summary>
    /// True when the map is owned by ChartCache rather than by this instance; Dispose and the
    /// constructor's failure path then leave it undisposed.
    /// </summary>
    private readonly bool _sharedMap;
    private readonly CoatLocalFrame _frameToTarget;
    private readonly Trsf _targetToWorld;
    private readonly Trsf _worldToTarget;
    /// <summary>
    /// Set to null by Dispose, after which LayoutPoint, TryUnproject without a preferred point, and
    /// everything calling them throw NullReferenceException.
    /// </summary>
    private SurfaceCoatLayout? _layout;
    /// <summary>
    /// Cosine and sine of the layout rotation, computed once from degrees; 90 degrees gives cos ≈ 0
    /// and sin = 1.
    /// </summary>
    private readonly double _cos;
    private readonly double _sin;
    private readonly double _offsetU;
    private readonly double _offsetV;
    /// <summary>
    /// Checked throughout every mapping operation; a cancelled token surfaces as
    /// OperationCanceledException.
    /// </summary>
    private readonly CancellationToken _cancellation;

    private static void Cache(SurfaceCoatMesh mesh, CachedChart chart)
    {
        lock (ChartCache)
        {
            // Removing the previous mesh's entry before adding keeps at most one cached chart, and
            // re-caching the same mesh removes its old entry so Add does not meet a duplicate key.
            if (_lastCachedMesh?.TryGetTarget(out SurfaceCoatMesh? previous) == true)
                ChartCache.Remove(previous);
            ChartCache.Add(mesh, chart);
            _lastCachedMesh = new WeakReference<SurfaceCoatMesh>(mesh);
        }
    }

    internal SurfaceCoatMapping(
        SurfaceCoatLayout layout,
        Trsf targetToWorld,
        double rotationDegrees,
        double offsetU,
        double offsetV,
        CancellationToken cancellation,
        Action<int>? ensureHeadroom)
    {
        layout.Validate();
        using IDisposable workspace = SurfaceCoatWorkspace.Begin();
        cancellation.ThrowIfCancellationRequested();
        // The layout is cloned so later changes to the caller's layout cannot alter the frame or
        // anchor used here.
        _layout = layout.Clone();
        _frameToTarget = CoatLocalFrame.FromRowMajor3x4(_layout.FrameToTarget);
        _targetToWorld = targetToWorld;
        _worldToTarget = targetToWorld.Inverted();
        _cancellation = cancellation;
        _cos = Math.Cos(rotationDegrees * Math.PI / 180.0);
        _sin = Math.Sin(rotationDegrees * Math.PI / 180.0);
        _offsetU = offsetU;
        _offsetV = offsetV;
        SurfaceCoatMesh mesh = _layout.Mesh;
        var anchor = new CoatPoint(_layout.AnchorX, _layout.AnchorY, 0.0);
        CoatMeshMap.StorageEstimate estimate =
            CoatMeshMap.EstimateStorage(mesh.TriangleCount);

        try
        {
            // A cached map is reused only when it was built for the same mesh, frame and anchor;
            // any difference rebuilds the map.
            if (ChartCache.TryGetValue(mesh, out CachedChart? cached)
                && cached.Frame == _frameToTarget
                && cached.Anchor == anchor)
            {
                _map = cached.Map;
                _sharedMap = true;
                SurfaceMemoryTrace.Step("coat.index.reused");
            }
            else
            {
                // Reserves the estimated peak construction memory before triangles are extracted
                // and the map is built.
                SurfaceCoatWorkspace.EnsureTemporary(estimate.MaximumConstructionBytes);
                SurfaceMemoryTrace.Step(
                    "coat.index.begin",
                    $"triangles={mesh.TriangleCount};meshBytes={mesh.DataLength}");
                ensureHeadroom?.Invoke(mesh.TriangleCount);
                IReadOnlyList<CoatTriangle> triangles =
                    mesh.GetTriangles(_frameToTarget, CancellationToken.None);
                SurfaceMemoryTrace.Step("coat.mesh.view.ready");
                _map = new CoatMeshMap(
                    triangles,
                    anchor,
                    cancellation,
                    stage => SurfaceMemoryTrace.Step(stage));
                SurfaceMemoryTrace.Step("coat.index.ready");
                SurfaceCoatWorkspace.CheckProgress();
                cancellation.ThrowIfCancellationRequested();
            }

            SurfaceCoatWorkspace.CheckProgress();
            // Caching hands ownership of a freshly built map to ChartCache, so _sharedMap is set
            // to stop this instance from disposing it.
            if (!_sharedMap && estimate.RetainedBytes <= MaximumCachedIndexBytes)
            {
                Cache(mesh, new CachedChart(_frameToTarget, anchor, _map));
                _sharedMap = true;
            }
        }
        catch
        {
            // Only an owned map is disposed on failure; a map already placed in the cache stays
            // alive for other instances.
            if (!_sharedMap)
                _map?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Leaves a shared map alive for the cache and clears the layout, so later mapping calls cannot
    /// run.
    /// </summary>
    public void Dispose()
    {
        if (!_sharedMap)
            _map?.Dispose();
        _layout = null;
    }

    internal IDisposable BeginOperation() => SurfaceCoatWorkspace.Begin();

    /// <summary>
    /// World point to layout-frame coordinates, before rotation and offset are applied.
    /// </summary>
    internal CoatPoint ToFrame(Pnt world) =>
        _frameToTarget.ToLocal(ToCoat(world.Transformed(_worldToTarget)));

    /// <summary>
    /// Mapped frame coordinates back to world; no inverse of the layout rotation or offset is
    /// applied, since mapped points are already in frame space.
    /// </summary>
    private Pnt ToWorld(CoatPoint frame) =>
        ToPnt(_frameToTarget.ToWorld(frame)).Transformed(_targetToWorld);

    /// <summary>
    /// Rotates p around the anchor, then shifts by the offsets; with anchor (0,0), 90 degrees and
    /// zero offsets, (1,0) becomes about (0,1). Z is not carried over.
    /// </summary>
    private CoatPoint LayoutPoint(CoatPoint p)
    {
        double x = p.X - _layout!.AnchorX;
        double y = p.Y - _layout.AnchorY;
        return new CoatPoint(
            _layout.AnchorX + _cos * x - _sin * y + _offsetU,
            _layout.AnchorY + _sin * x + _cos * y + _offsetV);
    }

    private void MapBezier(
        CoatPoint[] worldControls,
        Action<int>? checkOutput,
        CoatMeshMap.SamplingCache sampling,
        CoatLinePath path)
    {
        using IDisposable workspace = BeginOperation();
        // The four Bezier control points go through the same world → frame → layout chain as
        // sampled curve points.
        var controls = new CoatPoint[4];
        for (int index = 0; index < 4; index++)
            controls[index] = LayoutPoint(ToFrame(ToPnt(worldControls[index])));
        foreach (CoatMappedPoint mapped in CoatBezierSampling.MapAdaptive(
            _map,
            [controls],
            .001,
            .1,
            _cancellation,
            checkOutput,
            sampling))
        {
            _cancellation.ThrowIfCancellationRequested();
            // A break marks a discontinuity in the mapped curve, so the current stroke ends before
            // the point is added.
            if (mapped.BreakBefore)
                path.EndStroke();
            path.Add(ToWorld(mapped.Point));
        }
        path.EndStroke();
    }

    /// <summary>
    /// Returns one line slice per edge, at the same index as the edge, and rethrows the
    /// lowest-indexed edge failure after all workers stop.
    /// </summary>
    internal CoatStrokeBuffer MapEdges(
        IReadOnlyList<CoatEdgeWork> edges,
        Trsf sourceToWorld,
        Action<int> checkOutput)
    {
        using IDisposable workspace = BeginOperation();
        var result = new CoatLineSlice[edges.Count];
        var errors = new ExceptionDispatchInfo?[edges.Count];
        // Workers are capped at the edge count, the processor count and 16; with no edges this is
        // 0, the loop body never runs and an empty buffer is returned.
        int maximumWorkers = Math.Min(edges.Count, Math.Min(Environment.ProcessorCount, 16));
        bool hasLines = edges.Any(edge => edge.IsLine);
        // One storage per worker, disposed in the finally block even when a worker fails.
        var storage = new CoatLineStorage?[maximumWorkers];
        // Starts at -1 so the first Interlocked.Increment hands out edge 0; workers then claim
        // edges one at a time from this shared counter.
        int next = -1;
        try
        {
            Parallel.For(
                0,
                maximumWorkers,
                new ParallelOptions
                {
                    CancellationToken = _cancellation,
                    MaxDegreeOfParallelism = Math.Max(1, maximumWorkers)
                },
                worker =>
            {
                // Each worker has its own storage, path, sampling cache and optional line batch,
                // so none of them is shared between threads.
                CoatLineStorage local = storage[worker] = new CoatLineStorage();
                using var path = new CoatLinePath();
                using CoatMeshMap.SamplingCache sampling = _map.CreateSamplingCache();
                using CoatMeshMap.LineBatch? lineBatch = hasLines
                    ? CoatMeshMap.LineBatch.TryCreate(
                        _map,
                        _cancellation,
                        renewableProjection: true)
                    : null;
                while (true)
                {
                    // An index at or past the edge count means every edge has been claimed and
                    // this worker finishes.
                    int index = Interlocked.Increment(ref next);
                    if (index >= edges.Count)
                        return;
                    _cancellation.ThrowIfCancellationRequested();
                    try
                    {
                        (TopoDS_Edge edge, double first, double last, bool isLine,
                            CoatPoint[]? controls) = edges[index];
                        path.Reset();
                        // Edges with Bezier controls use the Bezier sampler; other edges are
                        // sampled through the adaptor, with lines using minimum depth 0 and the
                        // line batch, and curves using depth 4.
                        if (controls is not null)
                        {
                            MapBezier(controls, checkOutput, sampling, path);
                        }
                        else
                        {
                            using var curve = new BRepAdaptor_Curve(edge);
                            MapCurve(
                                t => curve.Value(t).Transformed(sourceToWorld),
                                first, last, .001, checkOutput,
                                isLine ? 0 : 4, sampling,
                                isLine ? lineBatch : null, path);
                        }
                        result[index] = local.Store(path);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // The failure is stored under its edge index and this worker stops
                        // claiming edges, while other workers continue; cancellation is not caught
                        // here and propagates from Parallel.For.
                        errors[index] = ExceptionDispatchInfo.Capture(exception);
                        return;
                    }
                }
            });
            // Errors are rethrown in edge order, so only the first failing edge's exception
            // escapes, with its original stack trace.
            foreach (ExceptionDispatchInfo? error in errors)
                error?.Throw();
            return new CoatStrokeBuffer(result);
        }
        finally
        {
            foreach (CoatLineStorage? workerStorage in storage)
                workerStorage?.Dispose();
        }
    }

    /// <summary>
    /// Writes either into linePath, returning null, or into a list of pieces returned to the
    /// caller; a new piece or stroke starts wherever mapping is discontinuous.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<Pnt>> MapCurve(
        Func<double, Pnt> curve,
        double first,
        double last,
        double tolerance,
        Action<int> checkOutput,
        int minimumDepth = 4,
        CoatMeshMap.SamplingCache? sampling = null,
        CoatMeshMap.LineBatch? batch = null,
        CoatLinePath? linePath = null)
    {
        using IDisposable workspace = BeginOperation();
        var pieces = linePath is null ? new List<IReadOnlyList<Pnt>>() : null;
        var piece = linePath is null ? new List<Pnt>() : null;
        int count = 0;
        var lineStart = default(CoatPoint);
        var lineSpan = default(CoatPoint);
        // A zero-length parameter range would divide by zero in Sample's t0, so the line batch is
        // not used.
        if (first == last)
            batch = null;
        if (batch is not null)
        {
            // With a batch, source points are interpolated linearly between the two endpoints'
            // source points instead of evaluating the curve.
            lineStart = SourcePoint(first);
            CoatPoint lineEnd = SourcePoint(last);
            lineSpan = lineEnd - lineStart;
            batch.Prepare(lineStart, lineEnd);
        }
        void Add(CoatMappedPoint p)
        {
            // Reports progress on every 1024th point added: counts 1024, 2048 and so on.
            if ((++count & 1023) == 0)
                checkOutput?.Invoke(count);
            Pnt world = ToWorld(p.Point);
            if (linePath is null)
                piece!.Add(world);
            else
                linePath.Add(world);
        }
        CoatPoint SourcePoint(double t) => LayoutPoint(ToFrame(curve(t)));
        // Distance from p to segment a–b, clamping the projection to the segment; a zero-length
        // segment measures to a.
        static double Distance(CoatPoint p, CoatPoint a, CoatPoint b)
        {
            CoatPoint span = b - a;
            double length = span.Dot(span);
            double t = length > 0 ? Math.Clamp((p - a).Dot(span) / length, 0, 1) : 0;
            return (p - (a + span * t)).Length;
        }
        CurveSample Sample(double t)
        {
            if (batch is not null)
            {
                // Normalises t to 0..1 across the range; for first=2, last=4 and t=3, t0 is 0.5.
                double t0 = (t - first) / (last - first);
                CoatPoint source = lineStart + lineSpan * t0;
                if (batch.TryMap(t0, source, out CoatMappedPoint mapped, out int patch))
                    return new CurveSample(t, source, mapped, patch);
            }

            // When the batch is absent or cannot map the point, the curve is evaluated and fully
            // mapped, with patch -1 so Segment's same-patch shortcut is skipped.
            CoatPoint point = SourcePoint(t);
            return new CurveSample(t, point,
                _map.Map(point, _cancellation, sampling: sampling), -1);
        }
        void Segment(CurveSample start, CurveSample end, int depth,
                     CurveSample? knownMidpoint = null)
        {
            _cancellation.ThrowIfCancellationRequested();
            double a = start.Parameter;
            double b = end.Parameter;
            // Shortcut for segments whose ends lie on the same known patch, once the minimum depth
            // is reached.
            if (depth >= minimumDepth && start.PatchIndex >= 0
                && start.PatchIndex == end.PatchIndex)
            {
                CoatPoint span = end.Source - start.Source;
                double sourceDistanceSquared = span.Dot(span);
                // Close endpoints are accepted directly. Endpoints above the second threshold,
                // just over 0.01, are halved up to depth 24. Those between the thresholds fall
                // through to the general test.
                if (sourceDistanceSquared <= 0.009999999980000002)
                {
                    Add(end.Mapped);
                    return;
                }

                if (depth < 24 && sourceDistanceSquared > 0.01000000002)
                {
                    double split = (start.Parameter + end.Parameter) * .5;
                    // A known midpoint is reused only when its parameter is exactly equal;
                    // otherwise the curve is sampled again.
                    CurveSample middle = knownMidpoint is CurveSample known
                        && known.Parameter == split
                            ? known
                            : Sample(split);
                    Segment(start, middle, depth + 1);
                    Segment(middle, end, depth + 1);
                    return;
                }
            }
            double middleParameter = (a + b) * .5;
            CurveSample middleSample = knownMidpoint is CurveSample predetermined
                && predetermined.Parameter == middleParameter
                    ? predetermined
                    : Sample(middleParameter);
            // The quarter points are passed down as known midpoints of the two halves, saving
            // samples when floating-point arithmetic gives equal parameters.
            CurveSample start3 = Sample((3 * a + b) / 4);
            CurveSample end3 = Sample((a + 3 * b) / 4);
            CoatMappedPoint source0 = start.Mapped, source1 = end.Mapped;
            // A layer change among any of the five samples marks a possible seam, which forces
            // subdivision and may split the stroke.
            bool boundaryCandidate = source0.Layer != source1.Layer
                || source0.Layer != middleSample.Mapped.Layer
                || source0.Layer != start3.Mapped.Layer
                || source0.Layer != end3.Mapped.Layer;
            // Source length is measured along the five-sample polyline, not as the endpoint chord.
            double sourceLength =
                (start3.Source - start.Source).Length
                + (middleSample.Source - start3.Source).Length
                + (end3.Source - middleSample.Source).Length
                + (end.Source - end3.Source).Length;
            // The error is the largest deviation of the mapped middle and quarter points from the
            // straight mapped chord.
            double error = Math.Max(
                Distance(middleSample.Mapped.Point, source0.Point, source1.Point),
                Math.Max(
                    Distance(start3.Mapped.Point, source0.Point, source1.Point),
                    Distance(end3.Mapped.Point, source0.Point, source1.Point)));
            // With tolerance .001 this is min(1e-5, 1e-6) = 1e-6.
            double minimumSourceLength = Math.Min(tolerance * .01, .000001);
            bool subdivide = depth < minimumDepth || sourceLength > .1
                || error > tolerance;
            // ChordFits is consulted only when there is no layer change and ordinary subdivision
            // cannot proceed (length at most the minimum, or depth 24 or more).
            bool fits = boundaryCandidate
                || subdivide && sourceLength > minimumSourceLength && depth < 24
                || _map.ChordFits(
                    start.Mapped,
                    end.Mapped,
                    tolerance,
                    sampling);
            if (subdivide || boundaryCandidate || !fits)
            {
                // Seams and failed chord fits may recurse to depth 48, while plain subdivision is
                // limited to 24; exceeding the limit throws CoatMapException.
                int limit = boundaryCandidate || !fits ? 48 : 24;
                if (depth >= limit)
                    throw new CoatMapException(
                        "Adaptive coat precision did not converge");
                // Once a seam or misfit segment is shorter than the minimum source length, the
                // curve is broken here and the end point starts the next piece or stroke.
                if ((boundaryCandidate || !fits)
                    && sourceLength <= minimumSourceLength)
                {
                    if (linePath is null)
                    {
                        pieces!.Add(piece!);
                        piece = new List<Pnt>();
                    }
                    else
                    {
                        linePath.EndStroke();
                    }
                    Add(source1);
                    return;
                }
                Segment(start, middleSample, depth + 1, start3);
                Segment(middleSample, end, depth + 1, end3);
            }
            else
            {
                Add(source1);
            }
        }
        // The first mapped point is added before recursion; Segment adds only segment end points,
        // so no point is added twice.
        CurveSample first0 = Sample(first);
        Add(first0.Mapped);
        Segment(first0, Sample(last), 0);
        if (linePath is not null)
            linePath.EndStroke();
        else
            pieces!.Add(piece!);
        return pieces!;
    }

    /// <summary>
    /// Exception from the most recent failed projection; each projection attempt clears it first.
    /// </summary>
    internal CoatMapException? LastFailure { get; private set; }

    internal bool TryProject(Pnt sourceWorld, out Pnt mappedWorld)
    {
        using IDisposable workspace = BeginOperation();
        return TryProjectInOperation(sourceWorld, out mappedWorld);
    }

    private bool TryProjectInOperation(Pnt sourceWorld, out Pnt mappedWorld)
    {
        mappedWorld = default;
        LastFailure = null;
        _cancellation.ThrowIfCancellationRequested();
        CoatPoint frame = ToFrame(sourceWorld);
        try
        {
            // Only CoatMapException is turned into a false result; cancellation and other
            // exceptions propagate.
            CoatPoint projected = _map.Map(LayoutPoint(frame), _cancellation).Point;
            mappedWorld = ToWorld(projected);
            return true;
        }
        catch (CoatMapException exception)
        {
            LastFailure = exception;
            return false;
        }
    }

    /// <summary>
    /// Searches for a source point whose projection lands within .001 of surfaceWorld, starting
    /// from preferred or from the layout anchor at Z 0.
    /// </summary>
    internal bool TryUnproject(Pnt surfaceWorld, Pnt? preferred, out Pnt sourceWorld)
    {
        using IDisposable workspace = BeginOperation();
        sourceWorld = default;
        CoatPoint target = ToCoat(surfaceWorld);
        CoatPoint frame = preferred is Pnt p
            ? ToFrame(p)
            : new CoatPoint(_layout!.AnchorX, _layout.AnchorY, 0);
        // Gauss-Newton iteration over frame X and Y, at most 40 steps; running out of steps
        // returns false.
        for (int iteration = 0; iteration < 40; iteration++)
        {
            _cancellation.ThrowIfCancellationRequested();
            if (!TryProjectInOperation(ToWorld(frame), out Pnt currentWorld))
                return false;
            CoatPoint current = ToCoat(currentWorld);
            CoatPoint error = target - current;
            if (error.Length <= .001)
            {
                sourceWorld = ToWorld(frame);
                return true;
            }
            // Forward differences with step .0001 along frame X and Y; the later multiplication by
            // 10000 turns them into derivative estimates.
            if (!TryProjectInOperation(ToWorld(frame
                + new CoatPoint(.0001, 0, 0)), out Pnt ux)
                || !TryProjectInOperation(ToWorld(frame
                + new CoatPoint(0, .0001, 0)), out Pnt uy))
                return false;
            CoatPoint dux = (ToCoat(ux) - current) * 10000;
            CoatPoint duy = (ToCoat(uy) - current) * 10000;
            // Entries of the normal-equation matrix JᵀJ; the step below solves this 2×2 system by
            // Cramer's rule.
            double a = dux.Dot(dux), b = dux.Dot(duy), c = duy.Dot(duy);
            double det = a * c - b * b;
            // A non-finite or near-zero determinant means the two derivative directions are
            // degenerate, so the search gives up.
            if (!double.IsFinite(det) || det <= 1e-16)
                return false;
            double errorX = error.Dot(dux);
            double errorY = error.Dot(duy);
            var step = new CoatPoint(
                (errorX * c - errorY * b) / det,
                (errorY * a - errorX * b) / det,
                0);
            bool accepted = false;
            // Backtracking: the step is halved up to 13 times, down to 1/8192 of the Gauss-Newton
            // step, until the remaining error shrinks.
            for (int attempt = 0; attempt < 14; attempt++)
            {
                CoatPoint candidate = frame + step;
                if (TryProjectInOperation(ToWorld(candidate), out Pnt candidateWorld)
                    && (target - ToCoat(candidateWorld)).Length < error.Length)
                {
                    frame = candidate;
                    accepted = true;
                    break;
                }
                step *= .5;
            }
            if (!accepted)
                return false;
        }
        return false;
    }

    internal static CoatPoint ToCoat(Pnt p) => new CoatPoint(p.X, p.Y, p.Z);
    internal static Pnt ToPnt(CoatPoint p) => new Pnt(p.X, p.Y, p.Z);
    /// <summary>
    /// Reads the top three rows of the transform, four columns each, in row-major order, using the
    /// 1-based Value(row, column) indexing.
    /// </summary>
    internal static CoatLocalFrame Frame(Trsf transform) =>
    CoatLocalFrame.FromRowMajor3x4(new[]
    {
        transform.Value(1, 1), transform.Value(1, 2), transform.Value(1, 3), transform.Value(1, 4),
        transform.Value(2, 1), transform.Value(2, 2), transform.Value(2, 3), transform.Value(2, 4),
        transform.Value(3, 1), transform.Value(3, 2), transform.Value(3, 3), transform.Value(3, 4)
    });

    /// <summary>
    /// Records the frame and anchor a cached map was built for; record equality on these decides
    /// reuse.
    /// </summary>
    private sealed record CachedChart(
        CoatLocalFrame Frame,
        CoatPoint Anchor,
        CoatMeshMap Map);

    /// <summary>
    /// One curve sample: its parameter, its pre-mapping source point, its mapped point, and the
    /// batch patch index, or -1 when fully mapped.
    /// </summary>
    private readonly record struct CurveSample(
        double Parameter,
        CoatPoint Source,
        CoatMappedPoint Mapped,
        int PatchIndex);
}

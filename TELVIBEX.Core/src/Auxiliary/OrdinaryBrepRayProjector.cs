/*
 * Projects points onto a loaded B-rep by casting a ray straight down from Z = 5000 at each point's
 * X and Y and keeping the highest intersection over all faces. Load or LoadPrepared runs once to
 * wrap each face in a native intersector plus cheap box, plane and depth filters. TryProject then
 * traces one point serially, while ProjectBatch groups up to 128 points by identical XY and
 * pipelines the groups across lanes that own contiguous face ranges. Across calls the instance
 * keeps the last hit for reuse, a once-sorted face order, per-face timings, and hull bounds built
 * lazily in groups.
 */
using System.Diagnostics;
using System.Threading.Channels;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Methods change instance state without locking. Concurrency happens only inside ProjectBatch,
/// where each lane owns a disjoint face range and its own ray and counters.
/// </summary>
internal sealed class OrdinaryBrepRayProjector : IDisposable
{
    /// <summary>
    /// Maximum points per ProjectBatch call; it sizes the workspace Hits array and the Starts
    /// array, which has one extra slot for the end sentinel.
    /// </summary>
    internal const int BatchSize = 128;
    /// <summary>
    /// Rays handed from one lane to the next as a unit; 10 unique rays make 3 tiles of 4, 4 and 2.
    /// </summary>
    private const int RaysPerTile = 4;
    private const int HullBatchSize = 16;
    /// <summary>
    /// Native intersector calls a curved face must see before it is queued for a hull build.
    /// </summary>
    private const int HullSampleThreshold = 8;
    /// <summary>
    /// Height every ray starts from, pointing down -Z. Intersections at or above it are ignored,
    /// and the depth filters compare ray parameters measured down from it.
    /// </summary>
    private const double RayOriginZ = 5000d;

    /// <summary>
    /// When set, receives the source index of faces whose hits are accepted in Accept or reused by
    /// TryProject.
    /// </summary>
    private readonly ISet<int>? _displayHitFaces;
    private readonly OrdinaryBrepHullBounds.Cache? _hullCache;
    private readonly int _workerLimit;
    private readonly List<FaceQuery> _faces = new();
    private readonly List<FaceQuery> _hullPending = new(HullBatchSize);
    private readonly Lane _main = new();
    /// <summary>
    /// Set on the first eligible batch when the memory budget refuses overlapping queries; from
    /// then on every batch runs serially.
    /// </summary>
    private bool _batchUnavailable;
    private long _hullBuildTicks;
    /// <summary>
    /// Serial rays traced while the pending hull queue is non-empty; reaching 8 forces a build.
    /// </summary>
    private int _hullPendingRays;
    /// <summary>
    /// Last accepted hit, keyed by the bit patterns of its source X and Y; cleared whenever a ray
    /// fails.
    /// </summary>
    private RayHit? _previousHit;
    private int _curvedFaces;
    private BatchWorkspace? _batch;
    private bool _loaded;
    /// <summary>
    /// Faces are sorted by Priority once, against the first point TryProject traces, and later
    /// points reuse that order.
    /// </summary>
    private bool _ordered;
    private bool _disposed;

    internal OrdinaryBrepRayProjector()
        : this(null, true, null, 4)
    {
    }

    internal OrdinaryBrepRayProjector(ISet<int>? displayHitFaces)
        : this(displayHitFaces, true, null, 4)
    {
    }

    internal OrdinaryBrepRayProjector(bool useHullBounds, OrdinaryBrepHullBounds.Cache? hullCache = null, int workerLimit = 4)
        : this(null, useHullBounds, hullCache, workerLimit)
    {
    }

    internal OrdinaryBrepRayProjector(
        ISet<int>? displayHitFaces,
        bool useHullBounds,
        OrdinaryBrepHullBounds.Cache? hullCache = null,
        int workerLimit = 4)
    {
        // Caps lanes at 4 and at the processor count: a limit of 8 on a 2-core machine yields 2,
        // and 0 yields 1.
        _workerLimit = Math.Clamp(workerLimit, 1, Math.Min(4, Environment.ProcessorCount));
        _displayHitFaces = displayHitFaces;
        // Hull bounds are off when the cache is null; enabling them without a supplied cache
        // creates a private one.
        _hullCache = useHullBounds ? hullCache ?? new OrdinaryBrepHullBounds.Cache(null, null) : null;
    }

    internal long BatchedRays { get; private set; }

    internal long ReusedSuccessfulRays { get; private set; }

    internal long InputRays { get; private set; }

    internal long NativeFaceQueries => _main.NativeFaceQueries;

    internal long SkippedPlaneQueries => _main.SkippedPlaneQueries;

    internal long SkippedSpatialQueries => _main.SkippedSpatialQueries;

    internal long SkippedDepthQueries => _main.SkippedDepthQueries;

    internal long SkippedHullSpatialQueries => _main.SkippedHullSpatialQueries;

    internal long SkippedHullDepthQueries => _main.SkippedHullDepthQueries;

    internal int HullAdmittedBatches => _hullCache?.AdmittedBatches ?? 0;

    internal int HullMemoryInspections => _hullCache?.MemoryInspections ?? 0;

    internal double HullMemoryInspectionMilliseconds => _hullCache?.MemoryInspectionMilliseconds ?? 0d;

    internal int HullBuiltFaces => _hullCache?.BuiltFaces ?? 0;

    internal long HullCacheBytes => _hullCache?.CachedBytes ?? 0L;

    /// <summary>
    /// Converts accumulated Stopwatch ticks to milliseconds using the timer frequency.
    /// </summary>
    internal double HullBuildMilliseconds => _hullBuildTicks * 1000d / Stopwatch.Frequency;

    internal int ComputedFaceBounds { get; private set; }

    internal int ReusedFaceBounds { get; private set; }

    internal int? LastHitSourceIndex { get; private set; }

    /// <summary>
    /// True when both points have bit-identical X and Y and the left X is finite. Because the
    /// comparison is bitwise, 0.0 and -0.0 count as different rays; Z is ignored.
    /// </summary>
    private static bool SameRay(Pnt left, Pnt right) =>
        double.IsFinite(left.X) &&
        BitConverter.DoubleToInt64Bits(left.X) == BitConverter.DoubleToInt64Bits(right.X) &&
        BitConverter.DoubleToInt64Bits(left.Y) == BitConverter.DoubleToInt64Bits(right.Y);

    /// <summary>
    /// Traces each point through TryProject in order, so serial results also update the
    /// previous-hit cache and face statistics. A failed point keeps its input position with a null
    /// face.
    /// </summary>
    private void SerialSamples(Pnt[] points, Sample[] output, int first, int end)
    {
        for (var index = first; index < end; index++)
        {
            TryProject(points[index], out var projected);
            output[index] = new Sample(projected, LastHitSourceIndex);
        }
    }

    /// <summary>
    /// Keeps hull builds out of the parallel phase. It flushes anything TryProject queued, queues
    /// every eligible curved face that has reached the sample threshold, and builds in groups of
    /// 16, so TraceRange never edits the pending list while lanes run.
    /// </summary>
    private void PrepareBatchHulls()
    {
        if (_hullCache == null)
            return;

        if (_hullPending.Count != 0)
            BuildPendingHulls();

        foreach (var face in _faces)
        {
            if (face.SupportsHull && !face.HullAttempted && face.NativeSamples >= HullSampleThreshold)
            {
                face.HullAttempted = true;
                _hullPending.Add(face);
                if (_hullPending.Count == HullBatchSize)
                    BuildPendingHulls();
            }
        }

        if (_hullPending.Count != 0)
            BuildPendingHulls();
    }

    /// <summary>
    /// Splits the ordered faces into one contiguous range per lane of about equal weight, where a
    /// face weighs 1 plus its measured native query ticks. With four faces of weight 1 and two
    /// lanes: total 4, target 2, faces 0 and 1 go to lane 0, so Partitions becomes [0, 2, 4].
    /// Partitions[0] stays at its initial zero.
    /// </summary>
    private void BalanceFaceRanges(BatchWorkspace batch)
    {
        long totalWork = 0L;
        foreach (var face in _faces)
            totalWork += 1L + face.WorkTicks;

        var next = 0;
        long assignedWork = 0L;
        var laneCount = batch.Lanes.Length;
        for (var lane = 1; lane < laneCount; lane++)
        {
            var target = totalWork * lane / laneCount;
            // Leaves at least one face for each later lane.
            var last = _faces.Count - (laneCount - lane);
            // The do-while gives each lane at least one face. It keeps adding while the next face
            // brings the running total closer to the target than stopping would.
            do
            {
                assignedWork += 1L + _faces[next++].WorkTicks;
            }
            while (next < last &&
                   assignedWork < target &&
                   Math.Abs(assignedWork + 1L + _faces[next].WorkTicks - target) <= target - assignedWork);

            batch.Partitions[lane] = next;
        }

        batch.Partitions[laneCount] = _faces.Count;

        // Halving after each balance lets recent timings outweigh older ones.
        foreach (var face in _faces)
            face.WorkTicks /= 2L;
    }

    /// <summary>
    /// Runs a pipeline. Lane 0 traces each tile against its face range on the calling thread, then
    /// posts the tile index to lane 1, which traces the same rays against its own range, and so on.
    /// A tile reaches lane k only after lane k-1 has finished it, so each Hit is updated by one
    /// lane at a time, in face order, and an earlier lane's hit still prunes later ranges.
    /// </summary>
    private void RunFaceRanges(BatchWorkspace batch, Pnt[] points, int unique)
    {
        var laneCount = batch.Lanes.Length;
        // Ceiling division: 9 unique rays give 3 tiles.
        var tiles = (unique + RaysPerTile - 1) / RaysPerTile;
        // One single-reader, single-writer channel links each pair of neighbouring lanes.
        // Continuations stay asynchronous, so a writer does not run the next stage inline.
        var links = new Channel<int>[laneCount - 1];
        for (var index = 0; index < links.Length; index++)
        {
            links[index] = Channel.CreateUnbounded<int>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            });
        }

        // Later stages start first so they are already waiting on their channels; stages[0] is
        // filled once lane 0 finishes or fails.
        var stages = new Task[laneCount];
        for (var stage = 1; stage < laneCount; stage++)
            stages[stage] = RunStage(stage);

        try
        {
            for (var tile = 0; tile < tiles; tile++)
                RunTile(0, tile);

            stages[0] = Task.CompletedTask;
        }
        catch (Exception ex)
        {
            stages[0] = Task.FromException(ex);
        }
        finally
        {
            // Completing the first link, with lane 0's exception if there is one, lets the
            // downstream stages drain and then complete their own outgoing links in turn.
            links[0].Writer.TryComplete(stages[0]?.Exception?.InnerException);
        }

        // Blocks until every stage ends and rethrows a stage failure.
        Task.WhenAll(stages).GetAwaiter().GetResult();

        // Moves the per-lane counters into the main lane and zeroes them for the next batch.
        foreach (var lane in batch.Lanes)
            _main.AddCountsFrom(lane);

        void RunTile(int stage, int tile)
        {
            // Runs the shared progress check once per tile.
            SurfaceCoatWorkspace.CheckProgress(false);
            var first = tile * RaysPerTile;
            var end = Math.Min(unique, first + RaysPerTile);
            for (var ray = first; ray < end; ray++)
            {
                TraceRange(
                    points[batch.Starts[ray]],
                    batch.Partitions[stage],
                    batch.Partitions[stage + 1],
                    batch.Lanes[stage],
                    ref batch.Hits[ray],
                    true);
            }

            if (stage < links.Length)
                links[stage].Writer.TryWrite(tile);
        }

        // Drains its input channel until the previous stage completes it, then completes its own
        // output, passing on any exception caught while reading or tracing.
        async Task RunStage(int stage)
        {
            Exception? failure = null;
            try
            {
                var input = links[stage - 1].Reader;
                while (await input.WaitToReadAsync(default).ConfigureAwait(false))
                {
                    while (input.TryRead(out var tile))
                        RunTile(stage, tile);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                if (stage < links.Length)
                    links[stage].Writer.TryComplete(failure);
            }
        }
    }

    /// <summary>
    /// Projects up to 128 points and writes one Sample per point at the same index. When
    /// parallelism can't help, it falls back to TryProject per point. Otherwise it reuses a leading
    /// run that matches the previous hit, groups consecutive bit-identical XY points into single
    /// rays, traces the groups in parallel, and copies each found hit to every point of its group.
    /// </summary>
    internal void ProjectBatch(Pnt[] points, int count, Sample[] output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (count < 0 || count > BatchSize || count > points.Length || count > output.Length)
            throw new ArgumentOutOfRangeException(nameof(count));

        // Runs serially when one worker is allowed, fewer than two curved faces exist, the batch
        // has fewer than 12 points, or batching was refused.
        if (_workerLimit == 1 || _curvedFaces < 2 || count < 12 || _batchUnavailable)
        {
            SerialSamples(points, output, 0, count);
            return;
        }

        // The first eligible batch only checks the memory budget and creates the workspace, with
        // lanes capped by the face count, then runs serially. That serial pass also lets
        // TryProject sort the faces and record the timings and sample counts that later batches
        // use.
        if (_batch == null)
        {
            _batchUnavailable = !SurfaceMeshMemoryBudget.CanOverlapMappingQueries(_workerLimit);
            if (!_batchUnavailable)
                _batch = new BatchWorkspace(Math.Min(_workerLimit, _faces.Count));

            SerialSamples(points, output, 0, count);
            return;
        }

        var batch = _batch;
        var reused = 0;
        // Leading points whose X and Y bits match the previous hit are answered without tracing.
        while (reused < count && _previousHit is { } previous &&
               previous.XBits == BitConverter.DoubleToInt64Bits(points[reused].X) &&
               previous.YBits == BitConverter.DoubleToInt64Bits(points[reused].Y))
        {
            output[reused++] = new Sample(previous.Point, previous.SourceIndex);
            LastHitSourceIndex = previous.SourceIndex;
            InputRays++;
            ReusedSuccessfulRays++;
        }

        if (reused == count)
            return;

        // Groups consecutive points with identical XY: Starts[g] is group g's first point and
        // Hits[g] its ray state. For points A, A, B with nothing reused, Starts becomes [0, 2]
        // followed by the sentinel 3.
        var unique = 0;
        for (var index = reused; index < count; index++)
        {
            // The first remaining point always opens a group, and a point after a non-finite X
            // always opens one.
            if (index <= reused || !SameRay(points[index - 1], points[index]))
            {
                batch.Starts[unique] = index;
                batch.Hits[unique++] = new Hit(points[index]);
            }
        }

        // End sentinel, so group g spans Starts[g] up to Starts[g+1].
        batch.Starts[unique] = count;

        // Too few distinct rays to pay for the pipeline, so the whole remainder, duplicates
        // included, is traced serially.
        if (unique < 8)
        {
            SerialSamples(points, output, reused, count);
            return;
        }

        PrepareBatchHulls();
        BalanceFaceRanges(batch);
        RunFaceRanges(batch, points, unique);
        BatchedRays += unique;

        // Walks groups in input order, so the previous-hit cache ends up describing the last group
        // handled.
        for (var ray = 0; ray < unique; ray++)
        {
            var first = batch.Starts[ray];
            var end = batch.Starts[ray + 1];
            var hit = batch.Hits[ray];
            // A found, finished hit is copied to every point in its group, and the extra points
            // count as reused.
            if (hit.Found && !hit.Unfinished)
            {
                Accept(points[first], in hit);
                for (var index = first; index < end; index++)
                    output[index] = new Sample(hit.Point, hit.Face);

                InputRays += end - first;
                ReusedSuccessfulRays += end - first - 1;
            }
            else
            {
                // A miss or an unfinished query leaves the first point unprojected with no face,
                // and the rest of its group is retried serially through TryProject.
                InputRays++;
                LastHitSourceIndex = null;
                _previousHit = null;
                output[first] = new Sample(points[first], null);
                SerialSamples(points, output, first + 1, end);
            }
        }
    }

    /// <summary>
    /// Permits exactly one load per instance.
    /// </summary>
    private void BeginLoad()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_loaded)
            throw new InvalidOperationException("Projection cache is already loaded.");

        _loaded = true;
    }

    /// <summary>
    /// Wraps every face of the shape in an intersector. Any failure disposes the whole projector,
    /// so a partly loaded instance can't be used afterwards.
    /// </summary>
    internal void Load(TopoDS_Shape target)
    {
        BeginLoad();
        try
        {
            foreach (var face in TopoDSShapeExtensions.Faces(target, true))
            {
                // The face handle is disposed right after AddFace has built its intersector and
                // bounds from it.
                using (face)
                {
                    AddFace(face, _faces.Count, null);
                }
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads faces whose XY bounds were computed earlier. The faces stay owned by prepared and are
    /// not disposed here.
    /// </summary>
    internal void LoadPrepared(PreparedFaces prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        BeginLoad();
        try
        {
            foreach (var entry in prepared.Entries)
                AddFace(entry.Face, entry.SourceIndex, entry.Bounds);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the per-face query: an intersector with tolerance 0.1, the XY box, the ray lower
    /// bound, hull eligibility, and, for planes, the origin and normal used by Priority and
    /// MissesRange.
    /// </summary>
    private void AddFace(TopoDS_Face face, int sourceIndex, ExactXyBounds? bounds)
    {
        // Checks progress every 128 faces, at counts 0, 128, 256 and so on.
        if ((_faces.Count & 127) == 0)
            SurfaceCoatWorkspace.CheckProgress(true);

        var query = new FaceQuery
        {
            SourceIndex = sourceIndex,
            Query = new IntCurvesFace_Intersector(face, 0.1)
        };

        // If adding fails, the new intersector is released here because the list does not hold it
        // yet.
        try
        {
            _faces.Add(query);
        }
        catch
        {
            query.Query.Dispose();
            throw;
        }

        if (bounds.HasValue)
        {
            query.ApplyXyBounds(bounds.Value);
            ReusedFaceBounds++;
        }
        else
        {
            ComputedFaceBounds++;
            query.ReadXyBounds(face);
        }

        query.ReadNativeRayLowerBound();

        var surfaceType = query.Query.SurfaceType();
        // Only Bezier and B-spline faces with a finite depth bound take part in hulls and count as
        // curved faces for batching.
        query.SupportsHull = query.HasNativeRayLowerBound &&
            surfaceType is GeomAbs_SurfaceType.GeomAbs_BezierSurface or GeomAbs_SurfaceType.GeomAbs_BSplineSurface;

        if (query.SupportsHull)
            _curvedFaces++;

        // Only planes record plane data. A failure while reading it, or a non-finite origin or
        // normal, leaves HasPlane false, which turns the plane filters off.
        if (surfaceType != GeomAbs_SurfaceType.GeomAbs_Plane)
            return;

        try
        {
            using var surface = new BRepAdaptor_Surface(face);
            var plane = surface.Plane();
            query.Origin = plane.Location;
            query.Normal = plane.Axis.Direction;
            query.HasPlane =
                double.IsFinite(query.Origin.X) &&
                double.IsFinite(query.Origin.Y) &&
                double.IsFinite(query.Origin.Z) &&
                double.IsFinite(query.Normal.X) &&
                double.IsFinite(query.Normal.Y) &&
                double.IsFinite(query.Normal.Z);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            query.HasPlane = false;
        }
    }

    /// <summary>
    /// Builds hulls for all queued faces in one cache call and stores them by position. The queue
    /// and ray count are cleared even on failure, and HullAttempted stays set, so those faces are
    /// not queued again.
    /// </summary>
    private void BuildPendingHulls()
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            var queries = new IntCurvesFace_Intersector[_hullPending.Count];
            for (var index = 0; index < queries.Length; index++)
                queries[index] = _hullPending[index].Query;

            // Faces past the end of the returned array keep a null Hull.
            var hulls = _hullCache!.TryBuildBatch(queries);
            for (var index = 0; index < hulls.Length; index++)
                _hullPending[index].Hull = hulls[index];
        }
        finally
        {
            _hullBuildTicks += Stopwatch.GetTimestamp() - started;
            _hullPending.Clear();
            _hullPendingRays = 0;
        }
    }

    /// <summary>
    /// Traces one ray against faces first to end-1 of the current order and keeps the highest
    /// intersection in hit. Cheap tests run first (XY box, plane side, depth bound, then hull), and
    /// only survivors reach the native intersector. Passing the running hit in lets each accepted
    /// hit narrow the window for the faces after it.
    /// </summary>
    private void TraceRange(Pnt point, int first, int end, Lane lane, ref Hit hit, bool batched)
    {
        // A ray already stopped by an unfinished query in an earlier lane is not traced further.
        if (hit.Unfinished)
            return;

        // Each lane keeps one reusable line pointing down -Z and only moves its location.
        lane.Ray ??= new gp_Lin(new Pnt(0d, 0d, RayOriginZ), new Dir(0d, 0d, -1d));
        lane.Ray.SetLocation(new Pnt(point.X, point.Y, RayOriginZ));

        for (var index = first; index < end; index++)
        {
            var face = _faces[index];
            if (face.MissesXy(point))
            {
                lane.SkippedSpatialQueries++;
                continue;
            }

            // Once a hit exists, only the Z window from 1 below it up to the origin is tested;
            // otherwise the window reaches down to -5000.
            if (face.MissesRange(point, hit.Found ? Math.Max(-RayOriginZ, hit.Z - 1d) : -RayOriginZ))
            {
                lane.SkippedPlaneQueries++;
                continue;
            }

            // The face starts deeper along the ray than the accepted hit's parameter.
            if (hit.Found && face.IsBeyondAcceptedHit(hit.W))
            {
                lane.SkippedDepthQueries++;
                continue;
            }

            if (_hullCache != null && face.SupportsHull)
            {
                // Only serial traces queue hull builds, and the queue holds at most 16 faces.
                if (!batched && !face.HullAttempted && face.NativeSamples >= HullSampleThreshold &&
                    _hullPending.Count < HullBatchSize)
                {
                    face.HullAttempted = true;
                    _hullPending.Add(face);
                }

                // A face without a built hull is not rejected here.
                var rejection = face.Hull?.Reject(point, hit.Found, hit.Z) ?? OrdinaryBrepHullBounds.Rejection.None;
                if (rejection == OrdinaryBrepHullBounds.Rejection.Spatial)
                {
                    lane.SkippedHullSpatialQueries++;
                    continue;
                }

                if (rejection == OrdinaryBrepHullBounds.Rejection.Depth)
                {
                    lane.SkippedHullDepthQueries++;
                    continue;
                }

                // Native samples are counted only up to the threshold that makes the face eligible
                // for a hull.
                if (face.NativeSamples < HullSampleThreshold)
                    face.NativeSamples++;
            }

            lane.NativeFaceQueries++;
            // Query time is measured only once a batch workspace exists, and it feeds
            // BalanceFaceRanges.
            var started = _batch == null ? 0L : Stopwatch.GetTimestamp();
            face.Query.Perform(lane.Ray, 0d, 10000d);
            if (_batch != null)
                face.WorkTicks += Stopwatch.GetTimestamp() - started;

            // An unfinished native query abandons the ray, and callers treat it as a failure even
            // if a hit was already found.
            if (!face.Query.IsDone())
            {
                hit.Unfinished = true;
                return;
            }

            // Native point indices are 1-based.
            var pointCount = face.Query.NbPnt();
            for (var pointIndex = 1; pointIndex <= pointCount; pointIndex++)
            {
                var candidate = face.Query.Pnt(pointIndex);
                var parameter = face.Query.WParameter(pointIndex);
                if (candidate.Z >= RayOriginZ)
                    continue;

                // Prefers higher Z, then a smaller ray parameter, then a lower source index, which
                // makes ties deterministic.
                if (candidate.Z > hit.Z ||
                    candidate.Z == hit.Z &&
                    (parameter < hit.W || parameter == hit.W && face.SourceIndex < hit.Face))
                {
                    hit.Point = candidate;
                    hit.Z = candidate.Z;
                    hit.W = parameter;
                    hit.Face = face.SourceIndex;
                    hit.Found = true;
                }
            }
        }
    }

    /// <summary>
    /// Records an accepted hit: sets LastHitSourceIndex, reports the face, and caches the hit for
    /// reuse only when the source X and Y are finite.
    /// </summary>
    private void Accept(Pnt source, in Hit hit)
    {
        LastHitSourceIndex = hit.Face;
        _displayHitFaces?.Add(hit.Face);
        _previousHit = double.IsFinite(source.X) && double.IsFinite(source.Y)
            ? new RayHit(
                BitConverter.DoubleToInt64Bits(source.X),
                BitConverter.DoubleToInt64Bits(source.Y),
                hit.Point,
                hit.Face)
            : null;
    }

    /// <summary>
    /// Traces one point. It returns true with the hit point, or false with the input point
    /// unchanged and LastHitSourceIndex null. A point whose X and Y bits match the previous hit
    /// gets that hit back without tracing.
    /// </summary>
    internal bool TryProject(Pnt point, out Pnt projected)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        projected = point;
        LastHitSourceIndex = null;
        InputRays++;

        var xBits = BitConverter.DoubleToInt64Bits(point.X);
        var yBits = BitConverter.DoubleToInt64Bits(point.Y);
        if (_previousHit is { } previous && previous.XBits == xBits && previous.YBits == yBits)
        {
            projected = previous.Point;
            LastHitSourceIndex = previous.SourceIndex;
            _displayHitFaces?.Add(previous.SourceIndex);
            ReusedSuccessfulRays++;
            return true;
        }

        // Cleared before tracing, so after a miss no earlier hit is reused.
        _previousHit = null;

        // Pending hulls are built when the queue is full or after 8 rays traced with it non-empty,
        // so builds are grouped rather than made per face.
        if (_hullPending.Count == HullBatchSize || _hullPendingRays >= 8)
            BuildPendingHulls();

        // Sorts once, highest Priority at this point first and ties by source index, so likely top
        // faces are traced early and their hits prune the rest.
        if (!_ordered)
        {
            _faces.Sort((left, right) =>
            {
                var comparison = right.Priority(point).CompareTo(left.Priority(point));
                return comparison == 0 ? left.SourceIndex.CompareTo(right.SourceIndex) : comparison;
            });
            _ordered = true;
        }

        var hit = new Hit(point);
        TraceRange(point, 0, _faces.Count, _main, ref hit, false);

        // Counts rays toward the next forced build only while work is queued.
        if (_hullPending.Count != 0)
            _hullPendingRays++;

        // Unfinished traces are failures even when some face was hit.
        if (!hit.Found || hit.Unfinished)
            return false;

        projected = hit.Point;
        Accept(point, in hit);
        return true;
    }

    /// <summary>
    /// Idempotent. It logs statistics first, while the counters are still readable, then releases
    /// every intersector, the batch lanes and the main lane's ray.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        SurfaceMemoryTrace.Step(
            "projection.brep.rays",
            $"faces={_faces.Count};nativeFaceQueries={NativeFaceQueries};skippedPlaneQueries={SkippedPlaneQueries};skippedSpatialQueries={SkippedSpatialQueries};skippedDepthQueries={SkippedDepthQueries};computedFaceBounds={ComputedFaceBounds};reusedFaceBounds={ReusedFaceBounds};inputRays={InputRays};reusedSuccessfulRays={ReusedSuccessfulRays};batchedRays={BatchedRays};hullAdmittedBatches={HullAdmittedBatches};hullMemoryInspections={HullMemoryInspections};hullMemoryInspectionMs={HullMemoryInspectionMilliseconds:F3};hullBuiltFaces={HullBuiltFaces};hullCacheBytes={HullCacheBytes};hullBuildMs={HullBuildMilliseconds:F3};skippedHullSpatialQueries={SkippedHullSpatialQueries};skippedHullDepthQueries={SkippedHullDepthQueries}");

        foreach (var face in _faces)
            face.Query.Dispose();

        _faces.Clear();
        _hullPending.Clear();
        _batch?.Dispose();
        _main.Dispose();
    }

    /// <summary>
    /// Per-batch scratch reused across calls: one Lane per worker, lane face boundaries, group
    /// starts with an end sentinel, and one Hit per group.
    /// </summary>
    private sealed class BatchWorkspace : IDisposable
    {
        internal readonly Lane[] Lanes;
        internal readonly int[] Partitions;
        internal readonly int[] Starts = new int[BatchSize + 1];
        internal readonly Hit[] Hits = new Hit[BatchSize];

        internal BatchWorkspace(int workers)
        {
            Lanes = new Lane[workers];
            for (var index = 0; index < workers; index++)
                Lanes[index] = new Lane();

            Partitions = new int[workers + 1];
        }

        public void Dispose()
        {
            foreach (var lane in Lanes)
                lane.Dispose();
        }
    }

    /// <summary>
    /// Axis-aligned XY extent of a face; the default value has Valid false and means no usable
    /// bounds.
    /// </summary>
    internal readonly record struct ExactXyBounds(bool Valid, double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// Void, non-finite or inverted boxes yield default.
        /// </summary>
        internal static ExactXyBounds Read(Bnd_Box box)
        {
            if (box.IsVoid())
                return default;

            var min = box.CornerMin();
            var max = box.CornerMax();
            if (!double.IsFinite(min.X) || !double.IsFinite(min.Y) ||
                !double.IsFinite(max.X) || !double.IsFinite(max.Y) ||
                min.X > max.X || min.Y > max.Y)
            {
                return default;
            }

            return new ExactXyBounds(true, min.X, min.Y, max.X, max.Y);
        }
    }

    /// <summary>
    /// Faces with precomputed bounds for LoadPrepared. It owns the faces and disposes each one on
    /// Dispose, after which Entries and Add throw.
    /// </summary>
    internal sealed class PreparedFaces : IDisposable
    {
        private readonly List<Entry> _entries = new();
        private bool _disposed;

        internal IReadOnlyList<Entry> Entries
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _entries;
            }
        }

        internal void Add(TopoDS_Face face, int sourceIndex, ExactXyBounds bounds)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _entries.Add(new Entry(face, sourceIndex, bounds));
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            foreach (var entry in _entries)
                entry.Face.Dispose();

            _entries.Clear();
        }

        internal readonly record struct Entry(TopoDS_Face Face, int SourceIndex, ExactXyBounds Bounds);
    }

    /// <summary>
    /// Mutable per-face state: the intersector, the filters derived at load, and the adaptive
    /// counters for hulls and load balancing.
    /// </summary>
    private sealed class FaceQuery
    {
        internal IntCurvesFace_Intersector Query = null!;
        internal int SourceIndex;
        internal bool HasPlane;
        internal Pnt Origin;
        internal Dir Normal;
        internal bool HasXyBounds;
        internal double MinX;
        internal double MinY;
        internal double MaxX;
        internal double MaxY;
        internal bool HasNativeRayLowerBound;
        internal double NativeRayLowerBound;
        internal bool SupportsHull;
        internal bool HullAttempted;
        internal int NativeSamples;
        internal long WorkTicks;
        internal OrdinaryBrepHullBounds? Hull;

        /// <summary>
        /// Derives the smallest ray parameter at which the ray can reach the intersector's box,
        /// widened by 5% of the box depth and a small tolerance. For a box with Z from 0 to 10:
        /// near is 4990 and far 5000, the margin is 0.5, so the bound is 4989.5 - 0.001 = 4989.499.
        /// </summary>
        internal void ReadNativeRayLowerBound()
        {
            try
            {
                using var box = Query.Bounding();
                // Open or void boxes leave the bound unset, which turns off depth pruning and hull
                // support for the face.
                if (box.IsVoid() || box.IsOpenXmin() || box.IsOpenXmax() || box.IsOpenYmin() ||
                    box.IsOpenYmax() || box.IsOpenZmin() || box.IsOpenZmax())
                {
                    return;
                }

                var min = box.CornerMin();
                var max = box.CornerMax();
                if (!double.IsFinite(min.Z) || !double.IsFinite(max.Z) || min.Z > max.Z)
                    return;

                var near = (max.Z - RayOriginZ) / -1d;
                var far = (min.Z - RayOriginZ) / -1d;
                var margin = 0.05 * (far - near);
                near -= margin;
                far += margin;
                // Flat boxes get a minimum width.
                if (far - near < 1e-10)
                {
                    near -= 1e-10;
                    far += 1e-10;
                }

                if (!double.IsFinite(near) || !double.IsFinite(far) || near > far)
                    return;

                var tolerance = Math.Max(0.001, Math.Max(Math.Abs(near), Math.Abs(far)) * 1e-10);
                NativeRayLowerBound = near - tolerance;
                HasNativeRayLowerBound = double.IsFinite(NativeRayLowerBound);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                HasNativeRayLowerBound = false;
            }
        }

        /// <summary>
        /// True when the face can only be reached farther along the ray than the accepted hit.
        /// </summary>
        internal bool IsBeyondAcceptedHit(double bestW) =>
            HasNativeRayLowerBound && double.IsFinite(bestW) && NativeRayLowerBound > bestW;

        /// <summary>
        /// A failure while measuring leaves the face without an XY box, so it is not skipped
        /// spatially.
        /// </summary>
        internal void ReadXyBounds(TopoDS_Face face)
        {
            try
            {
                using var box = new Bnd_Box();
                BRepBndLib.Add(face, box, false);
                ApplyXyBounds(ExactXyBounds.Read(box));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                HasXyBounds = false;
            }
        }

        /// <summary>
        /// Pads valid bounds by max(1, 1e-10 times the largest coordinate magnitude), so bounds 0
        /// to 10 become -1 to 11. Invalid input leaves the existing bounds untouched.
        /// </summary>
        internal void ApplyXyBounds(ExactXyBounds bounds)
        {
            if (!bounds.Valid)
                return;

            var magnitude = Math.Max(
                Math.Max(Math.Abs(bounds.MinX), Math.Abs(bounds.MaxX)),
                Math.Max(Math.Abs(bounds.MinY), Math.Abs(bounds.MaxY)));
            var margin = Math.Max(1d, magnitude * 1e-10);
            MinX = bounds.MinX - margin;
            MaxX = bounds.MaxX + margin;
            MinY = bounds.MinY - margin;
            MaxY = bounds.MaxY + margin;
            HasXyBounds = double.IsFinite(MinX) && double.IsFinite(MaxX) &&
                          double.IsFinite(MinY) && double.IsFinite(MaxY);
        }

        /// <summary>
        /// A face without bounds never misses.
        /// </summary>
        internal bool MissesXy(Pnt point) =>
            HasXyBounds && (point.X < MinX || point.X > MaxX || point.Y < MinY || point.Y > MaxY);

        /// <summary>
        /// Estimated height of the face under the point, used for ordering. For a plane with
        /// |normal Z| at least 0.25 it is the plane's Z there; otherwise it is the box top from the
        /// depth bound, or negative infinity. A plane through (0,0,10) with normal (0,0.6,0.8) at
        /// point (0,5) gives 10 - 3/0.8 = 6.25.
        /// </summary>
        internal double Priority(Pnt point)
        {
            if (HasPlane && Math.Abs(Normal.Z) >= 0.25)
            {
                var z = Origin.Z - ((point.X - Origin.X) * Normal.X + (point.Y - Origin.Y) * Normal.Y) / Normal.Z;
                if (double.IsFinite(z))
                    return z;
            }

            if (!HasNativeRayLowerBound)
                return double.NegativeInfinity;

            // Converts the ray parameter back to a height.
            return RayOriginZ - NativeRayLowerBound;
        }

        /// <summary>
        /// True when a plane face cannot be crossed between lowZ and the origin, because the signed
        /// distances of both segment ends share a sign beyond tolerance. For the plane z = 10 with
        /// normal (0,0,1) and lowZ 19, the distances are 9 and 4990, both above 0.1, so the plane
        /// is skipped.
        /// </summary>
        internal bool MissesRange(Pnt point, double lowZ)
        {
            if (!HasPlane)
                return false;

            var offset = Normal.X * (point.X - Origin.X) + Normal.Y * (point.Y - Origin.Y);
            var low = offset + Normal.Z * (lowZ - Origin.Z);
            var high = offset + Normal.Z * (RayOriginZ - Origin.Z);
            var scale =
                Math.Abs(Normal.X) * Math.Max(Math.Abs(point.X), Math.Abs(Origin.X)) +
                Math.Abs(Normal.Y) * Math.Max(Math.Abs(point.Y), Math.Abs(Origin.Y)) +
                Math.Abs(Normal.Z) * Math.Max(RayOriginZ, Math.Max(Math.Abs(lowZ), Math.Abs(Origin.Z)));
            // The tolerance grows with coordinate size but is at least 0.1.
            var tolerance = Math.Max(0.1, scale * 1e-10);
            return double.IsFinite(low) && double.IsFinite(high) && double.IsFinite(tolerance) &&
                   (low > tolerance && high > tolerance || low < -tolerance && high < -tolerance);
        }
    }

    /// <summary>
    /// Cached hit keyed by the exact bit patterns of the source X and Y.
    /// </summary>
    private readonly record struct RayHit(long XBits, long YBits, Pnt Point, int SourceIndex);

    /// <summary>
    /// Running best intersection for one ray; Point starts as the source, so a miss returns the
    /// input.
    /// </summary>
    private struct Hit
    {
        internal Pnt Point;
        internal double Z;
        internal double W;
        internal int Face;
        internal bool Found;
        internal bool Unfinished;

        /// <summary>
        /// Sentinel values (lowest Z, largest parameter and face index) let any first candidate
        /// win.
        /// </summary>
        internal Hit(Pnt source)
        {
            Point = source;
            Z = double.MinValue;
            W = double.MaxValue;
            Face = int.MaxValue;
            Found = false;
            Unfinished = false;
        }
    }

    /// <summary>
    /// Per-worker state with its own reusable ray and counters, so lanes never write to each
    /// other's fields.
    /// </summary>
    private sealed class Lane : IDisposable
    {
        internal gp_Lin? Ray;
        internal long NativeFaceQueries;
        internal long SkippedPlaneQueries;
        internal long SkippedSpatialQueries;
        internal long SkippedDepthQueries;
        internal long SkippedHullSpatialQueries;
        internal long SkippedHullDepthQueries;

        /// <summary>
        /// Moves counts from another lane and zeroes them there, so repeated merges don't double
        /// count.
        /// </summary>
        internal void AddCountsFrom(Lane lane)
        {
            NativeFaceQueries += lane.NativeFaceQueries;
            lane.NativeFaceQueries = 0L;
            SkippedPlaneQueries += lane.SkippedPlaneQueries;
            lane.SkippedPlaneQueries = 0L;
            SkippedSpatialQueries += lane.SkippedSpatialQueries;
            lane.SkippedSpatialQueries = 0L;
            SkippedDepthQueries += lane.SkippedDepthQueries;
            lane.SkippedDepthQueries = 0L;
            SkippedHullSpatialQueries += lane.SkippedHullSpatialQueries;
            lane.SkippedHullSpatialQueries = 0L;
            SkippedHullDepthQueries += lane.SkippedHullDepthQueries;
            lane.SkippedHullDepthQueries = 0L;
        }

        public void Dispose()
        {
            Ray?.Dispose();
        }
    }

    /// <summary>
    /// Face is null when the point was not projected.
    /// </summary>
    internal readonly record struct Sample(Pnt Point, int? Face);
}

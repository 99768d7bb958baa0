/*
 * Builds a machining plan for relief output from one or more slice sources plus optional polishing
 * curves. Complete must run after every Add and AddPolishing call and before Count, Read or the
 * counts are used, because it fills the plane table, the index maps and the eligibility sets. With
 * one source the plan keeps that source's own plane numbering. With several, it merges their world
 * heights into one descending plane list and maps each source's local layer index to a shared
 * index. Read then streams either a plane-by-plane merge of all sources or per-source ordered runs
 * with interleaved surface polishing, followed by standalone and planar polishing layers.
 */
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 把选中的一个或多个切片来源按高度合并成一个连续的加工层序列。
/// </summary>
internal sealed class OrdinaryReliefLayerPlan {
    /// <summary>
    /// Maps a source's local layer index to an index in _planes, as _indices[source][local]; with a
    /// single source this mapping is the identity.
    /// </summary>
    private int[][] _indices = null!;
    /// <summary>
    /// Plane heights indexed by shared plane number: world heights when HasAbsolutePlanes is true,
    /// otherwise the single source's relative planes; after a multi-source merge they run from high
    /// to low.
    /// </summary>
    private double[] _planes = null!;
    /// <summary>
    /// Per-source set of allowed local indices; a null entry makes AcceptsSource fall back to the
    /// request's layer and Z limits.
    /// </summary>
    private HashSet<int>[] _sourceEligible = null!;
    private readonly ReliefMarkRequest _request;
    private readonly List<Source> _sources = [];
    private readonly List<ReliefPolishingExecutionSource> _polishing = [];
    /// <summary>
    /// Mesh readers keyed by owner slot, so surface polishing can project onto the model that owns
    /// it; the mesh is read only when a projection first needs it.
    /// </summary>
    private readonly Dictionary<int, Func<CancellationToken, IReadOnlyList<(Pnt Origin, Pnt Edge1, Pnt Edge2)>>> _surfaceMeshes = [];

    internal OrdinaryReliefLayerPlan(ReliefMarkRequest request) => _request = request;

    internal int Count => _planes.Length;
    internal double Top { get; private set; }
    internal double Bottom { get; private set; }
    internal (double MinX, double MaxX, double MinY, double MaxY) Bounds { get; private set; }
    internal bool HasAbsolutePlanes { get; private set; }
    internal bool UsesRelativeDatum => _sources.Count == 1 && _sources[0].Top is null;
    internal int[]? EligibleIndices { get; private set; }
    /// <summary>
    /// WorldPlanes must run parallel to RelativePlanes, so that the world height at position i
    /// matches local layer i. Read yields layers whose Index is that local number. Slot links a
    /// source to polishing children through OwnerSlot, and Pitch sets how deep each surface
    /// polishing stage goes.
    /// </summary>
    internal sealed record Source(IReadOnlyList<double>? WorldPlanes, IReadOnlyList<double> RelativePlanes,
        double? Top, double? Bottom, Func<CancellationToken, IEnumerable<ReliefLayer>> Read,
        (double MinX, double MaxX, double MinY, double MaxY) Bounds, int[]? EligibleSourceIndices = null,
        int? CleaningEveryNLayers = null, int Slot = -1, double Pitch = 0,
        ReliefProcessingProgram? Program = null, Func<ReliefProcessingRun, CancellationToken,
            IEnumerable<ReliefLayer>>? ReadRun = null);

    internal void Add(Source source) => _sources.Add(source);
    /// <summary>
    /// Combines every source rectangle with every polishing contour box. With nothing added, the
    /// sequence is empty and LINQ Min throws.
    /// </summary>
    internal (double MinX, double MaxX, double MinY, double MaxY) GetBounds() {
        var all = AllBounds().ToArray();
        return (all.Min(s => s.MinX), all.Max(s => s.MaxX), all.Min(s => s.MinY), all.Max(s => s.MaxY));
    }
    /// <summary>
    /// Ordered runs apply when any non-legacy program splits a source into more than one run, or
    /// when any polishing curve is projected onto the model; that choice switches Read to
    /// ReadOrderedPhases.
    /// </summary>
    internal bool HasOrderedRuns => _sources.Any(s => s.Program is { IsLegacy: false } program
        && program.GetRuns(s.RelativePlanes.Count).Skip(1).Any())
        || _polishing.Any(s => s.Curve.ProjectToModel);

    /// <summary>
    /// Passing forOutput as false lets previews skip the optical world-height check.
    /// </summary>
    internal void Complete() => Complete(forOutput: true);
    internal void Complete(bool forOutput) {
        if (CompletePolishingOnly()) return;
        if (_sources.Count == 0) throw new InvalidOperationException("浮雕没有可加工的对象。");
        if (_sources.Any(source => source.RelativePlanes is null || source.Read is null
            || source.RelativePlanes.Any(z => !double.IsFinite(z)))) {
            throw new InvalidOperationException("切片的层面数据无效。");
        }
        // A plan is absolute only if every source has a finite top and bottom, plus a world plane
        // list the same length as its relative planes with all values finite.
        HasAbsolutePlanes = _sources.All(source => source is { Top: { } top, Bottom: { } bottom } &&
            double.IsFinite(top) && double.IsFinite(bottom)
            && source.WorldPlanes?.Count == source.RelativePlanes.Count
            && source.WorldPlanes.All(double.IsFinite));
        if (!HasAbsolutePlanes && _sources.Count > 1) {
            throw new InvalidOperationException("选中的切片缺少原始世界高度。请单独加工相对高度的旧切片，或使用原模型重新切片。");
        }
        // 相对坐标切片没有世界顶底，不能把绝对 Z 当成相对范围使用。
        if (!HasAbsolutePlanes && (double.IsFinite(_request.ZStartMm) || double.IsFinite(_request.ZEndMm))) {
            throw new InvalidOperationException("切片缺少原始世界高度，无法使用绝对 Z 范围。");
        }
        // 预览可以继续工作。
        if (forOutput && !HasAbsolutePlanes && _request.FocusDrive == ReliefFocusDrive.Optical
            && _request.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld) {
            throw new InvalidOperationException("切片缺少原始世界高度，不能按模型世界高度光学聚焦。请使用有原始高度的切片或选择电动 Z。");
        }
        // Polishing layers carry world heights that are later rebased against Top, so the slices
        // must share that world datum.
        if (HasPolishing && !HasAbsolutePlanes) {
            throw new InvalidOperationException("原切片缺少世界高度，无法与抛光平面共用高度基准。可单独选择抛光曲线加工。");
        }
        Bounds = GetBounds();
        // In the relative case Top is 0 and Bottom is the lowest relative plane, or 0 when there
        // are no planes.
        Top = HasAbsolutePlanes ? _sources.Max(s => s.Top!.Value) : 0;
        Bottom = HasAbsolutePlanes ? _sources.Min(s => s.Bottom!.Value) : _sources[0].RelativePlanes.DefaultIfEmpty(0).Min();

        // 只有一个来源时保持旧记录的平面号；多个来源按同一世界高度去重，输出号从 0 连续递增。
        if (_sources.Count == 1) {
            _planes = (HasAbsolutePlanes ? _sources[0].WorldPlanes : _sources[0].RelativePlanes)!.ToArray();
            _indices = new[] { Enumerable.Range(0, _planes.Length).ToArray() };
        } else {
            // Merge example: source A has world planes [5, 3] and source B has [4, 3]. Sorting
            // gives 5(A0), 4(B0), 3(A1), 3(B1), so the planes become [5, 4, 3], A maps to [0, 2]
            // and B maps to [1, 2]. The 1e-9 tolerance compares only against the last plane added.
            _indices = _sources.Select(s => new int[s.WorldPlanes!.Count]).ToArray();
            var order = _sources.SelectMany((s, n) => s.WorldPlanes!.Select((z, i) => (z, n, i)))
                .OrderByDescending(p => p.z);
            var planes = new List<double>();
            foreach (var (z, source, local) in order) {
                if (planes.Count == 0 || Math.Abs(planes[^1] - z) > 1e-9) planes.Add(z);
                _indices[source][local] = planes.Count - 1;
            }
            _planes = [.. planes];
        }
        // A source without an explicit list keeps a null entry here, which AcceptsSource reads as
        // "use the legacy range".
        _sourceEligible = _sources.Select(source => source.EligibleSourceIndices is null
            ? null! : new HashSet<int>(source.EligibleSourceIndices)).ToArray();
        // Shared plane numbers accepted by at least one source, deduplicated and sorted ascending;
        // their count is the output size when there are no ordered runs.
        EligibleIndices = _indices.SelectMany((indices, source) => indices.Where((_, local) => AcceptsSource(source, local)))
            .Distinct().OrderBy(index => index).ToArray();
    }

    /// <summary>
    /// Rejects local indices outside the source's map. When an explicit set exists, it tests the
    /// local index; otherwise it tests the mapped shared index against the request limits.
    /// </summary>
    private bool AcceptsSource(int source, int local)
        => local >= 0 && local < _indices[source].Length
            && (_sourceEligible[source]?.Contains(local) ?? AcceptsLegacy(_indices[source][local]));
    /// <summary>
    /// The layer range is inclusive on the shared index. ZStart caps from above and ZEnd from
    /// below, and a non-finite value means no limit: with ZStart 10 and ZEnd 2, a plane at 5 passes
    /// and one at 12 fails.
    /// </summary>
    private bool AcceptsLegacy(int i) => i >= _request.LayerStart && i <= _request.LayerEnd &&
        (!double.IsFinite(_request.ZStartMm) || _planes[i] <= _request.ZStartMm) &&
        (!double.IsFinite(_request.ZEndMm) || _planes[i] >= _request.ZEndMm);
    /// <summary>
    /// A source without a program is read through the legacy program.
    /// </summary>
    private IEnumerable<ReliefProcessingRun> RunsOf(Source source)
        => (source.Program ?? ReliefProcessingProgram.Legacy).GetRuns(source.RelativePlanes.Count);
    /// <summary>
    /// Keeps only layers inside the run, accepted for the source and holding machining points. The
    /// cleaning counter is local to each run and counts only the layers it yields.
    /// </summary>
    private IEnumerable<ReliefLayer> ReadRow(int sourceIndex, ReliefProcessingRun run, CancellationToken ct) {
        var source = _sources[sourceIndex];
        int sinceCleaning = 0;
        foreach (var layer in source.ReadRun?.Invoke(run, ct) ?? source.Read(ct)) {
            ct.ThrowIfCancellationRequested();
            if (!run.Contains(layer.Index) || !AcceptsSource(sourceIndex, layer.Index)
                || !ReliefMarkController.HasMachiningPoints(layer))
                continue;
            int interval = source.CleaningEveryNLayers ?? _request.CleaningEveryNLayers;
            // With an interval of 3, cleaning is appended to the 3rd, 6th and later kept layers of
            // the run.
            if (interval > 0 && ++sinceCleaning >= interval) { layer.AppendCleaning?.Invoke(layer); sinceCleaning = 0; }
            yield return layer;
        }
    }

    internal bool HasPolishing => _polishing.Count != 0;
    /// <summary>实际输出的层数。</summary>
    internal int OutputCount => (HasOrderedRuns ? CountOrderedLayers() : EligibleIndices?.Length ?? 0)
        + _polishing.Count(p => p.OwnerSlot < 0 || p.Curve.FinishPass);
    /// <summary>
    /// Without ordered runs or polishing, progress is measured against the full plane count rather
    /// than the eligible count.
    /// </summary>
    internal int ProgressCount => !HasOrderedRuns && !HasPolishing ? Count : OutputCount;

    internal void AddPolishing(ReliefPolishingExecutionSource source) => _polishing.Add(source);
    internal bool NeedsPolishingMesh(int slot) => _polishing.Any(p => p.OwnerSlot == slot && p.Curve.ProjectToModel);
    internal void RegisterPolishingMesh(int slot, Func<CancellationToken, IReadOnlyList<(Pnt Origin, Pnt Edge1, Pnt Edge2)>>? read) {
        // A null reader is rejected here, so ReadPolishingMesh never finds a missing delegate for
        // a registered slot.
        _surfaceMeshes[slot] = read ?? throw new InvalidOperationException("贴面抛光需要原始三维模型。");
    }

    private ReliefPolishingExecutionSource[] SurfaceChildren(int slot)
        => _polishing.Where(p => p.OwnerSlot == slot && p.Curve.ProjectToModel).ToArray();
    /// <summary>
    /// Slots are zero-based within a run, so an interval of 3 adds a stage after slots 2, 5 and 8.
    /// </summary>
    private static bool NeedsStage(ReliefPolishingExecutionSource child, int rowSlot)
        => child.Curve.StageInterval > 0 && (rowSlot + 1) % child.Curve.StageInterval == 0;
    /// <summary>
    /// Follows the same walk as ReadOrderedPhases. For each run slot whose local index First + slot
    /// × Interval is accepted, it counts the layer plus one stage per surface child due at that
    /// slot.
    /// </summary>
    private int CountOrderedLayers() {
        int count = 0;
        for (int s = 0; s < _sources.Count; s++) {
            var source = _sources[s];
            var children = SurfaceChildren(source.Slot);
            foreach (var run in RunsOf(source))
                for (int slot = 0; slot < run.Count; slot++)
                    count += AcceptsSource(s, run.First + slot * run.Interval)
                        ? 1 + children.Count(child => NeedsStage(child, slot)) : 0;
        }
        return count;
    }
    private IReadOnlyList<(Pnt Origin, Pnt Edge1, Pnt Edge2)> ReadPolishingMesh(int slot, CancellationToken ct)
        => _surfaceMeshes.TryGetValue(slot, out var read) ? read(ct)
            : throw new InvalidOperationException("贴面抛光需要原始三维模型。");

    /// <summary>
    /// Each polishing curve's contours are posed into world space and boxed separately.
    /// </summary>
    private IEnumerable<(double MinX, double MaxX, double MinY, double MaxY)> AllBounds() {
        foreach (var source in _sources) yield return source.Bounds;
        foreach (var execution in _polishing) {
            double minX = double.PositiveInfinity, minY = minX; double maxX = double.NegativeInfinity, maxY = maxX;
            foreach (var contour in ReliefPolishingGeometry.GetWorldContours(execution.Curve.Plane, execution.Pose))
                foreach (var p in contour) {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            // A box that stays infinite means the curve produced no contour points.
            if (!double.IsFinite(minX) || !double.IsFinite(maxX) || !double.IsFinite(minY) || !double.IsFinite(maxY))
                throw new InvalidOperationException("抛光对象没有有效曲线。");
            yield return (minX, maxX, minY, maxY);
        }
    }

    /// <summary>只有抛光对象时，按抛光平面的高度完成计划。</summary>
    private bool CompletePolishingOnly() {
        // Used only when no slice sources exist. It leaves Count at 0 and takes Top and Bottom
        // from the posed origins of the polishing planes.
        if (_sources.Count != 0 || !HasPolishing) return false;
        _planes = [];
        _indices = [];
        _sourceEligible = [];
        EligibleIndices = [];
        HasAbsolutePlanes = true;
        var polishingHeights = _polishing.Select(source => {
            var plane = source.Curve.Plane;
            var origin = plane.Origin.Transformed(source.Pose);
            return origin.Z;
        }).ToArray();
        if (polishingHeights.Any(z => !double.IsFinite(z))) throw new InvalidOperationException("Invalid polishing height.");
        Top = polishingHeights.Max();
        Bottom = polishingHeights.Min();
        Bounds = GetBounds();
        return true;
    }

    /// <summary>
    /// When polishing or ordered runs are involved, layers without machining points are dropped,
    /// output numbering restarts at 0, and Z is rebased from world height. For example, world 7
    /// with Top 10 gives −3.
    /// </summary>
    internal IEnumerable<ReliefLayer> Read(CancellationToken ct) {
        int ordinal = 0;
        foreach (var layer in (HasOrderedRuns ? ReadOrderedPhases(ct) : ReadMain(ct))
            .Concat(ReadStandaloneAndPlanarPolish(ct))) {
            if (HasPolishing || HasOrderedRuns) {
                if (!ReliefMarkController.HasMachiningPoints(layer)) continue;
                layer.OutputIndex = ordinal++;
                if (layer.WorldZMm is { } world) layer.ZMm = world - Top;
            }
            yield return layer;
        }
    }

    /// <summary>
    /// Projected curves are emitted here only when they have no owner, using the mesh registered
    /// under that negative slot. Planar curves are emitted when they have no owner or are finish
    /// passes. Owned projected curves come from ReadOrderedPhases instead.
    /// </summary>
    private IEnumerable<ReliefLayer> ReadStandaloneAndPlanarPolish(CancellationToken ct) {
        foreach (var child in _polishing) {
            ct.ThrowIfCancellationRequested();
            if (child.Curve.ProjectToModel) {
                if (child.OwnerSlot < 0) {
                    var mesh = ReadPolishingMesh(child.OwnerSlot, ct);
                    var projection = new ReliefProjectedPolishing(child.Curve, child.Pose, child.SourceSlot, mesh, ct);
                    // The layer index is the curve plane's SourceLayerNumber minus one, built from
                    // the top of the projection with no lower limit.
                    yield return projection.BuildLayer(child.Curve.Plane.SourceLayerNumber - 1, projection.Top, null, ct);
                }
            } else if (child.OwnerSlot < 0 || child.Curve.FinishPass) {
                yield return ReliefPolishingGeometry.BuildLayer(child.Curve, child.Pose, child.SourceSlot, ct);
            }
        }
    }

    /// <summary>
    /// A single source streams straight through. Every accepted layer is yielded, but only layers
    /// with machining points advance the cleaning counter.
    /// </summary>
    private IEnumerable<ReliefLayer> ReadMain(CancellationToken ct) {
        if (_sources.Count == 1) {
            int sinceCleaning = 0;
            int interval = _sources[0].CleaningEveryNLayers ?? _request.CleaningEveryNLayers;
            foreach (var layer in _sources[0].Read(ct)) {
                ct.ThrowIfCancellationRequested();
                if (layer.Index < 0 || layer.Index >= Count)
                    throw new InvalidOperationException("切片层号无效。");
                if (AcceptsSource(0, layer.Index)) {
                    if (interval > 0 && ReliefMarkController.HasMachiningPoints(layer) && ++sinceCleaning >= interval) {
                        layer.AppendCleaning?.Invoke(layer);
                        sinceCleaning = 0;
                    }
                    yield return layer;
                }
            }
            yield break;
        }

        // Runs a k-way merge. current[n] holds the shared plane index of source n's pending
        // accepted layer, or null once that source is exhausted.
        var cursors = new IEnumerator<ReliefLayer>[_sources.Count];
        var current = new int?[_sources.Count];
        try {
            for (int n = 0; n < cursors.Length; n++) {
                ct.ThrowIfCancellationRequested();
                cursors[n] = _sources[n].Read(ct).GetEnumerator();
                Advance(n);
            }
            int cleaningRun = 0;
            var perSourceClean = new int[_sources.Count];
            bool anyPersource = _sources.Any(s => s.CleaningEveryNLayers is not null);
            while (true) {
                ct.ThrowIfCancellationRequested();
                // Working top-down it picks the smallest shared index, which is the highest plane.
                // With BottomUp it picks the largest. A null result means every source is
                // exhausted.
                int? z = current.Where(index => index is not null)
                    .Select(index => index!.Value)
                    .Aggregate((int?)null, (best, value) => !_request.BottomUp
                        ? best is null || value < best ? value : best
                        : best is null || value > best ? value : best);
                if (z is null) {
                    break;
                }
                int planeIndex = z.Value;
                // Collects the tracks of every source waiting on this shared plane, so sources
                // that meet at the same height are cut together.
                var merged = new ReliefLayer {
                    Index = planeIndex,
                    WorldZMm = _planes[planeIndex],
                    ZMm = _planes[planeIndex] - Top,
                };
                for (int n = 0; n < cursors.Length; n++) {
                    if (current[n] == planeIndex) merged.Tracks.AddRange(cursors[n].Current.Tracks);
                }
                // If any source sets its own interval, each source counts only the merged layers
                // it contributed to. Otherwise a single counter runs over all merged layers, and
                // every contributing source appends its cleaning.
                if (anyPersource) {
                    // 索引 [i] 只存储来自来源 i 的层的计数。
                    for (int n = 0; n < cursors.Length; n++) {
                        if (current[n] == planeIndex) {
                            int per = _sources[n].CleaningEveryNLayers ?? _request.CleaningEveryNLayers;
                            if (per > 0 && ++perSourceClean[n] >= per) {
                                ct.ThrowIfCancellationRequested();
                                cursors[n].Current.AppendCleaning?.Invoke(merged);
                                perSourceClean[n] = 0;
                            }
                        }
                    }
                } else if (_request.CleaningEveryNLayers > 0 && ++cleaningRun >= _request.CleaningEveryNLayers) {
                    ct.ThrowIfCancellationRequested();
                    for (int n = 0; n < cursors.Length; n++) {
                        if (current[n] == planeIndex) cursors[n].Current.AppendCleaning?.Invoke(merged);
                    }
                    cleaningRun = 0;
                }
                yield return merged;

                // Only the cursors whose layer was consumed move forward, and only after the
                // merged layer has been yielded.
                for (int n = 0; n < cursors.Length; n++) {
                    if (current[n] == planeIndex) Advance(n);
                }
            }
        } finally {
            // Runs on completion, cancellation, or when the caller stops enumerating early;
            // cursors never created are skipped.
            foreach (var cursor in cursors) cursor?.Dispose();
        }

        // Skips layers that are rejected or have no machining points. Any layer with an
        // out-of-range index or no finite world Z throws, even if it would have been skipped.
        void Advance(int n) {
            current[n] = null;
            while (cursors[n].MoveNext()) {
                ct.ThrowIfCancellationRequested();
                var read = cursors[n].Current;
                if (read.Index < 0 || read.Index >= _indices[n].Length || read.WorldZMm is not { } raw || !double.IsFinite(raw))
                    throw new InvalidOperationException("加工对象缺少有效的世界切层。");
                int i = _indices[n][read.Index];
                if (AcceptsSource(n, read.Index) && ReliefMarkController.HasMachiningPoints(read)) {
                    current[n] = i;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// For each source, layers are produced run by run, and due surface polishing stages follow
    /// each layer. Finish passes for that source come after all of its runs. Projections are cached
    /// by curve id within each source, and the mesh is read at most once per source.
    /// </summary>
    private IEnumerable<ReliefLayer> ReadOrderedPhases(CancellationToken ct) {
        for (int index = 0; index < _sources.Count; index++) {
            var source = _sources[index];
            var surfaces = SurfaceChildren(source.Slot);
            var projections = new Dictionary<Guid, ReliefProjectedPolishing>();
            IReadOnlyList<(Pnt Origin, Pnt Edge1, Pnt Edge2)>? projectionMesh = null;
            using var rows = RunsOf(source).GetEnumerator();
            while (rows.MoveNext()) {
                var row = rows.Current;
                using var reader = ReadRow(index, row, ct).GetEnumerator();
                while (reader.MoveNext()) {
                    var layer = reader.Current;
                    yield return layer;
                    foreach (var child in surfaces) {
                        if (!NeedsStage(child, row.SlotOf(layer.Index))) continue;
                        var projection = Projection(child);
                        // Each stage polishes down one pitch per layer. With Top 10, Pitch 0.5 and
                        // layer 3, the floor is 8; if the projection's own bottom is 9, the floor
                        // is 9 instead. A floor at or above Top means nothing is left to cut.
                        double bottom = Math.Max(projection.Bottom, projection.Top - (layer.Index + 1.0) * source.Pitch);
                        if (bottom >= projection.Top) continue;
                        yield return projection.BuildLayer(layer.Index, layer.WorldZMm!.Value, bottom, ct);
                    }
                }
            }
            foreach (var child in surfaces) {
                if (!child.Curve.FinishPass) continue;
                var projection = Projection(child);
                yield return projection.BuildLayer(child.Curve.Plane.SourceLayerNumber - 1, projection.Top, null, ct);
            }

            ReliefProjectedPolishing Projection(ReliefPolishingExecutionSource child) {
                if (!projections.TryGetValue(child.Curve.Id, out var projection)) {
                    projectionMesh ??= ReadPolishingMesh(source.Slot, ct);
                    projection = new ReliefProjectedPolishing(child.Curve, child.Pose, child.SourceSlot, projectionMesh, ct);
                    projections.Add(child.Curve.Id, projection);
                }
                return projection;
            }
        }
    }
}

/*
 * Snapshots a surface-mapping job so its projection can run on a cancellable worker. The
 * constructor validates the binding and source plane, clones the settings and copies the target
 * and source shapes. Build then projects those copies and sets the built flag. CreateSeed hands
 * the target and result shapes to a PreparedSurfaceDocumentGeometry, and Dispose frees whatever
 * this object still holds. PlanarStages is a nested, per-thread scope that records which drawing a
 * fill order belongs to, keyed by config reference.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Auxiliary;
/// <summary>Copies data before a cancellable worker; metadata updates remain on the main object.</summary>
public sealed class SurfaceMappingPreparation : IDisposable
{
    private readonly CustomBackingModel _settings;
    private readonly bool? _coatFillFirst;
    private readonly bool _projectRecoveredTracks;
    private readonly Trsf _sourceTransform, _targetTransform, _mappingTransform;
    private TopoDS_Shape _source, _target, _result;
    private IReadOnlyList<Pnt> _points;
    private IReadOnlyList<int> _indices;
    private bool _clipped, _built;
    /// <summary>Host-owned execution boundary for the otherwise headless core.</summary>
    public static Action<string, Action<CancellationToken, IProgress<string>>> Runner { get; set; }
    /// <summary>
    /// With no Runner installed, the build runs synchronously on the caller's thread with a default
    /// token that never cancels and a null progress, which is why every report below uses the
    /// null-conditional call.
    /// </summary>
    internal static void Run(string label, Action<CancellationToken, IProgress<string>> build) { var runner = Runner; if (runner != null) runner(label, build); else build(default, null); }
    internal SurfaceMappingPreparation(TopoDS_Shape planar, Trsf sourceTransform, CustomBackingModel settings, Body target, bool projectRecoveredTracks = false, bool borrowTargetGeometry = false, Trsf? proposedTargetTransform = null, bool? coatFillFirst = null)
    {
        _coatFillFirst = coatFillFirst;
        // The recovered-track path is taken only when it is both requested and allowed by the
        // settings; otherwise the projector path in Build is used.
        _projectRecoveredTracks = projectRecoveredTracks && ProjectionHelper.UsesOrdinaryRecoveredProjection(settings);
        SurfaceMemoryTrace.Step("mapping.snapshot.begin");
        // A proposed transform overrides the body's own placement, so the source plane is
        // validated against the placement being proposed rather than the current one.
        SurfaceMappingProjector.ValidateBinding(settings, target); _targetTransform = proposedTargetTransform ?? target.GetTransformation(); ProjectionHelper.ValidateSourcePlane(settings, sourceTransform, _targetTransform);
        _settings = (CustomBackingModel)settings.Clone(); _sourceTransform = sourceTransform;
        _mappingTransform = settings.GetMappingTransform(target, _targetTransform);
        try
        {
        using var bounded = settings.FaceLayout?.Resolve(target.Shape);
        // The body is disposed when the constructor exits, unless the geometry is borrowed or came
        // from the face layout (that shape has its own using), so only the copies below may
        // outlive this block.
        var body = bounded ?? target.Shape.GetBRep(); using var owned = bounded == null && !borrowTargetGeometry ? body : null;
        if (settings.Mapping?.Mode == SurfaceMappingMode.Coat)
        {
            using var identity = new TopLoc_Location(Trsf.Identity);
            _target = body.Moved(identity); _source = planar.Moved(identity);
        }
        else
        {
        // GEOM_Shape retains the visible shape's displacement; editing its copy can scale only the object.
        // Mapping must first work with plain world coordinates, then set the exact Trsf back on the result.
            using var targetCopy = new BRepBuilderAPI_Copy(body, true, true);
            _target = targetCopy.Shape();
        using var planarCopy = new BRepBuilderAPI_Copy(planar, true, false); _source = planarCopy.Shape();
        }
        SurfaceMemoryTrace.Step("mapping.snapshot.end");
        }
        catch { Dispose(); throw; }
    }
    internal void Build(CancellationToken cancellation, IProgress<string> progress)
    {
        cancellation.ThrowIfCancellationRequested();
        var stage = "包裹轮廓"; progress?.Report($"正在计算{stage}…");
        // The callback checks cancellation on every tick, so a cancel request aborts inside the
        // projection. It reports counts only when Total is positive, for example "3 / 10". It
        // reads the captured stage variable, which the fill callback in the projector call can
        // rename.
        using var work = ProjectionWorkProgress.Begin(value => { cancellation.ThrowIfCancellationRequested(); if (value.Total > 0) progress?.Report($"正在计算{stage} {value.Done} / {value.Total}…"); });
        if (_projectRecoveredTracks)
        {
            SurfaceMemoryTrace.Step("mapping.recovered-projection.begin");
            _result = ProjectionHelper.ProjectRecoveredPlanarTracks(_source, _sourceTransform, _target, _mappingTransform, cancellation);
            // This path produces no sample points or indices, so empty arrays are stored instead
            // of null.
            _points = Array.Empty<Pnt>(); _indices = Array.Empty<int>(); cancellation.ThrowIfCancellationRequested(); _built = true; SurfaceMemoryTrace.Step("mapping.recovered-projection.end"); return;
        }
        SurfaceMemoryTrace.Step("mapping.projector.begin");
        using var projector = new SurfaceMappingProjector(_target, _mappingTransform, _settings.Mapping ?? new SurfaceMappingOptions(), _settings.FaceLayout, cancellation, _settings.CoatLayout, _settings.LayoutFrame, _targetTransform); SurfaceMemoryTrace.Step("mapping.projector.ready"); _result = SurfaceMappingGeometry.Project(_source, _sourceTransform, projector, out _points, out _indices, _coatFillFirst, isFill => progress?.Report($"正在计算{(stage = isFill ? "包裹填充" : "包裹轮廓")}…")); SurfaceMemoryTrace.Step("mapping.geometry.end", $"sourcePoints={_points?.Count}"); _clipped = projector.ProjectionWasClipped; cancellation.ThrowIfCancellationRequested();
        _built = true;
    }
    internal PreparedSurfaceDocumentGeometry CreateSeed(Shapes.Shape source, Body target, CustomBackingModel liveSettings, long sourceRevision)
    {
        // CreateSeed needs a successful Build; a cancelled or failed build leaves this flag false.
        if (!_built) throw new InvalidOperationException("Surface preparation is incomplete.");
        // Retain both target B-Rep signatures: snapshot rebuilds and main-document updates are distinct fallback cases.
        var result = new PreparedSurfaceDocumentGeometry(source, target, target.Shape, sourceRevision, target.Shape.DisplaySignature, _sourceTransform, _targetTransform, _mappingTransform, (CustomBackingModel)liveSettings.Clone(), _target, _result, _points, _indices, _clipped);
        // Ownership of the target and result passes to the seed; clearing them stops Dispose from
        // freeing shapes the seed now holds, while the source is still freed.
        _target = null; _result = null;
        return result;
    }
    public void Dispose()
    {
        _source?.Dispose(); _target?.Dispose(); _result?.Dispose();
        _source = _target = _result = null;
    }
    /// <summary>
    /// Reuses task-recovered planar tracks for plain typed modifiers. Holes preserve the request order consumed by
    /// their geometry adapters; concentric contours remain hatch regions. The recorded source is only identity data
    /// and is never retained. The stages are thread-local because background work must never leak into the main UI.
    /// </summary>
    internal sealed class PlanarStages : IDisposable
    {
        /// <summary>
        /// Each thread has its own active scope, so recording on a worker never reaches another
        /// thread's scope.
        /// </summary>
        [ThreadStatic] private static PlanarStages _active;
        private readonly PlanarStages _previous;
        private readonly EngravingConfig _config; private TopoDS_Shape _source; private bool _fillFirst;
        /// <summary>
        /// The constructor pushes onto the per-thread chain and Dispose pops back to the previous
        /// scope, so scopes must be disposed in reverse order on the same thread.
        /// </summary>
        internal PlanarStages(EngravingConfig config) { _config = config; _previous = _active; _active = this; }
        /// <summary>
        /// Calls for a different config reference, or with no active scope, are ignored.
        /// </summary>
        internal static void Record(EngravingConfig config, TopoDS_Shape source, bool fillFirst) { var active = _active; if (active == null || !ReferenceEquals(active._config, config)) return; active._source = source; active._fillFirst = fillFirst; }
        /// <summary>
        /// Returns the recorded order only for a drawing equal to the recorded source, otherwise
        /// null.
        /// </summary>
        internal bool? GetFillOrder(TopoDS_Shape drawing) => _source != null && drawing != null && _source.IsEqual(drawing) ? _fillFirst : null;
        public void Dispose() => _active = _previous;
    }
}

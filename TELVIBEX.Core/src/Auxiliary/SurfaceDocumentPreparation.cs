/*
 * Gathers every chart-mapped engraved polyline in a document and precomputes its projection onto a
 * target body so the work can run off the UI thread. The constructor runs on the model and
 * snapshots each reference into an Entry, plus one Preview per distinct target solid. Build then
 * does the projection and meshing from those snapshots only. Apply hands the results to each
 * binding as PreparedSurfaceDocumentGeometry, whose IsCurrent later decides whether a cached
 * result still matches the live objects. The calls must come in the order constructor, Build,
 * Apply; Dispose frees whatever native geometry has not yet been handed over.
 */
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>Computes an entire saved document off the UI thread.</summary>
public sealed class SurfaceDocumentPreparation : IDisposable {
    /// <summary>
    /// _built gates Apply and blocks a second Build; _disposed makes every later public call throw.
    /// </summary>
    bool _built, _disposed;
    /// <summary>
    /// One snapshot per distinct target solid, deduplicated by reference, so two outlines on one
    /// solid share a single mesh preparation.
    /// </summary>
    readonly List<Preview> _previews = [];
    /// <summary>
    /// One snapshot per mapped polyline, in the order the traversal finds them.
    /// </summary>
    readonly List<Entry> _entries = [];

    /// <summary>Number of prepared references.</summary>
    public int Count => _entries.Count;

    /// <summary>Creates immutable CPU snapshots from the open document model.</summary>
    public SurfaceDocumentPreparation(Model model) {
        ArgumentNullException.ThrowIfNull(model);
        // Any throw during collection disposes the native shapes already stored before rethrowing,
        // so a failed constructor leaks nothing.
        try {
            using var preview = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();

            // Depth-first walk from each body's shape; the reference-based seen set makes a shape
            // reachable twice be handled once, and null shapes are skipped.
            var shapes = new Stack<Shape>(model.OfType<Body>().Select(b => b.Shape));
            var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            while (shapes.Count > 0) {
                var shape = shapes.Pop();
                if (shape is null || !seen.Add(shape)) continue;
                // Group children are pushed before the polyline filter, so groups are traversed
                // even though they are themselves skipped.
                if (shape is Group2D group) foreach (var c in group.Children) shapes.Push(c.Shape);
                // Only polylines with 3D engraving whose model is a CustomBackingModel with a
                // chart mapping go on.
                if (shape is not PolyLine { Engraving.Enable3D: true } source ||
                    source.Engraving.Model3D as CustomBackingModel is not { HasChartMapping: true } binding) continue;
                // Coat-mode mappings are left out of this preparation.
                if (binding.Mapping?.Mode == SurfaceMappingMode.Coat) continue;
                // A missing or non-body target is skipped quietly, whereas a target that fails
                // ValidateTarget aborts the whole preparation.
                if (model.FindInstance(binding.TargetBodyGuid) is not Body target) continue;
                SurfaceMappingProjector.ValidateTarget(target);
                // Data and DisplaySignature are captured now so Apply can tell whether the solid
                // changed while Build ran.
                if (target.Shape is Solid solid && !_previews.Any(p => ReferenceEquals(p.Solid, solid)))
                    _previews.Add(new Preview { Solid = solid, Data = solid.Data, Revision = solid.DisplaySignature });

                // Settings is a clone, so edits to the live binding during Build cannot change the
                // inputs; the revisions and transforms recorded here are what IsCurrent later
                // compares.
                var entry = new Entry {
                    Source = source,
                    Target = target,
                    TargetShape = target.Shape,
                    Binding = binding,
                    Settings = (CustomBackingModel)binding.Clone(),
                    SourceRevision = source.DisplaySignature,
                    TargetRevision = target.Shape.DisplaySignature,
                    SourceTransform = source.Body?.GetTransformation() ?? Trsf.Identity,
                    TargetTransform = target.GetTransformation(),
                    MappingTransform = binding.GetMappingTransform(target),
                };
                _entries.Add(entry);

                // A throwaway clone with 3D engraving and dashing turned off yields the plain flat
                // outline without altering the source.
                var planarClone = (PolyLine)ExistingGeometryClone.Create(source, out _);
                planarClone.Engraving.Enable3D = false;
                planarClone.DashedMode = false;
                planarClone.Invalidate();
                var planar = planarClone.GetBRep();
                // A missing BRep or a clone in error aborts the preparation with a
                // SurfaceMappingException.
                if (planar is null || planarClone.HasErrors)
                    throw new SurfaceMappingException("无法读取包裹轮廓。");
                entry.Planar = planar.Moved(new TopLoc_Location(Trsf.Identity));
                var layout = binding.FaceLayout;
                TopoDS_Shape targetGeometry;
                // With a face layout the target must resolve to exactly one face; otherwise the
                // whole target BRep is projected onto.
                if (layout is not null) {
                    layout.Validate();
                    var matches = target.Shape.FindSubshape(layout.Face);
                    if (matches?.Count != 1 || matches[0].ShapeType() != TopAbs_ShapeEnum.FACE)
                        throw new SurfaceMappingException("原来选择的面已不存在，请重新选择面。");
                    targetGeometry = matches[0];
                } else {
                    targetGeometry = target.Shape.GetBRep()!;
                }
                entry.TargetGeometry = targetGeometry.Moved(new TopLoc_Location(Trsf.Identity));
            }
        }
        catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Performs all CPU-heavy work that does not touch Doc/View.
    /// This may be called from a worker thread.
    /// </summary>
    public void Build(CancellationToken cancellation = default, IProgress<string>? progress = null) {
        // Build runs at most once; after a failed or cancelled run _built stays false, so Apply
        // refuses.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_built) throw new InvalidOperationException("Preparation already completed.");

        for (var i = 0; i < _entries.Count; i++) {
            // Cancellation is checked before each entry, so a cancelled run stops between
            // projections.
            cancellation.ThrowIfCancellationRequested();
            var entry = _entries[i];
            var settings = entry.Settings;
            progress?.Report(
                $"正在准备包裹轮廓 {i + 1} / {_entries.Count}…");
            // When a face layout exists TargetGeometry is that face, and its current signature
            // must equal the one stored at fitting time, else the fit is stale.
            if (settings.FaceLayout is { } fit &&
                !string.Equals(fit.GeometrySignature, SurfaceFaceChart.Signature(entry.TargetGeometry!.ToFace()),
                    StringComparison.Ordinal))
                throw new SurfaceMappingException("所选面的几何已改变，请重新选面适配。");

            // A fresh projector per entry, disposed at the end of the iteration; a null Mapping
            // falls back to default options.
            using var projector = new SurfaceMappingProjector(entry.TargetGeometry, entry.MappingTransform,
                settings.Mapping ?? new SurfaceMappingOptions(), settings.FaceLayout, cancellation,
                null, settings.LayoutFrame, entry.TargetTransform);
            IReadOnlyList<TELVIBEX.Occt.Pnt>? points;
            IReadOnlyList<int>? indices;
            entry.Result = SurfaceMappingGeometry.Project(entry.Planar, entry.SourceTransform, projector, out points,
                out indices);
            entry.Points = points;
            entry.Indices = indices;
            // Read after Project, since the clipping flag is set while projecting.
            entry.Clipped = projector.ProjectionWasClipped;
        }

        cancellation.ThrowIfCancellationRequested();
        for (var i = 0; i < _previews.Count; i++) {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report($"正在准备三维模型 {i + 1} / {_previews.Count}…");
            // Headroom of 4L << 20, which is 4,194,304, is checked before each preview is meshed.
            SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
            var preview = _previews[i];
            // The mesh is rebuilt from the captured byte array rather than from the live solid.
            preview.Geometry = BRepExchange.ReadBinary(preview.Data);
            StepReader.PrepareDisplayMesh(preview.Geometry, 0.003, 0.05, false);
            // A preview whose display mesh is incomplete aborts Build instead of being shown
            // partly meshed.
            if (!StepReader.HasCompleteDisplayMesh(preview.Geometry))
                throw new SurfaceMappingException(
                    "三维预览网格不完整。");
        }

        cancellation.ThrowIfCancellationRequested();
        // Set only after every entry and preview succeeded.
        _built = true;
    }

    /// <summary>
    /// Transfers finished caches to the source references. Must be called on the UI thread.
    /// </summary>
    public void Apply() {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_built) throw new InvalidOperationException("Preparation has not completed.");

        // A preview is installed only if the solid still holds the same Data array and signature;
        // otherwise it is discarded.
        foreach (var preview in _previews) {
            if (ReferenceEquals(preview.Solid.Data, preview.Data) &&
                preview.Solid.DisplaySignature == preview.Revision)
                preview.Solid.ApplyPreparedProjectionPreview(ref preview.Geometry);
            preview.Geometry?.Dispose();
        }
        _previews.Clear();

        foreach (var entry in _entries) {
            // TargetGeometry and Result pass to the prepared object, so the entry fields are
            // nulled and not disposed here; Planar is not handed over and is released.
            entry.Binding.PreparedDocumentGeometry = new PreparedSurfaceDocumentGeometry(
                entry.Source,
                entry.Target,
                entry.TargetShape,
                entry.SourceRevision,
                entry.TargetRevision,
                entry.SourceTransform,
                entry.TargetTransform,
                entry.MappingTransform,
                entry.Settings,
                entry.TargetGeometry!,
                entry.Result!,
                entry.Points!,
                entry.Indices!,
                entry.Clipped);
            entry.TargetGeometry = null!;
            entry.Result = null!;
            entry.Planar?.Dispose();
            entry.Planar = null;
        }
        // After Apply both lists are empty, so Count is 0 and Dispose has nothing left to free.
        _entries.Clear();
    }

    /// <summary>Releases all background geometry owned by the unapplied preparation.</summary>
    public void Dispose() {
        // Repeated calls are no-ops.
        if (_disposed) return;
        _disposed = true;
        foreach (var preview in _previews) preview.Geometry?.Dispose();
        _previews.Clear();
        foreach (var entry in _entries) {
            entry.Planar?.Dispose();
            entry.TargetGeometry?.Dispose();
            entry.Result?.Dispose();
        }
        _entries.Clear();
    }

    /// <summary>
    /// Per-reference snapshot; nullable shape fields are filled in order by the constructor, then
    /// Build, and are cleared in Apply.
    /// </summary>
    sealed class Entry {
        public PolyLine Source = null!;
        public Body Target = null!;
        public Shape TargetShape = null!;
        public long SourceRevision, TargetRevision;
        public CustomBackingModel Binding = null!, Settings = null!;
        public Trsf SourceTransform, TargetTransform, MappingTransform;
        public TopoDS_Shape? Planar, TargetGeometry, Result;
        public IReadOnlyList<TELVIBEX.Occt.Pnt>? Points;
        public IReadOnlyList<int>? Indices;
        public bool Clipped;
    }

    /// <summary>
    /// Per-solid mesh snapshot: Data and Revision are the identity checks, and Geometry is created
    /// in Build.
    /// </summary>
    sealed class Preview {
        public Solid Solid = null!;
        public byte[] Data = null!;
        public long Revision;
        public TopoDS_Shape? Geometry;
    }
}

/// <summary>Result for one reference after background preparation.</summary>
internal sealed class PreparedSurfaceDocumentGeometry : IDisposable {
    readonly Shape _source;
    readonly Shape _targetShape;
    readonly Body _target;
    /// <summary>
    /// Revisions captured at construction; a different DisplaySignature on the source or target
    /// shape makes the cache stale.
    /// </summary>
    readonly long _sourceRevision, _targetRevision;
    readonly Trsf _sourceTransform;
    readonly Trsf _targetTransform;
    readonly Trsf _mappingTransform;
    readonly CustomBackingModel _settings;
    /// <summary>
    /// Owned native shapes, left writable so Dispose can null them.
    /// </summary>
    internal TopoDS_Shape? TargetGeometry;
    internal TopoDS_Shape? Geometry;
    internal readonly IReadOnlyList<TELVIBEX.Occt.Pnt> Points;
    internal readonly IReadOnlyList<int> Indices;
    internal readonly bool Clipped;

    internal PreparedSurfaceDocumentGeometry(
        Shape source,
        Body target,
        Shape targetShape,
        long sourceRevision,
        long targetRevision,
        Trsf sourceTransform,
        Trsf targetTransform,
        Trsf mappingTransform,
        CustomBackingModel settings,
        TopoDS_Shape targetGeometry,
        TopoDS_Shape geometry,
        IReadOnlyList<TELVIBEX.Occt.Pnt> points,
        IReadOnlyList<int> indices,
        bool clipped) {
        _source = source;
        _target = target;
        _targetShape = targetShape;
        _sourceRevision = sourceRevision;
        _targetRevision = targetRevision;
        _sourceTransform = sourceTransform;
        _targetTransform = targetTransform;
        _mappingTransform = mappingTransform;
        _settings = settings;
        TargetGeometry = targetGeometry;
        Geometry = geometry;
        Points = points;
        Indices = indices;
        Clipped = clipped;
    }

    internal Shape Source => _source;

    /// <summary>
    /// Valid only while the geometry is undisposed, the source matches, the guid still finds the
    /// same body, and that body has the same shape object and revisions. The binding must still be
    /// the source's Model3D, with mapping, face layout, layout frame and coat layout equal to the
    /// snapshot and all three transforms unchanged; source defaults to
    /// SurfaceMappingEvaluationScope.CurrentSource.
    /// </summary>
    internal bool IsCurrent(CustomBackingModel binding, Trsf sourceTransform, Shape? source = null) {
        if (!ReferenceEquals(source ?? SurfaceMappingEvaluationScope.CurrentSource, _source) ||
            Geometry is null) return false;
        if (!ReferenceEquals(CoreContext.Current?.Document?.FindInstance(binding.TargetBodyGuid), _target) ||
            !ReferenceEquals(_target.Shape, _targetShape) ||
            _targetShape.DisplaySignature != _targetRevision ||
            _source.DisplaySignature != _sourceRevision) return false;
        return ReferenceEquals((_source as IEngravable)?.Engraving.Model3D, binding) &&
               Equals(binding.Mapping, _settings.Mapping) &&
               Equals(binding.FaceLayout, _settings.FaceLayout) &&
               Equals(binding.LayoutFrame, _settings.LayoutFrame) &&
               Equals(binding.CoatLayout, _settings.CoatLayout) &&
               Same(sourceTransform, _sourceTransform) &&
               Same(_target.GetTransformation(), _targetTransform) &&
               Same(binding.GetMappingTransform(_target), _mappingTransform);
    }

    /// <summary>
    /// Exact comparison of the 3x4 matrix using 1-based rows 1–3 and columns 1–4; a translation of
    /// 10 against 10.0000001 already returns false.
    /// </summary>
    static bool Same(Trsf a, Trsf b) {
        for (var r = 1; r <= 3; r++) for (var c = 1; c <= 4; c++)
                if (a.Value(r, c) != b.Value(r, c)) return false;
        return true;
    }
    /// <summary>
    /// The shapes are nulled after disposal, so a second call does nothing and IsCurrent returns
    /// false.
    /// </summary>
    public void Dispose() {
        Geometry?.Dispose();
        TargetGeometry?.Dispose();
        Geometry = null;
        TargetGeometry = null;
    }
}

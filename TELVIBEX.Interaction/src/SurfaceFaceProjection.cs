/*
 * Projects flat artwork bodies onto one chosen face of a target body and, when applied, stores the
 * result in each artwork's engraving model. The constructor snapshots the target, the face and
 * every artwork body (an identity-located BRep, its transform and its revision) and measures the
 * artwork's combined world bounding box. Build fits that box into the face, then projects each
 * source, shrinking and retrying when the result is clipped at default placement. Apply works
 * once, only after a successful Build and while IsCurrent still holds; it installs the prepared
 * shapes with undo support. Dispose releases whatever native shapes were not handed over to
 * engraving models.
 */
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

public sealed class SurfaceFaceProjection : IDisposable
{
    /// <summary>
    /// Per-body snapshot: Shape and Revision let IsCurrent detect later edits, and Planar is a BRep
    /// this instance owns and must dispose.
    /// </summary>
    private sealed record Source(
        Body Body,
        Shape Shape,
        long Revision,
        Trsf Transform,
        TopoDS_Shape Planar);

    private readonly Model _owner;
    private readonly Body _target;
    private readonly Shape _targetShape;
    private readonly long _targetRevision;
    private readonly Trsf _targetTransform;
    private readonly TopoDS_Face _face;
    private readonly SubshapeReference _reference;
    private readonly Source[] _sources;
    /// <summary>
    /// Holds one entry per source, in the same order as _sources, so WorldPreview and Apply pair
    /// them by index; only Build fills it.
    /// </summary>
    private readonly List<(TopoDS_Shape Shape,
        IReadOnlyList<Pnt> SourcePoints,
        IReadOnlyList<int> SourceIndices)> _prepared = new();
    private readonly SurfaceMappingOptions _options;
    private readonly double _sizePercent;
    /// <summary>
    /// Centre and extent of the artwork's world bounding box in X and Y only; Z is ignored, and
    /// Build passes these values to the chart fit.
    /// </summary>
    private readonly double _cx;
    private readonly double _cy;
    private readonly double _width;
    private readonly double _height;
    private bool _disposed;
    private bool _applied;

    public SurfaceFaceLayout? Layout { get; private set; }
    public SurfaceMappingOptions Options => _options.Clone();
    public Dir ViewDirection { get; private set; }
    public Dir ViewUp { get; private set; }

    /// <summary>
    /// The face is stored with an identity location, so it is placed here using the target
    /// transform captured at construction.
    /// </summary>
    public TopoDS_Shape WorldFace => _face.Moved(new TopLoc_Location(_targetTransform));
    public IReadOnlyList<TopoDS_Shape> WorldPreview => _prepared
        .Select((p, i) => p.Shape.Moved(new TopLoc_Location(_sources[i].Transform)))
        .ToArray();

    public SurfaceFaceProjection(
        Model owner,
        Body target,
        IReadOnlyList<Body> artwork,
        SubshapeReference face,
        SurfaceMappingOptions options,
        double sizePercent = 100)
    {
        // Both checks run before any state is set, so a rejected call leaves nothing to dispose.
        if (!ModelCommands.CanAssignSurfaceProjection(owner, target, artwork))
            throw new SurfaceMappingException("请先选择图案和工件模型。");
        if (!double.IsFinite(sizePercent) || sizePercent <= 0)
            throw new SurfaceMappingException("图案比例应大于零。");

        _owner = owner;
        _target = target;
        _targetShape = target.Shape;
        _targetTransform = target.GetTransformation();
        _reference = face;
        _options = options?.Clone() ?? new SurfaceMappingOptions();
        _options.Validate();
        _sizePercent = sizePercent;
        var targetFaces = target.Shape.FindSubshape(face);
        // The reference must be a face and must resolve to exactly one subshape, otherwise
        // construction fails.
        if (face?.Type != SubshapeType.Face || targetFaces?.Count != 1)
            throw new SurfaceMappingException("请选择模型上的一个面。");
        // Stripping the location keeps the face in body-local coordinates; its world placement is
        // kept separately in _targetTransform.
        _face = targetFaces[0]
            .Moved(new TopLoc_Location(Trsf.Identity)).ToFace();
        _targetRevision = target.Shape.DisplaySignature;

        var sources = new List<Source>();
        try
        {
            using (CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview())
            using (var bounds = new Bnd_Box())
            {
                // Distinct drops repeated bodies, so each body yields exactly one Source.
                foreach (var original in artwork.Distinct())
                {
                    // The clone gets 3D engraving and dashing turned off, so GetBRep yields the
                    // plain flat curves; these changes are made on the clone.
                    var body = (Body)ExistingGeometryClone.Create(original, out _);
                    ((IEngravable)body.Shape).Engraving.Enable3D = false;
                    if (body.Shape is Shape2D artwork2d)
                        artwork2d.DashedMode = false;
                    body.Shape.Invalidate();
                    var brep = body.Shape.GetBRep();
                    if (brep is null || body.Shape.HasErrors)
                        throw new SurfaceMappingException("无法读取图案的原始曲线。");

                    var planar = brep.Moved(new TopLoc_Location(Trsf.Identity));
                    var transform = original.GetTransformation();
                    // This world-placed copy exists only to grow the bounds and is disposed right
                    // after.
                    var worldFace = planar.Moved(new TopLoc_Location(transform));
                    try
                    {
                        // The two false arguments skip triangulation and shape tolerance, so the
                        // box comes from the exact geometry.
                        BRepBndLib.AddOptimal(worldFace, bounds, false, false);
                        sources.Add(new Source(original, original.Shape,
                            original.Shape.DisplaySignature, transform, planar));
                    }
                    finally
                    {
                        worldFace?.Dispose(); // temporary world view; keep the planar BRep
                    }
                }
                _sources = sources.ToArray();
                // A void box means no artwork body contributed any geometry.
                if (bounds.IsVoid())
                    throw new SurfaceMappingException("图案为空。");
                var min = bounds.CornerMin();
                var max = bounds.CornerMax();
                // Example: min (10, 20) and max (50, 40) give centre (30, 30), width 40 and height
                // 20.
                _cx = (min.X + max.X) / 2;
                _cy = (min.Y + max.Y) / 2;
                _width = max.X - min.X;
                _height = max.Y - min.Y;
            }
        }
        catch
        {
            // Dispose never runs for a constructor that throws, so the planar BReps collected so
            // far and the face copy are released here.
            foreach (var source in sources)
                source.Planar.Dispose();
            _face.Dispose();
            throw;
        }
    }

    public void Build(CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Layout is set only when Build succeeds, so a failed Build may be called again; any
        // rotation it already chose stays in _options.
        if (Layout is not null)
            throw new InvalidOperationException("Preparation already completed.");

        SurfaceFaceLayout layout;
        using (var chart = new SurfaceFaceChart(_face, _options.Mode))
        {
            // The chart's normal and up vectors are local to the face and are mapped to world
            // space with the target transform.
            ViewDirection = chart.Normal.Transformed(_targetTransform);
            ViewUp = chart.Up.Transformed(_targetTransform);

            progress?.Report("正在按所选面等比例适配…");
            layout = chart.Fit(_reference, _cx, _cy, _width, _height,
                _options.RotationDegrees, cancellationToken, progress);
            // Without an explicit rotation, also try the 90° orientation and
            // keep it only when it fits materially larger.
            if (Math.Abs(_options.RotationDegrees) < 1e-10)
            {
                // Example: if the first fit has Scale 2.0, the 90° fit is kept only above 2.02.
                var rotated = chart.Fit(_reference, _cx, _cy, _width, _height,
                    90, cancellationToken, progress);
                if (rotated.Scale > layout.Scale * 1.01)
                {
                    layout = rotated;
                    // Writing the rotation into the private options copy makes Options and the
                    // committed Mapping record the orientation actually used.
                    _options.RotationDegrees = 90;
                }
            }
        }
        // Example: a sizePercent of 50 halves the fitted scale.
        layout.Scale *= _sizePercent / 100;
        layout.SizePercent = _sizePercent;

        IReadOnlyList<Pnt>? preparedPoints = null;
        IReadOnlyList<int>? preparedIndices = null;
        // Each clipped failure at default placement multiplies the scale by 0.9; after 15 retries
        // it has fallen to about 0.21 of the fitted value, and a clip on the 16th attempt
        // propagates.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Shapes from a failed attempt are disposed first, so only one complete attempt is
            // ever left in _prepared.
            ClearPrepared();
            var clipped = false;
            try
            {
                using var mapper = new SurfaceMappingProjector((TopoDS_Shape)_face,
                    _targetTransform, _options, layout, cancellationToken);
                for (var i = 0; i < _sources.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report($"正在贴合曲线 {i + 1} / {_sources.Length}…");
                    var source = _sources[i];
                    TopoDS_Shape prepared;
                    try
                    {
                        prepared = SurfaceMappingGeometry.Project(source.Planar,
                            source.Transform, mapper, out preparedPoints,
                            out preparedIndices);
                    }
                    catch (InvalidOperationException) when (mapper.ProjectionWasClipped)
                    {
                        clipped = true;
                        throw new SurfaceMappingException("图案超出所选面。");
                    }
                    // A projection can succeed and still report clipping; that result is disposed
                    // before the retryable error is raised.
                    if (mapper.ProjectionWasClipped)
                    {
                        clipped = true;
                        prepared.Dispose();
                        throw new SurfaceMappingException("图案超出所选面。");
                    }
                    _prepared.Add((prepared, preparedPoints, preparedIndices));
                }
                // Layout is assigned only after every source has been projected, so a non-null
                // Layout means _prepared is complete.
                Layout = layout;
                return;
            }
            catch (SurfaceMappingException) when (
                clipped && attempt < 15 && _sizePercent <= 100 &&
                _options.OffsetU == 0 && _options.OffsetV == 0)
            {
                // Shrink and retry only at default placement; explicit offsets
                // and enlarged artwork keep their exact size.
                layout.Scale *= .9;
            }
        }
    }

    /// <summary>
    /// The preview stays valid only while the same document is active and the target and every
    /// source keep the same body instance, shape instance, revision and exact transform.
    /// </summary>
    public bool IsCurrent() => !_disposed
        && ReferenceEquals(InteractiveContext.Current?.Document, _owner)
        && ReferenceEquals(_owner.FindInstance(_target.Guid), _target)
        && ReferenceEquals(_target.Shape, _targetShape)
        && _target.Shape.DisplaySignature == _targetRevision
        && Same(_target.GetTransformation(), _targetTransform)
        && _sources.All(s => ReferenceEquals(_owner.FindInstance(s.Body.Guid), s.Body)
            && ReferenceEquals(s.Body.Shape, s.Shape)
            && s.Shape.DisplaySignature == s.Revision
            && Same(s.Body.GetTransformation(), s.Transform));

    public int Apply()
    {
        if (_applied || Layout is null || _prepared.Count != _sources.Length || !IsCurrent()
            || !ModelCommands.CanAssignSurfaceProjection(_owner, _target,
                _sources.Select(s => s.Body).ToArray()))
        {
            throw new SurfaceMappingException("图案或模型已改变，请重新预览后应用。");
        }

        Layout.Resolve(_target.Shape);
        // The previous engraving state is saved so the catch block can restore each source by
        // index.
        var previous = _sources.Select(s => ((IEngravable)s.Shape).Engraving)
            .Select(e => (e.Enable3D, e.Model3D)).ToArray();
        var handler = InteractiveContext.Current!.UndoHandler;
        var checkpoint = handler.CreatePendingCheckpoint();
        using var _ = new ProcessingScope(null, "Project onto selected face", MessageHandler.ProcessingKind.Job);
        try
        {
            for (var i = 0; i < _sources.Length; i++)
            {
                var source = _sources[i];
                var engraving = ((IEngravable)source.Shape).Engraving;
                var prepared = _prepared[i];
                // Each model gets its own copy of the layout and options but takes the prepared
                // shape itself; once _applied is set, Dispose no longer frees these shapes.
                engraving.Model3D = new CustomBackingModel
                {
                    TargetBodyGuid = _target.Guid,
                    FaceLayout = Layout.Clone(),
                    Mapping = _options.Clone(),
                    PreparedFaceGeometry = prepared.Shape,
                    PreparedFaceSourcePoints = prepared.SourcePoints,
                    PreparedFaceSourceIndices = prepared.SourceIndices
                };
                engraving.Enable3D = true;
                source.Shape.Invalidate();
                var result = source.Shape.GetBRep();
                // Rebuilding the source with the new model checks the result at once; a missing
                // BRep or any error undoes the whole batch.
                if (result is null || source.Shape.HasErrors)
                    throw new SurfaceMappingException("选面贴合未能生成完整曲线。");
            }
            handler.Commit();
            _owner.MarkAsUnsaved();
            _applied = true;
        }
        catch
        {
            // Every source is restored, including ones not yet changed, and the undo handler
            // returns to the checkpoint; _applied stays false, so Dispose still frees the prepared
            // shapes.
            for (var i = 0; i < _sources.Length; i++)
            {
                var engraving = ((IEngravable)_sources[i].Shape).Engraving;
                engraving.Enable3D = previous[i].Enable3D;
                engraving.Model3D = previous[i].Model3D;
                _sources[i].Shape.Invalidate();
            }
            handler.RollbackPendingTo(checkpoint);
            throw;
        }

        InteractiveContext.Current!.WorkspaceController.Selection
            .SelectEntities(_sources.Select(s => s.Body), SelectionManager.SelectionMode.Exclusive);
        InteractiveContext.Current.WorkspaceController.Invalidate();
        return _sources.Length;
    }

    /// <summary>
    /// Compares the 3×4 matrices entry by entry, translation column included, with exact equality,
    /// so any tiny difference counts as a change.
    /// </summary>
    private static bool Same(Trsf a, Trsf b)
    {
        for (var r = 1; r <= 3; r++)
            for (var c = 1; c <= 4; c++)
                if (a.Value(r, c) != b.Value(r, c))
                    return false;
        return true;
    }

    private void ClearPrepared()
    {
        foreach (var prepared in _prepared)
            prepared.Shape.Dispose();
        _prepared.Clear();
    }

    /// <summary>
    /// Dispose can be called more than once; only the first call releases anything.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_applied)
            _prepared.Clear(); // shapes now belong to the committed engraving models
        else
            ClearPrepared();
        foreach (var source in _sources)
            source.Planar.Dispose();
        _face.Dispose();
    }
}

/*
 * Scales solids, meshes and parametric primitives by separate X, Y and Z factors in two phases.
 * Capture records a shape's geometry and display signature. Prepare builds the scaled geometry
 * without touching the shape, using one of three routes: moving mesh vertices, changing the
 * primitive's parameters, or an affine BRep transform. The resulting PreparedModelScaleGeometry is
 * applied by Publish, but only while the snapshot is still current. Bindings and primitive
 * replacements go through an object edit transaction. Publish then disposes the prepared object,
 * which owns the scaled TopoDS shape until that shape is handed on.
 */
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Topology;

/// <summary>
/// Holds a shape's geometry as it was at one display signature. A solid snapshot fills only the
/// solid bytes. A shallow mesh snapshot fills only the mesh state. A full mesh snapshot also holds
/// the indexed mesh, the base triangles and the cumulative transform. A primitive snapshot holds
/// the primitive source and, when geometry is required, the serialized BRep.
/// </summary>
internal sealed class ModelScaleGeometrySnapshot {
    private readonly byte[] _solidData;
    private readonly MeshGeometryState _meshState;
    private readonly IndexedMesh _mesh;
    private readonly System.Collections.Generic.List<(Pnt A, Pnt B, Pnt C)> _baseTriangles;
    /// <summary>
    /// Row-major 3x4 affine matrix: entries 3, 7 and 11 are the translation. Capture stores a
    /// clone, so later changes to the mesh state do not affect it.
    /// </summary>
    private readonly double[] _cumulative;
    private readonly PrimitiveModelScale? _primitive;
    internal Shape Shape { get; }
    internal long Revision { get; }

    private ModelScaleGeometrySnapshot(Shape shape, byte[] solidData,
        MeshGeometryState meshState, IndexedMesh mesh,
        System.Collections.Generic.List<(Pnt, Pnt, Pnt)> baseTriangles,
        double[] cumulative, PrimitiveModelScale? primitive = null) {
        Shape = shape;
        Revision = shape.DisplaySignature;
        _solidData = solidData;
        _meshState = meshState;
        _mesh = mesh;
        _baseTriangles = baseTriangles;
        _cumulative = cumulative;
        _primitive = primitive;
    }

    /// <summary>
    /// When geometryRequired is false, a mesh only records its state for the IsCurrent check and a
    /// primitive skips BRep serialization. A solid with non-empty data is captured first and never
    /// needs an indexed mesh.
    /// </summary>
    internal static ModelScaleGeometrySnapshot Capture(Shape shape, bool geometryRequired) {
        if (shape is Solid solid && solid.Data?.Length > 0)
            return new(shape, solid.Data, null, null, null, null);
        if (shape is MeshShape shallow && !geometryRequired)
            return new(shape, null, shallow.GeometryState, null, null, null);
        if (shape is MeshShape { } mesh && mesh.TryGetIndexedMesh(out var indexed)) {
            var state = mesh.GeometryState;
            // Falls back to the mesh's current triangles when the state has no baseline, but only
            // if those triangles are a List.
            var baseTriangles = state.BaseTriangles ?? mesh.Triangles as System.Collections.Generic.List<(Pnt, Pnt, Pnt)>;
            var cumulative = state.Transform;
            // The baseline must be exactly 12 finite values, or later scales cannot be composed
            // onto it.
            if (baseTriangles == null || cumulative == null || cumulative.Length != 12 ||
                System.Linq.Enumerable.Any(cumulative, x => !double.IsFinite(x)))
                throw new System.IO.InvalidDataException("The mesh affine baseline is invalid.");
            return new(shape, null, state, indexed, baseTriangles, (double[])cumulative.Clone());
        }
        if (PrimitiveModelScale.Supports(shape)) {
            var brep = shape.GetBRep();
            if (brep == null || brep.IsNull() || shape.HasErrors)
                throw new System.IO.InvalidDataException("The parameter model has no valid geometry.");
            var source = new PrimitiveModelScale(shape);
            // For a reversed shape, a reversed copy is serialized instead of the stored BRep. The
            // using statement disposes only that copy.
            using var export = shape.IsReversed ? brep.Reversed() : null;
            var bytes = geometryRequired ? BRepExchange.WriteBinary(export ?? brep, false) : null;
            return new(shape, bytes, null, null, null, null, source);
        }
        throw new System.InvalidOperationException(
            "XYZ scaling requires a solid, mesh, box, cylinder, cone or sphere.");
    }

    /// <summary>
    /// Checks that the signature is unchanged and that the solid's byte array or the mesh's state
    /// object is the very same reference. A primitive defers to its own check.
    /// </summary>
    internal bool IsCurrent => Shape.DisplaySignature == Revision && (Shape is Solid solid
        ? solid.Data == _solidData : Shape is MeshShape mesh ? mesh.GeometryState == _meshState
        : _primitive?.IsCurrent == true);
    internal static bool Supports(Shape shape) => shape is Solid or MeshShape || PrimitiveModelScale.Supports(shape);
    /// <summary>
    /// A primitive becomes a solid exactly when its parameters cannot express the requested
    /// factors.
    /// </summary>
    internal static bool ConvertsToSolid(Shape shape, double x, double y, double z)
        => PrimitiveModelScale.Supports(shape) && !PrimitiveModelScale.RetainsParameters(shape, x, y, z);

    /// <summary>
    /// Rejects NaN, infinity, zero and negative factors, and any pivot outside the two supported
    /// values.
    /// </summary>
    internal static void Validate(double x, double y, double z, ModelScalePivot pivot) {
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) || x <= 0 || y <= 0 || z <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(x), "XYZ scale factors must be finite and positive.");
        if (pivot is not (ModelScalePivot.LocalOrigin or ModelScalePivot.LocalBoundsCenter))
            throw new System.ArgumentOutOfRangeException(nameof(pivot));
    }

    internal PreparedModelScaleGeometry Prepare(double x, double y, double z,
        ModelScalePivot pivot, System.Threading.CancellationToken token) {
        Validate(x, y, z, pivot);
        token.ThrowIfCancellationRequested();
        // Exact identity scaling gives a no-op result without reading any geometry.
        if (x == 1 && y == 1 && z == 1) return new(this);
        // _mesh is null for solid and primitive snapshots, and also for shallow mesh snapshots.
        if (_mesh == null) return PrepareSolid(x, y, z, pivot, token);
        return PrepareMesh(x, y, z, pivot, token);
    }

    private PreparedModelScaleGeometry PrepareMesh(double x, double y, double z,
        ModelScalePivot pivot, System.Threading.CancellationToken token) {
        ModelScaleMemoryBudget.EnsureMesh(_mesh.Vertices.Length, _mesh.TriangleCount);
        _mesh.Validate();
        var anchor = Pnt.Origin;
        // The pivot is the midpoint of the vertex bounds, seeded from vertex 0. Example: X from 2
        // to 6 gives an anchor X of 4. Halving each corner before adding avoids overflowing min
        // plus max.
        if (pivot == ModelScalePivot.LocalBoundsCenter) {
            var min = _mesh.Vertices[0]; var max = min;
            foreach (var p in _mesh.Vertices) {
                min = new(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y), System.Math.Min(min.Z, p.Z));
                max = new(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y), System.Math.Max(max.Z, p.Z));
            }
            anchor = new(min.X * .5 + max.X * .5, min.Y * .5 + max.Y * .5, min.Z * .5 + max.Z * .5);
        }
        // Each axis becomes p*f + a*(1-f). With f = 2 and a = 4, the translation is -4, so vertex
        // 6 maps to 8 and its distance from the anchor doubles from 2 to 4.
        var localMatrix = Matrix(x, y, z, anchor);
        var vertices = new Pnt[_mesh.Vertices.Length];
        bool changed = false;
        for (int i = 0; i < vertices.Length; i++) {
            // Cancellation is polled once every 4096 vertices, keeping the check cheap on large
            // meshes.
            if ((i & 4095) == 0)
                token.ThrowIfCancellationRequested();
            var source = _mesh.Vertices[i];
            var scaled = new Pnt(source.X * x + localMatrix[3], source.Y * y + localMatrix[7], source.Z * z + localMatrix[11]);
            if (!Finite(scaled))
                throw new System.IO.InvalidDataException("Model scaling produced a non-finite vertex.");
            vertices[i] = scaled;
            // Stays false when every vertex lies on the anchor plane of each scaled axis, for
            // example a flat mesh whose Z equals the anchor Z with only Z scaled.
            changed |= scaled.X != source.X || scaled.Y != source.Y || scaled.Z != source.Z;
        }
        if (!changed) return new(this);
        // The index array is cloned, so the new mesh never shares it with the snapshot's mesh.
        var next = new IndexedMesh(vertices, (int[])_mesh.Indices.Clone(), null);
        next.Validate();
        var baseTriangles = next.ToTriangles();
        // Composes this scale with the captured cumulative transform, so the new state still
        // relates the base triangles to the current geometry.
        var nextCumulative = MeshShape.MultiplyTransforms(localMatrix, _cumulative);
        if (System.Linq.Enumerable.Any(nextCumulative, v => !double.IsFinite(v)))
            throw new System.IO.InvalidDataException("Mesh affine history overflowed.");
        // The new state keeps the captured baseline triangles alongside the freshly triangulated
        // scaled geometry.
        var state = new MeshGeometryState(nextCumulative, _baseTriangles, baseTriangles);
        token.ThrowIfCancellationRequested();
        var bytes = XMeshCodec.Encode(next);
        token.ThrowIfCancellationRequested();
        return new(this, state, next, bytes, localMatrix);
    }

    private PreparedModelScaleGeometry PrepareSolid(double x, double y, double z,
        ModelScalePivot pivot, System.Threading.CancellationToken token) {
        // An axis needs no change if its factor is 1, or if its bounds collapse to a plane that
        // lies on the anchor. Example: min.Z = max.Z = 0 with anchor Z = 0 is unaffected by any z
        // factor.
        static bool FixedAxis(double factor, double low, double high, double anchor)
            => factor == 1 || low == high && low == anchor;
        ModelScaleMemoryBudget.EnsureSolidBuffers(_solidData.Length, 0);
        using var original = BRepExchange.ReadBinary(_solidData)
            ?? throw new System.IO.InvalidDataException("Solid data cannot be rebuilt.");
        if (original.IsNull()) throw new System.IO.InvalidDataException("Solid data cannot be rebuilt.");
        using var bounds = new Bnd_Box();
        // Bounds are taken without triangulation or shape tolerances, and the gap is then zeroed
        // so the midpoint is the true extent centre.
        BRepBndLib.AddOptimal(original, bounds, false, false);
        bounds.SetGap(0);
        if (bounds.IsVoid()) throw new System.IO.InvalidDataException("Solid has no finite local bounds.");
        var min = bounds.CornerMin(); var max = bounds.CornerMax();
        if (!Finite(min) || !Finite(max)) throw new System.IO.InvalidDataException("Solid bounds are not finite.");
        var anchor = pivot == ModelScalePivot.LocalOrigin ? Pnt.Origin
            : new(min.X * .5 + max.X * .5, min.Y * .5 + max.Y * .5, min.Z * .5 + max.Z * .5);
        // For plain solids, the bounds-centre pivot uses the exact bounds when they form a closed
        // box. FixedAxis still compares against the optimal box.
        if (pivot == ModelScalePivot.LocalBoundsCenter && Shape is Solid) {
            using var exact = new Bnd_Box();
            ExactShapeBounds.ComputeModel(original, exact);
            exact.SetGap(0);
            if (!exact.IsVoid() && !exact.IsOpen()) {
                var exactMin = exact.CornerMin(); var exactMax = exact.CornerMax();
                anchor = new(exactMin.X * .5 + exactMax.X * .5, exactMin.Y * .5 + exactMax.Y * .5,
                    exactMin.Z * .5 + exactMax.Z * .5);
            }
        }
        if (FixedAxis(x, min.X, max.X, anchor.X) && FixedAxis(y, min.Y, max.Y, anchor.Y) && FixedAxis(z, min.Z, max.Z, anchor.Z))
            return new(this);
        // Primitives whose factors their parameters can express keep being primitives. The
        // geometry is rebuilt from new parameters instead of being transformed.
        if (_primitive?.RetainsParameters(x, y, z) == true) {
            token.ThrowIfCancellationRequested();
            // The detached preview scope stays open until this block ends, covering the parameter
            // rebuild.
            using var _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
            var replacement = _primitive.PrepareParameters(x, y, z);
            var shape = replacement.GetBRep();
            if (shape == null || shape.IsNull() || replacement.HasErrors) throw new System.IO.InvalidDataException("Parameter scaling did not produce valid geometry.");
            using var check = new BRepCheck_Analyzer(shape);
            if (!check.IsValid()) throw new System.IO.InvalidDataException("Parameter scaling returned invalid geometry.");
            // Matching face counts let the face map below be the identity 0..n-1.
            if (TopoDSShapeExtensions.Faces(shape, true).Count != TopoDSShapeExtensions.Faces(original, true).Count)
                throw new System.IO.InvalidDataException("Parameter scaling changed the model topology.");
            // The primitive is rescaled about its own origin, so the body shifts by anchor*(1-f)
            // to keep the anchor fixed. Example: anchor X 4 with x = 2 gives -4. The pose then
            // turns this into a world position.
            var localPosition = new Pnt(anchor.X * (1 - x), anchor.Y * (1 - y), anchor.Z * (1 - z));
            var position = localPosition.Transformed(_primitive.Pose);
            if (!Finite(position)) throw new System.IO.InvalidDataException("Parameter scaling overflowed the model position.");
            token.ThrowIfCancellationRequested();
            return new(this, replacement, position, Matrix(x, y, z, Pnt.Origin),
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, TopoDSShapeExtensions.Faces(original, true).Count)));
        }
        // Factors below 0.0001 are refused only on this general BRep route.
        if (x < .0001 || y < .0001 || z < .0001)
            throw new System.ArgumentOutOfRangeException(nameof(x), "The existing BRep scale path requires factors >= 0.0001.");
        var localMatrix = Matrix(x, y, z, anchor);
        // Checks the two transformed bound corners before any geometry is built, so overflow is
        // caught early.
        foreach (var p in new[] { min, max })
            if (!Finite(new(p.X * x + localMatrix[3], p.Y * y + localMatrix[7], p.Z * z + localMatrix[11])))
                throw new System.IO.InvalidDataException("Model scaling produced non-finite bounds.");
        using var transform = new gp_GTrsf();
        // gp_GTrsf uses 1-based rows and columns. Row r, column c is read from the row-major 3x4
        // array at (r-1)*4 + c-1.
        for (int r = 1; r <= 3; r++) for (int c = 1; c <= 4; c++) transform.SetValue(r, c, localMatrix[(r - 1) * 4 + c - 1]);
        token.ThrowIfCancellationRequested();
        // The final argument requests a copy, so the original shape is left unchanged.
        using var brep = new BRepBuilderAPI_GTransform(original, transform, true);
        if (!brep.IsDone()) throw new System.IO.InvalidDataException("BRep scaling did not complete.");
        var scaled = brep.Shape();
        try {
            if (scaled == null || scaled.IsNull()) throw new System.IO.InvalidDataException("BRep scaling returned no geometry.");
            SolidAffineBoundaryRepair.Preserve(original, brep, transform, System.Math.Max(x, System.Math.Max(y, z)));
            using var analyzer = new BRepCheck_Analyzer(scaled);
            if (!analyzer.IsValid()) throw new System.IO.InvalidDataException("BRep scaling returned invalid geometry.");
            token.ThrowIfCancellationRequested();
            var bytes = BRepExchange.WriteBinary(scaled, false);
            if (bytes == null || bytes.Length == 0) throw new System.IO.InvalidDataException("BRep scaling could not encode geometry.");
            token.ThrowIfCancellationRequested();
            var before = TopoDSShapeExtensions.Faces(original, true); var after = TopoDSShapeExtensions.Faces(scaled, true);
            var map = new int[before.Count];
            // Maps each original face index to the position of its modified image in the scaled
            // face list.
            for (int i = 0; i < map.Length; i++) { using var mapped = brep.ModifiedShape(before[i]); map[i] = after.IndexOfSame(mapped); }
            var result = new PreparedModelScaleGeometry(this, scaled, bytes, localMatrix, map);
            // Ownership passes to the result. Clearing the local keeps the finally block from
            // disposing the returned shape, while any exception before this point disposes it.
            scaled = null;
            return result;
        } finally {
            scaled?.Dispose();
        }
    }

    private static bool Finite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    private static double[] Matrix(double x, double y, double z, Pnt p) {
        var values = new[] { x, 0, 0, p.X * (1 - x), 0, y, 0, p.Y * (1 - y), 0, 0, z, p.Z * (1 - z) };
        if (System.Linq.Enumerable.Any(values, v => !double.IsFinite(v)))
            throw new System.IO.InvalidDataException("Model scale matrix overflowed.");
        return values;
    }
}

/// <summary>
/// The result of Prepare. The constructor used selects the Publish branch: no-op, transformed
/// solid, mesh, or parameter edit. The object owns _solid until Publish hands it on or Dispose
/// releases it.
/// </summary>
internal sealed class PreparedModelScaleGeometry : System.IDisposable {
    private Occt.TopoDS_Shape _solid;
    private MeshGeometryState _state;
    private IndexedMesh _indexed;
    private byte[] _bytes;
    private double[] _matrix;
    private int[] _faceMap;
    private Shape _parameterShape;
    private Shape _publishedShape;
    private Pnt? _parameterPosition;
    internal ModelScaleGeometrySnapshot Snapshot { get; }
    internal bool IsNoOp { get; }
    internal bool IsDisposed { get; private set; }
    /// <summary>
    /// After a primitive is replaced by a new Solid, this returns that solid. Otherwise it returns
    /// the snapshot's shape.
    /// </summary>
    internal Shape PublishedShape => _publishedShape ?? Snapshot.Shape;
    internal Pnt? PublishedPosition => _parameterPosition;
    internal PreparedModelScaleGeometry(ModelScaleGeometrySnapshot snapshot) { Snapshot = snapshot; IsNoOp = true; }
    internal PreparedModelScaleGeometry(ModelScaleGeometrySnapshot snapshot, Occt.TopoDS_Shape solid,
        byte[] bytes, double[] matrix, int[] faceMap)
        => (Snapshot, _solid, _bytes, _matrix, _faceMap) = (snapshot, solid, bytes, matrix, faceMap);
    internal PreparedModelScaleGeometry(ModelScaleGeometrySnapshot snapshot,
        MeshGeometryState state, IndexedMesh indexed, byte[] bytes, double[] matrix)
        => (Snapshot, _state, _indexed, _bytes, _matrix) = (snapshot, state, indexed, bytes, matrix);
    internal PreparedModelScaleGeometry(ModelScaleGeometrySnapshot snapshot, Shape parameterShape,
        Pnt position, double[] matrix, int[] faceMap) {
        Snapshot = snapshot;
        _parameterShape = parameterShape;
        // _solid holds the result of Moved rather than the object GetBRep returned. That result is
        // what Dispose releases.
        _solid = parameterShape.GetBRep().Moved(new Occt.TopLoc_Location(Occt.Trsf.Identity));
        _parameterPosition = position;
        _matrix = matrix;
        _faceMap = faceMap;
    }

    /// <summary>
    /// Order of checks: a disposed object throws, a no-op returns without disposing, and a stale
    /// snapshot throws, leaving disposal to the caller. Every successful branch ends with Dispose.
    /// </summary>
    internal void Publish() {
        if (IsDisposed) throw new System.ObjectDisposedException(nameof(PreparedModelScaleGeometry));
        if (IsNoOp) return;
        if (!Snapshot.IsCurrent) throw new System.InvalidOperationException("The model changed after scale preparation.");
        if (_parameterShape != null) {
            var target = Snapshot.Shape; var body = target.Body;
            var model = body?.Model ?? throw new System.InvalidOperationException("The parameter model no longer belongs to its document.");
            var parts = PrepareParameterBindings(body);
            // The size edit is inserted first, so it precedes the binding and placement parts in
            // the same transaction.
            parts.Insert(0, PrimitiveModelScale.PrepareSizeEdit(model, target, ((IPrimitiveSizeFields)_parameterShape).ReadSizes()));
            // A placement edit is added only when the new position differs from the body's
            // position by more than 1e-12.
            if (!body.Position.IsEqual(_parameterPosition.Value, 1e-12))
                parts.Add(body.PreparePlacementEdit(model, target, _parameterPosition.Value, body.Rotation));
            ObjectEditTransaction.Apply(model, parts);
        } else if (PrimitiveModelScale.Supports(Snapshot.Shape)) {
            var body = Snapshot.Shape.Body;
            var model = body?.Model ?? throw new System.InvalidOperationException("The parameter model no longer belongs to its document.");
            var solid = Solid.CreateFromPreparedScale(_bytes, _solid);
            var parts = SurfaceResizeBindings.Prepare(body, _solid, TELVIBEX.Core.Auxiliary.SurfaceCoatMesh.Signature(_bytes), _matrix, _faceMap);
            parts.Insert(0, body.PrepareModelScaleReplacement(model, Snapshot.Shape, solid));
            ObjectEditTransaction.Apply(model, parts);
            _publishedShape = solid;
            // Cleared because the shape now belongs to the new solid, so Dispose must not release
            // it.
            _solid = null;
        } else if (Snapshot.Shape is Solid currentSolid) {
            var model = currentSolid.Body?.Model;
            // Solids with surface resize bindings are resized inside a transaction together with
            // those bindings. Otherwise ApplyPreparedGeometry takes _solid by reference.
            if (model != null && SurfaceResizeBindings.Find(currentSolid.Body).Any()) {
                var parts = SurfaceResizeBindings.Prepare(currentSolid.Body, _solid,
                    TELVIBEX.Core.Auxiliary.SurfaceCoatMesh.Signature(_bytes), _matrix, _faceMap);
                parts.Insert(0, currentSolid.PrepareGeometryResize(model, _bytes, _solid));
                ObjectEditTransaction.Apply(model, parts);
                _solid = null;
            } else currentSolid.ApplyPreparedGeometry(_bytes, ref _solid);
        } else ((MeshShape)Snapshot.Shape).ApplyPreparedResize(_state, _indexed, _bytes, _matrix);
        Dispose();
    }

    /// <summary>
    /// Builds the surface binding parts. If the body moves, it also shifts the translation of
    /// frames in custom backing models targeting this body, which keeps those layouts in place
    /// relative to the moved body.
    /// </summary>
    private System.Collections.Generic.List<PreparedObjectEditPart> PrepareParameterBindings(Body target) {
        var parts = SurfaceResizeBindings.Prepare(
            target, _solid, TELVIBEX.Core.Auxiliary.SurfaceCoatPreparation.Signature(_parameterShape), _matrix, _faceMap);
        if (target.Position.IsEqual(_parameterPosition.Value, 1e-12)) return parts;
        // Expresses the new world position in the body's current local frame. Shift then subtracts
        // it from translation entries 3, 7 and 11 of each frame clone.
        var shift = _parameterPosition.Value.Transformed(target.GetTransformation().Inverted());
        static double[] Shift(double[] frame, Pnt shift) {
            if (frame == null) return null; var clone = (double[])frame.Clone();
            clone[3] -= shift.X; clone[7] -= shift.Y; clone[11] -= shift.Z; return clone;
        }
        var links = new System.Collections.Generic.List<(TELVIBEX.Core.Shapes.Shape shape,
            TELVIBEX.Core.Shapes.EngravingConfig config, TELVIBEX.Core.Shapes.CustomBackingModel source)>();
        // Reference equality makes a config shared by several shapes produce only one edit.
        var seen = new System.Collections.Generic.HashSet<TELVIBEX.Core.Shapes.EngravingConfig>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        foreach (var shape in System.Linq.Enumerable.SelectMany(
            System.Linq.Enumerable.OfType<Body>(target.Model), body => TELVIBEX.Core.Laser.ObjectProcessSelectionValues.Shapes(body.Shape))) {
            if (shape is not TELVIBEX.Core.Shapes.IEngravable link ||
                link.Engraving?.Model3D is not TELVIBEX.Core.Shapes.CustomBackingModel source ||
                source.TargetBodyGuid != target.Guid ||
                source.CoatLayout == null && source.LayoutFrame == null ||
                !seen.Add(link.Engraving)) continue;
            links.Add((shape, link.Engraving, source));
        }
        // Each draft is keyed by config Guid, so the configs must have distinct Guids.
        // ProjectToClone lets earlier parts write into a draft before the frames are shifted.
        var drafts = links.ToDictionary(link => link.config.Guid, _ => new TELVIBEX.Core.Shapes.EngravingConfig());
        foreach (var part in parts)
            part.ProjectToClone(id => drafts.TryGetValue(id, out var clone) ? clone : null);
        foreach (var (shape, config, source) in links) {
            var draft = drafts[config.Guid];
            // Reuses a model that the parts already projected into the draft, or else clones the
            // source so the live model stays untouched until the transaction runs.
            var model = draft.Model3D as TELVIBEX.Core.Shapes.CustomBackingModel ?? (TELVIBEX.Core.Shapes.CustomBackingModel)source.Clone();
            // Evaluated before the frames are shifted. A matching Z placement then gets its frame
            // recomputed from the shifted model.
            var zPlacementMatches = (model.ZPlacement != null) && model.ZPlacement.Matches(model);
            if (model.CoatLayout != null) model.CoatLayout.FrameToTarget = Shift(model.CoatLayout.FrameToTarget, shift);
            if (model.LayoutFrame != null) model.LayoutFrame.FrameToTarget = Shift(model.LayoutFrame.FrameToTarget, shift);
            if (zPlacementMatches) model.ZPlacement.FrameToTarget = (double[])TELVIBEX.Core.Auxiliary.SurfaceMappingZPlacement.Frame(model)?.Clone();
            var replacement = config.PrepareObjectThreeDEdit(target.Model, shape, config.Enable3D, model);
            // An existing part with the same target key is replaced, so each target is edited only
            // once.
            var index = parts.FindIndex(part => part.TargetKey == replacement.TargetKey);
            if (index >= 0) parts[index] = replacement; else parts.Add(replacement);
        }
        return parts;
    }

    /// <summary>
    /// Idempotent. Only _solid is actively disposed, and the other references are dropped.
    /// </summary>
    public void Dispose() {
        if (IsDisposed) return;
        IsDisposed = true;
        _solid?.Dispose();
        _solid = null;
        _state = null;
        _indexed = null;
        _bytes = null;
        _parameterShape = null;
    }
}

/*
 * Turns a relief slice shape, or a fixed world-space triangle mesh, into deferred generators for
 * polishing planes, surface meshes and footprints, and then turns a finished polishing curve back
 * into a machining layer. The capture methods copy byte arrays, stock contours and options, and
 * read the XY map and the body pose at call time. The delegates they return then run later under a
 * cancellation token without reading the shape again. Memory headroom is checked once before
 * copying and again before decoding. BuildLayer is the final step: it maps the curve's plane-local
 * track points into world space.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

public static class ReliefPolishingGeometry
{
    public static Func<CancellationToken, IReadOnlyList<(Pnt, Pnt, Pnt)>>? CaptureSurfaceMesh(
        ReliefSliceShape shape)
    {
        // With no source mesh there is nothing to capture, so callers get null rather than a
        // delegate.
        var bytes = shape.Source?.MeshData;
        if (bytes == null) return null;
        double thickness = shape.TotalThicknessMm, sourceThickness = shape.Source!.ThicknessMm;
        if (!double.IsFinite(thickness) || thickness <= 0 || !double.IsFinite(sourceThickness) || sourceThickness <= 0)
            throw new ArgumentException("浮雕切片的厚度无效。");
        // The budget is checked before the clone on the next line doubles the encoded bytes in
        // memory.
        Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(bytes.Length);
        // The map and pose are captured now, so later edits to the shape or its body do not change
        // what the delegate produces.
        var encoded = (byte[])bytes.Clone(); var map = shape.CaptureMap(); var pose = shape.Body?.GetTransformation() ?? Occt.Trsf.Identity;
        return ct =>
        {
            ct.ThrowIfCancellationRequested();
            // The first budget check only covered the encoded size. This second check covers the
            // decoded triangle output before it is built.
            var source = XMeshCodec.Decode(encoded); Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked(source.Indices.Length / 3 * 72L));
            // Z is stretched from the source thickness to the slice's total thickness. For
            // example, a total of 6 mm over a 3 mm source gives scale 2, so a vertex at Z 1.5 ends
            // at Z 3 before the pose is applied.
            var scale = thickness / sourceThickness;
            for (int i = 0; i < source.Vertices.Length; ++i)
            {
                // Cancellation is polled at vertices 0, 1024, 2048 and so on, which keeps the
                // check cheap on large meshes.
                if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                var v = source.Vertices[i]; var xy = map(v.X, v.Y);
                source.Vertices[i] = new Pnt(xy.X, xy.Y, v.Z * scale).Transformed(pose);
            }
            return source.ToTriangles();
        };
    }

    public static ReliefPolishingPlane CaptureSurfaceFootprint(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> mesh, ReliefSliceOptions options, int layerNumber, Occt.Trsf pose, CancellationToken ct)
    {
        if (mesh == null || mesh.Count == 0) throw new InvalidOperationException("贴面抛光需要原始三维模型。");
        // The Z range is taken over every vertex of every triangle.
        double maxZ = mesh.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z))), minZ = mesh.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
        // In relief mode, a finite stock top replaces the mesh top outright. A finite stock bottom
        // can only lower the bottom, never raise it.
        if (options.Relief && double.IsFinite(options.StockTopZMm)) maxZ = options.StockTopZMm;
        if (options.Relief && double.IsFinite(options.StockBottomZMm)) minZ = Math.Min(minZ, options.StockBottomZMm);
        var layout = ReliefSlicer.HorizontalPlaneLayout(maxZ - minZ, Math.Max(.0001, options.LayerHeightMm), options.MaxLayers);
        if (layerNumber < 1 || layerNumber > layout.Count) throw new ArgumentOutOfRangeException(nameof(layerNumber), "所选切层不存在。");
        // The plane height is measured down from maxZ by the offset for the zero-based layer
        // index.
        double height = maxZ + ReliefSlicer.HorizontalPlaneOffset(maxZ - minZ, layout.Pitch, layerNumber - 1);
        return ReliefSlicer.PolishingFootprint(mesh, layerNumber, height, pose, ct);
    }

    public static ReliefPolishingLayerSource CaptureSliceLayer(ReliefSliceShape shape, ReliefSliceOptions options, int layerNumber)
        => CaptureSliceLayer(shape, options, layerNumber, useDraftGeometry: false);
    /// <summary>
    /// Picks one of three capture paths. The draft mesh path runs when requested and mesh data
    /// exists. The tilted path runs when mesh data exists and the pose's local Z axis is not world
    /// +Z. Otherwise the stored section for the layer is used.
    /// </summary>
    public static ReliefPolishingLayerSource CaptureSliceLayer(
        ReliefSliceShape shape, ReliefSliceOptions options, int layerNumber,
        bool useDraftGeometry)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (layerNumber < 1) throw new ArgumentOutOfRangeException(nameof(layerNumber));
        // Options and their custom stock contours are deep-copied, so the delegates do not see
        // later edits by the caller.
        var snapshot = (options ?? new ReliefSliceOptions()).Copy();
        snapshot.CustomStockContours = snapshot.CustomStockContours?.Select(r => (double[])r.Clone()).ToArray();
        Occt.Trsf pose = shape.Body?.GetTransformation() ?? Occt.Trsf.Identity;
        var localZ = new Occt.Vec(0, 0, 1).Transformed(pose);
        var map = shape.CaptureMap(); var stock = (shape.StockContours ?? Array.Empty<double[]>()).Select(r => (double[])r.Clone()).ToArray();
        // The draft path builds the whole world-space triangle array inside the delegate. It then
        // hands that array to CaptureOwnedMeshLayer and generates the plane immediately.
        if (useDraftGeometry && shape.Source?.MeshData is { } draftBytes)
        {
            double thickness = shape.TotalThicknessMm, sourceThickness = shape.Source.ThicknessMm;
            if (!double.IsFinite(thickness) || thickness <= 0 || !double.IsFinite(sourceThickness) || sourceThickness <= 0)
                throw new ArgumentException("浮雕切片的厚度无效。");
            Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(draftBytes.Length);
            var encoded = (byte[])draftBytes.Clone();
            // The height is NaN because the plane height is only known once the mesh has been
            // generated inside the delegate.
            return new ReliefPolishingLayerSource(layerNumber, double.NaN, ct =>
            {
                ct.ThrowIfCancellationRequested();
                Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(encoded.Length);
                var local = XMeshCodec.Decode(encoded);
                ct.ThrowIfCancellationRequested();
                int count = local.Indices.Length / 3;
                if (count == 0) throw new ArgumentException("模型没有可切层的三角面。");
                Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked(count * 72L));
                var world = new (Pnt, Pnt, Pnt)[count];
                double scale = thickness / sourceThickness;
                // Applies the same mapping as CaptureSurfaceMesh: the mapped XY, Z scaled by
                // thickness over source thickness, then the pose.
                Pnt M(Pnt p)
                {
                    var xy = map(p.X, p.Y);
                    return new Pnt(xy.X, xy.Y, p.Z * scale).Transformed(pose);
                }
                for (int i = 0; i < count; ++i)
                {
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    int b = i * 3;
                    world[i] = (M(local.Vertices[local.Indices[b]]), M(local.Vertices[local.Indices[b + 1]]), M(local.Vertices[local.Indices[b + 2]]));
                }
                return CaptureOwnedMeshLayer(world, snapshot, layerNumber, pose, ct).Generate(ct);
            }, false);
        }
        // The axis counts as tilted if it has any X or Y component above 1e-12, or if it points
        // down or lies flat (Z <= 0). In that case the stored horizontal sections cannot be used.
        if (shape.Source?.MeshData is { } bytes && (Math.Abs(localZ.X) + Math.Abs(localZ.Y) > 1e-12 || localZ.Z <= 0))
        {
            Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(bytes.Length);
            var source = new ReliefSliceSource { MeshData = (byte[])bytes.Clone(), ThicknessMm = shape.Source.ThicknessMm, WorldTopZMm = shape.Source.WorldTopZMm };
            double thickness = shape.TotalThicknessMm, pitch = shape.SliceHeight;
            var contourOptions = ReliefSlicer.PolishingContourOptions(snapshot, layerNumber);
            return new ReliefPolishingLayerSource(layerNumber, double.NaN, ct =>
            {
                ct.ThrowIfCancellationRequested();
                // Fills only the stack entry at the zero-based index layerNumber - 1. If that
                // yields no closed contour, SingleOrDefault gives null and the next line throws.
                var tilted = ReliefSlicer.FillTiltedStack(source, thickness, pitch, stock,
                    (x, y, z) => { var p = map(x, y); return new Pnt(p.X, p.Y, z).Transformed(pose); },
                    contourOptions, layerNumber - 1, true, ct).SingleOrDefault();
                if (tilted == null) throw new InvalidOperationException("所选切面没有可生成的闭合轮廓。");
                return ReliefSlicer.PolishingPlaneFromLayer(tilted, layerNumber, pose, ct);
            }, false);
        }
        // Sections are matched by zero-based Index. SingleOrDefault throws if two sections share
        // the same index.
        var section = shape.Sections?.SingleOrDefault(s => s.Index == layerNumber - 1);
        if (section?.Data == null) throw new ArgumentOutOfRangeException(nameof(layerNumber), "所选切层不存在。");
        Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(section.Data.Length);
        section = new ReliefSliceSection { Index = section.Index, ZMm = section.ZMm, Data = (byte[])section.Data.Clone() };
        // The layer height is the world Z of the section's local plane point at ZMm.
        var height = new Pnt(0, 0, section.ZMm).Transformed(pose).Z; var positive = snapshot.Relief;
        return new ReliefPolishingLayerSource(layerNumber, height, ct =>
            ReliefSlicer.PolishingPlaneFromSection(section, stock, map, positive, height, ct), true);
    }

    public static ReliefPolishingLayerSource CaptureMeshLayer(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> frozenWorldMesh, ReliefSliceOptions options, int layerNumber,
        Occt.Trsf parentToWorld)
    {
        ArgumentNullException.ThrowIfNull(frozenWorldMesh);
        // An empty mesh is rejected here, before any layer count is estimated.
        if (frozenWorldMesh.Count == 0) throw new ArgumentException("模型没有可切层的三角面。");
        Auxiliary.SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked(frozenWorldMesh.Count * 72L));
        // ToArray copies the list, so the delegate owns its triangles even if the caller's list
        // changes later.
        return CaptureOwnedMeshLayer(frozenWorldMesh.ToArray(), options, layerNumber, parentToWorld);
    }

    private static ReliefPolishingLayerSource CaptureOwnedMeshLayer(
        (Pnt A, Pnt B, Pnt C)[] mesh, ReliefSliceOptions options, int layerNumber,
        Occt.Trsf parentToWorld, CancellationToken captureCancellation = default)
    {
        captureCancellation.ThrowIfCancellationRequested();
        // Takes the contour options for this layer. The Legacy program and the layer-height floor
        // of 0.0001 mm are then forced on that copy.
        var snapshot = ReliefSlicer.PolishingContourOptions(options ?? new ReliefSliceOptions(), layerNumber);
        snapshot.LayerHeightMm = Math.Max(.0001, snapshot.LayerHeightMm);
        snapshot.Program = ReliefProcessingProgram.Legacy;
        snapshot.CustomStockContours = snapshot.CustomStockContours?.Select(r => (double[])r.Clone()).ToArray();
        double zmin = double.PositiveInfinity, zmax = double.NegativeInfinity;
        int scanned = 0;
        foreach (var t in mesh)
        {
            // Scan runs on every vertex, so any NaN or infinite coordinate fails the capture
            // before a layer is estimated.
            if ((scanned++ & 1023) == 0) captureCancellation.ThrowIfCancellationRequested();
            void Scan(Pnt point)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
                    throw new ArgumentException("模型包含无效坐标。");
                zmin = Math.Min(zmin, point.Z); zmax = Math.Max(zmax, point.Z);
            }
            Scan(t.A); Scan(t.B); Scan(t.C);
        }
        int count = ReliefSlicer.EstimateLayerCount(mesh, snapshot, true);
        if (layerNumber < 1 || layerNumber > count) throw new ArgumentOutOfRangeException(nameof(layerNumber), "所选切层不存在。");
        // The stock rule matches CaptureSurfaceFootprint: a finite stock top replaces zmax, and a
        // finite stock bottom can only lower zmin.
        double maxZ = snapshot.Relief && double.IsFinite(snapshot.StockTopZMm) ? snapshot.StockTopZMm : zmax;
        double minZ = snapshot.Relief && double.IsFinite(snapshot.StockBottomZMm) ? Math.Min(zmin, snapshot.StockBottomZMm) : zmin;
        double pitch = Math.Max(.0001, snapshot.LayerHeightMm);
        double range = maxZ - minZ;
        // The layout may return a different pitch than the requested layer height, for example
        // when MaxLayers caps the count. The height therefore uses the layout's pitch.
        pitch = ReliefSlicer.HorizontalPlaneLayout(range, pitch, snapshot.MaxLayers).Pitch;
        double height = maxZ + ReliefSlicer.HorizontalPlaneOffset(range, pitch, layerNumber - 1);
        return new ReliefPolishingLayerSource(layerNumber, height,
                ct => ReliefSlicer.PolishingPlaneFromMesh(mesh, snapshot, layerNumber, height,
                    parentToWorld, ct), false);
    }

    public static IReadOnlyList<Pnt[]> GetWorldContours(ReliefPolishingPlane plane, Occt.Trsf parentToWorld)
    {
        ArgumentNullException.ThrowIfNull(plane);
        // Each contour is closed by appending its first point again, so a ring of n points gives n
        // + 1 world points.
        return plane.Contours
            .Select(r => r.Select(p => plane.LocalPoint(p).Transformed(parentToWorld)).Append(plane.LocalPoint(r[0]).Transformed(parentToWorld)).ToArray())
            .ToArray();
    }

    public static ReliefLayer BuildLayer(ReliefPolishingCurve curve, Occt.Trsf frozenParentToWorld, int sourceSlot,
        CancellationToken cancellationToken = default)
    {
        // Validation happens before anything is built, so an invalid curve never yields a partial
        // layer.
        ReliefPolishingProgram.Validate(curve);
        if (sourceSlot < 0) throw new ArgumentOutOfRangeException(nameof(sourceSlot));
        cancellationToken.ThrowIfCancellationRequested();
        var plane = curve.Plane;
        double worldZ = plane.Origin.Transformed(frozenParentToWorld).Z;
        // Index converts the one-based source layer number to zero-based. ZMm keeps the
        // plane-local origin Z, while WorldZMm holds the transformed Z.
        var layer = new ReliefLayer { Index = plane.SourceLayerNumber - 1, ZMm = plane.Origin.Z, WorldZMm = worldZ,
            PolishingObjectId = curve.Id, PolishingName = curve.Name };
        // A disabled curve still returns a layer carrying its id and name, but with no tracks.
        if (!curve.Enabled) return layer;
        ReliefSlicer.FillPolishingLayer(layer, curve, cancellationToken);
        foreach (var track in layer.Tracks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every generated track is marked as non-cleaning, tagged with the caller's source
            // slot, and given process slot 0.
            track.IsCleaning = false; track.ReliefSourceSlot = sourceSlot; track.ReliefProcessSlot = 0;
            for (int n = 0; n < track.Points.Count; ++n)
            {
                if ((n & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                var local = track.Points[n]; var world = plane.LocalPoint(new Occt.Pnt2d(local.X, local.Y)).Transformed(frozenParentToWorld);
                // Track Z is stored relative to the layer's world Z. For example, with worldZ 10
                // and a point landing at world Z 10.2, the stored Z is 0.2.
                track.Points[n] = new Occt.Pnt(world.X, world.Y, world.Z - worldZ);
            }
        }
        return layer;
    }
}

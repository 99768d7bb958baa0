/*
 * Builds coat layouts that tie a target body's triangle mesh, held in coat coordinates, to a frame
 * transform and a 2D anchor. Capture either reuses a mesh already held by an engraving layout in
 * the same model whose geometry still matches, or triangulates the target inside a prepared run.
 * After a fresh run it checks that the target shape was not replaced or changed meanwhile.
 * CreateForArtwork anchors at the centre of the sources' combined world bounds, and CreateCentered
 * searches the mesh for a centred anchor; both finish in Create, which validates the layout.
 * Signatures decide whether a retained mesh is still current: solids hash their stored data, and
 * other shapes hash a binary copy of their BRep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.SurfaceMapping;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using static TELVIBEX.Occt.Helper.BRepExchange;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Builds the reusable parameter-space coating layout for a picked target face and
/// one planar source group.
/// </summary>
public static class SurfaceCoatPreparation
{
    /// <summary>
    /// Chord deflection and angle passed to StepReader.PrepareDisplayMesh when Capture triangulates
    /// an exact solid before extracting its mesh.
    /// </summary>
    internal const double CoatProcessingDeflection = 0.05;
    internal const double CoatProcessingAngle = 0.2;

    /// <summary>
    /// Creates the coating layout for a group of planar sources, anchored at the
    /// centre of their combined world bounds.
    /// </summary>
    public static SurfaceCoatLayout CreateForArtwork(Body target, IReadOnlyList<Body> sources)
    {
        // Collects the bounds of every source in world space; if no source adds any geometry the
        // box stays void and the method throws below.
        using var combined = new Bnd_Box();
        using (CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview())
        {
            foreach (var source in sources)
            {
                // Reset mapping state only on this temporary clone so the raw
                // curves of the source are read.
                var clone = (Body)ExistingGeometryClone.Create(source, out _);
                // Flags are cleared and the shape invalidated before GetBRep, so the read follows
                // the cleared flags and not a shape built earlier.
                ClearMappingForPlanarSource(clone.Shape);
                clone.Shape.Invalidate();
                var sourceShape = clone.Shape.GetBRep();
                if (sourceShape is null || clone.Shape.HasErrors) throw new SurfaceMappingException("无法读取图案的原始曲线。");
                // The source's BRep is in its own frame; moving it by the source transformation
                // lets sources with different placements share one world box.
                using var worldShape = sourceShape.Moved(new TopLoc_Location(source.GetTransformation()));
                // Both flags false make OCCT bound the exact geometry, not its triangulation, and
                // leave shape tolerances out of the box.
                BRepBndLib.AddOptimal(worldShape, combined, false, false);
            }
            if (combined.IsVoid()) throw new SurfaceMappingException("图案为空。");
            var min = combined.CornerMin();
            var max = combined.CornerMax();
            var mesh = Capture(target);
            // Anchor is the box centre in X and Y: X from 10 to 30 and Y from -4 to 6 give (20,
            // 1). The inverted target transformation maps world into the target's local frame.
            return Create(mesh, target.GetTransformation().Inverted(), (min.X + max.X) / 2d, (min.Y + max.Y) / 2d);
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that clears 3D engraving, and dashed mode unless
    /// keepDashedMode, on every shape reached through group children and array sources. Null
    /// children are skipped, and visiting by reference handles a shared shape only once.
    /// </summary>
    internal static void ClearMappingForPlanarSource(Shapes.Shape root, bool keepDashedMode = false)
    {
        var stack = new Stack<Shapes.Shape>();
        var visited = new HashSet<Shapes.Shape>(ReferenceEqualityComparer.Instance);
        stack.Push(root);
        while (stack.Count > 0)
        {
            var shape = stack.Pop();
            if (shape is null || !visited.Add(shape)) continue;

            if (shape is IEngravable engravable) engravable.Engraving.Enable3D = false;
            if (!keepDashedMode && shape is Shape2D planar)
                planar.DashedMode = false;

            if (shape is Group2D group)
                foreach (var child in group.Children)
                    stack.Push(child?.Shape);
            if (shape is MatrixArrayShape matrix) stack.Push(matrix.SourceShape);
            if (shape is RingArrayShape ring) stack.Push(ring.SourceShape);
            shape.Invalidate();
        }
    }

    /// <summary>Captures the target's triangle mesh, reusing a retained mesh when one
    /// still matches the target.</summary>
    public static SurfaceCoatMesh Capture(Body target, CancellationToken cancellation = default)
    {
        SurfaceMappingProjector.ValidateTarget(target);
        cancellation.ThrowIfCancellationRequested();
        SurfaceMemoryTrace.Step("coat.capture.begin");
        // A reused mesh returns early, so no headroom check or triangulation happens on that path.
        if (FindRetainedMesh(target, cancellation) is { } retained)
        {
            SurfaceMemoryTrace.Step("coat.mesh.reused", $"triangles={retained.TriangleCount};bytes={retained.DataLength}");
            return retained;
        }
        SurfaceMeshMemoryBudget.EnsureExtractionHeadroom();
        var exactData = (target.Shape as Solid)?.Data;
        // For a solid the stored data is read back inside the run. Other shapes get a copy taken
        // now, which keeps the mesh but not the geometry, so the run reads that snapshot and not
        // the live shape.
        using var copy = target.Shape is Solid ? null : new BRepBuilderAPI_Copy(target.Shape.GetBRep(), false, true);
        using var snapshot = copy?.Shape();
        // Signature, display revision and shape reference are all taken before the run; the last
        // two are compared once it ends.
        var signature = Signature(target.Shape);
        var revision = target.Shape.DisplaySignature;
        var shape = target.Shape;
        SurfaceCoatMesh? mesh = null;
        SurfaceMappingPreparation.Run("", (token, progress) =>
        {
            // Either the run's own token or the caller's token cancels the work.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation);
            progress?.Report("正在准备包裹曲面…");
            using var exactHosted = exactData is null ? null : ReadBinary(exactData);
            // Mesh projection targets already carry triangles; only exact shapes need a display
            // triangulation first.
            if (exactHosted is not null && !ProjectionHelper.IsMeshProjectionTarget(exactHosted))
            {
                // Triangulate the exact shape before its mesh is extracted.
                SurfaceMemoryTrace.Step("coat.mesh.prepare.begin");
                StepReader.PrepareDisplayMesh(exactHosted,
                    CoatProcessingDeflection, CoatProcessingAngle, false);
                linked.Token.ThrowIfCancellationRequested();
                SurfaceMemoryTrace.Step("coat.mesh.prepare.end");
            }
            mesh = CaptureSnapshot(exactHosted ?? snapshot!, signature, linked.Token);
        });
        // Rejects the result if the body's shape was swapped or its display signature changed
        // during the run, since the mesh would then describe old geometry.
        if (!ReferenceEquals(target.Shape, shape) || target.Shape.DisplaySignature != revision)
            throw new SurfaceMappingException("工件已改变，请重新应用包裹。");
        return mesh!;
    }

    /// <summary>Finds a mesh retained by an engraving in the target's model that was
    /// built for this target and still matches its geometry.</summary>
    internal static SurfaceCoatMesh? FindRetainedMesh(Body target,
        CancellationToken cancellation = default)
    {
        if (target.Model is null) return null;
        // Searches every body shape in the model, including group children and array sources, for
        // an engraving whose custom backing model names this target's Guid.
        var pending = new Stack<Shapes.Shape>(target.Model.OfType<Body>().Select(body => body.Shape));
        var inspected = new HashSet<Shapes.Shape>(ReferenceEqualityComparer.Instance);
        // A mesh shared by several engravings is compared only once, because MatchesMesh may hash
        // the whole target shape.
        var checkedMeshes = new HashSet<SurfaceCoatMesh>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var shape = pending.Pop();
            if (shape is null || !inspected.Add(shape)) continue;
            if (shape is IEngravable engravable &&
                engravable.Engraving?.Model3D is CustomBackingModel backing &&
                backing.TargetBodyGuid == target.Guid &&
                backing.CoatLayout?.Mesh is { } mesh &&
                checkedMeshes.Add(mesh) &&
                MatchesMesh(target.Shape, mesh))
            {
                var _ = mesh.TriangleCount;
                return mesh;
            }
            if (shape is Group2D group)
                foreach (var child in group.Children) pending.Push(child?.Shape);
            if (shape is MatrixArrayShape matrix) pending.Push(matrix.SourceShape);
            if (shape is RingArrayShape ring) pending.Push(ring.SourceShape);
        }
        return null;
    }

    private static SurfaceCoatMesh CaptureSnapshot(TopoDS_Shape snapshot, string signature,
        CancellationToken cancellation)
    {
        SurfaceMemoryTrace.Step("coat.mesh.extract.begin");
        var data = TriangulationHelper.GetTriangulation(snapshot, false);
        SurfaceMemoryTrace.Step("coat.mesh.extract.end",
            $"triangles={data?.Indices?.Length / 3};vertices={data?.Vertices?.Length}");
        // Needs a positive index count that is a multiple of three: 12 indices give 4 triangles,
        // and 13 are rejected.
        if (data?.Indices is null || data.Vertices is null ||
            data.Indices.Length == 0 || data.Indices.Length % 3 != 0)
            throw new SurfaceMappingException("模型缺少可用的贴覆三角面。");
        return SurfaceCoatMesh.Create(data.Indices.Length / 3, i =>
        {
            cancellation.ThrowIfCancellationRequested();
            return new CoatTriangle(
                Vertex(0), Vertex(1), Vertex(2));
            CoatPoint Vertex(int offset)
            {
                var index = data.Indices[i * 3 + offset];
                // Casting to uint turns a negative index into a large value, so one comparison
                // rejects both negative and too-large indices.
                if ((uint)index >= (uint)data.Vertices.Length) throw new SurfaceMappingException("模型三角面索引无效。");
                return SurfaceCoatMapping.ToCoat(data.Vertices[index]);
            }
        }, signature, cancellation);
    }

    /// <summary>
    /// Reads the flat list three points per triangle, so 9 points make 3 triangles. The signature
    /// of the current target shape is stored, so MatchesMesh can later recognise the mesh.
    /// </summary>
    public static SurfaceCoatMesh FromTriangles(Body target,
        IReadOnlyList<Pnt> targetLocalTriangleVertices,
        CancellationToken cancellation = default)
    {
        if (targetLocalTriangleVertices is null || targetLocalTriangleVertices.Count % 3 != 0)
            throw new SurfaceMappingException("模型三角面数据不完整。");
        return SurfaceCoatMesh.Create(targetLocalTriangleVertices.Count / 3, i =>
        {
            cancellation.ThrowIfCancellationRequested();
            return new CoatTriangle(
                SurfaceCoatMapping.ToCoat(targetLocalTriangleVertices[i * 3]),
                SurfaceCoatMapping.ToCoat(targetLocalTriangleVertices[i * 3 + 1]),
                SurfaceCoatMapping.ToCoat(targetLocalTriangleVertices[i * 3 + 2]));
        }, Signature(target.Shape), cancellation);
    }

    /// <summary>Creates the persisted embedding from the target frame transform and
    /// the anchor point.</summary>
    public static SurfaceCoatLayout Create(SurfaceCoatMesh mesh, Trsf frameToTarget, double anchorX, double anchorY)
    {
        // The frame is stored as a row-major 3x4 matrix, and the layout is validated before it is
        // returned.
        var layout = new SurfaceCoatLayout
        {
            Mesh = mesh,
            FrameToTarget = SurfaceCoatMapping.Frame(frameToTarget).ToRowMajor3x4(),
            AnchorX = anchorX,
            AnchorY = anchorY
        };
        layout.Validate();
        return layout;
    }

    /// <summary>Creates a layout whose anchor centres a 3x3 footprint of the rotated
    /// and offset artwork bounds on the mesh.</summary>
    public static SurfaceCoatLayout CreateCentered(SurfaceCoatMesh mesh, Trsf frameToTarget,
        double width, double height, SurfaceMappingOptions mapping)
    {
        var frame = SurfaceCoatMapping.Frame(frameToTarget);
        var angle = mapping.RotationDegrees * Math.PI / 180d;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Half-extents of 0.55 of the size leave a 10% margin beyond the artwork bounds on each
        // side.
        var halfX = width * 0.55;
        var halfY = height * 0.55;
        var footprint = new List<CoatPoint>(9);
        // Nine points on a 3x3 grid are rotated by RotationDegrees and then shifted by the
        // offsets. With width 20, height 10, no rotation and no offset, x takes -11, 0, 11 and y
        // takes -5.5, 0, 5.5. At 90 degrees the point (11, 0) becomes (0, 11).
        for (var xStep = -1; xStep <= 1; ++xStep)
            for (var yStep = -1; yStep <= 1; ++yStep)
            {
                var x = xStep * halfX;
                var y = yStep * halfY;
                footprint.Add(new CoatPoint(
                    cos * x - sin * y + mapping.OffsetU,
                    sin * x + cos * y + mapping.OffsetV,
                    0d));
            }
        CoatPoint anchor = default;
        SurfaceMappingPreparation.Run("", (cancel, progress) =>
        {
            progress?.Report("正在查找包裹位置…");
            anchor = CoatMeshMap.FindCenteredAnchor(mesh.GetTriangles(frame, cancel), footprint, cancel);
        });
        return Create(mesh, frameToTarget, anchor.X, anchor.Y);
    }

    /// <summary>
    /// Checks whether a retained mesh still matches the shape, either by its indexed
    /// geometry or by the geometry signature.
    /// </summary>
    internal static bool MatchesMesh(Shapes.Shape shape, SurfaceCoatMesh mesh)
    {
        // For mesh shapes, a direct comparison of indexed geometry is tried before falling back to
        // signatures.
        if (shape is MeshShape meshShape && meshShape.TryGetIndexedMesh(out var indexed) &&
            mesh.MatchesIndexedGeometry(indexed))
            return true;
        return MatchesSignature(shape, mesh.GeometrySignature);
    }
    internal static string Signature(Shapes.Shape shape)
    {
        if (shape is not Solid solid) return ParametricSignature(shape, checkedFaces: true);
        return SurfaceCoatMesh.Signature(solid.Data);
    }
    internal static bool MatchesSignature(Shapes.Shape shape, string expected)
    {
        // For non-solids a second signature, taken with faces unchecked, is also accepted.
        if (string.Equals(Signature(shape), expected, StringComparison.Ordinal)) return true;
        // Non-solid shapes also match a signature taken with unchecked faces.
        return shape is not Solid && string.Equals(
            ParametricSignature(shape, checkedFaces: false), expected, StringComparison.Ordinal);
    }
    private static string ParametricSignature(Shapes.Shape shape, bool checkedFaces)
    {
        // Copies geometry without the mesh, so the hash covers the geometry only and setting face
        // flags never touches the original shape.
        using var copy = new BRepBuilderAPI_Copy(shape.GetBRep(), true, false);
        using var result = copy.Shape();
        // Face flags are set on a temporary copy only.
        foreach (var face in result.Faces(true))
            face.Checked(checkedFaces);
        return SurfaceCoatMesh.Signature(BRepExchange.WriteBinary(result, false));
    }
}

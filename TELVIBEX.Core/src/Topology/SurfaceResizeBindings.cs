/*
 * Carries surface engravings bound to a body through a resize of that body's solid. Find walks
 * every shape in the body's model and yields each distinct engraving whose custom backing model
 * targets the body and has a face or coat layout. Prepare clones each binding and moves its face
 * layout onto the matching face of the candidate solid. It also passes the coat mesh through the
 * affine map, then returns one prepared edit per engraving.
 */
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.SurfaceMapping;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology;

internal static class SurfaceResizeBindings
{
    internal static IEnumerable<(Shape, EngravingConfig, CustomBackingModel)> Find(Body? target)
    {
        if (target?.Model is null) yield break;
        // Comparing engravings by reference means one shared by several shapes produces a single
        // result.
        var seen = new HashSet<EngravingConfig>(ReferenceEqualityComparer.Instance);
        foreach (Shape shape in target.Model.OfType<Body>()
            .SelectMany(b => ObjectProcessSelectionValues.Shapes(b.Shape)))
        {
            if (shape is not IEngravable engravable) continue;
            if (engravable.Engraving?.Model3D is not CustomBackingModel { TargetBodyGuid: { } id } custom
                || id != target.Guid || (custom.FaceLayout is null && custom.CoatLayout is null)
                || !seen.Add(engravable.Engraving)) continue;
            yield return (shape, engravable.Engraving, custom);
        }
    }

    internal static List<PreparedObjectEditPart> Prepare(Body target, TopoDS_Shape candidate,
        string signature, double[] affine, int[] faceMap)
    {
        // affine is a row-major 3x4 matrix. Entries 0-2, 4-6 and 8-10 are the linear rows, and 3,
        // 7 and 11 are the translation. Setting only affine[3] = 5 on an identity shifts X by 5.
        CoatPoint map(CoatPoint p) => new(affine[0] * p.X + affine[1] * p.Y + affine[2] * p.Z + affine[3],
            affine[4] * p.X + affine[5] * p.Y + affine[6] * p.Z + affine[7],
            affine[8] * p.X + affine[9] * p.Y + affine[10] * p.Z + affine[11]);
        var result = new List<PreparedObjectEditPart>();
        // Maps each original mesh to its transformed mesh, so a mesh shared by several bindings is
        // transformed only once.
        var meshes = new Dictionary<SurfaceCoatMesh, SurfaceCoatMesh>(ReferenceEqualityComparer.Instance);
        TopoDS_Shape original = target.Shape.GetBRep();
        var originalFaces = original.Faces(skipNull: true).ToList();
        var targetFaces = candidate.Faces(skipNull: true).ToList();
        foreach ((Shape shape, EngravingConfig engraving, CustomBackingModel binding) in Find(target))
        {
            var model = (CustomBackingModel)binding.Clone();
            if (binding.FaceLayout is { } layout)
            {
                using TopoDS_Face sourceFace = layout.Resolve(target.Shape);
                int oldIndex = originalFaces.IndexOfSame(sourceFace);
                // faceMap is indexed by the original face position. An index outside it, or a
                // mapped index outside the candidate's faces, aborts the whole preparation.
                int newIndex = oldIndex >= 0 && oldIndex < faceMap.Length ? faceMap[oldIndex] : -1;
                if (newIndex < 0 || newIndex >= targetFaces.Count)
                    throw new SurfaceMappingException("无法对应缩放后的曲面，已保留原模型。");
                SurfaceFaceLayout replay = model.FaceLayout;
                replay.Face = new SubshapeReference(SubshapeType.Face, target.Shape.Guid, newIndex);
                replay.GeometrySignature = SurfaceFaceChart.Signature(targetFaces[newIndex]);
                using var oldChart = new SurfaceFaceChart(sourceFace, binding.Mapping?.Mode ?? SurfaceMappingMode.Projection);
                using var newChart = new SurfaceFaceChart(targetFaces[newIndex], binding.Mapping?.Mode ?? SurfaceMappingMode.Projection);
                var old = oldChart.Bounds; var now = newChart.Bounds;
                // The old and new chart bounds give a ratio per axis. Example: an old X range of 0
                // to 10 and a new one of 0 to 20 give sx = 2, which moves a centre at 5 to 10. If
                // sy is 1.5, the layout scale grows by 1.5, the smaller ratio.
                double sx = (now.xMax - now.xMin) / (old.xMax - old.xMin);
                double sy = (now.yMax - now.yMin) / (old.yMax - old.yMin);
                replay.ChartCenterX = now.xMin + (replay.ChartCenterX - old.xMin) * sx;
                replay.ChartCenterY = now.yMin + (replay.ChartCenterY - old.yMin) * sy;
                replay.Scale *= Math.Min(sx, sy);
                replay.Validate();
            }
            if (binding.CoatLayout is { Mesh: { } mesh })
            {
                // The stored mesh must still match the unscaled shape before it is mapped.
                if (!SurfaceCoatPreparation.MatchesMesh(target.Shape, mesh))
                    throw new SurfaceMappingException("工件几何已改变，请重新应用包裹。");
                if (!meshes.TryGetValue(mesh, out SurfaceCoatMesh? transformed))
                {
                    var triangles = mesh.GetTriangles(CoatLocalFrame.Identity, CancellationToken.None);
                    transformed = SurfaceCoatMesh.Create(triangles.Count, i =>
                    {
                        CoatTriangle t = triangles[i];
                        return new CoatTriangle(map(t.A), map(t.B), map(t.C));
                    }, signature);
                    meshes.Add(mesh, transformed);
                }
                model.CoatLayout.Mesh = transformed;
                model.CoatLayout.Validate();
            }
            // Enable3D is kept as it was.
            result.Add(engraving.PrepareObjectThreeDEdit(target.Model!, shape, engraving.Enable3D, model));
        }
        return result;
    }
}

/*
 * Imports an EZM3D archive as bodies. Each embedded model becomes a solid when it carries BRep
 * data and a triangle mesh body when it does not. The node tree is then walked recursively, and
 * its curve entities become PathCurve bodies that may carry saved 3D tracks or a link to a model
 * body. Model bodies with BRep data are built first and stored by ModelId together with a lazily
 * read coat mesh, so the node walk can bind patterns to them. The embedded-model instance stops
 * after the models, and any failure other than cancellation becomes a failure result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using Helper = TELVIBEX.Occt.Helper;

namespace TELVIBEX.Exchange.Ezm3D;

public sealed class Ezm3DExchanger : ModelImporterBase
{
    /// <summary>
    /// Row-major 3x3 identity, used when an entity or its attributes carry no matrix, so Multiply
    /// returns the other factor unchanged.
    /// </summary>
    static readonly double[] Identity = [1,0,0, 0,1,0, 0,0,1];
    /// <summary>
    /// Instance with modelOnly set. Its Import returns only the embedded models, and its
    /// capabilities report no hierarchy.
    /// </summary>
    public static IModelImporter EmbeddedModelImporter { get; } = new Ezm3DExchanger(true);
    private readonly bool _modelOnly;
    public override string Description => "MarkingMate 3D";
    public Ezm3DExchanger() : this(false) { }
    public override string[] Extensions { get; } = ["ezm3d"];
    Ezm3DExchanger(bool modelOnly)
    {
        _modelOnly = modelOnly;
        Capabilities = new ModelImportCapabilities
        {
            Kind = ModelImportKind.MeshOnly | ModelImportKind.Drawing,
            SupportsHierarchy = !modelOnly,
            SupportsBackgroundRead = true
        };
    }
    public override ModelImportCapabilities Capabilities { get; }
    /// <summary>
    /// Registers only the full importer. The model-only instance is reached through
    /// EmbeddedModelImporter.
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        ExchangeRegistry.Register(new Ezm3DExchanger());
    }

    public override ModelImportResult Import(ModelImportRequest request)
    {
        if (!TryValidateRequest(request, out var file, out var failure)) return failure;
        try
        {
            var cancel = request.CancellationToken;
            var limits = request.Limits;
            request.Progress?.Report("正在读取 EZM3D 文件…");
            // The source byte limit is clamped because EzmLimits takes an int, so a 5 GB limit
            // becomes 2,147,483,647. The other constants are passed as they stand.
            var ezmLimits = new EzmLimits(
                (int)Math.Min(int.MaxValue, limits.MaximumSourceBytes), 200_000,
                limits.MaximumVertexCount, limits.MaximumTriangleCount, limits.MaximumPartCount, 64, 32_768);
            // Returns before the scene and node tree are read.
            if (_modelOnly) return ImportEmbeddedModels(file.FullName, ezmLimits, request);
            var archive = Ezm3DSceneReader.Read(file.FullName, ezmLimits, cancel);
            // Computed once over the whole tree before any node is converted, so every node in
            // this import takes the same branches in Objects and ApplyMarking.
            var useSavedCurves = HasSavedFill(archive.Root);
            // Set inside Objects when a saved text track body is created. It is read after the
            // walk to choose the warning text.
            var importedTextTracks = false;
            var bodies = new List<Body>();
            // Only models with BRep data are added here, so a mesh-only model can become a backing
            // target only through the fallback in ApplyPenGeometry.
            var models = new Dictionary<uint, (Body Body, Lazy<SurfaceCoatMesh> Mesh)>();
            foreach (var model in archive.Models)
            {
                cancel.ThrowIfCancellationRequested();
                // Only model bodies have been added at this point, so bodies.Count + 1 is the
                // index of the current model.
                request.Progress?.Report($"正在读取模型 {bodies.Count + 1} / {archive.Models.Count}…");
                if (model.Brep is null)
                {
                    bodies.Add(CreateEmbeddedMeshBody(model, file.FullName, cancel));
                    continue;
                }
                var target = CreateModelBody(model, out var mesh);
                // The mesh is read only when ApplyMarking first needs a coat layout. No locking is
                // used because Value is touched only by this call's local functions.
                var loadedMesh = new Lazy<SurfaceCoatMesh>(() =>
                {
                    request.Progress?.Report($"正在准备模型 {target.Name} 的包裹网格…");
                    return ReadCoatMesh(mesh, target, cancel);
                }, LazyThreadSafetyMode.None);
                // Add throws on a duplicate ModelId, and the outer catch turns that into
                // EZM3D_READ_FAILED.
                models.Add(model.Brep.ModelId, (target, loadedMesh));
                bodies.Add(target);
            }
            request.Progress?.Report("正在读取原始曲线与包裹关系…");
            // Node bodies follow the model bodies, so bodies[0] is still the first model when
            // ApplyPenGeometry checks it.
            bodies.AddRange(Objects(archive.Root, root: true));
            cancel.ThrowIfCancellationRequested();
            OrdinarySolidPreviewPreparation.PrepareImportedBodies(
                bodies, StepImportProcess.PrepareDisplayFromExact, cancel, request.Progress);
            cancel.ThrowIfCancellationRequested();
            // The text-track message takes precedence when both saved fill and text tracks are
            // present.
            var warnings = useSavedCurves || importedTextTracks
                ? new[] { new ModelImportDiagnostic(ModelImportDiagnosticSeverity.Warning,
                    "EZM3D_SAVED_TRACKS_USE_LOCAL_PEN",
                    importedTextTracks ? "已载入原档保存的文字三维轮廓和填充。文字以轨迹保留，请确认 SOLROVIA 当前笔参数。" : "已载入可编辑图案和原档三维轨迹。请确认 SOLROVIA 当前笔参数。改动图案后请重新套用填充和投影。") }
                : null;
            return new ModelImportResult(bodies, warnings,
                new ModelImportStatistics { BodyCount = bodies.Count, VertexCount = archive.VertexCount, TriangleCount = archive.TriangleCount },
                bodyDefaults: request.BodyDefaults);

            // Pens with 3D enabled in the source that the marking's work references name by index.
            // A null marking yields no pens.
            EzmPenGeometry[] Pens(EzmMarkingAttributes? marking) => archive.PenGeometry
                .Where(p => p.SourceEnable3D != 0 &&
                            (marking?.WorkReferences.Any(w => w.PenIndex == p.PenIndex) ?? false))
                .ToArray();
            // Used for saved text tracks. It enables 3D whenever any pen matches, but sets a
            // backing model only when every matching pen has the same non-null model id.
            void ApplyPenGeometry(ArchivedSurfaceTracks tracks, EzmMarkingAttributes? marking)
            {
                var pens = Pens(marking);
                if (pens.Length == 0) return;
                tracks.Engraving.Enable3D = true;
                if (pens[0].ModelId is not { } id || !pens.All(p => p.ModelId == id)) return;
                models.TryGetValue(id, out var target);
                // A single model without BRep data is absent from models. For id 0 it falls back
                // to the first body if that body is a mesh. target is a tuple copy, so this does
                // not change the dictionary.
                if (target.Body is null && id == 0 && archive.Models.Count == 1 && bodies[0].Shape is MeshShape)
                    target.Body = bodies[0];
                if (target.Body is not null)
                {
                    tracks.Engraving.Model3D = new CustomBackingModel
                    {
                        TargetBodyGuid = target.Body.Guid,
                        Mapping = marking?.MappingMode == 1
                            ? new SurfaceMappingOptions { Mode = SurfaceMappingMode.Planar } : null
                    };
                }
            }
            // With saved null, builds a live planar binding that must resolve to a model. With
            // saved set, builds an archived projection from the node's saved 3D curves.
            void ApplyMarking(Body body, EzmAttributes? attr, EzmObjectBase? saved = null)
            {
                var marking = attr?.Marking;
                var work = marking?.WorkReferences;
                // The first work reference supplies the pen number only for live markings with a
                // non-negative index.
                if (saved is null && work is { Count: > 0 } && work[0].PenIndex >= 0)
                    body.PenNumber = work[0].PenIndex;
                var pens = Pens(marking);
                // With no matching pens and no saved curves, the body stays plain 2D.
                if (pens.Length == 0 && saved is null) return;
                (Body? target, Lazy<SurfaceCoatMesh>? mesh) backing = default;
                // bound needs MappingMode of at most 1, one shared non-null model id across all
                // pens, and that id present in models. TryGetValue runs last, so backing stays
                // default when any earlier test fails.
                var bound = pens.Length != 0 && marking?.MappingMode <= 1 &&
                    pens[0].ModelId is { } id && pens.All(p => p.ModelId == id) && models.TryGetValue(id, out backing);
                // A live marking is accepted only when bound with mode 1. Anything else aborts the
                // whole import through the outer catch.
                if (saved is null && !(bound && marking?.MappingMode == 1)) throw new InvalidDataException("此 EZM3D 包裹关系尚未支持转换。");
                var model = new CustomBackingModel();
                if (bound) model.TargetBodyGuid = backing.target!.Guid;
                // Centres the coat layout on the XY middle of the pattern's bounding box, and
                // forces the lazy mesh read. A box from (10,0) to (30,20) gives centre (20,10).
                if (bound && marking?.MappingMode == 1)
                {
                    using var box = new Bnd_Box();
                    BRepBndLib.AddOptimal(body.Shape.GetBRep(), box, false, false);
                    if (box.IsVoid()) throw new InvalidDataException("图案为空。");
                    var min = box.CornerMin(); var max = box.CornerMax();
                    model.Mapping = new SurfaceMappingOptions { Mode = SurfaceMappingMode.Planar };
                    model.CoatLayout = SurfaceCoatPreparation.Create(
                        backing.mesh!.Value, Trsf.Identity,
                        (min.X + max.X) / 2, (min.Y + max.Y) / 2);
                }
                if (saved is not null)
                {
                    // The saved-track geometry is disposed at the end of this block, after the
                    // projection and the moved copy are built from it.
                    using var tracks = Ezm3DSavedCurves.CreateGeometry(saved, cancel);
                    var pathShape = (PathCurve)body.Shape;
                    model.ArchivedProjection = ArchivedSurfaceProjection.Create(
                        pathShape, backing.target!, tracks, saved.Filled3D.Count > 0);
                    // When filled tracks exist and a planar translation against the displayed
                    // polylines is found, a copy moved by that vector is stored as the planar
                    // toolpaths.
                    if (saved.Filled3D.Count > 0 && Ezm3DSavedCurves.TryGetPlanarTranslation(
                            saved, pathShape.GetDisplayPolylines(), cancel, out var v))
                    {
                        using var movedLocation = new TopLoc_Location(new Trsf(v));
                        using var moved = tracks.Moved(movedLocation);
                        pathShape.SetArchivedPlanarToolpaths(moved);
                    }
                }
                // The cast throws if the shape is not IEngravable. Invalidate runs after the
                // engraving settings change.
                var engraving = ((IEngravable)body.Shape).Engraving;
                engraving.Model3D = model;
                engraving.Enable3D = true;
                body.Shape.Invalidate();
            }
            // Converts depth-first: the node's own body comes first, then the bodies of its
            // children in order.
            List<Body> Objects(EzmNode node, bool root = false)
            {
                cancel.ThrowIfCancellationRequested();
                // Saved text is a kind 6 node with text blocks, no entities, and at least one
                // saved 3D frame or fill.
                var saved = node.Kind == 6 && node.TextBlocks?.Count > 0 &&
                            node.Base is { Entities.Count: 0 } && (node.Base.Frame3D.Count > 0 || node.Base.Filled3D.Count > 0);
                // Rejects an external reference without entities, any UV binding, and text that
                // does not qualify as saved.
                if ((!string.IsNullOrWhiteSpace(node.ExternalReference) && !(node.Base?.Entities.Count > 0)) ||
                    node.UvBinding is not null || (node.TextBlocks?.Count > 0 && !saved))
                    throw new InvalidDataException("此 EZM3D 包含尚未支持转换的引用、文字或选面对象。");
                var attr = node.Base?.Attributes;
                var list = new List<Body>();
                // True only when the archive has saved fill somewhere and this node carries frame
                // or fill curves.
                var saved2D = useSavedCurves && (node.Base?.Frame3D.Count > 0 || node.Base?.Filled3D.Count > 0);
                if (saved)
                {
                    var geometry = Ezm3DSavedCurves.Create(node.Base!, cancel);
                    var tracksBody = request.BodyDefaults.CreateBody(geometry);
                    tracksBody.Name = string.IsNullOrWhiteSpace(attr?.Name) ? "MM3D 文字三维轨迹" : attr.Name;
                    ApplyPenGeometry(geometry, attr?.Marking);
                    list.Add(tracksBody);
                    importedTextTracks = true;
                }
                else if (node.Kind is not 16 and not 47)
                {
                    if ((node.Base?.Entities.Count > 0 || node.Circle is not null) || saved2D)
                    {
                        // Only kinds 2, 4, 8 and 18 pass. Kind 4 also needs a Circle, and fill
                        // tags need saved fill both in the archive and on this node.
                        if (node.Kind is not (2 or 4 or 8 or 18) || (node.Kind == 4 && node.Circle is null ||
                            attr?.FillTags.Count > 0 && (!useSavedCurves || node.Base!.Filled3D.Count == 0)))
                            throw new InvalidDataException("此 EZM3D 图案或填充类型尚未支持转换。");
                        // A node with only a Circle and no entities fails here, because only
                        // entities are converted.
                        if (node.Base?.Entities.Count is null or 0)
                            throw new InvalidDataException("图案缺少原始曲线数据。");
                        var paths = new List<CurvePath>();
                        // Each entity matrix is multiplied on the left of the attribute matrix.
                        // Either one may be missing, in which case Identity is used.
                        foreach (var entity in node.Base!.Entities)
                            paths.Add(Ezm3DCurveConversion.Convert(entity,
                                Multiply(entity.Matrix ?? Identity, attr?.Matrix ?? Identity), cancel));
                        var pathShape = new PathCurve();
                        pathShape.SetCurvePaths(paths);
                        var name = string.IsNullOrWhiteSpace(attr?.Name) ? "MM3D 原始图案" : attr.Name;
                        // Saved2D bodies come from BodyDefaults and are then named. Other bodies
                        // are created for import with the name directly.
                        var body = saved2D ? request.BodyDefaults.CreateBody(pathShape) : Body.CreateForImport(pathShape, name);
                        if (saved2D)
                        {
                            body.Name = name;
                            ApplyMarking(body, attr, node.Base);
                        }
                        else if (useSavedCurves)
                        {
                            pathShape.Engraving.CarvingsPasses = 0;
                            pathShape.Engraving.ObjectProcessOverrides |= ObjectProcessField.CarvingsPasses;
                        }
                        else ApplyMarking(body, attr);
                        list.Add(body);
                    }
                }
                foreach (var child in node.Children)
                    list.AddRange(Objects(child));
                // Groups only without saved curves, only for kind 16 below the root, and only when
                // something was collected.
                if (!useSavedCurves && node.Kind == 16 && !root && list.Count > 0)
                {
                    var empty = Body.CreateForImport(new Group2D());
                    var group = Group2D.Create(list, empty);
                    var groupBody = Body.CreateForImport(group, string.IsNullOrWhiteSpace(attr?.Name) ? "MM3D 群组" : attr!.Name);
                    foreach (var child in group.Children)
                    {
                        // Each child's offset is shifted by the placeholder body's position after
                        // Group2D.Create has run.
                        child.OffsetX += empty.Position.X;
                        child.OffsetY += empty.Position.Y;
                    }
                    group.UpdateChildBodies(groupBody);
                    ApplyMarking(groupBody, attr);
                    // The group body replaces the collected list for the parent.
                    return [groupBody];
                }
                return list;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return ModelImportResult.Failure("EZM3D_READ_FAILED", ex.Message);
        }
    }
    static ModelImportResult ImportEmbeddedModels(string path, EzmLimits limits, ModelImportRequest request)
    {
        // An archive with no embedded models gets its own failure code instead of an empty result.
        var models = Ezm3DSceneReader.ReadEmbeddedModels(path, limits, request.CancellationToken);
        if (models.Count == 0)
            return ModelImportResult.Failure("EZM3D_3D_EMPTY", "这个 EZM3D 没有可导入的三维模型。");
        var bodies = new List<Body>(models.Count);
        foreach (var model in models)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            bodies.Add(model.Brep is null
                ? CreateEmbeddedMeshBody(model, path, request.CancellationToken)
                : CreateModelBody(model, out _));
        }
        request.CancellationToken.ThrowIfCancellationRequested();
        return new ModelImportResult(bodies, bodyDefaults: request.BodyDefaults);
    }
    static Body CreateEmbeddedMeshBody(EzmModel model, string path,
        CancellationToken cancellationToken)
    {
        // Only one BaseModel level is followed for the triangles, while the name comes from the
        // given model. Int Sum throws OverflowException on overflow.
        var mesh = model.BaseModel ?? model;
        var count = mesh.Parts.Sum(part => part.TriangleCount);
        if (count == 0) throw new InvalidDataException("EZM3D 模型的三角网格为空。");
        var triangles = new List<(Pnt, Pnt, Pnt)>(count);
        foreach (var part in mesh.Parts)
        {
            for (var t = 0; t < part.TriangleCount; t++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Item1 of the tuple is skipped. Items 2 to 4 are the three vertices.
                var p = part.Triangle(t); triangles.Add((ToPnt(p.Item2), ToPnt(p.Item3), ToPnt(p.Item4)));
            }
        }
        return Body.CreateForImport(MeshShape.Create(triangles, path), model.Name ?? "MM3D 模型");
    }
    static Body CreateModelBody(EzmModel model, out EzmModel mesh)
    {
        // The BRep comes from the given model, but the matrix comes from the end of its BaseModel
        // chain.
        var brep = model.Brep ?? throw new InvalidDataException("此 EZM3D 模型类型尚未支持转换。");
        mesh = model;
        while (mesh.BaseModel is not null) mesh = mesh.BaseModel;
        // Sixteen values are required, but only the first twelve are used as the 3x4 rows for
        // SetValues.
        if (mesh.Matrix is null || mesh.Matrix.Count != 16)
            throw new InvalidDataException("模型变换数据不完整。");
        var localTransform = Trsf.Identity;
        localTransform.SetValues(mesh.Matrix[0], mesh.Matrix[1], mesh.Matrix[2], mesh.Matrix[3], mesh.Matrix[4], mesh.Matrix[5],
            mesh.Matrix[6], mesh.Matrix[7], mesh.Matrix[8], mesh.Matrix[9], mesh.Matrix[10], mesh.Matrix[11]);
        var original = Trsf.Identity;
        original.SetTranslation(new Vec(-brep.InitialCenter[0], -brep.InitialCenter[1], -brep.InitialCenter[2]));
        var worldTransform = Trsf.Identity;
        var tag = brep.SourceTag2;
        if (tag is not null && tag.Count >= 3)
            worldTransform.SetTranslation(new Vec(tag[0], tag[1], tag[2]));
        using var occt = Helper.BRepExchange.ReadAscii(brep.Data.Span.ToArray());
        if (occt is null || occt.IsNull()) throw new InvalidDataException("模型 BRep 数据无效。");
        // The composed transform applies the initial-centre shift, then the local matrix, then the
        // SourceTag2 translation. With centre (5,0,0), an identity local matrix and tag (1,2,3),
        // the point (5,0,0) becomes (0,0,0) and then (1,2,3).
        using var transformed = new BRepBuilderAPI_Transform(occt, worldTransform.Multiplied(localTransform).Multiplied(original), true);
        return Body.CreateForImport(
            TELVIBEX.Core.Shapes.Solid.Create(transformed.Shape()), model.Name ?? "MM3D 模型");
    }
    static bool HasSavedFill(EzmNode node)
    {
        // True as soon as any node other than kinds 16 and 47, at any depth, has saved fill.
        if (node.Kind is not (16 or 47) && node.Base?.Filled3D.Count > 0) return true;
        return node.Children.Any(HasSavedFill);
    }
    private static SurfaceCoatMesh ReadCoatMesh(
        EzmModel model, Body target, CancellationToken cancellation)
    {
        // checked makes an oversized capacity throw instead of wrapping. Three points are stored
        // for each triangle.
        var points = new List<Pnt>(
            checked(model.Parts.Sum(part => part.TriangleCount) * 3));
        foreach (var part in model.Parts)
            for (var triangle = 0; triangle < part.TriangleCount; triangle++)
            {
                cancellation.ThrowIfCancellationRequested();
                var value = part.Triangle(triangle);
                points.Add(ToPnt(value.Item2));
                points.Add(ToPnt(value.Item3));
                points.Add(ToPnt(value.Item4));
            }
        return SurfaceCoatPreparation.FromTriangles(target, points, cancellation);
    }
    private static Pnt ToPnt(EzmPoint p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Row-major product a·b, where entry (r,c) is the sum over k of a[r,k]·b[k,c]. With identity
    /// as a, for example, the result equals b.
    /// </summary>
    static double[] Multiply(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // Both operands must have exactly nine values, or the pattern is rejected.
        if (a.Count != 9 || b.Count != 9) throw new InvalidDataException("图案变换数据不完整。");
        var result = new double[9];
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
                for (var shared = 0; shared < 3; shared++)
                    result[row * 3 + column] += a[row * 3 + shared] * b[shared * 3 + column];
        return result;
    }
}

/*
 * Prepares and checks previews of object edits for artwork engraved onto 3D targets. For custom
 * backing models, each affected engravable shape is cloned into a detached document. The edit
 * parts are applied to that clone, and the planar BRep it builds is collected into a
 * CustomSurfaceEditPreparation together with the target and a detached model. For cylinder models,
 * the same clone-and-apply sequence builds the edited artwork only to run the cylinder seam
 * projection against it, and any failure is reported as CylinderProjectionValidationException.
 * Both paths call ProjectToClone on every part before topology parts resolve their clone roots and
 * replacements, and they rewire operand resolvers before any geometry is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Engraving configuration.
    /// </summary>
    public partial class EngravingConfig : Shape
    {
        /// <summary>
        /// Returns an empty preparation when there are no parts. The preparation owns every
        /// prepared mapping it collects: if an exception escapes the loop, it is disposed here, and
        /// on success the caller takes ownership.
        /// </summary>
        internal static CustomSurfaceEditPreparation PrepareCustomSurfaceObjectEdits(
            IReadOnlyList<PreparedObjectEditPart> parts,
            bool editingOnDrawingPlane = false)
        {
            var result = new CustomSurfaceEditPreparation();
            if (parts.Count == 0) return result;
            // Deferred projections may be skipped only when editing on the drawing plane and no
            // part changes a 3D configuration or topology. In that case each part is a
            // whole-object edit that leaves 2D geometry alone.
            bool skipDeferredCoat3DProjection = editingOnDrawingPlane &&
                !parts.Any(part => part is PreparedThreeD or PreparedTopologyEditPart);
            // The first part's owner is taken as the document. Affected shapes from any other
            // document are filtered out below by comparing against it.
            Model owner = parts[0].Owner;
            // This is a deferred LINQ query. It is evaluated again each time it is enumerated,
            // including by the Contains check that computes changedPair. Shapes are expanded
            // through ObjectProcessSelectionValues.Shapes and deduplicated by reference.
            var changedShapes = parts.Where(p => !p.IsNoOp)
                .SelectMany(p => p.AffectedShapes).Where(s => s != null && s.OwnerDocument == owner)
                .SelectMany(ObjectProcessSelectionValues.Shapes).Distinct<Shape>(
                    ReferenceEqualityComparer.Instance);
            try
            {
                foreach (var artwork in changedShapes)
                {
                    if (artwork is not IEngravable live) continue;
                    var currentModel = live.Engraving.Model3D as CustomBackingModel;
                    // True when the live custom backing model still carries an archived projection
                    // from an earlier mapping.
                    bool reapplyingArchive = currentModel != null && currentModel.ArchivedProjection != null;
                    // The artwork is kept if either of two cases holds. In the first, a 3D part
                    // for this exact configuration enables a custom backing model that has chart
                    // mapping, or that drops the archive being reapplied. In the second, the live
                    // configuration already has 3D enabled with a chart-mapped custom backing
                    // model. Otherwise there is nothing surface-mapped to prepare.
                    if (!parts.OfType<PreparedThreeD>().Any(
                        d => d.AfterEnabled && d.AfterModel is CustomBackingModel model &&
                            (model.HasChartMapping || reapplyingArchive &&
                             model.ArchivedProjection == null) &&
                            ReferenceEquals(d.Configuration, live.Engraving)) &&
                        (live.Engraving is not { Enable3D: true } ||
                            live.Engraving.Model3D is not CustomBackingModel { HasChartMapping: true })) continue;
                    if (skipDeferredCoat3DProjection &&
                        live.Engraving.Model3D is CustomBackingModel lazyModel &&
                        lazyModel.CanDeferProjectionIn2D)
                        // Whole-model drag proves no 2D geometry changed; deferred 3D cannot.
                        continue;
                    // The detached preview scope is disposed at the end of each iteration,
                    // including iterations left early through continue.
                    using var _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
                    try
                    {
                        // Keep the live source untouched. Apply the requested property to
                        // a clone and, when needed, transform every changed 2D owner in the
                        // same detached document. Overlapping objects can then be prepared
                        // together without exposing their temporary projection ids.
                        if (reapplyingArchive &&
                            artwork is PathCurve archiveSource &&
                            TryPrepareRecoveredProjection(parts, archiveSource, owner, result)) continue;
                        SurfaceMemoryTrace.Step("edit.source.clone.begin", artwork.GetType().Name);
                        // The artwork's body is cloned, or the artwork itself when it has no body.
                        // The reader maps original guids to their detached clones, so the clone of
                        // the artwork is looked up by its original guid.
                        ExistingGeometryClone.Create(artwork.Body ?? (Entity)artwork, out Reader reader);
                        SurfaceMemoryTrace.Step("edit.source.clone.end");
                        var source = reader.Get(artwork.Guid) as Shape;
                        if (source is null)
                            throw new SurfaceMappingException("无法读取图案的原始曲线。");
                        // Every recreated entity is a possible projection root. None may belong to
                        // a document: a clone attached to a live document would expose its
                        // temporary ids there.
                        var cloneProjectionRoots = reader.RecreatedGuids.Keys
                            .Select(id => reader.Get(id) as Entity)
                            .Where(e => e != null)
                            .Distinct<Entity>(ReferenceEqualityComparer.Instance)
                            .ToArray();
                        if (cloneProjectionRoots.Any(e => e.OwnerDocument != null))
                            throw new SurfaceMappingException("无法创建图案预览。");
                        // ProjectToClone must run for every part before topology parts resolve
                        // their clone root and their replacement results.
                        foreach (var part in parts)
                            part.ProjectToClone(id => reader.Get(id) as Entity);
                        var topologyParts = parts.OfType<PreparedTopologyEditPart>().ToArray();
                        foreach (var part in topologyParts)
                            source = part.ResolveCloneProjectionRoot(artwork, source, id => reader.Get(id) as Entity);
                        // Each topology part whose clone result resolves contributes a pair. Its
                        // original shape is then removed from the roots and replaced by its clone
                        // result, so later checks see the edited topology.
                        var shapeReplacements = topologyParts.Select(part => (
                                Original: part.BeforeShape, Clone: part.ResolveCloneResult(id => reader.Get(id) as Entity)))
                            .Where(pair => pair.Clone != null).ToArray();
                        cloneProjectionRoots = cloneProjectionRoots
                            .Where(e => !shapeReplacements.Select(p => p.Original)
                                .Contains(e, ReferenceEqualityComparer.Instance))
                            .Concat(shapeReplacements.Select(p => p.Clone))
                            .Distinct<Entity>(ReferenceEqualityComparer.Instance).ToArray();
                        var byId = cloneProjectionRoots.ToDictionary(e => e.Guid);
                        // Modifier operands and path-text operands are pointed at the detached
                        // clones before anything is built, so they resolve inside the preview
                        // graph.
                        foreach (var modifier in cloneProjectionRoots.OfType<ModifierBase2D>())
                            foreach (var operand in modifier.Operands.OfType<BodyShapeOperand>())
                                operand.SetObjectEditCloneResolver(id => reader.Get(id) as Shape);
                        foreach (var text in cloneProjectionRoots.OfType<PathText>())
                            text.PathOperand?.SetObjectEditCloneResolver(id => reader.Get(id) as Shape);
                        // A detached nested child may run before its prepared
                        // operand. Its engraving geometry is not valid until
                        // the outer modifier has been projected.
                        if (source.Body?.Shape != source &&
                            cloneProjectionRoots.OfType<ModifierBase2D>().Any(m => m.NeedsMake))
                            continue;
                        // After the edits are applied, the clone must still have 3D enabled with a
                        // custom backing model; otherwise this artwork needs no surface
                        // preparation.
                        if ((source as IEngravable)?.Engraving is not
                                { Enable3D: true } live3D ||
                            live3D.Model3D is not CustomBackingModel liveModel)
                            continue;
                        // The target body is looked up in the live owner document. A missing or
                        // non-body target throws a mapping exception asking the user to pick the
                        // model again.
                        var targetEntity = owner.FindInstance(liveModel.TargetBodyGuid);
                        if (targetEntity is not Body liveTarget)
                            throw new SurfaceMappingException("贴图工件已删除，请重新选择模型。");
                        // changedPair is true when any part changed the geometry of one of the
                        // affected shapes. When it is false and the model is in coat mode, only
                        // the source's placement changed.
                        bool changedPair = parts.SelectMany(part => part.ChangedGeometryShapes).Any(
                            changed => changedShapes.Contains(changed, ReferenceEqualityComparer.Instance));
                        bool sourceOnlyCoat = !changedPair &&
                            liveModel.Mapping is { Mode: SurfaceMappingMode.Coat };
                        Body target = liveTarget;
                        Reader? targetReader = null;
                        // Unless the edit is source-only coat, the target is cloned and every part
                        // is projected onto that clone too, so the target reflects the edit before
                        // it is validated. In the source-only coat case the live target is used,
                        // and the parts' prepared transformation is passed to the preparation
                        // instead.
                        if (!sourceOnlyCoat)
                        {
                            target = (Body)ExistingGeometryClone.Create(liveTarget, out targetReader);
                            foreach (var part in parts)
                                part.ProjectToClone(id => targetReader.Get(id) as Entity);
                            SurfaceMappingProjector.ValidateTarget(target);
                        }
                        // A deep copy with 3D turned off is installed on the clone, so the source
                        // builds its plain planar geometry. The property is set through
                        // reflection, so a missing or read-only Engraving setter is rejected
                        // first.
                        var draftConfig = live3D.CreateDeepCopy();
                        draftConfig._Enable3D = false;
                        draftConfig._Model3D = null;
                        var prop = source.GetType().GetProperty(nameof(IEngravable.Engraving));
                        if (prop?.CanWrite != true)
                            throw new SurfaceMappingException("无法读取图案的原始曲线。");
                        prop.SetValue(source, draftConfig);
                        source.Invalidate();
                        // When a group with chart mapping has an enabled fill, the mapping is
                        // cleared on the planar source so the group's BRep is built without it.
                        if (source is Group2D && liveModel.HasChartMapping && draftConfig.HasEnabledFill)
                            SurfaceCoatPreparation.ClearMappingForPlanarSource(
                                source, false);
                        SurfaceMemoryTrace.Step("edit.planar.begin");
                        // Planar stages exist only in coat mode, where they supply a fill order
                        // from the built BRep. In every other mode the fill order stays null.
                        using (var planarStages = liveModel.Mapping?.Mode == SurfaceMappingMode.Coat
                            ? new SurfaceMappingPreparation.PlanarStages(draftConfig) : null)
                        {
                            using var brep = source.GetBRep();
                            bool? detachedFillOrder = planarStages?.GetFillOrder(brep);
                            SurfaceMemoryTrace.Step("edit.planar.end");
                            // A missing BRep, or errors on the source or on any cloned root, means
                            // the edited curves could not be built, and a mapping exception is
                            // thrown.
                            if (brep is null || source.HasErrors ||
                                cloneProjectionRoots.OfType<Shape>().Any(s => s.HasErrors))
                                throw new SurfaceMappingException("无法读取图案的原始曲线。");
                            // When no 3D part targets this configuration, a copy of the live
                            // document's model is used instead of the clone's. The face layout
                            // assignment below then never writes to either original model.
                            if (!parts.OfType<PreparedThreeD>().Any(part => ReferenceEquals(part.Configuration, live.Engraving)) &&
                                live.Engraving.Model3D is CustomBackingModel liveModel3D)
                                liveModel = (CustomBackingModel)liveModel3D.Clone();
                            // detachedModel is cloned before the face layout is rewritten, so it
                            // keeps the original face reference.
                            var detachedModel = (CustomBackingModel)liveModel.Clone();
                            var detachedLayout = liveModel.FaceLayout?.Clone();
                            var layoutFace = detachedLayout?.Face;
                            // Only when the target was cloned does the layout face get remapped to
                            // the cloned shape's guid. The name is kept when present. In the
                            // source-only coat case targetReader is null, and the copied layout
                            // keeps its original reference.
                            if (layoutFace != null &&
                                targetReader?.Get(layoutFace.ShapeId) is Shape layoutSource)
                                    detachedLayout.Face = layoutFace.Name == null
                                        ? new SubshapeReference(
                                            layoutFace.Type, layoutSource.Guid, layoutFace.Index)
                                        : new SubshapeReference(
                                            layoutFace.Type, layoutSource.Guid,
                                            layoutFace.Name, layoutFace.Index);
                            liveModel.FaceLayout = detachedLayout;
                            bool preferArchive = source is PathCurve archiveShape &&
                                archiveShape.HasUsableArchivedPlanarToolpaths;
                            // The last flag is true when no geometry pair changed.
                            result.Add(artwork, liveTarget, detachedModel,
                                new SurfaceMappingPreparation(
                                    brep, source.GetTransformation(), liveModel, target,
                                    preferArchive, sourceOnlyCoat,
                                    sourceOnlyCoat ? target.GetPreparedTransformation(parts) : null,
                                    detachedFillOrder), !changedPair);
                        }
                    }
                    catch (SurfaceMappingException) { throw; }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            "Custom surface property preview: {0}", ex);
                        var coatEx = ex as SurfaceMapping.CoatMapException;
                        throw new SurfaceMappingException(
                            coatEx is { IsBoundary: true }
                                ? "图案下方没有可包裹的曲面。"
                                : ex is SurfaceMapping.CoatMapException
                                ? "包覆未完成，已保留原图案。请调整位置或所选面。"
                                : ex.Message);
                    }
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Shortcut that maps a PathCurve straight from its archived planar toolpaths, without
        /// cloning. It applies only when the one part is a 3D part enabling a custom backing model
        /// on this exact source, the source is its body's own shape, the model uses an ordinary
        /// recovered projection, the live model targets the same body, that body exists with a
        /// Solid shape, and usable archived toolpaths are present. Otherwise it returns false and
        /// the full clone path runs.
        /// </summary>
        private static bool TryPrepareRecoveredProjection(
            IReadOnlyList<PreparedObjectEditPart> parts,
            PathCurve source,
            Model owner,
            CustomSurfaceEditPreparation preparation)
        {
            if (parts.Count != 1 ||
                parts[0] is not PreparedThreeD part ||
                !part.AfterEnabled ||
                part.AfterModel is not CustomBackingModel model ||
                !ReferenceEquals(part.Source, source) ||
                source.Body?.Shape != source ||
                !ProjectionHelper.UsesOrdinaryRecoveredProjection(model) ||
                source.Engraving.Model3D is not CustomBackingModel liveModel ||
                liveModel.TargetBodyGuid != model.TargetBodyGuid ||
                owner.FindInstance(model.TargetBodyGuid) is not Body target ||
                target.Shape is not Solid ||
                !source.HasUsableArchivedPlanarToolpaths)
                return false;
            var geometry = source.GetCurvePaths();
            // An empty or null curve list means there is nothing to map, so the full path is used
            // instead.
            if (geometry is not { Count: > 0 }) return false;
            using var brep = source.ArchivedPlanarToolpaths.GetGeometry();
            // The BRep comes from the archived toolpaths rather than from the current curves, so
            // the archive-preference and source-only flags are set.
            var preparedProjection = new SurfaceMappingPreparation(
                brep, source.GetTransformation(), model, target, true, true);
            // If Add fails, the preparation is not owned by the collection yet, so it is disposed
            // here before rethrowing.
            try { preparation.Add(source, target, model, preparedProjection, true); }
            catch
            {
                preparedProjection.Dispose();
                throw;
            }
            return true;
        }

        /// <summary>
        /// Three sources feed the list of artwork and configuration pairs to check. The first is
        /// enabled cylinder 3D parts, expanded to every shape using that configuration. The second
        /// is topology parts whose configuration already projects onto a cylinder. The third is
        /// cylinder targets reached through geometry changes. History and no-op parts are excluded,
        /// and duplicate pairs are removed.
        /// </summary>
        internal static void ValidateCylinderObjectEdits(
            IReadOnlyList<PreparedObjectEditPart> parts)
        {
            foreach (var (artwork, config) in parts
                .OfType<PreparedThreeD>()
                .Where(p => !p.IsHistory && !p.IsNoOp && p.AfterEnabled &&
                    p.AfterModel is CylinderModel)
                .SelectMany(p => ThreeDConfigurationShapes(
                    p.Owner, p.Source, p.Configuration)
                    .Select(source => (source, p.Configuration)))
                .Concat(parts.OfType<PreparedTopologyEditPart>()
                    .Where(p => !p.IsHistory && !p.IsNoOp &&
                        p.Configuration is { Enable3D: true, Model3D: CylinderModel })
                    .Select(p => (p.BeforeShape, p.Configuration)))
                .Concat(CylinderTargetsForGeometryChanges(parts))
                .Distinct().ToArray())
            {
                using var _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
                Reader reader;
                // Copy failures that raise InvalidDataException are reported as a cylinder
                // validation failure, keeping the cause as the inner exception.
                try { ExistingGeometryClone.Create(artwork.Body ?? (Entity)artwork, out reader); }
                catch (InvalidDataException ex)
                {
                    throw new CylinderProjectionValidationException(
                        "Cylinder artwork could not be copied.", innerException: ex);
                }
                // TryGetInstance is used so that a missing clone leads to the validation exception
                // below rather than a lookup failure.
                var root = reader.TryGetInstance(artwork.Guid, out var found)
                    ? found as Shape : null;
                if (root is null)
                    throw new CylinderProjectionValidationException("Cylinder artwork could not be copied.");
                var cloneProjectionRoots = reader.RecreatedGuids.Keys
                    .Select(id => reader.Get(id) as Entity).Where(e => e != null)
                    .Distinct<Entity>(ReferenceEqualityComparer.Instance).ToArray();
                if (cloneProjectionRoots.Any(e => e.OwnerDocument != null))
                    throw new CylinderProjectionValidationException(
                        "Cylinder preview unexpectedly retained a document owner.");
                foreach (var part in parts)
                    part.ProjectToClone(id => reader.Get(id) as Entity);
                var topologyParts = parts.OfType<PreparedTopologyEditPart>().ToArray();
                foreach (var part in topologyParts)
                    root = part.ResolveCloneProjectionRoot(artwork, root, id => reader.Get(id) as Entity);
                var shapeReplacements = topologyParts.Select(part => (
                        Original: part.BeforeShape, Clone: part.ResolveCloneResult(id => reader.Get(id) as Entity)))
                    .Where(pair => pair.Clone != null).ToArray();
                cloneProjectionRoots = cloneProjectionRoots
                    .Where(e => !shapeReplacements.Select(p => p.Original)
                        .Contains(e, ReferenceEqualityComparer.Instance))
                    .Concat(shapeReplacements.Select(p => p.Clone))
                    .Distinct<Entity>(ReferenceEqualityComparer.Instance).ToArray();
                var byNewId = cloneProjectionRoots.ToDictionary(e => e.Guid);
                foreach (var modifier in cloneProjectionRoots.OfType<ModifierBase2D>())
                    foreach (var operand in modifier.Operands.OfType<BodyShapeOperand>())
                        // The atomic graph may contain both this modifier and a
                        // child whose stale guid later reuses its clone guid.
                        // Only an operand explicitly rewired to this modifier's
                        // ObjectEdit clone is allowed to see this preview.
                        operand.SetObjectEditCloneResolver(id => reader.Get(id) as Shape);
                foreach (var text in cloneProjectionRoots.OfType<PathText>())
                    text.PathOperand?.SetObjectEditCloneResolver(id => reader.Get(id) as Shape);
                // Only the outer modifier supplies its child's modified World
                // and active composite model through rewired operand bindings.
                if (root.Body?.Shape != root &&
                    cloneProjectionRoots.OfType<ModifierBase2D>().Any(m => m.NeedsMake))
                    continue;
                // The clone configuration must be the exact object the cloned root uses. This
                // confirms the clone graph carried the edited configuration onto the artwork being
                // built.
                var cloneConfig = reader.Get(config.Guid) as EngravingConfig;
                if (cloneConfig is null ||
                    root is not IEngravable engravable ||
                    !ReferenceEquals(engravable.Engraving, cloneConfig))
                    throw new CylinderProjectionValidationException(
                        "Cylinder preview could not resolve its configuration.");
                // If 3D is off or the model is no longer a cylinder after the edits, there is
                // nothing to validate for this pair.
                if (!cloneConfig._Enable3D || cloneConfig._Model3D is not CylinderModel) continue;
                var cylinder = cloneConfig._Model3D as CylinderModel;
                if (cylinder is null)
                    throw new CylinderProjectionValidationException("Cylinder preview model is unavailable.");
                if (root is not Shape2D testShape)
                    throw new CylinderProjectionValidationException("Cylinder artwork must be a planar shape.");
                // NeedsMake and HasOwnProjection are supplied by the atomic
                // clone graph. Only the supplemental cylinder result is masked.
                testShape.SuppressOwnCylinderProjectionForPreview();
                try
                {
                    // Progress is reported as the building phase with zero counts.
                    ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.Building, 0, 0);
                    // A failed build or any cloned root with errors is reported with the cylinder
                    // radius.
                    if (!root.Make(Shape.MakeFlags.None))
                        throw new CylinderProjectionValidationException(
                            "Cylinder artwork could not be built.", cylinder.Radius);
                    if (cloneProjectionRoots.OfType<Shape>().Any(s => s.HasErrors))
                        throw new CylinderProjectionValidationException(
                            "A cylinder source child could not be built.",
                            radius: cylinder.Radius);
                    using var brep = root.GetBRep();
                    if (brep is null || brep.IsNull())
                        throw new CylinderProjectionValidationException(
                            "Cylinder artwork could not be built.", cylinder.Radius);
                    // Exercise the real seam clustering/splitting, not merely build
                    // the cylinder solid. This validates the committed source shape.
                    CylinderProjection.Build(cylinder, brep).ValidateGeometry(brep);
                }
                catch (CylinderProjectionValidationException)
                {
                    // Validation exceptions pass through as they are. Other failures except
                    // out-of-memory or cancellation are wrapped with the radius and the cause.
                    throw;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and
                    not OperationCanceledException)
                {
                    throw new CylinderProjectionValidationException(
                        "Cylinder artwork could not be projected.", cylinder.Radius,
                        innerException: ex);
                }
            }
        }
    }
}

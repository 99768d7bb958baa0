/*
 * Builds prepared coat geometry for each eligible path in a set of imported bodies. A path is
 * eligible when it has 3D engraving on a Coat-mode CustomBackingModel and is not skipped,
 * reversed, dashed or filled. Each one is projected onto an identity-located copy of its target
 * body using a clone of its backing. The result is staged with the transforms and display
 * revisions captured beforehand. Original backings receive their geometry only after the loop and
 * a final cancellation check, and staged items that were never handed over are disposed.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Prepares every coating projection once during import.  Bodies and paths
/// must be detached; backings receive their prepared geometry only after all
/// projections have been built.
/// </summary>
internal static class SurfaceSceneImportPreparation
{
    internal static void Prepare(
        IReadOnlyList<Body> bodies,
        CancellationToken cancellation,
        IProgress<string>? progress)
    {
        // ToDictionary throws on duplicate Guids, and targets are looked up only among these
        // bodies.
        var targetByGuid = bodies.ToDictionary(body => body.Guid);
        var staged = new List<(CustomBackingModel Backing, PreparedSurfaceDocumentGeometry Prepared)>();
        try
        {
            // Distinct stops a path reached through more than one body from being projected twice.
            var paths = bodies
                .SelectMany(body => ObjectProcessSelectionValues.Shapes(body.Shape))
                .OfType<PathCurve>()
                .Where(shape =>
                    !shape.IsSkipped && !shape.IsReversed && !shape.DashedMode &&
                    !shape.Engraving.HasEnabledFill && shape.Engraving.Enable3D &&
                    shape.Engraving.Model3D is CustomBackingModel { Mapping.Mode: SurfaceMappingMode.Coat })
                .Distinct()
                .ToArray();
            for (int index = 0; index < paths.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"正在准备包裹轮廓 {index + 1} / {paths.Length}…");
                cancellation.ThrowIfCancellationRequested();
                var path = paths[index];
                var backing = (CustomBackingModel)path.Engraving.Model3D!;
                if (!targetByGuid.TryGetValue(backing.TargetBodyGuid, out var target))
                    throw new SurfaceMappingException("导入图案缺少对应的三维模型。");
                if (path.OwnerDocument != null || target.OwnerDocument != null)
                    throw new InvalidOperationException("Scene preparation requires detached imported bodies.");
                if (path.IsValid) path.Invalidate();
                // Projection works on a clone, so the backing itself stays unchanged until
                // SetPreparedGeometry.
                var packageLocal = (CustomBackingModel)backing.Clone();
                Trsf boundBodyTransformation = path.Body?.GetTransformation() ?? Trsf.Identity;
                Trsf destinationTransformation = target.GetTransformation();
                Trsf preservedMapping = packageLocal.GetMappingTransform(target);
                long boundBodyRevision = path.DisplaySignature;
                long destinationRevision = target.Shape.DisplaySignature;
                using var outline = path.CreateExactBakedOutlineForDirectMarking();
                if (outline == null) continue;
                TopoDS_Shape? targetCopy = null;
                TopoDS_Shape? prepared = null;
                try
                {
                    // The copy's placement is reset to identity, and the destination
                    // transformation is passed to the projector separately.
                    targetCopy = target.Shape.GetBRep().Moved(new TopLoc_Location(Trsf.Identity));
                    using var projector = new SurfaceMappingProjector(
                        targetCopy, preservedMapping, packageLocal.Mapping, null, cancellation,
                        packageLocal.CoatLayout, packageLocal.LayoutFrame, destinationTransformation);
                    prepared = SurfaceMappingGeometry.Project(outline, boundBodyTransformation, projector, out var sources, out var indices);
                    staged.Add((backing, new PreparedSurfaceDocumentGeometry(
                        path,
                        target,
                        target.Shape,
                        boundBodyRevision,
                        destinationRevision,
                        boundBodyTransformation,
                        destinationTransformation,
                        preservedMapping,
                        packageLocal,
                        targetCopy,
                        prepared,
                        sources,
                        indices,
                        projector.ProjectionWasClipped)));
                    // Nulling the locals moves ownership of the copy and the projection to the
                    // staged item, so the finally disposes them only when staging failed.
                    targetCopy = null;
                    prepared = null;
                }
                finally
                {
                    targetCopy?.Dispose();
                    prepared?.Dispose();
                }
            }

            cancellation.ThrowIfCancellationRequested();
            // Assign only after every independent target copy has been built;
            // a cancellation between bodies must leave every backing untouched.
            foreach (var item in staged) item.Backing.SetPreparedGeometry(item.Prepared);
            // Clearing after assignment keeps the outer finally from disposing geometry the
            // backings now own. On cancellation or any exception, the staged items are disposed
            // instead.
            staged.Clear();
        }
        finally
        {
            foreach (var item in staged) item.Prepared.Dispose();
        }
    }
}

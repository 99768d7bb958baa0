/*
 * Measures a model body's local bounding box and uses it to report the body's size, scale it
 * uniformly to a requested height, or select it alone and start the move command.
 * TryGetLocalBounds reads bounds from the mesh, from a lightweight solid box or from the B-Rep,
 * and both TryGetSize and ScaleToHeightAsync build on it. ScaleToHeightAsync computes mesh scaling
 * on a worker thread, then checks that the context, document, body and shape are unchanged before
 * it applies the result and commits undo.
 */
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Applies explicit size edits to surface models and starts moving them.
/// </summary>
public static class SurfaceModelActions
{
    public static bool TryGetSize(Body? body, out double x, out double y, out double z)
    {
        x = y = z = 0;
        if (!TryGetLocalBounds(body, out var min, out var max)) return false;
        x = max.X - min.X;
        y = max.Y - min.Y;
        z = max.Z - min.Z;
        return true;
    }

    /// <summary>
    /// Accepts only mesh and solid bodies whose height exceeds 1e-9, the same limit
    /// ScaleToHeightAsync uses before it divides by the height.
    /// </summary>
    public static bool CanScaleToHeight(Body? body) =>
        body?.Shape is MeshShape or Solid && TryGetSize(body, out _, out _, out var z) && z > 1e-9;

    public static bool TryStartMove(Body? body)
    {
        var ctx = InteractiveContext.Current;
        var doc = ctx?.Document;
        // The body must be the document's own instance for its Guid, so a detached or stale
        // reference is refused.
        if (ctx?.WorkspaceController is not { } workspace || !ThreeDWorkflowState.IsModelBody(body)
            || doc is null || !doc.Contains(body!) || doc.FindInstance(body!.Guid) != body)
            return false;
        // A running transform tool is cancelled first; any other active tool blocks the move.
        if (workspace.CurrentTool is TransformTool)
        {
            if (!workspace.CancelTool(workspace.CurrentTool as TransformTool, false)) return false;
        }
        else if (workspace.CurrentTool is not null) return false;
        workspace.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        // MoveModel acts on the selection, so after selecting, the workspace and the single
        // selected body are checked again before executing.
        if (InteractiveContext.Current?.WorkspaceController != workspace
            || workspace.Selection.SelectedEntities.Count != 1
            || !ReferenceEquals(workspace.Selection.SelectedEntities[0], body)
            || !ModelCommands.MoveModel.CanExecute()) return false;
        ModelCommands.MoveModel.Execute();
        return true;
    }

    public static async Task<bool> ScaleToHeightAsync(
        Body? body, double targetHeightMm, Func<bool>? canCommit = null)
    {
        if (!double.IsFinite(targetHeightMm) || targetHeightMm <= 1e-6
            || body?.Shape is not (MeshShape or Solid)
            || !TryGetLocalBounds(body, out var min, out var max))
            return false;

        var context = InteractiveContext.Current;
        var document = context?.Document;
        var workspace = context?.WorkspaceController;
        var shape = body!.Shape;
        if (document is null || !document.Contains(body) || document.FindInstance(body.Guid) != body
            || shape.OwnerDocument != document)
            return false;
        var currentHeight = max.Z - min.Z;
        if (currentHeight <= 1e-9) return false;
        // For example, a height of 40 and a target of 60 give a factor of 1.5.
        var factor = targetHeightMm / currentHeight;
        if (!double.IsFinite(factor) || factor <= 1e-9) return false;
        // Halving each coordinate before adding keeps the sum from overflowing; min Z 0 and max Z
        // 40 give a center Z of 20.
        var center = new Pnt(min.X / 2 + max.X / 2, min.Y / 2 + max.Y / 2, min.Z / 2 + max.Z / 2);

        var mesh = shape as MeshShape;
        var geometry = mesh?.GeometryState;
        // Captured before any await so that Unchanged can detect an edit or a document switch that
        // happens while scaling runs.
        var revision = shape.DisplaySignature;
        bool Unchanged() =>
            InteractiveContext.Current == context
            && context.Document == document && context.WorkspaceController == workspace
            && document.Contains(body) && document.FindInstance(body.Guid) == body
            && body.Shape == shape && shape.OwnerDocument == document
            && shape.DisplaySignature == revision
            && (mesh is null || mesh.GeometryState == geometry);
        bool Valid() => (canCommit?.Invoke() ?? true) && Unchanged();

        // A factor within 1e-12 of 1 changes nothing, so the call only reports whether the state
        // is still valid.
        if (Math.Abs(factor - 1d) <= 1e-12) return Valid();
        bool applied;
        if (mesh is not null)
        {
            var triangles = mesh.Triangles;
            if (triangles is null || triangles.Count == 0) return false;
            // ConfigureAwait(true) resumes on the captured context, so the mesh is updated on the
            // original thread. The mesh path applies the scale resolved by ReliefMeshTransform,
            // not factor.
            var (ok, scaled, scale) = await Task.Run(() =>
                (ok: ReliefMeshTransform.TryScaleUniform(
                    triangles, targetHeightMm, ReliefModelScaleReference.Height,
                    out var value, out var resolved), value, resolved)).ConfigureAwait(true);
            // A reference comparison catches triangles that were replaced during the await.
            if (!ok || scaled is null || !Valid() || mesh.Triangles != triangles) return false;
            applied = mesh.ApplyScale(scale, scale, scale, center, scaled);
        }
        else
        {
            if (!Valid()) return false;
            // The center is in local coordinates, so it is mapped through the body's
            // transformation before the B-Rep scale.
            applied = TransformUtils.ScaleBodyBRep(
                body, center.Transformed(body.GetTransformation()), factor, factor, factor);
        }
        if (!applied) return false;
        context!.UndoHandler?.Commit();
        document.MarkAsUnsaved();
        workspace?.Invalidate();
        return true;
    }

    private static bool TryGetLocalBounds(Body? body, out Pnt min, out Pnt max)
    {
        min = max = Pnt.Origin;
        if (!ThreeDWorkflowState.IsModelBody(body)) return false;
        if (body!.Shape is MeshShape mesh)
        {
            if (!mesh.TryGetLocalBounds(out var minX, out var maxX, out var minY,
                    out var maxY, out var minZ, out var maxZ))
                return false;
            min = new Pnt(minX, minY, minZ);
            max = new Pnt(maxX, maxY, maxZ);
        }
        else if (body.Shape is Solid solid)
        {
            if (!LightweightBoundsHelper.TryGetSolidLocalBox(solid, out var box)) return false;
            using (box)
            {
                if (solid.HasErrors || box.IsVoid()) return false;
                min = box.CornerMin();
                max = box.CornerMax();
            }
        }
        else
        {
            var brep = body.Shape.GetBRep();
            if (brep is null || brep.IsNull() || body.Shape.HasErrors) return false;
            using var box = new Bnd_Box();
            // The false argument builds the box from the geometry without using triangulation.
            BRepBndLib.Add(brep, box, false);
            if (box.IsVoid()) return false;
            min = box.CornerMin();
            max = box.CornerMax();
        }
        // Rejects NaN or infinite corners and inverted boxes, so callers get a non-negative size.
        return double.IsFinite(min.X) && double.IsFinite(min.Y) && double.IsFinite(min.Z)
               && double.IsFinite(max.X) && double.IsFinite(max.Y) && double.IsFinite(max.Z)
               && max.X >= min.X && max.Y >= min.Y && max.Z >= min.Z;
    }
}

/*
 * Uniformly scales the loaded model triangles so that a chosen dimension reaches a target size.
 * The scaling runs on a background task over a captured triangle list. Afterwards the result is
 * dropped if the linked mesh's triangles were replaced meanwhile; otherwise it is applied to the
 * mesh about its bounding-box centre, or only to the local list when no mesh is linked. The model
 * size, the status text and the viewport are then refreshed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        public async Task<bool> ResizeModelAsync(double targetSizeMm, ReliefModelScaleReference reference)
        {
            // Targets at or below SurfaceFocusMatchToleranceMm, including zero and negative sizes,
            // return false.
            if (!HasLoadedTriangles || targetSizeMm <= SurfaceFocusMatchToleranceMm)
                return false;

            var triangles = _triangles;
            var meshShape = _linkedBody?.Shape as MeshShape;
            var pivot = Pnt.Origin;
            // The pivot is the centre of the local bounds, for example x 0..10, y -4..4, z 2..6
            // gives (5, 0, 4); without bounds it stays at the origin.
            if (meshShape != null && meshShape.TryGetLocalBounds(out var x1, out var x2, out var y1, out var y2, out var z1, out var z2))
                pivot = new Pnt((x1 + x2) * 0.5, (y1 + y2) * 0.5, (z1 + z2) * 0.5);

            var worker = Task.Run(() => (success: ReliefMeshTransform.TryScaleUniform(triangles, targetSizeMm, reference, out var scaled, out var scale), result: scaled, factor: scale));

            var worked = await worker;
            if (!worked.success || worked.result == null) return false;
            // Reference comparison against the captured list detects a mesh that was replaced
            // while the scale ran.
            if (meshShape != null && !ReferenceEquals(meshShape.Triangles, triangles))
            {
                Status = Tr.T("ReliefVm_Status_ScaleCancelledGeometryChanged");
                return false;
            }

            if (meshShape != null)
            {
                // The same factor is applied on all three axes, and _triangles is re-read from the
                // shape; undo is committed only when ApplyScale returns true.
                var metadataReplaced = meshShape.ApplyScale(worked.factor, worked.factor, worked.factor, pivot, worked.result);
                _triangles = meshShape.Triangles;
                if (metadataReplaced) InteractiveContext.Current?.UndoHandler?.Commit();
            }
            else
            {
                _triangles = worked.result;
            }
            UpdateModelSize();
            // Any reference value not listed falls back to the generic size label.
            var referenceName = reference switch
            {
                ReliefModelScaleReference.Width => Tr.T("ReliefVm_ScaleReference_Width"),
                ReliefModelScaleReference.Depth => Tr.T("ReliefVm_ScaleReference_Depth"),
                ReliefModelScaleReference.Height => Tr.T("ReliefVm_ScaleReference_Height"),
                ReliefModelScaleReference.Maximum => Tr.T("ReliefVm_ScaleReference_Maximum"),
                _ => Tr.T("ReliefVm_ScaleReference_Size")
            };
            Status = string.Format(
                Tr.T("ReliefVm_Status_ModelScaled"),
                referenceName,
                targetSizeMm,
                worked.factor,
                ModelSizeText);
            ReliefViewportPathPreview.Hide();
            // A failing redraw is ignored, so the method still returns true once the scale has
            // been applied.
            try { InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false); } catch { }
            return true;
        }
    }
}

/*
 * Runs photo-engraving previews and resolves the surface-focus extent for relief marking. The
 * modal photo preview reads the image and builds dot layers on the thread pool behind a progress
 * window, then opens a point-cloud preview window. The document preview first puts a placeholder
 * texture on the photo body, then replaces it with a generated preview texture. Both previews are
 * single-flight: each cancels the previous token source, publishes its own, re-checks
 * _photoInputRevision after each await, and clears the field only while it still owns it. Surface
 * focus captures geometry on the UI thread and runs the analysis on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    private async Task _RunPhotoPreviewAsync()
    {
        if (!HasPhoto)
        {
            Status = Tr.T("ReliefVm_Status_SelectPhotoFirst");
            return;
        }

        // The path is captured before any await, so a later change to PhotoPath does not alter
        // this run's source or preview window.
        string sourcePath = PhotoPath;
        PhotoEngravingRequest request;
        try
        {
            request = BuildPhotoRequest();
        }
        catch (Exception ex)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_PhotoPreviewError"), ex.Message);
            return;
        }

        // The revision is snapshotted here; if it differs after an await, the input changed
        // mid-run and the result is dropped as a cancellation.
        long revision = Volatile.Read(ref _photoInputRevision);

        // Single-flight: cancel any in-flight photo preview, then
        // publish this request as the active owner.
        try { _photoPreviewCts?.Cancel(); } catch (ObjectDisposedException) { }
        // The source is disposed when the method exits, which is why cancelling an older published
        // source is guarded against ObjectDisposedException.
        using var cts = new CancellationTokenSource();
        _photoPreviewCts = cts;
        // The source is also published in _cts, and the finally block clears _cts only while it
        // still points to this run's source.
        _cts = cts;

        // The relief progress/cancel window cancels this preview job.
        var progressWindow = new ReliefProgressWindow(
            Tr.T("ReliefVm_Window_PhotoDotPreview"),
            () => cts.Cancel());
        progressWindow.Show();
        // Bundles the token source, path, request and window so the thread-pool delegates below
        // share one owner object.
        var photoOwner = new PhotoProgressOwner { cts = cts, photoPath = sourcePath, req = request, wnd = progressWindow };

        try
        {
            Status = Tr.T("ReliefVm_Status_ComputingDotPattern");
            // Passing the token means the work is not started at all if cancellation was already
            // requested.
            byte[] encodedImage = await Task.Run(photoOwner.ReadImage, cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref _photoInputRevision) != revision)
                throw new OperationCanceledException(cts.Token);

            List<ReliefLayer>? layers;
            layers = await Task.Run(
                new PhotoLayerWork { encodedImage = encodedImage, owner = photoOwner }.Run, cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref _photoInputRevision) != revision)
                throw new OperationCanceledException(cts.Token);

            // Points are summed as long across every track of every layer, with null layers or
            // null point lists counted as zero; tracks of 3 and 5 points give 8.
            long pointCount = layers?.Sum(layer => layer.Tracks.Sum(t => (long)(t.Points?.Count ?? 0))) ?? 0;
            if (pointCount == 0)
            {
                Status = Tr.T("ReliefVm_Status_NoMarkingPoints");
                return;
            }

            // Only the first layer is previewed, while the status reports points from all layers;
            // a non-zero count guarantees layers is non-null and non-empty.
            await PhotoPointCloudPreviewWindow.ShowForAsync(
                sourcePath,
                encodedImage,
                layers![0],
                request.ImageWidthMm,
                request.DotPitchMm,
                cts.Token);
            // Completion is reported only if no newer preview took over and the photo input is
            // unchanged.
            if (ReferenceEquals(_photoPreviewCts, cts) &&
                Volatile.Read(ref _photoInputRevision) == revision)
            {
                Status = string.Format(Tr.T("ReliefVm_Status_PreviewCompletePoints"), pointCount);
            }
        }
        catch (OperationCanceledException)
        {
            // A superseded run stays silent so it does not overwrite the newer run's status.
            if (ReferenceEquals(_photoPreviewCts, cts))
                Status = Tr.T("ReliefVm_Status_PreviewStopped");
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_photoPreviewCts, cts))
                Status = string.Format(Tr.T("ReliefVm_Status_PreviewFailed"), ex.Message);
        }
        finally
        {
            // The progress window is closed on every path, including cancellation and failure.
            progressWindow.CloseSafe();
            if (ReferenceEquals(_photoPreviewCts, cts))
                _photoPreviewCts = null;
            if (ReferenceEquals(_cts, cts))
                _cts = null;
        }
    }

    /// <summary>
    /// Fire-and-forget: every exception after validation is caught inside, and the method returns
    /// silently when the photo body is missing, belongs to another document, lacks an
    /// ImageGeneratedShape, or no photo is set.
    /// </summary>
    private async void _TriggerPhotoDocumentPreviewAsync(bool announceCompletion)
    {
        Body? body = _photoBody;
        Model? model = InteractiveContext.Current?.Document;
        if (body == null ||
            body.OwnerDocument != model ||
            body.Shape is not ImageGeneratedShape generatedShape ||
            !HasPhoto)
        {
            return;
        }

        PhotoEngravingRequest request;
        try
        {
            request = BuildPhotoRequest();
        }
        catch (Exception ex)
        {
            Status = string.Format(
                Tr.T("ReliefVm_Status_PhotoPreviewGenerationFailed"),
                ex.Message);
            return;
        }

        // This uses its own token source, separate from the modal preview, so the two previews do
        // not cancel each other.
        try { _photoDocumentPreviewCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        using var cts = new CancellationTokenSource();
        _photoDocumentPreviewCts = cts;
        long revision = Volatile.Read(ref _photoInputRevision);
        string sourcePath = PhotoPath;
        PhotoEngravingComponent? engravingComponent =
            body.FindComponent<PhotoEngravingComponent>();

        try
        {
            string placeholderPath =
                PhotoPointCloudPreviewRenderer.GetPlaceholderPath();
            // The placeholder and a zero point count are applied and the viewport invalidated
            // before the long work, so the old preview is not shown during generation.
            generatedShape.TextureOverridePath = placeholderPath;
            if (engravingComponent != null)
            {
                engravingComponent.PreviewTexturePath = placeholderPath;
                engravingComponent.PreviewPointCount = 0;
            }
            InteractiveContext.Current?.WorkspaceController?.Invalidate();

            (string path, long pointCount) = await Task.Run(
                new PhotoPreviewWork { cts = cts, sourcePath = sourcePath, request = request }.Run,
                cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            // The result is discarded if a newer generation started, the input changed, the photo
            // body was replaced, or the body no longer belongs to the current document.
            if (!ReferenceEquals(_photoDocumentPreviewCts, cts) ||
                Volatile.Read(ref _photoInputRevision) != revision ||
                !ReferenceEquals(_photoBody, body) ||
                !ReferenceEquals(
                    body.OwnerDocument,
                    InteractiveContext.Current?.Document))
            {
                return;
            }

            generatedShape.TextureOverridePath = path;
            if (engravingComponent != null)
            {
                engravingComponent.PreviewTexturePath = path;
                engravingComponent.PreviewPointCount = pointCount;
            }
            InteractiveContext.Current?.WorkspaceController?.Invalidate();
            // The flag only controls the status message; the texture and point count are updated
            // either way.
            if (announceCompletion)
            {
                Status = string.Format(
                    Tr.T("ReliefVm_Status_PhotoProcessed"),
                    PhotoFileName,
                    pointCount);
            }
        }
        catch (OperationCanceledException)
        {
            // Canceled or superseded generation is ignored.
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_photoDocumentPreviewCts, cts) &&
                ReferenceEquals(_photoBody, body))
            {
                Status = string.Format(
                    Tr.T("ReliefVm_Status_PhotoPreviewGenerationFailed"),
                    ex.Message);
            }
        }
        finally
        {
            if (ReferenceEquals(_photoDocumentPreviewCts, cts))
                _photoDocumentPreviewCts = null;
        }
    }

    /// <summary>
    /// Resolves the surface-focus model extent for the request: geometry is
    /// captured on the UI thread, the analysis runs on the thread pool.
    /// </summary>
    private async Task<CrystalSurfaceFocusModelExtent?> _ResolveSurfaceFocusExtentAsync(
        ReliefMarkRequest req, CancellationToken ct)
    {
        // The crystal workspace is handled entirely by its own resolver.
        if (IsCrystalWorkspaceActive)
            return await _ResolveCrystalArtworkExtentAsync(req, ct);

        // Both guards yield null rather than an error, so callers must accept a null extent.
        if (_ResolveGrayscaleTask())
            return null;
        if (!_RevalidateTaskSource(grayscaleTask: false, Tr.T("ReliefVm_Action_SurfaceFocusMove")))
            return null;
        if (_TryGetCrystalPointCloudTarget(out Body crystalBody, out CrystalPointCloudComponent crystalComp))
        {
            // Request values are copied to locals and the snapshot is captured here on the UI
            // thread; only the snapshot is read on the pool thread.
            double layerHeight = req.LayerHeightMm;
            bool bottomUp = req.BottomUp;
            ReliefPointCloudSnapshot snap = ReliefPointCloudSnapshot.Capture(
                crystalBody,
                crystalComp);
            // The layers are built as the crystal point marking builds them; planes sit below the
            // highest point.
            return await Task.Run(() =>
            {
                List<Pnt> points = snap.ExtractWorldPoints(ct);
                if (points.Count == 0) return null;
                List<ReliefLayer> layers = CrystalPointCloudComponent.BuildLayers(points, layerHeight,
                    req.DotPitchMm, req.DotDurationMs, bottomUp, req.DotScanContinuous);
                // The top plane is the highest point's Z; points at Z 0, 2 and 5 give 5.
                return _SurfaceFocusExtentFromPointLayers(points, layers, points.Max(p => p.Z));
            }, ct);
        }

        IReadOnlyList<(Pnt A, Pnt B, Pnt C)>? tris = null;
        // The grayscale panel never uses merged bodies; otherwise the merged selection takes
        // precedence over loaded triangles and the selected body.
        List<Body>? mergeBodies = IsGrayscalePanel ? null : _SelectedMergeBodies();
        if (mergeBodies != null)
        {
            List<(string Id, ReliefGeometrySnapshot Snapshot)> parts =
                _CollectMergeParts(mergeBodies);
            var boxes = new List<(string Id, double[] Box)>();
            tris = await Task.Run(
                () => _ExtractMergedTriangles(parts, boxes),
                ct);
        }
        else if (HasLoadedTriangles && _SelectedStandaloneSolidBody() == null)
        {
            using ReliefGeometrySnapshot? snapshot = _CaptureWorldGeometrySnapshot();
            tris = snapshot == null
                ? null
                : await Task.Run(snapshot.ExtractTriangles, ct);
        }
        else
        {
            // Falls back to the first selected Body; with no body selected, no triangles are
            // extracted and the method returns null.
            Body? selected = InteractiveContext.Current?.WorkspaceController
                ?.Selection?.SelectedEntities
                ?.OfType<Body>().FirstOrDefault();
            using ReliefGeometrySnapshot? snapshot = selected == null
                ? null
                : ReliefGeometrySnapshot.Capture(selected);
            tris = snapshot == null
                ? null
                : await Task.Run(snapshot.ExtractTriangles, ct);
        }

        // With no geometry source or no triangles, no extent is produced.
        if (tris == null || tris.Count == 0)
            return null;

        ct.ThrowIfCancellationRequested();
        ReliefMarkRequest reqCopy = req;
        ReliefDotCloudComponent dotCloud =
            await BuildDotMatrixAsync(tris, req, null, ct);
        // The dot matrix built from the same triangles is attached to the request handed to the
        // analysis.
        reqCopy.DotCloud = dotCloud;
        // Run the analysis on the thread pool.
        return await Task.Run(
            () => _SurfaceFocusExtentFromTriangles(tris, reqCopy, ct),
            ct);
    }

    /// <summary>
    /// On the UI thread under a dispatcher context, this queues an empty Background-priority
    /// operation so pending higher-priority dispatcher work runs before the caller continues;
    /// elsewhere it falls back to Task.Yield.
    /// </summary>
    private static async Task YieldToUiAsync()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && dispatcher.CheckAccess() &&
            SynchronizationContext.Current is System.Windows.Threading.DispatcherSynchronizationContext)
        {
            await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        await Task.Yield();
    }
}

/*
 * Builds a layered relief preview and shows it in a preview window, with a summary in Status.
 * Crystal-workspace and photo panels go to their own routines. Every other panel checks its task
 * source, captures the relief sources and builds a request. It then either reads stored layers or
 * slices one of four geometry sources on a worker thread: a crystal point cloud, merged bodies,
 * loaded triangles or one selected body. All branches share one cancellation source and one
 * progress window. After each await, a branch checks that the active document is unchanged before
 * it shows results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;
using Body = TELVIBEX.Core.Topology.Body;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    /// <summary>
    /// Failures and cancellation inside the slicing section end as Status text rather than
    /// escaping. Checks before that section return early with a status message, and an exception
    /// outside the guarded blocks still propagates to the caller.
    /// </summary>
    public async Task PreviewAsync()
    {
        // The crystal workspace is tested first, so a panel that is both crystal and photo takes
        // the crystal route.
        if (IsCrystalWorkspaceActive)
        {
            await _PreviewCrystalArtworkAsync();
            return;
        }
        if (IsPhotoPanel)
        {
            await _RunPhotoPreviewAsync();
            return;
        }

        // The task-source check runs here and again after the request is built, so the run stops
        // if the source is no longer valid at either point.
        var usesTask = _ResolveGrayscaleTask();
        if (!_RevalidateTaskSource(usesTask, Tr.T("ReliefVm_Action_Preview")))
        {
            // In batch mode with SelectMark set, the user is asked to select objects; otherwise
            // whatever Status currently holds is republished as an error.
            MarkingOperationFeedback.Publish(SupportsBatchControls && SelectMark ? Tr.T("ReliefBatch_SelectObjects") : Status, true);
            return;
        }

        // The using disposes the captured sources on every exit. A null result is allowed and
        // makes the later branches fall back to merge bodies, loaded triangles or the selection.
        using var sources = CaptureOrdinaryReliefSources(false);
        if (sources?.IsEmpty == true)
        {
            Status = Tr.T("ReliefProperty_NoEnabledObjects");
            return;
        }
        // Geometry capture gets true only when at least one captured body has a ReliefSliceShape
        // as its shape.
        sources?.CaptureGeometry(sources.Bodies.Any(body => body.Shape is ReliefSliceShape));

        ReliefMarkRequest request;
        try
        {
            // Only InvalidOperationException is turned into a status message here; other
            // exceptions from building the request are not caught.
            request = BuildRequestCore(null, sources);
        }
        catch (InvalidOperationException ex)
        {
            Status = ex.Message;
            return;
        }
        if (!_RevalidateTaskSource(usesTask, Tr.T("ReliefVm_Action_Preview")))
            return;

        // The previous run's source is disposed and replaced, so each preview gets its own token.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // For example, with StockTopZMm 10 and modelTopZ 12, the frame warning reports 2 mm when
        // 10 is below 12 minus the tolerance. Cleaning text is empty when CleaningEveryNLayers is
        // 0 or less. It reuses the layer parameters when no cleaning power is set and lists power,
        // speed and frequency otherwise.
        string PlayingStatus(List<ReliefLayer> layers, int total, bool sampled, double modelTopZ)
        {
            var direction = Tr.T(request.BottomUp ? "ReliefVm_Direction_BottomUp" : "ReliefVm_Direction_TopDown");
            var frameWarning = request.Relief && !double.IsNaN(request.StockTopZMm) && request.StockTopZMm < modelTopZ - SurfaceFocusMatchToleranceMm
                ? string.Format(Tr.T("ReliefVm_Preview_ModelAboveFrameWarning"), modelTopZ - request.StockTopZMm)
                : "";
            string cleaning;
            if (request.CleaningEveryNLayers <= 0)
                cleaning = "";
            else if (!request.CleaningPowerPercent.HasValue)
                cleaning = string.Format(Tr.T("ReliefVm_Preview_CleaningSameParams"), request.CleaningEveryNLayers);
            else
                cleaning = string.Format(Tr.T("ReliefVm_Preview_CleaningWithPen"),
                    request.CleaningEveryNLayers, request.CleaningPowerPercent, request.CleaningSpeedMmPerS, request.CleaningFreqKHz);
            var summary = sampled
                ? string.Format(Tr.T("ReliefVm_Preview_PlayingSampled"), direction, total, request.LayerHeightMm, layers.Count)
                : string.Format(Tr.T("ReliefVm_Preview_PlayingFull"), direction, layers.Count, request.LayerHeightMm);
            return string.Concat(summary, frameWarning, cleaning);
        }

        try
        {
            // The cancel button is bound to this local copy, so it still stops this run even if a
            // later preview replaces _cts.
            var cts = _cts;
            var wnd = new ReliefProgressWindow(Tr.T("ReliefVm_Window_PreviewSlicing"), () => cts.Cancel(), null);
            wnd.Show();
            try
            {
                var document = InteractiveContext.Current?.Document;
                var outlines = request.DotFill ? null : BuildScreenPreviewOutlines(sources, request.SourceBody);
                // A non-null stored preview means existing layers are read back instead of sliced.
                // The read itself takes CancellationToken.None, and cancellation is checked only
                // after it finishes; the check throws into the handler below.
                var storedPreview = CaptureStoredLayers(sources, request);
                if (storedPreview != null)
                {
                    var parts = sources!.TakeSourceGeometry();
                    var name = sources.Primary?.Name ?? Tr.T("ReliefStack_Name");
                    var stored = await Task.Run(() => ReadStoredPreview(storedPreview, parts.ConvertAll(p => (p.Path, p.Snapshot)), request, CancellationToken.None));
                    cts.Token.ThrowIfCancellationRequested();
                    // If the user switched documents during the await, the result is dropped
                    // without any status change.
                    if (!ReferenceEquals(InteractiveContext.Current?.Document, document))
                        return;
                    if (stored.Layers.Count == 0)
                    {
                        Status = Tr.T("ReliefStack_EmptyRange");
                        return;
                    }
                    ReliefPreviewWindow.ShowFor(stored.Layers, stored.Total, request.LayerHeightMm, name, storedPreview.Top, 0d, 0d, stored.Sampled, outlines);
                    Status = Tr.F("ReliefStack_PreviewCount", stored.Layers.Count, stored.Total);
                    return;
                }

                // The slicing work below reports to this window and stops through this run's
                // source.
                var scope = new StoredPreviewScope { owner = new PreviewProgressOwner { req = request, cts = cts, wnd = wnd } };
                // A crystal point-cloud target takes precedence over merged models. The merge
                // bodies from the selection are skipped for grayscale panels or crystal targets
                // when no sources were captured.
                var crystalTarget = _TryGetCrystalPointCloudTarget(out var target, out var cloud);
                var models = sources != null
                    ? sources.Bodies.ToList()
                    : IsGrayscalePanel || crystalTarget ? null : _SelectedMergeBodies();

                if (crystalTarget)
                {
                    Status = "正在整理水晶点模型…";
                    var pointSnapshot = ReliefPointCloudSnapshot.Capture(target, cloud);
                    var (layers, total, sampled, topZ, pointCount) =
                        await Task.Run(new PointPreviewWork { pointSnapshot = pointSnapshot, scope = scope }.Run, cts.Token);
                    if (layers == null || layers.Count == 0)
                    {
                        Status = "水晶点模型没有可加工点。";
                        return;
                    }
                    ReliefPreviewWindow.ShowFor(layers, total, request.LayerHeightMm, LoadedModelName ?? "DXF 水晶点模型", topZ, 0d, 0d, sampled, null);
                    Status = sampled
                        ? $"水晶点模型预览：{pointCount:N0} 点，{total:N0} 个高度层（视口抽样显示）。"
                        : $"水晶点模型预览：{pointCount:N0} 点，{layers.Count:N0} 层。";
                }
                else if (models != null)
                {
                    Status = string.Format(Tr.T("ReliefVm_Status_SlicingMergedModels"), models.Count);
                    var parts = sources?.TakeGeometry() ?? _CollectMergeParts(models);
                    var boxes = new List<(string, double[])>();
                    var existingCloud = request.SourceBody?.FindComponent<ReliefDotCloudComponent>(false);
                    ReliefDotCloudComponent? preparedCloud = null;
                    var mergedWork = new MergedPreviewWork { parts = parts, boxes = boxes, existingCloud = existingCloud, scope = scope };
                    // No token is passed here, so a cancel during slicing is noticed through
                    // cts.IsCancellationRequested after the work returns.
                    var (layers, total, sampled, topZ, offsetXMm, offsetYMm, _) =
                        await Task.Run(mergedWork.Run);
                    preparedCloud = mergedWork.preparedCloud;
                    // The prepared dot cloud is attached before the null-layer and cancellation
                    // checks, so it is attached even when the preview is then abandoned.
                    _AttachDotCloud(request.SourceBody, preparedCloud);
                    if (layers == null)
                    {
                        Status = "选中模型均无几何 (网格化失败)。";
                        return;
                    }
                    if (cts.IsCancellationRequested)
                    {
                        Status = "已停止。";
                        return;
                    }
                    if (!ReferenceEquals(InteractiveContext.Current?.Document, document))
                        return;
                    ReliefPreviewWindow.ShowFor(layers, total, request.LayerHeightMm, $"合并预览 ({models.Count} 个模型)", topZ, offsetXMm, offsetYMm, sampled, outlines);
                    var overlap = "";
                    // Overlap between model boxes is skipped only when dot fill and surface-only
                    // dots are both on.
                    if (!request.DotFill || !request.DotSurfaceOnly)
                    {
                        var pairs = _OverlapPairs(boxes);
                        if (pairs.Count > 0)
                            overlap = string.Format(Tr.T("ReliefVm_Preview_OverlapWarning"), string.Join("; ", pairs));
                    }
                    var direction = Tr.T(request.BottomUp ? "ReliefVm_Direction_BottomUp" : "ReliefVm_Direction_TopDown");
                    var summary = sampled
                        ? string.Format(Tr.T("ReliefVm_Preview_MergedSampled"), models.Count, direction, total, request.LayerHeightMm, layers.Count)
                        : string.Format(Tr.T("ReliefVm_Preview_MergedFull"), models.Count, direction, layers.Count, request.LayerHeightMm);
                    Status = string.Concat(summary, overlap);
                }
                else if (HasLoadedTriangles && (usesTask || _SelectedStandaloneSolidBody() == null))
                {
                    Status = "切片中… (STL)";
                    // The world geometry snapshot is disposed when this branch ends, after the
                    // slicing work has finished with it.
                    using var geometrySnapshot = _CaptureWorldGeometrySnapshot();
                    if (geometrySnapshot == null)
                    {
                        Status = "已导入模型无几何。";
                        return;
                    }
                    var existingCloud = request.SourceBody?.FindComponent<ReliefDotCloudComponent>(false);
                    ReliefDotCloudComponent? preparedCloud = null;
                    var snapshotWork = new SnapshotPreviewWork { geometrySnapshot = geometrySnapshot, existingCloud = existingCloud, scope = scope };
                    var (layers, total, sampled, topZ, offsetXMm, offsetYMm, modelTopZ) =
                        await Task.Run(snapshotWork.Run, cts.Token);
                    preparedCloud = snapshotWork.preparedCloud;
                    _AttachDotCloud(request.SourceBody, preparedCloud);
                    if (cts.IsCancellationRequested)
                    {
                        Status = Tr.T("ReliefVm_Status_Stopped");
                        return;
                    }
                    if (!ReferenceEquals(InteractiveContext.Current?.Document, document))
                        return;
                    ReliefPreviewWindow.ShowFor(layers, total, request.LayerHeightMm, LoadedModelName ?? Tr.T("ReliefVm_Preview_StlCaption"), topZ, offsetXMm, offsetYMm, sampled, outlines);
                    // modelTopZ from the slice result feeds the frame warning in the playing
                    // summary.
                    Status = PlayingStatus(layers, total, sampled, modelTopZ);
                }
                else
                {
                    // Only the first selected Body is previewed; other selected entities are
                    // ignored.
                    var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities?
                        .OfType<Body>().FirstOrDefault();
                    if (selected == null)
                    {
                        Status = Tr.T("ObjEng_25DSelectObjects");
                        MarkingOperationFeedback.Publish(Status, true);
                        return;
                    }
                    Status = "切片中…";
                    // The snapshot is taken on this thread before the slicing work starts and is
                    // disposed when the branch exits.
                    using var geometrySnapshot = ReliefGeometrySnapshot.Capture(selected);
                    if (geometrySnapshot == null)
                    {
                        Status = "选中对象无几何。";
                        return;
                    }
                    var existingCloud = request.SourceBody?.FindComponent<ReliefDotCloudComponent>(false);
                    ReliefDotCloudComponent? preparedCloud = null;
                    var bodyWork = new BodyPreviewWork { geometrySnapshot = geometrySnapshot, existingCloud = existingCloud, scope = scope };
                    var (layers, total, sampled, topZ, offsetXMm, offsetYMm, modelTopZ) =
                        await Task.Run(bodyWork.Run, cts.Token);
                    preparedCloud = bodyWork.preparedCloud;
                    _AttachDotCloud(request.SourceBody, preparedCloud);
                    if (layers == null)
                    {
                        Status = Tr.T("ReliefVm_Status_SelectedObjectMeshingFailed");
                        return;
                    }
                    if (cts.IsCancellationRequested)
                    {
                        Status = Tr.T("ReliefVm_Status_Stopped");
                        return;
                    }
                    if (!ReferenceEquals(InteractiveContext.Current?.Document, document))
                        return;
                    ReliefPreviewWindow.ShowFor(layers, total, request.LayerHeightMm, selected.Name ?? Tr.T("ReliefVm_SelectedModel"), topZ, offsetXMm, offsetYMm, sampled, outlines);
                    Status = PlayingStatus(layers, total, sampled, modelTopZ);
                }
            }
            finally
            {
                // The progress window is closed on every exit from the slicing section, including
                // early returns and exceptions.
                wnd.CloseSafe();
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation from ThrowIfCancellationRequested, or from a token-aware Task.Run
            // whose work had not yet started, ends here as the stopped status.
            Status = Tr.T("ReliefVm_Status_Stopped");
        }
        catch (Exception ex)
        {
            // Any other failure during slicing or display is reported with its message rather than
            // rethrown.
            Status = string.Format(Tr.T("ReliefVm_Status_PreviewError"), ex.Message);
        }
    }
}

/*
 * Runs one marking job for a crystal point cloud. It captures the cloud, builds its layers on a
 * background task and stops early when there are no points or no ready board. It then prepares the
 * layers against the current work area and opens a marking window. After confirming the
 * surface-focus record, it streams the layers through ReliefMarkRunner and reports progress per
 * layer. The method shares the _cts and _markWnd fields with the other panel operations.
 * Cancellation and errors both finish the window and set Status in the catch blocks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        /// <summary>
        /// Marks an imported crystal point cloud: its world points are built into layers as the
        /// point preview builds them (CrystalPointCloudComponent.BuildLayers), prepared against the
        /// work area, and replayed in a marking window. The surface-focus record captured for the
        /// job must still hold right before the run.
        /// </summary>
        private async Task _MarkImportedPointCloudAsync(ReliefMarkRequest req, Body body,
            CrystalPointCloudComponent pointCloud, IDisposable operationLease,
            CrystalSurfaceFocusRecord? surfaceFocus)
        {
            // The run keeps its own token source, so the window's cancel acts on this run only.
            _cts?.Dispose(); _cts = new CancellationTokenSource();
            // The window callback and the worker tasks use this local copy, so replacing the _cts
            // field later cannot redirect them.
            var cts = _cts;
            try
            {
                var snapshot = ReliefPointCloudSnapshot.Capture(body, pointCloud);
                // With no snapshot, the method returns before any window opens.
                if (snapshot is null)
                {
                    Status = _TextOrFallback("ReliefVm_Status_NoMarkingPoints", "没有可标的打点");
                    return;
                }
                Status = _TextOrFallback("ReliefVm_Status_ComputingDotPattern", "计算打点图案…");
                var layers = await Task.Run(() =>
                {
                    var points = snapshot.ExtractWorldPoints(cts.Token);
                    // An empty extraction yields an empty list, so the zero-point check below
                    // handles both cases.
                    return points.Count == 0
                        ? new System.Collections.Generic.List<ReliefLayer>()
                        : CrystalPointCloudComponent.BuildLayers(points, req.LayerHeightMm, req.DotPitchMm,
                            req.DotDurationMs, req.BottomUp, req.DotScanContinuous);
                }, cts.Token);
                // Points are summed over all layers, so layers with 100, 0 and 50 points give 150.
                long pointCount = layers.Sum(layer => CachedSelectors.Instance.CloudLayerPointCount(layer));
                if (pointCount == 0)
                {
                    Status = _TextOrFallback("ReliefVm_Status_NoMarkingPoints", "没有可标的打点");
                    return;
                }
                // The board is checked only after layers exist. On failure, _RequireConnectedBoard
                // has already set Status.
                if (!_RequireConnectedBoard(_TextOrFallback("ReliefVm_Action_StartMarking", "开始标刻")))
                    return;
                var workArea = ReliefDynamicFocusOutputHost.Current?.WorkArea;
                // The prepared layers are disposed when the method exits, after marking has
                // finished.
                using var prepared = await Task.Run(
                    () => PreparedReliefLayers.Capture(_ => layers, workArea, cts.Token), cts.Token);
                var wnd = new ReliefMarkingWindow(body.Name ?? _TextOrFallback("ReliefVm_Model", "模型"),
                    string.Empty, req.LayerHeightMm, () => cts.Cancel());
                // Any earlier marking window is closed so that _markWnd points to this run's
                // window for the catch blocks.
                _markWnd?.CloseSafe(); _markWnd = wnd;
                ReliefMarkController? ctrl = null;
                int last = 0;
                long marked = 0;
                wnd.Show();
                wnd.SetTotals(layers.Count);
                // Progress is weighted by points only in point mode, not in continuous scan.
                wnd.SetTotalPoints(pointCount, pointWeightedProgress: !req.DotScanContinuous);
                // A failed focus check closes the window without changing Status.
                if (!_ConsumeExpectedSurfaceFocus(surfaceFocus, req))
                {
                    wnd.CloseSafe();
                    return;
                }
                await ReliefMarkRunner.MarkStoredLayersAsync(
                    prepared, layers.Count, req, cts.Token,
                    (layerNo, points) =>
                    {
                        last = layerNo;
                        // The marked count accumulates across layers, so the window shows a
                        // running total.
                        marked += points;
                        wnd.ReportLayer(layerNo, layers.Count, marked);
                    },
                    c => ctrl = c,
                    operationLease);

                // The value of last is the final layer number reported, or 0 if no layer was
                // reported.
                _ReportMarkOutcome(wnd, ctrl, cts, last);
            }
            catch (OperationCanceledException)
            {
                _markWnd?.MarkFinished(true, 0, null);
                Status = _TextOrFallback("ReliefVm_Status_MarkingStopped", "标刻已停止");
            }
            catch (Exception ex)
            {
                // The same formatted text is shown in the window and in Status.
                string message = string.Format(_TextOrFallback("ReliefVm_Error_Prefix", "异常：{0}"), ex.Message);
                _markWnd?.MarkFinished(true, 0, message);
                Status = message;
            }
        }
    }
}

/*
 * Runs one relief marking job, or a batch of identical pieces, from the enabled relief sources. It
 * captures those sources, builds a mark request and picks one of four geometry paths: a stored
 * layer plan, merged bodies, loaded triangles or a single selected body. It then checks the job's
 * XY extent against the dynamic work area or the lens field. A loop opens a marking window for
 * each piece and hands the layers or triangles to ReliefMarkRunner. Between pieces it revalidates
 * the sources, the optical request and the board. Progress, live preview and Z position reach the
 * window through callbacks. The run shares the _cts, _markWnd, _preparingStoredGeometry and Status
 * fields with the rest of the panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Exchange;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using OpenCvSharp;
using Rect = System.Windows.Rect;
using CvPoint = OpenCvSharp.Point;
using Point = System.Windows.Point;
using CvSize = OpenCvSharp.Size;
using Size = System.Windows.Size;
using ExcelDataReader;
using System.Data;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Picture = System.Windows.Controls.Image;
using TELVIBEX.Interaction.Tools;
using Microsoft.Win32;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// batchCopies counts pieces only when SupportsBatchControls is true: null means one piece
        /// and 0 means endless. operationLease is passed to the request builder, the optical
        /// request and the runner. grayscaleTask is used when the task source is revalidated and
        /// lets loaded triangles win over a selected solid. The method reports its outcome through
        /// Status and the marking window rather than a return value.
        /// </summary>
        private async Task _StartMarkAsync(int? batchCopies,
                                           IDisposable operationLease,
                                           bool grayscaleTask)
        {
            bool batchControls = SupportsBatchControls;
            Stopwatch? batchClock = batchControls ? new Stopwatch() : null;
            // With batch controls, batchCopies 3 gives 3 pieces, null gives 1 and 0 gives 0, which
            // makes the batch endless. Without batch controls it is always 1, so the loop runs a
            // single piece.
            int remainingBatchPieces = batchControls ? (batchCopies ?? 1) : 1;
            bool endlessBatch = remainingBatchPieces == 0;
            // The capture is disposed when the method exits. It may be null, which is why later
            // uses go through "?." and fall back to the selection-based paths.
            using var sources = CaptureOrdinaryReliefSources(true);
            // Only a non-null empty capture stops here; a null capture carries on to the selection
            // and loaded-model paths.
            if (sources?.IsEmpty == true)
            {
                Status = Tr.T("ReliefProperty_NoEnabledObjects");
                return;
            }
            // Geometry is captured with a flag that is true when any source body holds a
            // ReliefSliceShape.
            sources?.CaptureGeometry(sources.Bodies.Any(
                b => b.Shape is ReliefSliceShape));
            ReliefMarkRequest req;
            // Only InvalidOperationException is turned into a status message here. This call sits
            // outside the try blocks below, so any other exception leaves the method.
            try { req = BuildOutputRequestCore(operationLease, sources); }
            catch (InvalidOperationException ex)
            {
                Status = ex.Message;
                return;
            }
            // The task source is rechecked after the request is built; when the check fails the
            // method returns without a status of its own.
            if (!_RevalidateTaskSource(grayscaleTask, Tr.T("ReliefVm_Action_Marking")))
                return;
            // The flag is raised only for source-based, non-dot-fill runs. It is lowered once the
            // stored layers are prepared and again in the outer finally, so every exit path clears
            // it.
            if (sources != null && !req.DotFill)
                _preparingStoredGeometry = true;
            // Both locals are declared outside the try so the outer finally can dispose the
            // prepared layers and so later batch pieces can reuse the validation area.
            PreparedReliefLayers? prepared = null;
            ReliefOutputWorkArea? storedValidationArea = null;
            try
            {
                // Cancellation and any other exception raised inside this block are turned into a
                // finished marking window and a status message. The outer finally then does the
                // cleanup.
                try
                {
                    // A non-null result selects the stored-plan path; null selects live slicing of
                    // triangles.
                    var stored = CaptureStoredLayers(sources, req);
                    if (stored != null)
                    {
                        // A stored plan can only be output through the dynamic focus host, so the
                        // run stops when no host is present.
                        if (ReliefDynamicFocusOutputHost.Current == null)
                        {
                            Status = AxisSettingsText.T("AuxiliaryOutputUnavailable");
                            return;
                        }
                        // ModelWorld is used only for an optical focus drive with a stored plan
                        // that has no relative datum; every other case uses CurrentPlane.
                        req.OpticalHeightMode = FocusDrive == ReliefFocusDrive.Optical
                                                && !stored.UsesRelativeDatum
                            ? ReliefOpticalHeightMode.ModelWorld
                            : ReliefOpticalHeightMode.CurrentPlane;
                    }

                    // On the live path the optical focus and surface focus checks run before any
                    // geometry work. The stored path runs them later, after its layers are
                    // prepared, and passes the run's token.
                    if (stored == null)
                    {
                        if (!await PrepareOpticalFocusForMarkAsync(req))
                            return;
                        if (!CheckSurfaceFocusBeforeMark(req))
                            return;
                    }
                    // A surface focus record is carried only for dot fill without an optical
                    // drive. Otherwise it stays null, and the later surface-focus checks receive
                    // null.
                    CrystalSurfaceFocusRecord? surfaceFocus = req.DotFill
                                   && req.FocusDrive != ReliefFocusDrive.Optical
                        ? _surfaceFocus.Record
                        : null;

                    // An imported crystal point cloud diverts the whole run to its own marking
                    // routine. The return skips the window and the batch loop, but the outer
                    // finally still runs.
                    if (_TryGetCrystalPointCloudTarget(out var pointBody,
                                                       out var pointCloud))
                    {
                        await _MarkImportedPointCloudAsync(
                            req, pointBody, pointCloud, operationLease, surfaceFocus);
                        return;
                    }

                    // The previous token source is disposed and replaced. The local copy ties this
                    // run's callbacks and background work to the token created here.
                    _cts?.Dispose();
                    _cts = new CancellationTokenSource();
                    var cts = _cts;
                    // Sources are validated before any geometry is extracted; each later batch
                    // piece validates them again.
                    sources?.Validate();
                    // Bodies come from the captured sources when there are any. A grayscale panel
                    // without sources gets null, and otherwise the selected merge bodies are used.
                    // A null list falls through to the loaded-triangle or single-body branch.
                    List<Body>? mergeBodies = sources != null
                        ? sources.Bodies.ToList()
                        : IsGrayscalePanel ? null : _SelectedMergeBodies();
                    string title;
                    IReadOnlyList<(Pnt, Pnt, Pnt)>? wt = null;
                    if (stored != null)
                    {
                        // The window title joins the body names, or a default model name, with the
                        // polishing curve names, separated by " + ".
                        title = string.Join(
                            " + ",
                            sources.Bodies.Select(b => b.Name ?? Tr.T("ReliefVm_Model"))
                                   .Concat(sources.PolishingSources.Select(
                                       p => p.Curve.Name)));
                        // The live (not stored) sources' world triangles join the stored plan
                        // through AddLiveLayers, as in the stored preview; wt stays empty. A
                        // snapshot without triangles is skipped and also left out of the overlap
                        // check.
                        var parts = sources.TakeSourceGeometry();
                        // Each named bounding box is filled by the triangle extraction and feeds
                        // the overlap check below.
                        var boxes = new List<(string Name, double[] Box)>();
                        await Task.Run(() =>
                        {
                            var world = _ExtractMergedTriangles(
                                parts.ConvertAll(part => (part.Path, part.Snapshot)), boxes);
                            if (world is { Count: > 0 })
                                AddLiveLayers(stored, world, req);
                        });
                        // wt becomes an empty list rather than null, so the later non-null uses of
                        // wt on this path still have a value.
                        wt = Array.Empty<(Pnt, Pnt, Pnt)>();
                        cts.Token.ThrowIfCancellationRequested();
                        // The overlap check on this path always passes false for its first
                        // argument. The merged branch passes true only for surface-only dot fill.
                        if (!ValidateMergedMarkOverlap(false, _OverlapPairs(boxes)))
                            return;
                        // The plan is completed before OutputCount is read. A plan with no output
                        // slices stops with a fixed status message.
                        stored.Complete();
                        if (stored.OutputCount == 0)
                        {
                            Status = "指定范围没有可加工的切层。";
                            return;
                        }
                    }
                    else if (mergeBodies != null)
                    {
                        // With bodies A, B, C and D the title reads "A + B + C" followed by the
                        // more-models text formatted with 4. The total count is used there, not
                        // the number left out.
                        title = string.Format(
                            Tr.T("ReliefVm_MarkCase_Merged"),
                            string.Join(
                                " + ",
                                mergeBodies.Take(3).Select(
                                    b => b.Name ?? Tr.T("ReliefVm_Model"))) +
                            (mergeBodies.Count > 3
                                ? string.Format(
                                    Tr.T("ReliefVm_AndMoreModels"),
                                    mergeBodies.Count)
                                : ""));
                        Status = string.Format(
                            Tr.T("ReliefVm_Status_SlicingAndMarkingMerged"),
                            mergeBodies.Count);
                        // Geometry taken from the sources wins; the selected bodies are only
                        // meshed here when there is no source capture.
                        var parts = sources?.TakeGeometry()
                                    ?? _CollectMergeParts(mergeBodies);
                        var boxes = new List<(string Name, double[] Box)>();
                        // Triangles are extracted off the UI thread. An empty result means no body
                        // could be meshed, and the run stops.
                        wt = await Task.Run<IReadOnlyList<(Pnt, Pnt, Pnt)>>(() =>
                            _ExtractMergedTriangles(parts, boxes));
                        if (wt == null || wt.Count == 0)
                        {
                            Status = "选中模型均无几何 (网格化失败)。";
                            return;
                        }
                        // Overlap between bodies is checked on their boxes. The first argument is
                        // true only for dot fill limited to the surface.
                        if (!ValidateMergedMarkOverlap(
                                req.DotFill && req.DotSurfaceOnly,
                                _OverlapPairs(boxes)))
                            return;
                    }
                    else if (HasLoadedTriangles
                             && (grayscaleTask || _SelectedStandaloneSolidBody() == null))
                    {
                        // This branch runs when loaded triangles exist and either the task is
                        // grayscale or no standalone solid body is selected.
                        title = LoadedModelName ?? "STL";
                        Status = "切片 + 逐层标刻中… (STL)";
                        // The snapshot is disposed when this branch's block ends, which is after
                        // the awaited extraction has finished with it.
                        using var geometrySnapshot = _CaptureWorldGeometrySnapshot();
                        if (geometrySnapshot == null)
                        {
                            Status = "已导入模型无几何。";
                            return;
                        }
                        wt = await Task.Run(
                            () => geometrySnapshot.ExtractTriangles(), cts.Token);
                    }
                    else
                    {
                        // The fallback marks the first Body in the workspace selection.
                        var body = InteractiveContext.Current?
                            .WorkspaceController?.Selection?.SelectedEntities?
                            .OfType<Body>().FirstOrDefault();
                        if (body == null)
                        {
                            Status = Tr.T("ObjEng_25DSelectObjects");
                            return;
                        }
                        using var geometrySnapshot = ReliefGeometrySnapshot.Capture(body);
                        if (geometrySnapshot == null)
                        {
                            Status = "选中对象无几何。";
                            return;
                        }
                        title = body.Name ?? "选中模型";
                        Status = "切片 + 逐层标刻中…";
                        wt = await Task.Run(
                            () => geometrySnapshot.ExtractTriangles(), cts.Token);
                        if (wt == null || wt.Count == 0)
                        {
                            Status = "选中对象无几何 (网格化失败)。";
                            return;
                        }
                    }

                    if (stored != null)
                    {
                        // The stored plan is checked against the dynamic host's work area. Without
                        // one, it is checked against a square of half-width field/2 plus the match
                        // tolerance, centred on the origin. For a 100 mm field that half-width is
                        // 50 mm plus the tolerance.
                        var dynamicArea =
                            ReliefDynamicFocusOutputHost.Current?.WorkArea;
                        if (!dynamicArea.HasValue && req.FieldMm is double field
                            && double.IsFinite(field) && field > 1e-9)
                        {
                            double half = field * 0.5
                                          + SurfaceFocusMatchToleranceMm;
                            dynamicArea = new ReliefOutputWorkArea(-half, -half, half, half);
                        }
                        var job = stored.Bounds;
                        // When the plan's bounds fit inside the area, or there is no area at all,
                        // null is passed so Capture does no area check. Only a plan that pokes out
                        // is captured against the area.
                        storedValidationArea = dynamicArea.HasValue
                                               && dynamicArea.Value.Contains(
                                                   job.MinX, job.MinY,
                                                   job.MaxX, job.MaxY)
                            ? null : dynamicArea;
                        // Capture runs on a worker thread and observes the token. A plan with no
                        // traces left inside the area stops the run.
                        prepared = await Task.Run(
                            () => PreparedReliefLayers.Capture(
                                stored.Read, storedValidationArea, cts.Token),
                            cts.Token);
                        cts.Token.ThrowIfCancellationRequested();
                        if (!prepared.HasOutput)
                        {
                            Status = "指定切层内没有可加工的轨迹。";
                            return;
                        }
                        if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_StartMarking")))
                            return;
                        // The board is connected and the layers are ready, so the stored geometry
                        // is no longer being prepared. Only then are the optical request and focus
                        // made ready.
                        _preparingStoredGeometry = false;
                        _PopulateOpticalRequest(req, operationLease);
                        if (!await PrepareOpticalFocusForMarkAsync(req, cts.Token)
                            || !CheckSurfaceFocusBeforeMark(req))
                            return;
                        cts.Token.ThrowIfCancellationRequested();
                    }
                    else switch (ReliefDynamicFocusOutputHost.Current?.WorkArea)
                    {
                        // On the live path with a dynamic work area, the effective XY bounds must
                        // lie inside that area. Null bounds skip the check.
                        case { } dynamicWorkArea:
                            var dynamicExtent = _EffectiveWorldXyBounds(wt, req);
                            if (dynamicExtent is { } dynamicBounds
                                && !dynamicWorkArea.Contains(
                                    dynamicBounds.MinX, dynamicBounds.MinY,
                                    dynamicBounds.MaxX, dynamicBounds.MaxY))
                            {
                                Status =
                                    $"整图超出分图工作区：X {dynamicWorkArea.MinX:0.###}..{dynamicWorkArea.MaxX:0.###} mm，Y {dynamicWorkArea.MinY:0.###}..{dynamicWorkArea.MaxY:0.###} mm。请调整工件范围或对象位置。";
                                return;
                            }
                            break;
                        // Without a dynamic area, a positive field requires the extent to stay
                        // within ±field/2 plus the tolerance. For a 110 mm field, MaxX may reach
                        // 55 mm plus the tolerance. A missing or NaN field, or null bounds, skips
                        // the check entirely.
                        case null
                            when req.FieldMm is double field
                                 && field > 1e-9
                                 && _EffectiveWorldXyBounds(wt, req) is { } extent:
                            double half = field / 2.0;
                            if (extent.MinX < -half - SurfaceFocusMatchToleranceMm
                                || extent.MaxX > half + SurfaceFocusMatchToleranceMm
                                || extent.MinY < -half - SurfaceFocusMatchToleranceMm
                                || extent.MaxY > half + SurfaceFocusMatchToleranceMm)
                            {
                                Status = string.Format(
                                    Tr.T("ReliefVm_Status_MarkOutOfField"),
                                    extent.MinX, extent.MaxX,
                                    extent.MinY, extent.MaxY,
                                    field, half);
                                return;
                            }
                            break;
                    }

                    // Just before marking, the optical request must still be current, the surface
                    // focus record unchanged and the board connected.
                    if (!_RequireOpticalRequestCurrent(req)
                        || !_RequireUnchangedSurfaceFocus(surfaceFocus))
                        return;
                    if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_StartMarking")))
                        return;
                    // The summary template and its Z-step slot follow the Z step mode. Interval
                    // mode shows the step in millimetres, and any other mode shows the layer count
                    // between moves. A cleaning interval of 0 leaves the cleaning qualifier empty.
                    string scope = Tr.T(req.MechanicalZStepMode ==
                                         ReliefMechanicalZStepMode.IntervalMm
                        ? "ReliefVm_MarkSummary_ModelMm"
                        : "ReliefVm_MarkSummary_Model");
                    string summary = string.Format(scope,
                        Tr.T(req.DotFill
                            ? "ReliefVm_Process_DeepPointCloud"
                            : "ReliefVm_Process_ReliefScanFill"),
                        Tr.T(req.Relief ? "ReliefVm_Mode_Positive" : "ReliefVm_Mode_Intaglio"),
                        req.Power, req.SpeedMmPerS, req.FreqKHz, req.LayerHeightMm,
                        req.HatchMm, req.PassesPerLayer,
                        req.MechanicalZStepMode == ReliefMechanicalZStepMode.IntervalMm
                            ? req.MechanicalZStepMm
                            : req.MoveEveryNLayers,
                        req.CleaningEveryNLayers > 0
                            ? string.Format(Tr.T("ReliefVm_Qualifier_CleaningEveryLayers"),
                                           req.CleaningEveryNLayers) : "");

                    // Each pass marks one piece. The loop only repeats through the continue in the
                    // batch branch; every other outcome breaks or returns.
                    bool firstPiece = true;
                    while (true)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        // Before a later piece, the sources and connection are checked again. A
                        // failure closes out the previous piece's window as aborted with the
                        // current status.
                        if (!firstPiece)
                        {
                            sources?.Validate();
                            if (!_RequireOpticalRequestCurrent(req)
                                || !_RequireConnectedBoard(
                                    Tr.T("ReliefVm_Action_StartMarking")))
                            {
                                _markWnd.MarkFinished(
                                    true, 0, Status);
                                return;
                            }
                            // Every later piece gets a freshly captured set of prepared layers,
                            // and the previous set is disposed first.
                            if (stored != null)
                            {
                                prepared.Dispose();
                                prepared = await Task.Run(
                                    () => PreparedReliefLayers.Capture(
                                        stored.Read, storedValidationArea, cts.Token),
                                    cts.Token);
                            }
                        }
                        // Closing or stopping from the window cancels this run's token source, not
                        // whichever one _cts holds later.
                        var wnd = new ReliefMarkingWindow(
                            title, summary, req.LayerHeightMm,
                            () => cts.Cancel());
                        // Any earlier window is closed before the new one becomes the tracked
                        // window.
                        _markWnd?.CloseSafe();
                        _markWnd = wnd;
                        ReliefMarkController? ctrl = null;
                        // Closing the window hides the viewport path preview, and any failure
                        // while hiding is swallowed.
                        wnd.Closed += (_, _) =>
                        {
                            try { ReliefViewportPathPreview.Hide(); }
                            catch { }
                        };
                        wnd.Show();
                        wnd.ReportSlicing(0, 0);

                        // Live runs rebuild the dot cloud for each piece and report its progress
                        // as slicing; stored runs clear it.
                        req.DotCloud = stored != null
                            ? null
                            : await BuildDotMatrixAsync(
                                wt, req,
                                (done, total) => wnd.ReportSlicing(done, total),
                                cts.Token);

                        // Because && binds tighter than ||, this reads as "surface focus present,
                        // or optical dot fill". The extent is measured and verified only for the
                        // first piece.
                        if (firstPiece
                            && (surfaceFocus != null
                                || req.FocusDrive == ReliefFocusDrive.Optical
                                   && req.DotFill))
                        {
                            var modelExtent = await Task.Run(
                                () => _MeasureSurfaceFocusExtent(stored, wt, req),
                                cts.Token);
                            if (!_RequireUnchangedSurfaceFocus(surfaceFocus)
                                || !VerifySurfaceFocusBeforeRun(req, modelExtent))
                            {
                                wnd.CloseSafe();
                                return;
                            }
                        }

                        // The slice options feed only the slicer estimates below, not the run
                        // itself.
                        var opts0 = ReliefRequestMapper.ToSliceOptions(req);

                        // Without dot fill the point total is 0.
                        var (tot, layersTot, totPoints, _, _, embedDist, reliefMax) =
                            await Task.Run<(int, int, long, double, double, double, double)>(() =>
                            {
                                if (stored != null)
                                {
                                    // A stored plan is never dot fill (CaptureStoredLayers), so no
                                    // point total weights its progress. Its planes run from Top to
                                    // Bottom.
                                    return (
                                        stored.OutputCount,
                                        stored.Count,
                                        0L,
                                        stored.Top - stored.Bottom,
                                        stored.Bottom,
                                        stored.Top,
                                        stored.Bottom);
                                }
                                // The slicer's own estimates: its layer count, the dot count, and
                                // the world top and bottom the layer layout runs between.
                                int layerCount = ReliefSlicer.EstimateLayerCount(wt, opts0);
                                // On the live path the tuple's embedDist slot receives the world
                                // top Z and its reliefMax slot the world bottom Z. On the stored
                                // path they receive Top and Bottom, so later calls get top and
                                // bottom Z under those names.
                                double zTop = _WorldXyCenterZTop(wt).worldTopZ;
                                double zBottom = _WorldZBottom(wt);
                                return (
                                    EffectiveLayerIndices(req, layerCount, zTop, zBottom).Count,
                                    layerCount,
                                    req.DotFill
                                        ? ReliefSlicer.EstimateDotCount(wt, opts0)
                                        : 0L,
                                    zTop - zBottom,
                                    zBottom,
                                    zTop,
                                    zBottom);
                            }, cts.Token);

                        // Progress is weighted by points only for dot fill that is not scanned
                        // continuously; everything else reports by layer.
                        bool pointWeightedProgress =
                            req.DotFill && !req.DotScanContinuous;
                        wnd.SetTotals(tot);
                        wnd.SetTotalPoints(totPoints, pointWeightedProgress);
                        // The return move is estimated only when the request returns to start and
                        // no dynamic focus host is present. Its sign is dropped.
                        double finalZOffset = req.ReturnToStart
                                              && ReliefDynamicFocusOutputHost.Current == null
                            ? Math.Abs(EstimateFinalZOffsetMm(
                                req, layersTot, embedDist, reliefMax))
                            : 0.0;
                        // The estimate is 0.5 s plus the Z-axis move time, so a zero offset gives
                        // exactly 0.5 s.
                        double finalZEstimate = 0.5
                                                 + (finalZOffset > 0.0
                                                    ? ReliefZAxisHost.Current
                                                        .EstimateMoveDurationSeconds(
                                                            finalZOffset)
                                                    : 0.0);
                        wnd.ConfigurePlan(req.InterLayerDelayMs,
                                          req.InterLayerDelayTopMs,
                                          layersTot, finalZEstimate);

                        // With 50 layers, LayerStart 60 clamps to 49. LayerEnd int.MaxValue means
                        // the last layer, 49. LayerEnd 10 with a start of 20 clamps up to 20. With
                        // no layers both ends are 0.
                        int resultLayerStart = layersTot > 0
                            ? Math.Clamp(req.LayerStart, 0, layersTot - 1) : 0;
                        int resultLayerEnd = req.LayerEnd == int.MaxValue
                            ? Math.Max(0, layersTot - 1)
                            : req.LayerEnd;
                        int resultLayerEndClamped = layersTot > 0
                            ? Math.Clamp(resultLayerEnd, resultLayerStart, layersTot - 1) : 0;
                        var eligibleIndices = stored?.EligibleIndices
                            ?? EffectiveLayerIndices(
                                req, layersTot, embedDist, reliefMax);
                        // When eligible layer indices exist, their first and last entries replace
                        // the clamped range used for resuming.
                        if (eligibleIndices.Count > 0)
                        {
                            resultLayerStart = eligibleIndices[0];
                            resultLayerEndClamped = eligibleIndices[^1];
                        }
                        var resumeContext = new ResumeContext(
                            req,
                            resultLayerStart,
                            resultLayerEndClamped,
                            stored?.HasOrderedRuns == true);
                        // The point count accumulates across the whole piece and is only used for
                        // point-weighted progress.
                        long markedPoints = 0L;

                        // 实时预览：按动态间距抽稀逐层落图，避免大量轨迹压垮绘图线程。
                        int liveStride = Math.Max(
                            1, (int)Math.Ceiling(layersTot / 400.0));
                        // The generation returned here tags every live append, so the preview can
                        // tell this run's layers apart.
                        long livePreviewGeneration =
                            ReliefViewportPathPreview.BeginLive(embedDist);

                        // Z position is forwarded only when a mechanical Z axis drives focus. The
                        // handler is removed in the finally below, so the axis stops feeding this
                        // window once the run returns.
                        Action<double> onZMm = p => wnd.SetZ(p);
                        var zAxis = req.FocusDrive == ReliefFocusDrive.Optical
                            ? null : ReliefZAxisHost.Current;
                        if (zAxis != null)
                            zAxis.PositionMmChanged += onZMm;
                        // The last reported layer number is passed to the finished window and to
                        // the resume prompt.
                        int lastLayerNo = 0;

                        Action<int, int> onLayerMarked = (layerNo, points) =>
                        {
                            lastLayerNo = layerNo;
                            if (pointWeightedProgress)
                            {
                                markedPoints += points;
                                wnd.ReportLayer(layerNo, layersTot, markedPoints);
                            }
                            else
                            {
                                wnd.ReportLayer(layerNo, layersTot);
                            }
                        };
                        // The controller is kept for the outcome checks after the run. The batch
                        // clock starts only once a controller exists; Start does nothing on a
                        // clock that is already running, so time accumulates across pieces.
                        Action<ReliefMarkController> onController = c =>
                        {
                            ctrl = c;
                            // The marked layer itself reaches the live preview, thinned for the
                            // view and drawn on the UI thread as in photo marking. With 1000 layers
                            // the stride is 3, so layers 0, 3, 6… reach the preview. With 400
                            // layers or fewer, every layer does.
                            c.LayerMarked += layer =>
                            {
                                // Layers whose index is not a multiple of the stride are dropped
                                // from the preview.
                                if (layer.Index % liveStride != 0) return;
                                // Each kept layer is thinned before being posted at background
                                // priority, so drawing does not block the marking callbacks.
                                var view = _DecimateForView(layer, 100000);
                                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                                    DispatcherPriority.Background,
                                    () => ReliefViewportPathPreview.AppendLive(livePreviewGeneration, view));
                            };
                            batchClock?.Start();
                        };

                        try
                        {
                            // The expected surface focus is consumed only on the first piece. It
                            // is done inside the try so that a failure still unsubscribes the Z
                            // handler.
                            if (firstPiece && !_ConsumeExpectedSurfaceFocus(
                                    surfaceFocus, req))
                            {
                                wnd.CloseSafe();
                                return;
                            }
                            // Stored runs mark the prepared layers with the plan's progress count.
                            // Live runs slice and mark the triangles, reporting slicing progress
                            // to the window.
                            if (stored != null)
                                await ReliefMarkRunner.MarkStoredLayersAsync(
                                    prepared!, stored.ProgressCount,
                                    req, cts.Token,
                                    onLayerMarked,
                                    onController,
                                    operationLease);
                            else
                                await ReliefMarkRunner.MarkTrianglesAsync(
                                    wt, req, cts.Token,
                                    (done, total) => wnd.ReportSlicing(done, total),
                                    onLayerMarked,
                                    onController,
                                    operationLease);
                        }
                        finally
                        {
                            if (zAxis != null) zAxis.PositionMmChanged -= onZMm;
                        }
                        // The mark counter rises only for pieces whose output the controller
                        // confirmed, and only when batch controls are on.
                        if (batchControls)
                        {
                            if (ctrl?.PieceOutputConfirmed == true)
                                TotalMarkCount++;
                        }
                        if (batchClock?.IsRunning == true)
                            UpdateBatchTime(batchClock.Elapsed);

                        // Outcomes are tested in this order: controller error, cancellation, no
                        // confirmed output, more pieces to mark, completion. If no controller ever
                        // arrived, the run ends in the no-tracks branch.
                        if (ctrl != null && ctrl.State == ReliefRunState.Error)
                        {
                            wnd.MarkFinished(true, lastLayerNo, ctrl.LastError);
                            Status = string.Format(
                                Tr.T("ReliefVm_Status_MarkingAborted"),
                                ctrl.LastError ?? Tr.T("ReliefVm_UnknownError"));
                            _PromptPhaseResume(ctrl, lastLayerNo, resumeContext);
                        }
                        else if (_cts.IsCancellationRequested)
                        {
                            wnd.MarkFinished(true, lastLayerNo, null);
                            Status = Tr.T("ReliefVm_Status_ForceStopped");
                            _PromptPhaseResume(ctrl, lastLayerNo, resumeContext);
                        }
                        else if (ctrl?.PieceOutputConfirmed != true)
                        {
                            var noOutput = Tr.T("ReliefBatch_NoTracks");
                            wnd.MarkFinished(true, lastLayerNo, noOutput);
                            Status = noOutput;
                        }
                        else if (endlessBatch || --remainingBatchPieces > 0)
                        {
                            // The decrement only happens when the batch is not endless. With 2
                            // copies, the first piece takes the count from 2 to 1 and continues,
                            // and the second takes it to 0 and completes. A further piece starts
                            // only if the controller is back at the start Z; otherwise the batch
                            // stops with a message.
                            if (ctrl.IsAtStartZ)
                            {
                                firstPiece = false;
                                continue;
                            }
                            Status = Tr.T("ReliefBatch_StartZChanged");
                            wnd.MarkFinished(true, lastLayerNo, Status);
                        }
                        else
                        {
                            wnd.MarkFinished(false, lastLayerNo, null);
                            Status = Tr.T("ReliefVm_Status_MarkingCompleteConfirmed");
                        }
                        // Every outcome other than a continued batch leaves the loop here.
                        break;
                    }
                }
                catch (OperationCanceledException) { _markWnd?.MarkFinished(true, 0, null); Status = Tr.T("ReliefVm_Status_Stopped"); }
                catch (Exception ex) { string msg = string.Format(Tr.T("ReliefVm_Error_Prefix"), ex.Message); _markWnd?.MarkFinished(true, 0, msg); Status = msg; }
            }
            finally
            {
                // This runs after every exit, including early returns and the handled exceptions.
                // It clears the preparing flag, disposes the prepared layers and records the batch
                // time one last time before stopping the clock.
                _preparingStoredGeometry = false;
                prepared?.Dispose();
                if (batchClock?.IsRunning == true)
                {
                    batchClock.Stop();
                    UpdateBatchTime(batchClock.Elapsed);
                }
            }
        }

    }
}

/*
 * Runs the panel's marking jobs. A start gate checks busy states, preview, focus search, the board
 * and any run already going, then sets the marking flag and sends the job to crystal, photo or
 * ordinary marking, clearing the flag in a finally. The photo and crystal paths each replace the
 * shared token source and build a request. They prepare focus, compute dot layers on a worker and
 * check their bounds against the active work area or the field. Each then opens a marking window
 * that replaces any earlier one and hands the layers to the runner. A shared outcome method turns
 * the controller's state and the token into the window's final report and the status text.
 */
using TELVIBEX.Interaction.Panels.ExtensionAxis;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        // The photo run's controller, handed over by the runner's callback: closing the run's
        // window pauses it, and IsPaused shows its state.
        private ReliefMarkController? _photoMarkController;

        /// <summary>
        /// Computed from the stored controller, so it reads false while no controller has been
        /// handed over; changes must be raised by hand.
        /// </summary>
        public bool IsPaused => _photoMarkController?.IsPaused == true;

        /// <summary>
        /// Takes the controller of the run that starts. Power, speed and frequency already come
        /// from the request the controller was built with, so nothing else is loaded into it.
        /// </summary>
        private void _mw_LoadPowerAdjustValues(ReliefMarkController controller, bool refreshParameters, bool applyDeviceSettings)
        {
            _photoMarkController = controller;
        }

        /// <summary>
        /// Reports how a run in its marking window ended. A controller error outranks cancellation;
        /// if the controller callback never fired, ctrl is null and the outcome depends only on
        /// the token.
        /// </summary>
        private void _ReportMarkOutcome(ReliefMarkingWindow wnd, ReliefMarkController? ctrl,
            CancellationTokenSource cts, int last)
        {
            if (ctrl != null && ctrl.State == ReliefRunState.Error)
            {
                // The window gets true for both the error and the stop branch, and false only for
                // a normal finish; last is the last layer number the progress callback recorded.
                wnd.MarkFinished(true, last, ctrl.LastError);
                // When the controller has no LastError, the localized unknown-error text fills
                // {0}.
                Status = string.Format(
            _TextOrFallback(
                "ReliefVm_Status_MarkingAborted",
                "标刻中止：{0}"), ctrl.LastError ?? _TextOrFallback("ReliefVm_UnknownError", "未知错误"));
            }
            else if (cts.IsCancellationRequested)
            {
                wnd.MarkFinished(true, last, null);
                Status = _TextOrFallback("ReliefVm_Status_MarkingStopped", "标刻已停止");
            }
            else
            {
                wnd.MarkFinished(false, last, null);
                Status = _TextOrFallback("ReliefVm_Status_MarkingComplete", "标刻完成");
            }
        }

        /// <summary>Pauses the run when its window closes while it is still slicing or marking.</summary>
        private bool _TryPauseForManagedMarkingWindowClose()
        {
            var controller = _photoMarkController;
            // Returns false and leaves the run alone when no controller is stored, it is already
            // paused, or its state is anything other than slicing or marking, such as finished or
            // in error.
            if (controller == null || controller.IsPaused
                || controller.State is not (ReliefRunState.Slicing or ReliefRunState.Marking)) return false;
            controller.Pause();
            // IsPaused has no backing field, so bindings only see the pause through this explicit
            // notification.
            RaisePropertyChanged(nameof(IsPaused));
            return true;
        }

        /// <summary>照片标刻：计算平面层打点，校验范围后在标刻窗口中执行并显示结果。</summary>
        private async Task _MarkPhotoAsyncCore(IDisposable operationLease)
        {
            if (!HasPhoto) { Status = _TextOrFallback("ReliefVm_Status_SelectPhotoFirst", "请先在【添加照片】选择图片"); return; }
            // The previous run's token source is disposed and replaced; the local copy keeps this
            // run's token for the lambdas below even if the field is replaced later.
            _cts?.Dispose(); _cts = new CancellationTokenSource();
            var cts = _cts;
            try
            {
                var photoPath = PhotoPath;
                var fileName = PhotoFileName;
                var h = PhotoHeightMm;
                // Null when there is no photo body, in which case the computed layers are used
                // without the world transform below.
                var deviceTransform = _photoBody?.GetTransformation();
                var req = BuildPhotoRequest(operationLease);
                // Either focus step failing ends the method before any dot computation or window.
                if (!await PreparePhotoFocusForMarkAsync(req, cts.Token))
                    return;
                if (!CheckPhotoFocusBeforeMark(req))
                    return;
                Status = _TextOrFallback("ReliefVm_Status_ComputingDotPattern", "计算打点图案…");
                List<ReliefLayer>? photoLayers = await Task.Run(() =>
                {
                    return ReliefMarkRunner.BuildPhotoLayers(photoPath, req);
                }, cts.Token);
                // The token given to Task.Run only stops a task that has not started yet, so a
                // cancel that arrives while the worker runs is caught here.
                cts.Token.ThrowIfCancellationRequested();
                // Points are summed as long over every track of every layer, with null layers or
                // point lists counting as zero. For example, layers with tracks of 100 and 50
                // points and one of 30 points give 180.
                var total = photoLayers?.Sum(l => l.Tracks.Sum(t => (long)(t.Points?.Count ?? 0))) ?? 0;
                if (total == 0) { Status = _TextOrFallback("ReliefVm_Status_NoMarkingPoints", "没有可标的打点"); return; }

                // Counting happens before the transform, and both bounds checks below see the
                // transformed layers.
                if (deviceTransform != null && photoLayers != null)
                    photoLayers = _TransformPhotoLayersToWorld(photoLayers, deviceTransform.Value, req.ImageWidthMm, h);

                var active = ReliefDynamicFocusOutputHost.Current?.WorkArea;
                // With an active work area the layers must fit inside it and the field check is
                // skipped; the check applies only when _TrackBounds yields a bounds tuple.
                if (active is { } workArea)
                {
                    if (_TrackBounds(photoLayers) is (var bMinX, var bMaxX, var bMinY, var bMaxY) &&
                        !workArea.Contains(bMinX, bMaxX, bMinY, bMaxY))
                    {
                        Status = $"整图超出分图工作区：X {workArea.MinX:0.###}..{workArea.MaxX:0.###} mm，Y {workArea.MinY:0.###}..{workArea.MaxY:0.###} mm。请调整工件范围或对象位置。";
                        return;
                    }
                }
                else if (req.FieldMm is double maxField && maxField > 0)
                {
                    // The field is centered on the origin: a 110 mm field gives half 55, so each
                    // bound must stay within ±(55 + tolerance) mm.
                    var half = maxField / 2.0;
                    if (_TrackBounds(photoLayers) is (var sMinX, var sMaxX, var sMinY, var sMaxY) &&
                        (sMinX < -half - ReliefMarkPanelViewModel.SurfaceFocusMatchToleranceMm || sMaxX > half + ReliefMarkPanelViewModel.SurfaceFocusMatchToleranceMm ||
                         sMinY < -half - ReliefMarkPanelViewModel.SurfaceFocusMatchToleranceMm || sMaxY > half + ReliefMarkPanelViewModel.SurfaceFocusMatchToleranceMm))
                    {
                        Status = string.Format(
                            _TextOrFallback(
                                "ReliefVm_Status_PhotoMarkOutOfField",
                                "摄影标刻空间超出打标范围：X [{0:0.###}, {1:0.###}] · Y [{2:0.###}, {3:0.###}] mm，当前打标范围 {4:0.###} mm（±{5:0.###} mm）。请裁剪照片、调整照片大小或使用等大的振镜"),
                            sMinX, sMaxX, sMinY, sMaxY, maxField, half);
                        return;
                    }
                }

                if (!_RequireConnectedBoard(_TextOrFallback("ReliefVm_Action_StartPhotoMarking", "开始摄影标刻")))
                    return;
                // Focus is checked again because the awaited worker step ran since the first
                // check; it is checked a third time after the window opens.
                if (!CheckPhotoFocusBeforeMark(req))
                    return;

                var confirmMarkMessage = string.Format(
                    _TextOrFallback(
                        "ReliefVm_MarkSummary_Photo",
                        "即将对当前画布中的照片中的实体对象进行标刻（共 {0} 个点）\r\n\r\n" +
                        "激光功率：{1}%  扫描速度：{2} mm/s\r\n" +
                        "频率：{3} kHz            打点间隔：{4} mm\r\n" +
                        "点停留时间：{5} ms"),
                    total,
                    req.Power, req.SpeedMmPerS,
                    req.FreqKHz, req.DotPitchMm,
                    req.DotDurationMs);
                // Layer height 0 is passed because the photo is marked at a fixed Z; the window's
                // cancel action cancels only this run's token.
                var resW = new ReliefMarkingWindow(fileName, confirmMarkMessage, 0, () => cts.Cancel());
                // The older window is closed first, so the catch blocks below report to this run's
                // window from here on.
                _markWnd?.CloseSafe(); _markWnd = resW;
                ReliefMarkController? ctrl = null;
                int resLast = 0;
                long markedPoints = 0;
                // Closing the window pauses a run that is still slicing or marking instead of
                // cancelling it.
                resW.Closed += (_, __) => _TryPauseForManagedMarkingWindowClose();
                resW.Show();

                // The layers are already computed, so the window is set up for one layer with
                // point-weighted progress, and slicing is reported as 1 of 1.
                resW.SetTotals(1);
                resW.SetTotalPoints(total, pointWeightedProgress: true);
                resW.ConfigurePlan(0, 0, 1, 0.35);
                resW.ReportSlicing(1, 1);
                var livePreviewGeneration = ReliefViewportPathPreview.BeginLive(0, 0, 0);
                Status = $"标刻中：{total:N0} 点 · Z 固定";
                if (!CheckPhotoFocusBeforeMark(req))
                {
                    // A failed last-moment focus check closes the freshly shown window without
                    // marking.
                    resW.CloseSafe();
                    return;
                }
                // Runs only after every check has passed, right before the runner starts.
                ConsumeSurfaceFocusForJobStart();
                await ReliefMarkRunner.MarkPhotoLayersAsync(
                    photoLayers!, req, cts.Token,
                    (layerNo, points) =>
                    {
                        // Keeps the latest layer number and point count reported by the runner;
                        // resLast feeds the outcome report.
                        resLast = layerNo;
                        markedPoints = points;
                    },
                    c =>
                    {
                        // The controller is kept locally for the outcome and stored in the panel
                        // for pausing; IsPaused and IsMarking are raised so bindings pick up the
                        // new run.
                        ctrl = c;
                        _mw_LoadPowerAdjustValues(c, refreshParameters: true, applyDeviceSettings: false);
                        RaisePropertyChanged(nameof(IsPaused));
                        RaisePropertyChanged(nameof(IsMarking));
                    },
                    operationLease);

                _ReportMarkOutcome(resW, ctrl, cts, resLast);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from the worker or the token check lands here; the ?. covers
                // the case where no window has been opened.
                _markWnd?.MarkFinished(true, 0, null);
                Status = _TextOrFallback("ReliefVm_Status_MarkingStopped", "标刻已停止");
            }
            catch (Exception ex)
            {
                var err = string.Format(_TextOrFallback("ReliefVm_Error_Prefix", "异常：{0}"), ex.Message);
                _markWnd?.MarkFinished(true, 0, err);
                Status = string.Format(
                _TextOrFallback(
                    "ReliefVm_Status_MarkingFailed",
                    "标刻失败：{0}"), ex.Message);
            }
        }

        /// <summary>
        /// 水晶内雕标刻：启用输出的水晶对象合并成一套计划，校验工作区/打标范围与光学焦点后，
        /// 先备好全部层，再在标刻窗口中逐层回放。
        /// </summary>
        private async Task _MarkCrystalArtworkAsync(IDisposable operationLease)
        {
            // As in photo marking, the run keeps its own token source so the window's cancel and
            // the checks below act on this run only.
            _cts?.Dispose(); _cts = new CancellationTokenSource();
            var cts = _cts;
            try
            {
                // Only bodies whose layer output policy is enabled take part; if none remain, a
                // need-model prompt is shown.
                var bodies = CrystalArtworkBodies().Where(TELVIBEX.Core.Laser.LayerOutputPolicy.IsEnabled).ToList();
                if (bodies.Count == 0)
                {
                    Status = TELVIBEX.Resources.Localization.Tr.T("Wizard_NeedModel");
                    return;
                }
                // The first enabled body supplies the request and, below, the window title.
                var req = BuildRequestForTarget(operationLease, null, bodies[0]);
                if (!await PrepareOpticalFocusForMarkAsync(req, cts.Token))
                    return;
                Status = _TextOrFallback("ReliefVm_Status_ComputingDotPattern", "计算打点图案…");
                // The snapshot is disposed when the method exits, after marking has finished or
                // failed.
                using var snapshot = CrystalArtworkSnapshot.Capture(bodies);
                // The work area is read once and shared by the extent check and the layer capture,
                // so both use the same bounds.
                var workArea = ReliefDynamicFocusOutputHost.Current?.WorkArea;
                // One worker prepares the plan and reads it once for the point count and the
                // range check; a layer outside the work area or field throws.
                var (plan, pointCount) = await Task.Run(() =>
                {
                    var prepared = snapshot.Prepare(req, cts.Token);
                    ReadCrystalArtworkExtent(prepared, cts.Token, out long points, workArea, req.FieldMm);
                    return (prepared, points);
                }, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // With no points, the board is never checked and nothing is marked.
                if (pointCount == 0) { Status = _TextOrFallback("ReliefVm_Status_NoMarkingPoints", "没有可标的打点"); return; }
                if (!_RequireConnectedBoard(_TextOrFallback("ReliefVm_Action_StartMarking", "开始标刻")))
                    return;

                // All layers are captured on a worker before the window opens, and they are
                // disposed when the method exits.
                using var layers = await Task.Run(
                    () => PreparedReliefLayers.Capture(token => plan.ReadLayers(token), workArea, cts.Token),
                    cts.Token);
                // The body name titles the window, falling back to the localized model text; the
                // confirmation text is empty and the request's layer height is shown.
                var wnd = new ReliefMarkingWindow(
                    bodies[0].Name ?? _TextOrFallback("ReliefVm_Model", "模型"),
                    string.Empty, req.LayerHeightMm, () => cts.Cancel());
                _markWnd?.CloseSafe(); _markWnd = wnd;
                ReliefMarkController? ctrl = null;
                int last = 0;
                wnd.Show();
                // The plan's layer estimate sets the window's totals and is also passed to the
                // runner.
                wnd.SetTotals(plan.LayerEstimate);
                wnd.SetTotalPoints(pointCount, pointWeightedProgress: true);
                // The surface focus (and an optical start token) is consumed right before the job
                // starts, after every check; if it no longer holds, nothing is marked.
                if (!_ConsumeExpectedSurfaceFocus(null, req))
                {
                    wnd.CloseSafe();
                    return;
                }
                await ReliefMarkRunner.MarkStoredLayersAsync(
                    layers, plan.LayerEstimate, req, cts.Token,
                    (layerNo, _) => last = layerNo,
                    c => ctrl = c,
                    operationLease);

                _ReportMarkOutcome(wnd, ctrl, cts, last);
            }
            catch (OperationCanceledException)
            {
                _markWnd?.MarkFinished(true, 0, null);
                Status = _TextOrFallback("ReliefVm_Status_MarkingStopped", "标刻已停止");
            }
            catch (Exception ex)
            {
                _markWnd?.MarkFinished(true, 0, string.Format(_TextOrFallback("ReliefVm_Error_Prefix", "异常：{0}"), ex.Message));
                // Failures go to the window first, then through the crystal failure reporter under
                // its own key.
                _ReportCrystalArtworkFailure("Relief.CrystalMarkFailed", ex);
            }
        }

        /// <summary>
        /// Each gate below returns before the marking flag is set, so nothing needs to be reset on
        /// those paths; batchCopies reaches only ordinary marking.
        /// </summary>
        private async Task _StartMarkingAsync(IDisposable operationLease, int? batchCopies)
        {
            // While optical focus work or a surface focus move is running, only the optical status
            // is set to Busy.
            if (IsOpticalFocusBusy || IsSurfaceFocusMoving)
            {
                _SetOpticalStatus("Busy");
                return;
            }
            if (IsModelOperationBusy)
            {
                Status = _TextOrFallback("ReliefVm_Status_MarkBlockedModelOperation", "标刻被阻断：当前有模型计算或加载任务正在运行，可能正在切层/切分版");
                return;
            }

            // 正在预览时不能启动标刻（共享设备与计时器冲突）
            if (_previewing) { Status = _TextOrFallback("ReliefVm_Status_MarkBlockedPreview", "标刻被阻断：正在预览进行中，请先按 Stop 结束预览"); return; }

            // 对焦搜索仍在进行时不能启动标刻
            if (IsFocusFinding) { Status = _TextOrFallback("ReliefVm_Status_MarkBlockedFocus", "标刻被阻断：对焦搜索仍在进行"); return; }

            bool crystal = IsCrystalWorkspaceActive;
            // Ordinary relief marking with no enabled sources returns without setting a status
            // here.
            if (!crystal && !HasEnabledOrdinaryReliefSources())
            {
                return;
            }

            if (!_RequireConnectedBoard(_TextOrFallback("ReliefVm_Action_StartMarking", "开始标刻"))) return;

            // The grayscale task source is resolved only outside crystal mode and is passed to
            // both the revalidation and ordinary marking.
            bool tSrc = !crystal && _ResolveGrayscaleTask();
            // Photo panels skip source revalidation.
            if (!crystal && !IsPhotoPanel && !_RevalidateTaskSource(tSrc, _TextOrFallback("ReliefVm_Action_Marking", "标刻"))) return;

            // A second start while marking or frame marking only brings the existing window
            // forward, ignoring any activation error.
            if (_marking || _frameMarking) { Status = _TextOrFallback("ReliefVm_Status_MarkingAlreadyRunning", "标刻已在进行"); try { _markWnd?.Activate(); } catch { } return; }
            // Set only after every gate has passed; the finally below clears it whichever path
            // runs or throws.
            _marking = true;
            RaisePropertyChanged(nameof(IsMarking));

            // The red light is stopped only when auxiliary output is off; failures are swallowed
            // so marking still starts.
            if (!UseCc3dAuxiliaryOutput)
            {
                try
                {
                    RedLightHelper.StopRedLight(); // 停止红光对焦
                    RaisePropertyChanged(nameof(IsRedLightPreviewing));
                }
                catch { }
            }
            try
            {
                // The crystal workspace takes precedence over the photo panel, and ordinary
                // marking is the fallback.
                if (crystal)
                    await _MarkCrystalArtworkAsync(operationLease);
                else if (IsPhotoPanel)
                    await _MarkPhotoAsyncCore(operationLease);
                else
                    await _StartMarkAsync(batchCopies, operationLease, tSrc);
            }
            finally
            {
                // 标刻完成后不恢复红光，保持关闭状态
                _marking = false;
                RaisePropertyChanged(nameof(IsMarking));
            }
        }
    }
}

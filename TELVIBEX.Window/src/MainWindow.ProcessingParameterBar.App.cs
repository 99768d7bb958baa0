/*
 * Handles the red-light guide button and loads wrapped-mark pen groups for a mark run. The click
 * passes through a chain of handlers in a fixed order: cancel a pending preview-to-mark, route the
 * Z key to multi-file, tiled, 2.5D or rotary workflows, and stop any running preview. Only then
 * does it check targets and start a new outline preview. In normal 3D mode, outline tracks go to
 * the mode owner's hardware preview, or to the multi-head path when a layout is enabled; another
 * branch starts the outline on the service in a background task. When looping is on, a progress
 * dialog can stop the preview or ask OnMarkClick to mark. The wrapped-mark loader awaits a shared
 * preparation, rejects results whose owner, document, selection flag or key no longer match, and
 * otherwise builds pen groups live.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using SOLROVIA.CalibrationBench;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using HardwareNotification = TELVIBEX.Window.HardwareNotification;
using Task = System.Threading.Tasks.Task;

#nullable enable
namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Each early return gives the click to the first handler that claims it, so the order
        /// matters: a pending preview-to-mark and the Z-key routes are handled before any stop
        /// check, and any stop check comes before a new launch.
        /// </summary>
        private async void OnRedLightClick(object sender, RoutedEventArgs? e)
        {
            HardwareRuntimeLog.Write("UI.CC3D.RedLightButtonClicked");
            MarkingOperationFeedback.Clear();
            // A true result means the click only cancelled the pending preview-to-mark, so no Z
            // routing or new preview happens in the same click.
            if (_cc3dPreviewToMark.Cancel())
                return;

            // The red-light button shares the Z key's routing, so a multi-file mark workflow that
            // claims Z takes the whole click.
            if (AppCommands.TryHandleMultiFileMarkKey(Key.Z))
                return;

            // When a mode owner exists, the tiled panel gets the first claim on Z; the owner is
            // resolved again below for the remaining checks.
            if (ResolveModeOwner() is { } tiledPanelOwner
                && tiledPanelOwner.TryHandleTiledPanelShortcut(Key.Z))
            {
                return;
            }

            var modeOwner = ResolveModeOwner();

            // In 2.5D mode the Z hotkey handler takes the click whether or not it reports that it
            // handled it.
            if (IsActive25DMode())
            {
                TryHandleActive25DHotkey(Key.Z);
                return;
            }

            if (_cc3dMultiHeadPreviewCancellation is not null)
            {
                // The first click begins camera/scanline confirmation. Any additional
                // click stops only that preview, never an already-confirmed final mark.
                _cc3dMultiHeadPreviewCancellation.Cancel();
                return;
            }

            // A running non-confirmed hardware guide preview turns this click into a stop.
            if (modeOwner is { IsNormalThreeDHardwarePreviewActive: true } hardwarePreviewOwner)
            {
                // Stop only the explicitly non-confirmed hardware guide preview.
                hardwarePreviewOwner.TryStopNormalThreeDHardwarePreview();
                return;
            }

            // During manual calibration only three cases go on: a 2.5D shape-guide preview, a busy
            // rotary workflow, or a red light already running, which lets the click stop it. Any
            // other case shows a message and ends here.
            if (ManualCalibrationSessionScope.IsActive)
            {
                if (IsActive25DMode() && ReliefMarkPanelViewModel.Shared.IsRedLightPreviewing)
                {
                    // The 2.5D shape-guide preview may run inside the manual calibration workflow.
                }
                else if (IsActiveRotaryAxisMode() && AppCommands.IsRotaryWorkflowBusy)
                {
                    // The rotary outline preview may run while the manual calibration workflow remains active.
                }
                else if (!Svc.IsRedLightRunning)
                {
                    ShowInfo("正在手动校正，请先完成或关闭校正窗口。");
                    return;
                }
            }

            // A handled result here ends the click.
            if (TryHandleActive25DHotkey(Key.Z))
                return;

            // Rotary modes use their own shape-guide preview path.
            if (IsActiveRotaryAxisMode())
            {
                // Route through the same workflow key gateway as [Z].
                AppCommands.TryHandleRotaryWorkflowKey(Key.Z);
                return;
            }

            // Past this point only normal 3D mode continues; every other mode gets an info
            // message.
            var normalThreeDMode = IsActiveNormalThreeDMode();
            if (!normalThreeDMode)
            {
                ShowInfo(AxisSettingsText.T("MultiHeadModeEntryUnavailable"));
                return;
            }

            // Board mark targets fall back to the active board when none are selected.
            var markTargets = BoardManager.GetMarkTargets();
            // For example, with no boards selected and board A active, the list becomes just A;
            // with no active board it stays empty and is refused below.
            if (markTargets.Count == 0 && BoardManager.ActiveBoard is { } activeRedLightBoard)
                markTargets = new[] { activeRedLightBoard };
            // With more than one active target that is still launching, or with any board running,
            // this click stops all of them instead of starting another preview.
            if (_activeRedLightTargets.Count > 1
                && (_redLightLaunching || _activeRedLightTargets.Any(static board => board.Service.IsRedLightRunning)))
            {
                StopMultiHeadRedLight(_activeRedLightTargets);
                return;
            }

            // Read the layout-management UI state.
            var multiHeadSettings = MultiHeadLayoutStore.Load();
            // multiHeadMode needs an online layout and an enabled layout that covers the StableId
            // of every target.
            var multiHeadMode = IsMultiHeadLayoutOnline(multiHeadSettings)
                && MultiHeadLayoutStore.HasEnabledLayoutFor(
                    markTargets.Select(static board => board.StableId).ToArray());
            // When the stored layout is enabled, normal 3D red light must use the multi-head path;
            // a target set with no matching layout is refused rather than falling back to a single
            // board.
            if (normalThreeDMode && multiHeadSettings.Enabled)
            {
                if (!multiHeadMode)
                {
                    ShowInfo(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
                    return;
                }

                // Multi-head red-light preview streams the outline to every selected board/head.
                await StartCC3DMultiHeadRedLightAsync(markTargets, multiHeadSettings.Layout);
                return;
            }
            if (!normalThreeDMode && multiHeadMode)
            {
                await StartMultiHeadRedLightAsync(markTargets, multiHeadSettings.Layout);
                return;
            }

            // Normal 3D work requires exactly one selected board as the hardware target.
            LaserBoardConnection? normalThreeDTarget = null;
            if (normalThreeDMode)
            {
                if (markTargets.Count != 1)
                {
                    ShowInfo(Tr.T("MW_SelectSingleBoard"));
                    return;
                }
                normalThreeDTarget = markTargets[0];
            }

            // An active board is also required, even when targets exist.
            if (markTargets.Count == 0 || BoardManager.ActiveBoard is null)
            {
                ShowInfo(Tr.T("MW_SelectSingleBoard"));
                return;
            }

            // The flag stays set while a background launch is awaited, so clicks during that time
            // are ignored.
            if (_redLightLaunching)
                return;

            // A running red light makes the button a toggle; the stop is logged under the
            // diagnostic id of the run that started it.
            if (Svc.IsRedLightRunning)
            {
                MarkPipelineTimingLog.Write(
                    _activeRedLightDiagnosticId,
                    "StopRequested",
                    "RedLight.UserInteraction",
                    status: "UserToggle");
                Svc.StopRedLight();
                return;
            }

            // A normal 3D target uses its own board service; without one, the default service Svc
            // is used.
            var redLightService = normalThreeDTarget?.Service ?? Svc;
            // The launch gate, an active mark run, a busy mark loop on the chosen service or a
            // pending stop-before-mark each block the preview. Volatile reads take the latest
            // values written from other threads.
            if (LaserOperationLaunchGate.IsHeld
                || Volatile.Read(ref _activeMarkRun) is not null
                || redLightService.MarkLoopBusy
                || Volatile.Read(ref _redLightStopBeforeMarkPending) != 0)
            {
                ShowInfo(Tr.T("MW_RedLightBlockedByMarking"));
                return;
            }
            // The device check gets the hosting window as owner; a false result ends the click
            // without a further message here.
            if (!HardwareNotification.RequireDeviceReady(redLightService, System.Windows.Window.GetWindow(this), null))
                return;
            if (redLightService.IsProcessing)
            {
                ShowInfo(Tr.T("MW_RedLightBlockedByMarking"));
                return;
            }

            // Looping is on when either checkbox is checked; a null (indeterminate) IsChecked
            // counts as off.
            var redLightLoop = ContinuousProcessing.IsChecked == true || RedLightContinuous.IsChecked == true;
            var selectedOnly = SelectionProcessing.IsChecked == true;

            // 激光红光预览按“全部图层/选中图层”收集激光元素。
            var bodies = GetTargetBodiesForRedLight(normalThreeDMode);
            // The empty-document message is replaced by a selection hint when only selected shapes
            // are used.
            if (bodies.Count == 0)
            {
                ShowInfo(selectedOnly ? Tr.T("MW_SelectAtLeastOneShape") : Tr.T("MW_DocEmptyNoPreview"));
                return;
            }

            // The id is kept in the field so later stop requests and dialog events log under this
            // same operation.
            var diagnosticId = MarkPipelineTimingLog.NewOperationId("red-light");
            _activeRedLightDiagnosticId = diagnosticId;
            MarkPipelineTimingLog.Write(
                diagnosticId,
                "ClickAccepted",
                "RedLight.UserInteraction",
                null,
                null,
                new Dictionary<string, object?>
                {
                    ["bodyCount"] = bodies.Count,
                    ["loop"] = redLightLoop,
                    ["selectedOnly"] = selectedOnly
                });
            // If the app context or the stored settings are missing, default settings are used.
            var redLightCfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(nameof(ConfigParametersSettings))
                              ?? new ConfigParametersSettings();
            if (!normalThreeDMode)
            {
                try
                {
                    // Outside normal 3D the shared service calibration is refreshed from settings
                    // before the outline is sent.
                    Svc.Calibration = redLightCfg.ToCalibrationParams();
                }
                catch
                {
                    // Red-light preview can still use default DA normalization.
                }
            }

            // Only one of these is filled, chosen by the mode; the non-null assertions below rely
            // on that.
            List<Pnt>? outline = null;
            List<LaserTrack>? normalThreeDOutlineTracks = null;
            // Times outline building for the StageCompleted entry on both the error path and the
            // success path.
            var outlineStopwatch = Stopwatch.StartNew();
            try
            {
                if (normalThreeDMode)
                {
                    normalThreeDOutlineTracks = RedLightPreviewHelper.BuildNormalThreeDOutlineTracks(
                        redLightCfg.RedLightStyle, bodies,
                        redLightCfg.RedLightOffsetXMm, redLightCfg.RedLightOffsetYMm,
                        redLightCfg.RedLightScaleX, redLightCfg.RedLightScaleY);
                }
                else
                {
                    outline = RedLightPreviewHelper.BuildOutline(redLightCfg.RedLightStyle, bodies,
                        redLightCfg.RedLightOffsetXMm, redLightCfg.RedLightOffsetYMm,
                        redLightCfg.RedLightScaleX, redLightCfg.RedLightScaleY);
                }
            }
            catch (Exception ex)
            {
                outlineStopwatch.Stop();
                MarkPipelineTimingLog.Write(
                    diagnosticId,
                    "StageCompleted",
                    "RedLight.BuildOutline",
                    outlineStopwatch.ElapsedMilliseconds,
                    status: "Error",
                    exception: ex);
                ShowInfo(string.Format(Tr.T("MW_RedLightStartException"), OperatorErrorText.Format(ex)));
                return;
            }
            outlineStopwatch.Stop();
            // Null Points count as zero. For example, two tracks with one point each sum to 2
            // and pass the check below.
            var outlinePointCount = normalThreeDMode
                ? normalThreeDOutlineTracks!.Sum(static track => track.Points?.Count ?? 0)
                : outline!.Count;
            // The single-polyline path logs a track count of 1.
            MarkPipelineTimingLog.Write(
                diagnosticId,
                "StageCompleted",
                "RedLight.BuildOutline",
                outlineStopwatch.ElapsedMilliseconds,
                outlinePointCount >= 2 ? "Success" : "Empty",
                new Dictionary<string, object?>
                {
                    ["bodyCount"] = bodies.Count,
                    ["outlinePointCount"] = outlinePointCount,
                    ["outlineTrackCount"] = normalThreeDOutlineTracks?.Count ?? 1,
                    ["style"] = redLightCfg.RedLightStyle.ToString()
                });
            // Zero or one point cannot form a guide path, so the preview is refused.
            if (outlinePointCount < 2)
            {
                ShowInfo(Tr.T("MW_RedLightNoOutlineBox"));
                return;
            }

            // The red pointer is a preview-only state and does not mutate bodies.
            // Normal 3D red-pointer shape guides run through the hardware preview of the mode owner.
            if (normalThreeDMode)
            {
                // The speed is clamped to at least 1 mm/s, so a setting of 0 or a negative value
                // becomes 1.
                var redPointerSpeed = Math.Max(1d, redLightCfg.RedLightSpeedMmPerSec);
                foreach (var track in normalThreeDOutlineTracks!)
                {
                    track.MarkSpeed = redPointerSpeed;
                    track.JumpSpeed = redPointerSpeed;
                    // Zero delays, one pass, and no point-cloud, dot or gray-power modes turn
                    // every track into a plain vector outline at the guide speed.
                    track.JumpDelay = track.MarkDelay = track.PolyDelay = track.LaserOnDelay = track.LaserOffDelay = 0;
                    track.Passes = 1;
                    track.IsPointCloud = track.IsDotMode = track.AdjustPowerByGray = false;
                }
                // A single pen group with power set to zero carries every outline track to the
                // hardware preview.
                var normalThreeDGroups = new List<TELVIBEXPenGroup>
                {
                    new TELVIBEXPenGroup
                    {
                        Label = "CC3D XYZ red-pointer outline",
                        PowerPercent = 0,
                        SpeedMmPerS = redPointerSpeed,
                        JumpSpeedMmPerS = redPointerSpeed,
                        FrequencyHz = 20000,
                        PulseWidthUs = 1,
                        ContinuousWave = false,
                        LaserOnDelayUs = 0,
                        EndWaitUs = 0,
                        Tracks = normalThreeDOutlineTracks
                    }
                };
                // If the start fails, the click ends with no completion log; the completion task
                // is read only after a successful start.
                if (!modeOwner!.TryStartNormalThreeDHardwarePreview(
                        normalThreeDTarget,
                        normalThreeDGroups,
                        redLightLoop,
                        out var normalThreeDPreview,
                        null,
                        redLightCfg.BuiltinRedLightMode))
                    return;
                // The task is captured right after the start, so awaiting it follows this preview
                // run.
                var normalThreeDPreviewCompletion = modeOwner.NormalThreeDHardwareRunCompletion;

                ProcessingProgressDialog? normalThreeDDialog = null;
                // The dialog appears only when looping; a one-shot preview just awaits completion.
                // The dialog stops through the mode owner and can also cancel the preview's own
                // token when a preview object was returned.
                if (redLightLoop)
                {
                    normalThreeDDialog = ShowProgressDialog(
                        Tr.T("MW_RedLightGuiding"),
                        () => modeOwner.IsNormalThreeDHardwarePreviewActive,
                        () => _ = modeOwner.TryStopNormalThreeDHardwarePreview(),
                        () => modeOwner.IsNormalThreeDHardwarePreviewActive,
                        true,
                        false,
                        false,
                        () => OnMarkClick(this, null),
                        diagnosticId,
                        null, null, null, null, null, null,
                        false,
                        null, null,
                        normalThreeDPreview is null ? null : new Action(() => normalThreeDPreview.Cancellation.Cancel()));
                }
                // The handler stays suspended until the hardware run finishes; only then does a
                // mark request made from the dialog start marking.
                await normalThreeDPreviewCompletion;
                MarkPipelineTimingLog.Write(
                    diagnosticId,
                    "Completed",
                    "RedLight.CC3DUserFlow",
                    status: "Completed");
                if (normalThreeDDialog?.MarkRequestedByHotkey == true)
                    OnMarkClick(this, null);
                return;
            }

            // The flag is set before Task.Run so a second click during the launch is ignored at
            // the guard above; the finally below clears it even if the launch throws.
            _redLightLaunching = true;
            string? redLightLaunchError = null;
            // StartRedLight runs off the UI thread; Volatile.Write publishes the task to readers
            // on other threads.
            var redLightLaunchTask = Task.Run(() => Svc.StartRedLight(outline!, true, redLightLoop));
            Volatile.Write(ref _redLightLaunchTask, redLightLaunchTask);
            ProcessingProgressDialog? guideDialog = null;
            if (redLightLoop)
            {
                // The dialog stays busy until the launch task completes, and its stop action calls
                // Svc.StopRedLight.
                guideDialog = ShowProgressDialog(
                    Tr.T("MW_RedLightGuiding"),
                    () => !redLightLaunchTask.IsCompleted,
                    () => Svc.StopRedLight(), () => Svc.IsRedLightRunning,
                    true,
                    true,
                    false,
                    () => OnMarkClick(this, null),
                    diagnosticId);
            }
            // The progress dialog observes a single background launch attempt.
            bool redLightStarted;
            try { redLightStarted = await redLightLaunchTask; }
            finally { _redLightLaunching = false; }
            MarkPipelineTimingLog.Write(
                diagnosticId,
                "Completed",
                "RedLight.UserFlow",
                status: redLightStarted ? "Started" : "Failed");
            if (!redLightStarted && !string.IsNullOrEmpty(redLightLaunchError))
                ShowInfo(redLightLaunchError!);
            // A mark requested through the dialog's hotkey starts only after the launch attempt
            // has finished.
            if (guideDialog?.MarkRequestedByHotkey == true)
                OnMarkClick(this, null);
        }

        /// <summary>
        /// Prefers a result from the shared wrapped-mark preparation and otherwise builds pen
        /// groups live from the given bodies. A change of mode owner, tiled output, normal 3D mode,
        /// document, selection flag or key while it waits throws InvalidOperationException with
        /// MW_MarkGeometryChanged.
        /// </summary>
        private async Task<WrappedMarkResult> LoadOrBuildWrappedMarkSnapshotAsync(
            MarkRunContext run,
            MainWindow owner,
            Model document,
            bool selectedOnly,
            List<Body> bodies,
            ConfigParametersSettings config)
        {
            var request = CreateWrappedMarkKey(
                owner, document, selectedOnly, bodies, config);
            var preparation = GetWrappedMarkPreparation(
                request, run.DiagnosticId, userRequested: true);
            // When the preparation task has not already completed successfully, the run is treated
            // as adopting existing work, and the settings are reloaded from storage before the key
            // comparison.
            var adoptedExisting = !preparation.IsCompletedSuccessfully;
            WrappedMarkResult? result = null;
            try
            {
                // WaitAsync lets the run's loop token cancel this wait only; it does not cancel
                // the preparation task itself.
                result = await preparation.WaitAsync(run.LoopCts.Token);
            }
            catch (WrappedMarkGeometrySnapshot.SnapshotException ex)
            {
                MarkPipelineTimingLog.Write(
                    run.DiagnosticId,
                    "StageCompleted",
                    "Mark.Wrapped.TrajectoryCache",
                    status: "SnapshotUnavailable",
                    exception: ex);
                HardwareRuntimeLog.Write("Mark.Wrapped.SnapshotUnavailable", exception: ex);
            }
            catch (OperationCanceledException) when (!run.LoopCts.IsCancellationRequested)
            {
                throw new InvalidOperationException(Tr.T("MW_MarkGeometryChanged"));
            }
            // Catches a cancellation requested after the wait returned or after a snapshot
            // failure, before any other check runs.
            run.LoopCts.Token.ThrowIfCancellationRequested();

            // Reject results built for an older document/selection state.
            if (!ReferenceEquals(owner, ResolveModeOwner())
                || owner.IsTiledOutputActive
                || !owner.IsNormalThreeDMarkModeActive
                || !ReferenceEquals(document, CoreContext.Current?.Document)
                || SelectionProcessing.IsChecked == true != selectedOnly)
            {
                throw new InvalidOperationException(Tr.T("MW_MarkGeometryChanged"));
            }

            if (adoptedExisting)
            {
                // An adopted preparation is compared against the currently stored settings.
                var currentConfig = AppContext.Current?
                    .LoadLocalSettings<ConfigParametersSettings>(nameof(ConfigParametersSettings)) ?? config;
                // When ResolveExternalConfigFile returns null, the loaded settings are used as
                // they are.
                var normalizedConfig = currentConfig.ResolveExternalConfigFile();
                config = normalizedConfig ?? currentConfig;
            }

            // The key is rebuilt from the current bodies, so a selection or document edit during
            // preparation makes Matches fail.
            var currentBodies = selectedOnly ? GetSelectedBodies() : GetAllBodies();
            if (!request.Matches(CreateWrappedMarkKey(
                owner, document, selectedOnly, currentBodies, config)))
            {
                throw new InvalidOperationException(Tr.T("MW_MarkGeometryChanged"));
            }
            if (result is not null)
                return result;

            // The live build uses the bodies passed in and the speed limits stored in the request,
            // with no auto-text or hatch-rotation state.
            var (penGroups, statistics) = BuildPenGroupsWithStatistics(
                bodies,
                request.MaxSpeed,
                request.MinSpeed,
                autoTextState: null,
                autoRotateHatchState: null,
                false,
                run.DiagnosticId,
                "Mark.Wrapped.LiveFallback");
            return new WrappedMarkResult(penGroups, statistics);
        }
    }
}

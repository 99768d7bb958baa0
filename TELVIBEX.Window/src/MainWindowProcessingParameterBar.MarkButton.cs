/*
 * Handles a mark-button press and decides whether it starts, stops, restarts or reroutes a marking
 * run. The press first goes to any preview that is waiting or running, to shortcut handlers, to
 * rotary and 2.5D modes, and to runs already in progress; in those cases the press acts as a stop,
 * cancel or resume. Otherwise the handler takes a token from LaserOperationLaunchGate, resolves
 * the target boards, merges their configs, hands off from the red light, validates the hardware,
 * collects bodies and builds pen groups. It then publishes a MarkRunContext into _activeMarkRun
 * with a compare-exchange and starts RunMarkAsync without awaiting it. The launch token passes
 * into the run context, and the finally block cleans up whatever was never handed over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Laser.Protocol;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar
    {
        /// <summary>
        /// This is an async void handler, so an exception rethrown from the pen-group catch-all
        /// leaves through the dispatcher and is not returned to any caller.
        /// </summary>
        private async void OnMarkClick(object sender, RoutedEventArgs e)
        {
            // Once window close is committed, every press is ignored, before any state is touched.
            if (_windowCloseCommitted)
                return;
            // A restart queued by an earlier press is dropped so that this press alone decides
            // what happens next.
            CancelPendingMarkRestart();
            string markOperationId = MarkPipelineTimingLog.NewOperationId("mark");
            MarkPipelineTimingLog.Write(markOperationId, "ClickEntered", "Mark.UserInteraction");
            // The generation is captured before any await so that AllowsDocumentStart can compare
            // it later and abort the start if a calibration session was opened meanwhile.
            long manualSessionGeneration = ManualCalibrationSessionScope.Generation;
            HardwareRuntimeLog.Write("UI.CC3D.MarkButtonClicked");
            MarkingOperationFeedback.Clear();
            // While the preview-to-mark handoff is waiting, a manual press cancels it, and a
            // hardware-trigger press is swallowed without cancelling.
            if (_cc3dPreviewToMark.IsWaiting)
            {
                if (!_markFromHardwareTrigger)
                    _cc3dPreviewToMark.Cancel();
                return;
            }
            // F2 is passed as though the key had been pressed, so the multi-file and tiled-panel
            // handlers can claim the press before any mark logic runs.
            if (AppCommands.TryHandleMultiFileMarkKey(System.Windows.Input.Key.F2)) return;
            if (ResolveModeOwner()?.TryHandleTiledPanelShortcut(System.Windows.Input.Key.F2) == true) return;
            // Both safety flags are read once, so every later step of this press sees the same
            // modes.
            bool preflightOnly = MarkPipelineTimingLog.IsPreflightOnly;
            bool hardwareDarkRun = MarkPipelineTimingLog.IsHardwareDarkRun;
            // A nonzero value means a red-light stop requested ahead of marking has not settled
            // yet, so further presses are ignored until it clears.
            if (Volatile.Read(ref _redLightStopBeforeMarkPending) != 0)
                return;

            // In rotary mode, manual calibration blocks the press only while no rotary workflow is
            // busy; when one is busy the press is forwarded to it, so it can still be stopped.
            if (IsActiveRotaryAxisMode())
            {
                if (ManualCalibrationSessionScope.IsActive && !AppCommands.IsRotaryWorkflowBusy)
                {
                    RejectMark("正在手动校正，请先完成或关闭校正窗口。");
                    return;
                }
                // Batch inputs are committed only when a workflow is about to start, and a failed
                // commit ends the press.
                if (!AppCommands.IsRotaryWorkflowBusy && !TryCommitRotaryBatchInputs()) return;
                // A hardware trigger never forwards F2 into the rotary workflow.
                if (!_markFromHardwareTrigger)
                    AppCommands.TryHandleRotaryWorkflowKey(System.Windows.Input.Key.F2);
                return;
            }
            // 2.5D mode is handled entirely by its hotkey handler, and its result is ignored here.
            if (IsActive25DMode())
            {
                TryHandleActive25DHotkey(System.Windows.Input.Key.F2);
                return;
            }
            var normalThreeDOwner = ResolveModeOwner();
            bool normalThreeDMarkMode = normalThreeDOwner?.IsNormalThreeDMarkModeActive == true;
            // A running multi-head preview is cancelled, and marking resumes once the preview task
            // ends; that continuation is fire-and-forget.
            if (normalThreeDMarkMode && _cc3dMultiHeadPreviewCancellation != null)
            {
                _cc3dMultiHeadPreviewCancellation.Cancel();
                _ = ResumeMarkAfterMultiHeadPreviewAsync(_cc3dMultiHeadPreviewTask);
                return;
            }
            // The completion task is read right after the stop request, and the mark resumes only
            // once the hardware preview has drained.
            if (normalThreeDMarkMode && normalThreeDOwner!.IsNormalThreeDHardwarePreviewActive)
            {
                normalThreeDOwner.TryStopNormalThreeDHardwarePreview(false);
                var previewDrained = normalThreeDOwner.NormalThreeDHardwareRunCompletion;
                _ = ResumeCc3dMarkAfterPreviewAsync(previewDrained);
                return;
            }
            // While a normal 3D hardware mark is active, a manual press stops it and a
            // hardware-trigger press does nothing.
            if (normalThreeDOwner?.IsNormalThreeDHardwareMarkActive == true)
            {
                if (!_markFromHardwareTrigger)
                    normalThreeDOwner.TryStopNormalThreeDHardwareMark();
                return;
            }

            // If a run exists, a press first tries to queue a restart for after it finishes
            // naturally, and only when that is refused does it request a stop.
            var activeRun = Volatile.Read(ref _activeMarkRun);
            if (activeRun != null)
            {
                if (activeRun.TryQueueRestartAfterNaturalFinishing())
                    return;
                RequestStop(activeRun);
                return;
            }

            // Boards that are still processing with no run context are stopped together rather
            // than started again.
            if (_activeMarkTargets.Any(board => board.Service.IsProcessing))
            {
                MultiBoardMarkCoordinator.StopAll(_activeMarkTargets);
                return;
            }
            if (ManualCalibrationSessionScope.IsActive)
            {
                RejectMark("正在手动校正，请先完成或关闭校正窗口。");
                return;
            }
            // The capability depends on the mode: normal 3D requests controller-bound zero
            // emission, other modes request real board emission. If the gate is held, the
            // rejection names the current operation or falls back to a generic text.
            if (!LaserOperationLaunchGate.TryAcquire(
                Tr.T("MW_OperationF2Marking"),
                normalThreeDMarkMode
                    ? LaserOperationCapability.ControllerBoundZeroEmission
                    : LaserOperationCapability.RealBoardEmission,
                out IDisposable? launchToken))
            {
                RejectMark(Tr.F(
                    "MW_OperationAlreadyRunning",
                    LaserOperationLaunchGate.CurrentOperation ?? Tr.T("MW_AnotherProcessingFlow")));
                return;
            }
            // Holds a run that was published into _activeMarkRun before it was ready, so the
            // finally block can withdraw it if the handoff to RunMarkAsync never happens.
            MarkRunContext? preparing = null;
            try
            {
                // The calibration check is repeated inside the try, so a throw here still reaches
                // the finally block that disposes the launch token.
                ManualCalibrationSessionScope.ThrowIfActive();
                if (TryHandleActive25DHotkey(System.Windows.Input.Key.F2, launchToken))
                    return;
                // Past this point only normal 3D mark mode continues, and every other mode is
                // rejected.
                if (!normalThreeDMarkMode)
                {
                    RejectMark(AxisSettingsText.T("MultiHeadModeEntryUnavailable"));
                    return;
                }
                if (Svc.MarkLoopBusy)
                {
                    RejectMark(Tr.T("MW_WaitForOtherProcessing"));
                    return;
                }
                if (!UserSession.EnsurePermission(UserPermission.Mark, System.Windows.Window.GetWindow(this)))
                    return;

                // configSource is kept apart from masterConfig because it is what gets saved as
                // the active board's profile, while masterConfig may be replaced by an external
                // config file.
                var configSource = AppContext.Current?
                    .LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
                    ?? new ConfigParametersSettings();
                var masterConfig = ConfigParametersSettingsExtensions.ResolveExternalConfigFile(configSource) ?? configSource;
                var layoutSettings = MultiHeadLayoutStore.Load();
                var allBoards = BoardManager.GetMarkTargets();
                IReadOnlyList<LaserBoardConnection> targets;
                // With an enabled layout, the layout must be online and must cover the StableId of
                // every mark target, and then all boards are used.
                if (normalThreeDMarkMode && layoutSettings.Enabled)
                {
                    if (!IsMultiHeadLayoutOnline(layoutSettings)
                        || !MultiHeadLayoutStore.HasEnabledLayoutFor(allBoards.Select(board => board.StableId).ToArray()))
                    {
                        RejectMark(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
                        return;
                    }
                    targets = allBoards;
                }
                else if (normalThreeDMarkMode)
                {
                    // Without a layout, exactly one board is required, and it must be the active
                    // board.
                    if (allBoards.Count > 1)
                    {
                        RejectMark(Tr.T("MW_SelectSingleBoard"));
                        return;
                    }
                    var active = BoardManager.ActiveBoard;
                    if (active == null)
                    {
                        RejectMark(Tr.T("MW_NoBoardConnected"));
                        return;
                    }
                    targets = [active];
                }
                else
                {
                    targets = allBoards;
                }
                // Logs each target's service state in one line so that a later rejection can be
                // matched against hardware status.
                HardwareRuntimeLog.Write("UI.Mark.TargetsResolved", data: new Dictionary<string, object?>
                {
                    ["targetCount"] = targets.Count,
                    ["targets"] = string.Join("; ", targets.Select(board =>
                        $"{board.DisplayName}/{board.Service.GetType().Name}(dump={board.Service.DumpOnly},live={board.Service.IsConnectedLive}," +
                        $"processing={board.Service.IsProcessing},markLoop={board.Service.MarkLoopBusy}," +
                        $"red={board.Service.IsRedLightRunning},test={board.Service.IsTestLaserRunning}," +
                        $"door={board.Service.IsDoorOpen},readyIn={board.Service.IsLaserReadyInputOk}," +
                        $"laserReady={board.Service.IsLaserReady},db25={board.Service.IsDb25StopInterlockLatched})"))
                });
                if (targets.Count == 0)
                {
                    RejectMark(Tr.T("MW_NoBoardConnected"));
                    return;
                }
                // The layout is checked again against the targets actually chosen, not only
                // against the full board list.
                bool multiHeadLayoutOnline = normalThreeDMarkMode && IsMultiHeadLayoutOnline(layoutSettings);
                if (multiHeadLayoutOnline
                    && !MultiHeadLayoutStore.HasEnabledLayoutFor(targets.Select(board => board.StableId).ToArray()))
                {
                    RejectMark(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
                    return;
                }
                Stopwatch? applyBoardTiming = MarkPipelineTimingLog.IsEnabled ? Stopwatch.StartNew() : null;
                var runtimeConfigs = new List<ConfigParametersSettings>(targets.Count);
                // Builds one config per target, in target order; the multi-head session relies on
                // this order when it pairs configs with targets by index.
                foreach (var target in targets)
                {
                    ConfigParametersSettings boardConfig;
                    // The active board uses the master config and has the unresolved configSource
                    // saved as its profile.
                    if (ReferenceEquals(target, BoardManager.ActiveBoard))
                    {
                        boardConfig = masterConfig;
                        BoardConfigProfileStore.Save(target, configSource);
                    }
                    else
                    {
                        // When the multi-head layout is online, other boards must already have a
                        // profile, and a null profile rejects the press with that board's name.
                        // Otherwise a profile is loaded or created from configSource.
                        boardConfig = normalThreeDMarkMode && multiHeadLayoutOnline
                            ? BoardConfigProfileStore.LoadExisting(target)!
                            : BoardConfigProfileStore.LoadOrCreate(target, configSource);
                        if (boardConfig == null)
                        {
                            RejectMark(AxisSettingsText.F("MultiHeadSaveBoardProfile", target.DisplayName));
                            return;
                        }
                        boardConfig = ConfigParametersSettingsExtensions.ResolveExternalConfigFile(boardConfig) ?? boardConfig;
                    }
                    if (!normalThreeDMarkMode)
                        ConfigParametersSettingsExtensions.ApplyToHardwareService(boardConfig, target.Service);
                    runtimeConfigs.Add(boardConfig);
                }
                // Merges the boards to the narrowest common envelope. For example, maximum speeds
                // of 3000 and 2000 with minimums of 10 and 50 give 2000 and 50; each delay takes
                // the largest value; red light is suppressed if any board asks for it.
                if (runtimeConfigs.Count > 1)
                {
                    masterConfig.MaxSpeedMmPerS = runtimeConfigs.Min(config => config.MaxSpeedMmPerS);
                    masterConfig.MinSpeedMmPerS = runtimeConfigs.Max(config => config.MinSpeedMmPerS);
                    masterConfig.StartMarkDelayMs = runtimeConfigs.Max(config => config.StartMarkDelayMs);
                    masterConfig.EndMarkDelayMs = runtimeConfigs.Max(config => config.EndMarkDelayMs);
                    masterConfig.NoRedLightDuringMarking = runtimeConfigs.Any(config => config.NoRedLightDuringMarking);
                    // Bounds that do not overlap, for example maximums of 100 and 150 against a
                    // minimum of 200, leave no usable speed, so the press is rejected.
                    if (masterConfig.MaxSpeedMmPerS < masterConfig.MinSpeedMmPerS)
                    {
                        RejectMark(Tr.T("MW_MultiBoardSpeedRangeConflict"));
                        return;
                    }
                }
                MainWindow.Cc3dMultiHeadSession? normalThreeDMultiHeadSession = null;
                if (normalThreeDMarkMode && multiHeadLayoutOnline)
                {
                    try
                    {
                        // Configs are keyed by StableId ignoring case; two targets whose ids
                        // differ only in case would make ToDictionary throw, and that lands in the
                        // catch below as a rejection.
                        normalThreeDMultiHeadSession = normalThreeDOwner!.CreateMultiHeadCc3dSession(
                            targets,
                            layoutSettings.Layout,
                            targets.Select((target, index) => (target.StableId, runtimeConfigs[index]))
                                .ToDictionary(item => item.StableId, item => item.Item2, StringComparer.OrdinalIgnoreCase));
                    }
                    catch (Exception ex)
                    {
                        RejectMark(OperatorErrorText.Format(ex));
                        return;
                    }
                }
                if (applyBoardTiming != null)
                {
                    applyBoardTiming.Stop();
                    MarkPipelineTimingLog.Write(
                        markOperationId,
                        "StageCompleted",
                        "Mark.ApplyBoardConfiguration",
                        applyBoardTiming.ElapsedMilliseconds,
                        "Success",
                        data: new Dictionary<string, object?> { ["boardCount"] = targets.Count });
                }

                // The pending launch task is read once, so the log entry and the queued mark both
                // refer to the same task.
                var pendingLaunch = Volatile.Read(ref _redLightLaunchTask);
                // While the red light is starting or running on any target, the mark is queued to
                // start after it stops, and this press ends.
                if (_redLightLaunching || targets.Any(board => board.Service.IsRedLightRunning))
                {
                    HardwareRuntimeLog.Write("UI.Mark.WaitingForRedLightHandoff", data: new Dictionary<string, object?>
                    {
                        ["redLightLaunching"] = _redLightLaunching,
                        ["pendingLaunchCompleted"] = pendingLaunch?.IsCompleted ?? true,
                        ["runningTargets"] = string.Join("; ", targets
                            .Where(board => board.Service.IsRedLightRunning)
                            .Select(board => board.DisplayName))
                    });
                    QueueMarkAfterRedLightStops(targets, pendingLaunch);
                    return;
                }
                // Each board's red light is stopped on its own, and exceptions are swallowed so
                // that one failing board does not block the others.
                foreach (var target in targets)
                {
                    try { target.Service.StopRedLightForMarking(); }
                    catch (Exception) { }
                }
                // Validation is skipped in preflight-only mode; otherwise it receives the negation
                // of NoRedLightDuringMarking, and any non-empty diagnostic text rejects the press.
                string? hardwareDiagnostics = preflightOnly
                    ? null
                    : MultiBoardMarkCoordinator.ValidateTargets(targets, !masterConfig.NoRedLightDuringMarking, false);
                if (preflightOnly)
                {
                    MarkPipelineTimingLog.Write(
                        MarkPipelineTimingLog.NewOperationId("mark-preflight"),
                        "SafetyModeActive",
                        "Mark.Preflight",
                        null,
                        "HardwareValidationAndExecutionDisabled");
                }
                else if (!string.IsNullOrEmpty(hardwareDiagnostics))
                {
                    RejectMark(hardwareDiagnostics);
                    return;
                }
                // A dark run in CC3D mode is logged under this press's operation id, and every
                // dark run also gets its own entry under a fresh id.
                if (hardwareDarkRun && normalThreeDMarkMode)
                {
                    MarkPipelineTimingLog.Write(
                        markOperationId,
                        "SafetyModeActive",
                        "Mark.HardwareDarkRun",
                        null,
                        "CC3DExecutorEnforcesDarkRun",
                        data: new Dictionary<string, object?>
                        {
                            ["boardCount"] = targets.Count,
                            ["protocol"] = "CC3D"
                        });
                }
                if (hardwareDarkRun)
                {
                    MarkPipelineTimingLog.Write(
                        MarkPipelineTimingLog.NewOperationId("mark-dark-run"),
                        "SafetyModeActive",
                        "Mark.HardwareDarkRun",
                        null,
                        "RealBoardZeroEmission");
                }

                // When the limit is enabled, reaching the target rejects the press: with a target
                // of 500 and a lifetime count of 500 it is refused. A target of zero or less
                // disables the check.
                if (masterConfig.LimitProcessingByTargetCount)
                {
                    int lifeCount = _settings.LifetimePartCount;
                    int targetCount = ParseInt(TotalCount.Text);
                    if (targetCount > 0 && lifeCount >= targetCount)
                    {
                        RejectMark(Tr.T("MW_TargetCountReached"));
                        return;
                    }
                }

                bool selectedOnly = SelectionProcessing.IsChecked == true;
                Stopwatch? collect = MarkPipelineTimingLog.IsEnabled ? Stopwatch.StartNew() : null;
                // Pending 2.5D object edits are flushed before bodies are collected; a failed
                // flush means the target object no longer exists.
                if (normalThreeDMarkMode && !FlushObject25DBeforeSnapshot())
                {
                    RejectMark(Tr.T("ObjEng_TargetGone"));
                    return;
                }
                var bodies = selectedOnly ? GetSelectedBodies() : GetAllBodies();
                if (collect != null)
                {
                    collect.Stop();
                    MarkPipelineTimingLog.Write(markOperationId, "StageCompleted", "Mark.CollectBodies", collect.ElapsedMilliseconds, "Success",
                        data: new Dictionary<string, object?> { ["bodyCount"] = bodies.Count, ["selectedOnly"] = selectedOnly });
                }
                if (bodies.Count == 0)
                {
                    RejectMark(selectedOnly ? Tr.T("MW_SelectAtLeastOneShape") : Tr.T("MW_DocEmptyNoMark"));
                    return;
                }
                MarkPipelineTimingLog.Write(markOperationId, "ClickAccepted", "Mark.UserInteraction", data: new Dictionary<string, object?>
                {
                    ["bodyCount"] = bodies.Count, ["boardCount"] = targets.Count,
                    ["selectedOnly"] = selectedOnly,
                    ["continuous"] = ContinuousProcessing.IsChecked == true
                });

                var sessionDoc = TELVIBEX.Interaction.InteractiveContext.Current?.Document;
                // A repeat plan is used only for a normal, untiled 3D mark started by hand outside
                // dark-run mode.
                var repeatPlan = normalThreeDMarkMode
                    && normalThreeDOwner?.IsTiledOutputActive != true
                    && !_markFromHardwareTrigger
                    && !hardwareDarkRun
                    ? EngravingRepeatPlan.For(sessionDoc)
                    : null;
                // && binds tighter than ||, so a plan decides alone: a plan with Count 1 is not
                // continuous even if the checkbox is checked, and the checkbox counts only when
                // there is no plan.
                bool continuous = repeatPlan?.Count > 1
                    || repeatPlan == null && ContinuousProcessing.IsChecked == true;
                bool hasTextFamilyMarkables = HasDynamicAutoText(bodies);
                bool hasAutoRotateHatches = HasAutoRotateHatch(bodies);
                // Keep the persisted auto-state for one-shot marks. Text serials
                // and auto-angle hatches must both preserve continuous state.
                bool requiresDynamicPenGrouping = hasTextFamilyMarkables || (hasAutoRotateHatches && continuous);
                List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>? penGroups = null;
                MarkBuildStatistics? markBuildStats = null;
                AutoTextMarkingState? textPreflightState = null;
                AutoRotateHatchMarkingState? hatchPreflightState = null;
                if (!requiresDynamicPenGrouping)
                {
                    try
                    {
                        // The wrapped path publishes the run before the long await, with
                        // IsPreparingGeometry set, so a second press finds it in _activeMarkRun
                        // and can stop it.
                        if (normalThreeDOwner?.IsTiledOutputActive != true && sessionDoc != null
                            && WrappedMarkGeometrySnapshot.CanPrepare(bodies))
                        {
                            var wrappedRun = new MarkRunContext(Interlocked.Increment(ref _nextMarkRunId), targets, markOperationId, launchToken!);
                            wrappedRun.IsPreparingGeometry = true;
                            // The token now belongs to the run, and nulling it keeps the finally
                            // block from disposing it a second time.
                            launchToken = null;
                            // If another run won the race, the new context is disposed and the
                            // existing run is asked to stop, which keeps only one run in the
                            // field.
                            var raced = Interlocked.CompareExchange(ref _activeMarkRun, wrappedRun, null);
                            if (raced != null)
                            {
                                wrappedRun.Dispose();
                                RequestStop(raced);
                                return;
                            }
                            preparing = wrappedRun;
                            RefreshToolbarActionLabels();
                            ActionPresentationChanged?.Invoke();
                            MarkingOperationFeedback.Publish(Tr.T("ReliefProgress_PreparingMark"), showDialogByDefault: false);
                            // The feedback object is captured so that the finally block clears the
                            // feedback only if nothing replaced it during preparation.
                            var feedbackBeforePreflight = MarkingOperationFeedback.Current;
                            Stopwatch? wrappedTiming = Stopwatch.StartNew();
                            try
                            {
                                var wrapped = await LoadOrBuildWrappedMarkSnapshotAsync(
                                    wrappedRun, normalThreeDOwner!, sessionDoc, selectedOnly, bodies, masterConfig);
                                // Returning here leaves preparing set, so the finally block
                                // withdraws and disposes the run.
                                if (!ManualCalibrationSessionScope.AllowsDocumentStart(manualSessionGeneration)) return;
                                penGroups = wrapped.Groups;
                                markBuildStats = wrapped.Statistics;
                                MarkPipelineTimingLog.Write(markOperationId, "StageCompleted", "Mark.BuildPenGroups.Preflight", wrappedTiming.ElapsedMilliseconds,
                                    data: GetPenGroupDiagnostics(markBuildStats, bodies.Count));
                            }
                            catch (OperationCanceledException) when (wrappedRun.LoopCts.IsCancellationRequested)
                            {
                                MarkPipelineTimingLog.Write(markOperationId, "Cancelled", "Mark.Wrapped.Preflight",
                                    data: null);
                                return;
                            }
                            catch (Exception ex)
                            {
                                HardwareRuntimeLog.Write(
                                    "Mark.Wrapped.Preflight",
                                    "Wrapped marking preparation failed.",
                                    exception: ex);
                                RejectMark(OperatorErrorText.Format(ex));
                                return;
                            }
                            finally
                            {
                                if (ReferenceEquals(feedbackBeforePreflight, MarkingOperationFeedback.Current))
                                    MarkingOperationFeedback.Clear();
                            }
                        }
                        else
                        {
                            // Fresh marking states are created for the synchronous build; if a
                            // later step rejects the press, the text state is disposed there.
                            textPreflightState = new AutoTextMarkingState();
                            hatchPreflightState = new AutoRotateHatchMarkingState();
                            var preflightBuild = BuildPenGroupsWithStatistics(
                                    bodies,
                                    masterConfig.MaxSpeedMmPerS,
                                    masterConfig.MinSpeedMmPerS,
                                    textPreflightState,
                                    hatchPreflightState,
                                    prepareAutoText: true,
                                    diagnosticId: markOperationId,
                                    diagnosticStage: "Mark.BuildPenGroups.Preflight");
                            penGroups = preflightBuild.Groups;
                            markBuildStats = preflightBuild.Statistics;
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        textPreflightState?.Dispose();
                        RejectMark(OperatorErrorText.Format(ex));
                        return;
                    }
                    catch
                    {
                        textPreflightState?.Dispose();
                        throw;
                    }
                    // Both branches either assign penGroups or return, so it is non-null here, and
                    // an empty result means nothing can be marked.
                    if (penGroups.Count == 0)
                    {
                        textPreflightState?.Dispose();
                        RejectMark(Tr.T("MW_NoMarkableTracks"));
                        return;
                    }
                    // The out-of-range prompt applies only outside normal 3D mode without an
                    // online layout; if the user declines, the press is logged as rejected.
                    if (!normalThreeDMarkMode && !multiHeadLayoutOnline && CheckPenGroupsOutOfRange(markBuildStats, markOperationId))
                    {
                        textPreflightState?.Dispose();
                        MarkPipelineTimingLog.Write(markOperationId, "Rejected", "Mark.Preflight", null, "OutOfRangeDeclined");
                        return;
                    }
                }

                // Preflight-only mode stops after the groups are built; a run published by the
                // wrapped path is withdrawn by the finally block.
                if (preflightOnly)
                {
                    MarkPipelineTimingLog.Write(markOperationId, "Completed", "Mark.UserFlow", null, "PreflightOnly",
                        GetPenGroupDiagnostics(markBuildStats, bodies.Count));
                    textPreflightState?.Dispose();
                    return;
                }

                // Reuses the run published during wrapped preparation, or creates a new one and
                // publishes it with the same race check.
                var run = preparing ?? new MarkRunContext(Interlocked.Increment(ref _nextMarkRunId), targets, markOperationId, launchToken!);
                if (preparing == null)
                {
                    launchToken = null;
                    var raced = Interlocked.CompareExchange(ref _activeMarkRun, run, null);
                    if (raced != null)
                    {
                        run.Dispose();
                        RequestStop(raced);
                        return;
                    }
                }
                // From here the run counts as marking rather than preparing geometry.
                run.IsPreparingGeometry = false;
                // The progress dialog's lambdas read this field each time they are called, so it
                // must be set before the dialog opens.
                _multiBoardMarkSession = targets.Count > 1;
                // One mark press = one timing-table data set (Start .. Stop),
                // including repeated passes/plans.
                StartMarkTimerSession(continuous);
                _activeMarkTargets = targets;
                // The task is not awaited; RunMarkAsync takes over the run context, and clearing
                // preparing right after keeps the finally block from disposing it.
                Task? markTask = RunMarkAsync(
                    run,
                    bodies,
                    continuous,
                    hasTextFamilyMarkables,
                    hasAutoRotateHatches,
                    multiHeadLayoutOnline ? layoutSettings.Layout.DeepClone() : null,
                    normalThreeDMarkMode,
                    masterConfig,
                    repeatPlan,
                    penGroups,
                    markBuildStats!,
                    sessionDoc,
                    textPreflightState,
                    hatchPreflightState,
                    normalThreeDMultiHeadSession);
                preparing = null;
                // A dialog is shown when it is configured, or for repeat plans, dark runs or tiled
                // output; its stop callback always targets this run.
                if (masterConfig.ShowStartMarkDialog || repeatPlan != null || hardwareDarkRun || (normalThreeDMarkMode && normalThreeDOwner?.IsTiledOutputActive == true))
                {
                    var bodyNames = bodies.Select(body => body.Name).ToArray();
                    bool tiledOutputRun = normalThreeDMarkMode && normalThreeDOwner?.IsTiledOutputActive == true;
                    ShowProgressDialog(
                        Tr.T("MW_Marking"),
                        () => _multiBoardMarkSession
                            ? _activeMarkTargets.Any(board => board.Service.IsProcessing)
                            : Svc.IsProcessing,
                        () => RequestStop(run),
                        () => (_multiBoardMarkSession
                            ? _activeMarkTargets.Any(board => board.Service.IsProcessing)
                            : Svc.IsProcessing) && run.LoopCts.IsCancellationRequested,
                        false,
                        false,
                        true,
                        null,
                        markOperationId,
                        null,
                        null,
                        tiledOutputRun ? () => normalThreeDOwner?.IsTiledOutputActive == true : null,
                        tiledOutputRun ? () => normalThreeDOwner?.IsTiledOutputActive == true : null,
                        null,
                        tiledOutputRun ? () => normalThreeDOwner?.TiledOutputProgressText : null,
                        !hardwareDarkRun,
                        bodyNames,
                        () => _multiBoardMarkSession
                            ? Tr.T("MW_MultiBoardMarkProgress")
                            : null,
                        null);
                }
            }
            finally
            {
                // A run that is still marked as preparing was never handed to RunMarkAsync. It is
                // removed from _activeMarkRun only if it is still the current run, then disposed,
                // and the toolbar is refreshed.
                if (preparing != null)
                {
                    Interlocked.CompareExchange(ref _activeMarkRun, null, preparing);
                    preparing.Dispose();
                    RefreshToolbarActionLabels();
                    ActionPresentationChanged?.Invoke();
                }
                // The token is non-null only if it never passed into a run context, so the gate is
                // released exactly once.
                launchToken?.Dispose();
            }
        }
    }
}

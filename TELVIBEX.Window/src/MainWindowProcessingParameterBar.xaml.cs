/*
 * Keeps the red-light outline checkbox in step with the stored red-light style. It turns hardware
 * start and stop inputs into the same UI actions as the buttons, and times a mark session from
 * rendering ticks. It also routes Escape and the mark hotkey to whichever workflow is busy, and
 * hands a running red light over to marking. Hardware inputs are re-checked on the UI thread
 * through Dispatcher.BeginInvoke, because the conditions can change before the queued work runs.
 * Shared state is read with Volatile or Interlocked where other threads write it: the active run,
 * the red-light handoff flag and the timer fields under _markTimerStateLock. _loadingSettings
 * stops event handlers from saving while the code sets controls itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;
using Microsoft.Win32;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Sets the checkbox while _loadingSettings is true, so OnRedLightShowOutlineToggled
        /// returns at once and does not save or rewrite the style it is only showing. The previous
        /// value is restored instead of false, so a refresh inside a larger settings load keeps
        /// that load's suppression.
        /// </summary>
        private void RefreshRedLightStyle(RedLightStyle style)
        {
            bool prev = _loadingSettings;
            _loadingSettings = true;
            try
            {
                RedLightShowOutline.IsChecked = (style == RedLightStyle.BoundingBox);
            }
            finally
            {
                _loadingSettings = prev;
            }
        }

        /// <summary>
        /// Checked maps to BoundingBox and unchecked to Contour. Programmatic changes are skipped
        /// by the _loadingSettings guard.
        /// </summary>
        private void OnRedLightShowOutlineToggled(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings) return;
            SaveSettings();
            WriteStyleToCfg((RedLightShowOutline.IsChecked == true)
                ? RedLightStyle.BoundingBox
                : RedLightStyle.Contour);
        }

        /// <summary>
        /// Three states: null when there is no context, no stored settings or any exception; true
        /// only for BoundingBox; false for any other style.
        /// </summary>
        private static bool? TryReadStyleFromCfg()
        {
            try
            {
                var cfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
                return cfg == null ? null : (bool?)(cfg.RedLightStyle == RedLightStyle.BoundingBox);
            }
            catch { return null; }
        }

        /// <summary>
        /// Persists the red-light style to the application settings and, when a board
        /// is active, to that board's configuration profile.
        /// </summary>
        private static void WriteStyleToCfg(RedLightStyle style)
        {
            try
            {
                var board = LaserHardwareServiceFactory.BoardManager.ActiveBoard;

                // With no stored settings, a default object is used and saved. Each store is
                // written only when its value differs, so toggling to the same style writes
                // nothing.
                var appCfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
                    "ConfigParametersSettings") ?? new ConfigParametersSettings();
                if (appCfg.RedLightStyle != style)
                {
                    appCfg.RedLightStyle = style;
                    AppContext.Current?.SaveLocalSettings("ConfigParametersSettings", appCfg);
                }

                if (board != null)
                {
                    // The board profile is created from the application settings when it does not
                    // exist yet. Errors in either store are swallowed below, so a toggle never
                    // throws out of the UI handler.
                    var boardCfg = BoardConfigProfileStore.LoadOrCreate(board, appCfg);
                    if (boardCfg.RedLightStyle != style)
                    {
                        boardCfg.RedLightStyle = style;
                        BoardConfigProfileStore.Save(board, boardCfg);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void OnRedLightContinuousToggled(object sender, RoutedEventArgs e)
        {
            // Ignored during settings loads and batch context switches, so those programmatic
            // checkbox changes are not recorded as a user choice. The flag on the next lines marks
            // an explicit choice.
            if (_loadingSettings || _changingBatchContext) return;
            _settings.RedLightContinuous = RedLightContinuous.IsChecked == true;
            _settings.HasChosenRedLightContinuous = true;
            // Without a batch, the global settings hold the choice; with a batch, the batch's
            // footer settings hold it.
            if (_batchModel == null)
                SaveSettings();
            else
                PersistFooterSettings(true);
        }

        // ─── 외부(하드웨어 입력) 마킹/Red Light 시작 핸들러 ───
        // 하드웨어 입력을 받아 각각 OnMarkClick / OnRedLightClick 과 동일 경로로 실행한다.
        private void OnExternalStartMark()
        {
            // The generation is captured before queuing, so a calibration session that starts
            // after the input but before the dispatcher runs still blocks the start in
            // AllowsDocumentStart.
            var calibrationGeneration = ManualCalibrationSessionScope.Generation;
            if (ManualCalibrationSessionScope.IsActive)
                return;
            // 하드웨어 다크런 중에는 시작마킹 입력을 무시한다.
            if (MarkPipelineTimingLog.IsHardwareDarkRun) return;
            try
            {
                // The work is queued to the UI thread, and every check after this point is
                // re-evaluated there.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ManualCalibrationSessionScope.AllowsDocumentStart(calibrationGeneration))
                        return;
                    if (!UserSession.EnsurePermission(UserPermission.Marking, System.Windows.Window.GetWindow(this)))
                        return;
                    // The multi-file marker may claim the trigger. If it does, the normal mark
                    // path is not run.
                    if (MultiFileMarkManager.TryHandleExternalStartMark(System.Windows.Window.GetWindow(this)))
                        return;
                    var modeOwner = ResolveModeOwner();
                    if (modeOwner?.IsNormalThreeDHardwareMarkActive == true)
                        return;
                    // A trigger arriving while processing, a run or a red light is active is
                    // dropped, not queued.
                    if (Svc.IsProcessing || Volatile.Read(ref _activeMarkRun) != null || Svc.IsRedLightRunning)
                        return;
                    // The flag is true only for the duration of OnMarkClick, so that call can tell
                    // it came from hardware. The finally block clears it even if the click throws.
                    _markFromHardwareTrigger = true;
                    try { OnMarkClick(this, null); }
                    finally { _markFromHardwareTrigger = false; }
                });
            }
            catch { }
        }

        private void OnExternalStartRedLight()
        {
            // Uses the same generation capture and dark-run gate as the external mark start, for
            // the same reasons.
            var calibrationGeneration = ManualCalibrationSessionScope.Generation;
            if (ManualCalibrationSessionScope.IsActive)
                return;
            if (MarkPipelineTimingLog.IsHardwareDarkRun) return;
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ManualCalibrationSessionScope.AllowsDocumentStart(calibrationGeneration))
                        return;
                    // Each mode decides differently. 2.5D starts only when its red-light toggle
                    // exists. Normal 3D starts when no hardware preview is running yet; the red-light
                    // click then starts the preview. Otherwise the start needs no processing, no
                    // active run and no pending red-light handoff.
                    bool shouldStart = IsActive25DMode()
                        ? ResolveModeOwner()?.Docking?.HasThreeDModeRedLightToggle == true
                        : IsActiveNormalThreeDMode()
                            ? ResolveModeOwner()?.IsNormalThreeDHardwarePreviewActive == false
                            : !Svc.IsProcessing && _activeMarkRun == null &&
                              Volatile.Read(ref _redLightStopBeforeMarkPending) == 0;
                    if (!shouldStart)
                        return;
                    // Permission is checked only after the mode decision, so a refused start never
                    // prompts the user.
                    if (!UserSession.EnsurePermission(UserPermission.Marking, System.Windows.Window.GetWindow(this)))
                        return;
                    OnRedLightClick(this, null);
                });
            }
            catch { }
        }

        /// <summary>
        /// HID stop input: stops whichever red light or hardware preview is active.
        /// </summary>
        private void OnExternalStopRedLight()
        {
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // In 2.5D mode, any pending red-light-to-mark handoff is cancelled before the
                    // red light is stopped, so marking does not begin after the stop.
                    if (IsActive25DMode())
                    {
                        ReliefMarkPanelViewModel.Shared.CancelRedLightMarkHandoff();
                        ResolveModeOwner()?.Docking?.TryStopThreeDModeRedLight();
                        return;
                    }
                    // An active normal-3D hardware preview is stopped without recentering the
                    // preview (false), whichever mode is shown.
                    if (ResolveModeOwner()?.IsNormalThreeDHardwarePreviewActive == true)
                    {
                        ResolveModeOwner()?.TryStopNormalThreeDHardwarePreview(false);
                        return;
                    }
                    if (IsActive25DMode())
                    {
                        ResolveModeOwner()?.Docking?.TryStopThreeDModeRedLight();
                        return;
                    }
                    // In normal 3D mode, the stop request goes to the hardware preview even when
                    // the preview does not report itself as active.
                    if (IsActiveNormalThreeDMode())
                    {
                        ResolveModeOwner()?.TryStopNormalThreeDHardwarePreview(false);
                        return;
                    }
                    // While a launch is still in progress, the stop waits for the launch task on a
                    // pool thread before stopping. Stopping right away could be overtaken by the
                    // start that follows. Launch failures are ignored so the stop still runs.
                    if (_redLightLaunching)
                    {
                        var launch = Volatile.Read(ref _redLightLaunchTask);
                        Task.Run(async () =>
                        {
                            try { if (launch != null) await launch.ConfigureAwait(false); }
                            catch { }
                            try { Svc.StopRedLight(); } catch { }
                        });
                        return;
                    }
                    if (Svc.IsRedLightRunning)
                        Svc.StopRedLight();
                });
            }
            catch { }
        }

        /// <summary>
        /// A null list counts as empty. Each board is stopped separately and its failure is
        /// ignored, so one faulty board does not leave the others lit. The active target list is
        /// cleared either way.
        /// </summary>
        private void StopMultiHeadRedLight(IReadOnlyList<LaserBoardConnection> targets, bool forMarking = false)
        {
            foreach (var board in targets ?? Array.Empty<LaserBoardConnection>())
            {
                try
                {
                    if (forMarking)
                        board.Service.StopRedLightForMarking();
                    else
                        board.Service.StopRedLight();
                }
                catch { }
            }
            _activeRedLightTargets = Array.Empty<LaserBoardConnection>();
        }

        // ─── Mark elapsed timer ───
        // Elapsed time is sampled from CompositionTarget.Rendering on the UI thread.
        private void StartMarkTimerSession(bool continuous)
        {
            // Everything is reset under the lock so completion and start callbacks from other
            // threads see one consistent session. A reported-ticks value of -1 means the device
            // has not reported a time yet. The session id advances on every start and stop.
            lock (_markTimerStateLock)
            {
                _markExecutionClock.Reset();
                Interlocked.Exchange(ref _markExecutionReportedTicks, -1);
                _markExecutionRunning = false;
                _markTimerConfirmedPaused = false;
                _markTimerContinuousSession = continuous;
                _markTimerSessionActive = true;
                _markTimerSessionId++;
            }
            CurrentMarkTime.Text = "00:00:00.000";
            // Removing the handler before adding it keeps repeated starts from subscribing
            // OnRenderTick twice.
            CompositionTarget.Rendering -= OnRenderTick;
            CompositionTarget.Rendering += OnRenderTick;
        }

        private void StopMarkTimerSession()
        {
            TimeSpan elapsed;
            lock (_markTimerStateLock)
            {
                // Does nothing when no session is active, so a second stop leaves the shown time
                // unchanged.
                if (!_markTimerSessionActive)
                    return;
                _markExecutionClock.Stop();
                long reportedTicks = Interlocked.Read(ref _markExecutionReportedTicks);
                // For example, a single run where the device reported 12.5 s shows 00:00:12.500
                // from the device. Continuous sessions, multi-board sessions and runs with no
                // report (-1) show the stopwatch time instead.
                elapsed = reportedTicks >= 0 && !_markTimerContinuousSession && !_multiBoardMarkSession
                    ? TimeSpan.FromTicks(reportedTicks)
                    : _markExecutionClock.Elapsed;
                _markExecutionRunning = false;
                _markTimerConfirmedPaused = false;
                _markTimerContinuousSession = false;
                _markTimerSessionActive = false;
                _markTimerSessionId++;
            }
            CompositionTarget.Rendering -= OnRenderTick;
            CurrentMarkTime.Text = FormatElapsed(elapsed);
        }

        /// <summary>
        /// The backend (or the run itself, for backends without a reliable signal) reports that
        /// motion began. The clock starts with the first start of the session; later rounds of the
        /// same session keep it running, so one press is one timed span.
        /// </summary>
        private void OnMarkExecutionStarted()
        {
            lock (_markTimerStateLock)
            {
                // Repeated start reports within one round are ignored. The clock is restarted only
                // when it is not already running, so later rounds extend the same span.
                if (!_markTimerSessionActive || _markExecutionRunning)
                    return;
                if (!_markExecutionClock.IsRunning)
                    _markExecutionClock.Restart(_markTimerConfirmedPaused);
                _markExecutionRunning = true;
            }
        }

        /// <summary>The device's own time of the run; StopMarkTimerSession shows it for single runs.</summary>
        private void OnMarkExecutionCompleted(TimeSpan elapsed)
            => Interlocked.Exchange(ref _markExecutionReportedTicks, elapsed.Ticks);

        /// <summary>Point mode follows the pen that a group of bodies marks with.</summary>
        private static bool IsPointModePenGroup(IGrouping<int, Body> group, PenConfigCollection? pens)
            => pens?.GetPen(group.Key)?.VectorPointMode == true;

        /// <summary>The failed boards of a multi-board dispatch, one line each under the generic message.</summary>
        private static string FormatMultiBoardFailure(MultiBoardMarkResult result)
            => string.Join("\n", result.Items.Where(item => !item.Success)
                .Select(item => $"{item.Board.DisplayName}: {item.Error}")
                .Prepend(Tr.T("MW_MultiBoardMarkFailed")));

        /// <summary>
        /// Runs once per rendered frame while subscribed. The label updates only while execution is
        /// running, so before motion starts it keeps its reset text.
        /// </summary>
        private void OnRenderTick(object sender, EventArgs e)
        {
            if (_markExecutionRunning)
                CurrentMarkTime.Text = FormatElapsed(_markExecutionClock.Elapsed);
            // Continuous-count progress is applied here, on the UI thread, where the counters and
            // text blocks can be touched.
            if (_ccActive)
                DrainContinuousCount();
        }

        /// <summary>
        /// Negative values show as zero. Hours come from TotalHours, so long runs are not wrapped
        /// at a day: 26 h 3 min 4.005 s becomes 26:03:04.005.
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;
            int hours = (int)elapsed.TotalHours;
            return $"{hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}.{elapsed.Milliseconds:D3}";
        }

        /// <summary>
        /// The completion is recorded first, so the label shows the count after this completion.
        /// The count is then persisted with false.
        /// </summary>
        private void UpdateBatchCount(int completedParts, long completedPasses)
        {
            _settings.RecordCompletion(completedParts, completedPasses);
            PartCount.Text = _settings.DisplayedPartCount.ToString();
            PersistCount(false);
        }

        /// <summary>
        /// Resets the count and label but does not persist. OnResetCountClick persists afterwards.
        /// </summary>
        private void ResetBatchCount()
        {
            _settings.ResetBatchCount();
            PartCount.Text = "0";
        }

        private void DrainContinuousCount()
        {
            // Progress holds cumulative totals for the session, and only the part not yet applied
            // is counted. For example, with 5 copies applied and 8 reported, 3 are added to
            // lifetime stats and the batch shows base + 8.
            var progress = Volatile.Read(ref _ccPendingProgress);
            if (progress == null)
                return;
            long copies = progress.Copies;
            long newCopies = copies - _ccAppliedCopies;
            // When no new copy has arrived, nothing changes; any pass progress waits until the
            // next copy is applied.
            if (newCopies <= 0)
                return;
            _ccAppliedCopies = copies;
            // The pending time is taken and zeroed in one step, so time accumulated by another
            // thread is counted once.
            long pendingTimeMs = Interlocked.Exchange(ref _ccPendingTimeMs, 0);
            int completedParts = _ccSessionBaseLifetime + (int)copies;
            _lifetimeStats.TotalProcessedPartCount += newCopies;
            _lifetimeStats.TotalProcessingTimeMs += pendingTimeMs;
            long newPasses = progress.Passes - _ccAppliedPasses;
            _ccAppliedPasses = progress.Passes;
            UpdateBatchCount(completedParts, newPasses);
        }

        internal bool TryStopMarkFromEscape(bool centerPreviewOnEscape = true)
        {
            // Pending restarts and any wait for a 3D preview to turn into a mark are cancelled
            // first. Whether either was pending carries into the later returns as 'handled'.
            bool handled = CancelPendingMarkRestart(true);
            handled |= _cc3dPreviewToMark.Cancel();
            if (AppCommands.TryHandleMultiFileMarkKey(Key.Escape))
                return true;
            MainWindow owner = ResolveModeOwner();
            // The tiled-panel result is OR-ed with 'handled', so a cancelled restart still counts
            // even when the panel does not take the key.
            if (owner?.IsTiledPanelOwnerActive == true)
                return (owner.IsTiledPanelMainActionBusy && owner.TryHandleTiledPanelShortcut(Key.Escape)) | handled;
            if (IsActive25DMode())
                return TryHandleActive25DHotkey(Key.Escape, null, centerPreviewOnEscape);
            if (IsActiveRotaryAxisMode())
                return AppCommands.TryHandleRotaryWorkflowKey(Key.Escape);
            // A multi-head 3D preview is cancelled before the normal-3D hardware preview and the
            // active run are checked.
            if (_cc3dMultiHeadPreviewCancellation != null)
            {
                _cc3dMultiHeadPreviewCancellation.Cancel();
                return true;
            }
            if (owner?.IsNormalThreeDHardwarePreviewActive == true &&
                owner.TryStopNormalThreeDHardwarePreview(centerPreviewOnEscape))
            {
                return true;
            }
            // With no active run, the result is only whether something earlier was cancelled.
            // Otherwise the run is stopped and returned to origin.
            var run = Volatile.Read(ref _activeMarkRun);
            if (run == null)
                return handled;
            RequestStop(run, true);
            return true;
        }

        internal static bool TryStopLoadedMarkFromEscape()
        {
            // Static entry point; returns false when no instance is loaded.
            return Volatile.Read(ref _loadedInstance)?.TryStopMarkFromEscape(true) ?? false;
        }

        private void RequestStop(MarkRunContext run, bool returnOrigin = false)
        {
            // Acts only on the current run, and TryBeginStopDispatch allows a single stop per run,
            // so repeated Escape presses do not send duplicate stops.
            if (run == null || !ReferenceEquals(Volatile.Read(ref _activeMarkRun), run))
                return;
            if (!run.TryBeginStopDispatch(returnOrigin))
                return;
            Task normalThreeDStop = null;
            try
            {
                // The loop token is cancelled first so no new round starts while the hardware stop
                // is in progress.
                try { run.LoopCts.Cancel(); }
                catch (Exception) { }
                // A run still preparing geometry has sent nothing to hardware, so only its
                // preparation is invalidated.
                if (run.IsPreparingGeometry)
                {
                    InvalidateWrappedMarkPreparation();
                    return;
                }
                try
                {
                    normalThreeDStop = ResolveModeOwner()?.StopNormalThreeDProcessingMarkAsync();
                }
                catch (Exception ex)
                {
                    run.RecordStopFailure(ex);
                }
                // Multi-board runs are stopped through their targets, not the single service.
                if (run.Targets.Count > 0)
                {
                    MultiBoardMarkCoordinator.StopAll(run.Targets);
                    return;
                }
                try { Svc.StopProcessing(); }
                catch (Exception) { }
            }
            finally
            {
                // Runs on every path after TryBeginStopDispatch, including the early returns. It
                // receives the normal-3D stop task, which may be null.
                run.FinishStopDispatchAsync(normalThreeDStop);
            }
        }

        private void QueueMarkAfterRedLightStops(IReadOnlyList<LaserBoardConnection> targets, Task pendingLaunch = null)
        {
            // Only one handoff can be pending; later calls return while the flag is 1.
            if (Interlocked.CompareExchange(ref _redLightStopBeforeMarkPending, 1, 0) != 0)
                return;
            Task.Run(async () =>
            {
                bool allStopped = false;
                string transitionError = null;
                Exception transitionFailure = null;
                try
                {
                    if (pendingLaunch != null)
                    {
                        try { await pendingLaunch.ConfigureAwait(false); }
                        catch { }
                    }
                    // Each board is told to stop for marking, then polled every 25 ms for up to 8
                    // s. With an empty target list, All is true and marking proceeds.
                    foreach (var board in targets)
                    {
                        try { board.Service.StopRedLightForMarking(); }
                        catch (Exception) { }
                    }
                    var deadline = DateTime.UtcNow.AddSeconds(8);
                    while (DateTime.UtcNow < deadline && targets.Any(board => board.Service.IsRedLightRunning))
                        await Task.Delay(25).ConfigureAwait(false);
                    allStopped = targets.All(board => !board.Service.IsRedLightRunning);
                }
                catch (Exception ex)
                {
                    transitionFailure = ex;
                    transitionError = OperatorErrorText.Format(ex, null);
                }
                try
                {
                    HardwareRuntimeLog.Write("UI.Mark.RedLightHandoffResult", transitionFailure?.ToString() ?? transitionError,
                        new Dictionary<string, object>
                        {
                            ["allStopped"] = allStopped,
                            ["pendingLaunchObserved"] = pendingLaunch != null,
                            ["targetsStillRunning"] = string.Join("; ", targets
                                .Where(board => board.Service.IsRedLightRunning)
                                .Select(board => board.DisplayName)),
                        }, null);
                }
                catch { }
                try
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Clearing the flag here lets another path that already cleared it cancel
                        // the handoff. In that case the mark is abandoned.
                        if (Interlocked.Exchange(ref _redLightStopBeforeMarkPending, 0) == 0)
                            return;
                        if (!allStopped)
                        {
                            RejectMark(string.IsNullOrWhiteSpace(transitionError)
                                ? Tr.T("MW_StopRedLightReconnect")
                                : Tr.F("MW_StopRedLightFailed", transitionError));
                            return;
                        }
                        OnMarkClick(this, null);
                    });
                }
                catch
                {
                    // If queuing to the dispatcher fails, the flag is released so later marks are
                    // not blocked forever.
                    Interlocked.Exchange(ref _redLightStopBeforeMarkPending, 0);
                }
            });
        }

        private void OnMarkHotkey()
        {
            MainWindow owner = ResolveModeOwner();
            var run = Volatile.Read(ref _activeMarkRun);
            // The key stops things when any workflow is busy: a rotary workflow, a waiting
            // preview-to-mark, a tiled panel, multi-file marking, 2.5D marking, preview or
            // handoff, or a normal-3D mark or stop.
            bool stopRequest =
                (IsActiveRotaryAxisMode() && AppCommands.IsRotaryWorkflowBusy) ||
                _cc3dPreviewToMark.IsWaiting ||
                owner?.IsTiledPanelMainActionBusy == true ||
                (AppCommands.ActiveMultiFileMarkPanel?.HasActiveOperation ?? false) ||
                (IsActive25DMode() &&
                    (ReliefMarkPanelViewModel.Shared.IsMarking ||
                     ReliefMarkPanelViewModel.Shared.IsRedLightPreviewing ||
                     ReliefMarkPanelViewModel.Shared.IsRedLightMarkHandoffPending)) ||
                (IsActiveNormalThreeDMode() &&
                    (owner?.IsNormalThreeDHardwareMarkActive == true ||
                     (run?.IsStopOrStoppingForHotkey ?? false)));
            if (!stopRequest)
            {
                // Only start presses are rate-limited. The timestamp is replaced even when a press
                // is ignored, so a held key keeps being suppressed. A previous value of 0 means
                // the first press.
                long now = Environment.TickCount64;
                long previous = Interlocked.Exchange(ref _lastF2HotkeyTick, now);
                if (previous != 0 && now - previous < F2HotkeyRepeatGuardMs)
                    return;
            }
            // In the plain mode, a start is dropped while a run, a handoff or any board is
            // processing.
            if (!stopRequest && !IsActive25DMode() && !IsActiveNormalThreeDMode())
            {
                if (Volatile.Read(ref _activeMarkRun) != null ||
                    Volatile.Read(ref _redLightStopBeforeMarkPending) != 0 ||
                    _activeMarkTargets.Any(board => board.Service.IsProcessing) ||
                    Svc.IsProcessing)
                {
                    return;
                }
            }
            // The dispatcher receives three actions: commit the focused edit, start the mark, or
            // reject on an invalid number.
            MachiningShortcutRouting.DispatchMarkHotkey(
                stopRequest,
                () => TryCommitBatchHotkeyEdit(MarkHotkeyFocusResolver.Invoke()),
                () => OnMarkClick(this, null),
                () => RejectMark(Tr.T("Other_InvalidNumber")));
        }

        internal static bool TryCommitPendingMarkEdit(DependencyObject focusedElement)
        {
            // Returns whether the focused edit can be taken as committed. Elements that are not
            // text boxes, toolbar editors and automatic optical drafts count as committed.
            if (focusedElement is TransformToolbarValueEditBox)
                return true;
            if (focusedElement is ValueEditBox valueEditBox)
                return valueEditBox.TryCommitPendingText();
            if (focusedElement is not TextBox textBox)
                return true;
            var machiningControl = PresentationHelper.FindVisualParent<ThreeDMachiningControl>(textBox) ??
                PresentationHelper.FindLogicalParent<ThreeDMachiningControl>(textBox);
            if (machiningControl != null && machiningControl.IsAutomaticOpticalDraft(textBox))
                return true;
            var binding = textBox.GetBindingExpression(TextBox.TextProperty);
            var mode = binding?.ParentBinding?.Mode;
            // Only bindings that write back are pushed. For TextBox.Text, Default means TwoWay.
            if (mode is BindingMode.TwoWay or BindingMode.OneWayToSource or BindingMode.Default)
                binding.UpdateSource();
            // Any binding or validation error makes the commit fail, so the mark is rejected
            // instead of using a stale value.
            return (binding == null || !binding.HasError) && !Validation.GetHasError(textBox);
        }

        private void OnResetCountClick(object sender, RoutedEventArgs e)
        {
            // A mode with its own batch count resets that count instead. Otherwise the shared
            // count is reset and persisted with true.
            if (TryResetModeBatchCount())
                return;
            ResetBatchCount();
            PersistCount(true);
        }
    }
}

/*
 * Connects the processing parameter bar to its window, board manager, laser state and the shared
 * 2.5D model while it is loaded, and disconnects it when it is unloaded. It also recomputes the
 * labels, visibility and enabled state of the shared bottom buttons for whichever machining mode
 * is active. Subscriptions remove the handler before adding it, so a repeated Loaded never
 * attaches a handler twice. RefreshMarkingMode is the central recompute; owner-window events and
 * 2.5D property changes trigger it, and it ends by applying button availability and queueing one
 * coalesced layout pass. The F1 hotkey goes to the 2.5D route first and falls back to the shared
 * handler only when 2.5D is inactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar
    {
        /// <summary>
        /// Loaded can be raised more than once for the same bar, so every hookup below removes the
        /// handler before adding it, and one-time work is guarded by flags.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Registers this bar as the loaded instance; OnUnloaded clears the field only if it
            // still points here.
            Interlocked.Exchange(ref _loadedInstance, this);

            // 订阅工序操作反馈，让三个底部按钮即时反映操作结果
            TELVIBEX.Common.MarkingOperationFeedback.Changed -= RefreshOperationFeedback;
            TELVIBEX.Common.MarkingOperationFeedback.Changed += RefreshOperationFeedback;
            // Applies the current feedback state at once instead of waiting for the first Changed
            // event.
            RefreshOperationFeedback();

            RedLightButton.Click -= OnRedLightClick;
            RedLightButton.Click += OnRedLightClick;
            // The trajectory preview button may be null, so it is null-checked here, on unload and
            // in ApplyModeActionAvailability.
            if (NormalThreeDTrajectoryPreviewButton is not null)
            {
                NormalThreeDTrajectoryPreviewButton.Click -= OnNormalThreeDTrajectoryPreviewClick;
                NormalThreeDTrajectoryPreviewButton.Click += OnNormalThreeDTrajectoryPreviewClick;
            }
            Preview25DButton.Click -= On25DPreviewClick;
            Preview25DButton.Click += On25DPreviewClick;
            MarkButton.Click -= OnMarkClick;
            MarkButton.Click += OnMarkClick;
            ResetCountButton.Click -= OnResetCountClick;
            ResetCountButton.Click += OnResetCountClick;
            ModeParametersButton.Click -= OnModeParametersClick;
            ModeParametersButton.Click += OnModeParametersClick;
            PowerSwitchButton.Click -= OnPowerSwitchClick;
            PowerSwitchButton.Click += OnPowerSwitchClick;
            ProcessingOptionsOverflowButton.Click -= OnProcessingOptionsOverflowClick;
            ProcessingOptionsOverflowButton.Click += OnProcessingOptionsOverflowClick;
            // Three size sources share one handler; QueueProcessingOptionsLayoutUpdate merges
            // their bursts into a single deferred layout pass.
            ProcessingOptionsHost.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            ProcessingOptionsHost.SizeChanged += OnProcessingOptionsHostSizeChanged;
            DpiStableContent.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            DpiStableContent.SizeChanged += OnProcessingOptionsHostSizeChanged;
            LaserStatusPanel.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            LaserStatusPanel.SizeChanged += OnProcessingOptionsHostSizeChanged;
            LaserSettingsButton.Click -= OnLaserSettingsClick;
            LaserSettingsButton.Click += OnLaserSettingsClick;
            BoardManager.BoardsChanged -= OnBoardsChanged;
            BoardManager.BoardsChanged += OnBoardsChanged;
            BoardManager.ActiveBoardChanged -= OnActiveBoardChanged;
            BoardManager.ActiveBoardChanged += OnActiveBoardChanged;
            BoardManager.MarkTargetsChanged -= OnMarkTargetsChanged;
            BoardManager.MarkTargetsChanged += OnMarkTargetsChanged;
            BoardManager.BoardDisconnected -= OnBoardDisconnected;
            BoardManager.BoardDisconnected += OnBoardDisconnected;
            // Brings the board selection UI and the active board's profile up to date before any
            // board event arrives.
            UpdateBoardSelectionUi();
            ActivateBoardProfile(BoardManager.ActiveBoard, false);

            LaserDeviceState.Changed -= OnLaserStateChangedBar;
            LaserDeviceState.Changed += OnLaserStateChangedBar;

            // 源生 3D 面板位于可排序 dock 中，不能假设它们共享主窗口的 DataContext，
            // 因而 2.5D 状态刷新必须订阅解耦共享模型。
            TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared.PropertyChanged
                -= On25DProcessingStateChanged;
            TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared.PropertyChanged
                += On25DProcessingStateChanged;
            _RefreshLaserTypeText();
            TotalCount.TextChanged -= OnSettingsChanged;
            TotalCount.TextChanged += OnSettingsChanged;
            RedLightShowOutline.Checked -= OnRedLightShowOutlineToggled;
            RedLightShowOutline.Unchecked -= OnRedLightShowOutlineToggled;
            RedLightShowOutline.Checked += OnRedLightShowOutlineToggled;
            RedLightShowOutline.Unchecked += OnRedLightShowOutlineToggled;
            RedLightContinuous.Checked -= OnRedLightContinuousToggled;
            RedLightContinuous.Unchecked -= OnRedLightContinuousToggled;
            RedLightContinuous.Checked += OnRedLightContinuousToggled;
            RedLightContinuous.Unchecked += OnRedLightContinuousToggled;
            // Reading persisted settings is best effort: any exception leaves the value null, and
            // the steps below receive that null.
            ConfigParametersSettings? persistedLaserSettings = null;
            try { persistedLaserSettings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings"); }
            catch { }

            // Settings are loaded into the controls only on the first Loaded, so a later reload of
            // the bar does not overwrite them from storage.
            if (!_settingsLoaded)
            {
                LoadSettings(persistedLaserSettings);
                _settingsLoaded = true;
            }
            // Power switch visibility and the ready indicator are refreshed on every load with the
            // same settings object, which may be null.
            RefreshPowerSwitchVisibility(persistedLaserSettings);
            RefreshLaserReadyIndicator(persistedLaserSettings);
            QueueProcessingOptionsLayoutUpdate();

            // 订阅硬件服务事件
            SubscribeHardwareService(Svc);

            // F1/F2 热键
            var win = System.Windows.Window.GetWindow(this);
            // The F1/F2 bindings are created once per load cycle; if no window is found yet, no
            // hotkeys are registered until a later Loaded.
            if (win is not null && _f1Binding is null)
            {
                _f1Binding = new KeyBinding(new RelayCommand(OnRedLightHotkey), new KeyGesture(Key.F1));
                _f2Binding = new KeyBinding(new RelayCommand(OnMarkHotkey), new KeyGesture(Key.F2));
                win.InputBindings.Add(_f1Binding);
                win.InputBindings.Add(_f2Binding);
            }

            // Attaching the mode owner ends in RefreshMarkingMode, so it runs after the
            // subscriptions the refresh depends on.
            AttachModeOwner();

            StartF2Preparation();
        }

        /// <summary>
        /// Reverses OnLoaded and winds down running work: pending F2 preparation and mark restarts
        /// stop first, then handlers are removed, then hardware activity is stopped.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopF2Preparation();
            CancelPendingMarkRestart(invalidateRunning: true);
            _cc3dPreviewToMark.Cancel();   // 等待期间被移除 → 不悬空
            // CompareExchange clears the shared field only if it still holds this bar, so a newer
            // instance that has already loaded stays registered.
            Interlocked.CompareExchange(ref _loadedInstance, null, this);
            SetRotaryBatchContext(null, false);
            DetachModeOwner();

            TELVIBEX.Common.MarkingOperationFeedback.Changed -= RefreshOperationFeedback;

            RedLightButton.Click -= OnRedLightClick;
            if (NormalThreeDTrajectoryPreviewButton is not null)
                NormalThreeDTrajectoryPreviewButton.Click -= OnNormalThreeDTrajectoryPreviewClick;
            Preview25DButton.Click -= On25DPreviewClick;
            MarkButton.Click -= OnMarkClick;
            ResetCountButton.Click -= OnResetCountClick;
            ModeParametersButton.Click -= OnModeParametersClick;
            PowerSwitchButton.Click -= OnPowerSwitchClick;
            ProcessingOptionsOverflowButton.Click -= OnProcessingOptionsOverflowClick;
            ProcessingOptionsHost.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            DpiStableContent.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            LaserStatusPanel.SizeChanged -= OnProcessingOptionsHostSizeChanged;
            // The overflow popup is closed because the host that positions it is going away.
            ProcessingOptionsPopup.IsOpen = false;
            LaserSettingsButton.Click -= OnLaserSettingsClick;
            BoardManager.BoardsChanged -= OnBoardsChanged;
            BoardManager.ActiveBoardChanged -= OnActiveBoardChanged;
            BoardManager.MarkTargetsChanged -= OnMarkTargetsChanged;
            BoardManager.BoardDisconnected -= OnBoardDisconnected;
            LaserDeviceState.Changed -= OnLaserStateChangedBar;

            TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared.PropertyChanged
                -= On25DProcessingStateChanged;

            TotalCount.TextChanged -= OnSettingsChanged;
            RedLightShowOutline.Checked -= OnRedLightShowOutlineToggled;
            RedLightShowOutline.Unchecked -= OnRedLightShowOutlineToggled;
            RedLightContinuous.Checked -= OnRedLightContinuousToggled;
            RedLightContinuous.Unchecked -= OnRedLightContinuousToggled;

            // Bindings are removed from the window only if it can still be reached, but the fields
            // are nulled in every case so the next OnLoaded creates fresh ones.
            var win = System.Windows.Window.GetWindow(this);
            if (win is not null)
            {
                if (_f1Binding is not null) win.InputBindings.Remove(_f1Binding);
                if (_f2Binding is not null) win.InputBindings.Remove(_f2Binding);
            }
            _f1Binding = null;
            _f2Binding = null;

            // 取消多幅预览 CT — 避免窗口关闭后悬空后台任务继续下发振镜命令
            _cc3dMultiHeadPreviewCancellation?.Cancel();
            // 停止多幅双光显示
            StopMultiHeadRedLight(_activeRedLightTargets, forMarking: false);

            // 若红光正在运行则停止
            try
            {
                // The red light is stopped before the hardware service is unsubscribed; a failure
                // here is swallowed so unload continues.
                if (Svc.IsRedLightRunning) { Svc.StopRedLight(); }
            }
            catch { /* 关闭时尽力停止，不阻塞窗口关闭 */ }
            UnsubscribeHardwareService();

            // 窗口关闭时停止打标计时
            try { StopMarkTimerSession(); }
            catch { /* ignore — 关闭时清理失败不阻塞窗口 */ }

            // The progress dialog is closed and dropped; a close failure does not stop the unload.
            try { _progressDialog?.Close(); } catch { }
            _progressDialog = null;
        }

        /// <summary>
        /// Resolves the MainWindow that hosts the bar, or MainWindow.Current as a fallback. For the
        /// same owner it only refreshes visibility; otherwise it detaches the old owner before
        /// subscribing to the new one. With a null owner no subscription is made, but the refresh
        /// still runs.
        /// </summary>
        private void AttachModeOwner()
        {
            var owner = System.Windows.Window.GetWindow(this) as MainWindow ?? MainWindow.Current;
            if (ReferenceEquals(owner, _modeOwner))
            {
                UpdateModeVisibility();
                return;
            }

            DetachModeOwner();
            _modeOwner = owner;
            if (_modeOwner is not null)
                _modeOwner.MarkingWorkspaceStateChanged += OnModeActiveChanged;
            UpdateModeVisibility();
        }

        /// <summary>
        /// Removes the workspace-state subscription from the current owner and forgets it; calling
        /// it with no owner does nothing.
        /// </summary>
        private void DetachModeOwner()
        {
            if (_modeOwner is not null)
                _modeOwner.MarkingWorkspaceStateChanged -= OnModeActiveChanged;
            _modeOwner = null;
        }

        private void OnModeActiveChanged(object? sender, EventArgs e)
        {
            UpdateModeVisibility();
        }

        /// <summary>
        /// GetVisibilityForMode always returns Visible, so the bar stays shown; the refresh then
        /// recomputes the buttons and asks the owner to re-evaluate its toolbar rows.
        /// </summary>
        private void UpdateModeVisibility()
        {
            Visibility = GetVisibilityForMode(_modeOwner?.IsExtensionAxis25DActive == true);
            RefreshMarkingMode();
            _modeOwner?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// The mode branches are checked in a fixed order: 2.5D, then multi-file, rotary axis,
        /// tiled panel, and finally the normal path. For example, if rotary and tiled were both
        /// active, the parameters button would get the rotary text and the rotary workflow would
        /// set the labels.
        /// </summary>
        internal void RefreshMarkingMode()
        {
            bool active = IsActive25DMode();
            // Normal 3D labels need both the owner's 3D flag and the normal-3D mark mode flag.
            bool normalThreeD = (ResolveModeOwner()?.IsIn3DMode == true)
                && IsActiveNormalThreeDMode();
            var reliefMark = TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared;

            Preview25DButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            bool rotaryAxis = IsActiveRotaryAxisMode();
            bool tiledAxis = ResolveModeOwner()?.IsTiledPanelOwnerActive == true;
            // The parameters entry appears in 2.5D, rotary and tiled modes and is collapsed
            // otherwise.
            ModeParametersButton.Visibility =
                active || rotaryAxis || tiledAxis ? Visibility.Visible : Visibility.Collapsed;
            if (rotaryAxis)
            {
                ModeParametersButton.Content =
                    TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryAxisParametersAction");
            }
            else if (tiledAxis)
            {
                ModeParametersButton.Content =
                    TELVIBEX.Resources.Localization.TilingText.T("AxisSetupEntry");
            }

            var rotaryWorkflow = rotaryAxis
                ? AppCommands.ActiveRotaryWorkflow
                : null;
            // Outside rotary and tiled mode, and whenever 2.5D or multi-file mark is active,
            // content installed through ProcessingActionContent is released from both buttons so
            // the plain labels below can take effect.
            bool tiledActions = !active
                && !AppCommands.IsMultiFileMarkActive
                && (IsActiveRotaryAxisMode() || (ResolveModeOwner()?.IsTiledPanelOwnerActive == true));
            if (!tiledActions)
            {
                ProcessingActionContent.Release(RedLightButton);
                ProcessingActionContent.Release(MarkButton);
            }
            // Batch controls receive the relief model only in 2.5D and the rotary workflow model
            // only in rotary mode; otherwise they receive nulls.
            RefreshModeBatchControls(
                active ? reliefMark : null,
                rotaryWorkflow?.WorkflowModel,
                rotaryWorkflow?.IsBusy == true,
                AppCommands.IsMultiFileMarkActive);
            // While the tiled panel's main action is busy, the count, reset and processing-choice
            // inputs are locked.
            if (ResolveModeOwner()?.IsTiledPanelOwnerActive == true)
            {
                bool mainBusy = ResolveModeOwner()!.IsTiledPanelMainActionBusy;
                TotalCount.IsEnabled = ResetCountButton.IsEnabled = !mainBusy;
                SelectionProcessing.IsEnabled = ContinuousProcessing.IsEnabled = !mainBusy;
            }

            if (active)
            {
                Preview25DButton.Content =
                    TELVIBEX.Resources.Localization.Tr.T("ThreeD_Bottom_Preview");
                // In 2.5D each label switches between its start and stop text according to the
                // shared relief model's state.
                RedLightButton.Content = TELVIBEX.Resources.Localization.Tr.T(
                    reliefMark.IsRedLightPreviewing
                        ? "ThreeD_Bottom_StopRedLight"
                        : "ThreeD_Bottom_RedLight");
                MarkButton.Content = TELVIBEX.Resources.Localization.Tr.T(
                    reliefMark.IsMarking ? "ThreeD_Bottom_StopMark" : "ThreeD_Bottom_Mark");
                MarkButton.ToolTip = TELVIBEX.Resources.Localization.Tr.T("ThreeD_Bottom_MarkTip");
                ModeParametersButton.Content =
                    TELVIBEX.Resources.Localization.Tr.T("ThreeD_Bottom_Parameters");
            }
            else if (AppCommands.IsMultiFileMarkActive
                && AppCommands.ActiveMultiFileMarkPanel is { } panel)
            {
                // Mark shows its stop text while a mark transition is pending or a non-preview
                // operation runs; for example, an active preview shows Mark as start and RedLight
                // as stop.
                MarkButton.Content = TELVIBEX.Resources.Localization.Tr.T(
                    panel.IsMarkTransitionPending
                    || (panel.HasActiveOperation && !panel.IsPreviewActive)
                        ? "ThreeD_Bottom_StopMark"
                        : "ThreeD_Bottom_Mark");
                RedLightButton.Content = TELVIBEX.Resources.Localization.Tr.T(
                    panel.IsPreviewActive
                        ? "ThreeD_Bottom_StopRedLight"
                        : "ThreeD_Bottom_RedLight");
                MarkButton.ToolTip = null;
            }
            else if (IsActiveRotaryAxisMode())
            {
                // A rotary workflow sets the labels itself; without one, the default red light and
                // mark content is installed with F1 and F2.
                if (rotaryWorkflow is not null)
                    rotaryWorkflow.UpdateProcessingActionButtons(RedLightButton, MarkButton);
                else
                {
                    ProcessingActionContent.Set(
                        RedLightButton, ProcessingAction.RedLight, Key.F1, null);
                    ProcessingActionContent.Set(
                        MarkButton, ProcessingAction.Mark, Key.F2, null);
                }
            }
            else if (ResolveModeOwner()?.IsTiledPanelOwnerActive == true)
            {
                ResolveModeOwner()!.UpdateTiledProcessingActionButtons(
                    RedLightButton, MarkButton);
            }
            else
            {
                // On the normal path, the 3D workflow texts and tooltip are used only when
                // normalThreeD holds; otherwise the plain strings are used and the tooltip is
                // cleared.
                MarkButton.Content = normalThreeD
                    ? TELVIBEX.Resources.Localization.Tr.T("ThreeDWorkflow_F2Mark")
                    : TELVIBEX.Resources.Localization.Strings.PpBar_Mark;
                MarkButton.ToolTip = normalThreeD
                    ? TELVIBEX.Resources.Localization.Tr.T("ThreeDWorkflow_F2MarkTip")
                    : null;
                RedLightButton.Content = TELVIBEX.Resources.Localization.Strings.PpBar_RedLight;
                QueueProcessingOptionsLayoutUpdate();
            }
            // Labels are set before availability, and the two layout queue calls on this path
            // merge into one pending update.
            RefreshToolbarActionLabels();
            ApplyModeActionAvailability();
            QueueProcessingOptionsLayoutUpdate();
        }

        /// <summary>
        /// The parameter is ignored; the result is always Visible.
        /// </summary>
        internal static Visibility GetVisibilityForMode(bool extensionAxis25DActive)
        {
            return Visibility.Visible;
        }

        /// <summary>
        /// Both parameters are ignored; the result is always Collapsed.
        /// </summary>
        internal static Visibility GetTemporaryMarkPreviewVisibility(
            bool normalMarkModeActive,
            MarkingWorkspaceMode workspace)
        {
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Only the listed relief-model properties trigger a refresh; others are ignored to avoid
        /// needless rebuilds.
        /// </summary>
        private void On25DProcessingStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not ("IsMarking" or "IsModelOperationBusy"
                or "IsRedLightPreviewing" or "IsPreviewing"
                or "IsRedLightMarkHandoffPending" or "IsCrystalWorkspaceActive"
                or "PanelModeIndex" or "ProcessModeIndex"))
                return;
            // The shared model can raise events off the UI thread, so the refresh is posted to the
            // dispatcher in that case.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshMarkingMode));
                return;
            }
            RefreshMarkingMode();
        }

        /// <summary>
        /// 底边操作栏是五个工序共享的唯一入口。每种模式先通过其所属面板收敛
        /// 自身激活键、业务互斥和硬件停止契约，再更新共享按钮的可操作性，
        /// 从而避免任一工序直接触达另一工序的运行状态。
        /// </summary>
        private void ApplyModeActionAvailability()
        {
            try
            {
            // In rotary, multi-file and tiled modes both action buttons stay enabled and their
            // owning panels apply the business rules; only the parameters button follows the busy
            // state.
            if (IsActiveRotaryAxisMode()
                || AppCommands.IsMultiFileMarkActive
                || ResolveModeOwner()?.IsTiledPanelOwnerActive == true)
            {
                MarkButton.IsEnabled = true;
                RedLightButton.IsEnabled = true;
                ModeParametersButton.IsEnabled = IsActiveRotaryAxisMode()
                    ? !AppCommands.IsRotaryWorkflowBusy
                    : ResolveModeOwner()?.IsTiledPanelMainActionBusy != true;
                if (NormalThreeDTrajectoryPreviewButton is not null)
                    NormalThreeDTrajectoryPreviewButton.IsEnabled = false;
                return;
            }

            if (!IsActive25DMode())
            {
                // Outside 2.5D the availability comes from the pure helper below, based on board
                // selection and the normal-3D flag.
                var (markEnabled, redEnabled, preview3DEnabled) =
                    EvaluateNon25DActionAvailability(
                        IsActiveNormalThreeDMode(),
                        BoardManager.SelectedBoards.Count > 0,
                        BoardManager.ActiveBoard is not null);
                MarkButton.IsEnabled = markEnabled;
                RedLightButton.IsEnabled = redEnabled;
                // The trajectory preview is enabled only when it is visible and the helper allows
                // 3D preview.
                if (NormalThreeDTrajectoryPreviewButton is not null)
                    NormalThreeDTrajectoryPreviewButton.IsEnabled = NormalThreeDTrajectoryPreviewButton.Visibility == Visibility.Visible
                        && preview3DEnabled;
                return;
            }

            if (NormalThreeDTrajectoryPreviewButton is not null)
                NormalThreeDTrajectoryPreviewButton.IsEnabled = false;

            // In 2.5D, marking=true with busy=false enables Mark for stopping, enables RedLight
            // only while red-light previewing, and disables preview and parameters. busy=true with
            // marking=false disables all four.
            var reliefMark = TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared;
            bool marking = reliefMark.IsMarking;
            bool busy = reliefMark.IsModelOperationBusy;
            bool operationBusy = marking || busy;
            MarkButton.IsEnabled = marking || !busy;
            RedLightButton.IsEnabled = !busy && (reliefMark.IsRedLightPreviewing || !marking);
            Preview25DButton.IsEnabled = !operationBusy;
            ModeParametersButton.IsEnabled = !operationBusy;
            }
            finally
            {
                // Being in the finally block, the presentation change is reported on every early
                // return as well.
                ActionPresentationChanged?.Invoke();
            }
        }

        /// <summary>
        /// 非 2.5D 模式下的按钮可用性：普通 3D 模式全部可用；
        /// 其他模式打标依赖已选板卡，红光依赖当前板卡，3D 预览不可用。
        /// </summary>
        internal static (bool MarkEnabled, bool RedLightEnabled, bool Preview3DEnabled)
            EvaluateNon25DActionAvailability(
                bool normalThreeD,
                bool hasSelectedBoards,
                bool hasActiveBoard)
        {
            // For example, normalThreeD=false, hasSelectedBoards=true and hasActiveBoard=false
            // yields (true, false, false).
            if (normalThreeD)
                return (true, true, true);
            return (hasSelectedBoards, hasActiveBoard, false);
        }

        private MainWindow? ResolveModeOwner()
        {
            // Prefers the attached owner, then the hosting window, then MainWindow.Current; the
            // result can be null, and each mode check treats null as inactive.
            return _modeOwner ?? System.Windows.Window.GetWindow(this) as MainWindow ?? MainWindow.Current;
        }

        private bool IsActive25DMode()
        {
            return ResolveModeOwner()?.IsExtensionAxis25DActive == true;
        }

        private bool IsActiveNormalThreeDMode()
        {
            return ResolveModeOwner()?.IsNormalThreeDMarkModeActive == true;
        }

        private bool IsActiveRotaryAxisMode()
        {
            return ResolveModeOwner()?.IsRotaryAxisWindowActive == true;
        }

        private bool TryHandleActiveNormalThreeDHotkey(Key key, IDisposable? routedLaunchLease = null)
        {
            var owner = ResolveModeOwner();
            // Returns false for keys other than F1/F2 or when normal 3D is inactive, so the caller
            // falls through to its own handling.
            if (key is not (Key.F1 or Key.F2) || owner?.IsNormalThreeDMarkModeActive != true)
            {
                return false;
            }

            return owner.TryHandleNormalThreeDHotkey(key, routedLaunchLease);
        }

        private bool TryHandleActive25DHotkey(
            Key key,
            IDisposable? routedLaunchLease = null,
            bool centerPreviewOnEscape = true)
        {
            var owner = ResolveModeOwner();
            // Outside 2.5D this returns false and the caller continues with the shared logic.
            if (owner?.IsExtensionAxis25DActive != true)
            {
                return false;
            }

            // 模式唯一性是前提而非可选分支：若当前 2.5D 面板不可用，不能让
            // F1/F2 落入共享的普通工序逻辑或由任一对象再次兜底，否则会出现
            // 两个工序在同一窗口中交替接管物理热键和硬件状态的问题。
            if (!(owner.Docking?.TryHandleThreeDModeHotkey(
                key, routedLaunchLease, centerPreviewOnEscape) ?? false))
            {
                // The failed route is only logged and the method still returns true, so the key is
                // consumed and never reaches the shared path.
                HardwareRuntimeLog.Write(
                    "UI.25D.HotkeyRouteUnavailable",
                    "2.5D mode is active but its machining panel is unavailable.",
                    new Dictionary<string, object?>
                    {
                        ["key"] = key,
                        ["errorCode"] = "TELVIBEX-2504",
                    });
            }
            // True here means the key was claimed by 2.5D, not that the panel handled it.
            return true;
        }

        private bool TryHandleActive25DPreview()
        {
            // Outside 2.5D the preview click does nothing.
            var owner = ResolveModeOwner();
            if (owner?.IsExtensionAxis25DActive != true)
            {
                return false;
            }

            // 与热键处理保持同一失败策略：模式激活后预览按钮也只能停留在
            // 当前 2.5D 契约内，绝不回退到共享普通路径。
            if (owner.Docking?.TryHandleThreeDModePreview() != true)
            {
                // As with hotkeys, an unavailable preview route is logged and the click is still
                // treated as handled.
                HardwareRuntimeLog.Write(
                    "UI.25D.PreviewRouteUnavailable",
                    "2.5D mode is active but its preview route is unavailable.",
                    new Dictionary<string, object?>
                    {
                        ["errorCode"] = "TELVIBEX-2505",
                    });
            }
            return true;
        }

        private void On25DPreviewClick(object sender, RoutedEventArgs e)
            => TryHandleActive25DPreview();

        private void OnNormalThreeDTrajectoryPreviewClick(object sender, RoutedEventArgs e)
        {
        }


        // ═════════════════════ F1 / F2 热键触发 ══════════════════

        private void OnRedLightHotkey()
        {
            // F1 goes first to the 2.5D route; only when 2.5D is inactive does it reach the click
            // handler, which receives null event args.
            if (TryHandleActive25DHotkey(Key.F1))
            {
                return;
            }
            OnRedLightClick(this, null!);
        }
        private void OnModeParametersClick(object sender, RoutedEventArgs e)
            => OpenModeParameters();

        private void OnProcessingOptionsHostSizeChanged(object sender, SizeChangedEventArgs e)
            => QueueProcessingOptionsLayoutUpdate();

        private void QueueProcessingOptionsLayoutUpdate()
        {
            // Coalesces requests: while one update is pending, further calls return at once. The
            // flag is cleared before the layout runs, so a size change caused by that layout can
            // queue one more pass.
            if (_processingOptionsLayoutUpdatePending)
                return;
            _processingOptionsLayoutUpdatePending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _processingOptionsLayoutUpdatePending = false;
                // Primary actions are laid out before the processing options, which share the
                // remaining space.
                UpdatePrimaryActionsLayout();
                UpdateProcessingOptionsLayout();
            }));
        }
    }
}

/*
 * Fits the bottom processing bar to its available width, keeps it attached to the active board's
 * hardware service and per-board configuration profile, and persists its counters and red-light
 * preferences. For layout, each child is measured at infinite size and the natural widths are
 * compared with the width on hand; the laser status panel and the batch and secondary option
 * panels are then moved between hosts, and the popup, to match. Board, target and laser-state
 * notifications are moved onto the dispatcher thread first; they then resubscribe service events,
 * load and apply the board's profile, and refresh the buttons and indicators. Settings writes
 * start out synchronous; once the background writer thread exists, they become latest-wins
 * snapshots handed to that thread under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;          // Tr.T / Tr.F
using OperatorErrorText = TELVIBEX.Resources.Localization.OperatorErrorText;


using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace TELVIBEX.Window;

/// <summary>
/// 主窗口底部 工艺参数悬浮条
/// </summary>
public partial class MainWindowProcessingParameterBar : UserControl
{
    /// <summary>
    /// Adds up the natural widths of the visible actions, the status panel, the batch panel and the
    /// overflow button, and compares the sum with the content width. If it does not fit, the action
    /// area is capped and the status panel moves into the compact host. Example: available 600,
    /// actions 300, status 150, batch 120, overflow 40 gives 610 &gt; 600.5, so the status moves
    /// and the action width is capped at 600 - 40 = 560.
    /// </summary>
    internal void UpdatePrimaryActionsLayout()
    {
        double availableWidth = DpiStableContent.ActualWidth;
        // A zero width means no layout pass has run yet, so the current placement is kept.
        if (availableWidth <= 0)
            return;

        // 宽度不足时把右侧状态移到选项之后，左侧再取剩余可用宽度。
        double actionContentWidth = 0;
        foreach (FrameworkElement action in PrimaryModeActions.Children)
        {
            if (action.Visibility != Visibility.Visible)
                continue;

            // Measuring with unbounded constraints gives each element's natural width, not the
            // width its current slot allows.
            action.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            actionContentWidth += action.DesiredSize.Width;
        }

        LaserStatusPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Only the overflow button's width is counted for the options area, measured as if it were
        // visible. Both option widths count as zero while the options host is hidden.
        double optionsContentWidth = ProcessingOptionsHost.Visibility == Visibility.Visible
            ? MeasureOptionsOverflowWidth()
            : 0;
        BatchOptionsPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double progressContentWidth = ProcessingOptionsHost.Visibility == Visibility.Visible
            ? BatchOptionsPanel.DesiredSize.Width
            : 0;
        // The 0.5 tolerance absorbs sub-pixel rounding, so that equal widths do not flip the
        // placement back and forth.
        bool moveStatusPastOptions = availableWidth + 0.5 <
            actionContentWidth + LaserStatusPanel.DesiredSize.Width + progressContentWidth
            + optionsContentWidth;
        // The cap applies only when the status moves and there is an options width to reserve.
        // Otherwise, infinity removes any earlier cap. Math.Max keeps the cap from going negative.
        double maxActionWidth = moveStatusPastOptions && optionsContentWidth > 0
            ? Math.Max(0, availableWidth - optionsContentWidth)
            : double.PositiveInfinity;
        // SetCurrentValue changes the effective value without replacing a binding or style on the
        // property. The comparison skips an identical write.
        if (PrimaryModeActions.MaxWidth != maxActionWidth)
            PrimaryModeActions.SetCurrentValue(FrameworkElement.MaxWidthProperty, maxActionWidth);

        // The panel's current parent is the only record of where it sits. Returning when it is
        // already in the wanted host avoids reparenting it on every call.
        bool compactStatus = ReferenceEquals(LaserStatusPanel.Parent, LaserStatusCompactHost);
        if (moveStatusPastOptions == compactStatus)
            return;

        if (moveStatusPastOptions)
        {
            // The panel must leave the dock before it is added elsewhere, because a WPF element
            // can have only one parent.
            ProcessingActionsDock.Children.Remove(LaserStatusPanel);
            LaserStatusCompactHost.Children.Add(LaserStatusPanel);
            LaserStatusCompactHost.Visibility = Visibility.Visible;
        }
        else
        {
            LaserStatusCompactHost.Children.Remove(LaserStatusPanel);
            LaserStatusCompactHost.Visibility = Visibility.Collapsed;
            // Index 0 puts the status back as the first child of the dock.
            ProcessingActionsDock.Children.Insert(0, LaserStatusPanel);
        }
    }

    /// <summary>
    /// A collapsed element measures to zero width, so the button is made visible just for the
    /// measurement. The finally block restores its visibility even if Measure throws.
    /// </summary>
    private double MeasureOptionsOverflowWidth()
    {
        Visibility original = ProcessingOptionsOverflowButton.Visibility;
        try
        {
            ProcessingOptionsOverflowButton.SetCurrentValue(
                UIElement.VisibilityProperty, Visibility.Visible);
            ProcessingOptionsOverflowButton.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = ProcessingOptionsOverflowButton.DesiredSize;
            return size.Width;
        }
        finally
        {
            ProcessingOptionsOverflowButton.SetCurrentValue(
                UIElement.VisibilityProperty, original);
        }
    }

    /// <summary>
    /// Chooses among three arrangements. Example: with a host width of 400, a batch width of 180
    /// and a secondary width of 260, the content needs 440 &gt; 400.5, so the options are not
    /// inline. With a 40-wide overflow button, 220 fits, so the layout is BatchInline. With a host
    /// width of 200, it falls to Overflow.
    /// </summary>
    internal void UpdateProcessingOptionsLayout()
    {
        // Does nothing while the named parts are unassigned or the options host is hidden, so the
        // layout stays as it was.
        if (ProcessingOptionsHost == null
            || ProcessingOptionsPanel == null
            || ProcessingOptionsHost.Visibility != Visibility.Visible)
            return;

        BatchOptionsPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        SecondaryOptionsPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double batchWidth = BatchOptionsPanel.DesiredSize.Width;
        double contentWidth = batchWidth + SecondaryOptionsPanel.DesiredSize.Width;
        double availableInlineWidth = ProcessingOptionsHost.ActualWidth;
        ProcessingOptionsLayout next = availableInlineWidth + 0.5 >= contentWidth
            ? ProcessingOptionsLayout.Inline
            : availableInlineWidth + 0.5 >= batchWidth + MeasureOptionsOverflowWidth()
                ? ProcessingOptionsLayout.BatchInline
                : ProcessingOptionsLayout.Overflow;

        SetProcessingOptionsLayout(next);
    }

    /// <summary>
    /// Arranges the panels for the given layout. alreadyInPlace checks both the remembered layout
    /// and the real host contents and child order. If the visual tree has drifted, it is rebuilt
    /// even when the field already matches.
    /// </summary>
    private void SetProcessingOptionsLayout(ProcessingOptionsLayout layout)
    {
        bool batchInline = layout == ProcessingOptionsLayout.BatchInline;
        bool inline = layout == ProcessingOptionsLayout.Inline;
        bool alreadyInPlace = _processingOptionsLayout == layout
            && (inline
                ? ReferenceEquals(InlineOptionsHost.Content, ProcessingOptionsPanel)
                    && PopupOptionsHost.Content == null
                    && ProcessingOptionsPanel.Children.Count == 2
                    && ReferenceEquals(ProcessingOptionsPanel.Children[0], BatchOptionsPanel)
                    && ReferenceEquals(ProcessingOptionsPanel.Children[1], SecondaryOptionsPanel)
                : batchInline
                    ? ReferenceEquals(InlineOptionsHost.Content, BatchOptionsPanel)
                        && ReferenceEquals(PopupOptionsHost.Content, ProcessingOptionsPanel)
                        && ProcessingOptionsPanel.Children.Count == 1
                        && ReferenceEquals(ProcessingOptionsPanel.Children[0], SecondaryOptionsPanel)
                    : InlineOptionsHost.Content == null
                        && ReferenceEquals(PopupOptionsHost.Content, ProcessingOptionsPanel)
                        && ProcessingOptionsPanel.Children.Count == 2
                        && ReferenceEquals(ProcessingOptionsPanel.Children[0], BatchOptionsPanel)
                        && ReferenceEquals(ProcessingOptionsPanel.Children[1], SecondaryOptionsPanel));
        if (!alreadyInPlace)
        {
            // The popup is closed before its content is detached and rearranged.
            ProcessingOptionsPopup.IsOpen = false;
            // Both hosts are cleared and both panels are pulled out of ProcessingOptionsPanel, so
            // each panel has no parent before it is re-added below.
            InlineOptionsHost.Content = null;
            PopupOptionsHost.Content = null;
            ProcessingOptionsPanel.Children.Remove(BatchOptionsPanel);
            ProcessingOptionsPanel.Children.Remove(SecondaryOptionsPanel);

            // In BatchInline, the batch panel sits directly in the inline host and only the
            // secondary panel goes into the popup.
            if (batchInline)
            {
                ProcessingOptionsPanel.Children.Add(SecondaryOptionsPanel);
                InlineOptionsHost.Content = BatchOptionsPanel;
                PopupOptionsHost.Content = ProcessingOptionsPanel;
            }
            else
            {
                // Inline and Overflow both keep batch-then-secondary order inside
                // ProcessingOptionsPanel. They differ only in which host holds that panel.
                ProcessingOptionsPanel.Children.Add(BatchOptionsPanel);
                ProcessingOptionsPanel.Children.Add(SecondaryOptionsPanel);
                if (inline)
                    InlineOptionsHost.Content = ProcessingOptionsPanel;
                else
                    PopupOptionsHost.Content = ProcessingOptionsPanel;
            }
            _processingOptionsLayout = layout;
        }

        // These flags and visibilities are applied on every call, including when the arrangement
        // was already in place.
        _processingOptionsCompact = !inline;
        // In Overflow the inline host is empty, so the scroller around it is hidden.
        ProcessingOptionsScroller.Visibility = layout == ProcessingOptionsLayout.Overflow
            ? Visibility.Collapsed
            : Visibility.Visible;
        ProcessingOptionsOverflowButton.Visibility = inline ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The overflow button only toggles the popup in the compact layouts. In the inline layout,
    /// clicks are ignored.
    /// </summary>
    private void OnProcessingOptionsOverflowClick(object sender, RoutedEventArgs e)
    {
        if (!_processingOptionsCompact)
            return;
        ProcessingOptionsPopup.IsOpen = !ProcessingOptionsPopup.IsOpen;
    }

    /// <summary>
    /// Detaches from the previously active hardware service and attaches to the
    /// new one. Required because each <see cref="ILaserHardwareService"/> instance
    /// fires its events independently (per-board), and only the active board's
    /// service should drive the global mark/red-light/status UI.
    /// </summary>
    private void SubscribeHardwareService(ILaserHardwareService? service)
    {
        // Subscribing again to the same instance would add each handler a second time and make
        // every event fire twice. Returning here prevents that.
        if (ReferenceEquals(_subscribedService, service))
            return;

        // The old service is always detached before the field changes. A null service leaves the
        // bar detached from all hardware events.
        UnsubscribeHardwareService();
        _subscribedService = service;
        if (service == null)
            return;

        // This handler list must stay identical to the one in UnsubscribeHardwareService.
        // Otherwise a previous board's service would keep calling these handlers.
        service.ProcessingStateChanged      += OnProcessingStateChanged;
        service.ProcessingPauseStateConfirmed += OnProcessingPauseStateConfirmed;
        service.MarkExecutionStarted        += OnMarkExecutionStarted;
        service.MarkExecutionCompleted      += OnMarkExecutionCompleted;
        service.PortStatusChanged           += OnPortStatusChanged;
        service.ExternalStartRedLight       += OnExternalStartRedLight;
        service.ExternalStopRedLight        += OnExternalStopRedLight;
        service.ExternalStartMark           += OnExternalStartMark;
        service.LaserReadyStateChanged      += OnLaserReadyStateChanged;
    }

    private void UnsubscribeHardwareService()
    {
        // The field is cleared before the handlers are removed, so a later call sees no
        // subscription even if the removal is interrupted.
        ILaserHardwareService? previous = _subscribedService;
        _subscribedService = null;
        if (previous == null)
            return;

        previous.ProcessingStateChanged      -= OnProcessingStateChanged;
        previous.ProcessingPauseStateConfirmed -= OnProcessingPauseStateConfirmed;
        previous.MarkExecutionStarted        -= OnMarkExecutionStarted;
        previous.MarkExecutionCompleted      -= OnMarkExecutionCompleted;
        previous.PortStatusChanged           -= OnPortStatusChanged;
        previous.ExternalStartRedLight       -= OnExternalStartRedLight;
        previous.ExternalStopRedLight        -= OnExternalStopRedLight;
        previous.ExternalStartMark           -= OnExternalStartMark;
        previous.LaserReadyStateChanged      -= OnLaserReadyStateChanged;
    }

    /// <summary>
    /// Runs the refresh directly on the UI thread, or queues it with BeginInvoke without waiting.
    /// </summary>
    private void OnBoardsChanged()
    {
        if (Dispatcher.CheckAccess())
            RefreshBoardsAndProfiles();
        else
            Dispatcher.BeginInvoke(RefreshBoardsAndProfiles);
    }

    /// <summary>
    /// Migrates each board's stored identity first, so profile lookups below use the current ids. A
    /// profile is reactivated only when the active board's StableId differs, ignoring case, from
    /// the last one applied.
    /// </summary>
    private void RefreshBoardsAndProfiles()
    {
        foreach (LaserBoardConnection board in BoardManager.Boards)
            BoardConfigProfileStore.MigrateIdentity(board);

        LaserBoardConnection? active = BoardManager.ActiveBoard;
        if (active != null
            && !string.Equals(_activeBoardProfileId, active.StableId, StringComparison.OrdinalIgnoreCase))
        {
            ActivateBoardProfile(active);
        }
        UpdateBoardSelectionUi();
    }

    /// <summary>
    /// Re-posts itself to the UI thread. It falls back to Svc when the manager has no active
    /// service. The profile is activated before the type text and indicators are refreshed, so they
    /// read the updated laser state.
    /// </summary>
    private void OnActiveBoardChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnActiveBoardChanged);
            return;
        }

        SubscribeHardwareService(BoardManager.ActiveService ?? Svc);
        ActivateBoardProfile(BoardManager.ActiveBoard);
        UpdateBoardSelectionUi();
        _RefreshLaserTypeText();
        RefreshPowerSwitchVisibility();
        RefreshLaserReadyIndicator();
    }

    /// <summary>
    /// Acts only while a mark run is active and the disconnected board, compared by reference, is
    /// one of its targets. If the mode owner pauses a tiled run, nothing else happens. Otherwise
    /// the failure is recorded and a stop is requested. If geometry is still being prepared, the
    /// mark is also rejected with an operator message.
    /// </summary>
    private void OnBoardDisconnected(LaserBoardConnection disconnected)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnBoardDisconnected(disconnected));
            return;
        }

        // Volatile.Read takes the current run reference without relying on a cached value.
        MarkRunContext? run = Volatile.Read(ref _activeMarkRun);
        if (run != null && run.Targets.Any(board => ReferenceEquals(board, disconnected)))
        {
            // Tiled runs are paused by the mode owner first; otherwise the run is stopped here.
            if (ResolveModeOwner()?.TryPauseTiledForBoardDisconnect(disconnected) ?? false)
                return;

            var ex = new NormalThreeDCc3dSafetyException(
                "The active CC3D board disconnected during the run.");
            run.ObserveProductionFailure(ex);
            RequestStop(run);
            if (run.IsPreparingGeometry)
                RejectMark(OperatorErrorText.Format(ex));
        }
    }

    /// <summary>
    /// Same marshalling as OnBoardsChanged.
    /// </summary>
    private void OnMarkTargetsChanged()
    {
        if (Dispatcher.CheckAccess())
            UpdateBoardSelectionUi();
        else
            Dispatcher.BeginInvoke(UpdateBoardSelectionUi);
    }

    /// <summary>
    /// Callers discard the returned task, so every failure is caught here and logged with the
    /// device path, and cancellation is ignored. ConfigureAwait(false) lets the continuation run
    /// off the UI thread.
    /// </summary>
    private static async Task ApplyBoardProfileInBackgroundAsync(
        ConfigParametersSettings settings,
        ILaserHardwareService service,
        string expectedDevicePath)
    {
        try
        {
            await settings.ApplyToHardwareServiceAsync(
                service,
                cancellationToken: default,
                expectedDevicePath: expectedDevicePath).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stopping the foreground task is allowed to cancel this profile refresh.
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write(
                "CC3D.BoardProfile.Failed",
                message: null,
                data: new Dictionary<string, object?> { ["devicePath"] = expectedDevicePath },
                exception: ex);
        }
    }

    /// <summary>
    /// Loads and applies a board's profile. It returns false for a null board or when a step throws
    /// (the failure is logged), and true otherwise. If the same connection object and id are
    /// already active, and no reload is forced, it only resynchronises the laser type.
    /// </summary>
    private bool ActivateBoardProfile(LaserBoardConnection? board, bool forceReload = false)
    {
        if (board == null)
            return false;
        if (!forceReload
            && ReferenceEquals(_activeBoardProfileConnection, board)
            && string.Equals(_activeBoardProfileId, board.StableId, StringComparison.OrdinalIgnoreCase))
        {
            SynchronizeActiveBoardLaserTypeFromModel();
            return true;
        }

        try
        {
            // The local settings, or defaults when none are stored, seed the board profile when
            // the board has none yet.
            ConfigParametersSettings local = AppContext.Current?
                .LoadLocalSettings<ConfigParametersSettings>(
                    "ConfigParametersSettings")
                ?? new ConfigParametersSettings();
            ConfigParametersSettings boardSettings = BoardConfigProfileStore.LoadOrCreate(board, local);
            bool modelMigrated = boardSettings.SynchronizeLaserTypeFromBoardModel(board.ModelCode);
            // An external config file takes precedence for hardware and calibration when one
            // resolves; otherwise the board settings are used. Both get the laser type from the
            // board's model code.
            ConfigParametersSettings effectiveExternal = boardSettings.ResolveExternalConfigFile() ?? boardSettings;
            effectiveExternal.SynchronizeLaserTypeFromBoardModel(board.ModelCode);

            // The board profile is written as the local settings, so readers of that key see the
            // active board's values. The profile itself is saved only when the model sync changed
            // it.
            AppContext.Current?.SaveLocalSettings("ConfigParametersSettings", boardSettings);
            if (modelMigrated)
                BoardConfigProfileStore.Save(board, boardSettings);
            RefreshRedLightStyle(boardSettings.RedLightStyle);
            ConfigParametersSettingsExtensions.SyncLaserUiState(boardSettings);
            // The hardware apply is not awaited and runs alongside the remaining steps.
            _ = ApplyBoardProfileInBackgroundAsync(
                effectiveExternal,
                board.Service,
                board.DevicePath);

            // The active id and connection are recorded only after the earlier steps succeed. A
            // failed activation is therefore retried on the next call instead of hitting the fast
            // path.
            _activeBoardProfileId = board.StableId;
            _activeBoardProfileConnection = board;
            ResolveModeOwner()?.Docking?.GalvoDirectionEditor?.Refresh(
                effectiveExternal.GetOpticalCalibration(),
                board);
            return true;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write(
                "CC3D.BoardProfile.Failed",
                data: new Dictionary<string, object> { ["devicePath"] = board.DevicePath },
                exception: ex);
        }
        return false;
    }

    /// <summary>
    /// Keeps the window/ConfigParameters cache aligned when centre startup
    /// initializes the board service after this control was constructed.
    /// The board model code is the source of truth for the laser type.
    /// </summary>
    private void SynchronizeActiveBoardLaserTypeFromModel()
    {
        // The flag stops a nested call while a synchronisation is running. It is set inside try
        // and cleared in finally.
        if (_synchronizingBoardLaserType)
            return;

        LaserBoardConnection? active = BoardManager.ActiveBoard;
        // With no active board, the model code already held in LaserDeviceState is used.
        int modelCode = active?.ModelCode ?? LaserDeviceState.BoardModelCode;
        // A model code with no known laser type leaves all state unchanged.
        if (!ConfigParametersSettingsExtensions.TryGetLaserTypeFromBoardModel(modelCode, out LaserDeviceType ownerType))
            return;

        // CO2 and UV map directly; every other owner type maps to Fiber.
        LaserPhysicalType desiredType = ownerType switch
        {
            LaserDeviceType.CO2 => LaserPhysicalType.CO2,
            LaserDeviceType.UV => LaserPhysicalType.UV,
            _ => LaserPhysicalType.Fiber,
        };
        // If the current type already matches, nothing is loaded or saved, so repeated calls cost
        // little.
        if (LaserDeviceState.CurrentType == desiredType)
            return;

        _synchronizingBoardLaserType = true;
        try
        {
            ConfigParametersSettings local = AppContext.Current?
                .LoadLocalSettings<ConfigParametersSettings>(
                    "ConfigParametersSettings")
                ?? new ConfigParametersSettings();
            // With no active board, the local settings are synchronised in place and no per-board
            // profile is saved.
            ConfigParametersSettings boardSettings = active == null
                ? local
                : BoardConfigProfileStore.LoadOrCreate(active, local);
            bool modelMigrated = boardSettings.SynchronizeLaserTypeFromBoardModel(modelCode);
            ConfigParametersSettings effectiveExternal = boardSettings.ResolveExternalConfigFile() ?? boardSettings;
            effectiveExternal.SynchronizeLaserTypeFromBoardModel(modelCode);

            AppContext.Current?.SaveLocalSettings("ConfigParametersSettings", boardSettings);
            if (active != null && modelMigrated)
                BoardConfigProfileStore.Save(active, boardSettings);
            RefreshRedLightStyle(boardSettings.RedLightStyle);
            ConfigParametersSettingsExtensions.SyncLaserUiState(boardSettings);
            ResolveModeOwner()?.Docking?.GalvoDirectionEditor?.Refresh(
                effectiveExternal.GetOpticalCalibration(),
                active);
            // Without an active board, the apply targets Svc with a null device path.
            _ = ApplyBoardProfileInBackgroundAsync(
                effectiveExternal,
                active?.Service ?? Svc,
                active?.DevicePath);
        }
        catch
        {
            // Keep the existing in-memory values if centre startup is still
            // updating hardware state on its own timeline.
        }
        finally
        {
            _synchronizingBoardLaserType = false;
        }
    }

    /// <summary>
    /// Mark needs at least one selected board, red light needs an active board, and the power
    /// switch needs exactly one selected board. Laser settings stay enabled regardless.
    /// </summary>
    private void UpdateBoardSelectionUi()
    {
        bool single = BoardManager.SelectedBoards.Count == 1;
        MarkButton.IsEnabled = BoardManager.SelectedBoards.Count > 0;
        RedLightButton.IsEnabled = BoardManager.ActiveBoard != null;
        LaserSettingsButton.IsEnabled = true;
        PowerSwitchButton.IsEnabled = single;
        UpdateMultiHeadStatusUi();
        ApplyModeActionAvailability();
    }

    /// <summary>
    /// Reloads the layout from its store on every call. The indicator is hidden unless the layout
    /// is enabled for the connected boards. It then shows the ready style with the layout name and
    /// its count of enabled heads, or the mismatch style when the selected boards' ids have no
    /// enabled layout.
    /// </summary>
    private void UpdateMultiHeadStatusUi()
    {
        if (MultiHeadStatusIndicator == null || MultiHeadStatusText == null)
            return;

        MultiHeadLayoutSettings settings = MultiHeadLayoutStore.Load();
        if (!IsMultiHeadLayoutOnline(settings))
        {
            MultiHeadStatusIndicator.Visibility = Visibility.Collapsed;
            return;
        }

        var online = BoardManager.SelectedBoards.Select(board => board.StableId).ToArray();
        bool enabled = MultiHeadLayoutStore.HasEnabledLayoutFor(online);
        MultiHeadStatusIndicator.Visibility = Visibility.Visible;
        if (enabled)
        {
            MultiHeadStatusIndicator.Background = new SolidColorBrush(
                Color.FromRgb(0xEA, 0xF5, 0xEA));
            MultiHeadStatusIndicator.BorderBrush = new SolidColorBrush(
                Color.FromRgb(0x6E, 0xAA, 0x6E));
            MultiHeadStatusText.Text = Tr.F(
                "MultiHead_StatusReady",
                settings.Layout.Name,
                settings.Layout.Heads.Count(head => head.Enabled));
        }
        else
        {
            MultiHeadStatusIndicator.Background = new SolidColorBrush(
                Color.FromRgb(0xFF, 0xF4, 0xDC));
            MultiHeadStatusIndicator.BorderBrush = new SolidColorBrush(
                Color.FromRgb(0xD0, 0x8E, 0x2A));
            MultiHeadStatusText.Text = Tr.T("MultiHead_StatusMismatch");
        }
    }

    /// <summary>
    /// Only connected boards' StableIds are offered to the store's online check, whereas the ready
    /// check uses the selected boards.
    /// </summary>
    private bool IsMultiHeadLayoutOnline(MultiHeadLayoutSettings settings)
    {
        return MultiHeadLayoutStore.IsEnabledForOnlineBoards(
            settings,
            BoardManager.Boards.Where(board => board.IsConnected)
                .Select(board => board.StableId));
    }

    /// <summary>
    /// Returns true only for exactly one selected board. For zero or several, it shows a localized
    /// message and returns false.
    /// </summary>
    private bool RequireSingleBoardSelection()
    {
        if (BoardManager.SelectedBoards.Count == 1)
            return true;

        ShowInfo(Tr.T("MW_SelectSingleBoard"));
        return false;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 激光器 — 打开 ConfigParametersDialog (模态)
    // ══════════════════════════════════════════════════════════════════════════

    private void OnLaserSettingsClick(object sender, RoutedEventArgs e)
    {
        OpenDeviceSettings(ConfigParametersDialog.Tab.LaserControl);
    }

    /// <summary>
    /// Requires the device-configuration permission for the owner window. Follow-up refreshes run
    /// only when the modal dialog returns true. Any exception becomes an operator message instead
    /// of propagating.
    /// </summary>
    internal void OpenDeviceSettings(ConfigParametersDialog.Tab initialTab)
    {
        try
        {
            var owner = System.Windows.Window.GetWindow(this);
            if (!UserSession.EnsurePermission(UserPermission.DeviceConfiguration, owner))
                return;

            // 模態打開，等用戶關掉才能繼續；這樣關閉瞬間就能觸發刷新。
            var dlg = new ConfigParametersDialog(initialTab) { Owner = owner };
            bool? ok = dlg.ShowDialog();
            if (ok != true)
                return;

            ResolveModeOwner()?.RefreshNormalThreeDFieldFromRuntimeSettings(
                true, true);

            // 用户可能改了 RedLightStyle — 重新读 cfg 同步 toggle 显示
            bool? newStyle = TryReadStyleFromCfg();
            if (newStyle.HasValue)
            {
                // _loadingSettings makes SaveSettings return early, so setting the toggle from the
                // config file does not write it back into the bar settings.
                _loadingSettings = true;
                try { RedLightShowOutline.IsChecked = newStyle.Value; }
                finally { _loadingSettings = false; }
            }

            // 用户也可能改了 LaserType → 激光器标签 + 红光按钮重新评估
            _RefreshLaserTypeText();
            RefreshPowerSwitchVisibility();
            RefreshLaserReadyIndicator();
        }
        catch (Exception ex)
        {
            ShowInfo(OperatorErrorText.Format(ex));
        }
    }

    /// <summary>激光状態変化（型式変更通知）を工具バーへ反映。
    /// UI スレッド以外から呼ばれた場合は Dispatcher で
    /// UI スレッドへ乗せてから標ラベルを再描画する。</summary>
    private void OnLaserStateChangedBar()
    {
        if (Dispatcher.CheckAccess())
            _OnLaserStateChangedBarUi();
        else
            Dispatcher.BeginInvoke(_OnLaserStateChangedBarUi);
    }

    private void _OnLaserStateChangedBarUi()
    {
        // The laser type is synchronised first, so the label and indicators that follow read the
        // updated type.
        SynchronizeActiveBoardLaserTypeFromModel();
        _RefreshLaserTypeText();
        RefreshPowerSwitchVisibility();
        RefreshLaserReadyIndicator();
    }

    /// <summary>激光器状态栏标签：仅显示激光类型（CO2 / Fiber / YAG / MOPA / UV）。</summary>
    private void _RefreshLaserTypeText()
    {
        if (LaserTypeText != null)
            LaserTypeText.Text = _LaserTypeDisplay(LaserDeviceState.CurrentType);
    }

    /// <summary>
    /// Every type not listed, Fiber included, displays as "Fiber".
    /// </summary>
    private static string _LaserTypeDisplay(LaserPhysicalType type) => type switch
    {
        LaserPhysicalType.CO2   => "CO2",
        LaserPhysicalType.YAG   => "YAG",
        LaserPhysicalType.UV    => "UV",
        LaserPhysicalType.MOPA  => "MOPA",
        _                       => "Fiber"
    };

    // ══════════════════════════════════════════════════════════════════════════
    // 持久化
    // ══════════════════════════════════════════════════════════════════════════

    private void LoadSettings(ConfigParametersSettings? configSettings)
    {
        // An attached batch model is detached while loading, so control writes do not reach it. It
        // is reattached in finally with the lock state captured on entry.
        object? activeBatchModel = _batchModel;
        bool lockActiveBatchFields = !ContinuousProcessing.IsEnabled;
        if (activeBatchModel != null)
            SetBatchContext(null);
        // While this flag is set, SaveSettings and PersistCount return early, so writing the
        // controls below does not persist anything.
        _loadingSettings = true;
        try
        {
            _settings = AppContext.Current?.LoadLocalSettings<ProcessingBarSettings>(_SettingsKey) ?? new ProcessingBarSettings();

            // 第一次打开：默认红光持续开启。
            if (!_settings.HasChosenRedLightContinuous)
                _settings.RedLightContinuous = true;

            // ════════════════════════════════════════════════════════════════
            // 批次计数生命周期
            // ────────────────────────────────────────────────────────────────
            // PartCount 是 _settings 的一个字段，会随应用重启自然持久化。
            //
            // 只在每进程第一次 LoadSettings 调用时按 cfg 的
            // AutoResetPartCount 决定是否清零。同一进程内的后续
            // LoadSettings 调用会跳过这一步，让计数真正持久化下来。
            // ════════════════════════════════════════════════════════════════
            if (!_appBootInitialized)
            {
                // Lifetime statistics are read once, alongside the one-time reset check, from
                // their own key.
                _lifetimeStats = AppContext.Current?.LoadLocalSettings<LifetimeStatistics>(
                    _LifetimeKey) ?? new LifetimeStatistics();
                try
                {
                    // Resets only when the config asks for it and the lifetime count is non-zero,
                    // then saves at once. Any failure in either step is swallowed.
                    if (configSettings?.AutoResetPartCount == true && _settings.LifetimePartCount != 0)
                    {
                        _settings.ResetBatchCount();
                        try
                        {
                            AppContext.Current?.SaveLocalSettings(_SettingsKey, _settings);
                        }
                        catch { }
                    }
                }
                catch (Exception)
                {
                    // 这条启动期 UI 行为不应成为中断启动的异常路径。
                }
                // Set after the block whether or not the reset succeeded, so the check runs once.
                _appBootInitialized = true;
            }

            PartCount.Text = _settings.DisplayedPartCount.ToString();
            TotalCount.Text = _settings.TargetTotalCount.ToString();
            // When a config is supplied, its red-light style decides the outline toggle; otherwise
            // the bar's stored value does.
            RedLightShowOutline.IsChecked = configSettings == null
                ? _settings.RedLightShowOutline
                : configSettings.RedLightStyle == RedLightStyle.BoundingBox;
            RedLightContinuous.IsChecked = _settings.RedLightContinuous;
        }
        finally
        {
            _loadingSettings = false;
            if (activeBatchModel != null)
                SetBatchContext(activeBatchModel, lockActiveBatchFields);
        }
    }

    /// <summary>
    /// Copies the total-count text and outline toggle into _settings and persists synchronously.
    /// Skipped during loading and while a batch model is attached or changing.
    /// </summary>
    private void SaveSettings()
    {
        if (_loadingSettings)
            return;

        // Batch snapshots keep their captured settings.
        if (_batchModel != null || _changingBatchContext)
            return;

        // ParseInt turns the edited total text into the stored target.
        _settings.TargetTotalCount = ParseInt(TotalCount.Text);
        _settings.RedLightShowOutline = RedLightShowOutline.IsChecked ?? false;

        PersistFooterSettings(sync: true);
    }

    private void OnSettingsChanged(object sender, TextChangedEventArgs e)
    {
        SaveSettings();
    }

    /// <summary>持久化计数器（PartCount/TotalCount/LifetimePartCount/Stats）
    /// 连同当前的红光轮廓设置。</summary>
    private void PersistCount(bool sync)
    {
        if (_loadingSettings)
            return;

        // Keep a static batch from mutating the global state as its files change.
        if (_batchModel != null || _changingBatchContext)
            return;

        // Same field copy as SaveSettings, followed by a lifetime-statistics write.
        _settings.TargetTotalCount = ParseInt(TotalCount.Text);
        _settings.RedLightShowOutline = RedLightShowOutline.IsChecked ?? false;

        // LifetimeStatistics 与主 settings 各自独立持久化到单独的 key 上。
        PersistFooterSettings(sync, new LifetimeStatistics
        {
            TotalProcessedPartCount = _lifetimeStats.TotalProcessedPartCount,
            TotalProcessingTimeMs = _lifetimeStats.TotalProcessingTimeMs,
        });
    }

    /// <summary>
    /// 把 _settings / _lifetimeStats 异步写到 AppContext 缓存里 ——
    /// UI 线程不再被 JSON 序列化 + 文件 I/O 阻塞。多次调用会被合并到最新一次。
    ///
    /// <param name="sync">需要等待持久化完成时传 true，会阻塞调用线程（最多 2 秒）。</param>
    /// </summary>
    private void PersistFooterSettings(bool sync, LifetimeStatistics? statistics = null)
    {
        // Until the writer thread exists, a plain settings save runs on the caller's thread and
        // its errors are swallowed. Once the thread exists, every write goes through it, so writes
        // to the same key come from one thread in queue order.
        if (!_persistThreadStarted && statistics == null)
        {
            // 写盘线程尚未启动：走同步路径，避免无谓地启动线程
            try
            {
                AppContext.Current?.SaveLocalSettings(_SettingsKey, _settings);
            }
            catch
            {
            }
            return;
        }

        // 浅拷一份 Settings —— 后台写盘线程可能在 PersistFooterSettings 返回后才读取，
        // 避免被 UI 随后的 mutate 污染。
        ProcessingBarSettings snapshot = new()
        {
            LifetimePartCount    = _settings.LifetimePartCount,
            CompletedPassCount   = _settings.CompletedPassCount,
            TargetTotalCount     = _settings.TargetTotalCount,
            RedLightShowOutline  = _settings.RedLightShowOutline,
            RedLightContinuous   = _settings.RedLightContinuous,
            HasChosenRedLightContinuous = _settings.HasChosenRedLightContinuous,
        };
        // Under the lock, the pending settings are replaced (latest wins). Pending statistics are
        // kept when none are passed. The idle event is reset so sync callers wait for the next
        // drain.
        lock (_persistPendingLock)
        {
            _pendingSettings = snapshot;
            if (statistics != null)
                _pendingStats = statistics;
            _persistIdle.Reset();
        }
        EnsurePersistThread();
        // The signal is set after the lock is released, so the woken thread finds the new
        // snapshot.
        _persistSignal.Set();
        // Waits at most 2000 ms. The result is ignored, so a timeout just lets the caller
        // continue.
        if (sync)
            _persistIdle.Wait(2000);
    }

    /// <summary>
    /// The unlocked check is a fast path. The recheck under the lock ensures only one thread is
    /// created. Being a background thread, it does not keep the process alive.
    /// </summary>
    private void EnsurePersistThread()
    {
        if (_persistThreadStarted)
            return;
        lock (_persistPendingLock)
        {
            if (_persistThreadStarted)
                return;
            _persistThread = new Thread(PersistThreadLoop)
            {
                IsBackground = true,
                Name = "CountPersist"
            };
            _persistThread.Start();
            _persistThreadStarted = true;
        }
    }

    /// <summary>
    /// Waits for a signal, then drains: takes both pending snapshots and clears them under the
    /// lock, and writes them outside the lock so callers are not blocked by I/O. It repeats until
    /// nothing is pending, then sets idle. Example: three calls before the thread wakes result in
    /// only the last settings snapshot being written.
    /// </summary>
    private void PersistThreadLoop()
    {
        while (true)
        {
            // 阻塞等待唤醒
            _persistSignal.WaitOne();

            // 可能还有更多快照进来 —— 取最新一份写盘即可
            while (true)
            {
                ProcessingBarSettings? settingsSnapshot;
                LifetimeStatistics? statsSnapshot;
                lock (_persistPendingLock)
                {
                    // Setting idle only when both slots are empty means a sync caller is released
                    // only after every queued snapshot has been written.
                    if (_pendingSettings == null && _pendingStats == null)
                    {
                        _persistIdle.Set();
                        break;
                    }
                    settingsSnapshot = _pendingSettings;
                    statsSnapshot = _pendingStats;
                    _pendingSettings = null;
                    _pendingStats = null;
                }

                if (settingsSnapshot != null)
                {
                    try
                    {
                        // Write errors are swallowed per key, so a failed settings write does not
                        // block the statistics write.
                        AppContext.Current?.SaveLocalSettings(_SettingsKey, settingsSnapshot);
                    }
                    catch
                    {
                    }
                }
                if (statsSnapshot != null)
                {
                    try
                    {
                        AppContext.Current?.SaveLocalSettings(_LifetimeKey, statsSnapshot);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}

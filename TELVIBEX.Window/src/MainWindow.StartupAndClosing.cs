/*
 * Handles the main window's lifecycle: activation after startup, docking and visibility tracking
 * of the drawing toolbar, the close sequence, drag-and-drop file import, and laser-board hotplug
 * monitoring. When the Win32 handle exists, source initialization hooks WndProc, registers for
 * device notifications, builds the hotplug coordinator and starts an unawaited reconcile of boards
 * already present. WndProc then routes drop and device-change messages to file import and to the
 * coordinator. Closing passes through OnClosing, which guards re-entry and any queued startup
 * show, and then through OnClosingCore, which runs ordered checks that can each cancel the close;
 * any close commitment is rolled back when the close does not complete. Drawing-toolbar visibility
 * changes made by the code run with _Updating3DModeVisibility set, so the visibility handlers do
 * not treat them as user requests.
 */
using AvalonDock.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using AvalonDock;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Common;
using TELVIBEX.Common.Interop;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using Point = System.Windows.Point;
using DragEventArgs = System.Windows.DragEventArgs;

namespace TELVIBEX.Window;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : System.Windows.Window, Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput,
    Interaction.Dialogs.Tpm.ITpmMarkingOutput, TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
{
    /// <summary>
    /// Does nothing unless the controller is the current context's workspace controller, so a stale
    /// controller cannot change the window mode. It re-attaches the viewport-mode listener and the
    /// 3D workflow document (a disposed controller attaches null). It then compares the desired 3D
    /// state with IsIn3DMode. The desired state is true only when the active viewport reports
    /// LockedToPlane as false, so a null controller or viewport gives false. Any mismatch is handed
    /// entirely to _Update3DModeVisibility.
    /// </summary>
    internal void RefreshActiveViewportMode(TELVIBEX.Interaction.WorkspaceController controller)
    {
        if (ReferenceEquals(Interaction.InteractiveContext.Current?.WorkspaceController, controller) == false)
            return;
        _AttachViewportModeListener(controller);
        _AttachThreeDWorkflowDocument(controller is { IsDisposed: false } ? controller.Workspace?.Model : null);
        ApplyCachedNormalThreeDMarkingRange();
        bool desired = _GetActiveViewportController(controller)?.LockedToPlane is false;
        if (IsIn3DMode != desired)
        {
            _Update3DModeVisibility();
            return;
        }
        // When the modes already agree, the normal 3D workspace is switched off if 3D is not
        // wanted or a 2.5D extension-axis or rotary-axis window is active. The second argument is
        // true only when neither of those windows is active.
        if (!desired || IsExtensionAxis25DActive || IsRotaryAxisWindowActive)
        {
            Docking?.SetNormalThreeDWorkspaceActive(false, !IsExtensionAxis25DActive && !IsRotaryAxisWindowActive);
        }
    }

    public void AddDocument(TELVIBEX.Interaction.WorkspaceController controller)
    {
        Docking.AddDocument(controller);
    }

    /// <summary>
    /// Unlike AddDocument, this adds the controller's document without activating it.
    /// </summary>
    public void AddWorkspace(TELVIBEX.Interaction.WorkspaceController controller)
    {
        Docking.AddDocument(controller, activate: false);
    }

    internal void ActivateAfterStartup()
    {
        // Returns early while the window is not loaded or not visible. A minimized window is
        // restored first so that Activate brings it forward, and keyboard focus then goes to the
        // active viewport.
        if (!IsLoaded || !IsVisible) return;
        if (WindowState == System.Windows.WindowState.Minimized)
            WindowState = System.Windows.WindowState.Normal;

        Activate();
        Docking.FocusActiveViewport();
        StartupProfiler.Mark("MainWindow.ActivatedAfterStartup");
    }

    void _MainWindow_ContentRendered(object sender, EventArgs e)
    {
        // The handler unsubscribes itself, so the startup notification and the UI-ready signal
        // happen only on the first render.
        ContentRendered -= _MainWindow_ContentRendered;
        StartupProfiler.Mark("MainWindow.ContentRendered");
        App.NotifyMainWindowContentRendered();
        StartupProfiler.SignalUiReady();
    }

    // On load the docking host exists: the drawing toolbar is attached and its visibility bound
    // (unbound again by _MainWindow_Unloaded).
    void _MainWindow_Loaded(object sender, RoutedEventArgs e) => _EnsureDrawingToolbarInitialized();

    void _MainWindow_Unloaded(object sender, RoutedEventArgs e)
    {
        // Reverses subscriptions made elsewhere. The bound flags prevent removing handlers that
        // were never added. Clearing the anchorable reference makes a later
        // _SetDrawingToolbarVisible rebind to whichever host exists at that point.
        TiledMarkingViewportState.Changed -= RefreshTilingSwitch;
        SpaceNavigator.DeInit();
        _DetachViewportModeListener();
        _DetachThreeDWorkflow();
        if (_DrawingToolbarAnchorable != null && _DrawingToolbarAnchorableVisibilityBound)
        {
            _DrawingToolbarAnchorable.IsVisibleChanged -= _DrawingToolbarAnchorable_IsVisibleChanged;
            _DrawingToolbarAnchorableVisibilityBound = false;
            _DrawingToolbarAnchorable = null;
        }
        if (DrawingToolbar != null && _DrawingToolbarControlVisibilityBound)
        {
            DrawingToolbar.IsVisibleChanged -= _DrawingToolbarControl_IsVisibleChanged;
            _DrawingToolbarControlVisibilityBound = false;
        }
    }

    private void _EnsureDrawingToolbarInitialized()
    {
        StartupProfiler.Mark("DrawingToolbar.Ensure.Begin");
        // Sets the suppression flag so the visibility handlers fired while attaching and showing
        // the toolbar leave the requested visibility alone. The finally restores the saved value,
        // so nesting with _SetDrawingToolbarVisible stays correct.
        bool suppressVisibilityEvents = _Updating3DModeVisibility;
        _Updating3DModeVisibility = true;
        try
        {
            // A return inside the try still runs the finally, so the flag is restored and the end
            // mark is written even when the toolbar or the docking host is missing.
            if (DrawingToolbar == null || Docking == null) return;
            _EnsureDrawingToolbarAttached();
            if (!_DrawingToolbarControlVisibilityBound)
            {
                DrawingToolbar.IsVisibleChanged += _DrawingToolbarControl_IsVisibleChanged;
                _DrawingToolbarControlVisibilityBound = true;
            }
            // Re-applies the last requested visibility, so a toolbar the user hid stays hidden
            // after it is re-attached.
            _SetDrawingToolbarVisible(_DrawingToolbarRequestedVisible);
            UpdateToolbarRowsVisibility();
        }
        finally
        {
            _Updating3DModeVisibility = suppressVisibilityEvents;
            StartupProfiler.Mark("DrawingToolbar.Ensure.End");
        }
    }

    private bool _DrawingToolbarHasCurrentRowHost()
    {
        if (DrawingToolbar == null) return false;
        // True when any top or bottom toolbar row already contains the drawing toolbar.
        return GetToolbarRows().Concat(GetBottomToolbarRows()).Any(RowContainsDrawingToolbar);
    }

    private void _EnsureDrawingToolbarAttached()
    {
        // Leaves the toolbar where it is if it is floating, already in a toolbar row, or already
        // in a docking visibility host. Only a toolbar with no placement is moved.
        if (DrawingToolbar == null || DrawingToolbar.IsFloating || _DrawingToolbarHasCurrentRowHost() ||
            Docking?.GetToolbarVisibilityHost(DrawingToolbar) != null)
        {
            return;
        }
        // Detaches the toolbar from any previous parent and makes it vertical. It is then appended
        // on the right side of the panel named DocumentExplorer, in its first column.
        DisconnectToolbar(DrawingToolbar);
        SetToolbarOrientation(DrawingToolbar, Orientation.Vertical);
        Docking?.AddToolbarToPanelSide(DrawingToolbar, "DocumentExplorer", isLeftSide: false, insertIndex: -1, columnIndex: 0);
        // If that panel produced no host, falls back to appending the toolbar on the window's left
        // side.
        if (Docking?.GetToolbarVisibilityHost(DrawingToolbar) == null)
            Docking?.AddToolbarToSide(DrawingToolbar, isLeft: true, insertIndex: -1);
    }

    private bool _IsDrawingToolbarShown()
    {
        // A floating toolbar counts as shown whatever its host. Otherwise the control must itself
        // be Visible, and either its docking host is visible or, with no host, it sits in a
        // toolbar row.
        if (DrawingToolbar == null) return false;
        if (DrawingToolbar.IsFloating) return true;
        var host = Docking?.GetToolbarVisibilityHost(DrawingToolbar);
        if (DrawingToolbar.Visibility != Visibility.Visible) return false;
        return host?.IsVisible == true || (host == null && _DrawingToolbarHasCurrentRowHost());
    }

    private void _SetDrawingToolbarVisible(bool visible)
    {
        // With no toolbar control, the state is forced to hidden and the toolbox visibility is
        // recomputed.
        if (DrawingToolbar == null)
        {
            IsDrawingToolbarVisible = false;
            _ApplyDrawingToolboxVisibility();
            return;
        }
        // Suppresses the visibility handlers during the change so they do not rewrite the
        // requested state. The previous value is restored in the finally.
        bool previous = _Updating3DModeVisibility;
        _Updating3DModeVisibility = true;
        try
        {
            if (visible)
            {
                _EnsureDrawingToolbarAttached();
                Docking?.ShowToolbarVisibilityHost(DrawingToolbar);
            }
            // The host can change after attaching, so the IsVisibleChanged subscription follows
            // the current host. The old host is unhooked only if it had been bound, and the bound
            // flag is set only when a new host exists.
            var host = Docking?.GetToolbarVisibilityHost(DrawingToolbar);
            if (!ReferenceEquals(_DrawingToolbarAnchorable, host))
            {
                if (_DrawingToolbarAnchorable != null && _DrawingToolbarAnchorableVisibilityBound)
                    _DrawingToolbarAnchorable.IsVisibleChanged -= _DrawingToolbarAnchorable_IsVisibleChanged;
                _DrawingToolbarAnchorable = host;
                _DrawingToolbarAnchorableVisibilityBound = host != null;
                if (host != null) host.IsVisibleChanged += _DrawingToolbarAnchorable_IsVisibleChanged;
            }

            if (visible)
            {
                // When showing, a floating toolbar is left as it is. Hiding applies to floating
                // and docked toolbars alike.
                if (!DrawingToolbar.IsFloating)
                {
                    DrawingToolbar.ShowToolbar();
                    if (host != null && !host.IsVisible) host.Show();
                }
            }
            else
            {
                if (host is { IsVisible: true }) host.Hide();
                DrawingToolbar.HideToolbar();
            }
            // Records what is actually on screen, so a show request that fails to surface the
            // toolbar stores false.
            IsDrawingToolbarVisible = visible && _IsDrawingToolbarShown();
            _ApplyDrawingToolboxVisibility();
        }
        finally
        {
            _Updating3DModeVisibility = previous;
        }
    }

    /// <summary>
    /// Reacts to visibility changes of the docking host. Outside suppression, and only while this
    /// host is still the toolbar's registered host, the new visibility becomes the requested one.
    /// The toolbox request is set to the opposite, so hiding the toolbar asks for the toolbox and
    /// showing it withdraws the toolbox.
    /// </summary>
    private void _DrawingToolbarAnchorable_IsVisibleChanged(object? sender, EventArgs e)
    {
        if (_DrawingToolbarAnchorable == null) return;
        IsDrawingToolbarVisible = _IsDrawingToolbarShown();
        if (!_Updating3DModeVisibility && ReferenceEquals(Docking?.GetToolbarVisibilityHost(DrawingToolbar), _DrawingToolbarAnchorable))
        {
            _DrawingToolbarRequestedVisible = IsDrawingToolbarVisible;
            _DrawingToolboxRequestedVisible = !IsDrawingToolbarVisible;
        }
        _ApplyDrawingToolboxVisibility();
    }

    /// <summary>
    /// Same logic as the host handler, but for the toolbar control itself. The request is updated
    /// only while the toolbar is placed somewhere (floating, in a row or in a host), so flips
    /// during detachment do not count as user choices.
    /// </summary>
    private void _DrawingToolbarControl_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (DrawingToolbar == null) return;
        IsDrawingToolbarVisible = _IsDrawingToolbarShown();
        if (!_Updating3DModeVisibility && (DrawingToolbar.IsFloating || _DrawingToolbarHasCurrentRowHost() ||
            Docking?.GetToolbarVisibilityHost(DrawingToolbar) != null))
        {
            _DrawingToolbarRequestedVisible = IsDrawingToolbarVisible;
            _DrawingToolboxRequestedVisible = !IsDrawingToolbarVisible;
        }
        _ApplyDrawingToolboxVisibility();
    }

    /// <summary>
    /// Runs, in a fixed order, the output checks that must pass before the window may close. The
    /// first blocking check sets e.Cancel, may start stopping its work, and returns false, so the
    /// close has to be retried later. Example: with a multi-file job running, RequestStop is
    /// issued, a non-error message is published, and the later checks are never reached.
    /// commitWhenIdle is passed to the processing bar and the 3D run.
    /// </summary>
    private bool _TryPrepareOutputForWindowClose(
        System.ComponentModel.CancelEventArgs e,
        bool commitWhenIdle = false)
    {
        if (AppCommands.ActiveMultiFileMarkPanel is { HasActiveOperation: true } multiFilePanel)
        {
            multiFilePanel.RequestStop();
            e.Cancel = true;
            MarkingOperationFeedback.Publish("正在停止多文档作业，请等待收尾完成后再关闭窗口。", isError: false);
            return false;
        }
        // The multi-head check cancels the close without publishing a message here.
        if (IsMultiHeadWorkspaceActive && !CanCloseMultiHeadWorkspace())
        {
            e.Cancel = true;
            return false;
        }

        if (_TilingPanel?.HasActiveOperation == true)
        {
            _TilingPanel.CancelDockedOperation("cancel requested");
            e.Cancel = true;
            return false;
        }

        if (AppCommands.IsRotaryWorkflowBusy)
        {
            AppCommands.StopRotaryWorkflowForShutdown();
            e.Cancel = true;
            return false;
        }

        // Only an explicit false from the processing bar blocks the close; a null bar passes. An
        // error message already on display is not replaced by the Stopping text.
        if (GlobalProcessingBar?.TryPrepareForWindowClose(commitWhenIdle) == false)
        {
            e.Cancel = true;
            if (MarkingOperationFeedback.Current?.IsError != true)
                MarkingOperationFeedback.Publish(MechanicalZControlText.T("Stopping"));
            return false;
        }
        // If the 3D hardware run refuses after the processing bar has already committed, that
        // commit is undone so the bar does not stay in a closing state.
        if (!_TryPrepareNormalThreeDWindowClose(e, commitWhenIdle))
        {
            if (commitWhenIdle)
                GlobalProcessingBar?.CancelWindowCloseCommit();
            return false;
        }

        return true;
    }

    private bool _TryPrepareNormalThreeDWindowClose(
        System.ComponentModel.CancelEventArgs e,
        bool commitWhenIdle = false)
    {
        if (!_NormalThreeDHardwareRun.TryPrepareForWindowClose(commitWhenIdle))
        {
            e.Cancel = true;
            MarkingOperationFeedback.Publish(MechanicalZControlText.T("Stopping"));
            return false;
        }
        return true;
    }

    private void _MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Pending multi-file persistence blocks the close unless a crash shutdown is under way.
        if (!CrashHandler.IsCrashShutdown && AppCommands.ActiveMultiFileMarkPanel?.HasPendingPersistence == true)
        {
            e.Cancel = true;
            MarkingOperationFeedback.Publish(
                Tr.T("MultiFile_SavePendingBeforeClose"),
                isError: true);
            return;
        }
        // In a crash shutdown the cancel checks are skipped. Every workflow and output is stopped
        // or disposed, device monitoring is released, and e.Cancel is forced to false so the close
        // proceeds.
        if (CrashHandler.IsCrashShutdown)
        {
            AppCommands.StopRotaryWorkflowForShutdown();
            StopTiledOutputForShutdown();
            MultiHeadCc3dRunCoordinator.StopAllForShutdown();
            TELVIBEX.Interaction.Panels.Relief.ReliefDynamicFocusOutputHost.ClearIfCurrent(this);
            TELVIBEX.Interaction.Dialogs.Tpm.TpmMarkingOutputHost.ClearIfCurrent(this);
            DisposeRotaryCc3dOutput();
            StopReliefAuxiliaryForShutdown();
            DisposeReliefOpticalFocusRuntime();
            DisposeReliefMechanicalStageOutput();
            _NormalThreeDHardwareRun.StopForShutdown();
            try
            {
                // Wait limits the executor stop to five seconds; a timeout simply lets the close
                // continue.
                _NormalThreeDProcessingExecutor.StopAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                // The process is already terminating after an unrecoverable error.
            }
            e.Cancel = false;
            _DeviceHotplug?.Dispose();
            try
            {
                _DeviceMonitor?.Dispose();
            }
            catch (Exception)
            {
                // The process is already terminating after an unrecoverable error.
            }
            _DeviceMonitor = null;
            return;
        }
        // On the normal path the preparation checks run without committing, and a false result
        // leaves e.Cancel set.
        if (!_TryPrepareOutputForWindowClose(e))
            return;

        // Clear dirty flags after all normal close-cancel checks.
        if (AppContext.CommandLine?.EnableUiPipelineTest == true)
        {
            // Under the UI pipeline test, the unsaved-change flags of all open models are reset
            // before PrepareWindowClose runs.
            var controller = AppContext.Current?.DocumentController;
            if (controller != null)
                foreach (var model in controller.GetOpenModels().Where(model => model.HasUnsavedChanges))
                    model.ResetUnsavedChanges();
        }
        // The close-preparation command receives the same event args.
        AppCommands.PrepareWindowClose.Execute(e);
    }

    internal void QueueStartupShow(System.Action show)
    {
        // Defers the show at Background priority and keeps the operation so OnClosing can pause or
        // abort it. The callback clears the field before showing, so a finished operation is never
        // touched afterwards.
        _pendingStartupShow = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new System.Action(() =>
            {
                _pendingStartupShow = null;
                show();
            }));
    }

    /// <summary>
    /// Set at the start of a close attempt. It reverts when that attempt is cancelled or throws,
    /// and stays true once a close is accepted.
    /// </summary>
    internal bool IsCloseAttemptInProgress { get; private set; }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        bool wasAlreadyClosing = IsCloseAttemptInProgress;
        // A nested OnClosing during an ongoing attempt leaves the pending show alone; only the
        // outermost attempt manages it.
        var pendingStartupShow = wasAlreadyClosing
            ? null
            : _pendingStartupShow;
        // While the close checks run, a pending show is lowered to Inactive so it cannot display
        // the window mid-close.
        if (pendingStartupShow is { Status: System.Windows.Threading.DispatcherOperationStatus.Pending })
            pendingStartupShow.Priority = System.Windows.Threading.DispatcherPriority.Inactive;

        bool closingCompleted = false;
        IsCloseAttemptInProgress = true;
        try
        {
            OnClosingCore(e);
            closingCompleted = true;
        }
        finally
        {
            // A cancelled or throwing attempt restores the previous flag, so a nested call goes
            // back to true and an outermost call goes back to false.
            if (e.Cancel || !closingCompleted)
                IsCloseAttemptInProgress = wasAlreadyClosing;

            if (pendingStartupShow is { Status: System.Windows.Threading.DispatcherOperationStatus.Pending })
            {
                // A close cancelled normally resumes the show at Background priority. A close that
                // proceeds, or one that threw, aborts the show and forgets it.
                if (closingCompleted && e.Cancel)
                {
                    pendingStartupShow.Priority = System.Windows.Threading.DispatcherPriority.Background;
                }
                else
                {
                    pendingStartupShow.Abort();
                    _pendingStartupShow = null;
                }
            }
        }
    }

    private void OnClosingCore(System.ComponentModel.CancelEventArgs e)
    {
        // base.OnClosing runs first so Closing handlers can cancel. A crash shutdown or an
        // existing cancel ends the method here.
        base.OnClosing(e);
        if (CrashHandler.IsCrashShutdown || e.Cancel) return;
        if (AppCommands.ActiveMultiFileMarkPanel?.HasPendingPersistence == true)
        {
            e.Cancel = true;
            MarkingOperationFeedback.Publish(
                Tr.T("MultiFile_SavePendingBeforeClose"),
                isError: true);
            return;
        }
        // commitWhenIdle is true here, so idle output components commit to closing. The finally
        // undoes that commit on any later cancel or exception.
        if (!_TryPrepareOutputForWindowClose(e, commitWhenIdle: true))
            return;
        bool success = false;
        try
        {
            // Either the rotary workflow or the docked tiling panel can refuse to close; the
            // tiling panel blocks only on an explicit false.
            if (!AppCommands.TryCloseActiveRotaryWorkflow() ||
                _TilingPanel?.TryCloseDocked() == false)
            {
                e.Cancel = true;
                return;
            }
        // Window placement, settings and the dock layout are saved only outside the sandbox.
        if (!e.Cancel && !AppContext.IsInSandbox)
        {
            WindowPlacement.SaveWindowPlacement(Current, "MainWindowPlacement");
            AppContext.Current.SaveSettings();
            Docking?.SaveCurrentLayout();
        }
        if (!e.Cancel)
        {
            // Outputs and output hosts are stopped and disposed first, and the 3D executor gets up
            // to five seconds. Crash snapshots of open models are then discarded. Finally the
            // board reconcile is cancelled and the hotplug coordinator, device monitor and SDK
            // endpoint are released.
            StopTiledOutputForShutdown();
            MultiHeadCc3dRunCoordinator.StopAllForShutdown();
            TELVIBEX.Interaction.Panels.Relief.ReliefDynamicFocusOutputHost.ClearIfCurrent(this);
            TELVIBEX.Interaction.Dialogs.Tpm.TpmMarkingOutputHost.ClearIfCurrent(this);
            DisposeRotaryCc3dOutput();
            StopReliefAuxiliaryForShutdown();
            DisposeReliefOpticalFocusRuntime();
            DisposeReliefMechanicalStageOutput();
            try
            {
                _NormalThreeDProcessingExecutor.StopAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }
            CrashRecoveryStore.DiscardSnapshots(AppContext.Current?.DocumentController?.GetOpenModels());
            try
            {
                // Cancel can throw ObjectDisposedException if the token source was already
                // disposed. That case is ignored, and the field is cleared either way.
                _DeviceReconcileCancellation?.Cancel();
            }
            catch (ObjectDisposedException) { }
            _DeviceReconcileCancellation = null;
            _DeviceHotplug?.Dispose();
            try
            {
                _DeviceMonitor?.Dispose();
            }
            catch (Exception)
            {
            }
            _DeviceMonitor = null;
            _PlanarSdkEndpoint?.Dispose();
            _PlanarSdkEndpoint = null;
        }

        success = true;
        }
        finally
        {
            // success stays false if anything above threw. In that case, or on cancel, both the 3D
            // run and the processing bar drop their close commitment.
            if (e.Cancel || !success)
                _NormalThreeDHardwareRun.CancelWindowCloseCommit();
            if (e.Cancel || !success)
                GlobalProcessingBar?.CancelWindowCloseCommit();
        }
    }

    void _MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys typed into text boxes are left to those boxes. All other keys go to the model's
        // global handler, whose result sets Handled.
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;

        e.Handled = Model.GlobalKeyDown(e);
    }

    void _MainWindow_OnSourceInitialized(object? sender, EventArgs e)
    {
        StartupProfiler.Mark("MainWindow.SourceInitialized.Enter");
        IntPtr hwnd = new WindowInteropHelper(this).Handle;

        // Registers the window for shell file drops and lets WM_DROPFILES through the message
        // filter, so drops from lower-privilege processes reach WndProc.
        Win32Api.DragAcceptFiles(hwnd, true);
        Win32Api.ChangeWindowMessageFilterEx(hwnd, Win32Api.WM_DROPFILES, Win32Api.MSGFLT_ALLOW, IntPtr.Zero);

        // 允许从低权限进程发来的 WM_COPYDATA / WM_COPYGLOBALDATA 消息
        Win32Api.ChangeWindowMessageFilterEx(hwnd, Win32Api.WM_COPYDATA, 1, IntPtr.Zero);
        Win32Api.ChangeWindowMessageFilterEx(hwnd, 0x0049, 1, IntPtr.Zero);
        StartupProfiler.Mark("MainWindow.SourceInitialized.Win32HooksReady");

        // Prefers the window's own presentation source and falls back to a lookup by handle.
        // Without a source no hook is added, and WndProc never runs.
        HwndSource? source = (PresentationSource.FromVisual(this) as HwndSource) ?? HwndSource.FromHwnd(hwnd);
        if (source != null) source.AddHook(WndProc);
        if (AppContext.HardwareAccessAllowed)
        {
            // The coordinator receives the connect and disconnect callbacks, an error logger that
            // records the device path and the exception, and an isConnected check that matches
            // board device paths case-insensitively.
            _DeviceHotplug = new Laser.Protocol.SOLROVIA.CC3DHotplugCoordinator(
                _ConnectArrivedBoardAsync,
                _DisconnectRemovedBoardAsync,
                (path, ex) => MarkPipelineTimingLog.Write(
                    MarkPipelineTimingLog.NewOperationId("board-hotplug-error"),
                    "StageCompleted",
                    "LaserBoard.HotplugReconcile",
                    null,
                    "Error",
                    new Dictionary<string, object?> { ["devicePath"] = path },
                    ex),
                isConnected: path => LaserHardwareServiceFactory.BoardManager.Boards.Any(
                    board => string.Equals(board.DevicePath, path, StringComparison.OrdinalIgnoreCase)
                             && board.IsConnected));
            // Handlers are attached before Subscribe so that no arrival notification arrives
            // without a handler.
            _DeviceMonitor = new TELVIBEXDeviceMonitor();
            _DeviceMonitor.BoardArrived += _OnBoardArrived;
            _DeviceMonitor.BoardRemoved += _OnBoardRemoved;
            StartupProfiler.Mark("MainWindow.SourceInitialized.DeviceMonitorSubscribe.Begin");
            _DeviceMonitor.Subscribe(hwnd);
            StartupProfiler.Mark("MainWindow.SourceInitialized.DeviceMonitorSubscribe.End");
            _PlanarSdkEndpoint = new PlanarSdkEndpoint(CreatePlanarSdkEngine(LaserHardwareServiceFactory.BoardManager));
        }
        // Re-check after Subscribe so any arrival captured between the initial
        // board open and Win32 notification registration is not lost.
        if (!AppContext.IsInSandbox && AppContext.HardwareAccessAllowed)
        {
            // The token source is kept so that closing can cancel this reconcile; the task itself
            // is not awaited.
            _DeviceReconcileCancellation = new System.Threading.CancellationTokenSource();
            _ = _ReconcilePresentBoardsAfterSubscribeAsync(
                _DeviceReconcileCancellation.Token);
        }

        // 加载窗口布局（沙箱内跳过布局持久化）
        if (!AppContext.IsInSandbox && !StartupProfiler.SkipWindowPlacementForBenchmark)
        {
            StartupProfiler.Mark("MainWindow.SourceInitialized.WindowPlacement.Begin");
            WindowPlacement.LoadWindowPlacement(this, "MainWindowPlacement");
            StartupProfiler.Mark("MainWindow.SourceInitialized.WindowPlacement.End");
        }
        else if (StartupProfiler.SkipWindowPlacementForBenchmark)
        {
            StartupProfiler.Mark("MainWindow.SourceInitialized.WindowPlacement.SkippedForBenchmark");
        }
        else
        {
            // In the sandbox, when not benchmarking, the saved placement is ignored and the window
            // is placed at the top-left corner.
            Left = 0;
            Top = 0;
        }
        StartupProfiler.Mark("MainWindow.SourceInitialized.Exit");
    }

    private async System.Threading.Tasks.Task _ReconcilePresentBoardsAfterSubscribeAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Passes the enumerator's device paths to the coordinator so that boards already present
        // are connected. Cancellation and failures are recorded only as profiler marks and
        // swallowed, because nothing awaits this task. A return on a null coordinator still
        // reaches the finally, which flushes the profiler.
        if (!AppContext.HardwareAccessAllowed) return;
        try
        {
            StartupProfiler.Mark("MainWindow.DeviceReconcile.Begin");
            var hotplug = _DeviceHotplug;
            if (hotplug == null) return;
            await hotplug.ReconcileAsync(
                SOLROVIADeviceEnumerator.FindDevicePaths, cancellationToken).ConfigureAwait(false);
            StartupProfiler.Mark($"MainWindow.DeviceReconcile.Connected.{LaserHardwareServiceFactory.BoardManager.Boards.Count}");
        }
        catch (System.OperationCanceledException)
        {
            StartupProfiler.Mark("MainWindow.DeviceReconcile.Cancelled");
        }
        catch (Exception)
        {
            StartupProfiler.Mark("MainWindow.DeviceReconcile.Failed");
        }
        finally
        {
            StartupProfiler.Flush("MainWindow.DeviceReconcile.End");
        }
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_ENABLE enables or disables the viewport windows together with the main window,
        // without marking the message handled.
        if (msg == Win32Api.WM_ENABLE) Docking.SetViewportWindowsEnabled(wParam.ToInt32() == 1);
        // WM_DROPFILES 为兼容检测
        if (msg == Win32Api.WM_DROPFILES)
        {
            handled = true;
            nint hDrop = wParam;
            // The first DragQueryFile call returns the number of dropped files. Capping it at one
            // means only the first file is imported. The reported length excludes the terminator,
            // hence the +1 buffer size.
            uint fileCount = Win32Api.DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            if (fileCount > 0) fileCount = 1; // 只支持单文件打开
            for (uint i = 0; i < fileCount; i++)
            {
                uint length = Win32Api.DragQueryFile(hDrop, i, null, 0);
                var sb = new System.Text.StringBuilder((int)length + 1);
                Win32Api.DragQueryFile(hDrop, i, sb, (uint)sb.Capacity);
                _ImportDroppedFile(sb.ToString());
            }
            // DragFinish releases the drop handle after the import.
            Win32Api.DragFinish(hDrop);
        }
        // WM_DEVICECHANGE：检测激光板热插拔
        else if (msg == Win32Api.WM_DEVICECHANGE)
        {
            // The message is marked handled only when the monitor recognizes it, and zero is
            // returned in every case.
            if (_DeviceMonitor?.HandleWmDeviceChange(wParam, lParam) == true)
            {
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    private void _OnBoardArrived(string devicePath)
    {
        if (!AppContext.HardwareAccessAllowed) return;
        // Every arrival is logged. Paths that fail the production device check are logged as
        // IgnoredVidPid and dropped; matching paths go to the coordinator without being awaited.
        string operationId = MarkPipelineTimingLog.NewOperationId("board-hotplug-arrival");
        MarkPipelineTimingLog.Write(
            operationId,
            "Observed",
            "LaserBoard.Hotplug",
            null,
            "Arrived",
            new Dictionary<string, object?> { ["devicePath"] = devicePath },
            null);
        if (!SOLROVIADeviceEnumerator.MatchesProductionDevicePath(devicePath))
        {
            MarkPipelineTimingLog.Write(
                operationId,
                "StageCompleted",
                "LaserBoard.HotplugConnect",
                null,
                "IgnoredVidPid",
                null,
                null);
            return;
        }
        _DeviceHotplug?.ArrivedAsync(devicePath);
    }

    /// <summary>设备移除处理。</summary>
    private void _OnBoardRemoved(string devicePath)
    {
        if (!AppContext.HardwareAccessAllowed) return;
        // Every removal is logged. Paths that fail the production device check are dropped without
        // a further log entry.
        string operationId = MarkPipelineTimingLog.NewOperationId("board-hotplug-removal");
        MarkPipelineTimingLog.Write(
            operationId,
            "Observed",
            "LaserBoard.Hotplug",
            null,
            "Removed",
            new Dictionary<string, object?> { ["devicePath"] = devicePath },
            null);
        if (!SOLROVIADeviceEnumerator.MatchesProductionDevicePath(devicePath))
            return;
        _DeviceHotplug?.RemovedAsync(devicePath);
    }

    private async System.Threading.Tasks.Task<bool> _ConnectArrivedBoardAsync(
        string devicePath,
        System.Threading.CancellationToken cancellationToken)
    {
        // Connects through the shared board manager, on behalf of the hotplug coordinator.
        return await _ConnectBoardAsync(
            LaserHardwareServiceFactory.BoardManager,
            devicePath,
            cancellationToken);
    }

    internal static async System.Threading.Tasks.Task _DisconnectRemovedBoardAsync(string devicePath)
    {
        // Logs Success when the board manager tracked the device and disconnected it, and
        // NotTracked otherwise.
        bool disconnected = await LaserHardwareServiceFactory.BoardManager
            .DisconnectRemovedDeviceAsync(devicePath).ConfigureAwait(false);
        string operationId = MarkPipelineTimingLog.NewOperationId("board-hotplug-disconnect");
        MarkPipelineTimingLog.Write(
            operationId,
            "StageCompleted",
            "LaserBoard.HotplugDisconnect",
            null,
            disconnected ? "Success" : "NotTracked",
            null,
            null);
    }

    private void ShowInitWaitWindow()
    {
        // Only one wait window exists at a time. It is owned by and centered on the main window,
        // topmost, and not resizable.
        if (_initWaitWindow != null) return;
        _initWaitWindow = new System.Windows.Window()
        {
            Title = Tr.T("MW_DeviceInitTitle"),
            Content = new TextBlock()
            {
                Text = Tr.T("MW_DeviceInitMessage"),
                Margin = new Thickness(24, 16, 24, 16),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Width = 320,
            Height = 100,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true
        };
        _initWaitWindow.Show();
    }

    private void CloseInitWaitWindow()
    {
        if (_initWaitWindow == null) return;
        // Close failures are ignored, and the field is cleared regardless so a new wait window can
        // be shown later.
        try { _initWaitWindow.Close(); } catch { }
        _initWaitWindow = null;
    }

    private string? _ExtractDropFile(DragEventArgs e)
    {
        // Returns the first dropped path only if the import command accepts it; otherwise returns
        // null.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var paths = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            if (paths != null)
            {
                string first = paths.First();
                if (ExchangeCommands.ImportDroppedFile.CanExecute(first))
                    return first;
            }
        }
        return null;
    }

    void _MainWindow_Drop(object sender, DragEventArgs e)
    {
        // Ignores drops already handled elsewhere and imports the first path. It does not check
        // CanExecute itself, and it passes null when no file list is present.
        if (e.Handled) return;
        string? path = null;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                path = files[0];
        }
        _ImportDroppedFile(path);
    }

    void _MainWindow_DragOver(object sender, DragEventArgs e)
    {
        string? path = _ExtractDropFile(e);
        // Shows the copy effect and marks the event handled only when the import command accepts
        // the path; otherwise the effects are left unchanged.
        if (ExchangeCommands.ImportDroppedFile.CanExecute(path))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }
}

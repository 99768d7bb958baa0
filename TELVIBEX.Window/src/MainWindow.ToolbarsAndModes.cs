/*
 * Covers several parts of the main window: logging recoverable tiled-marking failures, opening TPM
 * marking sessions on the UI thread behind a CC3D lease check, and routing the tiled panel's
 * Escape/F1/F2 shortcuts. It also resolves the workpiece and red-light working distance from
 * optical calibration and focus config files, and locks or unlocks editing chrome.
 * Dependency-property wrappers hold toolbar and panel visibility and the extension-axis and rotary
 * mode flags; the mode setters keep the relief editing workspace, the 3D model toolbar and the
 * processing bar in step. The marking-function dialog leaves the current workspace before it
 * enters another one. The constructor registers this window as the output host and wires lifecycle
 * events before it loads the XAML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

#pragma warning disable IDE1006 // 允许与源项目保持一致的大写开头成员名。

namespace TELVIBEX.Window
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Returns null, meaning no logging, for previews, hardware dark runs, or when there is no
        /// context. Otherwise it returns a callback bound to the context resolved now, not to
        /// whatever context is current when a failure arrives later.
        /// </summary>
        internal static Action<Exception>? CaptureTiledRecoverableFailure(
            bool preview,
            CoreContext? context = null)
        {
            if (preview || MarkPipelineTimingLog.IsHardwareDarkRun ||
                (context ?? CoreContext.Current) is not { } currentContext) return null;
            // Reads the logging settings once up front. If reading them throws, the error is
            // traced and null is returned, so settings trouble turns logging off instead of
            // failing inside every later callback.
            try { _ = currentContext.ProductionLoggingSettings; }
            catch (Exception loggingError)
            {
                Trace.TraceError("Tiled production log settings: " + loggingError);
                return null;
            }
            return error =>
            {
                // Only errors that TiledMarkingErrorText reports as able to wait for reconnect are
                // recorded. Null input and cancellations are dropped without logging.
                if (error is null || error is OperationCanceledException ||
                    !TiledMarkingErrorText.CanWaitForReconnect(error)) return;
                try
                {
                    // Text for a known execution failure wins; the generic tiling wording is used
                    // only when the formatter returns null.
                    var message = OperatorErrorText.FormatKnownExecutionFailure(error)
                                  ?? TiledMarkingErrorText.ForTiling(error);
                    currentContext.TryRecordProductionLog(
                        new ProductionLogRecord(ProductionLogEvent.ExecutionFailed, DateTimeOffset.Now)
                        {
                            Message = message
                        });
                }
                catch (Exception loggingError)
                {
                    // Failures while writing the record are traced and not rethrown, so the code
                    // that reported the error never sees a logging exception.
                    Trace.TraceError("Tiled recoverable production log: " + loggingError);
                }
            };
        }

        /// <summary>
        /// Cancellation is checked before any dispatch. Off the UI thread, the session is built at
        /// Send priority and any failure faults the returned task. On the UI thread it runs inline,
        /// so authorization or board errors are thrown straight out of this call instead.
        /// </summary>
        Task<ITpmMarkingSession> ITpmMarkingOutput.OpenSessionAsync(IDisposable lease, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!Dispatcher.CheckAccess())
                return Dispatcher.InvokeAsync(() => OpenTpmMarkingSession(lease, ct), DispatcherPriority.Send, ct).Task;
            return Task.FromResult(OpenTpmMarkingSession(lease, ct));
        }

        /// <summary>
        /// A session opens only if the lease is authorized for CC3D marking and exactly one
        /// selected board is connected with an SOLROVIA service. Any other case throws before a session
        /// exists.
        /// </summary>
        private ITpmMarkingSession OpenTpmMarkingSession(IDisposable lease, CancellationToken ct)
        {
            CancellationToken authorizedToken = default;
            ct.ThrowIfCancellationRequested();
            // The lease must be the one currently held for the Cc3dMarking capability; any other
            // lease is refused before the boards are even inspected.
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Cc3dMarking, out authorizedToken))
                throw new UnauthorizedAccessException("TPM requires the current CC3D marking lease.");
            var boards = LaserHardwareServiceFactory.BoardManager.SelectedBoards;
            // A null first entry fails the IsConnected check too, because the null-conditional
            // result is not true.
            if (boards.Count != 1 || boards[0]?.IsConnected != true ||
                boards[0].Service is not SOLROVIALaserHardwareService service)
                throw new InvalidOperationException(TpmPreviewText.T("BoardRequired"));
            // The compilation context takes the 3D field size in force at open time, so a later
            // field change does not reach a session that is already open.
            return new TpmCc3dSession(this, boards[0], service, lease,
                _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize, null),
                LaserDeviceState.CurrentType);
        }

        /// <summary>
        /// True only when a tiling panel exists, it was opened for the document now shown, and it
        /// is either open as a standalone window or is the machining-settings content docked right
        /// now. Switching documents makes this false, so the shortcuts stop applying.
        /// </summary>
        internal bool IsTiledPanelOwnerActive =>
            _TilingPanel is not null &&
            ReferenceEquals(_TilingPanelDocument, InteractiveContext.Current?.Document) &&
            (_TilingPanel.IsStandaloneOpen ||
             ReferenceEquals(Docking?.MachiningSettingsContent, _TilingPanel.DockedContent));

        /// <summary>
        /// _tiledMainActionPending covers the gap after a shortcut starts an action but before the
        /// panel reports HasActiveOperation. Without it, a second key press in that window could
        /// start another run.
        /// </summary>
        internal bool IsTiledPanelMainActionBusy =>
            IsTiledPanelOwnerActive && (_TilingPanel.HasActiveOperation || _tiledMainActionPending);

        internal bool IsTiledPanelMainPreviewActive =>
            IsTiledPanelMainActionBusy && _tiledMainPreview;

        /// <summary>
        /// Returns true when the key is consumed. Escape, or any of the three keys while busy, only
        /// stops a running panel operation. For example, F2 pressed during an F1 preview cancels
        /// the preview and does not start marking. When the action is pending but no operation is
        /// active yet, the key is swallowed and nothing is cancelled.
        /// </summary>
        internal bool TryHandleTiledPanelShortcut(Key key)
        {
            if (!IsTiledPanelOwnerActive || key is not (Key.Escape or Key.F1 or Key.F2)) return false;
            var panel = _TilingPanel;
            if (key == Key.Escape || panel.HasActiveOperation || _tiledMainActionPending)
            {
                if (panel.HasActiveOperation)
                    panel.CancelDockedOperation("bottom operation stop");
                return true;
            }
            // A held launch gate or an open manual calibration blocks the start. The operator gets
            // feedback and the key still counts as handled.
            if (LaserOperationLaunchGate.IsHeld)
            {
                MarkingOperationFeedback.Publish(TilingText.T("Busy"), true);
                return true;
            }
            if (ManualCalibrationSessionScope.IsActive)
            {
                MarkingOperationFeedback.Publish("正在手动校正，请先完成或关闭校正窗口。", true);
                return true;
            }
            // The flags are set before the fire-and-forget launch, so the processing-bar refresh
            // just below already sees the pending state. F1 means preview and F2 means a real run.
            _tiledMainPreview = key == Key.F1;
            _tiledMainActionPending = true;
            _ = RunTiledMainActionAsync(panel, _tiledMainPreview);
            Docking?.RefreshProcessingBarMode();
            return true;
        }

        /// <summary>
        /// Failures become operator feedback rather than faulting the discarded task. The finally
        /// block clears the pending flag even after an error, so the shortcuts do not stay blocked.
        /// </summary>
        private async Task RunTiledMainActionAsync(TiledMarkingDialog panel, bool preview)
        {
            try
            {
                await panel.RunDockedShortcutAsync(preview);
            }
            catch (Exception runError)
            {
                MarkingOperationFeedback.Publish(TiledMarkingErrorText.ForTiling(runError), true);
            }
            finally
            {
                _tiledMainActionPending = false;
                Docking?.RefreshProcessingBarMode();
            }
        }

        /// <summary>
        /// Lookup order: first a finite, positive working distance from the active lens preset.
        /// Next, the focus config path from the active optical binding. Failing that, the 3D lens
        /// file for the current area size with its extension swapped to .cfg. It returns null when
        /// no path results, the file is missing, or the config has no working distance. Parser
        /// exceptions propagate to the caller.
        /// </summary>
        internal static double? ReadWorkpieceReferenceDistance(ConfigParametersSettings settings)
        {
            var calibration = ConfigParametersSettingsExtensions.ResolveRuntimeSettings(settings).GetOpticalCalibration();
            if (double.IsFinite(calibration.ActiveLensPresetWorkingDistanceMm) &&
                calibration.ActiveLensPresetWorkingDistanceMm > 0d)
                return calibration.ActiveLensPresetWorkingDistanceMm;
            var focusConfigPath = calibration.ActiveOpticalBinding?.FocusConfigPath;
            if (string.IsNullOrWhiteSpace(focusConfigPath))
            {
                // The cast truncates the area size, so 110.9 mm selects the lens file for 110.
                var lensFilePath = calibration.GetThreeDLensFilePath((int)calibration.AreaSizeMm);
                if (!string.IsNullOrWhiteSpace(lensFilePath))
                    focusConfigPath = Path.ChangeExtension(lensFilePath, ".cfg");
            }
            if (string.IsNullOrWhiteSpace(focusConfigPath) || !File.Exists(focusConfigPath)) return null;
            var focusConfig = Mm3dFocusConfigParser.Load(focusConfigPath);
            return focusConfig.HasWorkingDistance ? focusConfig.WorkingDistance : null;
        }

        /// <summary>
        /// The possibly-null reference distance goes to Mm3dWorkpieceHeight.ResolveReference. IO,
        /// data and format failures are logged and replaced by the fixed 244 value. Any other
        /// exception still propagates.
        /// </summary>
        internal static double ReadRedLightWorkingDistance(ConfigParametersSettings settings)
        {
            try
            {
                return Mm3dWorkpieceHeight.ResolveReference(ReadWorkpieceReferenceDistance(settings));
            }
            catch (Exception readError) when (readError is IOException or InvalidDataException or FormatException)
            {
                HardwareRuntimeLog.Write("UI.RedLight.WorkingDistanceUnavailable", null, null, readError);
                return 244d;
            }
        }

        /// <summary>
        /// Falls back to default settings when there is no app context or no stored
        /// ConfigParametersSettings, so the lookup always gets a settings object.
        /// </summary>
        private static double? ReadCurrentWorkpieceReferenceDistance() =>
            ReadWorkpieceReferenceDistance(
                AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
                ?? new ConfigParametersSettings());

        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed main window.
        /// </summary>
        public static MainWindow? Current { get; private set; }

        /// <summary>
        /// Off the UI thread the call is queued with BeginInvoke and returns at once, so the lock
        /// is not yet applied when the caller continues.
        /// </summary>
        public void SetEditingLocked(bool locked)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetEditingLocked(locked)));
                return;
            }

            try
            {
                // Surface guides changes every property-panel/top-bar/viewport interaction to disabled,
                // independent of the property panel window lifetime. The bright modal content remains interactive.
                _surfaceGuideEditingLocked = locked;
                if (MenuBar is { } menusToLock) menusToLock.IsEnabled = !locked;
                if (ToolbarDockPanel is { } toolbarToLock) toolbarToLock.IsEnabled = !locked;
                if (ThreeDWorkflowBar is { } threeDQuickToolbar) threeDQuickToolbar.IsEnabled = !locked;
                Docking?.SetViewportEnabled(!locked);
                // The workflow refresh is scheduled after the flag and the enabled states change,
                // so the 3D workflow bar reflects the new lock state.
                _ScheduleThreeDWorkflowRefresh();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A plain cast, so replacing DataContext with a different type makes this throw, while a
        /// null DataContext gives null.
        /// </summary>
        public MainWindowModel Model => (MainWindowModel)DataContext;

        internal MainWindowProcessingParameterBar? GlobalProcessingBar =>
            Docking?.GlobalProcessingBar;

        /// <summary>
        /// The integer view goes through Mm3dFieldSize.RequireLegacyInteger. Callers that need the
        /// fractional field size should read CurrentNormalThreeDFieldSizeExact.
        /// </summary>
        internal int CurrentNormalThreeDFieldSize =>
            Mm3dFieldSize.RequireLegacyInteger(_CurrentThreeDFieldSize);

        internal double CurrentNormalThreeDFieldSizeExact => _CurrentThreeDFieldSize;

        public MainWindowDrawingToolbar DrawingToolbar { get; private set; }

        #region 视图面板显式状态属性
        /// <summary>
        /// These are WPF dependency-property wrappers. Bindings and styles call SetValue directly
        /// and skip the setter, so logic added to any of these setters would not run for bound
        /// changes.
        /// </summary>
        public bool IsDrawingToolbarVisible
        {
            get => (bool)GetValue(IsDrawingToolbarVisibleProperty);
            set => SetValue(IsDrawingToolbarVisibleProperty, value);
        }

        public bool IsStandardToolbarVisible
        {
            get => (bool)GetValue(IsStandardToolbarVisibleProperty);
            set => SetValue(IsStandardToolbarVisibleProperty, value);
        }

        public bool IsViewToolbarVisible
        {
            get => (bool)GetValue(IsViewToolbarVisibleProperty);
            set => SetValue(IsViewToolbarVisibleProperty, value);
        }

        public bool IsTransformToolbarVisible
        {
            get => (bool)GetValue(IsTransformToolbarVisibleProperty);
            set => SetValue(IsTransformToolbarVisibleProperty, value);
        }

        public bool IsVectorToolboxVisible
        {
            get => (bool)GetValue(IsVectorToolboxVisibleProperty);
            set => SetValue(IsVectorToolboxVisibleProperty, value);
        }

        public bool IsCurveToolbarVisible
        {
            get => (bool)GetValue(IsCurveToolbarVisibleProperty);
            set => SetValue(IsCurveToolbarVisibleProperty, value);
        }

        public bool IsTextPropertyToolbarVisible
        {
            get => (bool)GetValue(IsTextPropertyToolbarVisibleProperty);
            set => SetValue(IsTextPropertyToolbarVisibleProperty, value);
        }

        public bool IsPagePropertyToolbarVisible
        {
            get => (bool)GetValue(IsPagePropertyToolbarVisibleProperty);
            set => SetValue(IsPagePropertyToolbarVisibleProperty, value);
        }

        public bool IsDocumentExplorerVisible
        {
            get => (bool)GetValue(IsDocumentExplorerVisibleProperty);
            set => SetValue(IsDocumentExplorerVisibleProperty, value);
        }

        public bool IsLayerEditorVisible
        {
            get => (bool)GetValue(IsLayerEditorVisibleProperty);
            set => SetValue(IsLayerEditorVisibleProperty, value);
        }

        public bool IsPropertiesPanelVisible
        {
            get => (bool)GetValue(IsPropertiesPanelVisibleProperty);
            set => SetValue(IsPropertiesPanelVisibleProperty, value);
        }

        public bool IsMarkParamsPanelVisible
        {
            get => (bool)GetValue(IsMarkParamsPanelVisibleProperty);
            set => SetValue(IsMarkParamsPanelVisibleProperty, value);
        }

        public bool IsDimensionToolbarVisible
        {
            get => (bool)GetValue(IsDimensionToolbarVisibleProperty);
            set => SetValue(IsDimensionToolbarVisibleProperty, value);
        }

        /// <summary>
        /// Acts as a toggle. While the window exists, a call only closes it, and the Closed handler
        /// clears the field and the visibility flag. That handler also runs when the user closes
        /// the window, so the flag never stays stale.
        /// </summary>
        public void ToggleDimensionToolbarWindow()
        {
            if (_dimensionToolbarWindow is not null)
            {
                _dimensionToolbarWindow.Close();
                return;
            }

            _dimensionToolbarWindow = new DimensionToolbarWindow
            {
                Owner = this
            };
            _dimensionToolbarWindow.Closed += (s, e) =>
            {
                _dimensionToolbarWindow = null;
                IsDimensionToolbarVisible = false;
            };
            _dimensionToolbarWindow.Show();
            IsDimensionToolbarVisible = true;
        }

        public bool IsModel3DToolbarVisible
        {
            get => (bool)GetValue(IsModel3DToolbarVisibleProperty);
            set => SetValue(IsModel3DToolbarVisibleProperty, value);
        }

        public bool IsModelToolboxVisible
        {
            get => (bool)GetValue(IsModelToolboxVisibleProperty);
            set => SetValue(IsModelToolboxVisibleProperty, value);
        }

        public bool IsIn3DMode
        {
            get => (bool)GetValue(IsIn3DModeProperty);
            set => SetValue(IsIn3DModeProperty, value);
        }

        /// <summary>
        /// The private setter keeps changes inside SetExtensionAxis25DActive, which also updates
        /// the relief workspace and toolbars.
        /// </summary>
        public bool IsExtensionAxis25DActive
        {
            get => (bool)GetValue(IsExtensionAxis25DActiveProperty);
            private set => SetValue(IsExtensionAxis25DActiveProperty, value);
        }

        public bool IsRotaryAxisWindowActive
        {
            get => (bool)GetValue(IsRotaryAxisWindowActiveProperty);
            private set => SetValue(IsRotaryAxisWindowActiveProperty, value);
        }

        /// <summary>
        /// Normal 3D marking means neither the extension-axis workspace nor the rotary window is
        /// active.
        /// </summary>
        internal bool IsNormalThreeDMarkModeActive =>
            !IsExtensionAxis25DActive && !IsRotaryAxisWindowActive;

        /// <summary>
        /// At most one workspace controller has relief editing switched on. It is the given
        /// controller only when the extension axis is active and the controller is not disposed.
        /// The early return avoids toggling the same controller twice, and the old one is switched
        /// off before the new one is switched on.
        /// </summary>
        private void SyncReliefEditingWorkspace(WorkspaceController? controller)
        {
            var active = IsExtensionAxis25DActive && controller is { IsDisposed: false } ? controller : null;
            if (ReferenceEquals(_reliefEditingWorkspace, active)) return;
            var previous = _reliefEditingWorkspace;
            _reliefEditingWorkspace = active;
            previous?.SetReliefEditingActive(false);
            active?.SetReliefEditingActive(true);
        }

        internal bool IsCrystalWorkspaceActive =>
            IsExtensionAxis25DActive &&
            ReliefMarkPanelViewModel.Shared.IsCrystalWorkspaceActive;

        internal void SetExtensionAxis25DActive(bool active, bool crystal = false)
        {
            var panel = ReliefMarkPanelViewModel.Shared;
            // The red-light handoff is cancelled only when the mode or the crystal flag actually
            // changes. Crystal counts only when active: active=false with crystal=true still
            // stores crystal as false.
            if (IsExtensionAxis25DActive != active ||
                panel.IsCrystalWorkspaceActive != (active && crystal))
                // Workbench entry only changes mode. Keep the Marking panel's
                // primary/handoff coordinator until apply/cancel/activation.
                panel.CancelRedLightMarkHandoff();
            panel.SetCrystalWorkspaceActive(active && crystal);
            IsExtensionAxis25DActive = active;
            SyncReliefEditingWorkspace(InteractiveContext.Current?.WorkspaceController);
            // Entering turns off the normal 3D workspace. Leaving does not turn it back on here.
            if (active)
                Docking?.SetNormalThreeDWorkspaceActive(false);
            // The 3D model toolbar is suspended and hidden on both entry and exit. Errors from
            // hiding it are ignored so the mode change still completes.
            _Model3DToolbarSuspended = true;
            try { Model3DToolbar?.HideToolbar(); } catch { }
            _ApplyDrawingToolboxVisibility();
            // View-state entry/exit only adjusts workspace chrome. Material selection is deliberately
            // left to the right Marking panel and its modal Material Manager.
            IsModel3DToolbarVisible = false;
            // The model toolbox follows the docking layout's VerticalToolbox anchorable and is
            // hidden when there is no docking.
            IsModelToolboxVisible = Docking?.IsToolAnchorableVisible("VerticalToolbox") == true;
            Docking?.RefreshProcessingBarMode();
        }

        internal void SetRotaryAxisWindowActive(bool active)
        {
            // Like the extension-axis setter, entering turns off the normal 3D workspace and
            // leaving restores nothing; only the processing bar is refreshed.
            IsRotaryAxisWindowActive = active;
            if (active)
                Docking?.SetNormalThreeDWorkspaceActive(false);
            Docking?.RefreshProcessingBarMode();
        }

        /// <summary>
        /// 单轴台工作区不显示仿 DXF 的 3D 模型办公栏，避免和单轴控制面板并列占用上下边缘。
        /// 用户之前可见状态一并挂起，直到退出单轴台才按新的工作区重新决定。
        /// </summary>
        public void HideModelToolsForExtensionAxis()
        {
            _Model3DToolbarSuspended = true;
            try { Model3DToolbar?.HideToolbar(); } catch { }
            _ApplyDrawingToolboxVisibility();
        }
        #endregion

        private void ThreeDModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while an extension-axis or rotary workspace is active or a laser operation
            // holds the gate.
            if (IsExtensionAxis25DActive || IsRotaryAxisWindowActive || LaserOperationLaunchGate.IsHeld) return;
            var viewport = _GetActiveViewportController(null);
            // A viewport not locked to a plane is in 3D, so the click switches to 2D. A locked or
            // missing viewport switches to 3D and re-enables the 3D toolbar for that mode.
            if (viewport is { LockedToPlane: false })
            {
                ViewportCommands.Ensure2DViewForUser();
            }
            else
            {
                _Model3DToolbarVisibleIn3D = true;
                ViewportCommands.Ensure3DViewForUser();
            }
            _Update3DModeVisibility();
        }

        /// <summary>
        /// The button toggles, exiting any active workspace and otherwise opening the selection
        /// dialog; while tiling is active it opens the dialog, whose tiling items show then.
        /// </summary>
        private void ExtensionAxisButton_Click(object sender, RoutedEventArgs e)
        {
            // Any workspace other than None or Tiling is exited instead of opening the dialog.
            if (CurrentMarkingWorkspace is not (MarkingWorkspaceMode.None or MarkingWorkspaceMode.Tiling))
            {
                TryExitActiveMarkingFunction();
                return;
            }
            MarkingFunctionsButton_Click(sender, e);
        }

        private void MarkingFunctionsButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current mode flags so it can show the exit and tiling
            // choices that fit the present state.
            var dialog = new AxisModeSelectionDialog(
                IsExtensionAxis25DActive,
                IsRotaryAxisWindowActive,
                LaserOperationLaunchGate.IsHeld,
                IsIn3DMode,
                CurrentMarkingWorkspace == MarkingWorkspaceMode.Tiling,
                CurrentMarkingWorkspace == MarkingWorkspaceMode.MultiHead,
                IsCrystalWorkspaceActive)
            {
                Owner = this
            };
            if (!dialog.ShowDialog()) return;
            // Exit choices are handled before the busy check, so they are not blocked by the
            // held-gate warning below.
            if (dialog.SelectedMode is AxisModeSelectionDialog.AxisMode.ExitActiveMode
                or AxisModeSelectionDialog.AxisMode.HideTiling)
            {
                TryExitActiveMarkingFunction();
                return;
            }
            if (LaserOperationLaunchGate.IsHeld)
            {
                Messages.Warning(TilingText.T("Busy"), null, null);
                return;
            }
            // Modes that need a different workspace first try to leave the current one. If that
            // fails, the method returns without refreshing the marking-function entry.
            switch (dialog.SelectedMode)
            {
                case AxisModeSelectionDialog.AxisMode.ThreeD:
                    if (CurrentMarkingWorkspace != MarkingWorkspaceMode.ThreeD && !TryExitActiveMarkingFunction())
                        return;
                    // Choosing plain 3D drops any pending tiling-workspace request.
                    _tilingWorkspaceRequested = false;
                    ViewportCommands.Ensure3DViewForUser();
                    _Update3DModeVisibility();
                    break;
                case AxisModeSelectionDialog.AxisMode.ExtensionAxis25D:
                case AxisModeSelectionDialog.AxisMode.Crystal:
                    if (!TryEnterReliefWorkspace(dialog.SelectedMode == AxisModeSelectionDialog.AxisMode.Crystal))
                        return;
                    break;
                case AxisModeSelectionDialog.AxisMode.Rotary:
                    if (!UserSession.EnsurePermission(UserPermission.RotaryAxis, this))
                        return;
                    ShowRotaryAxisFunctionDialog(this);
                    break;
                case AxisModeSelectionDialog.AxisMode.TiledMarking:
                case AxisModeSelectionDialog.AxisMode.EnableTiling:
                    if (CurrentMarkingWorkspace != MarkingWorkspaceMode.Tiling && !TryExitActiveMarkingFunction())
                        return;
                    ShowTilingSettings();
                    break;
                case AxisModeSelectionDialog.AxisMode.XYControl:
                    MechanicalXYControlButton_Click(this, e);
                    break;
                case AxisModeSelectionDialog.AxisMode.AxisSettings:
                    MechanicalAxisSettingsButton_Click(this, e);
                    break;
                // LargeField opens the same lens settings dialog as the default calibration
                // button, but set up for the field table.
                case AxisModeSelectionDialog.AxisMode.LargeField:
                    OpenLensSettings(true);
                    break;
                case AxisModeSelectionDialog.AxisMode.MultiHeadLayout:
                    if (!UserSession.EnsurePermission(UserPermission.HardwareSettings, this))
                        return;
                    if (CurrentMarkingWorkspace != MarkingWorkspaceMode.MultiHead && !TryExitActiveMarkingFunction())
                        return;
                    Docking?.ProcessingParameterBar?.OpenMultiHeadLayout(this);
                    break;
            }
            RefreshMarkingFunctionEntry();
        }

        private void DefaultCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLensSettings(false);
        }

        /// <summary>
        /// The busy gate is checked before the permission prompt. After the modal dialog closes,
        /// whatever its result, the 3D field is reloaded from runtime settings and the processing
        /// bar is refreshed.
        /// </summary>
        private void OpenLensSettings(bool fieldTable)
        {
            if (LaserOperationLaunchGate.IsHeld)
            {
                Messages.Warning(TilingText.T("Busy"), null, null);
                return;
            }
            if (!UserSession.EnsurePermission(UserPermission.HardwareSettings, this)) return;
            var dialog = new LensSettingsDialog
            {
                Owner = this
            };
            if (fieldTable)
                dialog.ConfigureFieldTable();
            dialog.ShowDialog();
            RefreshNormalThreeDFieldFromRuntimeSettings(false, false);
            Docking?.RefreshProcessingBarMode();
        }

        private static void ShowRotaryAxisFunctionDialog(System.Windows.Window owner)
        {
            // A cancelled selection returns null and starts no workflow.
            if (RotaryAxisFunctionSelectionDialog.Choose(owner) is { } workflow)
                AppCommands.ShowRotaryWorkflow(workflow);
        }

        /// <summary>
        /// The popup always closes. While the extension-axis workspace stays active nothing else
        /// changes; otherwise a 3D viewport is switched back to 2D, but only if the toggle command
        /// allows it now.
        /// </summary>
        internal void CloseExtensionAxis()
        {
            ThreeDControlPopup.Close();
            if (IsExtensionAxis25DActive) return;
            var viewport = InteractiveContext.Current?.ViewportController
                           ?? InteractiveContext.Current?.WorkspaceController?.ActiveViewControlller;
            if (viewport is { LockedToPlane: false } &&
                ((RelayCommand)ViewportCommands.Toggle2DMode).CanExecute())
                ((RelayCommand)ViewportCommands.Toggle2DMode).Execute();
        }

        private readonly MechanicalZControlDraft _mechanicalZControlDraft = new();
        /// <summary>
        /// The program and speed-range sessions each load from their store's default path when the
        /// window is constructed.
        /// </summary>
        private readonly MechanicalZProgramSession _mechanicalZProgramSession =
            new(new MechanicalZProgramStore(MechanicalZProgramStore.DefaultPath));
        private readonly MechanicalZSpeedRangeSession _mechanicalZSpeedRangeSession =
            new(new MechanicalZSpeedRangeStore(MechanicalZSpeedRangeStore.DefaultPath));
        private readonly ReliefAuxiliaryRegistry _reliefAuxiliarySessions = new();
        /// <summary>
        /// Used as a concurrent set of open rotary sessions; the byte value carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<RotaryCc3dSession, byte> _rotarySessions = new();
        /// <summary>
        /// ConditionalWeakTable entries go away with their run or model key, so failure deliveries
        /// and tiling drafts do not keep finished runs or closed models alive.
        /// </summary>
        private readonly ConditionalWeakTable<NormalThreeDCc3dRunCoordinator.OwnedRun, RotaryPreviewFailureDelivery> _rotaryPreviewFailures = new();
        private SurfaceMappingMode _surfaceWrapMode = SurfaceMappingMode.Wrap;
        private readonly ConditionalWeakTable<TELVIBEX.Core.Topology.Model, TiledMarkingEditorDraft> _TilingDrafts = new();
        private readonly TiledMarkingPauseGate _tiledPause = new();
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any relief preview has run
        /// returns at once.
        /// </summary>
        private Task _ReliefWorkspacePreviewCompletion = Task.CompletedTask;

        public SpaceNavigator SpaceNavigator { get; } = new();
        private bool _Model3DToolbarVisibleIn3D = true; // 3D 模式下是否显示3D工具栏

        /// <summary>
        /// Starts suspended, so the 3D toolbar stays hidden until a workspace update clears the
        /// flag.
        /// </summary>
        private bool _Model3DToolbarSuspended = true; // ExtensionAxis 工作区下的临时抑制
        /// <summary>
        /// The run coordinator owns its own executor instance, separate from the one used for
        /// processing.
        /// </summary>
        private readonly NormalThreeDCc3dRunCoordinator _NormalThreeDHardwareRun =
            new(new NormalThreeDCc3dExecutor());
        private readonly NormalThreeDCc3dExecutor _NormalThreeDProcessingExecutor = new();

        private bool _DrawingToolboxRequestedVisible = true; // ExtensionAxis 结束后第一个画布恢复画图工具栏
        public MainWindow(MainWindowModel model)
        {
            StartupProfiler.Mark("MainWindow.Constructor.Enter");
            // Current and the static output hosts are assigned first, before InitializeComponent,
            // so code that runs while the XAML loads can already reach this window.
            Current = this;
            ReliefDynamicFocusOutputHost.Current = this;
            TpmMarkingOutputHost.Current = this;
            global::TELVIBEX.Core.Shapes.AutoTextEngine.UIProvider = new TELVIBEX.Interaction.Dialogs.KeyboardInputDialog.UIProvider();
            InitializeRotaryCc3dOutput();
            InitializeReliefMechanicalStageOutput();
            InitializeReliefOpticalFocusRuntime();
            ToolTipFixer.Install();
            DataContext = model;
            DrawingToolbar = new MainWindowDrawingToolbar();
            Loaded += _MainWindow_Loaded;
            Loaded += AttachMarkingFunctionEntry;
            // Unsubscribing before subscribing keeps a single RefreshTilingSwitch handler even if
            // Loaded fires more than once.
            Loaded += (_, _) =>
            {
                TiledMarkingViewportState.Changed -= RefreshTilingSwitch;
                TiledMarkingViewportState.Changed += RefreshTilingSwitch;
                RefreshTilingSwitch();
            };
            ContentRendered += _MainWindow_ContentRendered;
            Unloaded += _MainWindow_Unloaded;
            Unloaded += DetachMarkingFunctionEntry;
            Closing += _MainWindow_Closing;
            SourceInitialized += _MainWindow_OnSourceInitialized;
            DragOver += _MainWindow_DragOver;
            Drop += _MainWindow_Drop;
            KeyDown += _MainWindow_KeyDown;
            // PreviewKeyDown tunnels before KeyDown, so Escape stops a loaded mark before any
            // other window key handling sees it.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && MainWindowProcessingParameterBar.TryStopLoadedMarkFromEscape())
                    e.Handled = true;
            };
            StartupProfiler.Mark("MainWindow.InitializeComponent.Begin");
            InitializeComponent();
            StartupProfiler.Mark("MainWindow.InitializeComponent.End");
            RestoreLayerToolbarVisibility();
            var logo = Branding.Logo;
            // The default window icon is kept when branding supplies no logo.
            if (logo is not null)
                Icon = logo;
            _InitializeThreeDWorkflow();
        }

        /// <summary>
        /// The mode listener is detached first. If docking refuses to disconnect, it is re-attached
        /// to the same controller and nothing else changes.
        /// </summary>
        public void DisconnectViewportController(WorkspaceController controller)
        {
            _DetachViewportModeListener();
            if (!Docking.DisconnectViewportController(controller))
            {
                _AttachViewportModeListener(controller);
                return;
            }
            var activeController = InteractiveContext.Current?.WorkspaceController;
            // Relief editing moves to the active controller, or is cleared when the active
            // controller is the one being disconnected.
            SyncReliefEditingWorkspace(ReferenceEquals(activeController, controller) ? null : activeController);
            _Update3DModeVisibility();
            _AttachThreeDWorkflowDocument(InteractiveContext.Current?.Document);
        }

        /// <summary>
        /// The listener is detached before docking switches controllers and attached afterwards, so
        /// mode events from the old controller do not arrive during the switch. The field size and
        /// 3D visibility are refreshed after the document is attached.
        /// </summary>
        public void SetViewportController(WorkspaceController controller)
        {
            _DetachViewportModeListener();
            Docking.SetViewportController(controller);
            _AttachViewportModeListener(controller);
            _AttachThreeDWorkflowDocument(controller?.Workspace?.Model);
            RefreshNormalThreeDFieldFromRuntimeSettings(false, false);
            _Update3DModeVisibility();
        }
    }
}

/*
 * Runs the relief panel's mechanical Z axis (jog, home, set zero, go to focus), keeps the
 * focal-plane memo, drives the status lamps and routes 2.5D mark launches. Jog requests go from
 * buttons or arrow keys through JogFromInputAsync, JogAsync and JogCoreAsync. Each Z motion first
 * waits for any in-flight CC3D position read through FinishPendingZReadAsync. The _wizardZMoving
 * flag blocks overlapping motions and background reads, and _zStopVersion lets a stop abandon
 * operations waiting on a read. OnLampTick is the periodic driver: it throttles Z reads and
 * surface checks to once per second and syncs lamps and document state on each tick. Optical focus
 * mode bypasses mechanical Z for jogging, readout and live subscriptions.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    // 三维雕刻交互控制器。
    // 状态灯：负限位 / 回 0 信号 / 正限位。
    public partial class ThreeDMachiningControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Tries invariant culture with NumberStyles.Float first, then the current culture with
        /// default styles. A null box or unparseable text gives the fallback. For example, "1,5"
        /// fails the invariant parse (Float has no thousands separator) and may then parse as 1.5
        /// under a comma-decimal culture. Text such as "NaN" parses successfully, so callers still
        /// check IsFinite.
        /// </summary>
        private static double ParseBox(TextBox box, double fallback)
            => double.TryParse(box?.Text, System.Globalization.NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var v)
               || double.TryParse(box?.Text, out v) ? v : fallback;

        /// <summary>
        /// Direction gives the sign and the box gives only the magnitude. With direction -1 and
        /// text "-0.5", the step parses to -0.5 and the jog is -1 * 0.5 = -0.5 mm.
        /// </summary>
        internal Task JogFromInputAsync(int direction)
        {
            if (ReliefVm.IsOpticalFocus)
                return Task.CompletedTask;
            var boxText = JogStepBox.Text;
            // && binds tighter than ||, so this rejects input when both parses fail, when the step
            // is non-finite, or when it is exactly zero.
            if (!double.TryParse(boxText, System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double step) &&
                !double.TryParse(boxText, System.Globalization.NumberStyles.Float,
                    CultureInfo.CurrentCulture, out step) ||
                !double.IsFinite(step) || step == 0)
            {
                UpdateStatusVisual(AxisSettingsText.T("ZJogStepInvalid"));
                return Task.CompletedTask;
            }
            // Clears the status only when it still shows the invalid-step message, so unrelated
            // status text survives a valid jog.
            if (StlStatusText.Text == AxisSettingsText.T("ZJogStepInvalid"))
                UpdateStatusVisual(string.Empty);
            return JogAsync(direction * Math.Abs(step));
        }

        private async void OnJogUp(object sender, System.Windows.RoutedEventArgs e)
            => await JogFromInputAsync(1);
        private async void OnJogDown(object sender, System.Windows.RoutedEventArgs e)
            => await JogFromInputAsync(-1);

        /// <summary>
        /// Arrow keys are ignored while a TextBox has focus, so they keep editing text instead of
        /// moving the axis.
        /// </summary>
        private async void OnPanelKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
                return;
            var dir = e.Key == Key.Up ? 1 : e.Key == Key.Down ? -1 : 0;
            if (dir == 0)
                return;
            // Handled is set before any await, so the key stops routing even though the jog
            // finishes later.
            e.Handled = true;
            // 光学聚焦模式：光标键走光学点动，不点动机械 Z
            if (ReliefVm.IsOpticalFocus)
            {
                await RunOpticalAction(OpticalStepBox, () => ReliefVm.JogOpticalAsync(dir));
                return;
            }
            if (RejectDuringMarking(Tr.T("ThreeD_Action_MoveZAxis"))) return;
            // Drops repeated key-down events (for example, auto-repeat) while a key jog is still
            // awaiting. The finally clears the flag even when the jog throws.
            if (_keyJogBusy) return;
            _keyJogBusy = true;
            try { await JogFromInputAsync(dir); } finally { _keyJogBusy = false; }
        }

        /// <summary>
        /// The shared _wizardZMoving flag is also checked by OnHome, OnGoFocal and the background
        /// read. A jog that arrives while another motion runs is dropped, not queued. The interlock
        /// is refreshed after both setting and clearing the flag so it tracks the real state.
        /// </summary>
        private async Task JogAsync(double deltaMm)
        {
            if (_wizardZMoving)
                return;
            _wizardZMoving = true;
            UpdateMachiningInterlock();
            try { await JogCoreAsync(deltaMm); }
            finally
            {
                _wizardZMoving = false;
                UpdateMachiningInterlock();
            }
        }

        private async Task JogCoreAsync(double deltaMm)
        {
            if (ReliefVm.IsOpticalFocus)   // 光学模式：不点动机械 Z
                return;
            if (RejectDuringMarking(Tr.T("ThreeD_Action_MoveZAxis")))
                return;
            // Deltas below 1e-9 mm are treated as no motion.
            if (Math.Abs(deltaMm) < 1e-9)
                return;
            if (!Z.CanConvert)
            {
                ZPosText.Text = Tr.T("ThreeD_Status_ConfigureZ");
                return;
            }
            // Waits for a pending background read. If a stop happened during the wait, or the
            // position is still unreadable, the jog is abandoned.
            if (!await FinishPendingZReadAsync()) return;
            try
            {
                // Three routes: with CC3D the focus-finding jog gets the raw delta; without CC3D
                // it gets a move delegate; outside focus finding a plain jog is issued.
                if (Z.UsesCc3d && ReliefVm.IsFocusFinding)
                    await ReliefVm.RunFocusJogAsync(deltaMm);
                else if (ReliefVm.IsFocusFinding)
                    await ReliefVm.RunFocusJogAsync(() => Z.MoveByMmAsync(deltaMm, true));
                else
                    await Z.JogByMmAsync(deltaMm);
                UpdateZReadout();
            }
            catch (Exception error)
            {
                // The readout is refreshed on failure too, so it shows wherever the axis actually
                // stopped.
                UpdateZReadout();
                StlStatusText.Text = OperatorErrorText.Format(error);
            }
        }

        private async void OnHome(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_PhysicalHome"))) return;
            // Without CC3D and without a zero-signal input, homing cannot run. The current
            // position becomes the origin instead, and the operator sees the no-home-signal
            // status.
            if (!Z.UsesCc3d && !Z.Config.HasZeroSignal)
            {
                StlStatusText.Text = Tr.T("ThreeD_Status_NoHomeSignal");
                Z.ResetOrigin();
                UpdateZReadout();
                return;
            }
            // _wizardZMoving is tested again after the await because another motion may have
            // started while the read finished.
            if (_wizardZMoving || !await FinishPendingZReadAsync() || _wizardZMoving) return;
            _wizardZMoving = true;
            UpdateMachiningInterlock();
            // _homing makes OnZLive add the homing marker and stops OnLampTick from overwriting
            // the readout.
            _homing = true;
            ZPosText.Text = Tr.T("ThreeD_Status_Homing");
            bool ok = false;
            string? homeFailure = null;
            // A false result shows HomeFailed and an exception shows its formatted text. The flags
            // are cleared in finally before the status is written.
            try { ok = await Z.HomeAsync(); }
            catch (Exception error) { homeFailure = OperatorErrorText.Format(error); }
            finally
            {
                _homing = false;
                _wizardZMoving = false;
                UpdateMachiningInterlock();
                UpdateZReadout();
            }
            StlStatusText.Text = ok
                ? Tr.T("ThreeD_Status_HomeComplete")
                : homeFailure ?? Tr.T("ThreeD_Status_HomeFailed");
        }

        private void OnSetZero(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_SetZZero"))) return;
            try { Z.ResetOrigin(); UpdateZReadout(); }
            catch (Exception error) { StlStatusText.Text = OperatorErrorText.Format(error); }
        }

        private void OnStop(object sender, System.Windows.RoutedEventArgs e) => StopOperations();

        /// <summary>
        /// Incrementing _zStopVersion makes any FinishPendingZReadAsync already waiting return
        /// false, so that operation does not continue after the stop.
        /// </summary>
        private void StopOperations(bool returnGalvoCenter = false)
        {
            _zStopVersion++;
            _homing = false;
            // The mechanical stop is skipped in optical mode, while marking, or while a layer
            // commit is starting. Each stop swallows its own exceptions so the other stop and the
            // readout refresh still run.
            if (!ReliefVm.IsOpticalFocus && !ReliefVm.IsMarking && !_layerCommitStarting)
                try { Z.Stop(); } catch { }
            try { ReliefVm.StopOperations(returnGalvoCenter); } catch { }
            UpdateZReadout();
        }

        private async void OnSetFocal(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_SaveFocus")))
                return;
            if (!await FinishPendingZReadAsync()) return;
            try
            {
                // Reads a fresh position instead of the cached one, then stores it with three
                // decimals in invariant format so ParseBox reads it back unchanged.
                var current = await Z.RefreshPositionAsync();
                if (!double.IsFinite(current))
                    throw new InvalidOperationException(AxisSettingsText.T("ZNotRead"));
                FocalPlaneBox.Text = current.ToString("0.000", CultureInfo.InvariantCulture);
                SaveFocalMemo();
                UpdateZReadout();
            }
            catch (Exception error)
            {
                StlStatusText.Text = OperatorErrorText.Format(error);
                UpdateZReadout();
            }
        }

        private async void OnGoFocal(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_GoToFocus"))) return;
            if (_wizardZMoving || !await FinishPendingZReadAsync() || _wizardZMoving) return;
            _wizardZMoving = true;
            UpdateMachiningInterlock();
            try
            {
                // The NaN fallback turns empty or unparseable text into the ZFocusInvalid error
                // instead of a move to 0.
                var target = ParseBox(FocalPlaneBox, double.NaN);
                if (!double.IsFinite(target))
                    throw new InvalidOperationException(AxisSettingsText.T("ZFocusInvalid"));
                await Z.MoveToMmAsync(target);
                // The memo is saved only after the move succeeds.
                SaveFocalMemo();
                UpdateZReadout();
            }
            catch (Exception error)
            {
                StlStatusText.Text = OperatorErrorText.Format(error);
                UpdateZReadout();
            }
            finally
            {
                _wizardZMoving = false;
                UpdateMachiningInterlock();
            }
        }

        // 焦平面记忆带轴签名：轴运动学配置变化后旧记忆不再恢复。
        internal static string FocalAxisSignature(TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
            => string.Join('|',
                "CC3D:Z:2",
                config.PulsesPerRevolution.ToString(CultureInfo.InvariantCulture),
                config.LengthPerRevolution.ToString("R", CultureInfo.InvariantCulture),
                config.ScaleCompensation.ToString("R", CultureInfo.InvariantCulture),
                config.InvertDirection.ToString());

        /// <summary>
        /// Any change in pulses per revolution, length per revolution, scale compensation or
        /// direction inversion alters the signature and rejects the memo. The "R" format
        /// round-trips doubles, so equal values produce identical strings.
        /// </summary>
        internal static bool CanRestoreCc3dFocalMemo(ReliefFocalMemo? memo,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
            => memo is not null && double.IsFinite(memo.FocalMm) &&
                memo.AxisSignature == FocalAxisSignature(config);

        /// <summary>
        /// Stores whatever the box parses to, NaN included; restore rejects non-finite values. Only
        /// CC3D memos carry a signature, and a null CoreContext saves nothing.
        /// </summary>
        private void SaveFocalMemo()
        {
            try
            {
                CoreContext.Current?.SaveLocalSettings(FocalMemoKey, new ReliefFocalMemo
                {
                    FocalMm = ParseBox(FocalPlaneBox, double.NaN),
                    AxisSignature = Z.UsesCc3d ? FocalAxisSignature(Z.Config) : null
                });
            }
            catch { /* 记忆失败不影响操作 */ }
        }

        private void RestoreFocalMemo()
        {
            try
            {
                // For CC3D the box is cleared first, so a rejected memo leaves it empty rather
                // than holding a value from an earlier axis configuration. Non-CC3D keeps the
                // current text when the memo is rejected.
                if (Z.UsesCc3d)
                    FocalPlaneBox.Text = string.Empty;
                var memo = CoreContext.Current?.LoadLocalSettings<ReliefFocalMemo>(FocalMemoKey);
                // && binds before ||, so the signature check applies only to CC3D; other drivers
                // need just a finite value.
                if (memo is null || !double.IsFinite(memo.FocalMm) ||
                    Z.UsesCc3d && !CanRestoreCc3dFocalMemo(memo, Z.Config))
                    return;
                FocalPlaneBox.Text = memo.FocalMm.ToString("0.000", CultureInfo.InvariantCulture);
                StlStatusText.Text = Tr.T("ThreeD_Status_FocusRestored");
            }
            catch { /* 记忆失败不影响主流程 */ }
        }

        // 订阅什么 Z 取决于聚焦模式。
        // 光学聚焦模式 → 取消机械 Z 订阅；
        // 事件订阅只承接实时变化。
        internal void ConfigureGuideFocusMode()
        {
            if (ReliefVm.IsOpticalFocus)
            {
                if (_subscribedMechanicalZ is not null)
                    _subscribedMechanicalZ.PositionMmChanged -= OnZLive;
                _subscribedMechanicalZ = null;
                return;
            }
            var mechanicalZ = Z;
            // Resubscribes only when the driver instance changed, so the same Z is never
            // subscribed twice.
            if (!ReferenceEquals(mechanicalZ, _subscribedMechanicalZ))
            {
                if (_subscribedMechanicalZ is not null)
                    _subscribedMechanicalZ.PositionMmChanged -= OnZLive;
                _subscribedMechanicalZ = mechanicalZ;
                mechanicalZ.PositionMmChanged += OnZLive;
            }
            // _mechanicalMemoDriver is not cleared in optical mode. Returning to mechanical mode
            // with the same driver therefore resubscribes without restoring the memo again.
            if (!ReferenceEquals(mechanicalZ, _mechanicalMemoDriver))
            {   // 恢复只在机械 Z 驱动变化时做
                RestoreFocalMemo();
                _mechanicalMemoDriver = mechanicalZ;
            }
            UpdateZReadout();
        }

        private void OnFocusFinder(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_FindFocus"))) return;
            // The button label is refreshed even when the toggle throws, so it reflects whatever
            // state resulted.
            try { ReliefVm.ToggleFocusFinder(); } catch { /* 无加工上下文时忽略 */ }
            _UpdateFocusButton();
        }

        /// <summary>
        /// Calculation-request and interlock updates are queued with BeginInvoke. Wizard page,
        /// navigation, crystal frame and button updates run synchronously with Invoke.
        /// </summary>
        private void OnReliefVmPropChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_wizardInitializing)
                return;
            if (e.PropertyName is nameof(ReliefMarkPanelViewModel.HasOpticalCalibrationRequest)
                or nameof(ReliefMarkPanelViewModel.IsMarking)
                or nameof(ReliefMarkPanelViewModel.IsOpticalFocusBusy))
                Dispatcher.BeginInvoke(ProcessOpticalCalibrationRequest);
            // The `is ... or ...` pattern binds as one test, so this reads as: not mode-changing
            // and the property is one of the three.
            if (!_wizardModeChanging && e.PropertyName is nameof(ReliefMarkPanelViewModel.ProcessModeIndex)
                or nameof(ReliefMarkPanelViewModel.PanelModeIndex)
                or nameof(ReliefMarkPanelViewModel.HasLoadedPointCloudSource))
                Dispatcher.Invoke(UpdateWizardPage);
            else if (e.PropertyName is nameof(ReliefMarkPanelViewModel.IsFocusFinding)
                or nameof(ReliefMarkPanelViewModel.IsPreviewing) or nameof(ReliefMarkPanelViewModel.IsRedLightPreviewing)
                or nameof(ReliefMarkPanelViewModel.ModelSizeText) or nameof(ReliefMarkPanelViewModel.FollowPen))
                Dispatcher.Invoke(UpdateWizardNavigation);
            if (e.PropertyName is nameof(ReliefMarkPanelViewModel.HasSurfaceFocusRecord)
                or nameof(ReliefMarkPanelViewModel.IsSurfaceFocusApplied)
                or nameof(ReliefMarkPanelViewModel.IsSurfaceFocusMoving)
                or nameof(ReliefMarkPanelViewModel.IsOpticalFocusBusy)
                or nameof(ReliefMarkPanelViewModel.HasOpticalSurfaceFocus)
                or nameof(ReliefMarkPanelViewModel.OpticalSurfaceStatusText))
                Dispatcher.BeginInvoke(UpdateMachiningInterlock);
            // Deferred, and skipped if the control is unloaded. Otherwise the drive change
            // resubscribes Z and rebuilds the wizard page.
            if (e.PropertyName == nameof(ReliefMarkPanelViewModel.FocusDrive))
                Dispatcher.BeginInvoke(() => { if (!IsLoaded) return; ConfigureGuideFocusMode(); UpdateWizardPage(); });
            if (e.PropertyName is nameof(ReliefMarkPanelViewModel.CrystalSizeXMm)
                or nameof(ReliefMarkPanelViewModel.CrystalSizeYMm)
                or nameof(ReliefMarkPanelViewModel.CrystalSizeZMm))
                Dispatcher.Invoke(RefreshCrystalFrame);
            if (e.PropertyName == nameof(ReliefMarkPanelViewModel.IsFocusFinding))
                Dispatcher.Invoke(_UpdateFocusButton);
            else if (e.PropertyName == nameof(ReliefMarkPanelViewModel.IsRedLightPreviewing))
                Dispatcher.Invoke(_UpdateRedLightButton);
        }

        private void _UpdateFocusButton()
        {
            try
            {
                FocusFinderButton.Content = Tr.T(ReliefVm.IsFocusFinding ? "ThreeD_Button_StopTestMark" : "CalibV_TestMark");
            }
            catch { }
        }

        private void OnRedLightPreview(object sender, System.Windows.RoutedEventArgs e)
        {
            // While a red-light-to-mark handoff is pending, the button cancels the handoff instead
            // of toggling the preview.
            if (ReliefVm.IsRedLightMarkHandoffPending)
            {
                ReliefVm.CancelRedLightMarkHandoff();
                return;
            }
            if (RejectDuringMarking(Tr.T("ThreeD_Action_RedLightRange")))
            {
                MarkingOperationFeedback.Publish(StlStatusText.Text, true);
                return;
            }
            try { ReliefVm.ToggleRedLightPreview(); }
            catch (Exception error)
            {
                UpdateStatusVisual(OperatorErrorText.Format(error));
                MarkingOperationFeedback.Publish(StlStatusText.Text, true);
            }
            _UpdateRedLightButton();
        }

        private void _UpdateRedLightButton()
        {
            try
            {
                var isRed = ReliefVm.IsRedLightPreviewing;
                var text = Tr.T(isRed ? "ThreeD_Button_StopRedLight" : "ThreeD_Button_RedLightRange");
                RedLightButton.Content = text;
            }
            catch { }
        }

        /// <summary>
        /// Trims the text, then parses it as invariant and then current culture, both with Float
        /// styles. The value must be finite and greater than 0: "2.5" passes, while "0" or "abc"
        /// set value to 0, show a status naming the label and select the box for correction.
        /// </summary>
        private bool TryReadPositiveMillimeters(TextBox box, string label, out double value)
        {
            var text = box?.Text?.Trim();
            if ((double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) ||
                 double.TryParse(text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out value)) &&
                double.IsFinite(value) && value > 0)
            {
                return true;
            }

            value = 0;
            UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_InvalidPositiveMm"), label));
            box?.Focus();
            box?.SelectAll();
            return false;
        }

        private bool TryCommitCrystalSize()
        {
            if (!TryReadPositiveMillimeters(CrystalXBox,
                    Tr.T("ThreeD_Label_CrystalX"), out var x))
                return false;
            if (!TryReadPositiveMillimeters(CrystalYBox,
                    Tr.T("ThreeD_Label_CrystalY"), out var y))
                return false;
            // Both sizes are written only after both parse, so a bad Y leaves X unchanged in the
            // view model.
            ReliefVm.CrystalSizeXMm = x;
            ReliefVm.CrystalSizeYMm = y;
            return true;
        }

        private void OnMarkCrystalFrame(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_MarkFrame"))) return;
            if (!TryCommitCrystalSize()) return;
            ReliefVm.MarkCrystalFrameCommand?.Execute(null);
        }

        private void StartMark(IDisposable? routedLaunchLease = null)
        {
            // While a red-light handoff or workspace preview is active, the launch is retried
            // after the preview stops. The document, owner window and load version are captured
            // now, so the retry runs only if the same document, the same visible wizard load (or
            // the object workflow) and 2.5D mode are still current. The retry calls StartMark
            // without a lease.
            if (ReliefVm.IsRedLightMarkHandoffPending
                || ReliefDynamicFocusOutputHost.Current?.IsWorkspacePreviewActive == true)
            {
                routedLaunchLease?.Dispose();
                var document = InteractiveContext.Current?.Document;
                var owner = System.Windows.Window.GetWindow(this) as MainWindow ?? MainWindow.Current;
                int version = _wizardLoadVersion;
                ObserveRoutedMarkAsync(ReliefVm.RunAfterWorkspacePreviewStopsAsync(
                    () =>
                    {
                        StartMark();
                        return Task.FromResult(true);
                    },
                    () => (_objectWorkflow || (IsLoaded && IsVisible && version == _wizardLoadVersion))
                          && document == InteractiveContext.Current?.Document
                          && owner?.IsExtensionAxis25DActive == true));
                return;
            }
            // A launch request during a layer commit start acts as a stop.
            if (_layerCommitStarting)
            {
                routedLaunchLease?.Dispose();
                OnStop(this, null);
                return;
            }
            // A pending layer-height edit is applied first, and the lease is handed to that task.
            if (!_objectWorkflow && HasPendingReliefLayerHeightEdit())
            {
                ObserveRoutedMarkAsync(ApplyLayerHeightAsync(routedLaunchLease));
                return;
            }
            StartPreparedReliefMark(routedLaunchLease);
        }

        /// <summary>
        /// Each early return disposes the lease so a failed launch does not keep holding it.
        /// </summary>
        private void StartPreparedReliefMark(IDisposable? routedLaunchLease)
        {
            if (!TryPrepareWizardMark(false, true))
            {
                MarkingOperationFeedback.Publish(StlStatusText.Text, true);
                routedLaunchLease?.Dispose();
                return;
            }
            if (RejectDuringMarking(Tr.T("ThreeD_Action_StartTask")))
            {
                MarkingOperationFeedback.Publish(StlStatusText.Text, true);
                routedLaunchLease?.Dispose();
                return;
            }
            // 批量份数读不出时不起动标刻。
            var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow ?? MainWindow.Current;
            int? reliefBatchCopies = null;
            // Aborts only on an explicit false. A missing window or processing bar makes the
            // comparison null, and the mark proceeds with null copies.
            if (mainWindow?.GlobalProcessingBar?.TryReadReliefBatchCopies(ReliefVm, out reliefBatchCopies) == false)
            {
                routedLaunchLease?.Dispose();
                return;
            }
            ReadManualFocusOptions();
            // Applied after ReadManualFocusOptions so checkbox values cannot enable Z
            // pre-positioning in optical mode.
            if (ReliefVm.IsOpticalFocus)
            {
                ReliefVm.PrePositionZ = false;    // 光学聚焦模式下不做 Z 预定位
                ReliefVm.MarkAtCurrentZ = true;
            }
            ObserveRoutedMarkAsync(ReliefVm.ExecuteMarkAsync(
                routedLaunchLease,
                "普通 F2 → 2.5D 浮雕/深雕标刻",
                reliefBatchCopies));
        }

        /// <summary>
        /// Observer for fire-and-forget mark tasks. Cancellation is silent; any other fault is
        /// logged and shown to the operator.
        /// </summary>
        private static async Task ObserveRoutedMarkAsync(Task routedMarkTask)
        {
            try { await routedMarkTask; }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                HardwareRuntimeLog.Write("UI.25D.RoutedMarkFaulted",
                    "The routed 2.5D mark task faulted outside its normal core handlers.",
                    null, exception);
                MarkingOperationFeedback.Publish(OperatorErrorText.Format(exception), true);
            }
        }

        private void OnPreview(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("Dlg_Preview"))) return;
            ReadManualFocusOptions();
            ReliefVm.PreviewCommand?.Execute(null);
        }

        internal void ReadManualFocusOptions()
        {
            // Skipped in the crystal workspace, or in the object workflow unless it is loaded,
            // initialized and on the Motion page. This keeps fields from another page from
            // overwriting the view model.
            if (ReliefVm.IsCrystalWorkspaceActive ||
                (_objectWorkflow && (!IsLoaded || _wizardInitializing ||
                                     _reliefPage != ReliefWorkspacePage.Motion)))
                return;
            // An unparseable height becomes 0.
            ReliefVm.WorkpieceHeightMm = ParseBox(WorkpieceHeightBox, 0);
            ReliefVm.PrePositionZ = PrePosCheck.IsChecked == true;
            ReliefVm.MarkAtCurrentZ = MarkAtCurrentZCheck.IsChecked == true;
        }

        private void OnZLive(double mm)
        {
            // Live events can arrive off the UI thread and are re-posted to the dispatcher with
            // the same value.
            if (!Dispatcher.CheckAccess())
            { Dispatcher.BeginInvoke(new Action<double>(OnZLive), mm); return; }
            if (Z.UsesCc3d) mm = Z.PositionMm;  // live 值可能是读数前的瞬时态，按权威属性纠正
            ZPosText.Text = FormatZReadout(mm, _homing);
        }

        /// <summary>
        /// Never shows the homing marker and leaves the text untouched in optical mode.
        /// </summary>
        private void UpdateZReadout()
        {
            if (ReliefVm.IsOpticalFocus)
                return;
            ZPosText.Text = FormatZReadout(Z.PositionMm, false);
        }

        /// <summary>
        /// 12.3456 formats as "12.346". A non-finite value shows ZNotRead. During homing the number
        /// is inserted into the localized homing template.
        /// </summary>
        internal static string FormatZReadout(double positionMm, bool homing)
        {
            if (!double.IsFinite(positionMm))
                return AxisSettingsText.T("ZNotRead");
            var text = positionMm.ToString("0.000", CultureInfo.InvariantCulture);
            return homing ? string.Format(Tr.T("ThreeD_ZReadout_Homing"), text) : text;
        }

        private void StartCc3dZRefresh()
        {
            // The task is kept so FinishPendingZReadAsync can await it. _zReadBusy is set
            // synchronously before the read's first await, so it is already true when this
            // returns.
            if (!ReliefVm.IsOpticalFocus && !_zReadBusy)
                _zReadTask = RefreshCc3dZReadoutAsync();
        }

        private async Task<bool> FinishPendingZReadAsync()
        {
            // With no read in flight, motion may proceed at once.
            if (!_zReadBusy) return true;
            // Captured before awaiting, so a StopOperations call during the read is detected
            // afterwards.
            var version = _zStopVersion;
            await _zReadTask!;
            if (version != _zStopVersion) return false;
            if (double.IsFinite(Z.PositionMm)) return true;
            StlStatusText.Text = AxisSettingsText.T("ZNotRead");
            return false;
        }

        private async Task RefreshCc3dZReadoutAsync()
        {
            // Reads only for a connected CC3D axis that is idle: no motion, surface-focus move,
            // launch gate or other read. This keeps a read from interleaving with a move.
            if (ReliefVm.IsOpticalFocus || !Z.UsesCc3d || _zReadBusy || _wizardZMoving ||
                ReliefVm.IsSurfaceFocusMoving || TELVIBEX.Common.LaserOperationLaunchGate.IsHeld ||
                !Z.IsConnected)
                return;
            _zReadBusy = true;
            // A failed read is swallowed, and the finally still clears the busy flag and refreshes
            // the readout.
            try { await Z.RefreshPositionAsync(); }
            catch (Exception) { /* 再读失败不覆盖操作结果 */ }
            finally { _zReadBusy = false; UpdateZReadout(); }
        }

        private void OnLampTick(object? sender, System.EventArgs e)
        {
            // Z 读数由 PositionMmChanged 事件驱动；1 s 兜底刷新表面记录与机械 Z 开关量；
            // 光学模式下不刷新机械 Z 读出。
            if (DateTime.UtcNow >= _nextZRead)
            {
                // The next deadline is set from now, so surface checks and Z reads run at most
                // once per second whatever the timer interval.
                _nextZRead = DateTime.UtcNow.AddSeconds(1);
                if (ReliefVm.IsOpticalFocus)
                    ReliefVm.RefreshOpticalSurfaceValidity();
                else
                {
                    ReliefVm.RefreshSurfaceFocusValidity();
                    StartCc3dZRefresh();
                }
            }
            if (!ReliefVm.IsOpticalFocus)
            {
                var connected = Z.IsConnected;
                if (!_homing) UpdateZReadout();
                // CC3D takes its home input index from config and non-CC3D uses bit 0. The limit
                // lamps read bits 1 and 2 only for non-CC3D; with CC3D they stay off.
                var homeInput = Z.UsesCc3d ? Z.Config.Cc3dHomeInputIndex : 0;
                LampHome.Fill = connected && Z.ReadInputBit(homeInput) ? LampOn : LampOff;
                LampNeg.Fill = !Z.UsesCc3d && connected && Z.ReadInputBit(1) ? LampOn : LampOff;
                LampPos.Fill = !Z.UsesCc3d && connected && Z.ReadInputBit(2) ? LampOn : LampOff;
            }
            // All three syncs run before the test, so none is skipped. Any change rebuilds the
            // imported-model UI.
            bool typedSelectionSubscribed = EnsureSelectionSubscription();
            bool modelChanged = ReliefVm.SyncWithDocument();
            bool artworkChanged = ReliefVm.SyncWithSelection();
            if (modelChanged || artworkChanged || typedSelectionSubscribed)
                RefreshImportedModelUi();
            else
            {
                // Captured before the artwork refresh, so the source UI is rebuilt when an artwork
                // body was selected and the refresh reports false.
                bool hasArtworkBody = _selectedArtworkBody is not null;
                if (!RefreshSelectedArtworkUi(false) && hasArtworkBody)
                    RefreshImportedSourceUi();
            }
            ReliefVm.RefreshModelSizeFromLiveBody(false);
            EnsureWizardDocument();
            // Re-applies the current status text so its visual styling stays in step.
            UpdateStatusVisual(StlStatusText.Text);
            UpdateWizardNavigation();
            ProcessOpticalCalibrationRequest();
        }

        private void OnZAxisSetup(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_ModifyZParameters")))
                return;
            // Z parameters cannot change while a laser operation holds the launch gate.
            if (TELVIBEX.Common.LaserOperationLaunchGate.IsHeld)
            {
                StlStatusText.Text = AxisSettingsText.T("ZBusy");
                return;
            }
            var config = ReliefZAxisHost.Current.Config;
            if (Z.UsesCc3d)
            {
                // The CC3D dialog edits a snapshot. Edits reach the live config only through Apply
                // after OK, followed by save, stage refresh, memo restore (a changed signature
                // clears the focus box) and a fresh position read.
                var dialog = new MechanicalAxisSettingsDialog(
                    TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath),
                    MechanicalZAxisConfiguration.Snapshot(config), false,
                    null, null, null, null)
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                dialog.ShowZOnly();
                if (dialog.ShowDialog() == true)
                {
                    MechanicalZAxisConfiguration.Apply(dialog.EditedZSettings, config);
                    Z.SaveConfig();
                    ReliefVm.RefreshMechanicalStageConfiguration();
                    RestoreFocalMemo();
                    StartCc3dZRefresh();
                }
                return;
            }
            // The non-CC3D dialog is given the live config object; only saving and the readout
            // refresh follow OK.
            System.Windows.Window dlg = new ExtensionAxisSetupDialog(config,
                false, false, null)
            {
                Title = Tr.T("ThreeD_ZAxisWindowTitle"),
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true)
            {
                ReliefZAxisHost.Current.SaveConfig();
                UpdateZReadout();
            }
        }

        internal bool TryPrepareReliefSettings()
        {
            if (RejectDuringMarking(Tr.T("ThreeD_Action_ModifyProcessParameters")))
                return false;
            // Selection is synced first so CanOpenReliefSettings reflects the current selection.
            ReliefVm.SyncWithSelection();
            if (CanOpenReliefSettings) return true;
            ShowWizardMessage(Tr.T("ReliefWorkspace_CrystalHidden"));
            return false;
        }
    }
}

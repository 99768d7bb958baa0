/*
 * Edits the test-laser settings and runs either a continuous test emission or a manual
 * analog-voltage output through the CC3D executor, when the hardware service is the SOLROVIA one.
 * The constructor fills the controls from the shared settings object and subscribes to the
 * service's completion event. Edited values reach the settings only through SaveToSettings, which
 * runs on OK. While a run started here is in flight, _cc3dStop is non-null and serves as the
 * running flag. OK, Close and window closing then only request cancellation and set flags, and the
 * finally block in ToggleLaser_OnClick saves and closes once the executor stops.
 * SyncToggleButtonState recomputes every enabled and visible state from that flag, the analog-only
 * check and the laser type, and is called after each state change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Common;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class TestLaserDialog : System.Windows.Window
{
    /// <summary>
    /// Shared with the caller and changed only by SaveToSettings, so cancelling or closing the
    /// dialog leaves it untouched.
    /// </summary>
    private readonly ConfigParametersSettings _settings;
    /// <summary>
    /// Non-null exactly while a run started by this dialog is in flight; every handler treats it as
    /// the running flag, and the finally block in ToggleLaser_OnClick clears it.
    /// </summary>
    private CancellationTokenSource? _cc3dStop;
    private Task? _cc3dRun;
    /// <summary>
    /// Set by Close, OK or window closing during a run so the finally block closes the dialog once
    /// the executor has stopped; _saveAfterStop additionally saves and makes DialogResult true.
    /// </summary>
    private bool _closeAfterStop;
    private bool _saveAfterStop;
    /// <summary>
    /// Latest manual DA output: written on the UI thread with Volatile.Write and read by the
    /// executor through the AnalogPowerOutputUpdate delegate, so Apply changes a live output
    /// without restarting it.
    /// </summary>
    private CC3DAnalogPowerOutput? _pendingAnalog;

    /// <summary>
    /// Re-reads the factory instance on every access, so the subscribe in the constructor and the
    /// unsubscribe in OnClosed target whatever Instance returns at those two moments.
    /// </summary>
    private ILaserHardwareService Svc => LaserHardwareServiceFactory.Instance;

    public TestLaserDialog(ConfigParametersSettings settings, bool analogOnly = false)
    {
        _settings = settings;
        InitializeComponent();
        // Must run before LoadFromSettings, which clamps the stored port indices against the item
        // count of these combos.
        PopulatePortCombos();
        LoadFromSettings();
        AnalogOnlyCheck.IsChecked = analogOnly;
        UpdatePulseWidthPresentation();
        // Subscribed here and removed in OnClosed.
        Svc.TestLaserCompleted += OnTestLaserCompleted;
        Closed += OnClosed;
        Closing += OnClosing;
    }

    // ====================================================================
    // 管脚/触发下拉框
    // ====================================================================

    private void PopulatePortCombos()
    {
        // Sixteen entries, 0 to 15, so each item's index equals its port number, which
        // SaveToSettings relies on when it stores SelectedIndex.
        for (int i = 0; i < 16; i++)
        {
            OnPortCombo.Items.Add(new ComboBoxItem { Content = i.ToString() });
            OffPortCombo.Items.Add(new ComboBoxItem { Content = i.ToString() });
        }
    }

    // ====================================================================
    // 状态：从设置加载/保存
    // ====================================================================

    private void LoadFromSettings()
    {
        ManualUseMappingCheck.IsChecked = _settings.Cc3dManualDaUseVoltageMapping;
        ManualDa1Range.Text = _settings.Cc3dDa1FullScaleVolts.ToString(CultureInfo.InvariantCulture);
        ManualDa2Range.Text = _settings.Cc3dDa2FullScaleVolts.ToString(CultureInfo.InvariantCulture);
        FreqBox.Text = _settings.TestLaserFreqKHz.ToString(CultureInfo.InvariantCulture);
        PowerBox.Text = _settings.TestLaserPowerPercent.ToString(CultureInfo.InvariantCulture);
        // For fiber lasers the box shows FiberPrrHighWidthUs instead of the generic pulse width;
        // SaveToSettings writes back to the matching field.
        PulseWidthBox.Text = (_settings.LaserType == LaserDeviceType.Fiber
            ? _settings.FiberPrrHighWidthUs
            : _settings.TestLaserPulseWidthUs).ToString(CultureInfo.InvariantCulture);
        OnDelayBox.Text = _settings.TestLaserOnDelayUs.ToString(CultureInfo.InvariantCulture);
        OffDelayBox.Text = _settings.TestLaserOffDelayUs.ToString(CultureInfo.InvariantCulture);

        // Keeps an out-of-range stored port selectable, e.g. 20 becomes 15 and -1 becomes 0.
        OnPortCombo.SelectedIndex = Clamp(_settings.TestLaserOnPort, 0, OnPortCombo.Items.Count - 1);
        OffPortCombo.SelectedIndex = Clamp(_settings.TestLaserOffPort, 0, OffPortCombo.Items.Count - 1);
        // Any stored trigger mode other than 1 shows as index 0.
        OnTriggerCombo.SelectedIndex = _settings.TestLaserOnTriggerMode == 1 ? 1 : 0;
        OffTriggerCombo.SelectedIndex = _settings.TestLaserOffTriggerMode == 1 ? 1 : 0;

        FiberPrrContinuousCheck.Visibility = _settings.LaserType == LaserDeviceType.Fiber
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        FiberPrrContinuousCheck.IsChecked = _settings.Cc3dFiberPrrContinuous;
        AnalogOnlyCheck.Visibility = _settings.LaserType == LaserDeviceType.Fiber
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SyncToggleButtonState();
    }

    private void SaveToSettings()
    {
        _settings.Cc3dManualDaUseVoltageMapping = ManualUseMappingCheck.IsChecked == true;
        // Unparseable range text stores NaN instead of keeping the previous value, unlike the
        // other fields, which fall back to their current setting.
        _settings.Cc3dDa1FullScaleVolts = ParseD(ManualDa1Range.Text, double.NaN);
        _settings.Cc3dDa2FullScaleVolts = ParseD(ManualDa2Range.Text, double.NaN);
        _settings.TestLaserFreqKHz = ParseD(FreqBox.Text, _settings.TestLaserFreqKHz);
        _settings.TestLaserPowerPercent = ParseD(PowerBox.Text, _settings.TestLaserPowerPercent);
        if (_settings.LaserType != LaserDeviceType.Fiber)
            _settings.TestLaserPulseWidthUs = ParseD(PulseWidthBox.Text, _settings.TestLaserPulseWidthUs);
        if (_settings.LaserType == LaserDeviceType.Fiber)
        {
            // For fiber the box is loaded from FiberPrrHighWidthUs, so the edited value is written
            // back there instead.
            _settings.FiberPrrHighWidthUs = ParseD(PulseWidthBox.Text, _settings.FiberPrrHighWidthUs);
            _settings.Cc3dFiberPrrContinuous = FiberPrrContinuousCheck.IsChecked == true;
        }
        _settings.TestLaserOnDelayUs = ParseD(OnDelayBox.Text, _settings.TestLaserOnDelayUs);
        _settings.TestLaserOffDelayUs = ParseD(OffDelayBox.Text, _settings.TestLaserOffDelayUs);
        // A SelectedIndex of -1 leaves the stored port unchanged, while the trigger modes below
        // fall back to 0.
        if (OnPortCombo.SelectedIndex >= 0) _settings.TestLaserOnPort = OnPortCombo.SelectedIndex;
        if (OffPortCombo.SelectedIndex >= 0) _settings.TestLaserOffPort = OffPortCombo.SelectedIndex;
        _settings.TestLaserOnTriggerMode = OnTriggerCombo.SelectedIndex < 0 ? 0 : OnTriggerCombo.SelectedIndex;
        _settings.TestLaserOffTriggerMode = OffTriggerCombo.SelectedIndex < 0 ? 0 : OffTriggerCombo.SelectedIndex;
    }

    private bool IsMopaModel
    {
        get
        {
            // True only for fiber lasers whose model is IPG_YLPM or JPT.
            return _settings.LaserType == LaserDeviceType.Fiber &&
                   (_settings.FiberModel == FiberLaserModel.IPG_YLPM ||
                    _settings.FiberModel == FiberLaserModel.JPT);
        }
    }

    private void UpdatePulseWidthPresentation()
    {
        bool isFiber = _settings.LaserType == LaserDeviceType.Fiber;
        bool isPulsedNonFiber = _settings.LaserType == LaserDeviceType.YAG
            || _settings.LaserType == LaserDeviceType.UV;
        // Analog-only mode hides the pulse panel for every laser type; otherwise it shows for
        // Fiber, YAG and UV.
        PulseWidthPanel.Visibility = AnalogOnlyCheck.IsChecked == true ? System.Windows.Visibility.Collapsed
            : isFiber || isPulsedNonFiber ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PulseWidthLabel.Text = isFiber ? Tr.T("LaserCtrl_FiberPrrHighWidth") : Strings.LaserCtrl_PulseWidth;
        PulseWidthUnit.Visibility = System.Windows.Visibility.Visible;
    }

    // ====================================================================
    // 按钮事件
    // ====================================================================

    private async void ToggleLaser_OnClick(object s, System.Windows.RoutedEventArgs e)
    {
        // A second click during a run only requests cancellation; the first invocation, still
        // awaiting, does the cleanup in its finally block.
        if (_cc3dStop is not null)
        {
            _cc3dStop.Cancel();
            SyncToggleButtonState();
            return;
        }
        // A test the service reports as running, not started from here, blocks a new start.
        if (Svc.IsTestLaserRunning) return;
        if (LaserOperationLaunchGate.IsHeld || Svc.MarkLoopBusy || Svc.IsProcessing)
        {
            ShowInfo(Tr.T("TestLaser_Error_ProcessingBusy"));
            return;
        }
        if (!HardwareNotification.RequireDeviceReady(Svc, this)) return;

        double freq = ParseD(FreqBox.Text, _settings.TestLaserFreqKHz);
        // Power is clamped to 0..100, e.g. 150 becomes 100; frequency and pulse are passed on
        // unclamped and are checked by request.Validate.
        double power = Math.Max(0, Math.Min(100, ParseD(PowerBox.Text, _settings.TestLaserPowerPercent)));
        // The fallback is TestLaserPulseWidthUs even for fiber lasers, whose box was loaded from
        // FiberPrrHighWidthUs.
        double pulse = ParseD(PulseWidthBox.Text, _settings.TestLaserPulseWidthUs);
        // Zero duration together with Continuous = true in the request means the run lasts until
        // cancelled.
        double duration = 0;

        // Only the SOLROVIA service can run the test. Any other service gets the start-failed warning.
        if (Svc is SOLROVIALaserHardwareService cc3d)
        {
            bool analogOnly = AnalogOnlyCheck.IsChecked == true;
            Title = analogOnly ? Tr.T("DaManual_Title") : Strings.TestLaser_Title;
            // TryAcquire yields the lease or null; the using disposes it at the end of this block,
            // after the finally below has run.
            using var laserSlot = LaserOperationLaunchGate.TryAcquire("CC3D test laser", LaserOperationCapability.FiberMarking, out var cc3dLease)
                ? cc3dLease
                : null;
            if (laserSlot is null)
            {
                ShowInfo(Tr.T("TestLaser_Error_ProcessingBusy"));
                return;
            }
            // These using declarations dispose after the finally block, which has already set
            // _cc3dStop to null, so later handlers never call Cancel on a disposed source.
            using var cts = new CancellationTokenSource();
            // The transport's safety checks need an authenticated, non-dump-only service and safe
            // input bits; laser ready is required only outside analog-only mode.
            using var executor = new CC3DHardwareExecutor(
                () => new CC3DTiledSafetyTransport(
                    () => cc3d.IsAuthenticated && !cc3d.DumpOnly,
                    bits => cc3d.IsTiledMotionInputSafe(bits, requireLaserReady: !analogOnly)));
            // Assigned before the try so the button immediately switches to its stop state.
            _cc3dStop = cts;
            SyncToggleButtonState();
            try
            {
                cc3d.StartPortMonitoring(_settings.ToPortMonitorConfig());
                var request = CreateCc3dTestRequest(
                    _settings,
                    cc3d.OpenedDevicePath,
                    freq,
                    power,
                    pulse,
                    duration,
                    bits => cc3d.IsTiledMotionInputSafe(bits, requireLaserReady: !analogOnly),
                    FiberPrrContinuousCheck.IsChecked == true,
                    analogOnly,
                    analogOnly ? ReadManualAnalog() : null);
                // In analog-only mode the pending field is seeded with the first output and the
                // executor pulls later values from it; the applied callback is posted to the UI
                // thread and skips the status text once a stop is requested, so a late callback
                // does not overwrite "stopped".
                if (analogOnly)
                {
                    Volatile.Write(ref _pendingAnalog, request.AnalogPowerOutput);
                    request = request with
                    {
                        AnalogPowerOutputUpdate = () => Volatile.Read(ref _pendingAnalog)!,
                        AnalogOutputCodesApplied = (c1, c2) => Dispatcher.BeginInvoke(() =>
                        {
                            if (_cc3dStop?.IsCancellationRequested == false)
                                ManualAppliedText.Text = Tr.T("DaManual_Sent");
                        })
                    };
                }
                // Clicked and Completed entries share the request's OperationId, so the log can
                // pair them.
                MarkPipelineTimingLog.Write(request.OperationId, "Clicked", "UI.CC3D.TestLaser");
                _cc3dRun = executor.TestLaserAsync(request, cc3dLease, cts.Token);
                await _cc3dRun;
                MarkPipelineTimingLog.Write(request.OperationId, "Completed", "UI.CC3D.TestLaser");
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                // Only a cancellation from this dialog's own token counts as a normal stop, but an
                // optical stop failure attached to the exception's Data is still reported; other
                // exceptions go to the generic handler below.
                if (ex.Data["CC3D.Optical.StopFailure"] is Exception opticalStopFault)
                    HardwareNotification.Notify(opticalStopFault.Message, TELVIBEX.Core.Hardware.HardwareEventLevel.Error,
                        this, Strings.TestLaser_Title);
            }
            catch (Exception ex)
            {
                HardwareNotification.Notify(ex.Message, TELVIBEX.Core.Hardware.HardwareEventLevel.Error,
                    this, Strings.TestLaser_Title);
            }
            finally
            {
                // Fields are cleared before SyncToggleButtonState so it shows the idle state, and
                // before the deferred close, because OnClosing would otherwise cancel the close
                // again.
                _cc3dRun = null;
                _cc3dStop = null;
                ManualAppliedText.Text = Tr.T("DaManual_Stopped");
                SyncToggleButtonState();
                if (_closeAfterStop)
                {
                    if (_saveAfterStop) SaveToSettings();
                    // OK during a run ends with true; Close or the title-bar close ends with
                    // false.
                    DialogResult = _saveAfterStop;
                    Close();
                }
            }
            return;
        }

        // Reached only when the service is not the SOLROVIA one.
        HardwareNotification.Notify(Tr.T("TestLaser_StartFailed"), TELVIBEX.Core.Hardware.HardwareEventLevel.Warning,
            this, Strings.TestLaser_Title);
    }

    private void OnTestLaserCompleted()
    {
        // The event may be raised off the UI thread, so the refresh is marshalled through the
        // dispatcher.
        Dispatcher.BeginInvoke(SyncToggleButtonState);
    }

    private void SyncToggleButtonState()
    {
        bool cc3dRunning = _cc3dStop is not null;
        bool analogOnly = AnalogOnlyCheck.IsChecked == true;
        Title = analogOnly ? Tr.T("DaManual_Title") : Strings.TestLaser_Title;
        AnalogOnlyCheck.IsEnabled = PowerBox.IsEnabled = !cc3dRunning;
        FrequencyPowerPanel.Visibility = analogOnly ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        IoPanel.Visibility = analogOnly ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        ManualAnalogPanel.Visibility = analogOnly ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        FiberPrrContinuousCheck.Visibility = !analogOnly && _settings.LaserType == LaserDeviceType.Fiber
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdatePulseWidthPresentation();
        // Apply stays enabled when idle, where it starts a run, and during a run until a stop is
        // requested.
        ApplyManualButton.IsEnabled = _cc3dStop?.IsCancellationRequested != true;
        FreqBox.IsEnabled = FiberPrrContinuousCheck.IsEnabled = !cc3dRunning && !analogOnly;
        PulseWidthBox.IsEnabled = !cc3dRunning && !analogOnly
            && (_settings.LaserType != LaserDeviceType.Fiber || FiberPrrContinuousCheck.IsChecked != true);
        ContinuousHint.Text = Tr.T(analogOnly ? "TestLaser_AnalogOnlyHint"
            : _settings.LaserType == LaserDeviceType.Fiber ? "TestLaser_FiberSignalHint" : "TestLaser_ContinuousHint");
        if (cc3dRunning)
        {
            // Disabled once a stop is requested, until the finally block resets state.
            ToggleLaserButton.IsEnabled = !_cc3dStop!.IsCancellationRequested;
            ToggleLaserButton.Content = analogOnly ? Tr.T("TestLaser_StopAnalog") : Strings.TestLaser_CloseLaser;
        }
        else
        {
            bool running = Svc.IsTestLaserRunning;
            ToggleLaserButton.IsEnabled = !running;
            ToggleLaserButton.Content = running ? Tr.T("TestLaser_Emitting")
                : analogOnly ? Tr.T("TestLaser_StartAnalog") : Strings.TestLaser_OpenLaser;
        }
    }

    private CC3DAnalogPowerOutput ReadManualAnalog()
    {
        return CreateManualAnalog(
            ParseD(ManualDa1Volts.Text, double.NaN), ParseD(ManualDa2Volts.Text, double.NaN),
            ParseD(ManualDa1Range.Text, double.NaN), ParseD(ManualDa2Range.Text, double.NaN),
            ManualUseMappingCheck.IsChecked == true ? _settings.Cc3dDa1VoltageMapping : null,
            ManualUseMappingCheck.IsChecked == true ? _settings.Cc3dDa2VoltageMapping : null);
    }

    internal static CC3DAnalogPowerOutput CreateManualAnalog(
        double volts1, double volts2, double fullScale1, double fullScale2,
        IReadOnlyList<double>? mapping1 = null, IReadOnlyList<double>? mapping2 = null)
    {
        // Each channel is converted on its own from its volts, full scale and optional mapping,
        // and the two codes are combined into one direct-code output.
        return CC3DAnalogPowerOutput.FromDirectCodes(
            CC3DAnalogPowerOutput.ManualVoltageToCode(volts1, fullScale1, mapping1),
            CC3DAnalogPowerOutput.ManualVoltageToCode(volts2, fullScale2, mapping2));
    }

    private void ApplyManual_OnClick(object s, System.Windows.RoutedEventArgs e)
    {
        if (_cc3dStop is null)
        {
            // When idle, Apply starts a run; the async handler is called without awaiting.
            ToggleLaser_OnClick(s, e);
            return;
        }
        // After a stop is requested, further manual values are ignored.
        if (_cc3dStop.IsCancellationRequested) return;
        try
        {
            Volatile.Write(ref _pendingAnalog, ReadManualAnalog());
            ManualAppliedText.Text = Tr.T("DaManual_Pending");
        }
        catch (Exception ex)
        {
            // A failed conversion shows its message and leaves the previous pending output in
            // place.
            ShowInfo(ex.Message);
        }
    }

    private void FiberPrrMode_OnChanged(object s, System.Windows.RoutedEventArgs e)
    {
        // Guards against calls before those controls are assigned, as can happen while the XAML is
        // still loading.
        if (ManualDa2Range is not null && ContinuousHint is not null)
            SyncToggleButtonState();
    }

    private void Ok_OnClick(object s, System.Windows.RoutedEventArgs e)
    {
        // OK during a run defers saving and closing to the finally block of the running toggle
        // handler.
        if (_cc3dStop is not null)
        {
            _saveAfterStop = true;
            _closeAfterStop = true;
            _cc3dStop.Cancel();
            SyncToggleButtonState();
            return;
        }
        SaveToSettings();
        DialogResult = true;
        Close();
    }

    private void Close_OnClick(object s, System.Windows.RoutedEventArgs e)
    {
        if (_cc3dStop is not null)
        {
            // Closing during a run saves nothing; the finally block sets DialogResult to false and
            // closes.
            _closeAfterStop = true;
            _cc3dStop.Cancel();
            return;
        }
        DialogResult = false;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        try
        {
            // Keep a running laser alive. This dialog simply stops observing it now.
            Svc.TestLaserCompleted -= OnTestLaserCompleted;
        }
        catch { }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_cc3dStop is null)
            return;
        // A title-bar close during a run is cancelled here and repeated by the finally block once
        // the executor stops.
        e.Cancel = true;
        _closeAfterStop = true;
        _cc3dStop.Cancel();
    }

    // ====================================================================
    // 通用辅助
    // ====================================================================

    internal static CC3DTestLaserRequest CreateCc3dTestRequest(ConfigParametersSettings settings,
        string path, double frequency, double power, double pulse, double duration,
        Func<ushort, bool> inputs, bool? fiberPrrContinuous = null, bool analogOnly = false,
        CC3DAnalogPowerOutput? manualAnalogOutput = null)
    {
        bool fiber = settings.LaserType == LaserDeviceType.Fiber;
        // Mode flags depend only on the laser type: one value for fiber, another for UV, zero
        // otherwise.
        uint flags = fiber ? 16u
            : settings.LaserType == LaserDeviceType.UV ? 544u
            : 0;
        var request = new CC3DTestLaserRequest
        {
            DevicePath = path,
            FrequencyKhz = frequency,
            PowerPercent = manualAnalogOutput is null ? power : 100,
            AnalogOnly = analogOnly,
            PulseWidthMicroseconds = pulse,
            DurationMilliseconds = duration,
            Continuous = true,
            LaserModeFlags = flags,
            FiberPrrContinuous = fiber ? fiberPrrContinuous ?? settings.Cc3dFiberPrrContinuous : false,
            InputSafetyCheck = inputs,
            FiberMoOpenDelayMilliseconds = settings.MoOpenDelayMs,
            FiberPowerLatchMicroseconds = settings.Cc3dFiberPowerLatchUs,
            FirstPulseSuppressionMicroseconds = analogOnly ? 0u
                : MainWindow.ResolveCc3dFirstPulseSuppression(
                settings.GetCc3dFirstPulseSuppressionUs(),
                CC3DExecutionMode.Mark,
                fiber ? LaserPhysicalType.FiberLaser : LaserPhysicalType.Unknown),
            AnalogPowerOutput = manualAnalogOutput ?? (fiber && settings.Cc3dFiberAnalogOutputEnabled
                ? CC3DAnalogPowerOutput.FromSavedSettings(
                    settings.Cc3dDa1CodeAt4V, settings.Cc3dDa2CodeAt4V,
                    settings.Cc3dDa1VoltageMapping, settings.Cc3dDa2VoltageMapping,
                    settings.Cc3dDa1FullScaleVolts, settings.Cc3dDa2FullScaleVolts)
                : null)
        };
        // An invalid request throws here; in ToggleLaser_OnClick this happens inside the try, so
        // the message is shown through HardwareNotification.
        request.Validate();
        return request;
    }

    private void ShowInfo(string message)
    {
        TaskDialog.ShowMessage(this, Strings.TestLaser_Title, message, Strings.CfgParam_Tab_LaserControl,
            TaskDialogCommonButtons.Close, TaskDialogIcon.Information);
    }

    /// <summary>
    /// Returns lo for values below the range and hi for values above it, e.g. Clamp(20, 0, 15) is
    /// 15.
    /// </summary>
    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

    private static double ParseD(string? text, double fallback)
    {
        // Parses with the invariant culture, so "1.5" is accepted but "1,5" falls back; null,
        // empty text, NaN and infinities also return the fallback.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && double.IsFinite(v))
            return v;
        return fallback;
    }
}

/*
 * Drives the plane-focus part of a WPF calibration window: choosing the plane focus method or
 * directional ring count, tuning the focus S value of the selected plane row, and running a
 * continuous focus loop. Method and ring-count edits all go through ChangePlaneFocusSetup, which
 * commits pending edits, reconfigures the backend and rebuilds the plane view. The tuning slider,
 * text box and step/span choices all funnel into SetFocusRequest. The _focusSliderSync,
 * _focusSetupChanging and _loading flags keep programmatic updates from being handled as user
 * edits. The continuous loop emits repeated single-point trials at the requested S until it is
 * cancelled or fails, then restores the trial settings it overrode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources;
using MediaPoint = System.Windows.Point;
using MediaBrushes = System.Windows.Media.Brushes;
using WpfMessageBox   = System.Windows.MessageBox;
using WpfMessageBoxButton  = System.Windows.MessageBoxButton;
using WpfMessageBoxImage   = System.Windows.MessageBoxImage;
using WpfMessageBoxResult  = System.Windows.MessageBoxResult;
using TELVIBEX.Window.SystemParameters;
namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    /// <summary>
    /// Points the held drafts at the current ReferenceRevision of their rows; if a draft's row can
    /// no longer be matched, that draft is left as it was.
    /// </summary>
    private void RebindFocusEditorDraft()
    {
        var planeDraft = _nativePlaneDraft;
        if (planeDraft is not null)
        {
            // Rows are matched by Id and target X/Y, not by reference, so a rebuilt row with the
            // same identity still counts as current.
            var current = _state.PlaneRows.FirstOrDefault(item =>
                item.Id == planeDraft.Id &&
                item.TargetX == planeDraft.X &&
                item.TargetY == planeDraft.Y);
            if (current is not null)
                _nativePlaneDraft = planeDraft with { Reference = current.ReferenceRevision };
        }

        var xy = _focusXyEditorDraft;
        // Any mismatch leaves the XY draft untouched: it must still be the active native cell
        // draft and use the current method, and its row must be the same object in CurrentXyRows
        // with unchanged targets.
        if (xy is null ||
            !ReferenceEquals(_nativeCellDraft, xy.Draft) ||
            xy.Draft.Method != _state.Method ||
            xy.Row.Id != xy.Draft.Id ||
            xy.Row.TargetX != xy.TargetX ||
            xy.Row.TargetY != xy.TargetY ||
            xy.Row.TargetZ != xy.TargetZ ||
            !CurrentXyRows().Any(row => ReferenceEquals(row, xy.Row)))
        {
            return;
        }

        // Both fields are replaced together so the editor draft stays reference-equal to
        // _nativeCellDraft, which the check above depends on next time.
        _nativeCellDraft = xy.Draft with { Reference = xy.Row.ReferenceRevision };
        _focusXyEditorDraft = xy with { Draft = _nativeCellDraft };
    }

    /// <summary>
    /// Only Radial maps to a combo index; every other method yields -1, meaning no item is
    /// selected.
    /// </summary>
    private int ActivePlaneFocusChoice => _state.PlaneFocusMethod switch
    {
        Mm3dPlaneFocusMethod.Radial => 0,
        _ => -1
    };

    /// <summary>
    /// With no matching index, the editable combo shows the "existing method" label as free text
    /// instead of a blank box.
    /// </summary>
    private void RestorePlaneFocusChoice(ComboBox choice)
    {
        choice.SelectedIndex = ActivePlaneFocusChoice;
        if (choice.SelectedIndex < 0)
            choice.Text = T("FocusMethodExisting");
    }

    /// <summary>
    /// With native lens presentation only the radial entry exists, so index 1 (barrel grid) is
    /// offered only otherwise.
    /// </summary>
    private string[] PlaneFocusMethodChoices => _nativeLensPresentation
        ? new[] { T("FocusMethodRadial") }
        : new[] { T("FocusMethodRadial"), T("BarrelGridMethod") };

    /// <summary>
    /// Resetting ItemsSource raises SelectionChanged, so the guard is raised meanwhile; the
    /// previous value is restored rather than false so an outer guard stays set.
    /// </summary>
    private void RefreshPlaneFocusMethodChoices()
    {
        if (_planeFocusMethodEditor is not Grid editor)
            return;
        var choice = editor.Children.OfType<ComboBox>().FirstOrDefault();
        if (choice is null)
            return;
        var changing = _focusSetupChanging;
        _focusSetupChanging = true;
        try
        {
            choice.ItemsSource = PlaneFocusMethodChoices;
            RestorePlaneFocusChoice(choice);
        }
        finally
        {
            _focusSetupChanging = changing;
        }
    }

    /// <summary>
    /// Builds a label plus a combo for the plane focus method; the combo's handler either opens the
    /// barrel grid or switches the setup to radial.
    /// </summary>
    private FrameworkElement CreatePlaneFocusMethodEditor()
    {
        var editor = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editor.ColumnDefinitions.Add(new ColumnDefinition());
        AutomationProperties.SetAutomationId(editor, "PlaneFocusMethodRow");
        editor.Children.Add(new TextBlock
        {
            Text = T("FocusMethodShort"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0)
        });
        var choice = new ComboBox
        {
            ItemsSource = PlaneFocusMethodChoices,
            MinHeight = 34,
            IsEditable = true,
            IsReadOnly = true,
            IsTextSearchEnabled = false,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        RestorePlaneFocusChoice(choice);
        AutomationProperties.SetAutomationId(choice, "PlaneFocusMethodChoice");
        AutomationProperties.SetName(choice, T("FocusMethod"));
        Grid.SetColumn(choice, 1);
        editor.Children.Add(choice);
        choice.SelectionChanged += (_, _) =>
        {
            // Ignores programmatic changes, cleared selections and re-picking the active method.
            if (_loading || _focusSetupChanging || choice.SelectedIndex < 0 ||
                choice.SelectedIndex == ActivePlaneFocusChoice)
                return;
            // When busy the pick is not applied, but the combo is still reset below.
            if (!_busy)
            {
                Run(() =>
                {
                    // Index 1 is the barrel grid entry, which exists only without native lens
                    // presentation.
                    if (!_nativeLensPresentation && choice.SelectedIndex == 1)
                    {
                        choice.IsDropDownOpen = false;
                        // Defer the native file picker until the dropdown has been torn down.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                // Skips the picker if the window was closed before the deferred
                                // callback ran.
                                if (IsVisible)
                                    Run(OpenBarrelGrid, false);
                            }));
                        return;
                    }
                    ChangePlaneFocusSetup(Mm3dPlaneFocusMethod.Radial, _state.DirectionalFocus);
                }, false);
            }
            // The combo is always put back to what ActivePlaneFocusChoice derives from _state,
            // whether or not the request was applied.
            _focusSetupChanging = true;
            try { RestorePlaneFocusChoice(choice); }
            finally { _focusSetupChanging = false; }
        };
        return editor;
    }

    private ComboBox CreateDirectionalRingCountEditor()
    {
        // Items are 1 to 16 plus the current count if outside that range, sorted and
        // de-duplicated; e.g. current 20 gives 1..16, 20, while current 5 adds nothing.
        var current = (_state.DirectionalFocus ?? new Mm3dDirectionalFocusSettings()).RingCount;
        var editor = new ComboBox
        {
            ItemsSource = Enumerable.Range(1, 16)
                .Append(current)
                .Distinct()
                .OrderBy(value => value)
                .ToArray(),
            IsEditable = true,
            IsTextSearchEnabled = false,
            Text = current.ToString(CultureInfo.CurrentCulture),
            MinHeight = 34
        };
        AutomationProperties.SetAutomationId(editor, "PlaneFocusRingCount");
        AutomationProperties.SetName(editor, T("FocusDirectionRingCount"));
        // Picking a count applies it at once; typed text is applied on focus loss or Enter
        // instead.
        editor.SelectionChanged += (_, _) =>
        {
            if (_loading || _focusSetupChanging || editor.SelectedItem is not int value)
                return;
            // The setup switches to Directional with the new ring count.
            ChangePlaneFocusSetup(Mm3dPlaneFocusMethod.Directional,
                new Mm3dDirectionalFocusSettings { RingCount = value });
        };
        editor.LostKeyboardFocus += (_, _) =>
        {
            if (_loading || _focusSetupChanging || !int.TryParse(editor.Text, NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out var value))
                return;
            ChangePlaneFocusSetup(Mm3dPlaneFocusMethod.Directional,
                new Mm3dDirectionalFocusSettings { RingCount = value });
        };
        // Unlike the other handlers this does not test _focusSetupChanging, but
        // ChangePlaneFocusSetup itself returns while that flag is set.
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !_loading &&
                int.TryParse(editor.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value))
                ChangePlaneFocusSetup(Mm3dPlaneFocusMethod.Directional,
                    new Mm3dDirectionalFocusSettings { RingCount = value });
        };
        return editor;
    }

    /// <summary>
    /// Order matters: pending directional or native-plane edits are committed before the backend is
    /// reconfigured, and the cached request fields are cleared before the view is rebuilt from the
    /// new setup.
    /// </summary>
    private void ChangePlaneFocusSetup(
        Mm3dPlaneFocusMethod method,
        Mm3dDirectionalFocusSettings? settings)
    {
        if (_busy || _focusSetupChanging)
            return;
        _focusSetupChanging = true;
        try
        {
            if (DirectionalPlane)
                ApplyDirectionalFocusRequest(null, false);
            else if (NativePlane)
            {
                // Commits only the uniform S binding, then moves it into the selected row's draft
                // if it differs from the row's FocusS.
                CommitOperationText((DependencyObject)Content, path => path == "Trial.PlaneUniformS");
                if (PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected &&
                    selected.FocusS != _state.Trial.PlaneUniformS)
                    ApplyNativePlaneFocusDraft();
            }
            CommitMeasurementGrid(PlaneGrid);
            _backend.ConfigurePlaneFocus(_state, method, settings);
            // These refer to rows from the previous setup and would be stale after the rebuild.
            _directionalRequestRow = null;
            _directionalRequestTarget = null;
            _directionalRequestText = null;
            _nativePlaneDraft = null;
            var loading = _loading;
            // Handlers that check _loading ignore the field and table changes made during the
            // rebuild; the previous value is restored afterwards.
            _loading = true;
            try
            {
                InvalidateTrial();
                BuildPlaneFields(false);
                BuildPlaneTable();
                SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
                UpdateView();
                // Called again because UpdateView may change the selection, so the selection state
                // is synced to whichever row is selected after the refresh.
                SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
            }
            finally { _loading = loading; }
            StatusText.Text = T("FocusDraftRetained");
        }
        finally { _focusSetupChanging = false; }
    }

    internal bool FocusContinuousActive => _focusContinuousActive;
    /// <summary>
    /// S value of the cycle last emitted by the continuous loop, shown next to the value queued for
    /// the next cycle.
    /// </summary>
    internal int? FocusCycleS { get; private set; }

    /// <summary>
    /// With a sparse fit a point trial suffices before confirming; otherwise the whole plane must
    /// be trialled.
    /// </summary>
    private string FocusRecheckHint => T(_state.SparsePlaneFit
        ? "FocusPointTrialBeforeConfirm"
        : "FocusWholeTrialBeforeConfirm");

    /// <summary>
    /// Returns early while slider values are being synced or the continuous loop runs, so a live
    /// loop's panel state is not overwritten.
    /// </summary>
    private void RefreshFocusTuning(bool resetRange = false)
    {
        if (FocusTuningPanel is null || _focusSliderSync || _focusContinuousActive)
            return;
        if (NativePlane)
        {
            FocusTuningPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // The panel appears only in stage 3 with plane focus enabled, the Current trial scope and
        // a selected row.
        var show = _stage == 3 && _state.EnablePlaneFocus &&
               PlaneTrialScope == Mm3dPlaneTrialScope.Current &&
               PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow;
        FocusTuningPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return;

        var row = (Mm3dWizardMeasurementRow)PlaneGrid.SelectedItem;
        _focusSliderSync = true;
        try
        {
            var tuning = _backend.GetPlaneFocusTuning(_state, row.Id);
            _focusMinimumS = tuning.MinimumS;
            _focusMaximumS = tuning.MaximumS;
            // Step and span lists are filled once; a span of 0 stands for the full-range entry.
            if (FocusStepChoice.Items.Count == 0)
            {
                FocusStepChoice.ItemsSource = new[] { 1, 5, 10, 25, 50, 100, 500 };
                FocusStepChoice.SelectedItem = _focusStepS;
            }
            if (FocusSpanChoice.Items.Count == 0)
            {
                FocusSpanChoice.ItemsSource = new object[] { T("FocusFullRange"), 50, 250, 1000, 5000 };
                FocusSpanChoice.SelectedItem = _focusHalfSpanS == 0 ? T("FocusFullRange") : _focusHalfSpanS;
            }
            // A confirmed or edited row keeps its own S, rounded, e.g. 1234.6 becomes 1235; an
            // unconfirmed initial-focus row uses the backend's initial S.
            _focusRequestedS = row.FocusS is { } focus && (row.PositionConfirmed || row.Source != "InitialFocus")
                ? (int)Math.Round(focus)
                : tuning.InitialS;
            // An unconfirmed initial-focus draft is overwritten with the backend's initial S,
            // under _loading so the write is not handled as an edit.
            if (!row.PositionConfirmed && row.Source == "InitialFocus" && row.FocusS != tuning.InitialS)
            {
                var loading = _loading;
                _loading = true;
                try { row.FocusS = tuning.InitialS; }
                finally { _loading = loading; }
            }
            // The slider window is recomputed for a new row, on request, or when the requested S
            // lies outside the current window.
            if ((_focusSliderRowId != row.Id) || resetRange ||
                _focusRequestedS < FocusSSlider.Minimum ||
                _focusRequestedS > FocusSSlider.Maximum)
            {
                _focusSliderRowId = row.Id;
                ConfigureFocusSliderRange();
            }
            FocusSBox.Text = _focusRequestedS.ToString(CultureInfo.CurrentCulture);
            FocusSSlider.Value = _focusRequestedS;
            FocusTuningPanel.IsEnabled = !_busy;
            // Continuous focus also needs a finished, non-failed stop and a laser type other than
            // the two excluded ones.
            FocusContinuousButton.IsEnabled = !_busy && !_focusStopFailed && _stopOperation.IsCompleted &&
                                              TrialLaserType is not LaserPhysicalType.MopaLp30 and
                                              not LaserPhysicalType.PulsedFiberLp120;
            // The whole-trial hint takes precedence; otherwise the text reflects confirmed,
            // initial draft or pending state.
            FocusCycleText.Text = _focusNeedsWholeTrial.Contains(row.Id)
                ? FocusRecheckHint
                : T(row.PositionConfirmed
                    ? "FocusConfirmedValue"
                    : row.Source == "InitialFocus" ? "FocusInitialDraft" : "FocusPendingValue");
        }
        catch (Exception ex)
        {
            // A failure reading tuning data disables continuous focus and shows the error in the
            // cycle text.
            FocusContinuousButton.IsEnabled = false;
            FocusCycleText.Text = Mm3dCalibrationErrorText.Format(ex);
        }
        finally
        {
            _focusSliderSync = false;
        }
    }

    /// <summary>
    /// The full range is applied before Value is set, so the value is not clamped by the previous
    /// narrow window; then, with a half-span, the window is narrowed around it.
    /// </summary>
    private void ConfigureFocusSliderRange()
    {
        var step = _focusStepS;
        var span = _focusHalfSpanS;
        FocusSSlider.Minimum = _focusMinimumS;
        FocusSSlider.Maximum = _focusMaximumS;
        FocusSSlider.Value = _focusRequestedS;
        if (span > 0)
        {
            // E.g. limits 0..10000, requested 9800, half-span 1000 give a window of 8800..10000.
            FocusSSlider.Minimum = Math.Max(_focusMinimumS, _focusRequestedS - span);
            FocusSSlider.Maximum = Math.Min(_focusMaximumS, _focusRequestedS + span);
        }
        // Arrow keys move by one step and page keys by two steps.
        FocusSSlider.SmallChange = FocusSSlider.TickFrequency = step;
        FocusSSlider.LargeChange = step * 2;
        FocusRangeText.Text = string.Format(CultureInfo.CurrentCulture, T("FocusSliderRange"),
            FocusSSlider.Minimum, FocusSSlider.Maximum, step);
    }

    /// <summary>
    /// While the continuous loop runs, busy is allowed so the operator can steer it; the new value
    /// is only queued, and the loop applies it on its next cycle.
    /// </summary>
    internal void SetFocusRequest(int value)
    {
        if (_focusSliderSync || (_busy && !_focusContinuousActive))
            return;
        // Values outside the backend limits throw; the narrower slider window is instead
        // re-centred below.
        if (value < _focusMinimumS || value > _focusMaximumS)
            throw new ArgumentOutOfRangeException(nameof(value), T("FocusSRangeError"));
        _focusRequestedS = value;
        _focusSliderSync = true;
        try
        {
            FocusSBox.Text = value.ToString(CultureInfo.CurrentCulture);
            if (value < FocusSSlider.Minimum || value > FocusSSlider.Maximum)
                ConfigureFocusSliderRange();
            FocusSSlider.Value = value;
            // Outside continuous mode the selected row takes the value directly; during the loop
            // the row is written each cycle instead.
            if (!_focusContinuousActive && PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected)
                selected.FocusS = value;
            if (_focusContinuousActive)
                FocusCycleText.Text = string.Format(CultureInfo.CurrentCulture,
                    T("FocusCycleAndNext"), FocusCycleS, value);
        }
        finally
        {
            _focusSliderSync = false;
        }
        if (!_focusContinuousActive)
        {
            UpdatePlaneDiagram();
            UpdateNavigation();
        }
    }

    /// <summary>
    /// Slider values are rounded to whole S values.
    /// </summary>
    private void FocusSlider_OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_focusSliderSync && FocusSBox is not null && FocusSSlider is not null)
            SetFocusRequest((int)Math.Round(e.NewValue));
    }

    private void FocusSBox_OnChanged(object sender, TextChangedEventArgs e)
    {
        // Unparsable or out-of-range text is ignored, so partial typing never reaches the
        // exception in SetFocusRequest.
        if (!_focusSliderSync && int.TryParse(FocusSBox.Text, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out var value) &&
            value >= _focusMinimumS && value <= _focusMaximumS)
            SetFocusRequest(value);
    }

    /// <summary>
    /// Changing the step leaves the slider window as it is and only updates increments and the
    /// range hint.
    /// </summary>
    private void FocusStep_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_focusSliderSync || FocusSSlider is null)
            return;
        if (FocusStepChoice.SelectedItem is int step)
            _focusStepS = step;
        _focusSliderSync = true;
        try
        {
            FocusSSlider.SmallChange = FocusSSlider.TickFrequency = _focusStepS;
            FocusSSlider.LargeChange = _focusStepS * 2;
            UpdateFocusRangeHint();
        }
        finally
        {
            _focusSliderSync = false;
        }
    }

    private void FocusSpan_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_focusSliderSync || FocusSSlider is null)
            return;
        // Any selection that is neither an integer nor the full-range entry is ignored.
        if (FocusSpanChoice.SelectedItem is int span)
            _focusHalfSpanS = span;
        else if (Equals(FocusSpanChoice.SelectedItem, T("FocusFullRange")))
            _focusHalfSpanS = 0;
        else
            return;
        _focusSliderSync = true;
        try { ConfigureFocusSliderRange(); }
        finally { _focusSliderSync = false; }
    }

    private void UpdateFocusRangeHint()
    {
        FocusRangeText.Text = string.Format(CultureInfo.CurrentCulture, T("FocusSliderRange"),
            FocusSSlider.Minimum, FocusSSlider.Maximum, _focusStepS);
    }

    /// <summary>
    /// In full-range mode, switches to a 1000 half-span without triggering the span handler, then
    /// calls the handler once to centre the window on the requested S.
    /// </summary>
    private void FocusRecenter_OnClick(object sender, RoutedEventArgs e)
    {
        if (_focusHalfSpanS == 0)
        {
            _focusSliderSync = true;
            try { FocusSpanChoice.SelectedItem = 1000; }
            finally { _focusSliderSync = false; }
        }
        FocusSpan_OnChanged(sender, e);
    }

    /// <summary>
    /// Only one loop runs at a time; a second call returns the running task.
    /// </summary>
    internal Task StartContinuousFocusAsync(bool explicitLaserAuthorization)
    {
        if (!_focusContinuousTask.IsCompleted)
            return _focusContinuousTask;
        _focusContinuousTask = ContinuousFocusCoreAsync(explicitLaserAuthorization);
        return _focusContinuousTask;
    }

    private async void ContinuousFocus_OnClick(object sender, RoutedEventArgs e)
    {
        await StartContinuousFocusAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// Each cycle writes the requested S to the row as a manual draft, rebuilds and runs a
    /// one-repeat local trial, and then waits 120 ms; the loop ends only by cancellation or an
    /// error.
    /// </summary>
    private async Task ContinuousFocusCoreAsync(bool authorization)
    {
        if (!authorization)
            throw new InvalidOperationException("Continuous focus requires explicit laser authorization.");
        // Unmet preconditions return silently without emitting.
        if (_busy || _focusStopFailed || !_stopOperation.IsCompleted || _stage != 3 ||
            PlaneTrialScope != Mm3dPlaneTrialScope.Current ||
            PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row)
            return;
        // The probe and repeat settings are overridden for the loop and restored in finally.
        var localBefore = _state.Trial.PlaneLocalProbe;
        var repeatsBefore = _state.Trial.RepeatCount;
        try
        {
            CommitBindings();
            if (!int.TryParse(FocusSBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var s) ||
                s < _focusMinimumS || s > _focusMaximumS)
                throw new InvalidOperationException(T("FocusSRangeError"));
            // Power is validated except for UserDefine lasers and must lie in (0, 100].
            if (TrialLaserType != LaserPhysicalType.UserDefine &&
                (!double.IsFinite(_state.Trial.PowerPercent) ||
                  _state.Trial.PowerPercent <= 0 || _state.Trial.PowerPercent > 100))
                throw new InvalidOperationException(T("ErrorTrialPower"));
            _focusRequestedS = s;
            _focusContinuousActive = true;
            _trialCancellation = new CancellationTokenSource();
            var token = _trialCancellation.Token;
            _state.Trial.PlaneLocalProbe = true;
            _state.Trial.RepeatCount = 1;
            SetBusy(true);
            FocusTuningPanel.IsEnabled = true;
            FocusContinuousButton.IsEnabled = false;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Changing the selected row mid-loop stops emission with an error.
                if (PlaneGrid.SelectedItem != row)
                    throw new InvalidOperationException(T("PhotoFocusSelectRow"));
                var loading = _loading;
                _loading = true;
                try
                {
                    row.FocusS = _focusRequestedS;
                    row.PositionConfirmed = false;
                    row.Source = "ManualFocusDraft";
                }
                finally { _loading = loading; }
                _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
                var plan = _backend.BuildTrial(Mm3dWizardStage.PlaneFocus, _state);
                FocusCycleS = _focusRequestedS;
                FocusCycleText.Text = string.Format(CultureInfo.CurrentCulture,
                    T("FocusCycleAndNext"), FocusCycleS, _focusRequestedS);
                StatusText.Text = T("FocusContinuousEmitting");
                await _backend.RunTrialAsync(plan, _state, true, token);
                // Without a sparse fit, the row is flagged to need a whole-plane trial before
                // confirming.
                if (!_state.SparsePlaneFit)
                    _focusNeedsWholeTrial.Add(row.Id);
                await Task.Delay(120, token);
            }
        }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception ex)
        {
            // On a failure during emission the trial is stopped, reusing a stop already in
            // progress; the error is shown only if that stop did not fail.
            if (_focusContinuousActive)
            {
                if (_stopOperation.IsCompleted)
                    _stopOperation = StopTrialCoreAsync();
                await _stopOperation;
                if (!_focusStopFailed)
                    ShowError(ex);
            }
            else
            {
                ShowError(ex);
            }
        }
        finally
        {
            _state.Trial.PlaneLocalProbe = localBefore;
            _state.Trial.RepeatCount = repeatsBefore;
            // Cleared before RefreshFocusTuning, which returns early while the loop is marked
            // active.
            _focusContinuousActive = false;
            _trialCancellation?.Dispose();
            _trialCancellation = null;
            _plan = null;
            SetBusy(false);
            RefreshFocusTuning();
        }
    }

    /// <summary>
    /// Escape stops a running operation first; only when idle does it leave the native height view.
    /// </summary>
    private void CalibrationKey_OnDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _busy)
        {
            e.Handled = true;
            Stop_OnClick(sender, e);
        }
        else if (e.Key == Key.Escape && NativeHeightVisible)
        {
            e.Handled = true;
            Run(LeaveNativeHeightParameters, false);
        }
    }

    internal void LeaveNativeHeightParameters()
    {
        if (!CanReturnFromNativeHeight || !NativeHeightVisible)
            return;
        // Entered from the range view, it returns there; otherwise the parameters and pending
        // candidate are saved before closing.
        if (_nativeHeightFromRange)
        {
            ReturnFromNativeHeightToRange();
            return;
        }
        SaveNativeHeightParametersOnExit();
        SavePendingNativeHeightCandidate();
        Close();
    }

    internal void UseFewPlaneRings()
    {
        if (_busy || _stage != 3)
            return;
        // Refuses when any row is confirmed or has a non-initial focus value, so measured work is
        // never discarded.
        if (_state.PlaneRows.Any(r => r.PositionConfirmed ||
                                      r.FocusS is not null && r.Source != "InitialFocus"))
            throw new InvalidOperationException(T("QuickPlaneKeepMeasurements"));
        _state.SparsePlaneFit = false;
        _state.PlaneRingCount = 1;
        RebuildPlaneRows();
        _focusNeedsWholeTrial.Clear();
        RefreshFocusTuning(true);
        StatusText.Text = T("QuickPlaneReady");
    }

    private void QuickPlane_OnClick(object sender, RoutedEventArgs e)
        => Run(UseFewPlaneRings, false);

    /// <summary>
    /// A null scope counts as Current.
    /// </summary>
    private Mm3dPlaneTrialScope PlaneTrialScope => _state.Trial.PlaneScope ?? Mm3dPlaneTrialScope.Current;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a directional plane is native regardless of the other
    /// two flags.
    /// </summary>
    private bool NativePlane => DirectionalPlane || _state.NativeFactoryGeometry && !_state.SparsePlaneFit;

    internal void SelectTool(Mm3dCalibrationTool tool)
    {
        _entryTool = tool;
        if (tool is Mm3dCalibrationTool.Plane or Mm3dCalibrationTool.Height)
        {
            // Outside native factory geometry the existing XY result is reused as the focus basis.
            if (!_state.NativeFactoryGeometry && tool == Mm3dCalibrationTool.Plane)
                _backend.UseExistingXyForFocus(_state);
            if (tool == Mm3dCalibrationTool.Plane)
            {
                // A completed XY file is not evidence about the operator's
                // preferred density for this new plane session. Load the
                // Plane setting independently from the optical sampling.
                if (!_independentPlaneChoiceLoaded)
                {
                    // The plane ring count is restored once per window, keyed by lens path and
                    // field size.
                    _state.PlaneRingCount = Mm3dCalibrationSetupPreferences.RestoreIndependentPlaneCount(
                        _backend.LensPath,
                        _state.FieldMm,
                        _state.PlaneRingCount);
                    _independentPlaneChoiceLoaded = true;
                }
                _state.EnablePlaneFocus = true;
                _state.RetainBaselinePlaneFocus = false;
                EnterGuidePlane();
            }
            else
            {
                PrepareHeightEntryBasis();
                _state.EnableHeight = true;
                RestoreNativeHeightParameters();
                BuildFields();
                ShowStage(4);
                RestoreNativeHeightReferenceText();
            }
        }
        else ShowStage(1);
        UpdateNavigation();
    }

    private void SelectFocusRow(Mm3dWizardMeasurementRow? row)
    {
        if (row is null)
            return;
        if (NativePlane)
        {
            // Native planes edit one uniform S taken from the row, truncated; a null focus gives
            // 0, and 1234.9 gives 1234.
            _state.Trial.PlaneUniformS = Math.Truncate(row.FocusS ?? 0);
            // The directional request is reset only when it targets a different row, so edits for
            // the same row survive reselection.
            if (DirectionalPlane && !ReferenceEquals(_directionalRequestTarget, row))
                ResetDirectionalFocusRequest(row);
            RefreshBindings(PlaneFields);
        }
        _state.Trial.SelectedOnly = PlaneTrialScope == Mm3dPlaneTrialScope.Current;
        // Exactly the given row is marked selected; every other row is cleared.
        foreach (var item in _state.PlaneRows)
            item.Selected = ReferenceEquals(item, row);
        ConfirmFocusButton.IsEnabled = !_busy && _state.EnablePlaneFocus &&
            (NativePlane || PlaneTrialScope == Mm3dPlaneTrialScope.Current);
        UpdatePlaneDiagram();
        RefreshFocusTuning(true);
        RefreshNativePlaneEditors();
    }
}

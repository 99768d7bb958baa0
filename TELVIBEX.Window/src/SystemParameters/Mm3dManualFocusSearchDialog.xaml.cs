/*
 * Runs a manual focus search for one plane row. It builds a pattern of samples with different S
 * values around a centre, has the backend emit it, and lets the operator pick the best-looking
 * sample. The operator can then narrow or widen the search around that sample, or pass it to the
 * apply callback. The _busy, _loading and _closing flags and the _runTask and _stopTask tasks
 * decide which buttons are enabled and block overlapping runs. A sample can be refined or applied
 * only while _completed is the same instance as _trial, meaning the pattern on screen was fully
 * emitted. Any option edit or rebuild clears _completed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dManualFocusSearchDialog : System.Windows.Window
{
    private readonly IMm3dCalibrationWizardBackend _backend;
    private readonly Mm3dCalibrationWizardState _state;
    private readonly int _rowId;
    private readonly Action<PhotoFocusTrial, int> _apply;
    private readonly Mm3dPlaneFocusTuning _bounds;
    /// <summary>
    /// _loading mutes option-change handling while the code itself writes the text boxes, _busy is
    /// true while a trial is emitting, and _closing stops the close handler from starting a second
    /// stop-and-wait.
    /// </summary>
    private bool _loading = true, _busy, _closing;
    private Task _runTask = Task.CompletedTask;
    private Task _stopTask = Task.CompletedTask;
    private PhotoFocusTrial? _trial;
    /// <summary>
    /// Holds the trial whose emission finished without error; it is compared by reference with
    /// _trial.
    /// </summary>
    private PhotoFocusTrial? _completed;
    private CancellationTokenSource? _cancellation;
    internal PhotoFocusTrial? Trial => _trial;
    internal bool CandidateApplied { get; private set; }

    internal Mm3dManualFocusSearchDialog(
        IMm3dCalibrationWizardBackend backend,
        Mm3dCalibrationWizardState state,
        int rowId,
        Action<PhotoFocusTrial, int> apply)
    {
        _backend = backend; _state = state; _rowId = rowId; _apply = apply;
        _bounds = backend.GetPlaneFocusTuning(state, rowId);
        InitializeComponent();
        var row = state.PlaneRows.Single(r => r.Id == rowId);
        PositionText.Text = state.SparsePlaneFit
            ? string.Format(CultureInfo.CurrentCulture, CalibrationText.T("SparsePlaneSelected"), row.Id, row.PositionLabel, row.TargetX, row.TargetY)
            : row.PositionLabel;
        CountBox.ItemsSource = new[] { 3, 5, 7, 9 }; CountBox.SelectedItem = 5;
        // The step is at most StepS and at most a quarter of the S range, but never below 1. For
        // example, a range of 0..100 with StepS 40 gives min(40, 25) = 25. The centre is then
        // clamped to [0 + 50, 100 − 50] = 50, so the default five samples, two on each side, fit
        // inside the range.
        var step = Math.Max(1, Math.Min(_bounds.StepS, (_bounds.MaximumS - _bounds.MinimumS) / 4));
        CentreBox.Text = Math.Clamp(_bounds.InitialS, _bounds.MinimumS + 2 * step, _bounds.MaximumS - 2 * step).ToString(CultureInfo.CurrentCulture);
        StepBox.Text = step.ToString(CultureInfo.CurrentCulture); _loading = false; BuildPattern();
    }
    /// <summary>
    /// The half count is (count − 1) / 2, so 5 samples give 2. The values 12 and 4 are passed as
    /// fixed constants.
    /// </summary>
    private PhotoFocusTrialOptions ReadOptions() => new(
        int.Parse(CentreBox.Text, CultureInfo.CurrentCulture), int.Parse(StepBox.Text, CultureInfo.CurrentCulture), ((int)CountBox.SelectedItem - 1) / 2, 12d, 4d);
    internal void BuildPattern()
    {
        // The pattern is not rebuilt while it is being emitted.
        if (_busy) return;
        _trial = _backend.BuildPhotoFocusTrial(_state, _rowId, ReadOptions());
        _completed = null;
        SamplesGrid.ItemsSource = _trial.Metadata.Samples; SamplesGrid.SelectedIndex = -1;
        PatternCanvas.Children.Clear();
        var box = _trial.Metadata.FrameRect; const double side = 280d; const double top = 170d;
        // The scale fits the frame into 280 by 170 while keeping its aspect ratio. Points are then
        // shifted so the frame centre lands at (150, 95), and Y is negated because canvas Y grows
        // downward.
        var scale = Math.Min(side / box.Width, top / box.Height);
        System.Windows.Shapes.Polyline? line = null;
        foreach (var point in _trial.Plan.Points)
        {
            // A new polyline starts at each stroke start, so separate strokes are not joined by
            // stray segments.
            if (point.StartStroke || line is null)
            {
                line = new() { Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 91, 196)), StrokeThickness = 1 };
                PatternCanvas.Children.Add(line);
            }
            line.Points.Add(new System.Windows.Point(150 + (point.X - box.XMin - box.Width / 2d) * scale, 95 - (point.Y - box.YMin - box.Height / 2d) * scale));
        }
        StatusText.Text = T("ManualFocusPatternReady"); UpdateButtons();
    }
    private void Options_OnChanged(object sender, RoutedEventArgs e) { if (_loading) return; _completed = null; UpdateButtons(); }
    private void Selection_OnChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();
    private void UpdateButtons()
    {
        // Handlers can run during InitializeComponent before the button fields are set.
        if (ApplyButton is null) return;
        var selected = SamplesGrid.SelectedItem is PhotoFocusTrialSample; var noBusy = !_busy;
        var stopIdle = _stopTask.IsCompletedSuccessfully;
        var matched = _completed is not null && ReferenceEquals(_completed, _trial);
        RefineButton.IsEnabled = ApplyButton.IsEnabled = noBusy && stopIdle && selected && matched;
        if (selected && _trial is not null)
        {
            var item = (PhotoFocusTrialSample)SamplesGrid.SelectedItem;
            // If the chosen sample is the first or last one, the best focus may lie outside the
            // pattern, so the button offers to search further instead of refining.
            var further = item.Index == _trial.Metadata.Samples[0].Index || item.Index == _trial.Metadata.Samples[^1].Index;
            RefineButton.Content = T(further ? "ManualFocusSearchFurther" : "ManualFocusRefine");
        }
    }
    private void Build_OnClick(object sender, RoutedEventArgs e) => Run(BuildPattern);
    private void Run(Action action) { try { action(); } catch (Exception ex) { StatusText.Text = Mm3dCalibrationErrorText.Format(ex); } }
    private async void Mark_OnClick(object sender, RoutedEventArgs e) => await MarkSamplesAsync();
    internal Task MarkSamplesAsync()
    {
        // A call made while a run is in progress returns the same task instead of starting a
        // second emission.
        if (!_runTask.IsCompleted)
            return _runTask;
        _runTask = MarkCoreAsync();
        return _runTask;
    }
    private async Task MarkCoreAsync()
    {
        // Marking is also refused while a stop is pending or has faulted, because
        // IsCompletedSuccessfully is false in both cases.
        if (_busy || !_stopTask.IsCompletedSuccessfully) return;
        try
        {
            // The pattern is rebuilt when the fields were edited after the last build, so the
            // emitted pattern matches what is shown.
            if (_trial is null || ReadOptions() != _trial.Options) BuildPattern();
            _cancellation = new CancellationTokenSource();
            _busy = true; OptionsPanel.IsEnabled = false; SamplesGrid.IsEnabled = false;
            MarkButton.IsEnabled = false; StopButton.IsEnabled = true; _completed = null; UpdateButtons();
            StatusText.Text = T("PhotoFocusEmitting");
            await _backend.RunPhotoFocusTrialAsync(_state, _trial!, true, _cancellation.Token);
            // _completed is reached only if the backend run returned without cancellation or
            // error.
            _completed = _trial;
            StatusText.Text = T("ManualFocusChoose");
        }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception ex) { StatusText.Text = Mm3dCalibrationErrorText.Format(ex); }
        finally
        {
            _cancellation?.Dispose(); _cancellation = null; _busy = false;
            OptionsPanel.IsEnabled = SamplesGrid.IsEnabled = true;
            // Mark stays disabled, and Stop stays enabled, while a stop is unfinished or faulted,
            // so the operator can retry the stop.
            MarkButton.IsEnabled = _stopTask.IsCompletedSuccessfully;
            StopButton.IsEnabled = !_stopTask.IsCompletedSuccessfully;
            UpdateButtons();
        }
    }
    private async void Stop_OnClick(object sender, RoutedEventArgs e)
    {
        try { await StopSamplesAsync(); }
        catch (Exception ex) { StatusText.Text = Mm3dCalibrationErrorText.Format(ex); }
        finally
        {
            if (!_busy) { MarkButton.IsEnabled = _stopTask.IsCompletedSuccessfully; StopButton.IsEnabled = !_stopTask.IsCompletedSuccessfully; }
            UpdateButtons();
        }
    }
    internal Task StopSamplesAsync()
    {
        // The running trial is cancelled, and a backend stop starts only if no earlier stop is
        // still running; a pending stop is returned to every caller.
        _cancellation?.Cancel();
        if (_stopTask.IsCompleted)
            _stopTask = StopBackendAsync();
        return _stopTask;
    }
    private async Task StopBackendAsync() { await _backend.StopAsync(); }
    private void Refine_OnClick(object sender, RoutedEventArgs e) => Run(RefineSelection);
    internal void RefineSelection()
    {
        if (_busy || !ReferenceEquals(_completed, _trial) || SamplesGrid.SelectedItem is not PhotoFocusTrialSample selected) throw new InvalidOperationException(T("ManualFocusNeedCompletedTrial"));
        var current = _trial!.Options;
        var further = selected.Index == _trial.Metadata.Samples[0].Index || selected.Index == _trial.Metadata.Samples[^1].Index;
        // An edge sample already sitting at a bound cannot be searched further in that direction.
        if (further && (selected.CompensationS == _bounds.MinimumS || selected.CompensationS == _bounds.MaximumS)) throw new InvalidOperationException(T("ManualFocusSearchLimit"));
        // Widening doubles the step but keeps the whole pattern within the range. For example,
        // StepS 10 with two samples a side on 0..100 gives min(20, 100 / 4) = 20. Refining
        // quarters the step, so 10 becomes 2, and never goes below 1.
        var step = further ? Math.Min(current.StepS * 2, (_bounds.MaximumS - _bounds.MinimumS) / (2 * current.HalfCount)) : Math.Max(1, current.StepS / 4);
        var centre = Math.Clamp(selected.CompensationS, _bounds.MinimumS + current.HalfCount * step, _bounds.MaximumS - current.HalfCount * step);
        // If neither the centre nor the step changes, the search cannot move any further, so it is
        // reported as at its limit.
        if (centre == current.CentreDeltaS && step == current.StepS) throw new InvalidOperationException(T("ManualFocusSearchLimit"));
        // This keeps Options_OnChanged from reacting to the two text writes; BuildPattern then
        // rebuilds the pattern from the new values.
        _loading = true;
        try { CentreBox.Text = centre.ToString(CultureInfo.CurrentCulture); StepBox.Text = step.ToString(CultureInfo.CurrentCulture); }
        finally { _loading = false; }
        BuildPattern(); StatusText.Text = T("ManualFocusNextBatch");
    }
    private void Apply_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        ApplySelection();
        DialogResult = true;
    });
    internal void ApplySelection()
    {
        if (_busy || !ReferenceEquals(_completed, _trial) || SamplesGrid.SelectedItem is not PhotoFocusTrialSample selected)
            throw new InvalidOperationException(T("ManualFocusNeedCompletedTrial"));
        // The callback receives the trial and the chosen sample index. CandidateApplied is set
        // only if the callback returns without throwing.
        _apply(_trial!, selected.Index);
        CandidateApplied = true;
    }
    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Escape while busy is marked handled and sent to the stop handler instead.
    /// </summary>
    private void Key_OnDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape && _busy) { e.Handled = true; Stop_OnClick(sender, e); } }
    private async void Closing_OnEvent(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing goes ahead at once when idle and the last stop succeeded. Otherwise it is
        // cancelled, the stop and the running trial are awaited, and Close is called again, which
        // now passes this check. If stopping throws, the window stays open and shows the error.
        if (!_busy && _stopTask.IsCompletedSuccessfully) return;
        e.Cancel = true;
        // Repeated close attempts while a stop is being awaited only cancel the close; they do not
        // start another wait.
        if (_closing) return;
        _closing = true; var stopped = false;
        try { await StopSamplesAsync(); await _runTask; stopped = true; }
        catch (Exception ex) { StatusText.Text = Mm3dCalibrationErrorText.Format(ex); }
        finally { _closing = false; }
        if (stopped) { Close(); }
    }
    private static string T(string key) => CalibrationText.T(key);
}

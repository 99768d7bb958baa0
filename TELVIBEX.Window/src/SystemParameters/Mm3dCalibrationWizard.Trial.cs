/*
 * Handles the trial side of the calibration wizard. It applies a photo-focus candidate and
 * debounces background preparation of a grid trial. It can reset the proportional XY stage to a
 * single quick ring, and it steps through manual segment measurements one at a time. Most entry
 * points are gated by the shared _busy and _loading fields. State changes run with _loading raised
 * and then restored to its earlier value, so checks such as CanPrepareGridTrial see a load in
 * progress. Grid preparation runs from QueueGridTrialPreparation through a 180 ms timer into
 * PrepareGridTrialInBackgroundAsync. Manual navigation orders rows by Id and maps each row and
 * axis A–D to a flat position, row index * 4 + axis index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// The finally block restores whatever _loading held before rather than forcing false. A call
    /// made during an outer load therefore leaves that load's flag intact, even if the backend
    /// throws.
    /// </summary>
    private void ApplyPhotoFocusCandidate(PhotoFocusTrial trial, PhotoFocusAnalysisResult result)
    {
        bool previous = _loading;
        _loading = true;
        try
        {
            _backend.ApplyPhotoFocus(_state, trial, result);
        }
        finally
        {
            _loading = previous;
        }
        // Algorithm output only becomes reviewable state. A confirmed exchange
        // refreshes the parameter trial exactly once with this candidate.
        InvalidateTrial();
        RefreshAllSessionFields();
        StatusText.Text = T("PhotoFocusApplied");
    }

    /// <summary>
    /// Fields and status refresh only when the dialog returns true and also reports that a
    /// candidate was applied. Cancelling leaves the shown state untouched.
    /// </summary>
    private void PhotoFocus_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        var dialog = CreatePhotoFocusDialog();
        dialog.Owner = this;
        if (dialog.ShowDialog() == true && dialog.CandidateApplied)
        {
            RefreshAllSessionFields();
            StatusText.Text = T("PhotoFocusApplied");
        }
    }, false);

    /// <summary>
    /// True only on stage 2 with native factory geometry, the Grid method, a grid size from 17 to
    /// 65 inclusive and no unsaved native XY changes, while nothing is loading or busy and
    /// preparation has not been closed. A grid size of 16 or 66 gives false.
    /// </summary>
    private bool CanPrepareGridTrial =>
        !_gridPreparationClosed
        && !_loading
        && !_busy
        && _stage == 2
        && _state.NativeFactoryGeometry
        && _state.Method == Mm3dWizardMethod.Grid
        && _state.GridSize is >= 17 and <= 65
        && !NativeXyHasChanges;

    /// <summary>
    /// Every call first stops any pending tick, so a burst of calls inside 180 ms yields a single
    /// preparation. When the guard fails, the timer stays stopped, which also cancels a preparation
    /// queued earlier.
    /// </summary>
    private void QueueGridTrialPreparation()
    {
        _gridPreparationTimer?.Stop();
        if (!CanPrepareGridTrial || _backend is not Mm3dCalibrationWorkflow)
        {
            return;
        }

        // The timer is created once and then reused, so the Tick handler is attached only once
        // however often this runs.
        if (_gridPreparationTimer is null)
        {
            _gridPreparationTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                // Large grids call this on every digit, including pasted or replayed
                // input. The delay keeps the UI from queueing a stale expensive
                // translation for each intermediate value.
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _gridPreparationTimer.Tick += async (_, _) =>
            {
                // Stopping inside the tick makes each start fire once. A window that is not
                // visible skips the work.
                _gridPreparationTimer.Stop();
                if (IsVisible)
                {
                    await PrepareGridTrialInBackgroundAsync();
                }
            };
        }
        _gridPreparationTimer.Start();
    }

    /// <summary>
    /// The guard is checked again here because state can change between queueing and the tick.
    /// </summary>
    internal async Task PrepareGridTrialInBackgroundAsync()
    {
        if (!CanPrepareGridTrial || _backend is not Mm3dCalibrationWorkflow backend)
        {
            return;
        }

        try
        {
            // The UI view itself remains unchanged. This copies the already
            // validated state before switching to a worker thread.
            CommitTrialBindings(true);
            ValidateTrialPower(true);
            // Committing bindings and validating power may change fields that CanPrepareGridTrial
            // reads, so the guard is checked a third time before the plan is built.
            if (!CanPrepareGridTrial)
            {
                return;
            }
            Mm3dWizardTrialPlan plan = PrepareTrialPlan(false, false);
            await backend.PrepareGridTrialAsync(plan, _state);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// _gridPreparationClosed is set here and not reset in this code, so later queue and prepare
    /// calls return at once. This also stops a pending tick and clears the backend's prepared data.
    /// </summary>
    private void CloseGridTrialPreparation()
    {
        _gridPreparationClosed = true;
        _gridPreparationTimer?.Stop();
        (_backend as Mm3dCalibrationWorkflow)?.ClearGridTrialPreparation();
    }

    private void TrialPreview_OnExpanded(object sender, RoutedEventArgs e)
    {
        // Collapsing must never search or regenerate. Re-expanding the disclosure
        // may reuse the existing trial for the preview image, but never resets it.
        if (!_loading && !_busy && _plan is not null) Run(() => RefreshTrial(true), false);
    }

    /// <summary>
    /// True when any proportional row has any of its four values or four segment lengths set. An
    /// empty row list gives false.
    /// </summary>
    private bool HasXyInput => _state.ProportionalRows.Any(r =>
        r.ValueA.HasValue || r.ValueB.HasValue || r.ValueC.HasValue || r.ValueD.HasValue
        || r.SegmentA.HasValue || r.SegmentB.HasValue || r.SegmentC.HasValue || r.SegmentD.HasValue);

    /// <summary>
    /// Does nothing when busy, off stage 2 or not using the Proportional method. It throws rather
    /// than discard entered XY input or a pending trial round.
    /// </summary>
    internal void UseFewXyRings()
    {
        if (_busy || _stage != 2 || _state.Method != Mm3dWizardMethod.Proportional)
        {
            return;
        }
        // Committing first lets values still sitting in editors count toward HasXyInput.
        CommitBindings();
        if (HasXyInput || _xyTrialRoundPending)
        {
            throw new InvalidOperationException(T("QuickRingsKeepMeasurements"));
        }

        bool previous = _loading;
        _loading = true;
        try
        {
            _state.RingCount = 1;
            _state.ValidationToleranceMm = 0.1;
            // Stages from XY onward are invalidated before the rows are regenerated for the new
            // ring count of 1.
            _backend.InvalidateFrom(Mm3dWizardStage.Xy, _state);
            _backend.GenerateRows(Mm3dWizardStage.Xy, _state);
            _proportionalRing = 1;
            BuildFields();
            BuildTables();
            UpdateView();
            // Puts the caret on ValueA of ring 1, the first input of the regenerated rows.
            SelectMeasurementInput(1, "ValueA", false);
            StatusText.Text = T("QuickRingsReady");
        }
        finally { _loading = previous; }
    }

    private void QuickRings_OnClick(object sender, RoutedEventArgs e) => Run(UseFewXyRings, false);

    /// <summary>
    /// Manual mode means the Proportional method without native factory geometry. It shows the
    /// single-segment panel and step buttons in place of the grid.
    /// </summary>
    private void UpdateManualGuide()
    {
        if (NextSegmentButton is null)
        {
            return;
        }

        bool manual = _state.Method == Mm3dWizardMethod.Proportional && !_state.NativeFactoryGeometry;
        CurrentSegmentInputPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        XyGrid.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        PreviousSegmentButton.Visibility = NextSegmentButton.Visibility =
            manual ? Visibility.Visible : Visibility.Collapsed;
        if (!manual || XyGrid.SelectedItem is not Mm3dProportionalInput selected)
        {
            return;
        }

        string[] axes = ["A", "B", "C", "D"];
        List<Mm3dWizardMeasurementRow> rows = _state.ProportionalRows.OrderBy(r => r.Id).ToList();
        // Flat step index: for example, row index 2 with axis C gives 2*4+2 = 10, shown as step 11
        // of Count*4.
        int position = rows.IndexOf(selected.Row) * 4 + Array.IndexOf(axes, selected.Axis);
        PreviousSegmentButton.IsEnabled = !_busy && position > 0;
        NextSegmentButton.IsEnabled = !_busy && !_xyTrialRoundPending
            && _state.XyInputKind == Mm3dWizardXyInputKind.Manual;
        // The final position, Count*4-1, switches the button label to the last-segment
        // confirmation.
        NextSegmentButton.Content = T(position == _state.ProportionalRows.Count * 4 - 1
            ? "ConfirmLastSegment" : "ConfirmNextSegment");
        SelectedDimensionHint.Text = string.Format(CultureInfo.CurrentCulture, T("ManualSegmentStep"),
            position + 1, _state.ProportionalRows.Count * 4, selected.Axis + selected.Row.Id);
        SelectedDimensionHint.ToolTip = T("ManualSegmentHelp");
        CurrentSegmentTargetText.Text = string.Format(CultureInfo.CurrentCulture, T("ManualCurrentLength"),
            selected.Axis + selected.Row.Id, selected.TargetDistance);
        CurrentSegmentValueBox.IsReadOnly = _xyTrialRoundPending
            || _state.XyInputKind != Mm3dWizardXyInputKind.Manual;
        // It rebinds only when the source item changes, so text being typed for the same item is
        // not replaced. With the Explicit trigger, the text reaches Value only when UpdateSource
        // runs, on a step or on focus loss.
        if (CurrentSegmentValueBox.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Source
            != selected)
        {
            CurrentSegmentValueBox.SetBinding(TextBox.TextProperty,
                new Binding(nameof(Mm3dProportionalInput.Value)) { Source = selected,
                    Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                    ValidatesOnExceptions = true, ConverterCulture = CultureInfo.CurrentCulture });
        }
    }

    /// <summary>
    /// Returns true after moving or after the last segment is confirmed. It returns false on a
    /// guard, a validation error, a failed grid commit, a missing forward value or a step before
    /// the first segment.
    /// </summary>
    internal bool MoveManualSegment(int direction)
    {
        if (_busy || _state.Method != Mm3dWizardMethod.Proportional ||
            XyGrid.SelectedItem is not Mm3dProportionalInput current)
        {
            return false;
        }
        // The visible box uses explicit update semantics for reliable typing.
        // Commit only that source before an explicit segment handoff.
        BindingExpression expression = CurrentSegmentValueBox.GetBindingExpression(TextBox.TextProperty);
        if (!CurrentSegmentValueBox.IsReadOnly && expression?.IsDirty == true)
        {
            expression.UpdateSource();
        }
        if (Validation.GetHasError(CurrentSegmentValueBox))
        {
            return false;
        }

        // Keep automatic DataGrid edits in the original reliable focus pattern
        // until the user explicitly steps to another segment.
        if (!XyGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
            !XyGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return false;
        }

        // Only forward steps demand a finite, positive value for the current segment. Stepping
        // back is allowed with the box empty.
        if (direction > 0 && (_xyTrialRoundPending ||
            current.Value is not { } value || !double.IsFinite(value) || value <= 0))
        {
            StatusText.Text = string.Format(CultureInfo.CurrentCulture,
                T("MeasurementRequired"), current.Axis + current.Row.Id);
            return false;
        }
        string[] axes = ["A", "B", "C", "D"];
        Mm3dWizardMeasurementRow[] rows = _state.ProportionalRows.OrderBy(r => r.Id).ToArray();
        // Math.Sign limits any direction to one step. For example, with 3 rows, row index 2 axis D
        // forward gives 2*4+3+1 = 12 = 3*4, which reports ready without moving.
        int next = Array.IndexOf(rows, current.Row) * 4 +
                   Array.IndexOf(axes, current.Axis) + Math.Sign(direction);
        if (next >= rows.Length * 4)
        {
            StatusText.Text = T("ManualMeasurementsReady");
            return true;
        }
        if (next < 0)
        {
            return false;
        }

        // next / 4 picks the row and next % 4 the axis. For example, 5 gives row index 1 and
        // "ValueB".
        SelectMeasurementInput(rows[next / 4].Id, "Value" + axes[next % 4],
            false);
        UpdateDiagram();
        CurrentSegmentValueBox.Focus();
        CurrentSegmentValueBox.SelectAll();
        return true;
    }

    /// <summary>
    /// Exceptions from the step are shown to the user instead of escaping the click handler.
    /// </summary>
    private void NextSegment_OnClick(object sender, RoutedEventArgs e)
    {
        try { MoveManualSegment(1); }
        catch (Exception exception) { ShowError(exception); }
    }

    private void PreviousSegment_OnClick(object sender, RoutedEventArgs e)
    {
        try { MoveManualSegment(-1); }
        catch (Exception exception) { ShowError(exception); }
    }

    /// <summary>
    /// With native factory geometry, Enter commits and opens the last column of the next grid row
    /// for editing; on the final row it only commits. In manual mode, Enter acts as the
    /// next-segment button. While a trial round is pending, Enter is left unhandled.
    /// </summary>
    private void MeasurementKey_OnDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _state.Method == Mm3dWizardMethod.Proportional &&
            _state.NativeFactoryGeometry && !_xyTrialRoundPending)
        {
            e.Handled = true;
            if (!XyGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !XyGrid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }
            int next = XyGrid.SelectedIndex + 1;
            if (next < XyGrid.Items.Count)
            {
                XyGrid.SelectedIndex = next;
                object item = XyGrid.Items[next];
                var column = XyGrid.Columns.Last();
                XyGrid.CurrentCell = new DataGridCellInfo(item, column);
                XyGrid.ScrollIntoView(item, column);
                XyGrid.BeginEdit();
            }
            return;
        }
        if (e.Key == Key.Enter && _state.Method == Mm3dWizardMethod.Proportional && !_xyTrialRoundPending)
        {
            e.Handled = true;
            NextSegment_OnClick(sender, e);
        }
    }

    /// <summary>
    /// Pushes dirty text to the source when focus leaves without a step, so typed values are not
    /// lost.
    /// </summary>
    private void CurrentSegmentValue_OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        BindingExpression expression = CurrentSegmentValueBox.GetBindingExpression(TextBox.TextProperty);
        if (!CurrentSegmentValueBox.IsReadOnly && expression?.IsDirty == true)
        {
            expression.UpdateSource();
        }
    }
}

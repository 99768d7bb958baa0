/*
 * Nested helpers behind the multi-plane calibration wizard's dialogs. They hold the dialogs'
 * controls and state as public fields, and their handlers call back into the owning wizard. The
 * Z-axis panel and the bow-approximation gate share one rule. A close request made while work is
 * running or a stop has failed is cancelled, a stop is requested through the wizard's
 * Stop_OnClick, and the dialog closes itself only after that stop succeeds. The bow gate runs
 * trials through the wizard's backend and refreshes controls from the approximation session after
 * each step, and Gate re-derives which buttons are enabled. The remaining classes handle a ratio
 * prompt, sidebar sizing and matching grid rows.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Window 层的多平面大面板校准向导。所有硬件动作和本机连续控制均通过
/// Mm3dCalibrationBackend 接口交由装配层执行，Window 只能维护向导表单。
/// </summary>
public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    private sealed partial class NativeAxisPanel
    {
        /// <summary>
        /// The window closes at once only when the wizard is idle, its stop operation has finished
        /// and no focus stop has failed. Otherwise this close is cancelled. The first such attempt
        /// stops the work and closes the window again itself, and closingAfterStop makes any
        /// repeated close during that wait only cancel.
        /// </summary>
        public async void Dialog_OnClosing(object? sender, CancelEventArgs e)
        {
            if (!owner._busy && owner._stopOperation.IsCompleted && !owner._focusStopFailed)
            {
                return;
            }
            e.Cancel = true;
            if (closingAfterStop)
            {
                return;
            }
            closingAfterStop = true;
            try
            {
                // Captured before the stop request, so the work in flight when closing began is
                // the one awaited. A null completion source counts as already finished.
                var pending = owner._busyCompletion?.Task ?? Task.CompletedTask;
                owner.Stop_OnClick(dialog, new RoutedEventArgs());
                await owner._stopOperation;
                if (owner._focusStopFailed)
                {
                    // A failed focus stop leaves the dialog open so the operator can retry.
                    return;
                }
                await pending;
                // This second close raises Closing again and goes through the idle check above.
                await dialog.Dispatcher.InvokeAsync(() => dialog.Close());
            }
            finally
            {
                // Cleared even after a failure or exception, so a later close attempt can start a
                // new stop.
                closingAfterStop = false;
            }
        }

        /// <summary>
        /// Clears the old error and runs the move through the wizard's RunNativeAxisAsync with the
        /// input fields locked. If the wizard's LastError is set afterwards, the readouts are reset
        /// to dashes and the formatted error is shown instead.
        /// </summary>
        public async Task RunAxisAsync(Func<CancellationToken, Task<Mm3dCalibrationZControlState>> operation, bool changesReference = false)
        {
            error.Text = "";
            await owner.RunNativeAxisAsync(async ct =>
            {
                fields.IsEnabled = false;
                try
                {
                    if (changesReference)
                    {
                        // Cleared before the move runs, so the acknowledgement stays cleared even
                        // if the move then fails.
                        owner._state.NativeHeightStartAcknowledged = false;
                    }
                    var state = await operation(ct);
                    ShowState(state);
                }
                finally
                {
                    // Runs in finally so the fields are re-enabled after a failure or cancellation
                    // too.
                    fields.IsEnabled = true;
                }
            });
            if (owner.LastError != null)
            {
                position.Text = "机械位置: — mm";
                program.Text = "程序位置: — mm";
                signals.Text = "正限位: —    原点: —    负限位: —    到位: —";
                error.Text = Mm3dCalibrationErrorText.Format(owner.LastError);
            }
        }
    }

    /// <summary>
    /// Pairs one jog button with its direction sign. Every jog passes true for changesReference.
    /// </summary>
    private sealed class JogButtonHandler
    {
        public (Button Button, int Direction) item;
        public NativeAxisPanel panel;

        public async void OnClick(object sender, RoutedEventArgs e)
        {
            await panel.RunAxisAsync(ct =>
            {
                // The step is validated inside the operation, so a bad value surfaces through the
                // panel's error text. For example, direction -1 with a step of 2.5 calls JogAsync
                // with -2.5. A zero or negative step throws before any motion.
                var distance = NativeNumber(panel.step.Text);
                if (distance <= 0)
                {
                    throw new InvalidOperationException(T("NativeZStepInvalid"));
                }
                return panel.control.JogAsync(item.Direction * distance, panel.Speed(), ct);
            }, true);
        }
    }

    private sealed class RatioInputDialog
    {
        public StackPanel fields;
        public TextBox measurement;
        public Action<double> accept;
        public double theory;
        public System.Windows.Window dialog;

        /// <summary>
        /// Builds a row of three columns: a 100-pixel caption, a stretching text box and a 48-pixel
        /// unit label. The row is appended to fields in call order, and the box is returned so the
        /// caller can keep it.
        /// </summary>
        public TextBox AddRow(string caption, string value, string id, bool readOnly)
        {
            var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(100) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(48) });
            row.Children.Add(new TextBlock { Text = caption, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var box = NativeFocusTextBox(value);
            box.IsReadOnly = readOnly;
            AutomationProperties.SetAutomationId(box, id);
            System.Windows.Controls.Grid.SetColumn(box, 1);
            row.Children.Add(box);
            var unit = new TextBlock
            {
                Text = "毫米",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetColumn(unit, 2);
            row.Children.Add(unit);
            fields.Children.Add(row);
            return box;
        }

        public void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // Bow records theoretical/measured.
            var measured = NativeTryNumber(measurement.Text);
            // `is not > 0` rejects an unparseable entry (null) as well as zero and negatives, so
            // the division below never divides by zero. A rejected value turns the border red and
            // keeps the dialog open. For example, theory 100 and measured 98 pass 1.0204 to
            // accept.
            if (measured is not > 0)
            {
                measurement.BorderBrush = Brushes.IndianRed;
                return;
            }
            accept(theory / measured.Value);
            // A visible window reports success through DialogResult, which also closes it;
            // otherwise it is simply closed.
            if (dialog.IsVisible)
            {
                dialog.DialogResult = true;
            }
            else
            {
                dialog.Close();
            }
        }

        public void Cancel_OnClick(object sender, RoutedEventArgs e) => dialog.Close();
    }

    private sealed class SheetSizer
    {
        public FrameworkElement sidebar;
        public System.Windows.Controls.Grid sheet;

        public void Sheet_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sidebar follows the sheet's rendered height, clamped to the range 0 to 512.5.
            // For example, a 700-high sheet gives 512.5 and a 300-high sheet gives 300.
            sidebar.Height = Math.Min(512.5, Math.Max(0, sheet.ActualHeight));
        }
    }

    private sealed class NativeCellFilter
    {
        public NativeCellDraft draft;

        /// <summary>
        /// Finds the item a draft edit belongs to. A proportional input must match row id, axis and
        /// reference revision, and a measurement row must match id and revision. A draft made
        /// against an older reference revision therefore matches nothing.
        /// </summary>
        public bool Matches(object value)
        {
            return value switch
            {
                Mm3dProportionalInput column
                    => column.Row.Id == draft.Id && column.Axis == draft.Axis
                        && column.Row.ReferenceRevision == draft.Reference,
                Mm3dWizardMeasurementRow measurement
                    => measurement.Id == draft.Id && measurement.ReferenceRevision == draft.Reference,
                _ => false,
            };
        }

        /// <summary>
        /// Compares the column's binding path text with the draft's property name. Columns without
        /// a plain Binding yield null.
        /// </summary>
        public bool IsEditedColumn(DataGridBoundColumn column) =>
            (column.Binding as System.Windows.Data.Binding)?.Path?.Path == draft.Property;
    }

    /// <summary>
    /// Drives the bow-approximation dialog. busy marks a running trial, and stopFailed latches
    /// until a stop succeeds. stopping holds the latest stop task and is read with `!`, so it must
    /// be assigned before any handler runs.
    /// </summary>
    private sealed class BowActionGate
    {
        public Mm3dBowApproximationSession session;
        public bool busy;
        public Task? stopping;
        public bool stopFailed;
        public System.Windows.Controls.Button mark;
        public System.Windows.Controls.Button preview;
        public System.Windows.Controls.Button stop;
        public System.Windows.Controls.Button refine;
        public System.Windows.Controls.Button apply;
        public CheckBox[] unclear;
        public ComboBox[] picks;
        public System.Windows.Controls.TextBlock round;
        public string applyKey;
        public System.Windows.Controls.Grid[] edgeRows;
        public Canvas canvas;
        public CancellationTokenSource? cancellation;
        public Mm3dCalibrationWizard owner;
        public System.Windows.Window dialog;
        public TextBlock status;
        public Task operation;
        public System.Action<Mm3dLensGeometry>? applyGeometry;
        public bool closePending;
        public System.Action? closeDialogAction;

        public void Gate()
        {
            // An operation may start only with no trial running, no stop in progress and no
            // unresolved stop failure.
            var opIdle = !busy && stopping!.IsCompleted && !stopFailed;
            mark.IsEnabled = opIdle && session.ActiveEdges.Any(value => value);
            preview.IsEnabled = opIdle && session.ActiveEdges.Any(value => value);
            // Stop stays available after a failed stop so it can be retried, but is disabled while
            // a stop is already running.
            stop.IsEnabled = (busy || stopFailed) && stopping!.IsCompleted;
            refine.IsEnabled = opIdle && session.HasCompletedTrial;
            // Apply is enabled after any completed trial even when CanApply is false.
            // Apply_OnClick handles that case.
            apply.IsEnabled = opIdle && (session.HasCompletedTrial || session.CanApply);
            // Index 0 to 3 addresses the same edge in unclear, picks, edgeRows and the session's
            // per-edge arrays.
            for (var index = 0; index < 4; index++)
            {
                unclear[index].IsEnabled = opIdle && session.HasCompletedTrial && session.ActiveEdges[index];
                // Checking an edge's unclear box disables its pick list.
                picks[index].IsEnabled = unclear[index].IsEnabled && unclear[index].IsChecked != true;
            }
        }

        public void Sync()
        {
            round.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("BowRound"), session.Round)
                + " · " + T(session.SelectingX ? "BowPhaseX" : "BowPhaseY");
            apply.Content = T(session.SelectingX ? "BowContinueY" : applyKey);
            for (var index = 0; index < 4; index++)
            {
                picks[index].ItemsSource = session.CurrentValues[index].Select(
                    (value, valueIndex) => string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}  ({1:G5} mm)", valueIndex + 1, value)).ToArray();
                // The X phase shows only the odd-index edge rows (1 and 3), and the Y phase only
                // the even ones (0 and 2).
                edgeRows[index].Visibility = (session.SelectingX ? index % 2 == 1 : index % 2 == 0)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // An edge that is no longer active but has a recorded value is preset to entry 3;
                // every other edge starts with no selection.
                picks[index].SelectedIndex = !session.ActiveEdges[index] && session.RecordedValues[index] is not null ? 3 : -1;
                unclear[index].IsChecked = false;
            }
            // A plan is built only while some edge is active. The canvas is cleared only when the
            // plan has points, otherwise the previous drawing stays.
            var visible = session.ActiveEdges.Any(value => value) ? session.BuildPlan() : null;
            if (visible?.Points.Count > 0)
            {
                canvas.Children.Clear();
                // Scales so the largest absolute coordinate reaches 160 units from the centre
                // (210, 180), with Y flipped for canvas coordinates. The 0.001 floor avoids
                // dividing by zero when every point is at the origin. For example, a maximum of 8
                // gives a scale of 20, so (2, -1) is drawn at (250, 200).
                var maximum = Math.Max(0.001, visible.Points.Max(point => Math.Max(Math.Abs(point.X), Math.Abs(point.Y))));
                var scale = 160.0 / maximum;
                Polyline? line = null;
                foreach (var point in visible.Points)
                {
                    // A new polyline starts at the first point and wherever a point begins a
                    // stroke.
                    if (point.StartStroke || line is null)
                    {
                        line = new Polyline { Stroke = System.Windows.Media.Brushes.SteelBlue, StrokeThickness = 1.1 };
                        canvas.Children.Add(line);
                    }
                    line.Points.Add(new System.Windows.Point(210.0 + point.X * scale, 180.0 - point.Y * scale));
                }
            }
            Gate();
        }

        public void Pick(bool continueRefining = false)
        {
            // Does nothing before a trial has completed. Otherwise each edge sends its selected
            // index, or null when nothing is selected, together with its unclear flag.
            if (!session.HasCompletedTrial)
            {
                return;
            }
            session.ConfirmRound(picks.Select(pick => pick.SelectedIndex >= 0 ? (int?)pick.SelectedIndex : null).ToArray(),
                unclear.Select(checkbox => checkbox.IsChecked == true).ToArray(), continueRefining);
        }

        public async Task Stop()
        {
            // The dialog's own token is cancelled first, so a running trial sees cancellation
            // while the wizard stop runs.
            cancellation?.Cancel();
            try
            {
                owner.Stop_OnClick(dialog, new RoutedEventArgs());
                await owner._stopOperation;
                if (owner._focusStopFailed)
                {
                    // A focus stop failure is turned into an exception, so both failure paths
                    // latch stopFailed and show a message. Stop itself never throws.
                    throw new System.InvalidOperationException(T("FocusStopRetry"));
                }
                stopFailed = false;
            }
            catch (System.Exception exception)
            {
                stopFailed = true;
                status.Text = exception.Message;
            }
            Gate();
        }

        public async Task Run(bool isPreview)
        {
            // Re-entry guard: a new trial may not start while one is running, a stop is pending or
            // a stop has failed.
            if (busy || stopFailed || !stopping!.IsCompleted)
            {
                return;
            }
            cancellation = new CancellationTokenSource();
            busy = true;
            Gate();
            status.Text = T("Busy");
            try
            {
                owner.CommitTrialBindings(!isPreview);
                // The wizard's trial source is linked to this dialog's source, so cancelling
                // either one cancels the trial token.
                owner._trialCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                owner.SetBusy(true);
                await owner._backend.RunBowTrialAsync(session, owner._state, isPreview, !isPreview, owner._trialCancellation.Token);
                status.Text = T(isPreview ? "BowPreviewDone" : "BowTrialDone");
            }
            catch (OperationCanceledException)
            {
                status.Text = T("Stopped");
            }
            catch (System.Exception exception)
            {
                // The message is saved before Stop, because a failed Stop writes its own text. The
                // trial error is shown only if the stop succeeded, so a stop failure stays
                // visible.
                var message = exception.Message;
                // Stored so Gate and the closing handler see that a stop is in progress.
                stopping = Stop();
                await stopping;
                if (!stopFailed)
                {
                    status.Text = message;
                }
            }
            finally
            {
                // Disposes and clears the linked source before the wizard leaves its busy state,
                // then releases this dialog's source. Gate re-enables controls only once busy is
                // false.
                owner._trialCancellation?.Dispose();
                owner._trialCancellation = null;
                owner.SetBusy(false);
                cancellation.Dispose();
                cancellation = null;
                busy = false;
                Gate();
            }
        }

        public void Trial_OnClick(object sender, RoutedEventArgs e)
        {
            // Kept so Dialog_OnClosing can await the trial before closing.
            operation = Run(false);
        }

        public void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            operation = Run(true);
        }

        public async void StopButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Starts a stop only when none is running; otherwise it joins the current one.
            if (stopping!.IsCompleted)
            {
                stopping = Stop();
            }
            await stopping;
            Gate();
        }

        public void Refine_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Pick(continueRefining: true);
                Sync();
                // If edges are still active after confirming, another round is needed; otherwise
                // the result is ready.
                status.Text = session.ActiveEdges.Any(value => value) ? T("BowNextRound") : T("BowReady");
            }
            catch (System.Exception exception)
            {
                status.Text = exception.Message;
            }
        }

        public void Apply_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Pick();
                // Apply is clickable after any trial, but an unconfirmed or failed
                // point has no valid result. Keep the wizard open and route the
                // operator to finish the round.
                if (!session.CanApply)
                {
                    Sync();
                    status.Text = T("BowNextRound");
                    return;
                }
                // With a geometry callback, the correction is built and the selected geometry is
                // handed over. Otherwise the backend applies the session to the wizard state, and
                // the package is stored for the wizard to apply.
                if (applyGeometry is not null)
                {
                    session.BuildCorrection();
                    applyGeometry(session.SelectedGeometry);
                }
                else
                {
                    owner.ResultPackage = owner._backend.ApplyBowSession(session, owner._state);
                    owner.ResultApplyRequested = true;
                }
                // Set before the dialog closes.
                owner._bowExitAccepted = true;
                if (dialog.IsVisible)
                {
                    dialog.DialogResult = true;
                }
                else
                {
                    dialog.Close();
                }
            }
            catch (System.Exception exception)
            {
                status.Text = exception.Message;
                // Re-evaluated so the buttons reflect the session after the failed apply.
                Gate();
            }
        }

        public void Close_OnClick(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        /// <summary>
        /// Same pattern as the axis panel's handler. It cancels the close, starts a stop unless one
        /// is already running, then waits for both the stop and the trial before closing.
        /// </summary>
        public async void Dialog_OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
        {
            if (!busy && !stopFailed && stopping!.IsCompleted)
            {
                return;
            }
            args.Cancel = true;
            if (closePending)
            {
                return;
            }
            closePending = true;
            try
            {
                if (stopping!.IsCompleted)
                {
                    stopping = Stop();
                }
                await stopping;
                await operation;
                if (!stopFailed)
                {
                    // The close is posted to the dispatcher instead of being called from inside
                    // this cancelled Closing event. The cached delegate is reused on later closes.
                    dialog.Dispatcher.BeginInvoke(closeDialogAction ??= () => dialog.Close());
                }
            }
            finally
            {
                closePending = false;
            }
        }
    }

    private sealed class UnclearPickToggle
    {
        public ComboBox pick;
        public BowActionGate gate;

        public void DisablePick(object sender, RoutedEventArgs e)
        {
            pick.IsEnabled = false;
        }

        public void RestorePick(object sender, RoutedEventArgs e)
        {
            // Re-enables the pick once a trial has completed; this does not re-check the busy
            // state that Gate checks.
            pick.IsEnabled = gate.session.HasCompletedTrial;
        }
    }

    private sealed class SelectedRowFilter
    {
        public Mm3dWizardMeasurementRow selectedRow;

        /// <summary>
        /// True when a row's Selected flag disagrees with whether it is the selected instance by
        /// reference: the selected row with Selected false, or any other row with Selected true.
        /// </summary>
        public bool IsOutOfSync(Mm3dWizardMeasurementRow row) =>
            row.Selected != ReferenceEquals(row, selectedRow);
    }

    private sealed partial class LaserModeScope
    {
        public Mm3dCalibrationWizard wizard;
        public bool laser;
    }
}

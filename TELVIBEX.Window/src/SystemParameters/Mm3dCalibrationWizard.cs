/*
 * Builds and drives two side dialogs of the 3D calibration wizard, and adds paste support to its
 * two measurement grids. A barrel grid child wizard is forked from a backend session and shown at
 * stage 2. When saved, it exports a package that the parent takes back through
 * AcceptBarrelGridDialog, which also resets the parent's directional and trial state. The bow
 * dialog is assembled in code around a BowActionGate object that holds its session, buttons, edge
 * picks and running tasks, with one UnclearPickToggle per edge. Grid paste runs through
 * ApplicationCommands.Paste, and whether it is allowed depends on the stage, the busy flags and
 * which text columns are editable.
 */
using Microsoft.Win32;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Serialization;
using TELVIBEX.Core.Laser.Calibration;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using WpfAlias = System.Windows.Media;

namespace TELVIBEX.Window.SystemParameters {
    public partial class Mm3dCalibrationWizard : System.Windows.Window  {
        /// <summary>
        /// Refuses with InvalidOperationException while busy, after a failed focus stop or while a
        /// stop is still running. Otherwise it commits the current stage into _state before the
        /// backend forks the child session. The returned window is not shown here, so the caller
        /// shows it.
        /// </summary>
        internal Mm3dCalibrationWizard CreateBarrelGridDialog() {
            if (_busy || _focusStopFailed || !_stopOperation.IsCompleted)
                throw new InvalidOperationException(T("CloseBusy"));
            if (_stage == 3) {
                CommitNativePlaneEdits();
            } else if (_stage == 1) {
                CommitNativeRangeInputs(true);
                // On stage 1, the measured short center-line length, when present, becomes the
                // calibration span before the Range stage is committed; without a measurement the
                // span keeps its value.
                EnsureBaseline();
                if (_state.CenterLineMeasuredShortMm.HasValue)
                    _state.CalibrationSpanMm = _state.CenterLineMeasuredShortMm.Value;
                _backend.CommitStage(Mm3dWizardStage.Range, _state);
            }
            Mm3dBarrelGridSession session = _backend.CreateBarrelGridSession(_state);
            try {
                // The child is a second wizard on the session's own backend and state. It opens at
                // the XY tool and inherits the parent's trial pen and power-edited flag.
                // _barrelGridParent is what AcceptBarrelGridDialog later checks.
                var child = new Mm3dCalibrationWizard(session.ChildBackend, session.ChildState) {
                    _barrelGridParent = this,
                    _barrelGridSession = session,
                    _entryTool = Mm3dCalibrationTool.Xy,
                    _captureTrialPen = _captureTrialPen,
                    _trialPowerEdited = _trialPowerEdited
                };
                AutomationProperties.SetAutomationId(child, "BarrelGridCalibration");
                child.SetLibraryLensDisplayName(_libraryLensDisplayName ?? _backend.LensName);
                child.ConfigureNativeLensPresentation();
                child.ShowStage(2);
                child.StatusText.Text = T("BarrelGridInstructions");
                // Runs on any close of the child, saved or not, handing the session to
                // AbandonBarrelGridSession; after a save this comes after AcceptBarrelGridSession,
                // since ReturnFromBarrelGrid closes the window last.
                child.Closed += (_, _) => _backend.AbandonBarrelGridSession(session);
                return child;
            } catch {
                _backend.AbandonBarrelGridSession(session);
                throw;
            }
        }

        /// <summary>
        /// The check rejects a child from another parent, a child without a session, or one whose
        /// ResultPackage is still null.
        /// </summary>
        internal void AcceptBarrelGridDialog(Mm3dCalibrationWizard child) {
            if (!ReferenceEquals(child?._barrelGridParent, this) || child._barrelGridSession == null || child.ResultPackage == null)
                throw new InvalidOperationException("格点校正结果不属于当前会话。");
            // The backend merges the child's package into the parent state and returns the package
            // this wizard now exposes, with ResultApplyRequested marking it for the caller.
            Mm3dLensPackage exchange = _backend.AcceptBarrelGridSession(child._barrelGridSession, child.ResultPackage, _state);
            ResultPackage = exchange;
            ResultApplyRequested = true;
            RebindFocusEditorDraft();
            // The pending directional request and the pending XY trial round are dropped and the
            // trial is invalidated, so nothing started before the exchange carries into the
            // refreshed fields.
            _directionalRequestRow = null;
            _directionalRequestTarget = null;
            _directionalRequestText = null;
            _xyTrialRoundPending = false;
            InvalidateTrial();
            RefreshAllSessionFields();
            // On the plane stage, the focus row is re-selected from the grid's current selection
            // and the native plane draft restored after RefreshAllSessionFields has rebound the
            // data.
            if (_stage == 3) {
                SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
                RestoreNativePlaneDraft();
            }
            StatusText.Text = T("BarrelGridAccepted");
        }

        /// <summary>
        /// Returns false and does nothing unless this is a barrel-grid-only wizard that is idle,
        /// with save not null; returns true once it has closed.
        /// </summary>
        private bool ReturnFromBarrelGrid(bool? save) {
            if (!_barrelGridOnly || _busy || _focusStopFailed || !_stopOperation.IsCompleted || save is null) return false;
            if (save == true) {
                // Order matters here. Grid edits reach _state before the Xy stage commit, and
                // ResultPackage must be set before AcceptBarrelGridDialog, which rejects a child
                // with a null ResultPackage. If the parent throws, the exit flag is not set and
                // the window stays open.
                CommitMeasurementGrid(XyGrid);
                _backend.CommitStage(Mm3dWizardStage.Xy, _state);
                ResultPackage = _backend.ExportCandidatePackage(_state, _state.OutputDirectory);
                _barrelGridParent.AcceptBarrelGridDialog(this);
                ResultApplyRequested = true;
            } else { XyGrid.CancelEdit(DataGridEditingUnit.Cell); XyGrid.CancelEdit(DataGridEditingUnit.Row); }
            // Both the save and discard paths set _barrelGridExitAccepted before Close is called.
            _barrelGridExitAccepted = true; Close(); return true;
        }
        /// <summary>
        /// Shows the bow dialog modally over this wizard; if it ends with true and _bowExitAccepted
        /// is set, this wizard also ends with DialogResult true.
        /// </summary>
        private void OpenBowApproximation() {
            if (_busy || _focusStopFailed || !_stopOperation.IsCompleted) return;
            var dialog = CreateBowApproximationDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && _bowExitAccepted) DialogResult = true;
        }

        /// <summary>
        /// Builds the bow approximation window without showing it. When applyGeometry is given, it
        /// selects the outer-geometry instructions and apply text and is handed to the gate; that
        /// wording takes priority over the correction-file wording.
        /// </summary>
        internal System.Windows.Window CreateBowApproximationDialog(System.Action<Mm3dLensGeometry> applyGeometry = null) {
            if (_stage == 3) {
                CommitNativePlaneEdits();
            } else if (_outerLensTools) {
                _backend.UseExistingXyForFocus(_state);
                _state.EnablePlaneFocus = false;
                _state.RetainBaselinePlaneFocus = true;
                _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
            }
            var session = _backend.CreateBowSession(_state);
            // MaxHeight is the work area height minus 48, but never below the 430 minimum: a work
            // area 1040 high gives 992, and one 400 high gives 430. Sharing Resources gives the
            // dialog the wizard's styles.
            var dialog = new System.Windows.Window { Title = T("BowMethod"), Width = 940, Height = 600, MinWidth = 780, MinHeight = 430, MaxHeight = Math.Max(430, System.Windows.SystemParameters.WorkArea.Height - 48), WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Background = System.Windows.SystemColors.ControlBrush, Resources = Resources };
            ConfigureCalibrationTypography(dialog); AutomationProperties.SetAutomationId(dialog, "BowApproximationDialog");
            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(18), Background = System.Windows.SystemColors.ControlBrush };
            // The root rows hold the instructions, the body (which takes the remaining height),
            // the status line and the action buttons.
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            dialog.Content = root;
            // True only for a Mm3dCalibrationWorkflow backend with IsCorrectionFileEditor set; any
            // other backend type gives false.
            bool correction = _backend is Mm3dCalibrationWorkflow { IsCorrectionFileEditor: true };
            string applyKey = applyGeometry != null ? "BowApplyOuterGeometry" : correction ? "BowApplyCorrectionFile" : "BowApply";
            var instructions = new System.Windows.Controls.TextBlock { Text = T(applyGeometry != null ? "BowOuterGeometryInstructions" : correction ? "BowCorrectionFileInstructions" : "BowInstructions"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            AutomationProperties.SetAutomationId(instructions, "BowInstructions"); root.Children.Add(instructions);
            var body = new System.Windows.Controls.Grid();
            // The right column is 1.08 star against 1 star, so a body 1040 pixels wide gives about
            // 500 to the canvas and 540 to the controls.
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()); body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.08, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(body, 1); root.Children.Add(body);
                // The canvas keeps a fixed 420 by 360 drawing space, and the Viewbox scales it
                // uniformly, so positions on it stay in those units at any dialog size.
                var canvas = new Canvas { Width = 420, Height = 360, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
                AutomationProperties.SetAutomationId(canvas, "BowPattern"); body.Children.Add(new System.Windows.Controls.Viewbox { Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new System.Windows.Thickness(0, 0, 18, 0) });
            var panel = new System.Windows.Controls.StackPanel();
            var scroll = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            System.Windows.Controls.Grid.SetColumn(scroll, 1); body.Children.Add(scroll);
            var round = new System.Windows.Controls.TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            panel.Children.Add(round);
            // No reference to this block is kept, so it shows the trial power, speed and frequency
            // as they were when the dialog was built, formatted for the current culture.
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("BowTrialParameters"), _state.Trial.PowerPercent, _state.Trial.MarkSpeedMmPerSecond, _state.Trial.FrequencyKhz), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
            var buttons = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) }; panel.Children.Add(buttons);
            var mark = Button("Mark", "BowMark", buttons); var preview = Button("Preview", "BowPreview", buttons); var stop = Button("Stop", "BowStop", buttons);
            // Index 0 to 3 means top, right, bottom and left in all three arrays and in the
            // BowPick and BowUnclear automation ids.
            var picks = new System.Windows.Controls.ComboBox[4]; var unclear = new System.Windows.Controls.CheckBox[4]; var edgeRows = new System.Windows.Controls.Grid[4];
            string[] labels = ["BowTop", "BowRight", "BowBottom", "BowLeft"];
            for (int i = 0; i < 4; i++) {
                int edge = i;
                var row = edgeRows[i] = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 5, 0, 5) };
                // Each edge row has a label 74 wide, a pick filling the middle and an unclear box
                // sized to its content.
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(74) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = T(labels[i]), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var pick = picks[i] = new System.Windows.Controls.ComboBox { MinHeight = 34, Margin = new System.Windows.Thickness(0, 0, 12, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(pick, "BowPick" + i); System.Windows.Controls.Grid.SetColumn(pick, 1); row.Children.Add(pick);
                var button = unclear[i] = new System.Windows.Controls.CheckBox { Content = T("BowUnclear"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(button, "BowUnclear" + i); System.Windows.Controls.Grid.SetColumn(button, 2); row.Children.Add(button);
                panel.Children.Add(row);
            }
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = T("BowChoiceHint"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 12, 0, 0) });
            var status = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 12, 0, 12) };
            AutomationProperties.SetAutomationId(status, "BowStatus"); System.Windows.Controls.Grid.SetRow(status, 2); root.Children.Add(status);
            var actions = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; System.Windows.Controls.Grid.SetRow(actions, 3); root.Children.Add(actions);
            // The apply button's text follows applyKey, but its automation id is always BowApply.
            var refine = Button("BowRefine", "BowRefine", actions); var apply = Button(applyKey, "BowApply", actions); var cancel = Button("NativeCancel", "BowCancel", actions);
            // The dialog's trial, stop, refine, apply and closing rules are the action gate's.
            var gate = new BowActionGate
            {
                session = session, stopping = Task.CompletedTask, operation = Task.CompletedTask, mark = mark, preview = preview,
                stop = stop, refine = refine, apply = apply, unclear = unclear, picks = picks, round = round, applyKey = applyKey,
                edgeRows = edgeRows, canvas = canvas, owner = this, dialog = dialog, status = status, applyGeometry = applyGeometry
            };
            // The handlers are instance methods of the gate, so every click and the closing check
            // share the same session, task and control fields; both tasks start completed, meaning
            // nothing is running when the dialog opens.
            mark.Click += gate.Trial_OnClick; preview.Click += gate.Preview_OnClick; stop.Click += gate.StopButton_OnClick;
            refine.Click += gate.Refine_OnClick; apply.Click += gate.Apply_OnClick; cancel.Click += gate.Close_OnClick;
            dialog.Closing += gate.Dialog_OnClosing;
            // An edge marked unclear takes no pick.
            for (int i = 0; i < 4; i++) {
                // Each toggle holds its own edge's pick and the shared gate, so checking a box
                // affects only that row.
                var toggle = new UnclearPickToggle { pick = picks[i], gate = gate };
                unclear[i].Checked += toggle.DisablePick; unclear[i].Unchecked += toggle.RestorePick;
            }
            // Sync sets the initial enabled states and texts before the dialog is returned for the
            // caller to own and show.
            gate.Sync();
            return dialog;

            // Creates a localized button with the shared size and spacing, sets its automation id
            // and appends it to parent, so on-screen order is creation order.
            System.Windows.Controls.Button Button(string key, string id, System.Windows.Controls.Panel parent) {
                var created = new System.Windows.Controls.Button { Content = T(key), MinHeight = 36, Padding = new System.Windows.Thickness(14, 4, 14, 4), Margin = new System.Windows.Thickness(0, 0, 8, 6) };
                AutomationProperties.SetAutomationId(created, id); parent.Children.Add(created);
                return created;
            }
        }
        /// <summary>
        /// Does its work only on the first call, because the flag makes later calls return at once.
        /// Each grid gets a context menu item, a command binding, a Ctrl+V key binding and preview
        /// handlers, all on ApplicationCommands.Paste.
        /// </summary>
        private void InitializeMeasurementClipboard() {
            if (_measurementClipboardInitialized) return;
            _measurementClipboardInitialized = true;
            AutomationProperties.SetAutomationId(PlaneGrid, "CalibrationPlaneMeasurements");
            Attach(XyGrid, "CalibrationXyPaste"); Attach(PlaneGrid, "CalibrationPlanePaste");
            void Attach(DataGrid grid, string id) {
                // CommandTarget is the grid, so choosing the item in the popup routes Paste to
                // this grid rather than to whatever holds focus.
                var item = new MenuItem { Header = "粘贴", InputGestureText = "Ctrl+V", Command = ApplicationCommands.Paste, CommandTarget = grid, FontFamily = NativeUiFont, FontSize = 15, ToolTip = "从当前单元格向右下粘贴数值；空白保留原值。" };
                AutomationProperties.SetAutomationId(item, id);
                var menu = new ContextMenu();
                // Assigning a new ContextMenu replaces any menu the grid had before.
                grid.ContextMenu = menu;
                menu.Items.Add(item);
                grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (_, e) => { ExecuteMeasurementPaste(grid); e.Handled = true; }, (_, e) => { e.CanExecute = CanPasteMeasurements(grid); e.Handled = true; }));
                grid.InputBindings.Add(new KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control) { CommandTarget = grid });
                // Preview handlers run while the command tunnels toward its target, so a paste
                // aimed at an editing cell's text box inside the grid is taken by the measurement
                // paste and marked handled first; other commands pass through untouched.
                CommandManager.AddPreviewCanExecuteHandler(grid, (_, e) => { if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)) return; e.CanExecute = CanPasteMeasurements(grid); e.Handled = true; });
                CommandManager.AddPreviewExecutedHandler(grid, (_, e) => { if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)) return; e.Handled = true; ExecuteMeasurementPaste(grid); });
            }
        }
        /// <summary>
        /// The XY grid takes paste only on stage 2 with no XY trial round pending, and the plane
        /// grid only on stage 3; either needs rows, at least one pasteable column and an idle
        /// wizard.
        /// </summary>
        private bool CanPasteMeasurements(DataGrid grid) => grid.IsEnabled && !_busy && !_focusStopFailed && _stopOperation.IsCompleted
            && ((ReferenceEquals(grid, XyGrid) && _stage == 2 && !_xyTrialRoundPending) || (ReferenceEquals(grid, PlaneGrid) && _stage == 3))
            && grid.Items.Count > 0 && MeasurementPasteColumns(grid).Count > 0;
        /// <summary>
        /// For the plane grid in native plane mode, only the visible FocusS column counts, even if
        /// read-only. Otherwise a column must be visible, writable, in a writable grid and bound to
        /// a listed path. Sorting by DisplayIndex follows the on-screen order after the user
        /// reorders columns.
        /// </summary>
        private List<DataGridTextColumn> MeasurementPasteColumns(DataGrid grid)
            => grid.Columns.OfType<DataGridTextColumn>().Where(column => column.Visibility == System.Windows.Visibility.Visible && (ReferenceEquals(grid, PlaneGrid) && NativePlane
                ? PastePath(column) == "FocusS"
                : !grid.IsReadOnly && !column.IsReadOnly && PastePath(column) is "Value" or "NativeGridX" or "NativeGridY" or "NativeGridZ" or "MeasuredX" or "MeasuredY" or "MeasuredZ" or "FocusS"))
                .OrderBy(column => column.DisplayIndex).ToList();
        /// <summary>
        /// Gives null when the binding is not a Binding or has no path, and such a column matches
        /// none of the listed paths.
        /// </summary>
        private static string PastePath(DataGridTextColumn column) => (column.Binding as System.Windows.Data.Binding)?.Path?.Path;
        /// <summary>
        /// Run wraps the paste, and a missing clipboard reader or null text becomes an empty
        /// string. The status line reports how many values were written, or that none were and
        /// blanks kept their values.
        /// </summary>
        private void ExecuteMeasurementPaste(DataGrid grid) => Run(() => { int written = PasteMeasurements(grid, MeasurementClipboardTextReader?.Invoke() ?? ""); LastError = null; StatusText.Text = written == 0 ? "未写入数值，空白已保留原值。" : $"已粘贴 {written} 个数值；空白保留原值。"; });

    }
}

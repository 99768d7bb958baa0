/*
 * Supplies the plane-focus stage's directional focus controls, its focus-method options dialog and
 * pasting of tab-separated measurements into the XY and plane grids. A text box and a slider share
 * one requested focus value through _directionalRequestText and _directionalRequestedS, and
 * _directionalRequestSync stops each control's handler from echoing into the other.
 * ApplyDirectionalFocusRequest writes that value into a plane row and invalidates the backend from
 * the plane-focus stage onward. The continuous run repeats a one-row trial and picks up the latest
 * slider value on each cycle until it is cancelled or fails, then restores the trial settings it
 * overrode. PasteMeasurements checks every pasted cell before it writes any of them, so a bad cell
 * leaves the grid unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TELVIBEX.Window.SystemParameters
{
    public partial class Mm3dCalibrationWizard
    {
        /// <summary>
        /// True when the plane focus method is Directional. Applying a request, the continuous run
        /// and enabling controls all return early when it is false.
        /// </summary>
        private bool DirectionalPlane => _state.PlaneFocusMethod == Mm3dPlaneFocusMethod.Directional;
        /// <summary>
        /// Holds the row's FocusS as it stood just before each continuous cycle's trial. It is set
        /// only inside the continuous loop and is not cleared when the loop ends.
        /// </summary>
        internal double? DirectionalFocusCycleS { get; private set; }
        /// <summary>
        /// Adds four controls to PlaneFields: the request text box, the slider, the continuous-mark
        /// button and the full-field button.
        /// </summary>
        private void BuildDirectionalFocusFields()
        {
            var target = PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow;
            // The request targets the selected grid row only if it still belongs to PlaneRows;
            // otherwise it falls back to the first plane row, or null if there are none.
            if (target is null || !_state.PlaneRows.Contains(target)) target = _state.PlaneRows.FirstOrDefault();
            // A new target discards any pending request and reloads it from that row, so one row's
            // value is never carried over to another.
            if (target is not null && !ReferenceEquals(_directionalRequestTarget, target)) ResetDirectionalFocusRequest(target);
            // The initial text is the pending typed text if any, otherwise the target's FocusS,
            // otherwise "0".
            _directionalRequestBox = NativeFocusTextBox(_directionalRequestText ?? target?.FocusS?.ToString("G", CultureInfo.CurrentCulture) ?? "0");
            _directionalRequestBox.Height = 34;
            AutomationProperties.SetAutomationId(_directionalRequestBox, "DirectionalFocusRequest");
            AutomationProperties.SetName(_directionalRequestBox, T("NativeFocusZ"));
            // Raw text is stored even when it is invalid or out of range, so
            // ApplyDirectionalFocusRequest can reject it later. Only a valid number updates
            // _directionalRequestedS and moves the slider. The sync flag keeps the slider's own
            // handler from rewriting the text the user is typing.
            _directionalRequestBox.TextChanged += (_, _) =>
            {
                if (_directionalRequestSync) return;
                _directionalRequestText = _directionalRequestBox.Text;
                if (!TryDirectionalFocusNumber(_directionalRequestText, out var source)) return;
                _directionalRequestedS = source;
                _directionalRequestSync = true;
                try { if (_directionalRequestSlider is not null) _directionalRequestSlider.Value = source; }
                finally { _directionalRequestSync = false; }
            };
            PlaneFields.Children.Add(_directionalRequestBox);
            // The slider range is the same ±65535 that TryDirectionalFocusNumber accepts. Typed
            // values therefore always fit within the slider.
            _directionalRequestSlider = new Slider
            {
                Minimum = -65535,
                Maximum = 65535,
                TickFrequency = 1,
                Value = _directionalRequestedS,
                Margin = new Thickness(0, 0, 0, 12)
            };
            AutomationProperties.SetAutomationId(_directionalRequestSlider, "DirectionalFocusSlider");
            // A slider move keeps the exact value but formats the text to at most three decimals.
            // For example, 12.34567 is stored as given and shown as "12.346".
            _directionalRequestSlider.ValueChanged += (_, e) =>
            {
                if (_directionalRequestSync) return;
                _directionalRequestedS = e.NewValue;
                _directionalRequestText = e.NewValue.ToString("0.###", CultureInfo.CurrentCulture);
                _directionalRequestSync = true;
                try { _directionalRequestBox.Text = _directionalRequestText; }
                finally { _directionalRequestSync = false; }
            };
            PlaneFields.Children.Add(_directionalRequestSlider);
            var mark = NativeFocusButton(T("FocusContinuousMark"), "DirectionalContinuousMark");
            mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // This button always passes true as authorization, so the authorization check in the
            // core loop passes when the run starts here.
            mark.Click += async (_, _) => await StartDirectionalContinuousAsync(true);
            PlaneFields.Children.Add(mark);
            var fullField = NativeFocusButton(T("FocusFullFieldMark"), "DirectionalFullFieldMark");
            fullField.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            fullField.Click += async (_, _) => await RunDirectionalFullFieldAsync();
            PlaneFields.Children.Add(fullField);
        }

        /// <summary>
        /// Returns at once while busy. Otherwise it runs a trial with plane scope forced to
        /// AllUniform. The finally block restores the previous scope and redraws the diagram, even
        /// when the trial throws.
        /// </summary>
        private async Task RunDirectionalFullFieldAsync()
        {
            if (_busy) return;
            var previous = _state.Trial.PlaneScope;
            try
            {
                _state.Trial.PlaneScope = Mm3dPlaneTrialScope.AllUniform;
                await RunTrialAsync(true);
            }
            finally
            {
                _state.Trial.PlaneScope = previous;
                UpdatePlaneDiagram();
            }
        }

        /// <summary>
        /// Tries the current culture first and then the invariant culture, so "1.5" parses even
        /// where the comma is the decimal mark. NaN, infinity and values outside ±65535 fail; for
        /// example "70000" returns false. Null text also fails.
        /// </summary>
        private static bool TryDirectionalFocusNumber(string? text, out double value) =>
            (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
            double.IsFinite(value) && value >= -65535 && value <= 65535;

        /// <summary>
        /// Makes the row the request target and records its id. The requested value becomes FocusS,
        /// or 0 when FocusS is null, and the text is its "G" format. The controls may be null
        /// before BuildDirectionalFocusFields has run. The sync flag keeps the two handlers from
        /// firing on these writes.
        /// </summary>
        private void ResetDirectionalFocusRequest(Mm3dWizardMeasurementRow row)
        {
            _directionalRequestRow = row.Id;
            _directionalRequestTarget = row;
            _directionalRequestedS = row.FocusS ?? 0;
            _directionalRequestText = _directionalRequestedS.ToString("G", CultureInfo.CurrentCulture);
            _directionalRequestSync = true;
            try
            {
                if (_directionalRequestBox is not null) _directionalRequestBox.Text = _directionalRequestText;
                if (_directionalRequestSlider is not null) _directionalRequestSlider.Value = _directionalRequestedS;
            }
            finally { _directionalRequestSync = false; }
        }

        /// <summary>
        /// With latestValid false, the pending text is parsed again, or the row's own FocusS when
        /// no text is pending, and invalid text throws the NativeFocusRange message. With
        /// latestValid true, _directionalRequestedS is used as it stands; it only ever receives
        /// parsed, in-range numbers or slider values.
        /// </summary>
        private void ApplyDirectionalFocusRequest(Mm3dWizardMeasurementRow? target = null, bool latestValid = false)
        {
            if (!DirectionalPlane) return;
            var row = target ?? PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow;
            if (row is null) return;
            double selected = _directionalRequestedS;
            if (!latestValid &&
                !TryDirectionalFocusNumber(
                    _directionalRequestText ?? row.FocusS?.ToString("G", CultureInfo.CurrentCulture),
                    out selected))
                throw new InvalidOperationException(T("NativeFocusRange"));
            // An unchanged value returns before anything is invalidated. Repeated continuous
            // cycles therefore do not drop the plan or backend results unless the value really
            // moved.
            if (row.FocusS == selected) return;
            bool oldLoading = _loading;
            _loading = true;
            try
            {
                // The row is marked as natively set and unconfirmed. These writes happen with
                // _loading raised, and its earlier value is restored afterwards.
                row.FocusS = selected;
                row.Source = "NativeSet";
                row.PositionConfirmed = false;
            }
            finally { _loading = oldLoading; }
            // A new focus value makes the plane-focus stage and later stages stale, and the cached
            // plan is discarded.
            _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
            _plan = null;
            // While busy, for example during the continuous loop, navigation and the status text
            // are left as they are, so the emitting status stays visible.
            if (!_busy)
            {
                UpdateNavigation();
                StatusText.Text = T("NativeFocusSet");
            }
        }

        /// <summary>
        /// Only one run at a time: while a continuous run is still pending, callers get that same
        /// task and no second loop starts.
        /// </summary>
        internal Task StartDirectionalContinuousAsync(bool authorization)
        {
            if (!_focusContinuousTask.IsCompleted) return _focusContinuousTask;
            _focusContinuousTask = DirectionalContinuousCoreAsync(authorization);
            return _focusContinuousTask;
        }

        /// <summary>
        /// Throws when authorization is false. Returns quietly when busy, when a stop is pending or
        /// has failed, when the method is not directional, when the stage is not 3 or when no plane
        /// row is selected.
        /// </summary>
        private async Task DirectionalContinuousCoreAsync(bool authorization)
        {
            if (!authorization)
                throw new UnauthorizedAccessException("Authorize the focus trial before execution.");
            if (_busy || _focusStopFailed || !_stopOperation.IsCompleted ||
                !DirectionalPlane || _stage != 3 || PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row)
                return;
            // Saves four trial settings here; the finally block puts them back however the loop
            // ends.
            var oldScope = _state.Trial.PlaneScope;
            var oldSelected = _state.Trial.SelectedOnly;
            var oldLocal = _state.Trial.PlaneLocalProbe;
            var oldRepeat = _state.Trial.RepeatCount;
            try
            {
                // Bindings are committed before the typed request is applied. If that text is
                // invalid, the exception is thrown before _focusContinuousActive is set, so the
                // error is shown without a stop operation.
                CommitTrialBindings(true);
                ApplyDirectionalFocusRequest(row);
                // Each cycle is confined to the chosen row: current scope, selected rows only, no
                // local probe and a single repeat. Every other row is deselected.
                _state.Trial.PlaneScope = Mm3dPlaneTrialScope.Current;
                _state.Trial.SelectedOnly = true;
                _state.Trial.PlaneLocalProbe = false;
                _state.Trial.RepeatCount = 1;
                foreach (var item in _state.PlaneRows) item.Selected = ReferenceEquals(item, row);
                // The token comes from _trialCancellation. The finally block disposes that source
                // and sets it to null.
                _trialCancellation = new CancellationTokenSource();
                var cancellation = _trialCancellation.Token;
                _focusContinuousActive = true;
                SetBusy(true);
                // The loop ends only by an exception. Each cycle checks for cancellation, applies
                // the latest valid value (latestValid true, so half-typed text does not stop the
                // run), builds a plan, runs it and then waits 30 ms.
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ApplyDirectionalFocusRequest(row, true);
                    var plan = _backend.BuildTrial(Mm3dWizardStage.PlaneFocus, _state);
                    DirectionalFocusCycleS = row.FocusS;
                    StatusText.Text = T("FocusContinuousEmitting");
                    await _backend.RunTrialAsync(plan, _state, true, cancellation);
                    await Task.Delay(30, cancellation);
                }
            }
            catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
            catch (Exception exception)
            {
                // When emission was already active, a stop operation is awaited; a new one is
                // started only if none is pending. The error is shown only if that stop did not
                // fail.
                if (_focusContinuousActive)
                {
                    if (_stopOperation.IsCompleted)
                        _stopOperation = StopTrialCoreAsync();
                    await _stopOperation;
                    if (!_focusStopFailed)
                        ShowError(exception);
                }
                else
                {
                    ShowError(exception);
                }
            }
            finally
            {
                // Restores the saved trial settings, clears the active flag and the cancellation
                // source, drops the plan and leaves the busy state.
                _state.Trial.PlaneScope = oldScope;
                _state.Trial.SelectedOnly = oldSelected;
                _state.Trial.PlaneLocalProbe = oldLocal;
                _state.Trial.RepeatCount = oldRepeat;
                _focusContinuousActive = false;
                _trialCancellation?.Dispose();
                _trialCancellation = null;
                _plan = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Does nothing unless the method is directional and the stage is 3. During a continuous
        /// run, the parent panels are enabled and only the request box and slider stay enabled
        /// among their children, so the value can be changed while emission runs. Otherwise every
        /// child follows !_busy.
        /// </summary>
        private void UpdateDirectionalFocusEnabled()
        {
            if (!DirectionalPlane || _stage != 3) return;
            bool commandsEnabled = !_busy || _focusContinuousActive;
            if (_focusContinuousActive)
            {
                PlanePanel.IsEnabled = true;
                PlaneFields.IsEnabled = true;
                foreach (UIElement child in PlaneFields.Children)
                    child.IsEnabled = ReferenceEquals(child, _directionalRequestBox) || ReferenceEquals(child, _directionalRequestSlider);
                if (_nativeLensPresentation)
                {
                    _nativeLensLeft.IsEnabled = true;
                    foreach (UIElement child in _nativeLensLeft.Children)
                        child.IsEnabled = ReferenceEquals(child, _directionalRequestBox) || ReferenceEquals(child, _directionalRequestSlider);
                }
            }
            else
            {
                foreach (var child in PlaneFields.Children.OfType<UIElement>()) child.IsEnabled = !_busy;
                if (_nativeLensPresentation)
                    foreach (var child in _nativeLensLeft.Children.OfType<UIElement>()) child.IsEnabled = !_busy;
            }
            // commandsEnabled is true when idle or during a continuous run. In the idle case it
            // matches what the loops above already set.
            if (_directionalRequestBox is not null) _directionalRequestBox.IsEnabled = commandsEnabled;
            if (_directionalRequestSlider is not null) _directionalRequestSlider.IsEnabled = commandsEnabled;
        }

        private void OpenFocusMethodOptions()
        {
            // Ignored while busy. Otherwise the dialog opens modally, owned by this window.
            if (_busy) return;
            var dialog = CreateFocusMethodOptions();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds a dialog whose grid has three rows: scrollable content, an error line and the
        /// buttons. MaxHeight is the work area height minus 48 but never under 360; for example, a
        /// 1040-pixel work area gives 992. The dialog uses this window's resources.
        /// </summary>
        internal System.Windows.Window CreateFocusMethodOptions()
        {
            var dialog = new System.Windows.Window
            {
                Title = T("FocusMethodOptions"),
                Width = 540,
                Height = 480,
                MaxHeight = Math.Max(360, System.Windows.SystemParameters.WorkArea.Height - 48),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.SystemColors.ControlBrush,
                Resources = Resources
            };
            ConfigureCalibrationTypography(dialog);
            AutomationProperties.SetAutomationId(dialog, "FocusMethodOptionsDialog");
            var root = new Grid
            {
                Margin = new Thickness(16),
                Background = System.Windows.SystemColors.ControlBrush
            };
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = root;
            var content = new StackPanel();
            var scroller = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(scroller);
            content.Children.Add(new TextBlock
            {
                Text = T("FocusMethod"),
                Margin = new Thickness(0, 0, 0, 6)
            });
            var current = new TextBlock
            {
                Text = T(DirectionalPlane ? "FocusMethodExisting" : "FocusMethodRadial"),
                MinHeight = 34,
                Margin = new Thickness(0, 0, 0, 10)
            };
            AutomationProperties.SetAutomationId(current, "FocusMethodCurrent");
            content.Children.Add(current);
            var directional = new StackPanel();
            content.Children.Add(directional);
            // Without stored directional settings, the fields start from a new settings object's
            // defaults.
            var settings = _state.DirectionalFocus ?? new Mm3dDirectionalFocusSettings();
            // Adds a labeled number box to the directional panel and returns the box, so the Apply
            // handler can read it later.
            TextBox NativeNumber(string id, string label, double value)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                row.Children.Add(new TextBlock { Text = T(label), Width = 220, VerticalAlignment = VerticalAlignment.Center });
                var box = NativeFocusTextBox(value.ToString("G", CultureInfo.CurrentCulture));
                AutomationProperties.SetAutomationId(box, id);
                row.Children.Add(box);
                directional.Children.Add(row);
                return box;
            }
            var ringCount = NativeNumber("FocusDirectionRingCount", "FocusDirectionRingCount", settings.RingCount);
            var interval = NativeNumber("FocusDirectionStep", "FocusDirectionInterval", settings.AngleStepDegrees);
            var start = NativeNumber("FocusDirectionStart", "FocusDirectionStart", settings.StartAngleDegrees);
            var size = NativeNumber("FocusDirectionMarkerSize", "FocusDirectionMarkerSize", settings.MarkerSizeMm);
            var fill = NativeNumber("FocusDirectionFill", "FocusDirectionFill", settings.FillSpacingMm);
            directional.Children.Add(new TextBlock
            {
                Text = T("FocusDirectionHelp"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10)
            });
            // The directional settings are shown only when the current method is directional;
            // otherwise they stay collapsed.
            directional.Visibility = DirectionalPlane ? Visibility.Visible : Visibility.Collapsed;
            var orderError = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.Firebrick,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            AutomationProperties.SetAutomationId(orderError, "FocusMethodOptionsError");
            // Row 1 is the error line. It stays collapsed until Apply fails.
            Grid.SetRow(orderError, 1);
            root.Children.Add(orderError);
            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var apply = NativeFocusButton(T("NativeApply"), "FocusMethodApply");
            apply.Width = 112;
            var cancel = NativeFocusButton(T("NativeCancel"), "FocusMethodCancel");
            cancel.Width = 112;
            cancel.Margin = new Thickness(10, 0, 0, 0);
            cancel.IsCancel = true;
            actions.Children.Add(apply);
            actions.Children.Add(cancel);
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);
            cancel.Click += (_, _) => dialog.Close();
            apply.Click += (_, _) =>
            {
                try
                {
                    // Empty number fields become 0. Any exception leaves the dialog open and shows
                    // its message above the buttons.
                    // Apply switches the method: directional becomes radial and radial becomes
                    // directional. The backend keeps the rows of the method left as a draft.
                    _backend.ConfigurePlaneFocus(_state,
                        DirectionalPlane ? Mm3dPlaneFocusMethod.Radial : Mm3dPlaneFocusMethod.Directional,
                        new Mm3dDirectionalFocusSettings
                        {
                            RingCount = (int)(NativeTryNumber(ringCount.Text) ?? 0), AngleStepDegrees = NativeTryNumber(interval.Text) ?? 0,
                            StartAngleDegrees = NativeTryNumber(start.Text) ?? 0, MarkerSizeMm = NativeTryNumber(size.Text) ?? 0,
                            FillSpacingMm = NativeTryNumber(fill.Text) ?? 0
                        });
                    // The dialog closes only after ConfigurePlaneFocus succeeds. The stage is then
                    // invalidated, the plan dropped, _nativeLensToken incremented and the plane
                    // fields and diagram rebuilt.
                    dialog.Close();
                    _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
                    _plan = null;
                    _nativeLensToken++;
                    BuildPlaneFields();
                    UpdatePlaneDiagram();
                    UpdateNavigation();
                }
                catch (Exception exception) { orderError.Text = exception.Message; orderError.Visibility = Visibility.Visible; }
            };
            ConfigureCalibrationTextTree(root);
            return dialog;
        }

        /// <summary>
        /// There is an XY basis when the backend already has focus XY, or when the geometry is not
        /// native factory geometry and the XY stage is completed.
        /// </summary>
        private bool PlaneHasXyBasis => _backend.HasFocusXy || (!_state.NativeFactoryGeometry && _state.CompletedStages.Contains(Mm3dWizardStage.Xy));

        /// <summary>
        /// Runs with _loading raised and restored afterwards. It first keeps any unfinished XY cell
        /// edit, then builds the plane fields again.
        /// </summary>
        private void PrepareFocusSession()
        {
            bool oldLoading = _loading;
            _loading = true;
            try
            {
                // At stage 2, an XY cell still being edited has its text saved as
                // _nativeCellDraft, keyed by method, row id, axis, binding path and reference
                // revision. The edited item may be a measurement row or a proportional input that
                // wraps one.
                if (_stage == 2 && XyGrid.CurrentCell.Item is { } editedRow &&
                    XyGrid.CurrentColumn is System.Windows.Controls.DataGridBoundColumn column &&
                    NativeEditingText(column.GetCellContent(editedRow)) is { } editedText &&
                    (editedRow as Mm3dWizardMeasurementRow ?? (editedRow as Mm3dProportionalInput)?.Row) is { } editedMeasurement)
                    _nativeCellDraft = new NativeCellDraft(
                        _state.Method, editedMeasurement.Id,
                        (editedRow as Mm3dProportionalInput)?.Axis, (column.Binding as System.Windows.Data.Binding)?.Path?.Path,
                        editedText.Text, editedMeasurement.ReferenceRevision);
                _focusXyEditorDraft = null;
                // The draft becomes a focus editor draft only if the method is the same and an XY
                // row with the same id and reference revision exists. That row's target X, Y and Z
                // are stored with it.
                if (_nativeCellDraft is { } draft && draft.Method == _state.Method &&
                    CurrentXyRows().FirstOrDefault(item => item.Id == draft.Id && item.ReferenceRevision == draft.Reference) is { } focusRow)
                    _focusXyEditorDraft = new FocusXyEditorDraft(draft, focusRow, focusRow.TargetX, focusRow.TargetY, focusRow.TargetZ);
                // With native factory geometry, the backend is told to use the existing XY for
                // focus before the fields are built.
                if (_state.NativeFactoryGeometry)
                    _backend.UseExistingXyForFocus(_state);
                BuildPlaneFields(true);
            }
            finally { _loading = oldLoading; }
        }

        /// <summary>
        /// Saves the plane uniform-S editor's current text, with the selected row's id, target X
        /// and Y and reference revision. It does nothing unless lens presentation is on, the plane
        /// is native and that editor is a TextBox.
        /// </summary>
        private void CaptureFocusEditorDraft()
        {
            if (!_nativeLensPresentation || !NativePlane ||
                PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow selected ||
                !_nativeEditors.TryGetValue("CalibrationInput_Trial_PlaneUniformS", out var editor) ||
                editor is not System.Windows.Controls.TextBox s) return;
            _nativePlaneDraft = new NativePlaneDraft(selected.Id, selected.TargetX, selected.TargetY, selected.ReferenceRevision, s.Text);
        }
        /// <summary>
        /// Returns the number of cells written. Only XyGrid and PlaneGrid are accepted, and empty
        /// text writes nothing and returns 0.
        /// </summary>
        internal int PasteMeasurements(System.Windows.Controls.DataGrid grid, string text)
        {
            if (!ReferenceEquals(grid, XyGrid) && !ReferenceEquals(grid, PlaneGrid))
                throw new InvalidOperationException("请选择校正测量表。");
            if (!CanPasteMeasurements(grid))
                throw new InvalidOperationException("当前测量表暂不能编辑，请先停止试刻或完成当前测量轮次。");
            if (string.IsNullOrEmpty(text)) return 0;
            var columns = MeasurementPasteColumns(grid);
            // Pasting starts at the current cell's row, otherwise at the selected row, otherwise
            // at row 0. It starts at the current text column's place among the paste columns,
            // otherwise at the first paste column.
            int start = grid.Items.IndexOf(grid.CurrentCell.Item);
            if (start < 0) start = grid.Items.IndexOf(grid.SelectedItem);
            if (start < 0) start = 0;
            int startColumn = grid.CurrentCell.Column is System.Windows.Controls.DataGridTextColumn current ? columns.IndexOf(current) : -1;
            if (startColumn < 0) startColumn = 0;

            // Line endings are normalized and a trailing empty line left by a final newline is
            // dropped. For example, "1\t2\n" splits into two parts but counts as one row.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int rows = lines.Length;
            if (rows > 1 && lines[^1].Length == 0) rows--;
            var parsed = new List<MeasurementPasteCell>();
            bool nativePaste = ReferenceEquals(grid, PlaneGrid) && NativePlane;
            for (int relativeRow = 0; relativeRow < rows; relativeRow++)
            {
                // Each bounds, parse and range check throws before anything is written, so a
                // failing paste changes no values.
                if (start + relativeRow >= grid.Items.Count)
                    throw PasteError(relativeRow, 0, "超过测量表的最后一行，未写入任何数值。");
                var cells = lines[relativeRow].Split('\t');
                if (startColumn + cells.Length > columns.Count)
                    throw PasteError(relativeRow, columns.Count - startColumn, "超过可填写的数值列，未写入任何数值。");
                var item = grid.Items[start + relativeRow];
                var row = item is Mm3dProportionalInput proportional ? proportional.Row : item as Mm3dWizardMeasurementRow;
                if (row is null) throw PasteError(relativeRow, 0, "没有对应测量位置，未写入任何数值。");
                for (int relativeColumn = 0; relativeColumn < cells.Length; relativeColumn++)
                {
                    string raw = cells[relativeColumn].Trim();
                    // Blank cells are skipped and keep their existing value. For example, "1\t\t3"
                    // writes the first and third columns only.
                    if (raw.Length == 0) continue;
                    // Only the current culture is tried here; there is no invariant fallback as in
                    // TryDirectionalFocusNumber.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double number) || !double.IsFinite(number))
                        throw PasteError(relativeRow, relativeColumn, "不是有效数值，未写入任何数值。");
                    // A native plane paste accepts only whole numbers within ±65535. For example,
                    // 12.5 or 70000 rejects the whole paste.
                    if (nativePaste && (number != Math.Truncate(number) || number < -65535 || number > 65535))
                        throw PasteError(relativeRow, relativeColumn, "聚焦 Z 须为 -65535～65535 的整数，未写入任何数值。");
                    var column = columns[startColumn + relativeColumn];
                    string path = PastePath(column);
                    // A "Value" column can be written only on proportional input items.
                    if (path == "Value" && item is not Mm3dProportionalInput)
                        throw PasteError(relativeRow, relativeColumn, "该列不是可填写的测量值。");
                    parsed.Add(new MeasurementPasteCell(item, column, row, path, number));
                }
            }
            if (parsed.Count == 0) return 0;
            // If the paste covers the cell being edited, that cell's and row's pending edits are
            // cancelled. For XyGrid the saved cell draft is cleared too.
            if (parsed.Any(cell => ReferenceEquals(cell.Item, grid.CurrentCell.Item) && ReferenceEquals(cell.Column, grid.CurrentCell.Column)))
            {
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
                if (ReferenceEquals(grid, XyGrid)) _nativeCellDraft = null;
            }
            bool oldLoading = _loading;
            _loading = true;
            try
            {
                foreach (var cell in parsed)
                {
                    // NativeGrid paths write the same measured property as the matching Measured
                    // paths. Paths not listed here are ignored.
                    switch (cell.Path)
                    {
                        case "Value": ((Mm3dProportionalInput)cell.Item).Value = cell.Value; break;
                        case "NativeGridX":
                        case "MeasuredX": cell.Row.MeasuredX = cell.Value; break;
                        case "NativeGridY":
                        case "MeasuredY": cell.Row.MeasuredY = cell.Value; break;
                        case "NativeGridZ":
                        case "MeasuredZ": cell.Row.MeasuredZ = cell.Value; break;
                        // FocusS clears PositionConfirmed only when the value changed. A native
                        // paste always marks the source NativeSet, while other pastes set
                        // ManualFocusDraft only on change.
                        case "FocusS":
                            bool changed = cell.Row.FocusS != cell.Value;
                            cell.Row.FocusS = cell.Value;
                            if (changed) cell.Row.PositionConfirmed = false;
                            if (nativePaste)
                                cell.Row.Source = "NativeSet";
                            else if (changed) cell.Row.Source = "ManualFocusDraft";
                            break;
                    }
                }
                // Each written cell's TextBlock or TextBox binding is refreshed from its row.
                // Elements of any other kind are skipped.
                foreach (var cell in parsed)
                {
                    var element = cell.Column.GetCellContent(cell.Item);
                    if (element is TextBlock textBlock)
                        textBlock.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
                    else if (element is System.Windows.Controls.TextBox textBox)
                        textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
                }
                // When a pasted cell belongs to the selected plane row, that row is selected again
                // and the native plane editors are refreshed.
                if (ReferenceEquals(grid, PlaneGrid) &&
                    PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected &&
                    parsed.Any(cell => ReferenceEquals(cell.Row, selected)))
                {
                    SelectFocusRow(selected);
                    RefreshNativePlaneEditors();
                }
            }
            finally { _loading = oldLoading; }
            // Invalidates from PlaneFocus for the plane grid and from Xy for the XY grid, then
            // updates the trial, diagrams and navigation.
            _backend.InvalidateFrom(
                ReferenceEquals(grid, PlaneGrid) ? Mm3dWizardStage.PlaneFocus : Mm3dWizardStage.Xy,
                _state);
            InvalidateTrial();
            UpdateDiagram();
            UpdatePlaneDiagram();
            UpdateNavigation();
            return parsed.Count;
        }

        /// <summary>
        /// Converts to one-based numbers relative to where the paste began. For example,
        /// relativeRow 0 and column 2 report row 1, column 3.
        /// </summary>
        private static InvalidOperationException PasteError(int row, int column, string message) =>
            new($"第 {row + 1} 行、第 {column + 1} 列：{message}");
    }
}

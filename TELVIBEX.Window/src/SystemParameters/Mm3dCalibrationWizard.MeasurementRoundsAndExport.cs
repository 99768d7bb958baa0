/*
 * Runs the XY measurement stage of the calibration wizard and its exit paths. Per-axis
 * proportional values are kept in two forms, a segment per ring and a running cumulative total,
 * and the code converts between them in ring Id order. It also handles ring navigation in the XY
 * grid, checks manual measurements before committing the stage to the backend, starts the next
 * measurement round, resets measurements or the whole correction, and picks a file for measurement
 * export. The _loading flag is set while code writes values so change handlers ignore those
 * writes, _busy blocks user actions, and _xyTrialRoundPending locks editing until the backend
 * generates the next round.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>
    /// 3D 振镜打标校正分阶段向导。
    /// 打标执行、测量写回由宿主注入的 <see cref = "IMm3dCalibrationWizardBackend"/> 完成；
    /// 本类负责向导骨架、阶段导航与数据绑定。
    /// </summary>
    public partial class Mm3dCalibrationWizard : System.Windows.Window
    {
        /// <summary>
        /// Fills in each missing segment as the row's cumulative value minus the previous row's
        /// cumulative value, per axis, in Id order; segments already set are never overwritten.
        /// Example: cumulatives 10, 25, 40 give segments 10, 15, 15.
        /// </summary>
        private void InitializeSegmentInputs()
        {
            foreach (var axis in new[] { "A", "B", "C", "D" })
            {
                // Starting from zero makes the first ring's segment equal to its cumulative value.
                double? previous = 0.0;
                foreach (var row in _state.ProportionalRows.OrderBy(r => r.Id))
                {
                    var cumulative = Mm3dProportionalInput.Cumulative(row, axis);
                    if (!Mm3dProportionalInput.Segment(row, axis).HasValue && cumulative != null && previous != null)
                    {
                        Mm3dProportionalInput.SetSegment(row, axis,
                            cumulative.Value - previous.Value);
                    }
                    // A null cumulative breaks the chain, so the next row gets no derived segment
                    // rather than one measured from a wrong base.
                    previous = cumulative;
                }
            }
        }

        /// <summary>
        /// Edits one segment and rebuilds the running cumulative totals for that axis over every
        /// row. Example: segments 10, 15, null, 5 give cumulatives 10, 25, null, null, because once
        /// a segment is null every later total is null.
        /// </summary>
        private void SetSegmentInput(Mm3dWizardMeasurementRow row, string axis, double? value)
        {
            var wasLoading = _loading;
            _loading = true;
            try
            {
                // Rows that so far have only cumulative values must get segments first; otherwise
                // their null segments would null out every later cumulative during the rebuild.
                InitializeSegmentInputs();
                Mm3dProportionalInput.SetSegment(row, axis, value);
                double? previous = 0.0;
                foreach (var current in _state.ProportionalRows.OrderBy(r => r.Id))
                {
                    previous = previous == null || Mm3dProportionalInput.Segment(current, axis) == null
                        ? null : previous.Value + Mm3dProportionalInput.Segment(current, axis)!.Value;
                    Mm3dProportionalInput.SetCumulative(current, axis, previous);
                }
            }
            finally { _loading = wasLoading; }
            // Raised once, after the loading flag is restored, so the whole recalculation counts
            // as a single input change.
            InputChanged(Mm3dWizardStage.Xy, "Value" + axis);
        }

        /// <summary>
        /// Sets up the XY grid for the proportional method only. With native factory geometry it
        /// lists every ring × axis A–D at once and keeps the earlier selection when the same ring
        /// and axis still exist. Otherwise it shows the four axis entries of the current ring,
        /// which are wired to SetSegmentInput, and keeps the selected axis.
        /// </summary>
        private void RefreshProportionalRing()
        {
            if (_state.Method != Mm3dWizardMethod.Proportional)
            {
                return;
            }

            if (_state.NativeFactoryGeometry)
            {
                var previous = XyGrid.SelectedItem as Mm3dProportionalInput;
                XyGrid.ItemsSource = _state.ProportionalRows
                    .OrderBy(r => r.Id)
                    .SelectMany(r => new[] { "A", "B", "C", "D" }
                        .Select(axis => new Mm3dProportionalInput(r, axis, null, null, true)))
                    .ToArray();
                // The earlier selection is matched by ring Id and axis, because the wrapper
                // objects are rebuilt on every refresh; with no match the first entry is selected.
                XyGrid.SelectedItem = XyGrid.Items.OfType<Mm3dProportionalInput>()
                    .FirstOrDefault(r => previous != null && r.Row.Id == previous.Row.Id && r.Axis == previous.Axis)
                    ?? XyGrid.Items.OfType<Mm3dProportionalInput>().FirstOrDefault();
                return;
            }

            // If the stored ring Id no longer exists, for example after rows are regenerated, the
            // first ring is used and its Id is stored.
            var row = _state.ProportionalRows.FirstOrDefault(r => r.Id == _proportionalRing)
                ?? _state.ProportionalRows.FirstOrDefault();
            if (row == null)
            {
                XyGrid.ItemsSource = Array.Empty<Mm3dProportionalInput>();
                return;
            }
            _proportionalRing = row.Id;
            // The previously selected axis is kept across ring changes; "A" is used when nothing
            // is selected.
            var axis = (XyGrid.SelectedItem as Mm3dProportionalInput)?.Axis ?? "A";
            InitializeSegmentInputs();
            XyGrid.ItemsSource = new[] { "A", "B", "C", "D" }.Select(a => new Mm3dProportionalInput(
                row, a, _state.ProportionalRows, SetSegmentInput, false)).ToArray();
            XyGrid.SelectedItem = XyGrid.Items.OfType<Mm3dProportionalInput>().Single(r => r.Axis == axis);
            // The buttons compare the ring Id with 1 and with the row count.
            PreviousRingButton.IsEnabled = !_busy && _proportionalRing > 1;
            NextRingButton.IsEnabled = !_busy && _proportionalRing < _state.ProportionalRows.Count;
        }

        /// <summary>
        /// Ids that do not exist are ignored, so Previous on the first ring asks for ring 0 and
        /// nothing happens.
        /// </summary>
        private void SelectRing(int id)
        {
            if (_busy || !_state.ProportionalRows.Any(r => r.Id == id))
            {
                return;
            }

            // Pending cell and row edits are committed first, so a value typed into the old ring
            // lands in that ring's row before the grid is rebuilt.
            XyGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            XyGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _proportionalRing = id;
            var wasLoading = _loading;
            _loading = true;
            try
            {
                // Setting the combo box while _loading is set makes RingChoice_OnChanged return
                // early instead of calling back into SelectRing.
                ProportionalRingChoice.SelectedValue = id;
                RefreshProportionalRing();
            }
            finally { _loading = wasLoading; }
            UpdateDiagram();
        }

        private void RingChoice_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || !(ProportionalRingChoice.SelectedValue is int ring))
            {
                return;
            }

            SelectRing(ring);
        }

        private void PreviousRing_OnClick(object sender, RoutedEventArgs e)
        {
            SelectRing(_proportionalRing - 1);
        }

        private void NextRing_OnClick(object sender, RoutedEventArgs e)
        {
            SelectRing(_proportionalRing + 1);
        }

        /// <summary>
        /// Returns the underlying measurement row whether the grid holds proportional axis wrappers
        /// or measurement rows directly.
        /// </summary>
        private Mm3dWizardMeasurementRow SelectedXyMeasurement()
        {
            return XyGrid.SelectedItem is Mm3dProportionalInput proportional ? proportional.Row
                : XyGrid.SelectedItem as Mm3dWizardMeasurementRow;
        }

        /// <summary>
        /// Only acts in stage 2. For manual input it builds (row, property, label, value) entries:
        /// four axes per ring for the proportional method, otherwise X and Y plus Z under native
        /// geometry. If nothing has been entered at all, it returns without committing. Otherwise
        /// the first invalid entry is selected in the grid and an exception names it. After that
        /// the stage is committed to the backend.
        /// </summary>
        private void PrepareXyTrialFromMeasurements()
        {
            if (_stage != 2)
            {
                return;
            }

            if (_state.XyInputKind == Mm3dWizardXyInputKind.Manual)
            {
                var measurements = _state.Method == Mm3dWizardMethod.Proportional
                    ? _state.ProportionalRows.SelectMany(row => new[] { "A", "B", "C", "D" }.Select(axis =>
                        (row, property: "Value" + axis, label: axis + row.Id,
                         value: new Mm3dProportionalInput(row, axis, null, null, false).Value))).ToArray()
                    : _state.GridRows.SelectMany(row => new[]
                {
                    (row, property: "MeasuredX", label: "#" + row.Id + " X", value: row.MeasuredX),
                    (row, property: "MeasuredY", label: "#" + row.Id + " Y", value: row.MeasuredY),
                    (row, property: "MeasuredZ", label: "#" + row.Id + " Z",
                        value: _state.NativeFactoryGeometry ? row.MeasuredZ : null)
                }).ToArray();
                // A segment alone counts as entered data, so a partly derived ring still triggers
                // validation instead of being skipped silently.
                var hasSegment = _state.Method == Mm3dWizardMethod.Proportional && _state.ProportionalRows.Any(r =>
                    r.SegmentA != null || r.SegmentB != null || r.SegmentC != null || r.SegmentD != null);
                if (!measurements.Any(item => item.value != null) && !hasSegment)
                {
                    return;
                }
                foreach (var item in measurements)
                {
                    // && binds tighter than ||: under native geometry empty entries are skipped,
                    // so partial input is allowed; otherwise the Z entries are ignored.
                    if (_state.NativeFactoryGeometry && item.value == null ||
                        !_state.NativeFactoryGeometry && item.property == "MeasuredZ")
                    {
                        continue;
                    }
                    // Proportional values must also be strictly positive; grid coordinates may be
                    // zero or negative.
                    if (item.value == null || !double.IsFinite(item.value.Value) ||
                        _state.Method == Mm3dWizardMethod.Proportional &&
                        item.value.Value <= 0)
                    {
                        // The label has the form "A3" for proportional input or "#3 X" for grid
                        // input.
                        SelectMeasurementInput(item.row.Id, item.property, false);
                        throw new InvalidOperationException(string.Format(
                            CultureInfo.CurrentCulture, T("MeasurementRequired"), item.label));
                    }
                }
            }
            if (_barrelGridOnly)
            {
                // Marks the barrel grid as needing a rebuild after the stage data is committed.
                _barrelGridDirty = true;
            }
            _backend.CommitStage(Mm3dWizardStage.Xy, _state);
            UpdateNavigation();
        }

        /// <summary>
        /// Moves the selection to the input for a row Id and property. For the proportional method
        /// without native geometry it switches ring first, so that the ring's axis entries are in
        /// the grid. The property may be given as "A" or "ValueA".
        /// </summary>
        private void SelectMeasurementInput(int id, string property, bool beginEdit)
        {
            if (_state.Method == Mm3dWizardMethod.Proportional && !_state.NativeFactoryGeometry &&
                _proportionalRing != id)
            {
                SelectRing(id);
            }
            var target = _state.Method != Mm3dWizardMethod.Proportional
                ? _state.GridRows.FirstOrDefault(row => row.Id == id) as object
                : XyGrid.Items.OfType<Mm3dProportionalInput>().FirstOrDefault(row => row.Row.Id == id &&
                    (row.Axis == property || "Value" + row.Axis == property));
            if (target == null)
            {
                return;
            }
            // Proportional wrappers expose every axis through one "Value" column, so that binding
            // path is searched for instead of the property name.
            var bindingPath = _state.Method == Mm3dWizardMethod.Proportional
                ? "Value" : property;
            var column = XyGrid.Columns.OfType<DataGridTextColumn>()
                .FirstOrDefault(candidate => candidate.Binding is System.Windows.Data.Binding binding &&
                                             string.Equals(binding.Path.Path, bindingPath, StringComparison.Ordinal));
            XyGrid.SelectedItem = target;
            XyGrid.ScrollIntoView(target, column);
            if (column != null)
            {
                XyGrid.CurrentCell = new DataGridCellInfo(target, column);
            }
            // In single-ring proportional mode, values are typed into the separate segment text
            // box, not into the grid cell.
            if (beginEdit && _state.Method == Mm3dWizardMethod.Proportional &&
                !_state.NativeFactoryGeometry)
            {
                UpdateManualGuide();
                CurrentSegmentValueBox.Focus();
                CurrentSegmentValueBox.SelectAll();
            }
            else if (beginEdit)
            {
                XyGrid.Focus();
                XyGrid.BeginEdit();
            }
        }

        /// <summary>
        /// While a trial round is pending, text cell edits are cancelled and a hint is shown, so
        /// values are not changed before the recheck step.
        /// </summary>
        private void MeasurementBeginningEdit_OnEvent(object sender, DataGridBeginningEditEventArgs e)
        {
            if (_loading || _busy || !_xyTrialRoundPending || !(e.Column is DataGridTextColumn))
            {
                return;
            }
            e.Cancel = true;
            StatusText.Text = T("XyRecheckStep");
        }

        /// <summary>
        /// Only valid in stage 2 with a pending round: the backend regenerates the XY rows, the
        /// lock is lifted and the tables are rebuilt.
        /// </summary>
        internal void BeginNextXyMeasurementRound()
        {
            if (!_xyTrialRoundPending || _stage != 2)
            {
                return;
            }
            _backend.GenerateRows(Mm3dWizardStage.Xy, _state);
            _xyTrialRoundPending = false;
            BuildTables();
            UpdateView();
            StatusText.Text = T("NextMeasurementRound");
        }

        private void ResetMeasurements_OnClick(object sender, RoutedEventArgs e)
        {
            Run(ResetManualMeasurementValues);
        }

        /// <summary>
        /// Clears the current XY rows' entered values and invalidates backend results from the XY
        /// stage onward. It is refused while a trial round is pending.
        /// </summary>
        internal void ResetManualMeasurementValues()
        {
            if (_busy || _stage != 2)
            {
                return;
            }
            if (_xyTrialRoundPending)
            {
                StatusText.Text = T("XyRecheckStep");
                return;
            }
            var wasLoading = _loading;
            _loading = true;
            try
            {
                foreach (var row in CurrentXyRows())
                {
                    if (_state.Method == Mm3dWizardMethod.Proportional)
                    {
                        row.ValueA = row.ValueB = row.ValueC = row.ValueD = null;
                        // Segments are cleared together with cumulatives; if they were left, a
                        // later segment edit would rebuild the old totals.
                        row.SegmentA = row.SegmentB = row.SegmentC = row.SegmentD = null;
                    }
                    else
                    {
                        row.MeasuredX = row.MeasuredY = row.MeasuredZ = null;
                    }
                }
                _backend.InvalidateFrom(Mm3dWizardStage.Xy, _state);
                _xyTrialRoundPending = false;
                BuildTables();
                UpdateView();
                StatusText.Text = T("InputsCleared");
            }
            finally { _loading = wasLoading; }
        }

        private void ResetCorrection_OnClick(object sender, RoutedEventArgs e)
        {
            Run(ResetManualCorrection);
        }

        private void ResetFocusCorrection_OnClick(object sender, RoutedEventArgs e)
        {
            Run(() => ResetManualCorrection(true));
        }

        internal void ResetManualCorrection()
        {
            ResetManualCorrection(false);
        }

        /// <summary>
        /// Resets the backend correction, optionally including focus, and clears every measurement
        /// table, the centre-line results and the plan, then returns the wizard to stage 1.
        /// </summary>
        internal void ResetManualCorrection(bool resetFocus)
        {
            if (_busy)
            {
                return;
            }

            _backend.ResetCorrection(_state, resetFocus);
            _state.NativeRangeLocked = false;
            _state.CenterLineMeasuredShortMm = _state.CenterLineMeasuredXmm =
                _state.CenterLineMeasuredYmm = null;
            _state.CenterLineTrialMeasured = false;
            _state.ProportionalRows.Clear();
            _state.GridRows.Clear();
            _state.PlaneRows.Clear();
            _state.HeightRows.Clear();
            _state.ValidationRows.Clear();
            _xyTrialRoundPending = false;
            _plan = null;
            ShowStage(1);
            RefreshAllSessionFields();
            StatusText.Text = T(resetFocus ? "FocusCorrectionReset" : "CorrectionReset");
        }

        /// <summary>
        /// Optional hooks that replace the save dialog and the overwrite question; when they are
        /// null, the real dialog and a message box are used.
        /// </summary>
        internal Func<Microsoft.Win32.SaveFileDialog, bool?>? MeasurementExportPicker { get; set; }
        internal Func<string, bool>? MeasurementExportOverwriteConfirmation { get; set; }

        internal Microsoft.Win32.SaveFileDialog CreateMeasurementExportDialog()
        {
            return new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出测量数据",
                Filter = MeasurementExportFilter,
                FilterIndex = 1,
                DefaultExt = ".csv",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "calibration-measurements",
                CheckPathExists = true
            };
        }

        /// <summary>
        /// The extension comes from the 1-based filter index and replaces whatever the user typed.
        /// Example: "run.txt" with index 1 becomes "&lt;current directory&gt;\run.csv". Any other
        /// index throws.
        /// </summary>
        internal static string ResolveMeasurementExportPath(string path, int filterIndex)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("请选择导出文件。", nameof(path));
            }
            var extension = filterIndex switch
            {
                1 => ".csv",
                2 => ".txt",
                3 => ".json",
                _ => throw new ArgumentOutOfRangeException(nameof(filterIndex), "请选择 CSV、TXT 或 JSON 格式。")
            };
            return System.IO.Path.ChangeExtension(System.IO.Path.GetFullPath(path), extension);
        }

        private void ChooseMeasurementExport()
        {
            if (_busy)
            {
                return;
            }
            try
            {
                var picker = CreateMeasurementExportDialog();
                // Without a hook the dialog is shown modally, owned by this window; anything but
                // true counts as cancel.
                var selected = MeasurementExportPicker != null ? MeasurementExportPicker(picker) : picker.ShowDialog(this);
                if (selected != true)
                {
                    return;
                }
                Run(() =>
                {
                    var path = ResolveMeasurementExportPath(picker.FileName, picker.FilterIndex);
                    // The dialog's own overwrite prompt only covered the typed name. When the
                    // resolved extension differs and that file already exists, the user is asked
                    // again; the comparison ignores case.
                    if (!string.Equals(path, System.IO.Path.GetFullPath(picker.FileName), StringComparison.OrdinalIgnoreCase) &&
                        System.IO.File.Exists(path) && !ConfirmMeasurementExportOverwrite(path))
                    {
                        return;
                    }
                    ExportMeasurementsForCurrentTrial(path);
                    LastError = null;
                    StatusText.Text = path;
                });
            }
            catch (Exception ex)
            {
                // Exceptions from creating or showing the dialog, and any that escape Run, are
                // reported here.
                ShowError(ex);
            }
        }

        private bool ConfirmMeasurementExportOverwrite(string path)
        {
            // The hook's answer is used when one is set; otherwise only a Yes in the message box
            // allows replacing the file.
            return MeasurementExportOverwriteConfirmation?.Invoke(path)
                   ?? MessageBox.Show(this, "文件已存在，是否替换？\n" + path, "导出测量数据",
                       MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Pushes values still being edited into the state before an export. In stage 3 with a
        /// directional plane it applies the focus request. In single-ring proportional stage 2 it
        /// writes back a dirty segment text box and throws if that box holds an invalid value.
        /// Finally it commits the grid of the current stage.
        /// </summary>
        private void CommitMeasurementExportInputs()
        {
            if (_stage == 3 && DirectionalPlane)
            {
                ApplyDirectionalFocusRequest(null, false);
            }
            if (_stage == 2 && _state.Method == Mm3dWizardMethod.Proportional && !_state.NativeFactoryGeometry &&
                !CurrentSegmentValueBox.IsReadOnly)
            {
                var binding = CurrentSegmentValueBox.GetBindingExpression(TextBox.TextProperty);
                if (binding?.IsDirty == true)
                {
                    binding.UpdateSource();
                }
                if (Validation.GetHasError(CurrentSegmentValueBox))
                {
                    throw new InvalidOperationException(T("ValidationError"));
                }
            }
            // The stage number is matched against the stage enum values; stages without a
            // measurement grid commit nothing here.
            var grid = _stage switch
            {
                (int)Mm3dWizardStage.Xy => XyGrid,
                (int)Mm3dWizardStage.PlaneFocus => PlaneGrid,
                (int)Mm3dWizardStage.Height => HeightGrid,
                (int)Mm3dWizardStage.Validation => ValidationGrid,
                _ => null
            };
            if (grid != null)
            {
                CommitMeasurementGrid(grid);
            }
        }

        /// <summary>
        /// The advanced native focus dialog is owned by the wizard and blocks it until closed.
        /// </summary>
        private void OpenNativeFocusAdvanced()
        {
            var dialog = CreateNativeFocusAdvanced();
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }
}

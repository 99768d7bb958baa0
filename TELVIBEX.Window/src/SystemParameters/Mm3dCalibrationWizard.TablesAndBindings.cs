/*
 * Builds the wizard's checkbox inputs and measurement tables and sends edits through one change
 * path. Controls bind two-way either to the shared wizard state or to individual measurement rows.
 * Row edits reach Row_OnPropertyChanged through ObserveRows, while checkbox toggles call
 * InputChanged directly; both paths end in InputChanged. InputChanged clears the results that
 * depend on the edit, rebuilds the affected fields and redraws the previews. The _loading flag is
 * raised around programmatic rebuilds so that the notifications those rebuilds cause are ignored
 * instead of being treated as user input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core.Laser;
using TELVIBEX.Common;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using TELVIBEX.Window.SystemParameters;
using static TELVIBEX.Window.SystemParameters.Mm3dWizardText;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>
    /// 原生镜头参数向导窗口，负责测量表格绑定、履历保存、生成预览和应用。
    /// </summary>
    public partial class Mm3dCalibrationWizard : System.Windows.Window
    {
        /// <summary>
        /// Adds a wrapping-label checkbox bound to path on source, or on _state when source is
        /// null. Dots in the path become underscores in the automation id, so
        /// "Trial.ContinuousWave" gives "CalibrationInput_Trial_ContinuousWave".
        /// </summary>
        private void AddCheck(Panel panel, string label, string path, Mm3dWizardStage? stage,
            bool enabled = true, object? source = null)
        {
            var box = new CheckBox
            {
                Content = new TextBlock { Text = T(label), TextWrapping = TextWrapping.Wrap },
                IsEnabled = enabled
            };
            AutomationProperties.SetAutomationId(box, "CalibrationInput_" + path.Replace('.', '_'));
            box.SetBinding(ToggleButton.IsCheckedProperty, InputBinding(path, source));
            // A checkbox bound to a measurement row gets no direct handlers, because an observed
            // row already reports its property change through Row_OnPropertyChanged, and handlers
            // here would report the same edit twice.
            if (source is not Mm3dWizardMeasurementRow)
            {
                // Checked and Unchecked report the same property, since InputChanged reads the new
                // value from the state and not from the event.
                box.Checked += (_, _) => InputChanged(stage, path);
                box.Unchecked += (_, _) => InputChanged(stage, path);
            }
            panel.Children.Add(box);
        }

        /// <summary>
        /// The PropertyChanged trigger pushes every toggle or keystroke at once, unlike row cells,
        /// which commit on lost focus. Conversion errors surface as validation errors, and parsing
        /// uses the current culture, so "1,5" reads as 1.5 under a comma-decimal culture.
        /// </summary>
        private Binding InputBinding(string path, object? source = null) => new(path)
        {
            Source = source ?? _state,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            ValidatesOnExceptions = true,
            NotifyOnValidationError = true,
            ConverterCulture = CultureInfo.CurrentCulture
        };

        /// <summary>
        /// 添加左右分配的设置项，帮助提示的自动化标识沿用右侧控件的标识加后缀。
        /// </summary>
        private static void AddField(Panel panel, string label, FrameworkElement editor, bool compact, string? help = null)
        {
            // The label column gets slightly more star width than the editor column. In a compact
            // 440-pixel row the 1.2 : 1 ratio gives the label 240 pixels and the editor 200.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 1.2 : 1.25, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            var text = new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            var labels = new DockPanel { LastChildFill = true };
            // The help tip is docked right and added before the text, so that LastChildFill lets
            // the text, as the last child, take the remaining width.
            if (!string.IsNullOrWhiteSpace(help))
            {
                var tip = new Mm3dCalibrationHelpTip
                {
                    Text = help,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // The tip's id is derived from the editor's id, so the editor's automation id must
                // be set before AddField is called.
                AutomationProperties.SetAutomationId(tip, AutomationProperties.GetAutomationId(editor) + "_Help");
                DockPanel.SetDock(tip, Dock.Right);
                labels.Children.Add(tip);
            }
            labels.Children.Add(text);
            grid.Children.Add(labels);
            // Only the editor is moved to column 1; the label panel stays in the default column 0.
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);
            panel.Children.Add(grid);
        }

        /// <summary>
        /// Clears and recreates the columns of the XY, height and validation grids for the current
        /// method and geometry, then rebuilds the plane table and re-subscribes to all rows.
        /// Clearing first keeps repeated calls from stacking up duplicate columns.
        /// </summary>
        private void BuildTables()
        {
            foreach (var grid in new[] { XyGrid, HeightGrid, ValidationGrid })
                grid.Columns.Clear();
            // Method value 0 takes the ring layout: the XY grid shows position, optional target
            // distance and a value column, and the ring selector is filled. Every other method
            // value takes the coordinate-grid layout.
            if ((int)_state.Method == 0)
            {
                AddColumn(XyGrid, T("MeasurementPosition"), "Label", true, 115);
                if (!_state.NativeFactoryGeometry)
                    AddColumn(XyGrid, T("TargetDistance"), "TargetDistance", true, 90);
                AddColumn(XyGrid, T(_state.NativeFactoryGeometry ? "NativeCorrectionLength" : "CentreDistance"), "Value", false, 92);
                // The last column, the only editable one here, stretches to fill the remaining
                // width but never narrows below 160 pixels.
                XyGrid.Columns[^1].MinWidth = 160;
                XyGrid.Columns[^1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                // The previous _loading value is saved and restored instead of being cleared, so a
                // caller that is already loading stays in loading mode while the ring selector's
                // items and selection are replaced.
                var loadingValue = _loading;
                _loading = true;
                try
                {
                    // Each choice is labelled with the row Id and the total row count; with three
                    // rows, the second choice shows 2 and 3 in the "RingChoice" text.
                    ProportionalRingChoice.ItemsSource = _state.ProportionalRows.Select(row => new RingChoice(row.Id,
                        string.Format(CultureInfo.CurrentCulture, T("RingChoice"), row.Id,
                        _state.ProportionalRows.Count))).ToArray();
                    RefreshProportionalRing();
                    ProportionalRingChoice.SelectedValue = _proportionalRing;
                }
                finally { _loading = loadingValue; }
            }
            else
            {
                // Non-native geometry gets a per-row selection checkbox column, while native
                // geometry relies on single-row grid selection instead.
                if (!_state.NativeFactoryGeometry) AddSelection(XyGrid);
                AddColumn(XyGrid, _barrelGridOnly ? "N" : "#", "Id", true, 42);
                if (_state.NativeFactoryGeometry)
                {
                    AddColumn(XyGrid, "X (mm)", "NativeGridX", false, 120);
                    AddColumn(XyGrid, "Y (mm)", "NativeGridY", false, 120);
                    // Barrel-only mode shows the "N" header and leaves out the Z column.
                    if (!_barrelGridOnly) AddColumn(XyGrid, "Z (mm)", "NativeGridZ", false, 120);
                }
                else
                {
                    AddCoordinateColumns(XyGrid);
                }
                XyGrid.ItemsSource = _state.GridRows;
                if (_state.NativeFactoryGeometry)
                {
                    XyGrid.SelectionMode = DataGridSelectionMode.Single;
                    // Selects the first row flagged Selected, otherwise the first row, or nothing
                    // when the grid is empty.
                    XyGrid.SelectedItem = _state.GridRows.FirstOrDefault(r => r.Selected) ?? _state.GridRows.FirstOrDefault();
                    SyncNativeGridSelection();
                }
            }
            // BuildPlaneTable also calls ObserveRows and InitializeMeasurementClipboard; they run
            // again below so that the final state covers the grids set up here as well.
            BuildPlaneTable();
            // All height columns are read-only and one-way, so this grid only displays values.
            AddColumn(HeightGrid, "#", "Id", true, 42);
            AddColumn(HeightGrid, "Z (mm)", "TargetZ", true, 92);
            AddColumn(HeightGrid, T("MechanicalZ"), "MechanicalPositionMm", true, 92);
            AddColumn(HeightGrid, T("FocusDeltaS"), "FocusCompensationS", true, 92);
            AddColumn(HeightGrid, T("FocusS"), "FocusS", true, 92);
            HeightGrid.ItemsSource = _state.HeightRows;
            // The validation grid combines selection, Id, read-only targets, editable measured X
            // and Y, and a read-only target Z.
            AddSelection(ValidationGrid);
            AddColumn(ValidationGrid, "#", "Id", true, 42); AddCoordinateColumns(ValidationGrid); AddColumn(ValidationGrid, "Z (mm)", "TargetZ", true, 92);
            ValidationGrid.ItemsSource = _state.ValidationRows;
            // Drops the previous row subscriptions and subscribes to whatever rows the five
            // collections hold now.
            ObserveRows();
            InitializeMeasurementClipboard();
            RememberNativeXyTableBinding();
        }

        /// <summary>
        /// Picks one of three plane layouts: native directional (point, ring, angle, Z), native
        /// positional (label, R, Z) or non-native. The non-native layout is either sparse, with X
        /// and Y columns, or radial, with a radius column.
        /// </summary>
        private void BuildPlaneTable()
        {
            PlaneGrid.Columns.Clear();
            if (NativePlane)
            {
                if (DirectionalPlane)
                    AddColumn(PlaneGrid, T("FocusPointColumn"), "Id", true, 48);
                AddColumn(PlaneGrid, DirectionalPlane ? T("FocusRingColumn") : "位置",
                    DirectionalPlane ? nameof(Mm3dWizardMeasurementRow.DirectionRingIndex) : nameof(Mm3dWizardMeasurementRow.NativeFocusPositionLabel),
                    true, DirectionalPlane ? 44 : 60);
                AddColumn(PlaneGrid, DirectionalPlane ? T("FocusAngleColumn") : "R",
                    DirectionalPlane ? nameof(Mm3dWizardMeasurementRow.DirectionAngleDegrees) : nameof(Mm3dWizardMeasurementRow.TargetX),
                    true, DirectionalPlane ? 88 : 58);
                // The cast holds because AddColumn always creates a DataGridTextColumn with a
                // Binding. Positional native layouts show R through NativeFocusDisplayConverter.
                if (!DirectionalPlane)
                    ((Binding)((DataGridTextColumn)PlaneGrid.Columns[^1]).Binding).Converter = new NativeFocusDisplayConverter();
                AddColumn(PlaneGrid, "Z", "FocusS", true, DirectionalPlane ? 110 : 66);
                // The directional Z column shows at most three decimals, so 1.23456 appears as
                // 1.235; the positional Z column uses the converter instead.
                if (DirectionalPlane) ((Binding)((DataGridTextColumn)PlaneGrid.Columns[^1]).Binding).StringFormat = "0.###";
                if (!DirectionalPlane) ((Binding)((DataGridTextColumn)PlaneGrid.Columns[^1]).Binding).Converter = new NativeFocusDisplayConverter();
            }
            else
            {
                AddColumn(PlaneGrid, "#", "Id", true, 36);
                AddColumn(PlaneGrid, T(_state.SparsePlaneFit ? "SparseRole" : "Radius"), "PositionLabel", true, 76);
                AddColumn(PlaneGrid, _state.SparsePlaneFit ? "X (mm)" : T("RadiusMm"), "TargetX", true, _state.SparsePlaneFit ? 65 : 88);
                // In radial mode the radius header text is replaced by a TextBlock so the column
                // can carry an explanatory tooltip.
                if (_state.SparsePlaneFit) AddColumn(PlaneGrid, "Y (mm)", "TargetY", true, 65); else PlaneGrid.Columns[^1].Header = new TextBlock { Text = T("RadiusMm"), ToolTip = T("RadiusMeaning") };
                // FocusS is the only editable plane cell; an edit to it makes
                // Row_OnPropertyChanged clear the row's confirmation.
                AddColumn(PlaneGrid, T("FocusS"), "FocusS", false, 95);
            }
            // The Confirmed column exists only outside native layouts and is display-only, being
            // bound one-way and read-only.
            if (!NativePlane)
                PlaneGrid.Columns.Add(new DataGridCheckBoxColumn
                {
                    Header = T("Confirmed"),
                    Binding = new Binding(nameof(Mm3dWizardMeasurementRow.PositionConfirmed)) { Mode = BindingMode.OneWay },
                    IsReadOnly = true,
                    Width = 60
                });
            PlaneGrid.ItemsSource = _state.PlaneRows;
            PlaneGrid.SelectedItem = _state.PlaneRows.FirstOrDefault(r => r.Selected) ?? _state.PlaneRows.FirstOrDefault();
            ObserveRows();
            InitializeMeasurementClipboard();
        }

        /// <summary>
        /// Row cells commit once, when focus leaves the cell, so each cell edit raises
        /// Row_OnPropertyChanged a single time instead of once per keystroke.
        /// </summary>
        private static Binding InputRowBinding(string path) => new(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            ValidatesOnExceptions = true,
            NotifyOnValidationError = true,
            ConverterCulture = CultureInfo.CurrentCulture
        };

        private static void AddColumn(DataGrid grid, string header, string property, bool readOnly = false, double width = 92)
        {
            var binding = InputRowBinding(property);
            // Read-only columns are also forced to one-way binding, so display-only cells never
            // write back into a row.
            if (readOnly) binding.Mode = BindingMode.OneWay;
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = binding, IsReadOnly = readOnly, Width = width });
        }

        private static void AddSelection(DataGrid grid)
        {
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = T("Selected"),
                Binding = InputRowBinding(nameof(Mm3dWizardMeasurementRow.Selected)),
                Width = 48
            });
        }

        private static void AddCoordinateColumns(DataGrid grid)
        {
            AddColumn(grid, T("TargetX"), "TargetX", true, 70);
            AddColumn(grid, T("TargetY"), "TargetY", true, 70);
            AddColumn(grid, T("MeasuredX"), "MeasuredX", false, 80);
            AddColumn(grid, T("MeasuredY"), "MeasuredY", false, 80);
        }

        /// <summary>
        /// Unsubscribing the old list before building the new one keeps any row from being
        /// subscribed twice across repeated rebuilds.
        /// </summary>
        private void ObserveRows()
        {
            foreach (var row in _observedRows) row.PropertyChanged -= Row_OnPropertyChanged;
            _observedRows.Clear();
            _observedRows.AddRange(_state.ProportionalRows.Concat(_state.GridRows)
                .Concat(_state.PlaneRows).Concat(_state.HeightRows).Concat(_state.ValidationRows));
            foreach (var row in _observedRows) row.PropertyChanged += Row_OnPropertyChanged;
        }

        private void Row_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignores the cascaded notifications raised while tables or fields are being rebuilt.
            if (_loading) return;
            // Toggling Selected affects only the trial path and the diagram, so it returns without
            // invalidating any stage.
            if (e.PropertyName == nameof(Mm3dWizardMeasurementRow.Selected))
            {
                InvalidateTrial();
                UpdateDiagram();
                return;
            }
            var row = (Mm3dWizardMeasurementRow)sender!;
            // Measured X or Y edits on grid rows in barrel-only mode set _barrelGridDirty.
            if (_barrelGridOnly && _state.GridRows.Contains(row) &&
                e.PropertyName is nameof(Mm3dWizardMeasurementRow.MeasuredX) or nameof(Mm3dWizardMeasurementRow.MeasuredY))
                _barrelGridDirty = true;
            if (!_state.NativeFactoryGeometry && _state.ProportionalRows.Contains(row) &&
                e.PropertyName is nameof(Mm3dWizardMeasurementRow.ValueA)
                or nameof(Mm3dWizardMeasurementRow.ValueB)
                or nameof(Mm3dWizardMeasurementRow.ValueC)
                or nameof(Mm3dWizardMeasurementRow.ValueD))
            {
                // The segment letter is the last character of the property name, so an edit to
                // ValueC yields "C". That letter is passed with null to SetSegment for every
                // proportional row, the edited one included, and the segment inputs are then
                // reinitialized.
                var segment = e.PropertyName[^1].ToString();
                _loading = true;
                // This block sets _loading to false when it finishes, not back to its previous
                // value.
                try
                {
                    foreach (var item in _state.ProportionalRows)
                        Mm3dProportionalInput.SetSegment(item, segment, null);
                    InitializeSegmentInputs();
                }
                finally { _loading = false; }
            }
            // Typing a focus value marks the plane row unconfirmed and tags its source as
            // "ManualFocusDraft". This happens under _loading so those two writes do not re-enter
            // this handler.
            if (_state.PlaneRows.Contains(row) && e.PropertyName == nameof(Mm3dWizardMeasurementRow.FocusS))
            {
                _loading = true;
                try { row.PositionConfirmed = false; row.Source = "ManualFocusDraft"; }
                finally { _loading = false; }
            }
            // The stage is chosen by collection membership, checked in the order validation,
            // height, plane. Grid and proportional rows both fall through to Xy.
            var stage = _state.ValidationRows.Contains(row) ? Mm3dWizardStage.Validation
                : _state.HeightRows.Contains(row) ? Mm3dWizardStage.Height
                : _state.PlaneRows.Contains(row) ? Mm3dWizardStage.PlaneFocus : Mm3dWizardStage.Xy;
            InputChanged(stage, e.PropertyName!);
        }

        /// <summary>
        /// 输入后使本次及之后的运行结果失效，并只更新状态与预览，不生成下一阶段行表。
        /// </summary>
        private void InputChanged(Mm3dWizardStage? stage, string property)
        {
            if (_loading)
            {
                return; // 加载或上下文切换过程中的控件级联通知不是用户输入。
            }
            // With native geometry, a K edit goes straight to ApplyNativeOutputK and skips all of
            // the invalidation below.
            if (_state.NativeFactoryGeometry && property == nameof(_state.K))
            {
                Run(ApplyNativeOutputK, false);
                return;
            }
            // The trial power edit is recorded. For a UV laser, the duty flag is set to the
            // opposite of continuous wave.
            if (property == "Trial.PowerPercent")
            {
                _trialPowerEdited = true;
                if (TrialLaserType == LaserPhysicalType.Uv)
                    _state.Trial.UvPowerDuty = !_state.Trial.ContinuousWave;
            }
            // ContinuousWave and UvPowerDuty are kept mutually exclusive: switching one on
            // switches the other off.
            if (property == "Trial.ContinuousWave" && _state.Trial.ContinuousWave)
                _state.Trial.UvPowerDuty = false;
            if (property == "Trial.UvPowerDuty" && _state.Trial.UvPowerDuty)
                _state.Trial.ContinuousWave = false;
            if (property is "Trial.PowerPercent" or
                "Trial.FrequencyKhz")
                RefreshUvEnergyMode();
            InvalidateTrial();
            // A change to the uniform plane value is pushed back into every plane slider, so they
            // all show it.
            if (NativePlane && property == "Trial.PlaneUniformS")
                foreach (var slider in PlaneFields.Children.OfType<Slider>())
                    slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateTarget();
            // These five trial settings change which trial fields exist, so the trial panel is
            // rebuilt under _loading.
            if (property is "Trial.Pattern"
                    or "Trial.ContinuousWave"
                    or "Trial.PlaneScope"
                    or "Trial.SpeedMode"
                    or "Trial.UvPowerDuty")
            {
                var loadingValue = _loading;
                _loading = true;
                try { BuildTrialFields(); }
                finally { _loading = loadingValue; }
            }
            // A null stage marks a trial or display setting. It only redraws the previews and
            // navigation, and stage results are left intact.
            if (stage is null)
            {
                UpdateDiagram(); UpdatePlaneDiagram(); UpdateNavigation();
                if (property is "Trial.Pattern"
                    or "Trial.ContinuousWave"
                    or "Trial.PlaneScope"
                    or "Trial.SpeedMode"
                    or "Trial.UvPowerDuty")
                    RenderNativeLensPresentation();
                return;
            }
            // With an XY basis available, changing the plane ring count regenerates the plane rows
            // instead of only invalidating them.
            if (property == nameof(_state.PlaneRingCount) && PlaneHasXyBasis)
            {
                Run(RebuildPlaneRows, false);
                return;
            }
            // The `is` pattern binds before &&, so this reads as "RingCount or GridSize, and Range
            // is completed". In that case the XY rows are regenerated and the tables rebuilt.
            if (property is nameof(_state.RingCount) or nameof(_state.GridSize) &&
                _state.CompletedStages.Contains(Mm3dWizardStage.Range))
            {
                Run(() =>
                {
                    _backend.InvalidateFrom(Mm3dWizardStage.Xy, _state);
                    _backend.GenerateRows(Mm3dWizardStage.Xy, _state);
                    _xyTrialRoundPending = false;
                    var value = _loading; _loading = true;
                    try { BuildTables(); UpdateView(); }
                    finally { _loading = value; }
                    StatusText.Text = T("TrialCountChanged");
                }, false);
                return;
            }
            // Any edit at the XY stage or earlier cancels a pending XY trial round.
            if (stage <= Mm3dWizardStage.Xy) _xyTrialRoundPending = false;
            if (property == nameof(Mm3dCalibrationWizardState.BaseFilePath)) _state.ResetBase = false;
            if (property == nameof(_state.Method)) _state.SparseXyFit = false;
            if (property == nameof(_state.EnablePlaneFocus)) _state.RetainBaselinePlaneFocus = !_state.EnablePlaneFocus;
            // Changing K, the field size, the base file or the Z offset discards the centre-line
            // measurements. K and field-size changes also unlock the native range.
            if (property is nameof(_state.K) or nameof(_state.FieldMm) or nameof(_state.BaseFilePath) or nameof(_state.GcdZOffset))
            {
                if (property is nameof(_state.K) or nameof(_state.FieldMm)) _state.NativeRangeLocked = false;
                _state.CenterLineMeasuredShortMm = _state.CenterLineMeasuredXmm = _state.CenterLineMeasuredYmm = null;
                _state.CenterLineTrialMeasured = false;
            }
            // Method, K and field size shape the range, plane and trial panels, so those panels
            // are rebuilt without raising edits.
            if (property is nameof(_state.Method) or nameof(_state.K) or nameof(_state.FieldMm))
            {
                var value = _loading; _loading = true;
                try { BuildRangeFields(); BuildPlaneFields(false); BuildTrialFields(); }
                finally { _loading = value; }
            }
            // Every height-reference input clears the position confirmation. Changing Z0Mm, for
            // example, also clears Measured, sets Captured to 0 and resets the probe to Nature.
            // Changing the distance only clears the confirmation, and changing the probe also
            // clears the mechanical position.
            switch (property)
            {
                case nameof(_state.HeightReferenceProbe):
                case nameof(_state.CustomNaturePosition): case nameof(_state.HeightReferenceMechanicalMm):
                case nameof(_state.HeightReferenceUsesDistance):
                case nameof(_state.HeightReferenceDistanceMm): case nameof(_state.HeightMode):
                case nameof(_state.SMin):
                case nameof(_state.SMax): case nameof(_state.Z0Mm): case nameof(_state.ZMinMm):
                case nameof(_state.ZMaxMm): case nameof(_state.WorkingDistanceMm):
                    _state.HeightReferencePositionConfirmed = false;
                    if (property == nameof(_state.HeightReferenceProbe)) _state.HeightReferenceMechanicalMm = null;
                    if (property is not (nameof(_state.HeightReferenceProbe) or nameof(_state.HeightReferenceMechanicalMm)
                        or nameof(_state.HeightReferenceDistanceMm)))
                    { _state.HeightReferenceMeasured = false; _state.HeightReferenceCaptured = 0; _state.HeightReferenceProbe = Mm3dWizardHeightReferenceProbe.Nature; }
                    // Only the UsesDistance switch changes which height-reference fields exist;
                    // every other case just refreshes the existing bindings.
                    var valueVisibility = _loading; _loading = true;
                    try { if (property == nameof(_state.HeightReferenceUsesDistance)) BuildHeightReferenceFields(); RefreshBindings(HeightReferenceFields); RefreshBindings(HeightFields); }
                    finally { _loading = valueVisibility; }
                    break;
            }
            // Invalidates the edited stage and every stage after it in the backend.
            _backend.InvalidateFrom(stage.Value, _state);
            // Turning plane focus on with no plane rows but with an XY basis generates the plane
            // rows first.
            if (property == nameof(_state.EnablePlaneFocus) && _state.EnablePlaneFocus && _state.PlaneRows.Count == 0 && PlaneHasXyBasis)
            { Run(RebuildPlaneRows, false); return; }
            StatusText.Text = "";
            UpdateHeightReference();
            UpdateDiagram();
            UpdatePlaneDiagram();
            UpdateNavigation();
            // Stage 1 is the premark view, so its diagram is redrawn with the new values.
            if (_stage == 1) DrawPremarkDiagram();
            if (property is nameof(_state.K) or nameof(_state.Method) or nameof(_state.FieldMm))
                RenderNativeLensPresentation();
        }

        /// <summary>
        /// Drops the cached trial plan and its drawing and text, then queues a new grid trial
        /// preparation. It does nothing while _loading is set.
        /// </summary>
        private void InvalidateTrial()
        {
            if (_loading) return;
            (_backend as Mm3dCalibrationWorkflow)?.ClearGridTrialPreparation();
            _plan = null;
            TrialCanvas.Children.Clear();
            // 试打文字和坐标随轨迹一起失效，避免沿用上一版路径解释新参数。
            TrialDescriptionText.Text = "";
            TrialBindingText.Text = "";
            TrialBindingText.ToolTip = null;
            if (_stage == 1) DrawPremarkDiagram();
            QueueGridTrialPreparation();
        }

        /// <summary>
        /// Walks the visual tree depth-first and re-reads from the source only the TextBox text,
        /// CheckBox state and Slider value bindings; other controls are left as they are.
        /// </summary>
        private static void RefreshBindings(DependencyObject parent)
        {
            if (parent is TextBox text) text.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            if (parent is CheckBox check) check.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
            if (parent is Slider slider) slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateTarget();
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
                RefreshBindings(System.Windows.Media.VisualTreeHelper.GetChild(parent, i));
        }

        /// <summary>
        /// 维持当前状态，只切换可见阶段，并收起阶段说明。
        /// </summary>
        internal void ShowStage(int stage)
        {
            // Accepts stages 0 to 5, with 0 shown as stage 1.
            if (stage is < 0 or > 5) throw new ArgumentOutOfRangeException(nameof(stage));
            // Native drafts are captured before the view rebuild and restored after UpdateView, so
            // input that has not been committed survives the switch.
            CaptureNativeTrialDrafts();
            _stage = stage <= 1 ? 1 : stage;
            if (_stage == 4) PrepareHeightSample();
            if (_stage == 3) SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
            _plan = null;
            TrialCanvas.Children.Clear(); TrialBindingText.Text = ""; TrialBindingText.ToolTip = null;
            UpdateView();
            RestoreNativeTrialDrafts();
            StatusText.Text = "";
            StageHelpMenu.IsChecked = false;
            StageHelpPanel.Visibility = Visibility.Collapsed;
            // The cell and plane drafts are restored at Loaded priority so that the controls of
            // the new stage exist before the drafts are written into them.
            if (_nativeLensPresentation && _stage == 2 && _nativeCellDraft is not null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(RestoreNativeCellDraft));
            if (_nativeLensPresentation && _stage == 3 && _nativePlaneDraft is not null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(RestoreNativePlaneDraft));
        }

        /// <summary>
        /// 重建界面字段、表格和预览，不修改业务状态或重新生成结果。
        /// </summary>
        internal void RefreshSessionView()
        {
            // Raises _loading around the rebuild so that no rebuilt binding counts as an edit,
            // then restores the caller's value.
            var value = _loading; _loading = true;
            try
            {
                BuildTables();
                UpdateView();
            }
            finally
            {
                _loading = value;
            }
        }

        /// <summary>
        /// 用当前状态重建设置、表格与预览，保留已完成的运行结果。
        /// </summary>
        internal void RefreshAllSessionFields()
        {
            var value = _loading; _loading = true;
            try
            {
                // The native working field is rebound first, and only when the native header
                // exists; fields are built before the tables and the view.
                if (_nativeLensHeader is not null) BindNativeWorkingField();
                BuildFields();
                BuildTables();
                UpdateView();
            }
            finally
            {
                _loading = value;
            }
        }
    }
}

/*
 * Button and menu handlers for the calibration wizard window. Most handlers open a file or folder
 * picker if needed and then pass the real work to Run with false as its second argument. That work
 * pushes pending UI edits into the shared _state, calls the backend in _backend, and then rebuilds
 * fields and tables or calls UpdateView. PrepareTrialPlan builds the trial pattern, caches it in
 * _plan and draws it on TrialCanvas; importing or restoring a session clears _plan.
 * _xyTrialRoundPending marks an XY trial round that is still waiting for results, and SetBusy
 * switches controls on or off while a trial runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Shapes;
using SkiaSharp;
using System.Windows.Threading;
using TELVIBEX.Exchange;
namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Bound inputs are committed before CommitHeightStep so the backend works on the latest edits.
    /// Items.Refresh makes the grid re-read rows whose values may have changed in place.
    /// </summary>
    private void HeightNext_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        CommitBindings();
        _backend.CommitHeightStep(_state);
        Mm3dHeightGuide.ClearScaleMeasurements(_state);
        StatusText.Text = T("ToolCalculated");
        UpdateView();
        HeightGrid.Items.Refresh();
    }, false);
    private void HeightPrevious_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        _backend.PreviousHeightPosition(_state);
        UpdateView();
    }, false);
    private void HeightRevisit_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        var row = HeightGrid.SelectedItem as Mm3dWizardMeasurementRow;
        // With no row selected, the current height layer is revisited. A selected row that is not
        // in HeightRows gives -1 from IndexOf, and that value is passed on unchanged.
        var index = row == null ? _state.CurrentHeightLayerIndex : _state.HeightRows.IndexOf(row);
        _backend.RevisitHeightPosition(index, _state);
        UpdateView();
        StatusText.Text = T("HeightRevisitHint");
    }, false);

    /// <summary>
    /// Picks the row collection that the select-all and select-none buttons act on. The XY stage
    /// picks proportional or grid rows by the chosen method, and any stage not listed gives an
    /// empty sequence, so both buttons then do nothing.
    /// </summary>
    private IEnumerable<Mm3dWizardMeasurementRow> CurrentRows() => ((Mm3dWizardStage)_stage) switch
    {
        Mm3dWizardStage.Xy => _state.Method == Mm3dWizardMethod.Proportional ? _state.ProportionalRows : _state.GridRows,
        Mm3dWizardStage.PlaneFocus => _state.PlaneRows,
        Mm3dWizardStage.Height => _state.HeightRows,
        Mm3dWizardStage.Validation => _state.ValidationRows,
        _ => Array.Empty<Mm3dWizardMeasurementRow>()
    };
    private void SelectAll_OnClick(object sender, RoutedEventArgs e) { foreach (var row in CurrentRows()) row.Selected = true; }
    private void SelectNone_OnClick(object sender, RoutedEventArgs e) { foreach (var row in CurrentRows()) row.Selected = false; }
    private void Import_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Title = "导入测量数据", Filter = MeasurementImportFilter, CheckFileExists = true, Multiselect = false };
        // ShowDialog returns a nullable bool, so both cancel and null end the handler here.
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            ImportMeasurementsFile(picker.FileName);
        }, false);
    }

    /// <summary>
    /// Replaces _state with the state the backend returns from the file. The XY trial-round flag is
    /// cleared and the cached plan is dropped, so the next preview or export builds a new one.
    /// Passing a visual kind only changes the status message.
    /// </summary>
    internal void ImportMeasurementsFile(string path, Mm3dWizardXyInputKind? visualKind = null)
    {
        CommitBindings();
        // The pending trial round is kept only in the XY stage. Importing in any other stage
        // passes false even if the flag is set.
        var keepTrialRound = (Mm3dWizardStage)_stage == Mm3dWizardStage.Xy && _xyTrialRoundPending;
        _state = _backend.ImportForTrial(path, (Mm3dWizardStage)_stage, _state, keepTrialRound, visualKind);
        _xyTrialRoundPending = false;
        _plan = null;
        RefreshAllSessionFields();
        StatusText.Text = T(visualKind == null ? "EnterMeasurements" : "VisualReadyToCalculate");
    }
    private void ImportGridPhoto_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores the click while busy, outside the XY stage, or when the method is not Grid. This
        // handler has its own try/catch because the token and the dialog are set up outside Run.
        if (_busy || (Mm3dWizardStage)_stage != Mm3dWizardStage.Xy || _state.Method != Mm3dWizardMethod.Grid) return;
        try
        {
            CommitBindings();
            var next = _xyTrialRoundPending;
            // The pending flag and the token are both taken from the committed state before the
            // dialog opens. Later changes to the flag therefore do not affect the photo that is
            // applied.
            var token = _backend.GetGridPhotoToken(_state, next);
            var dialog = new GridPhotoDialog(_state.GridSize) { Owner = this };
            // Cancelling the photo dialog returns from inside the try and leaves the state and the
            // pending flag as they were.
            if (dialog.ShowDialog() != true) return;
            Run(() =>
            {
                _state = _backend.ApplyGridPhoto(_state, token, dialog.Result, next);
                _xyTrialRoundPending = false;
                BuildFields(); BuildTables(); UpdateView();
                StatusText.Text = T("PhotoCalculated");
            }, false);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }
    private void ImportPhoto300_OnClick(object sender, RoutedEventArgs e) => ChooseVisualInput(Mm3dWizardXyInputKind.Photo300);
    private void ImportGrid150_OnClick(object sender, RoutedEventArgs e) => ChooseVisualInput(Mm3dWizardXyInputKind.Grid150);
    /// <summary>
    /// Accepts only a JSON report or manifest. Passing the kind to ImportMeasurementsFile makes it
    /// show the visual ready-to-calculate status.
    /// </summary>
    private void ChooseVisualInput(Mm3dWizardXyInputKind kind)
    {
        var picker = new OpenFileDialog { Filter = "Visual analysis report / manifest (*.json)|*.json", CheckFileExists = true, Multiselect = false };
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            ImportMeasurementsFile(picker.FileName, kind);
        }, false);
    }
    private void UseManualInput_OnClick(object sender, RoutedEventArgs e) => Run(SwitchToManualInput, false);

    /// <summary>
    /// If an XY trial round is pending, the next measurement round is started before the input kind
    /// changes. The state then drops all photo-derived data: the grid-inverse option and the photo
    /// evidence.
    /// </summary>
    internal void SwitchToManualInput()
    {
        if (_xyTrialRoundPending && (Mm3dWizardStage)_stage == Mm3dWizardStage.Xy) BeginNextXyMeasurementRound();
        _state.XyInputKind = Mm3dWizardXyInputKind.Manual;
        _state.UsePhotoGridInverse = false; _state.PhotoMeasurementEvidence = null;
        _xyTrialRoundPending = false;
        // The backend is asked to invalidate results from the XY stage, because changing the input
        // kind makes them stale.
        _backend.InvalidateFrom(Mm3dWizardStage.Xy, _state);
        BuildTables(); UpdateView(); StatusText.Text = T("Changed");
    }

    private void VisualReview_OnChanged(object sender, RoutedEventArgs e)
    {
        // _loading is set while fields are rebuilt, for example in RestoreSessionFile, so checkbox
        // changes raised during that rebuild are not treated as user input.
        if (_loading) return;
        _state.VisualUnboundBaselineReviewed = VisualBaselineReviewBox.IsChecked == true;
        InputChanged(Mm3dWizardStage.Xy, nameof(Mm3dCalibrationWizardState.VisualUnboundBaselineReviewed));
    }

    private void ExportMeasurements_OnClick(object sender, RoutedEventArgs e) => ChooseMeasurementExport();

    /// <summary>
    /// Uses the same rule for keeping the trial round as the import does, but leaves
    /// _xyTrialRoundPending as it is.
    /// </summary>
    internal void ExportMeasurementsForCurrentTrial(string path)
    {
        CommitMeasurementExportInputs();
        _backend.ExportForTrial(path, (Mm3dWizardStage)_stage, _state, (Mm3dWizardStage)_stage == Mm3dWizardStage.Xy && _xyTrialRoundPending);
    }

    private void SaveSession_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new SaveFileDialog { Filter = "SOLROVIA calibration session (*.json)|*.json", DefaultExt = ".json", FileName = "SOLROVIA-calibration-session" };
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            SaveSessionToPath(picker.FileName);
        }, false);
    }

    /// <summary>
    /// Directional plane inputs are applied before the general bindings are committed. The status
    /// line then shows the saved path.
    /// </summary>
    internal void SaveSessionToPath(string path)
    {
        CommitDirectionalSaveInputs();
        CommitBindings(); _backend.SaveSession(path, _state); StatusText.Text = path;
    }

    /// <summary>
    /// Acts only in the PlaneFocus stage with DirectionalPlane set. It is used by session save and
    /// COR export.
    /// </summary>
    private void CommitDirectionalSaveInputs()
    {
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus && DirectionalPlane)
            ApplyDirectionalFocusRequest(null, false);
    }
    private void RestoreSession_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Filter = "SOLROVIA calibration session (*.json)|*.json", CheckFileExists = true, Multiselect = false };
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            RestoreSessionFile(picker.FileName);
        }, false);
    }

    /// <summary>
    /// Replaces the whole state from the file and then clears HeightReferencePositionConfirmed,
    /// whatever value was saved.
    /// </summary>
    internal void RestoreSessionFile(string path)
    {
        _state = _backend.RestoreSession(path);
        _state.HeightReferencePositionConfirmed = false;
        // A session that has existing XY data for focus enters the Height tool if height is
        // enabled, or the Plane tool if not. Any other session enters the Guided tool.
        _entryTool = _state.ExistingXyForFocus ? (_state.EnableHeight ? Mm3dCalibrationTool.Height : Mm3dCalibrationTool.Plane) : Mm3dCalibrationTool.Guided;
        _plan = null;
        // The try/finally resets _loading even if building the fields throws, so later change
        // handlers are not left muted.
        _loading = true;
        try { BuildFields(); BuildTables(); }
        finally { _loading = false; }
        // The Plane and Height tools go straight to their stages. For Guided, a session with Range
        // completed and at least one current XY row resumes at Xy; otherwise it starts at Range.
        _stage = (int)(_entryTool == Mm3dCalibrationTool.Plane ? Mm3dWizardStage.PlaneFocus : _entryTool == Mm3dCalibrationTool.Height ? Mm3dWizardStage.Height : _state.CompletedStages.Contains(Mm3dWizardStage.Range) && CurrentXyRows().Count > 0 ? Mm3dWizardStage.Xy : Mm3dWizardStage.Range);
        // Selects the first checked plane row, or else the first row. With no rows, null is passed
        // to SelectFocusRow.
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus)
        { PlaneGrid.SelectedItem = _state.PlaneRows.FirstOrDefault(r => r.Selected) ?? _state.PlaneRows.FirstOrDefault(); SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow); }
        UpdateView(); StatusText.Text = path;
    }

    private void PreviewPattern_OnClick(object sender, RoutedEventArgs e) => Run(() => RefreshTrial(), false);

    /// <summary>
    /// One TrialGraphic element is moved between the range host and the side host. Both hosts are
    /// cleared first because a WPF element can have only one parent at a time.
    /// </summary>
    private void UpdatePreviewHost()
    {
        var range = (Mm3dWizardStage)_stage == Mm3dWizardStage.Range;
        RangeMeasureOverlay.Visibility = range ? Visibility.Visible : Visibility.Collapsed;
        var host = range ? RangePreviewHost : SidePreviewHost;
        if (!ReferenceEquals(host.Content, TrialGraphic))
        { RangePreviewHost.Content = null; SidePreviewHost.Content = null; host.Content = TrialGraphic; }
        TrialGraphic.MaxHeight = range ? 320 : 145;
        // On the Range stage the graphic sits in RangePreviewHost, so the side expander is hidden.
        // On other stages the expander is shown collapsed.
        TrialPreviewExpander.Visibility = range ? Visibility.Collapsed : Visibility.Visible;
        TrialPreviewExpander.IsExpanded = false;
    }

    /// <summary>
    /// Draws a sketch of the range pattern from a temporary state. It is not stored in _plan, and
    /// its span equals the field size. Feature size is capped at 1 mm, one row with Id 1 is used,
    /// and every per-row value is 0. A field size that is NaN, infinite or not positive leaves the
    /// canvas empty.
    /// </summary>
    private void DrawPremarkDiagram()
    {
        TrialCanvas.Children.Clear(); RangePreviewCaption.Text = "";
        if (!double.IsFinite(_state.FieldMm) || _state.FieldMm <= 0d) return;
        var sample = new Mm3dCalibrationWizardState { FieldMm = _state.FieldMm, CalibrationSpanMm = _state.FieldMm, CenterLineCommandMm = _state.FieldMm, Trial = new Mm3dWizardTrialSettings { FeatureSizeMm = Math.Min(1d, _state.FieldMm), FillSpacingMm = .001 } };
        var plan = Mm3dCalibrationPatternBuilder.Build(Mm3dWizardStage.Range, sample, new[] { new Mm3dWizardMeasurementRow { Id = 1 } }, _ => 0d);
        DrawTrialGeometry(plan); DrawRangeMeasurements();
        TrialDescriptionText.Text = T("PremarkDiagram");
    }
    /// <summary>
    /// The overlay uses fixed canvas coordinates. Both 220-pixel lines cross at (159,129), the same
    /// origin DrawTrialGeometry uses, where a half-span maps to 110 pixels.
    /// </summary>
    private void DrawRangeMeasurements()
    {
        void Dimension(double x1, double y1, double x2, double y2, Brush brush)
        {
            RangeMeasureOverlay.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 2.2 });
            // Each 7-pixel dot is offset by 3.5 so that it is centred on the end of its line.
            foreach (var point in new[] { new Point(x1, y1), new Point(x2, y2) })
            { var dot = new Ellipse { Width = 7, Height = 7, Fill = brush }; Canvas.SetLeft(dot, point.X - 3.5); Canvas.SetTop(dot, point.Y - 3.5); RangeMeasureOverlay.Children.Add(dot); }
        }
        void Label(string text, double x, double y, Brush brush)
        {
            var block = new TextBlock { Text = text, FontSize = 11, Foreground = brush, Background = Brushes.White };
            Canvas.SetLeft(block, x); Canvas.SetTop(block, y); RangeMeasureOverlay.Children.Add(block);
        }
        RangeMeasureOverlay.Children.Clear();
        Dimension(49, 129, 269, 129, CalibrationDiagramInk.Accent);
        Dimension(159, 19, 159, 239, CalibrationDiagramInk.Start);
        Label(T("MeasureWholeX"), 61, 140, CalibrationDiagramInk.Accent); Label(T("MeasureWholeY"), 168, 63, CalibrationDiagramInk.Start);
        RangePreviewCaption.Text = T("MeasureShorterWhole");
    }

    /// <summary>
    /// Model millimetres map to canvas pixels as x = 159 + X*scale and y = 129 - Y*scale, so
    /// positive Y points up.
    /// </summary>
    private void DrawTrialGeometry(Mm3dWizardTrialPlan plan)
    {
        TrialCanvas.Children.Clear(); if (plan.Points.Count == 0) return;
        var heightReferencePreview = (Mm3dWizardStage)_stage == Mm3dWizardStage.Height && (!_state.HeightReferenceMeasured || _state.HeightSubstep == Mm3dWizardHeightSubstep.Focus);
        var currentSpan = plan.Points.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
        // The view half-span is the larger of half the field and the plan's largest absolute
        // coordinate. In a height-reference preview it is the plan's own extent. Example: FieldMm
        // 100 with points within ±20 gives half 50 and scale 2.2, so X=20 lands at 203. In a
        // reference preview, half is 20, scale is 5.5 and X=20 lands at 269.
        var half = heightReferencePreview ? currentSpan : Math.Max(_state.FieldMm / 2d, currentSpan);
        var summary = string.Format(CultureInfo.CurrentCulture, T("CompactPreviewSize"), plan.Points.Max(p => p.X) - plan.Points.Min(p => p.X), plan.Points.Max(p => p.Y) - plan.Points.Min(p => p.Y));
        TrialDescriptionText.Text = summary; RangePreviewCaption.Text = summary;
        // The floor of .001 keeps the scale finite when every point is at the origin.
        var scale = 110 / Math.Max(half, .001);
        // For more than 1024 points the whole plan becomes one frozen StreamGeometry inside a
        // single Path instead of one Polyline per stroke. Each StartStroke point opens a new
        // unfilled, open figure, so the pen-up move to it is not drawn.
        if (plan.Points.Count > 1024)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                var first = true;
                foreach (var point in plan.Points)
                {
                    var wpfPoint = new Point(159 + point.X * scale, 129 - point.Y * scale);
                    if (first || point.StartStroke) context.BeginFigure(wpfPoint, false, false); else context.LineTo(wpfPoint, true, false);
                    first = false;
                }
            }
            geometry.Freeze();
            var preview = new SolidColorBrush(Color.FromRgb(0x2C, 0x65, 0xBE)); preview.Freeze();
            TrialCanvas.Children.Add(new Path { Data = geometry, Stroke = preview, StrokeThickness = 1.2, IsHitTestVisible = false });
            return;
        }
        Polyline current = null;
        foreach (var point in plan.Points)
        {
            // A new Polyline starts at the first point and at each StartStroke point, so separate
            // strokes are never joined by a line.
            if (point.StartStroke || current == null)
            {
                current = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(0x2C, 0x65, 0xBE)), StrokeThickness = 1.2 };
                TrialCanvas.Children.Add(current);
            }
            current.Points.Add(new Point(159 + point.X * scale, 129 - point.Y * scale));
        }
    }
    /// <summary>
    /// RefreshTrial both builds and draws. PrepareTrialPlan with render false only builds the plan
    /// and stores it in _plan.
    /// </summary>
    private Mm3dWizardTrialPlan RefreshTrial(bool commitInputs = true) => PrepareTrialPlan(commitInputs, true);
    private Mm3dWizardTrialPlan PrepareTrialPlan(bool commitInputs, bool render)
    {
        if (commitInputs)
        {
            // Without native factory geometry, all bindings are committed. With it, pending text
            // is pushed from the window and both trial panels, then the stage's own inputs are
            // committed: range inputs on Range, the XY grid on Xy.
            if (!_state.NativeFactoryGeometry) CommitBindings();
            else
            {
                UpdatePendingTrialText((DependencyObject)this.Content);
                UpdatePendingTrialText(TrialFields);
                UpdatePendingTrialText(TrialAdvancedFields);
                if ((Mm3dWizardStage)_stage == Mm3dWizardStage.Range) CommitNativeRangeInputs(false);
                else if ((Mm3dWizardStage)_stage == Mm3dWizardStage.Xy) CommitMeasurementGrid(XyGrid);
            }
        }
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus) UpdatePlaneDiagram();
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.Range) EnsureBaseline();
        // Relies on enum order: for every stage whose value is at or below Xy, the trial Z height
        // is forced to 0 mm.
        if ((Mm3dWizardStage)_stage <= Mm3dWizardStage.Xy) _state.Trial.TestZMm = 0;
        PrepareXyTrialFromMeasurements();
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.Height && _state.Trial.Pattern == Mm3dWizardPattern.Mm3dSample) EnsureHeightSample();
        Mm3dWizardTrialPlan plan;
        // A plan the workflow has already prepared for this stage is used when one exists.
        // Otherwise, or when the backend is not an Mm3dCalibrationWorkflow, the plan is built
        // fresh.
        if (!(_backend is Mm3dCalibrationWorkflow prepared) ||
            !prepared.TryGetPreparedGridPlan((Mm3dWizardStage)_stage, _state, out plan))
            plan = _backend.BuildTrial((Mm3dWizardStage)_stage, _state);
        // _plan is set before the render check, so a build without rendering still updates the
        // cache.
        _plan = plan;
        if (!render) return plan;
        TrialCanvas.Children.Clear(); TrialDescriptionText.Text = "";
        // Each StartStroke point counts as one cut in the snapshot text.
        var cutCount = plan.Points.Count(p => p.StartStroke);
        TrialBindingText.Text = string.Format(CultureInfo.CurrentCulture, T("GuideTrialSnapshot"), cutCount, plan.Points.Count, plan.CoordinateSpanMm) + "\n" + T(plan.CorrectionRoleKey);
        // The tooltip is shown only when the plan has a correction hash.
        TrialBindingText.ToolTip = string.IsNullOrEmpty(plan.CorrectionSha256) ? null : "COR SHA-256: " + plan.CorrectionSha256;
        DrawTrialGeometry(plan);
        return plan;
    }
    private void ExportPattern_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new SaveFileDialog { Filter = "SVG (*.svg)|*.svg|DXF (*.dxf)|*.dxf|JSON (*.json)|*.json", DefaultExt = ".svg", FileName = "calibration-trial" };
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            // The plan is rebuilt from the current inputs before export, so an old _plan is never
            // written.
            RefreshTrial();
            _backend.ExportPattern(picker.FileName, _plan, _state);
            StatusText.Text = picker.FileName;
        }, false);
    }
    private async void Preview_OnClick(object sender, RoutedEventArgs e) => await PreviewTrialAsync();

    /// <summary>
    /// For a directional plane, the trial scope is set to Current only for this run. The finally
    /// block puts back the previous scope and redraws the plane diagram, even if the run throws.
    /// </summary>
    internal async Task PreviewTrialAsync()
    {
        if (DirectionalPlane && (Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus)
        {
            var previous = _state.Trial.PlaneScope;
            try
            {
                _state.Trial.PlaneScope = Mm3dPlaneTrialScope.Current;
                await RunTrialAsync(false);
            }
            finally { _state.Trial.PlaneScope = previous; UpdatePlaneDiagram(); }
        }
        else await RunTrialAsync(false);
    }
    /// <summary>
    /// Same scope swap as the preview, but the plane diagram is not redrawn afterwards.
    /// </summary>
    private async void Mark_OnClick(object sender, RoutedEventArgs e)
    {
        if (DirectionalPlane && (Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus)
        {
            var previous = _state.Trial.PlaneScope;
            try
            {
                _state.Trial.PlaneScope = Mm3dPlaneTrialScope.Current;
                await RunTrialAsync(true);
            }
            finally { _state.Trial.PlaneScope = previous; }
        }
        else await RunTrialAsync(true);
    }

    private void Stop_OnClick(object sender, RoutedEventArgs e)
    {
        // A new stop starts only after the previous stop task has finished, so repeated clicks
        // during a slow stop are ignored.
        if (_stopOperation.IsCompleted) _stopOperation = StopTrialCoreAsync();
    }

    private async Task StopTrialCoreAsync()
    {
        // The trial token is cancelled before the backend stop is awaited. Height navigation and
        // lens controls are updated straight away.
        _trialCancellation?.Cancel(); UpdateNativeHeightNavigation(); UpdateNativeLensEnabled();
        // A failed stop sets _focusStopFailed, which keeps the Stop button enabled. The finally
        // block calls SetBusy with the current value to refresh control states without changing
        // busy.
        try { await _backend.StopAsync(); _focusStopFailed = false; StatusText.Text = T("Stopped"); }
        catch (Exception exception) { _focusStopFailed = true; ShowError(exception); }
        finally { SetBusy(_busy); }
    }
    private void SetBusy(bool busy)
    {
        // A new completion source is created only when busy turns on and completed only when it
        // turns off. Asynchronous continuations stop awaiting code from running inside SetBusy.
        if (busy && !_busy) _busyCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!busy && _busy) _busyCompletion?.TrySetResult();
        _busy = busy; TrialActivity.SetBusy(busy); UpdateLensWorkingDistanceEditorState();
        foreach (FrameworkElement panel in _stagePanels) panel.IsEnabled = !busy;
        // During continuous focus the plane panel stays enabled while busy, but the plane controls
        // listed next are still disabled.
        if (_focusContinuousActive)
            PlanePanel.IsEnabled = true;
        foreach (var element in new FrameworkElement[] { PlaneFields, PlaneGrid, PlaneDiagram, QuickPlaneButton, SparsePlaneFitButton, PhotoFocusButton, ManualFocusSearchButton })
            element.IsEnabled = !busy;
        TrialFields.IsEnabled = !busy;
        ReloadTrialPenButton.IsEnabled = !busy;
        SetupTabButton.IsEnabled = MeasurementTabButton.IsEnabled = !busy;
        TrialAdvancedFields.IsEnabled = !busy;
        RebuildTrialButton.IsEnabled = !busy;
        TrialPreviewExpander.IsEnabled = !busy;
        RestoreSessionButton.IsEnabled = !busy;
        SaveSessionButton.IsEnabled = !busy;
        RedPreviewButton.IsEnabled = !busy;
        MarkButton.IsEnabled = !busy;
        // Stop is enabled while busy, or after a stop has failed so the user can try again.
        StopButton.IsEnabled = busy || _focusStopFailed;
        FocusTuningPanel.IsEnabled = !busy || _focusContinuousActive;
        UpdateNavigation();
        UpdateNativeLensEnabled(); UpdateDirectionalFocusEnabled();
    }
    private void Export_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            SaveAndUseToLibrary();
            DialogResult = true;
        }, false);
    }

    /// <summary>
    /// Builds the candidate package, records it as the window result and saves native height
    /// parameters to the package's lens path. The accepted height revision is read before any
    /// inputs are committed.
    /// </summary>
    internal void SaveAndUseToLibrary()
    {
        if ((Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus && DirectionalPlane)
            ApplyDirectionalFocusRequest(null, false);
        var acceptedRevision = _backend.GetAcceptedNativeHeightRevision(_state);
        // Height counts as newly accepted only in the Height stage, when the revision is not null
        // and differs from the last exported one. Only then does the package become
        // HeightParameterAutoSaveResult; otherwise that result is null.
        var heightWasAccepted = (Mm3dWizardStage)_stage == Mm3dWizardStage.Height && acceptedRevision != null && acceptedRevision != _exportedNativeHeightRevision;
        if (_state.NativeFactoryGeometry && _state.NativeOutputKEdited)
            _backend.PrepareNativeOutputKForSave(_state);
        // With native geometry, only the grid of the current XY or PlaneFocus stage is committed.
        // Without it, all bindings are committed.
        if (_state.NativeFactoryGeometry)
        {
            if ((Mm3dWizardStage)_stage == Mm3dWizardStage.Xy) CommitMeasurementGrid(XyGrid);
            if ((Mm3dWizardStage)_stage == Mm3dWizardStage.PlaneFocus) CommitMeasurementGrid(PlaneGrid);
        }
        else CommitBindings();
        // When height is disabled, the lens working-distance draft is committed before export so
        // the package includes it.
        if (!_state.EnableHeight) CommitLensWorkingDistanceDraft();
        var package = _backend.ExportCandidatePackage(_state, _state.OutputDirectory);
        ResultPackage = package;
        ResultApplyRequested = true;
        HeightParameterAutoSaveResult = heightWasAccepted ? package : null;
        RememberExportedNativeCandidate();
        PersistNativeHeightParameters(package.LensPath);
    }
    private void ExportCorOnly_OnClick(object sender, RoutedEventArgs e)
    {
        // The default file name is the backend's lens name followed by -correction.cor.
        var picker = new SaveFileDialog { Filter = "COR (*.cor)|*.cor", DefaultExt = ".cor", FileName = _backend.LensName + "-correction.cor", OverwritePrompt = true };
        if (picker.ShowDialog(this) != true) return;
        Run(() =>
        {
            ExportCorToPath(picker.FileName);
        }, false);
    }
    /// <summary>
    /// Commits inputs in the same order as SaveSessionToPath: directional plane inputs first, then
    /// bindings.
    /// </summary>
    internal void ExportCorToPath(string path)
    {
        CommitDirectionalSaveInputs();
        CommitBindings();
        _backend.ExportCorrectionTable(path, _state);
        StatusText.Text = T("CorrectionSaved");
    }
    private void PublishPackage_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Multiselect = false };
        if (picker.ShowDialog(this) != true) return;
        // DialogResult is set only after PublishPackageToDirectory returns without throwing.
        Run(() =>
        {
            PublishPackageToDirectory(picker.FolderName);
            DialogResult = true;
        }, false);
    }
}

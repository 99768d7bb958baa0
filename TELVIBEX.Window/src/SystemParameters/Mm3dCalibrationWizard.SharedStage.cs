/*
 * Drives the calibration wizard's stage switching and screen state across stages 1 to 5. The
 * numbered panels are setup, XY measurement, plane, height and validation, and any other stage
 * value shows the validation panel. UpdateView is the central refresh: it resets trial output,
 * shows the panel for _stage, rebuilds fields and diagrams, then calls UpdateNavigation to derive
 * every button's text and enabled state from _stage, _busy, _xyTrialRoundPending and _state. Click
 * handlers commit bound inputs, drive _backend through CommitStage, GenerateRows and
 * InvalidateFrom, rebuild tables and then call ShowStage. The shared _loading flag stops
 * selection-change handlers from reacting while controls are being repopulated.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Clearing _plan and the trial canvas first keeps a previous stage's trial output from
    /// surviving the refresh; the builders below may set _plan again.
    /// </summary>
    private void UpdateView() {
        _plan = null;
        TrialCanvas.Children.Clear();
        TrialDescriptionText.Text = "";
        TrialBindingText.Text = "";
        TrialBindingText.ToolTip = null;
        // The previous _loading value is restored rather than reset to false, so a refresh nested
        // inside another loading section leaves that outer suppression in place.
        bool oldLoading = _loading;
        _loading = true;
        try {
            // Every stage panel is collapsed before exactly one is shown; any _stage outside 1 to
            // 4 falls through to ValidationPanel.
            foreach (FrameworkElement panel in _stagePanels) panel.Visibility = Visibility.Collapsed;
            ((_stage == 1 ? SetupPanel : _stage == 2 ? XyPanel : _stage == 3 ? PlanePanel :
                _stage == 4 ? HeightPanel : ValidationPanel)).Visibility = Visibility.Visible;
            StageTitle.Text = _stage == 1 ? T("SetupScreen") : _stage == 2
                ? T(_state.Method == Mm3dWizardMethod.Proportional ? "ProportionalMeasurement" : "GridMeasurement")
                : _stage == 3 ? T("PlaneTool") : _stage == 4 ? T("HeightTool") : T("VerifyTool");
            SourcePathText.Text = $"{_state.FieldMm:G} × {_state.FieldMm:G} mm";
            bool proportional = _state.Method == Mm3dWizardMethod.Proportional;
            GuideInstructionText.Visibility = _stage == 2 && proportional ? Visibility.Collapsed : Visibility.Visible;
            // String concatenation binds tighter than the conditional, so only non-measurement
            // stages get the numbered key; for example stage 3 asks T for "CompactStep3", while
            // stage 2 uses "CompactProportional" or "CompactGrid".
            GuideInstructionText.Text = T(_stage == 2
                ? proportional ? "CompactProportional" : "CompactGrid" : "CompactStep" + _stage);
            UpdatePreviewHost();
            // Only stage 4 appends the reference-probe hint and the manual Z text, each separated
            // by a blank line.
            StageHelpText.Text = T("GuideInstruction" + _stage)
                + (_stage == 4 ? "\n\n" + T("HeightReferenceProbeHint") + "\n\n" + T("ManualZCapability") : "");
            // SparseXyFit takes precedence over the method when choosing the hint key.
            MeasurementHintText.Text = T(_state.SparseXyFit ? "SparseXyHelp" : _state.Method == Mm3dWizardMethod.Proportional
                ? "SegmentMeasurementHint" : "GridMeasurementHint");
            MeasurementHintText.Visibility = proportional ? Visibility.Collapsed : Visibility.Visible;
            VisualBaselineReviewBox.Visibility = _state.XyInputKind == Mm3dWizardXyInputKind.Grid150
                ? Visibility.Visible : Visibility.Collapsed;
            VisualBaselineReviewBox.IsChecked = _state.VisualUnboundBaselineReviewed;
            VisualCandidateSummaryText.Text = _state.XyInputKind == Mm3dWizardXyInputKind.Manual ? ""
                : T(_state.XyInputKind == Mm3dWizardXyInputKind.Photo300 ? "PhotoInputSelected" : "GridInputSelected");
            VisualCandidateSummaryText.Visibility = _state.XyInputKind == Mm3dWizardXyInputKind.Manual
                ? Visibility.Collapsed : Visibility.Visible;
            XyGrid.RowHeight = proportional ? 30 : 34;
            // The grid accepts typing only for manual input with no trial round pending;
            // UpdateNavigation repeats this assignment on stage 2.
            XyGrid.IsReadOnly = _state.XyInputKind != Mm3dWizardXyInputKind.Manual || _xyTrialRoundPending;
            GridSelectionToolbar.Visibility = _state.Method == Mm3dWizardMethod.Grid && !_state.NativeFactoryGeometry
                ? Visibility.Visible
                : Visibility.Collapsed;
            ProportionalRingNavigation.Visibility = _state.Method == Mm3dWizardMethod.Proportional
                && !_state.NativeFactoryGeometry ? Visibility.Visible : Visibility.Collapsed;
            BuildTrialFields();
            UpdateHeightReference();
            UpdateHeightFields();
            UpdateDiagram();
            UpdatePlaneDiagram();
            UpdateNavigation();
            RenderNativeHeightGuide();
            // _plan was nulled at the start, so the premark diagram is drawn only if no builder
            // above produced a plan.
            if (_stage == 1 && _plan == null) DrawPremarkDiagram();
            RenderNativeLensPresentation();
        } finally { _loading = oldLoading; }
        // Runs after the finally block, so it sees _loading already restored to the caller's
        // value.
        QueueGridTrialPreparation();
    }

    /// <summary>
    /// Derives each control's state from the current stage, busy flag and completed stages; every
    /// action control is disabled while _busy is set.
    /// </summary>
    private void UpdateNavigation() {
        MeasurementTabButton.Content = T(_state.Method == Mm3dWizardMethod.Proportional
            ? "GuideProportional" : "GuideGrid");
        bool setup = _stage == 1;
        bool measurement = _stage == 2;
        bool rangeReady = _state.CompletedStages.Contains(Mm3dWizardStage.Range);
        bool xyCompleted = _state.CompletedStages.Contains(Mm3dWizardStage.Xy);
        ConfirmFocusButton.Visibility = _stage == 3 ? Visibility.Visible : Visibility.Collapsed;
        PhotoFocusButton.IsEnabled = !_busy && _state.EnablePlaneFocus
            && PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow;
        SetupTabButton.IsEnabled = !_busy;
        // The measurement tab opens only after the Range stage is committed and at least one XY
        // row exists.
        MeasurementTabButton.IsEnabled = !_busy && rangeReady && CurrentXyRows().Count > 0;
        SetupTabButton.FontWeight = setup ? FontWeights.Bold : FontWeights.Normal;
        MeasurementTabButton.FontWeight = measurement ? FontWeights.Bold : FontWeights.Normal;
        PreviousButton.Visibility = setup ? Visibility.Collapsed : Visibility.Visible;
        PreviousButton.Content = T("GuidePrevious");
        PreviousButton.IsEnabled = !_busy;
        // Next is hidden on stage 5. On stage 2 it also needs the Xy stage completed, while setup
        // and the other stages only need the wizard to be idle.
        NextButton.Visibility = _stage < 5 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = T(setup ? "StartMeasurements" : "GuideNext");
        if (setup && _state.NativeFactoryGeometry)
            NextButton.Content = T("NativeInputCorrections");
        NextButton.IsEnabled = !_busy && (setup || !measurement || xyCompleted);
        AcceptButton.Visibility = setup ? Visibility.Collapsed : Visibility.Visible;
        AcceptButton.Content = T(measurement ? "CalculateCorrection" : "CalculateTool");
        AcceptButton.IsEnabled = !_busy;
        CalculateOnlyMenuItem.IsEnabled = !_busy && !setup;
        ResetCorrectionMenuItem.IsEnabled = ResetFocusCorrectionMenuItem.IsEnabled = !_busy;
        ResetMeasurementValuesButton.IsEnabled = !_busy;
        ResetMeasurementValuesButton.Content = T(_state.NativeFactoryGeometry ? "NativeReset" : "ClearRoundInputs");
        SparseXyMenuItem.IsEnabled = !_busy && measurement && !_state.SparseXyFit;
        // Combined with the value set above, so the reset button is off both while busy and while
        // a trial round is pending.
        ResetMeasurementValuesButton.IsEnabled = ResetMeasurementValuesButton.IsEnabled
            && !_xyTrialRoundPending;
        RemeasureButton.Visibility = measurement
            ? Visibility.Visible : Visibility.Collapsed;
        RemeasureButton.IsEnabled = !_busy && xyCompleted && _xyTrialRoundPending;
        RemeasureButton.Content = T("EnterRecheck");
        ExportButton.Visibility = measurement || _stage == 5 ? Visibility.Visible : Visibility.Collapsed;
        // A null result from PendingSaveError means saving is allowed; otherwise the returned key
        // supplies the tooltip text that explains the disabled button.
        string saveError = _backend.PendingSaveError(_state);
        ExportButton.IsEnabled = !_busy && _backend.CanSaveCorrectionTable && saveError == null;
        ExportButton.ToolTip = saveError == null ? T("SaveAndUseHint") : T(saveError);
        // Tooltips stay visible on the disabled button, so the reason for blocking remains
        // readable.
        ToolTipService.SetShowOnDisabled(ExportButton, true);
        ExportCorOnlyMenuItem.IsEnabled = ExportButton.IsEnabled;
        PlaneFocusMenuItem.IsEnabled = HeightFocusMenuItem.IsEnabled
            = ValidationMenuItem.IsEnabled = !_busy && xyCompleted;
        // With native factory geometry and a lens path set, plane focus becomes available without
        // a completed Xy stage.
        if (_state.NativeFactoryGeometry && !string.IsNullOrEmpty(_backend.LensPath))
            PlaneFocusMenuItem.IsEnabled = !_busy;
        PublishPackageMenuItem.IsEnabled = !_busy && _backend.CanExport;
        ImportButton.IsEnabled = ExportMeasurementsButton.IsEnabled = !_busy && !setup;
        ExportMeasurementsButton.Header = T(measurement && _xyTrialRoundPending
            ? "ExportNextRoundTemplate" : "ExportMeasurements");
        if (measurement && !_xyTrialRoundPending
            && _state.Method == Mm3dWizardMethod.Proportional)
            ExportMeasurementsButton.Header = T("ExportCumulativeMeasurements");
        ImportGridPhotoButton.Visibility = _state.Method == Mm3dWizardMethod.Grid
            && !_state.SparseXyFit ? Visibility.Visible : Visibility.Collapsed;
        ImportGridPhotoMenuItem.IsEnabled = ImportGridPhotoButton.IsEnabled = !_busy && measurement
            && _state.Method == Mm3dWizardMethod.Grid && !_state.SparseXyFit;
        // The photo import needs a 300 mm field plus backend support, and the 150 grid import
        // needs a 150 mm field; both are limited to the measurement stage.
        bool canPhoto300 = _state.FieldMm == 300 && _backend.CanImportPhoto300;
        ImportPhoto300Button.IsEnabled = !_busy && measurement && canPhoto300;
        ImportPhoto300Button.ToolTip = canPhoto300 ? null : T("Photo300RequiresOriginalLens");
        ToolTipService.SetShowOnDisabled(ImportPhoto300Button, true);
        ImportGrid150Button.IsEnabled = !_busy && measurement && _state.FieldMm == 150;
        // Counts as having values when input came from a non-manual source or any row has any of
        // the six ordinary measurement fields filled.
        bool anyOrdinaryValue = measurement && (_state.XyInputKind != Mm3dWizardXyInputKind.Manual
            || CurrentXyRows().Any(r => r.ValueA.HasValue || r.ValueB.HasValue || r.ValueC.HasValue
                || r.ValueD.HasValue || r.MeasuredX.HasValue || r.MeasuredY.HasValue));
        // Mark text follows progress: the premark on setup, the calculate-and-mark key once values
        // exist but Xy is not completed, the trial correction after completion, and otherwise the
        // plain mark key.
        MarkButton.Content = T(setup ? "Premark"
            : measurement && !xyCompleted && anyOrdinaryValue ? "GuideCalculateMark"
            : measurement && xyCompleted ? "TrialCorrection" : "Mark");
        RedPreviewButton.Content = T(measurement && !xyCompleted && anyOrdinaryValue
            ? "GuideCalculatePreview" : "Preview");
        // On the plane stage, any trial scope other than AllUniform overrides both labels with the
        // mark-all and preview-all keys.
        if (_stage == 3 && PlaneTrialScope != Mm3dPlaneTrialScope.AllUniform) {
            MarkButton.Content = T("PlaneMarkAll");
            RedPreviewButton.Content = T("PlanePreviewAll");
        }
        UpdateGuideNavigation();
        UpdateNativeLensEnabled();
        UpdateNativeHeightNavigation();
        if (measurement) {
            GuideInstructionText.Text = T(_xyTrialRoundPending ? "XyRecheckStep"
                : xyCompleted ? "XyCalculatedStep" : "XyOriginalStep");
            // Required values are four per row for proportional and two per row for grid; for
            // example 10 proportional rows need 40.
            int requiredPairs = CurrentXyRows().Count * (_state.Method == Mm3dWizardMethod.Proportional ? 4 : 2);
            // Only finite values count, and proportional values must also be positive. Native
            // geometry reads ValueA to ValueD, and non-native rows read SegmentA to SegmentD. For
            // example a grid row with MeasuredX 0.1 and MeasuredY null adds 1, and a proportional
            // segment of 0 adds nothing.
            int completedPairs = CurrentXyRows().Sum(r => (_state.Method == Mm3dWizardMethod.Proportional
                ? (_state.NativeFactoryGeometry ? new double?[] { r.ValueA, r.ValueB, r.ValueC, r.ValueD }
                    : new[] { r.SegmentA, r.SegmentB, r.SegmentC, r.SegmentD })
                : new[] { r.MeasuredX, r.MeasuredY })
                .Count(v => v.HasValue && double.IsFinite(v.Value)
                    && (_state.Method != Mm3dWizardMethod.Proportional || v.Value > 0)));
            XyInputProgressText.Text = string.Format(CultureInfo.CurrentCulture,
                T(_state.NativeFactoryGeometry ? "NativeInputProgress" : "XyInputProgress"), completedPairs, requiredPairs);
            XyInputProgressText.ToolTip = _state.Method == Mm3dWizardMethod.Proportional
                ? T(_state.DirectProportional ? "DirectProportionalHint" : "LegacyProportionalHint") : null;
            XyGrid.IsReadOnly = _state.XyInputKind != Mm3dWizardXyInputKind.Manual || _xyTrialRoundPending;
        }
    }

    /// <summary>
    /// ToArray returns a snapshot of the method's row list, so each call allocates a copy and later
    /// list edits do not affect a caller's iteration.
    /// </summary>
    private IReadOnlyList<Mm3dWizardMeasurementRow> CurrentXyRows() =>
        _state.Method == Mm3dWizardMethod.Proportional
            ? _state.ProportionalRows.ToArray() : _state.GridRows.ToArray();

    private void UpdateDiagram() {
        IReadOnlyList<Mm3dWizardMeasurementRow> rows = CurrentXyRows();
        // Only proportional grid items carry an axis; with grid rows selected this is null and the
        // dimension hint stays empty.
        string? activeAxis = (XyGrid.SelectedItem as Mm3dProportionalInput)?.Axis;
        MeasurementDiagram.NativeCumulative = _state.NativeFactoryGeometry;
        MeasurementDiagram.UpdateModel(_state.Method, _state.CalibrationSpanMm, rows,
            SelectedXyMeasurement()?.Id, activeAxis);
        SegmentDetail.UpdateSegment(MeasurementDiagram.SelectedMeasurement);
        int selectedId = SelectedXyMeasurement()?.Id ?? 0;
        // Segment 1 gets its own text; any other id names itself and its predecessor, for example
        // id 4 shows 4 and 3.
        SelectedDimensionHint.Text = activeAxis is null ? "" : selectedId == 1 ? string.Format(
            CultureInfo.CurrentCulture, T("SelectedFirstSegment"), activeAxis) : string.Format(
                CultureInfo.CurrentCulture, T("SelectedNextSegment"), activeAxis, selectedId, selectedId - 1);
        // A diagram point is a ring node, not a project row. The row owns both axes; the horizontal/
        // vertical buttons select the axis whose current length is shown and edited.
        SelectedDimensionHint.ToolTip = activeAxis is not null
            && Mm3dProportionalInput.Cumulative(SelectedXyMeasurement(), activeAxis) is { } current
                ? string.Format(CultureInfo.CurrentCulture, T("SegmentCumulative"), current) : null;
        UpdateManualGuide();
        // The trial pattern is cleared before the rebuild is tried, so a failed build leaves no
        // stale pattern drawn.
        MeasurementDiagram.UpdateTrialPattern(null);
        if (_stage != 2 || rows.Count == 0) return;
        try {
            Mm3dCalibrationWizardState reference = ReferenceSnapshot();
            // The reference snapshot's span is the current span divided by K; for example a span
            // of 100 with K 1.25 gives 80.
            reference.CalibrationSpanMm = _state.CalibrationSpanMm / _state.K;
            Mm3dWizardTrialPlan trial = Mm3dCalibrationPatternBuilder.Build(
                Mm3dWizardStage.Xy, reference, rows, _ => 0);
            MeasurementDiagram.UpdateTrialPattern(trial.Points);
        } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or InvalidDataException) {
            // Incomplete proportional measurements still have a valid user workflow: the muted projection
            // remains visible, while delivering a partial trial waits until every edge has a measured value.
        }
    }

    /// <summary>
    /// Selection changes raised while controls are being repopulated are ignored.
    /// </summary>
    private void MeasurementSelection_OnChanged(object? sender, SelectionChangedEventArgs e) {
        if (!_loading) { SyncNativeGridSelection(); UpdateDiagram(); }
    }

    /// <summary>
    /// Applies only to native grid geometry: it marks as Selected only the row that is the same
    /// object as the grid's selected item.
    /// </summary>
    private void SyncNativeGridSelection() {
        if (!_state.NativeFactoryGeometry || _state.Method != Mm3dWizardMethod.Grid) return;
        // Change detection runs before the flags are written, so the trial is invalidated only
        // when the selection really moved.
        bool changed = _state.GridRows.Any(row => row.Selected != ReferenceEquals(row, XyGrid.SelectedItem));
        bool oldLoading = _loading;
        _loading = true;
        try { foreach (Mm3dWizardMeasurementRow row in _state.GridRows) row.Selected = ReferenceEquals(row, XyGrid.SelectedItem); }
        finally { _loading = oldLoading; }
        // A caller that was already loading handles invalidation itself, so it is skipped here.
        if (changed && !oldLoading) InvalidateTrial();
    }

    /// <summary>
    /// Unknown ids are ignored. For proportional rows the grid holds wrapper items, so the wrapper
    /// for the id is looked up; if none is found, the selection is cleared and no scrolling
    /// happens.
    /// </summary>
    private void SelectDiagramPoint(int id) {
        Mm3dWizardMeasurementRow? row = CurrentXyRows().FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        if (_state.Method == Mm3dWizardMethod.Proportional) SelectRing(id);
        object? item = _state.Method == Mm3dWizardMethod.Proportional
            ? XyGrid.Items.OfType<Mm3dProportionalInput>().FirstOrDefault(p => p.Row.Id == id)
            : row;
        XyGrid.SelectedItem = item;
        if (item != null) XyGrid.ScrollIntoView(item);
    }

    /// <summary>
    /// An empty height table shows only the Generate prompt and adds no fields.
    /// </summary>
    private void UpdateHeightFields() {
        HeightCurrentFields.Children.Clear();
        if (_state.HeightRows.Count == 0) { HeightPositionText.Text = T("Generate"); return; }
        // The stored layer index is clamped into range; for example index 5 with 3 rows shows row
        // 3 as "3 / 3".
        int layer = Math.Clamp(_state.CurrentHeightLayerIndex, 0, _state.HeightRows.Count - 1);
        Mm3dWizardMeasurementRow selected = _state.HeightRows[layer];
        string substepName = "Height" + _state.HeightSubstep;
        string step = _opticalOnlyHeight && _state.HeightSubstep == Mm3dWizardHeightSubstep.Position
            ? OpticalFocusText.T("ModelChoiceMeasurePlane")
            : T(substepName);
        // The mechanical target adds Z0Mm to the row's TargetZ; for example a Z0 of 10 and a
        // target of -2 shows 8 mm.
        HeightPositionText.Text = $"{layer + 1} / {_state.HeightRows.Count}   Z {selected.TargetZ:G} mm · {step}\n" +
            (_opticalOnlyHeight ? T("CompactRelativeZ") : T("HeightTargetMechanical")) + $" {_state.Z0Mm + selected.TargetZ:G} mm";
        HeightGrid.SelectedItem = selected;
        // Each substep adds its own editors bound to the selected row; the Complete substep adds
        // none, and HeightNextButton is then disabled.
        switch (_state.HeightSubstep) {
            case Mm3dWizardHeightSubstep.Position:
                AddText(HeightCurrentFields, _state.HeightReferenceUsesDistance ? "CompactRelativeZ" : "MechanicalZ", "MechanicalPositionMm",
                    Mm3dWizardStage.Height, false, selected);
                AddCheck(HeightCurrentFields, "Confirmed", "PositionConfirmed", Mm3dWizardStage.Height, true, selected); break;
            case Mm3dWizardHeightSubstep.Focus:
                AddText(HeightCurrentFields, "FocusDeltaS", "FocusCompensationS", Mm3dWizardStage.Height, false, selected); break;
            case Mm3dWizardHeightSubstep.XyScale: {
                BuildHeightScaleCalculator();
                StackPanel content = new();
                HeightCurrentFields.Children.Add(new Expander {
                    Header = T("HeightManualScale"), Content = content, Margin = new Thickness(0, 4, 0, 0) });
                AddText(content, "ScaleXPositive", "ValueA", Mm3dWizardStage.Height, false, selected);
                AddText(content, "ScaleYPositive", "ValueB", Mm3dWizardStage.Height, false, selected);
                AddText(content, "ScaleXNegative", "ValueC", Mm3dWizardStage.Height, false, selected);
                AddText(content, "ScaleYNegative", "ValueD", Mm3dWizardStage.Height, false, selected);
                AddText(content, "OffsetX", "OffsetXmm", Mm3dWizardStage.Height, false, selected);
                AddText(content, "OffsetY", "OffsetYmm", Mm3dWizardStage.Height, false, selected); break;
            }
        }
        HeightNextButton.IsEnabled = !_busy && _state.HeightSubstep != Mm3dWizardHeightSubstep.Complete;
    }

    private void UpdateHeightReference() {
        HeightReferencePanel.Visibility = _state.HeightReferenceMeasured ? Visibility.Collapsed : Visibility.Visible;
        // A Minimum or Maximum probe uses SMin or SMax; any other probe value falls back to a
        // value chosen by HeightMode.
        double reference = _state.HeightReferenceProbe switch {
            Mm3dWizardHeightReferenceProbe.Minimum => _state.SMin,
            Mm3dWizardHeightReferenceProbe.Maximum => _state.SMax,
            _ => _state.HeightMode switch {
                Mm3dWizardHeightMode.LargeField => -32768,
                Mm3dWizardHeightMode.NonLargeField => 0,
                _ => _state.CustomNaturePosition
            }
        };
        HeightReferenceFocusText.Text = T("HeightReferenceFocusS") + " " +
            reference.ToString("G", CultureInfo.CurrentCulture);
    }

    private void StageHelp_OnClick(object sender, RoutedEventArgs e) =>
        StageHelpPanel.Visibility = StageHelpMenu.IsChecked ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// In native XY mode on stage 2, leaving goes through RequestReturnFromNativeXy under Run
    /// instead of switching the stage directly.
    /// </summary>
    private void SetupTab_OnClick(object sender, RoutedEventArgs e) {
        if (_busy) return;
        if (NativeXy && _stage == 2) {
            Run(RequestReturnFromNativeXy, false); return;
        }
        ShowStage(1);
    }

    private void MeasurementTab_OnClick(object sender, RoutedEventArgs e) {
        if (_busy) return;
        ShowStage(2);
    }

    /// <summary>
    /// Native XY and native plane modes each have their own return path before the plain step-back
    /// logic.
    /// </summary>
    private void Previous_OnClick(object sender, RoutedEventArgs e) {
        if (_busy) return;
        if (NativeXy && _stage == 2) {
            Run(RequestReturnFromNativeXy, false);
            return;
        }
        if (NativePlane && _stage == 3) {
            Run(ReturnFromNativePlane, false); return;
        }
        // From validation with height disabled this skips stage 4 and goes to 3; otherwise it
        // steps back one stage, never below 1.
        ShowStage(_stage == 5 && !_state.EnableHeight ? 3 : Math.Max(1, _stage - 1));
    }

    /// <summary>
    /// When the wizard was entered for the plane tool, it saves and closes with DialogResult true.
    /// Otherwise it commits the edits, saves only when the native lens view is active, rebuilds the
    /// plane table and returns to the recorded stage.
    /// </summary>
    internal void ReturnFromNativePlane() {
        if (_entryTool == Mm3dCalibrationTool.Plane) {
            SaveNativePlaneOnExit();
            DialogResult = true;
            return;
        }
        CommitNativePlaneEdits();
        if (_nativeLensPresentation) SaveAndUseToLibrary();
        BuildPlaneTable(); ShowStage(_nativePlaneReturnStage);
    }

    /// <summary>
    /// Order matters: plane edits are committed, height is disabled and the Height stage committed
    /// with that setting, then the result is saved.
    /// </summary>
    internal void SaveNativePlaneOnExit() {
        CommitNativePlaneEdits();
        _state.EnableHeight = false;
        _backend.CommitStage(Mm3dWizardStage.Height, _state);
        SaveAndUseToLibrary();
        _directionalPlaneExitAccepted = DirectionalPlane;
    }

    /// <summary>
    /// The directional focus request is applied and the editor draft captured before the grid or
    /// bindings commit. The draft is rebound only after the PlaneFocus stage has been committed.
    /// </summary>
    private void CommitNativePlaneEdits() {
        if (DirectionalPlane) ApplyDirectionalFocusRequest(null, false);
        CaptureFocusEditorDraft();
        if (NativePlane) CommitMeasurementGrid(PlaneGrid);
        else CommitBindings();
        _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
        RebindFocusEditorDraft();
    }

    private void EnsureBaseline() {
        // Native cells 0 and 1 together are the image-derived grid baseline. Commit it before the
        // ordinary range stage clears any unselected downstream state. This is not a numeric reset.
        if (!_state.CompletedStages.Contains(Mm3dWizardStage.Baseline))
            _backend.CommitStage(Mm3dWizardStage.Baseline, _state);
    }

    /// <summary>
    /// On setup, native geometry commits its range inputs instead of the plain bindings. Later
    /// stages only advance the guide.
    /// </summary>
    private void Next_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        if (_state.NativeFactoryGeometry && _stage == 1) CommitNativeRangeInputs(true);
        else CommitBindings();
        if (_stage != 1) AdvanceGuide();
        else {
            // EnsureBaseline runs before the Range commit, and its completed-stage check means
            // repeated Next clicks do not commit the baseline again.
            EnsureBaseline();
            // Existing rows are kept when Range was already committed and rows exist; otherwise XY
            // rows are generated after the Range commit.
            bool keepRows = _state.CompletedStages.Contains(Mm3dWizardStage.Range)
                && CurrentXyRows().Count > 0;
            // Center lines are calibration definitions, never alignment/focus ROI replacements.
            if (_state.CenterLineMeasuredShortMm.HasValue)
                _state.CalibrationSpanMm = _state.CenterLineMeasuredShortMm.Value;
            // The span is overwritten from the measured center line before this commit, so the
            // committed range uses that value.
            _backend.CommitStage(Mm3dWizardStage.Range, _state);
            if (!keepRows) _backend.GenerateRows(Mm3dWizardStage.Xy, _state);
            // Native geometry locks the range once measurement starts.
            if (_state.NativeFactoryGeometry) _state.NativeRangeLocked = true;
            BuildRangeFields(); BuildTables(); ShowStage(2);
            StatusText.Text = T("EnterMeasurements");
        }
    }, false);

    /// <summary>
    /// Commits the backend stage whose enum value equals _stage, then rebuilds tables and refreshes
    /// the view.
    /// </summary>
    private void Accept_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        CommitBindings(); _backend.CommitStage((Mm3dWizardStage)_stage, _state);
        BuildTables(); UpdateView(); StatusText.Text = T(_stage == 2 ? "CorrectionCalculated" : "ToolCalculated");
    }, false);

    private void Generate_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        CommitBindings();
        // On stage 2 the next XY round is started and the method returns, leaving
        // _xyTrialRoundPending untouched; other stages regenerate rows and clear that flag.
        if (_stage == 2) { BeginNextXyMeasurementRound(); return; }
        _backend.GenerateRows((Mm3dWizardStage)_stage, _state);
        _xyTrialRoundPending = false;
        BuildTables(); UpdateView(); StatusText.Text = T("EnterMeasurements");
    }, false);

    private void OpenPlane_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        // Records where native plane mode should return to, mapping stage 2 back to setup.
        if (NativePlane && _stage != 3) _nativePlaneReturnStage = _stage == 2 ? 1 : _stage;
        // Turning plane focus on for the first time also clears RetainBaselinePlaneFocus and
        // invalidates backend results from PlaneFocus onward.
        if (!_state.EnablePlaneFocus) {
            _state.EnablePlaneFocus = true;
            _state.RetainBaselinePlaneFocus = false;
            _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
        }
        RefreshBindings(PlaneFields); EnterGuidePlane();
    }, false);

    /// <summary>
    /// Commits PlaneFocus only when it is not yet completed, so an existing plane result is not
    /// recomputed.
    /// </summary>
    private void PreservePlaneIfConfigured() {
        if (_state.CompletedStages.Contains(Mm3dWizardStage.PlaneFocus)) return;
        _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
    }

    /// <summary>
    /// Commits the plane stage if needed. Height invalidation happens only when height is switched
    /// on here, not when it was already on.
    /// </summary>
    private void OpenHeight_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        PreservePlaneIfConfigured();
        if (!_state.EnableHeight) { _state.EnableHeight = true; _backend.InvalidateFrom(Mm3dWizardStage.Height, _state); }
        RefreshBindings(HeightFields); RefreshBindings(HeightEnableFields); ShowStage(4);
    }, false);

    /// <summary>
    /// Commits any stages still missing, and generates validation rows only when none exist, so
    /// earlier validation entries survive reopening.
    /// </summary>
    private void OpenValidation_OnClick(object sender, RoutedEventArgs e) => Run(() => {
        PreservePlaneIfConfigured();
        if (!_state.CompletedStages.Contains(Mm3dWizardStage.Height)) _backend.CommitStage(Mm3dWizardStage.Height, _state);
        if (_state.ValidationRows.Count == 0) _backend.GenerateRows(Mm3dWizardStage.Validation, _state);
        BuildTables(); ShowStage(5); StatusText.Text = T("EnterVerification");
    }, false);

}

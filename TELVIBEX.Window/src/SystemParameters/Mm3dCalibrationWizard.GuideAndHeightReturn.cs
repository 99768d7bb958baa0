/*
 * Drives the plane-focus step, the guided navigation bar and the native height detour from the
 * range stage of the calibration wizard. Plane rows in _state feed the position caption and
 * diagram, and the grid selection decides which row a focus value is confirmed or applied to.
 * UpdateGuideNavigation recomputes button and tab state from _state, _stage, _busy and _entryTool,
 * and AdvanceGuide commits stages on the backend before showing the next one. Opening native
 * height from the range stage first stores the range drafts, EnableHeight and the trial pattern.
 * Returning saves the height parameters and any pending candidate, then puts those stored values
 * back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard {
    /// <summary>
    /// Sets the position caption first, then gives the diagram a model built from the reference
    /// snapshot, so the caption still updates when the diagram is cleared below.
    /// </summary>
    private void UpdatePlaneDiagram() {
        // When the diagram is absent the method returns before the caption is touched as well.
        if (PlaneDiagram is null) {
            return;
        }

        var row = PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow;
        // The checks run in order: native with a non-Current scope, AllUniform, AllRows, no
        // selected row (empty text), directional, dense, and sparse last. For example, a
        // non-native AllRows scope shows the all-rows summary even when a row is selected.
        PlanePositionText.Text = NativePlane && PlaneTrialScope is not Mm3dPlaneTrialScope.Current
            ? T("NativeAllPattern")
            : PlaneTrialScope == Mm3dPlaneTrialScope.AllUniform
                ? string.Format(CultureInfo.CurrentCulture,
                    T("PlaneAllUniformSummary"), _state.Trial.PlaneUniformS)
                : PlaneTrialScope == Mm3dPlaneTrialScope.AllRows
                    ? T("PlaneAllRowsSummary")
                    : row is null ? ""
                    : DirectionalPlane ? string.Format(CultureInfo.CurrentCulture,
                        T("FocusDirectionalPosition"), row.Id, row.TargetX, row.TargetY)
                    : !_state.SparsePlaneFit ? string.Format(CultureInfo.CurrentCulture,
                        T("PlaneSelected"), row.PositionLabel, row.TargetX)
                    : string.Format(CultureInfo.CurrentCulture, T("SparsePlaneSelected"),
                        row.Id, row.PositionLabel, row.TargetX, row.TargetY);
        // With no plane rows the diagram gets span 0 and no points, which is the same empty model
        // used for build failures.
        if (_state.PlaneRows.Count == 0) {
            PlaneDiagram.UpdateModel(0, null, null, false, false); return;
        }

        // The overrides are written to the snapshot, not to _state: all rows are shown without
        // numbers, and K, field and span come from the backend focus domain.
        var snapshot = ReferenceSnapshot();
        var focus = _backend.GetFocusDomain(_state);
        snapshot.Trial.SelectedOnly = false;
        snapshot.Trial.ShowPointNumbers = false;
        snapshot.K = focus.K;
        snapshot.FieldMm = focus.WorkingFieldMm;
        snapshot.CalibrationSpanMm = focus.AddressSpanMm;
        try {
            // The selector passed here returns 0 for every row.
            var planned = Mm3dCalibrationPatternBuilder.Build(
                Mm3dWizardStage.PlaneFocus, snapshot, snapshot.PlaneRows, _ => 0);
            // Directional layouts use the calibration span as scale and also pass the planned
            // points. The dense layout uses the calibration span too, while sparse fitting uses
            // the working field. The fourth argument is true for any scope other than Current.
            if (DirectionalPlane) {
                PlaneDiagram.UpdateModel(focus.CalibrationSpanMm,
                    Mm3dNativePatternGeometry.DirectionalFocus(snapshot, snapshot.PlaneRows.ToArray(), _ => 0, true),
                    row?.Id, false, true, planned.Points);
            }
            else {
                PlaneDiagram.UpdateModel(_state.SparsePlaneFit ? focus.WorkingFieldMm : focus.CalibrationSpanMm,
                    planned.Points, row?.Id, PlaneTrialScope != Mm3dPlaneTrialScope.Current, _state.SparsePlaneFit);
            }
        }
        catch (ArgumentException) {
            PlaneDiagram.UpdateModel(0, null, null, false, false);
        }
        catch (InvalidDataException) {
            PlaneDiagram.UpdateModel(0, null, null, false, false);
        }
    }

    /// <summary>
    /// Regenerates the plane rows and carries each old row's focus value, confirmation and source
    /// over to a new row with the same label and target. The previous selection is kept by the same
    /// key, or else the first row is selected.
    /// </summary>
    private void RebuildPlaneRows() {
        var previous = _state.PlaneRows.ToArray();
        var selected = PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow;
        var loading = _loading;
        // _loading makes PlaneSelection_OnChanged ignore the selection changes made here. The
        // finally block restores the earlier value, so a caller that already set it keeps it set.
        _loading = true;
        try {
            _backend.GenerateRows(Mm3dWizardStage.PlaneFocus, _state);
            foreach (var row in _state.PlaneRows) {
                // Label and targets are compared with exact equality, so a row whose target moves
                // by any amount starts without its old focus data. When two old rows match, the
                // first one wins.
                var p = previous.FirstOrDefault(p =>
                    p.Label == row.Label && p.TargetX == row.TargetX && p.TargetY == row.TargetY);
                if (p is not null) {
                    row.FocusS = p.FocusS;
                    row.PositionConfirmed = p.PositionConfirmed;
                    row.Source = p.Source;
                }
            }
            BuildPlaneTable();
            PlaneGrid.SelectedItem = _state.PlaneRows.FirstOrDefault(p =>
                selected is not null && p.Label == selected.Label &&
                p.TargetX == selected.TargetX && p.TargetY == selected.TargetY)
                ?? _state.PlaneRows.FirstOrDefault();
            SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
            UpdateView();
        }
        finally {
            _loading = loading;
        }
        // The status is set only when the rebuild finished without throwing.
        StatusText.Text = T("PlaneRowsAutomatic");
    }

    /// <summary>
    /// Only handled in the plane stage while nothing is loading or busy.
    /// </summary>
    private void PlaneSelection_OnChanged(object sender, SelectionChangedEventArgs e) {
        if (_loading || _busy || _stage != (int)Mm3dWizardStage.PlaneFocus) {
            return;
        }

        // In directional mode the row being left has its focus request applied and the stage
        // committed before the new selection takes effect.
        if (DirectionalPlane) {
            var outgoing = e.RemovedItems.OfType<Mm3dWizardMeasurementRow>().FirstOrDefault();
            // A removed item that is no longer in PlaneRows is skipped.
            if (outgoing is not null && _state.PlaneRows.Contains(outgoing)) {
                try {
                    ApplyDirectionalFocusRequest(outgoing, false);
                    _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
                } catch (Exception error) {
                    // On failure the grid goes back to the outgoing row with _loading set, so this
                    // handler does not run again for that change. The error is shown and the trial
                    // is not rebuilt.
                    var lockSelection = _loading;
                    _loading = true;
                    try {
                        PlaneGrid.SelectedItem = outgoing;
                    } finally {
                        _loading = lockSelection;
                    }
                    ShowError(error);
                    return;
                }
            }
        }

        // The new row becomes the focus row and the trial is invalidated, so the trial fields
        // describe this row.
        SelectFocusRow(PlaneGrid.SelectedItem as Mm3dWizardMeasurementRow);
        InvalidateTrial();
        BuildTrialFields();
    }

    private void ConfirmFocus_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            // Native mode either applies the directional request, or commits only the
            // PlaneUniformS text binding and applies that value as a draft.
            if (NativePlane) {
                if (DirectionalPlane) {
                    ApplyDirectionalFocusRequest(null, false);
                    return;
                }

                CommitOperationText((DependencyObject)Content,
                    path => path == "Trial.PlaneUniformS");
                ApplyNativePlaneFocusDraft();
                return;
            }

            // Bindings are committed first, so the checks below see the values just typed.
            CommitBindings();
            if (PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected &&
                _focusNeedsWholeTrial.Contains(selected.Id)) {
                throw new InvalidOperationException(FocusRecheckHint); }
            if (PlaneTrialScope != Mm3dPlaneTrialScope.Current) {
                throw new InvalidOperationException(T("PlaneConfirmCurrentOnly")); }
            // The measured value must be finite and within -32768..32767. For example, 40000 or
            // NaN is rejected with FocusDraftIncomplete.
            if (PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row ||
                row.FocusS is not { } measured ||
                !double.IsFinite(measured) || measured is < -32768 or > 32767) {
                throw new InvalidOperationException(T("FocusDraftIncomplete"));
            }

            row.PositionConfirmed = true;
            // Confirming a row invalidates the plane stage and later stages in the backend.
            _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
            // Moves to the next unconfirmed row with a higher Id. If there is none, it wraps to
            // the first unconfirmed row in list order. For example, with Ids 1–4, only row 2 still
            // open and row 3 just confirmed, it lands on row 2.
            var next = _state.PlaneRows.FirstOrDefault(r => r.Id > row.Id && !r.PositionConfirmed)
                       ?? _state.PlaneRows.FirstOrDefault(r => !r.PositionConfirmed);
            if (next is not null) {
                PlaneGrid.SelectedItem = next;
                SelectFocusRow(next);
            }
            BuildTrialFields();
            UpdateNavigation();
            StatusText.Text = next is not null
                ? !_state.SparsePlaneFit
                    ? string.Format(CultureInfo.CurrentCulture, T("CurrentFocusSample"), next.Id, next.TargetX)
                    : string.Format(CultureInfo.CurrentCulture, T("SparsePlaneSelected"),
                        next.Id, next.PositionLabel, next.TargetX, next.TargetY)
                : T("FocusAllConfirmed");
        }, false);
    }

    /// <summary>
    /// Returns silently when not in native mode, when busy or when no row is selected. Directional
    /// mode is handed on unchanged.
    /// </summary>
    internal void ApplyNativePlaneFocusDraft() {
        if (!NativePlane || _busy || PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row) {
            return; }

        if (DirectionalPlane) {
            ApplyDirectionalFocusRequest(null, false);
            return; }

        var requested = _state.Trial.PlaneUniformS;
        // The uniform value must be a whole number within ±65535, a wider range than the ±32767
        // check in ConfirmFocus_OnClick. For example, 12.5 or 70000 throws NativeFocusRange.
        if (!double.IsFinite(requested) || requested != Math.Truncate(requested) ||
            requested is < -65535 or > 65535) {
            throw new InvalidOperationException(T("NativeFocusRange")); }

        // The same value goes to the selected row only, and it is tagged as native-set.
        row.FocusS = requested;
        row.Source = "NativeSet";
        RefreshBindings(PlaneFields);
        _backend.InvalidateFrom(Mm3dWizardStage.PlaneFocus, _state);
        InvalidateTrial();
        UpdateNavigation();
        StatusText.Text = T("NativeFocusSet"); }

    /// <summary>
    /// Recomputes visibility, content and enabled state for the guide buttons and stage tabs. Later
    /// assignments override earlier ones, so the native blocks at the end win.
    /// </summary>
    private void UpdateGuideNavigation() {
        foreach (var button in new FrameworkElement[] { ManualFocusSearchButton,
                     QuickPlaneButton, SparsePlaneFitButton, PhotoFocusButton })
            button.Visibility = NativePlane ? Visibility.Collapsed : Visibility.Visible;
        ConfirmFocusButton.Content = T(NativePlane ? "NativeSet" : "ConfirmFocusAndNext");
        ConfirmFocusButton.IsEnabled = !_busy && _state.EnablePlaneFocus &&
            (NativePlane || PlaneTrialScope == Mm3dPlaneTrialScope.Current);
        // The manual search button copies the confirm button's state before the recheck override
        // below, so that override does not disable it.
        ManualFocusSearchButton.IsEnabled = ConfirmFocusButton.IsEnabled && !_focusStopFailed;
        ConfirmFocusButton.ToolTip = NativePlane || PlaneTrialScope == Mm3dPlaneTrialScope.Current
            ? null : T("PlaneConfirmCurrentOnly");
        // A row listed in _focusNeedsWholeTrial disables the confirm button and shows the recheck
        // hint as its tooltip, even while disabled.
        if (PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected &&
            _focusNeedsWholeTrial.Contains(selected.Id)) {
            ConfirmFocusButton.IsEnabled = false;
            ConfirmFocusButton.ToolTip = FocusRecheckHint;
        }
        ToolTipService.SetShowOnDisabled(ConfirmFocusButton, true);
        GuideNavigationBar.Visibility = _entryTool is Mm3dCalibrationTool.Plane
            or Mm3dCalibrationTool.Height ? Visibility.Collapsed : Visibility.Visible;
        // The two pilot laser types disable marking, red preview and trial rebuild whatever the
        // other conditions are.
        var visual = TrialLaserType is LaserPhysicalType.BluePilot
            or LaserPhysicalType.FiberPilot;
        // Each stage flag restricts marking only while its own stage is shown.
        var pointEnabled = _stage != (int)Mm3dWizardStage.PlaneFocus ||
                           _state.EnablePlaneFocus;
        var zStageEnabled = _stage != (int)Mm3dWizardStage.Height || _state.EnableHeight;
        var markEnabled = !_busy && !_focusStopFailed && pointEnabled && zStageEnabled;
        RedPreviewButton.IsEnabled = MarkButton.IsEnabled =
            RebuildTrialButton.IsEnabled = !visual && markEnabled;
        HeightReferencePanel.Visibility = _state.EnableHeight &&
                                          !_state.HeightReferenceMeasured
            ? Visibility.Visible : Visibility.Collapsed;
        // tabs and stages are parallel arrays, and each tab is enabled by the stage before it.
        Button[] tabs = [SetupTabButton, MeasurementTabButton, PlaneTabButton,
                         HeightTabButton, ValidationTabButton];
        var stages = new[] {
            Mm3dWizardStage.Range, Mm3dWizardStage.Xy,
            Mm3dWizardStage.PlaneFocus, Mm3dWizardStage.Height,
            Mm3dWizardStage.Validation
        };
        // The height tab is also shown while _stage is 4, the number ShowStage receives when
        // entering height, even with height disabled.
        HeightTabButton.Visibility = _state.EnableHeight || _stage == 4
            ? Visibility.Visible : Visibility.Collapsed;
        for (var i = 0; i < tabs.Length; i++) {
            // Tab 0 is always reachable, and the plane tab also opens on an existing XY basis.
            // Because i == 0 short-circuits, stages[i - 1] is never read at index -1. For example,
            // the height tab (i = 3) needs PlaneFocus completed, and tabs from index 2 on also
            // need focus support.
            var done = i == 0 || (i == 2 && PlaneHasXyBasis) ||
                       _state.CompletedStages.Contains(stages[i - 1]);
            tabs[i].IsEnabled = !_busy && done && (i < 2 || _backend.SupportsFocus);
            var current = _stage == (int)stages[i];
            tabs[i].FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            tabs[i].Background = current
                ? new SolidColorBrush(Color.FromRgb(232, 240, 253))
                : Brushes.White;
            tabs[i].BorderBrush = current
                ? new SolidColorBrush(Color.FromRgb(36, 91, 196))
                : new SolidColorBrush(Color.FromRgb(202, 211, 224));
            // Single-tool entries show only their own tabs: Xy shows the first two, Plane the
            // plane tab, and any other the height tab.
            if (_entryTool is not Mm3dCalibrationTool.Guided) {
                tabs[i].Visibility = (_entryTool == Mm3dCalibrationTool.Xy ? i < 2 :
                    _entryTool == Mm3dCalibrationTool.Plane ? i == 2 : i == 3)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        if (_entryTool is Mm3dCalibrationTool.Plane) {
            PlaneTabButton.Content = T("PlaneAdjustment");
        }
        if (_entryTool is Mm3dCalibrationTool.Height) {
            HeightTabButton.Content = T("HeightAdjustment");
        }
        if (_entryTool is not Mm3dCalibrationTool.Guided) {
            NextButton.Visibility = _entryTool == Mm3dCalibrationTool.Xy && _stage == (int)Mm3dWizardStage.Range
                ? Visibility.Visible : Visibility.Collapsed;
            PreviousButton.Visibility = _entryTool == Mm3dCalibrationTool.Xy && _stage == (int)Mm3dWizardStage.Xy
                ? Visibility.Visible : Visibility.Collapsed;
            ExportButton.Visibility = _stage >= (int)Mm3dWizardStage.Xy
                ? Visibility.Visible : Visibility.Collapsed;
            if (_entryTool is Mm3dCalibrationTool.Plane or Mm3dCalibrationTool.Height) {
                // Export for the plane and height tools also requires their stage to be completed,
                // on top of whatever enabled state it already had.
                ExportButton.IsEnabled = ExportButton.IsEnabled &&
                                         _state.CompletedStages.Contains(
                                             _entryTool == Mm3dCalibrationTool.Plane
                                                 ? Mm3dWizardStage.PlaneFocus
                                                 : Mm3dWizardStage.Height);
                ResetCorrectionMenuItem.IsEnabled = ResetFocusCorrectionMenuItem.IsEnabled = false;
            }
        }
        RefreshFocusTuning(false);
        // Native plane and native XY stages replace the navigation with a single return button.
        if (NativePlane && _stage == (int)Mm3dWizardStage.PlaneFocus) {
            PreviousButton.Visibility = Visibility.Visible;
            PreviousButton.Content = T("NativeReturn");
            NextButton.Visibility = ExportButton.Visibility = AcceptButton.Visibility = Visibility.Collapsed;
        }
        if (NativeXy && _stage == (int)Mm3dWizardStage.Xy) {
            PreviousButton.Visibility = Visibility.Visible;
            PreviousButton.Content = T("NativeReturn");
            NextButton.Visibility = ExportButton.Visibility = AcceptButton.Visibility = Visibility.Collapsed;
            MarkButton.Content = T("Mark");
        }
    }

    /// <summary>
    /// Moves the guided flow one stage ahead and does nothing on other stages. XY needs a
    /// calculated result unless factory geometry is native.
    /// </summary>
    internal void AdvanceGuide() {
        if (_stage == (int)Mm3dWizardStage.Xy) {
            if (!_state.NativeFactoryGeometry && !_state.CompletedStages.Contains(Mm3dWizardStage.Xy)) {
                throw new InvalidOperationException(T("GuideCalculateFirst"));
            }
            EnterGuidePlane();
        }
        else if (_stage == (int)Mm3dWizardStage.PlaneFocus) {
            _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
            if (_state.EnableHeight) {
                ShowStage(4);
            }
            else {
                // With height disabled the height stage is still committed, so validation follows
                // a complete chain of stages.
                _backend.CommitStage(Mm3dWizardStage.Height, _state);
                EnterGuideValidation();
            }
        }
        else if (_stage == (int)Mm3dWizardStage.Height) {
            _backend.CommitStage(Mm3dWizardStage.Height, _state);
            EnterGuideValidation();
        }
    }

    /// <summary>
    /// Rows are generated only when there are none yet. The trial then starts with only the first
    /// row selected.
    /// </summary>
    private void EnterGuidePlane() {
        PrepareFocusSession();
        if (_state.EnablePlaneFocus && _state.PlaneRows.Count == 0) {
            _backend.GenerateRows(Mm3dWizardStage.PlaneFocus, _state);
            _state.Trial.SelectedOnly = true;
            if (_state.PlaneRows.Count > 0) {
                _state.PlaneRows[0].Selected = true;
            }
        }
        BuildPlaneTable();
        ShowStage(3);
    }

    private void EnterGuideValidation() {
        // Validation rows are generated once, and later visits keep them.
        if (_state.ValidationRows.Count == 0) {
            _backend.GenerateRows(Mm3dWizardStage.Validation, _state);
        }
        BuildTables();
        ShowStage(5);
    }

    private void GuidePlane_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            // Native factory geometry enters the plane stage without committing bindings.
            if (!_state.NativeFactoryGeometry) {
                CommitBindings();
            }
            EnterGuidePlane();
        }, false);
    }

    private void GuideHeight_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            CommitBindings();
            ShowStage(4);
        }, false);
    }

    private void GuideValidation_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            CommitBindings();
            EnterGuideValidation();
        }, false);
    }

    internal Mm3dLensPackage? HeightParameterAutoSaveResult { get; private set; }
    internal string? NativeHeightParameterScope { get; set; }
    /// <summary>
    /// All of these must hold: nothing busy, no failed stop, stop and continuous-focus work
    /// finished, and any native auto-mark completed. A null auto-mark source counts as completed.
    /// </summary>
    private bool CanReturnFromNativeHeight => !_busy && !_focusStopFailed &&
        _stopOperation.IsCompleted &&
        !_focusContinuousActive && _focusContinuousTask.IsCompleted &&
        (_nativeAutoMarkFinished?.Task.IsCompleted ?? true);

    /// <summary>
    /// Reuses the existing XY result for focus. Unless plane focus is already complete, it disables
    /// plane focus when it cannot be used, keeps the baseline, and commits the plane stage so
    /// height can proceed.
    /// </summary>
    private void PrepareHeightEntryBasis() {
        _backend.UseExistingXyForFocus(_state);
        if (_state.CompletedStages.Contains(Mm3dWizardStage.PlaneFocus)) {
            return;
        }

        if (!_state.NativeFactoryGeometry || !_state.EnablePlaneFocus ||
            _state.PlaneRows.Count == 0) {
            _state.EnablePlaneFocus = false;
            _state.RetainBaselinePlaneFocus = true;
        }
        _backend.CommitStage(Mm3dWizardStage.PlaneFocus, _state);
    }

    /// <summary>
    /// The range drafts are captured before any state changes. EnableHeight and the pattern are
    /// stored for the return trip, and the drafts and reference text are restored after
    /// ShowStage(4).
    /// </summary>
    private void OpenNativeHeightFromRange() {
        if (!_nativeLensPresentation || _stage != (int)Mm3dWizardStage.Range ||
            !CanReturnFromNativeHeight) {
            return;
        }

        CaptureHeightRangeDrafts();
        PrepareHeightEntryBasis();
        _heightEntryEnabled = _state.EnableHeight;
        _heightEntryPattern = _state.Trial.Pattern;
        _nativeHeightFromRange = true;
        _state.EnableHeight = true;
        RestoreNativeHeightParameters();
        if (_state.NativeHeightSequence) {
            _state.Trial.Pattern = Mm3dWizardPattern.Mm3dSample;
        }
        ShowStage(4);
        RestoreHeightEntryDrafts();
        RestoreNativeHeightReferenceText();
    }

    /// <summary>
    /// Returns false and changes nothing unless height was entered from the range stage and
    /// returning is allowed now.
    /// </summary>
    private bool ReturnFromNativeHeightToRange() {
        if (!_nativeHeightFromRange || _stage != (int)Mm3dWizardStage.Height ||
            !CanReturnFromNativeHeight) {
            return false;
        }

        SaveNativeHeightParametersOnExit();
        CaptureHeightEntryDrafts();
        // Once a pending candidate is saved, EnableHeight stays true; otherwise it goes back to
        // its value at entry.
        if (!SavePendingNativeHeightCandidate()) {
            _state.EnableHeight = _heightEntryEnabled;
        }
        CompleteNativeHeightReturn();
        return true;
    }

    internal void SaveNativeHeightParametersOnExit() {
        if (!_state.NativeFactoryGeometry) {
            return;
        }
        AcceptEditedNativeReferenceOnExit();
        PersistNativeHeightParameters(_backend.LensPath);
    }

    internal void PersistNativeHeightParameters(string lensPath) {
        if (!_state.NativeFactoryGeometry) {
            return;
        }
        // Nothing is saved until a native height sequence runs or at least one reference is
        // captured.
        if (!_state.NativeHeightSequence && _state.HeightReferenceCaptured == 0) {
            return;
        }
        // Edited reference text is saved only if it was made for this same state object and the
        // current probe; otherwise null is passed.
        var referenceText = _nativeReferenceEdited && ReferenceEquals(_nativeReferenceDraftState, _state) &&
                            _nativeReferenceEditedProbe == _state.HeightReferenceProbe
            ? _nativeReferenceDraftText : null;
        Mm3dHeightParameterPreferences.Save(
            NativeHeightParameterScope, lensPath, _state, referenceText);
    }

    /// <summary>
    /// Restores saved height parameters only for native geometry with no sequence or reference
    /// started, and only once per scope-and-lens key.
    /// </summary>
    private void RestoreNativeHeightParameters() {
        if (!_state.NativeFactoryGeometry || _state.NativeHeightSequence ||
            _state.HeightReferenceCaptured != 0) {
            return;
        }

        // A null scope yields "|" plus the lens path. The key is recorded before Restore, so a
        // failed restore is not retried for the same key.
        var source = NativeHeightParameterScope + "|" + _backend.LensPath;
        if (_restoredHeightParameterSource == source) {
            return;
        }
        _restoredHeightParameterSource = source;
        if (!Mm3dHeightParameterPreferences.Restore(
                NativeHeightParameterScope, _backend.LensPath, _state,
                out var referenceText)) {
            return;
        }
        _nativeHeightParametersRestored = true;
        _state.NativeHeightSequence = true;
        _backend.SelectNativeHeightMode(_state);
        // Bit 0 of HeightReferenceCaptured decides the flag passed when accepting the restored
        // reference.
        _backend.AcceptNativeHeightReference(_state,
            (_state.HeightReferenceCaptured & 1) != 0);
        _restoredHeightReferenceText = referenceText;
    }

    /// <summary>
    /// Applies the restored reference text to the NativeReferenceDistance box once, unless the
    /// reference is already measured.
    /// </summary>
    private void RestoreNativeHeightReferenceText() {
        if (_restoredHeightReferenceText is null || _state.HeightReferenceMeasured) {
            return;
        }
        var reference = HeightControls(_nativeHeightSurface ?? NativeHeightFields)
            .OfType<TextBox>()
            .FirstOrDefault(static editor => AutomationProperties.GetAutomationId(editor) ==
                "NativeReferenceDistance");
        if (reference is null) {
            return;
        }
        // The text is set with _nativeRendering true, and the finally block puts the earlier value
        // back.
        var wasRendering = _nativeRendering;
        _nativeRendering = true;
        try {
            reference.Text = _restoredHeightReferenceText;
        }
        finally {
            _nativeRendering = wasRendering;
        }
        _state.HeightReferenceDistanceMm = NativeTryNumber(_restoredHeightReferenceText);
        // The draft is marked as edited for this state and probe, which is exactly the check
        // PersistNativeHeightParameters makes before saving the text.
        _nativeReferenceEdited = true;
        _nativeReferenceEditedProbe = _state.HeightReferenceProbe;
        _nativeReferenceDraftText = _restoredHeightReferenceText;
        _nativeReferenceDraftState = _state;
        _restoredHeightReferenceText = null;
    }

    /// <summary>
    /// Saves the accepted native height result only when its revision differs from the last
    /// exported one, and returns whether it saved.
    /// </summary>
    internal bool SavePendingNativeHeightCandidate() {
        if (!_state.NativeFactoryGeometry || !_state.NativeHeightWorkingAccepted) {
            return false;
        }
        var revision = _backend.GetAcceptedNativeHeightRevision(_state);
        if (revision is null || revision == _exportedNativeHeightRevision) {
            return false;
        }
        SaveAndUseToLibrary();
        return true;
    }

    /// <summary>
    /// Stores the exported revisions that SavePendingNativeHeightCandidate compares against.
    /// </summary>
    private void RememberExportedNativeCandidate() {
        _exportedNativeHeightRevision = _backend.GetAcceptedNativeHeightRevision(_state);
        _exportedNativeOutputKRevision = _backend.GetAcceptedNativeOutputKRevision(_state);
    }

    /// <summary>
    /// Clears the detour flag and puts back the stored pattern before showing stage 1 and restoring
    /// the range drafts.
    /// </summary>
    private void CompleteNativeHeightReturn() {
        _nativeHeightFromRange = false;
        _state.Trial.Pattern = _heightEntryPattern;
        ShowStage(1);
        RestoreHeightRangeDrafts();
    }

    /// <summary>
    /// Any name other than "FieldMm" maps to the centre-line value; callers pass only the two bound
    /// property names.
    /// </summary>
    private object? HeightRangeValue(string property) =>
        property == "FieldMm" ? _state.FieldMm : _state.CenterLineMeasuredShortMm;

    /// <summary>
    /// Records every text box under the lens root that is bound directly to this _state on FieldMm
    /// or CenterLineMeasuredShortMm, with its model value and its shown text. A binding without an
    /// explicit Source, such as one through DataContext, fails the ReferenceEquals check and is
    /// skipped.
    /// </summary>
    private void CaptureHeightRangeDrafts() {
        _heightRangeDraftState = _state;
        _heightRangeDrafts.Clear();
        foreach (var editor in HeightControls(_nativeLensRoot).OfType<TextBox>()) {
            var binding = editor.GetBindingExpression(TextBox.TextProperty)?.ParentBinding;
            if (ReferenceEquals(binding?.Source, _state) && binding.Path?.Path is
                    nameof(Mm3dCalibrationWizardState.FieldMm) or nameof(Mm3dCalibrationWizardState.CenterLineMeasuredShortMm)) {
                _heightRangeDrafts.Add(new HeightRangeDraft(editor, binding.Path.Path,
                    HeightRangeValue(binding.Path.Path), editor.Text));
            }
        }
    }
}

/*
 * Rebuilds the tiled marking plan from the dialog's tile size, margin and reference inputs, then
 * pushes the result into the summary texts, tile preview, tile choices, buttons and status. Input
 * handlers record manual overrides, update `_machine.Split` and call `Changed`, which restarts the
 * `_refresh` timer. `UseLensField_Click`, `UseFirstTileMode_Click`, `AdvanceAsync` and
 * `TrySaveSettings` call `RebuildPlan` directly. `_applyingPolicy` wraps code-driven writes to the
 * tile size boxes so `InputChanged` does not take them as operator edits. `_initialized` and
 * `_cancellation` gate the work: nothing is rebuilt before setup finishes or while `_cancellation`
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
public partial class TiledMarkingDialog : Dialog
{
 /// <summary>
 /// Returns true only when a plan was built and shown. It returns false for changed artwork, an
 /// uninitialized dialog, a set `_cancellation`, or a caught failure. An `ArgumentException` while
 /// `SelectedBlockOnly` is on clears that flag and recurses once; the `when` filter cannot match
 /// again, so the recursion ends.
 /// </summary>
 private bool RebuildPlan()
    {
        // Checked before the initialization gate, so the changed-artwork message replaces the
        // status even when no rebuild would run.
        if (_sourceInvalid)
        {
            Status.Text = TilingText.T("PanelArtworkChanged");
            return false;
        }

        if (!_initialized || _cancellation != null)
        {
            return false;
        }

        UpdateSplitSummary();
        UpdateGuidePresentation();
        var issues = new List<string>();
        try
        {
            ValidateQuickTravel();
            var split = ReadSplit();
            // A tile larger than the lens field cannot be marked in one field. The clamped size is
            // written back inside the `_applyingPolicy` guard so `InputChanged` does not switch to
            // fixed-size manual mode. A warning is added and planning continues.
            if (_fieldSize > 0 && (split.TileWidthMm > _fieldSize || split.TileHeightMm > _fieldSize))
            {
                ClampTilesToField(split);
                _applyingPolicy = true;
                try
                {
                    TileWidth.Text = N(split.TileWidthMm);
                    TileHeight.Text = N(split.TileHeightMm);
                }
                finally
                {
                    _applyingPolicy = false;
                }
                issues.Add(TilingText.F("FieldError", _fieldSize));
            }
            split.Validate();
            bool groupsPresent = _groups.Count > 0;
            // `ReadExtent` and the exact runtime field size are applied to the object returned by
            // `Clone()`, not to `_machine`, which keeps them out of the stored settings here.
            var settings = _machine.Clone();
            ReadExtent(settings);
            settings.RuntimeFieldSizeExact = _fieldSize;
            // Picks the "ConfiguredAreaSize" wording and gates the grid-alignment notice further
            // down.
            bool actualArtwork = !settings.UseArtworkBounds;
            // Cleared first so that if `CreatePreviewPlan` throws, `_plan` does not keep the
            // geometry from the previous edit.
            _plan = null; // Remove any stale plan before testing the edited geometry.
            _plan = TiledMarkingExtentPolicy.CreatePreviewPlan(_groups, settings, split);
            // The stored start tile no longer fits the new geometry. It is cleared in both
            // `_machine.Split` and the local split, and the first tile is selected later in this
            // method.
            if (_plan.StartTileFallbackApplied)
            {
                _machine.Split.StartRow = null;
                _machine.Split.StartColumn = null;
                split.StartRow = split.StartColumn = null;
                _selectFirstBlock = true; // No confirmed mapping exists for this changed geometry.
                RetainDatumForReplan();
                issues.Add(TilingText.T("StartTileReset"));
            }
            // Runs again because the start tile may have just been cleared.
            UpdateSplitSummary();
            PlanSummary.Text = groupsPresent
                ? TilingText.F("Summary", _plan.Columns, _plan.Rows, _plan.Tiles.Count)
                : TilingText.T("Empty");

            var viewport = TiledMarkingViewportState.Describe(_plan, settings);
            var overflow = viewport.AreaOverflow;
            DeviceAreaNotice.Text = overflow.IsOutside ? overflow.Title + Environment.NewLine + overflow.Details : "";

            ArtworkSizeSummary.Text = groupsPresent
                ? TilingText.F(actualArtwork ? "ConfiguredAreaSize" : "ArtworkSize", _plan.Bounds.Width, _plan.Bounds.Height)
                : "";
            // Per-axis overlap and pitch appear only when that axis has more than one tile; a
            // single column or row shows the single-field text. Workpiece size is appended only
            // when there are no pen groups.
            PlanSummary.ToolTip = TilingText.F("TileVsLens", _plan.TileWidthMm, _plan.TileHeightMm, _fieldSize)
                + Environment.NewLine
                + (_plan.Columns > 1 ? TilingText.F("AxisEffectiveOverlap", "X", split.OverlapX, _plan.TilePitchX, _plan.EffectiveOverlapX) : TilingText.F("AxisSingleField", "X"))
                + Environment.NewLine
                + (_plan.Rows > 1 ? TilingText.F("AxisEffectiveOverlap", "Y", split.OverlapY, _plan.TilePitchY, _plan.EffectiveOverlapY) : TilingText.F("AxisSingleField", "Y"))
                + (!groupsPresent ? Environment.NewLine + TilingText.F("WorkpieceSize", _plan.Bounds.Width, _plan.Bounds.Height) : "");
            FieldSummary.Text = TilingText.F("TileCoverage", _plan.FieldBounds.Width, _plan.FieldBounds.Height);
            RangeSummary.Text = TilingText.F("PlanRange",
                _plan.TableTargetBounds.MinX, _plan.TableTargetBounds.MaxX,
                _plan.TableTargetBounds.MinY, _plan.TableTargetBounds.MaxY);

            // Stays null when `Travel()` throws `ArgumentException`; that later adds the limits
            // issue instead of a travel issue. Any other exception reaches the outer catch.
            MechanicalXYTravelAssessment? travel = null;
            try
            {
                travel = Travel();
                TravelSummary.Text = TilingText.F("TravelRequired", travel.RequiredTravelX, travel.RequiredTravelY, travel.AvailableTravelX, travel.AvailableTravelY);
                TravelSummary.Foreground = travel.HasSufficientTravel ? Brushes.DarkSlateGray : Brushes.Firebrick;
                TravelSummary.ToolTip = TilingText.F("CapacityDetails", travel.AvailableTravelX, travel.AvailableTravelY);
                TravelSummary.Text += Environment.NewLine + TilingText.F("DeviceTotalField", travel.AvailableTravelX, travel.AvailableTravelY);
            }
            catch (ArgumentException)
            {
                TravelSummary.Text = AxisSettingsText.T("LimitsError");
                TravelSummary.Foreground = Brushes.Firebrick;
                TravelSummary.ToolTip = null;
            }
            // The corner text is replaced when stationary trial or first-tile-at-current is
            // checked. Tile column and row are shown one-based, so column 0 is shown as 1.
            // `First()` throws on an empty tile list, and the general catch below handles that.
            ReferenceSummary.Text = TilingText.F("CornerOnArtwork", CornerName((TileStartCorner)WorkpieceCorner.SelectedIndex), _plan.TableReferenceX, _plan.TableReferenceY);
            var firstTile = _plan.Tiles.First();
            if (StationaryTrial.IsChecked == true)
            {
                ReferenceSummary.Text = TilingText.F("StationaryTrialReference", firstTile.Column + 1, firstTile.Row + 1);
            }
            else if (FirstTileAtCurrent.IsChecked == true)
            {
                ReferenceSummary.Text = TilingText.F("FirstTileCurrentReference", firstTile.Column + 1, firstTile.Row + 1);
            }

            var softLimitsEnabled = _machine.XAxis.SoftLimitsEnabled || _machine.YAxis.SoftLimitsEnabled;
            // Reach advice is asked for only once aligned. The text appears only when soft limits
            // are on for at least one axis. The grey colour marks "no issue", Firebrick marks an
            // advice string.
            var firstReachIssue = _aligned ? MainWindow.TiledReachAdvice(_plan, _machine, true) : null;
            FirstTileSummary.Text = StationaryTrial.IsChecked == true
                ? TilingText.T("StationaryTrialNoMove")
                : _aligned && softLimitsEnabled
                    ? firstReachIssue ?? TilingText.T("ReachOk")
                    : "";
            FirstTileSummary.Foreground = firstReachIssue == null ? new SolidColorBrush(Color.FromRgb(101, 117, 139)) : Brushes.Firebrick;

            // A pending first-block request wins and is written to the machine selection.
            // Otherwise the tile matching the split's selected column and row is used. Failing
            // that, the old index is clamped to the last tile: index 7 with 4 tiles becomes 3.
            if (_selectFirstBlock)
            {
                _selectFirstBlock = false;
                _selectedTileIndex = firstTile.Index;
                _machine.Split.SelectedColumn = firstTile.Column;
                _machine.Split.SelectedRow = firstTile.Row;
            }
            else
            {
                _selectedTileIndex = _plan.Tiles.FirstOrDefault(t => t.Column == split.SelectedColumn && t.Row == split.SelectedRow)?.Index
                    ?? Math.Min(_selectedTileIndex, _plan.Tiles.Count - 1);
            }
            TilePreview.Update(_plan, _groups, _selectedTileIndex);
            PublishLayout(_selectedTileIndex);
            UpdateDockedTiles();
            UpdateTileChoice();
            PreviewButton.IsEnabled = groupsPresent;
            MarkButton.IsEnabled = DarkRunButton.IsEnabled = groupsPresent;
            // Only one travel issue is reported, in this order: limits unreadable, travel too
            // short, then datum outside limits (the last only once aligned). "X" is named whenever
            // X required exceeds X available, else "Y".
            if (travel == null)
            {
                issues.Add(AxisSettingsText.T("LimitsError"));
            }
            else if (!travel.HasSufficientTravel)
            {
                issues.Add(TilingText.F("GuideTravelShort", travel.RequiredTravelX > travel.AvailableTravelX ? "X" : "Y"));
            }
            else if (_aligned && !travel.FitsConfiguredLimits)
            {
                issues.Add(TilingText.T("DatumOutsideTravel"));
            }
            if (_gridAlignmentReplaced && groupsPresent && !actualArtwork && split.DivisionMode == TileDivisionMode.FieldSize)
            {
                issues.Add(TilingText.T("GridAlignmentCentered"));
            }
            if (_compensationSuspended)
            {
                issues.Add(TilingText.T("CompensationSuspended"));
            }
            // An empty list clears the status. Any issue turns it dark goldenrod even though the
            // plan is still usable.
            Status.Text = string.Join(Environment.NewLine, issues);
            Status.Foreground = issues.Count == 0 ? Brushes.DarkSlateGray : Brushes.DarkGoldenrod;
            UpdateWorkflowGuidance();
            return true;
        }
        catch (ArgumentException) when (_machine.Split.SelectedBlockOnly)
        {
            // A stored mode can become unavailable after the board or grouping
            // changes. Fall back to the complete plan rather than leaving setup blocked.
            _machine.Split.SelectedBlockOnly = false;
            // The stored selection is reset to the first column and row before the full-plan
            // retry.
            _machine.Split.SelectedColumn = _machine.Split.SelectedRow = 0;
            return RebuildPlan();
        }
        catch (Exception ex)
        {
            // Every plan-derived output is cleared, the buttons are disabled, and listeners
            // receive a null plan with index -1.
            _plan = null;
            TilePreview.Update(null, _groups, -1);
            PlanSummary.Text = FieldSummary.Text = RangeSummary.Text = ReferenceSummary.Text
                = FirstTileSummary.Text = TravelSummary.Text = DeviceAreaNotice.Text = "";
            TileChoice.ItemsSource = null;
            StartTileChoice.ItemsSource = null;
            PreviewButton.IsEnabled = DarkRunButton.IsEnabled = MarkButton.IsEnabled = false;
            _planChanged?.Invoke(null, -1, null);
            // A workpiece-bounds entry in `Exception.Data` selects the tiling-specific message;
            // all other failures use the generic operator formatter.
            Status.Text = ex.Data["Tiling.WorkpieceBounds"] is TiledMarkingBounds
                ? TiledMarkingErrorText.ForTiling(ex)
                : OperatorErrorText.Format(ex);
            Status.Foreground = Brushes.Firebrick;
            UpdateWorkflowGuidance();
            // When both artwork and workpiece bounds were attached, a layout-only preview over the
            // workpiece is drawn with the artwork outline. If that also throws
            // `ArgumentException`, the cleared preview stays.
            if (ex.Data["Tiling.ArtworkBounds"] is TiledMarkingBounds artwork
                && ex.Data["Tiling.WorkpieceBounds"] is TiledMarkingBounds work)
            {
                try
                {
                    var preview = TiledMarkingPlanner.CreateLayoutPlan(work.Width, work.Height, ReadSplit());
                    TilePreview.Update(preview, _groups, -1, artwork);
                }
                catch (ArgumentException) { }
            }
            return false;
        }
    }

 /// <summary>
 /// `JogStep` edits never schedule a replan. Operator edits to tile size force `FixedSize` mode and
 /// mark the size manual. Operator edits to margins mark margins manual. Writes inside
 /// `_applyingPolicy` do neither.
 /// </summary>
 private void InputChanged(object sender, TextChangedEventArgs e)
    {
        if (sender == JogStep) return;
        if (_initialized && !_applyingPolicy && (sender == TileWidth || sender == TileHeight))
        {
            _manualTileSize = true;
            _machine.Split.DivisionMode = TileDivisionMode.FixedSize;
            RefreshReferenceSizeChoice();
        }
        if (_initialized && !_applyingPolicy && (sender == MarginX || sender == MarginY)) _manualMargin = true;
        if (_initialized)
        {
            UpdateSplitSummary();
        }
        Changed();
    }

 /// <summary>
 /// Returns to lens-field division and clears both manual flags. Margins are rewritten only when
 /// `MarginIsDerived` allows it. The replan is left to the timer.
 /// </summary>
 private void RestoreAuto_Click(object sender, RoutedEventArgs e)
    {
        _machine.Split.DivisionMode = TileDivisionMode.FieldSize;
        _manualTileSize = false;
        _manualMargin = false;
        RefreshReferenceSizeChoice();
        _applyingPolicy = true;
        try
        {
            TileWidth.Text = N(_fieldSize);
            TileHeight.Text = N(_fieldSize);
        }
        finally { _applyingPolicy = false; }
        if (MarginIsDerived) WriteMargins(DerivedMargin());
        UpdateSplitSummary();
        Changed();
    }

 /// <summary>
 /// Ignores non-positive or unchanged sizes and changes while `_cancellation` is set. A manual tile
 /// size is kept; only automatic sizes and derived margins follow the new field.
 /// </summary>
 internal void UpdateFieldSize(double field)
    {
        if (field <= 0 || field == _fieldSize || _cancellation != null) return;
        _fieldSize = field;
        if (!_manualTileSize)
        {
            _applyingPolicy = true;
            try { TileWidth.Text = N(field); TileHeight.Text = N(field); }
            finally { _applyingPolicy = false; }
            if (MarginIsDerived) WriteMargins(DerivedMargin());
        }
        RetainDatumForReplan();
        UpdateSplitSummary();
        Changed();
    }

 /// <summary>
 /// Directions are re-resolved only for `MotionLayout` changes. Index 1 selects the head-start
 /// label, any other index the platform-start label.
 /// </summary>
 private void OptionChanged(object sender, RoutedEventArgs e)
    {
        if (sender == MotionLayout && _initialized)
        {
            (_directionX, _directionY) = _machine.ResolveTileDirections(MotionLayout.SelectedIndex == 1);
            UpdateStartCornerLabel();
        }
        Changed();
    }

 private void UpdateStartCornerLabel()
        => StartCornerLabel.Text = TilingText.T(MotionLayout.SelectedIndex == 1 ? "HeadStartPosition" : "PlatformStartPosition");

 /// <summary>
 /// This handler and `FirstTileAtCurrentChanged` keep the two modes mutually exclusive.
 /// `_changingReferenceMode` stops the other handler from reacting to the unchecking. The null
 /// checks let it run before the other control is assigned. `WorkpieceCorner` is enabled only when
 /// neither mode is checked.
 /// </summary>
 private void StationaryTrialChanged(object sender, RoutedEventArgs e)
    {
        if (_changingReferenceMode) return;
        if (StationaryTrial.IsChecked == true && FirstTileAtCurrent != null)
        {
            _changingReferenceMode = true;
            FirstTileAtCurrent.IsChecked = false;
            _changingReferenceMode = false;
        }
        if (WorkpieceCorner != null) WorkpieceCorner.IsEnabled = FirstTileAtCurrent?.IsChecked != true && StationaryTrial.IsChecked != true;
        if (!_initialized) return;
        // Stationary trial forces selected-block-only marking; checking first-tile-at-current
        // clears it in the matching handler.
        if (StationaryTrial.IsChecked == true) _machine.Split.SelectedBlockOnly = true;
        SuspendCompensationForReference();
        Changed();
    }

 private void FirstTileAtCurrentChanged(object sender, RoutedEventArgs e)
    {
        if (_changingReferenceMode) return;
        if (FirstTileAtCurrent.IsChecked == true && StationaryTrial != null)
        {
            _changingReferenceMode = true;
            StationaryTrial.IsChecked = false;
            _changingReferenceMode = false;
        }
        if (WorkpieceCorner != null) WorkpieceCorner.IsEnabled = FirstTileAtCurrent.IsChecked != true && StationaryTrial?.IsChecked != true;
        if (!_initialized) return;
        if (FirstTileAtCurrent.IsChecked == true) _machine.Split.SelectedBlockOnly = false;
        SuspendCompensationForReference();
        Changed();
    }

 /// <summary>
 /// Stationary trial disables compensation and remembers, by OR, that it had been on. Leaving it
 /// restores `CompensationEnabled` from whether a `Compensation` object exists, not from the
 /// earlier flag. If compensation was off before the trial but an object exists, it comes back on.
 /// </summary>
 private void SuspendCompensationForReference()
    {
        if (StationaryTrial.IsChecked == true)
        {
            _compensationSuspended |= _machine.Split.CompensationEnabled;
            _machine.Split.CompensationEnabled = false;
        }
        else if (_compensationSuspended)
        {
            _compensationSuspended = false;
            _machine.Split.CompensationEnabled = _machine.Split.Compensation != null;
        }
    }

 /// <summary>
 /// Same reset as `RestoreAuto_Click`, with the mode change inside the guard. The pending timer is
 /// stopped and the plan is rebuilt at once, so the result shows without the debounce delay.
 /// </summary>
 private void UseLensField_Click(object sender, RoutedEventArgs e)
    {
        _applyingPolicy = true;
        try
        {
            _machine.Split.DivisionMode = TileDivisionMode.FieldSize;
            TileWidth.Text = N(_fieldSize);
            TileHeight.Text = N(_fieldSize);
            _manualTileSize = false;
            _manualMargin = false;
            RefreshReferenceSizeChoice();
        }
        finally { _applyingPolicy = false; }
        if (MarginIsDerived) WriteMargins(DerivedMargin());
        Changed();
        _refresh.Stop();
        RebuildPlan();
    }

 /// <summary>
 /// Checking the box runs `FirstTileAtCurrentChanged` if the value changes, and that handler
 /// schedules a timed refresh. The direct `RebuildPlan` shows the result immediately.
 /// </summary>
 private void UseFirstTileMode_Click(object sender, RoutedEventArgs e)
    {
        FirstTileAtCurrent.IsChecked = true;
        RebuildPlan();
    }

 /// <summary>
 /// Jog arrows are enabled only with a jog handler outside hardware preview. "Auto" means no manual
 /// tile size and either lens-field division, or equal-count division without a fixed workpiece.
 /// The advanced position expander gets its default state once and is then left to the operator.
 /// </summary>
 private void UpdateGuidePresentation()
    {
        foreach (var button in new[] { TilingJogLeft, TilingJogRight, TilingJogUp, TilingJogDown, TilingJogUpLeft, TilingJogUpRight, TilingJogDownLeft, TilingJogDownRight })
            button.IsEnabled = _jog != null && !HardwarePreview;
        var autoMode = !_manualTileSize && (_machine.Split.DivisionMode == TileDivisionMode.FieldSize || (FixedWorkpiece.IsChecked != true && _machine.Split.DivisionMode == TileDivisionMode.EqualCount));
        SplitModeSummary.Text = TilingText.T(autoMode ? "GuideAutoSummary" : "GuideCustomSummary");
        UseLensFieldButton.Visibility = autoMode ? Visibility.Collapsed : Visibility.Visible;
        // Detailed tile geometry is useful, but its range/travel arithmetic is
        // not part of the first safety decision. Keep arrows and production
        // controls visually dominant.
        ArtworkSummary.Text = "";
        if (_dockTilePicker != null) _dockTilePicker.Visibility = Visibility.Collapsed;
        MarkSelectedOnly.IsChecked = _machine.Split.SelectedBlockOnly;
        ArrowsReverseX.IsChecked = _machine.JogReverseX;
        ArrowsReverseY.IsChecked = _machine.JogReverseY;
        PositionPrompt.Text = TilingText.T(HardwarePreview ? "LocateStartOfflineHint" : StationaryTrial.IsChecked == true ? "GuideSelectedCenter" : FirstTileAtCurrent.IsChecked == true ? "LocateStartHint" : "GuideCornerPosition");
        if (!_positionAdvanceDefaulted)
        {
            PositionAdvanced.IsExpanded = FirstTileAtCurrent.IsChecked != true;
            _positionAdvanceDefaulted = true;
        }
        // A negative preset means no return position, so the summary is blank.
        EndPositionSummary.Text = _machine.Positioning.WorkEndPreset < 0
            ? "" : TilingText.F("GuideReturnPreset", _machine.Positioning.WorkEndPreset);
        TilePreview.SimplePresentation = true;
    }

 /// <summary>
 /// Debounces replanning: each change restarts `_refresh`, so a burst of edits leads to one rebuild
 /// when it fires. Ignored before initialization and while `_cancellation` is set.
 /// </summary>
 private void Changed()
    {
        if (!_initialized || _cancellation != null) return;
        RetainDatumForReplan();
        _refresh.Stop();
        _refresh.Start();
    }

 /// <summary>
 /// The step index is clamped to 0–2. All three step panels and Save stay visible whichever step is
 /// current, and `UpdateNavigation` keeps the Previous and Next buttons collapsed.
 /// </summary>
 internal void ShowStep(int step)
    {
        _step = Math.Clamp(step, 0, 2);
        StageStep.Visibility = RunStep.Visibility = SplitStep.Visibility = Visibility.Visible;
        SaveButton.Visibility = Visibility.Visible;
        UpdateGuidePresentation();
        UpdateNavigation();
    }

 private void UpdateNavigation()
        => PreviousButton.Visibility = NextButton.Visibility = Visibility.Collapsed;

 /// <summary>
 /// Does not advance while `_cancellation` is set, at the last step, or when the plan cannot be
 /// built. Leaving step 1 unaligned with a position reader captures the datum first. A failure goes
 /// to `SetFailure` and leaves the step unchanged.
 /// </summary>
 internal async Task AdvanceAsync()
    {
        if (_cancellation != null || _step >= 2 || !RebuildPlan()) return;
        try
        {
            if (_step == 1 && !_aligned && _readPosition != null) await ReadCurrentPositionAsync(captureDatum: true);
            ShowStep(_step + 1);
        }
        catch (Exception ex) { SetFailure(ex); }
    }

 /// <summary>
 /// `async void` is required by the event signature; `AdvanceAsync` catches its own failures after
 /// the first check.
 /// </summary>
 private async void Next_Click(object sender, RoutedEventArgs e) => await AdvanceAsync();

 private void Previous_Click(object sender, RoutedEventArgs e) => ShowStep(Math.Max(0, _step - 1));

 /// <summary>
 /// A docked dialog closes through its host callback, otherwise through the window's own `Close`.
 /// </summary>
 private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_dockClose != null) _dockClose();
        else Close();
    }

 private void Save_Click(object sender, RoutedEventArgs e)
    {
        try { TrySaveSettings(TiledMarkingSettings.DefaultPath); }
        catch (Exception ex) { SetFailure(ex); }
    }

 /// <summary>
 /// Saves even when the plan fails. In that case the datum is retained and stored, and listeners
 /// get an artwork-free preview built from the saved settings. The status captured before saving is
 /// appended after "Saved" so the reason stays visible. Save exceptions propagate to the caller.
 /// </summary>
 internal bool TrySaveSettings(string path)
    {
        var complete = RebuildPlan();
        var summary = Status.Text;
        var settings = ReadSettings(false);
        if (!complete)
        {
            RetainDatumForReplan();
            settings.CapturedDatumPosition = _datumPosition;
        }
        settings.RuntimeFieldSizeExact = _fieldSize;
        settings.Save(path);
        if (!complete)
        {
            TELVIBEX.Core.Tiling.TiledMarkingPlan? preview = null;
            // An empty group array and a null split build a preview from the settings alone. An
            // `ArgumentException` leaves the preview null, and listeners still receive it.
            try { preview = TiledMarkingExtentPolicy.CreatePreviewPlan(Array.Empty<TELVIBEXPenGroup>(), settings, null); }
            catch (ArgumentException) { }
            _planChanged?.Invoke(preview, -1, settings);
        }
        Status.Text = TilingText.T("Saved")
            + (!complete && !string.IsNullOrWhiteSpace(summary) ? Environment.NewLine + summary : "");
        return true;
    }

 /// <summary>
 /// Reads and shows the current position without setting it as the datum.
 /// </summary>
 private async void ReadPosition_Click(object sender, RoutedEventArgs e)
        => await ReadCurrentPositionAsync(captureDatum: false);

 /// <summary>
 /// Reads the current position and captures it as the datum.
 /// </summary>
 private async void CaptureDatum_Click(object sender, RoutedEventArgs e)
        => await ReadCurrentPositionAsync(captureDatum: true);

}
}

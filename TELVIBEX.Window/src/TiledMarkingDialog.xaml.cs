/*
 * Runs the settings side of the tiled-marking dialog. It turns the dialog's text boxes and toggles
 * into split and machine settings, checks them, and publishes layout changes to a host callback.
 * It also keeps the captured table datum in step with the controls. Parsed input moves through
 * ReadSplit and ReadExtent into a clone of the shared _machine settings. SetAligned and
 * RetainDatumForReplan decide whether the datum survives an edit, and PrepareStartAsync captures
 * or returns to the datum before a run. Input and hardware errors end in SetFailure, which logs
 * them and shows them in the status line and the marking feedback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public
#nullable enable
partial class TiledMarkingDialog : Dialog, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    private static string SplitLayoutSignature(TiledMarkingConfig split, bool useArtworkBounds)
    {
        // This shape is what changes tile count and generated marking. Compensation, source provenance
        // and position memory do not, so they do not discard a just-completed pass or an expensive plan.
        TiledMarkingConfig output = TiledMarkingExtentPolicy.EffectiveSplit(new TiledMarkingSettings { UseArtworkBounds = useArtworkBounds }, split);
        // In EqualCount mode the tile size is unused and is zeroed; in the other modes the column
        // and row counts are unused and are set to 1. Two configs that differ only in an unused
        // field, such as TileWidthMm 80 versus 95 in EqualCount, therefore serialise to the same
        // string.
        if (output.DivisionMode == TileDivisionMode.EqualCount)
        {
            output.TileWidthMm = output.TileHeightMm = 0;
        }
        else
        {
            output.EqualColumns = output.EqualRows = 1;
        }
        if (output.TableOriginReference == TileTableOriginReference.FirstTile)
        {
            // This mode has no configured workpiece origin. Keep a computed current-position datum out of the
            // signature so moving equipment cannot needlessly regenerate the identical schedule.
            output.CompensationEnabled = false;
            output.Compensation = null;
        }
        // The JSON of the normalised copy is the signature, so any remaining field that differs
        // changes it.
        return JsonSerializer.Serialize(output);
    }

    private void PublishLayout(int index)
    {
        // Nothing is published while AdoptPreparedStart rebuilds the plan, so adopting a prepared
        // start does not send a new layout back to the host.
        if (_planChanged == null || _adoptingPreparedStart)
        {
            return;
        }
        // Builds the same settings as ReadSettings, but without quick-travel validation, tile
        // clamping or axis validation. A parse failure in ReadSplit or ReadExtent still throws out
        // of this method.
        var settings = _machine.Clone();
        settings.Split = ReadSplit();
        ReadExtent(settings);
        settings.ManualTileSize = _manualTileSize;
        settings.UseLensFieldByDefault = !_manualTileSize;
        settings.GantryMovesHead = MotionLayout.SelectedIndex == 1;
        settings.CapturedDatumPosition = _datumPosition;
        settings.CapturedDatumDeviceId = _datumDeviceId;
        settings.RuntimeFieldSizeExact = _fieldSize;
        _planChanged(_plan, index, settings);
    }

    private TiledMarkingSettings? EditAxisSettings(TiledMarkingSettings draft)
    {
        // The jog delegate is wrapped only when _jog exists, and the same holds for the lens
        // editor. The setup dialog then shows no jog or lens action when the host supplied none.
        var dialog = new TiledDeviceSetupDialog(draft, _readPosition!, _jog == null ? null : async (settings, dx, dy, ct) => await _jog(settings, dx, dy, ct), _fieldSize, _editLens == null ? null : owner =>
        {
            double measured = _editLens(owner);
            // A remeasured lens field that differs from the current one replaces _fieldSize. In
            // automatic tile-size mode it also rewrites both tile boxes, and the datum is then
            // re-evaluated for a replan.
            if (measured != _fieldSize)
            {
                _fieldSize = measured;
                if (!_manualTileSize)
                {
                    TileWidth.Text = TileHeight.Text = N(measured);
                    _manualTileSize = false;
                }
                RetainDatumForReplan();
            }
            return measured;
        }) { Owner = DialogOwner };
        // ShowDialog returns false or null when the dialog is dismissed, and both count as a
        // cancel with nothing saved.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        _axisSetupPauseCompensation = dialog.PauseTileCompensationRequested;
        // Persist at the closed boundary; an unsaved draft leaves the durable XY file untouched.
        dialog.EditedSettings.Save(TiledMarkingSettings.DefaultPath);
        return dialog.EditedSettings;
    }

    private void AxisSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation != null)
        {
            return;
        }
        try
        {
            var draft = _machine.Clone();
            draft.Split.TableDirectionX = _directionX;
            draft.Split.TableDirectionY = _directionY;
            draft.GantryMovesHead = MotionLayout.SelectedIndex == 1;
            if (DockedContent != null && !_standaloneLayout)
            {
                ShowDockedAxisSettings(draft);
                return;
            }
            // The draft is serialised before editing so that an accepted but unchanged result can
            // be detected. That case returns without applying anything and without a rebuild.
            string before = JsonSerializer.Serialize(draft);
            // Reset before each session, so a pause request from an earlier setup cannot leak into
            // this apply.
            _axisSetupPauseCompensation = false;
            var edited = _editAxisSettings!(draft);
            // A cancelled edit still rebuilds the plan, because the docked panel or the setup
            // dialog may have remeasured the lens field.
            if (edited == null)
            {
                RebuildPlan();
                return;
            }
            if (JsonSerializer.Serialize(edited) == before)
            {
                return;
            }
            ApplyUpdatedMachineSettings(edited, _axisSetupPauseCompensation);
            // New axis settings make the last position and encoder readback meaningless, so both
            // readouts return to their not-read text.
            CurrentPosition.Text = TilingText.T("PositionNotRead");
            EncoderReadout.Text = TilingText.T("Encoders") + " · " + TilingText.T("NotRead");
            UpdateAxisConfigurationSummary();
            RebuildPlan();
        }
        catch (Exception error) { SetFailure(error); }
    }

    private void UpdateAxisConfigurationSummary(bool syncQuickTravel = true)
    {
        // Dock docs hydrate the same in-memory machine before this surface may rebuild. Read that object
        // directly; only an explicit setup save re-reads the durable XY file.
        if (syncQuickTravel)
        {
            SyncQuickTravel();
        }
        DeviceSetupSummary.Text = TilingText.F("DeviceSlideSummary", _machine.XReference.TravelMm, _machine.YReference.TravelMm);
        // Only ArgumentException from the axis validators turns the summary into the red
        // configuration-required message. Other exception types propagate to the caller.
        try
        {
            _machine.XAxis.Validate();
            _machine.YAxis.Validate();
            if (_machine.RequireEncoderFeedback) { _machine.XAxis.ValidateEncoderFeedback(); _machine.YAxis.ValidateEncoderFeedback(); }
            // Spans come from each axis paired with its reference, which is a different source
            // from the travel figures in the device summary above.
            double xSpan = MechanicalXYTravelAssessment.Span(_machine.XAxis, _machine.XReference), ySpan = MechanicalXYTravelAssessment.Span(_machine.YAxis, _machine.YReference);
            AxisConfigurationSummary.Text = AxisSettingsText.F("XYConfigurationSummary", xSpan, ySpan, _machine.XAxis.SpeedMmPerSecond, _machine.YAxis.SpeedMmPerSecond);
            AxisConfigurationSummary.Foreground = Brushes.DarkSlateGray;
        }
        catch (ArgumentException)
        {
            AxisConfigurationSummary.Text = AxisSettingsText.T("ConfigurationRequired");
            AxisConfigurationSummary.Foreground = Brushes.Firebrick;
        }
    }

    internal void UpdateEvidencePath(string? path)
    {
        // Calls from a non-UI thread re-post themselves through BeginInvoke and return at once, so
        // the controls are only touched on the dispatcher thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateEvidencePath(path)));
            return;
        }
        _evidencePath = path;
        EvidenceButton.ToolTip = path;
        EvidenceButton.Visibility = string.IsNullOrWhiteSpace(path) ? Visibility.Collapsed : Visibility.Visible;
    }
    private void Evidence_Click(object sender, RoutedEventArgs e)
    {
        // The path is checked again at click time, so a file deleted after the button appeared
        // does nothing.
        if (string.IsNullOrWhiteSpace(_evidencePath) || !File.Exists(_evidencePath))
        {
            return;
        }
        var info = new ProcessStartInfo("notepad.exe") { UseShellExecute = false };
        // ArgumentList passes the path as one argument, so spaces in the path do not split it.
        info.ArgumentList.Add(_evidencePath);
        Process.Start(info);
    }

    private void ForceFirstBlockMode()
    {
        // First block is a trial compensation mode, not a reference. It marks/lifts only one block and lets
        // the operator adjust beside the workpiece before returning to a chosen reference.
        StationaryTrial.IsChecked = false;
        FirstTileAtCurrent.IsChecked = true;
        WorkpieceCorner.SelectedIndex = 2;
        _selectFirstBlock = true;
    }

    private void SetFailure(Exception error)
    {
        // The log entry carries the current run id and the last tile run, so a failure can be
        // matched to the step it came from.
        HardwareRuntimeLog.Write("UI.Tiling.Failed", error.Message, new Dictionary<string, object?> { ["runId"] = _runId, ["tile"] = _lastRunTile }, error);
        // A hardware error may carry an evidence file path in its Data dictionary, and that path
        // is exposed through the evidence button.
        if (error.Data["CC3D.XY.EvidencePath"] is string path)
        {
            UpdateEvidencePath(path);
        }
        Status.Text = TiledMarkingErrorText.ForTiling(error);
        Status.Foreground = Brushes.Firebrick;
        Status.ToolTip = Status.Text;
        MarkingOperationFeedback.Publish(Status.Text, true);
    }

    /// <summary>
    /// The "R" round-trip format in the current culture lets ParseNumber read the text back to the
    /// same double. For example, 0.1 shows as "0,1" under a comma-decimal culture and parses back
    /// to 0.1.
    /// </summary>
    private static string N(double value) => value.ToString("R", CultureInfo.CurrentCulture);
    /// <summary>
    /// Any corner not listed, including an out-of-range enum value, falls back to the BottomLeft
    /// label.
    /// </summary>
    private static string CornerName(TileStartCorner corner) => TilingText.T(corner switch
    {
        TileStartCorner.BottomRight => "BottomRight",
        TileStartCorner.TopLeft => "TopLeft",
        TileStartCorner.TopRight => "TopRight",
        _ => "BottomLeft"
    });

    private void Fill(TiledMarkingSettings s)
    {
        // Tile size counts as manual only when it was saved as manual and the lens-field default
        // is off. Otherwise both tile boxes show the measured field size.
        _manualTileSize = s.ManualTileSize && !s.UseLensFieldByDefault;
        _manualMargin = s.Split.ManualMargin;
        TileWidth.Text = N(_manualTileSize ? s.Split.TileWidthMm : _fieldSize);
        TileHeight.Text = N(_manualTileSize ? s.Split.TileHeightMm : _fieldSize);
        // A non-positive saved workpiece size is shown as an empty box, which ReadOptional later
        // reads back as 0.
        WorkpieceWidth.Text = s.WorkpieceWidthMm > 0 ? N(s.WorkpieceWidthMm) : "";
        WorkpieceHeight.Text = s.WorkpieceHeightMm > 0 ? N(s.WorkpieceHeightMm) : "";
        FixedWorkpiece.IsChecked = !s.UseArtworkBounds;
        _machine.Split.SelectedBlockOnly = false;
        ForceFirstBlockMode();
        SuspendCompensationForReference();
        _gridAlignmentReplaced = s.Split.GridAlignment != TileGridAlignment.ArtworkMinimum;
        _directionX = s.Split.TableDirectionX;
        _directionY = s.Split.TableDirectionY;
        // A null MovesHead maps to index 1, the same as true. Only an explicit false selects the
        // other motion layout.
        MotionLayout.SelectedIndex = s.MovesHead != false ? 1 : 0;
        if (MarginIsDerived)
        {
            WriteMargins(DerivedMargin());
        }
        else
        {
            MarginX.Text = N(s.Split.OverlapX);
            MarginY.Text = N(s.Split.OverlapY);
        }
        StartCorner.SelectedIndex = (int)s.Split.GetPlatformStartCorner();
        Snake.IsChecked = s.Split.SnakeOrder;
        UpdateStartCornerLabel();
        _originX = s.Split.TableOriginX; _originY = s.Split.TableOriginY;
        // A saved datum is kept only if its capture is consistent and the reference mode the
        // controls now produce matches the stored one. It must also pass
        // TiledMarkingDatum.Validate; an InvalidOperationException from that check drops the
        // datum.
        bool originConsistent = TiledMarkingDatum.HasConsistentCapture(s) && ReadSplit().TableOriginReference == s.Split.TableOriginReference;
        if (originConsistent)
        {
            try { TiledMarkingDatum.Validate(s, s.CapturedDatumPosition!.Value); }
            catch (InvalidOperationException) { originConsistent = false; }
        }
        _datumPosition = originConsistent ? s.CapturedDatumPosition : null;
        _datumDeviceId = originConsistent ? s.CapturedDatumDeviceId : null;
        UpdateSplitSummary();
        SetAligned(originConsistent);
    }

    /// <summary>
    /// Margins are derived only with automatic tile size, automatic margin and a known positive
    /// field size.
    /// </summary>
    private bool MarginIsDerived => !_manualTileSize && !_manualMargin && _fieldSize > 0;

    private double DerivedMargin()
    {
        return TiledSplitPolicy.MarginMm(_fieldSize);
    }

    private void WriteMargins(double margin)
    {
        // The flag is raised only for the text write and cleared in finally, even if the write
        // throws.
        _applyingPolicy = true;
        try { MarginX.Text = MarginY.Text = N(margin); }
        finally { _applyingPolicy = false; }
    }

    private void UpdateSplitSummary()
    {
        bool customized = _manualTileSize || _manualMargin;
        bool fitted = _manualTileSize || _machine.Split.DivisionMode != TileDivisionMode.FieldSize;
        // The restore button appears only for a manual margin while tile size stays automatic and
        // the division mode is FieldSize. Any manual tile size or other division mode counts as
        // fitted and hides it.
        RestoreAutoButton.Visibility = customized && !fitted ? Visibility.Visible : Visibility.Collapsed;
        bool equal = FixedWorkpiece.IsChecked == true && _machine.Split.DivisionMode == TileDivisionMode.EqualCount;
        string mode = equal ? "EqualTileSizeSummary" : _manualTileSize ? "CustomTileSizeSummary" : "AutomaticTileSizeSummary";
        try
        {
            // The built plan's tile size takes precedence over the boxes. If there is no plan and
            // a box does not parse, the summary falls back to the mode label without numbers.
            double previewWidth = _plan?.TileWidthMm ?? Read(TileWidth, "Width");
            double previewHeight = _plan?.TileHeightMm ?? Read(TileHeight, "Height");
            SplitAutoSummary.Text = TilingText.F(mode, previewWidth, previewHeight);
        }
        catch (ArgumentException) { SplitAutoSummary.Text = TilingText.T(equal ? "EqualCount" : _manualTileSize ? "CustomTileSize" : "AutomaticTileSize"); }
        SplitAutoSummary.ToolTip = TilingText.T("MarginX") + ": " + MarginX.Text + Environment.NewLine + TilingText.T("MarginY") + ": " + MarginY.Text;
    }

    private void SetAligned(bool value)
    {
        _aligned = value;
        // Losing alignment clears the captured datum. After initialisation it also sends the host
        // a null plan with index -1.
        if (!value)
        {
            _datumPosition = null;
            _datumDeviceId = null;
            if (_initialized)
            {
                _planChanged?.Invoke(null, -1, null);
            }
        }
        DatumReadout.Text = TilingText.T(value ? "OriginSet" : "OriginNotSet");
        DatumReadout.ToolTip = value ? TilingText.F("DatumSaved", _originX, _originY) : null;
        DatumBadge.Background = new SolidColorBrush(value ? Color.FromRgb(230, 244, 234) : Color.FromRgb(255, 244, 224));
        DatumReadout.Foreground = new SolidColorBrush(value ? Color.FromRgb(30, 123, 58) : Color.FromRgb(154, 91, 0));
        UpdateWorkflowGuidance();
        if (_initialized) UpdateNavigation();
    }

    private void RetainDatumForReplan()
    {
        // Alignment survives only if a datum is still held. The host is told to drop its plan in
        // either case once the dialog is initialised.
        SetAligned(_datumPosition.HasValue);
        if (_initialized)
        {
            _planChanged?.Invoke(null, -1, null);
        }
    }

    /// <summary>Lets the sole Start commit make the visible plan identical to the hardware-swept one.</summary>
    internal void AdoptPreparedStart(TiledMarkingSettings settings)
    {
        // Ignored while an operation runs or when the prepared settings carry no captured datum,
        // so an active run's state is never replaced.
        if (HasActiveOperation || settings.CapturedDatumPosition is not { } datum)
        {
            return;
        }
        _originX = settings.Split.TableOriginX;
        _originY = settings.Split.TableOriginY;
        _datumPosition = datum;
        _datumDeviceId = settings.CapturedDatumDeviceId;
        SetAligned(true);
        _adoptingPreparedStart = true;
        // The flag is cleared in finally, so a throwing rebuild cannot leave PublishLayout
        // suppressed.
        try { RebuildPlan(); } finally { _adoptingPreparedStart = false; }
    }

    private async Task<bool> PrepareStartAsync(bool validateRun = true, bool preview = true)
    {
        if (_readPosition == null) return false;
        var settings = ReadSettings();
        // started marks that SetBusy(true) was reached, so finally only clears the busy state it
        // actually set.
        bool started = false;
        try
        {
            SetBusy(true);
            started = true;
            // current is filled by the position-read callbacks below and then replaced by the
            // position reached after the return move.
            CC3DXYPosition current = default;
            if (validateRun)
            {
                // PreviewMarkingToMark keeps its real gate on Export/Start. After preview generation, attaching
                // this block would force an unnecessary preflight and can show a stale, unclear reason for a
                // perfectly previewable job.
                await MainWindow.PrepareTiledPlanForStartAsync(
                    preview ? _groups : LayerOutputPolicy.FilterGroups(_groups), settings, _fieldSize, async _ =>
                    {
                        current = await _readPosition(settings, _cancellation!.Token);
                        return current;
                    }, _cancellation!.Token, preview ? null : _plan);
                // The mode-specific readback above is the first edge. The actual frame/block return is issued
                // here after preflight and while the operator still owns the idle controls.
                CC3DXYPosition actual = await TiledMarkingDatum.ReturnForStartAsync(settings, current,
                    (x, y, ct) => _jog!(settings, x, y, ct), _cancellation!.Token);
                current = actual;
                UpdateHardwarePosition(current);
            }
            else
            {
                // Without run validation, the datum is only captured and the output plan is built
                // with the exact field size. No return move is made.
                await TiledMarkingDatum.CaptureForStartAsync(settings, async _ =>
                {
                    current = await _readPosition(settings, _cancellation!.Token);
                    return current;
                }, _cancellation!.Token);
                settings.RuntimeFieldSizeExact = _fieldSize;
                MainWindow.CreateTiledOutputPlan(_groups, settings, _fieldSize, false);
            }
            // Origin and datum are read back from the settings object after the calls above, so
            // they hold whatever those steps wrote into it.
            _originX = settings.Split.TableOriginX;
            _originY = settings.Split.TableOriginY;
            _datumPosition = settings.CapturedDatumPosition;
            _datumDeviceId = settings.CapturedDatumDeviceId;
            SetAligned(true);
            return true;
        }
        catch (OperationCanceledException) { Status.Text = TilingText.T("Stopped"); return false; }
        catch (Exception error) { SetFailure(error); return false; }
        finally { if (started) SetBusy(false); }
    }

    internal static double ParseNumber(string text, string label)
    {
        // The current culture is tried first, then the invariant culture. Under a comma-decimal
        // culture "1.5" fails the first parse, because Float does not allow group separators, and
        // then reads as 1.5 invariantly. NaN and infinities are rejected by either path.
        if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
             !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ||
            !double.IsFinite(value))
        {
            throw new ArgumentException(TilingText.F("InputError", label));
        }
        return value;
    }

    private static double Read(TextBox input, string key) => ParseNumber(input.Text, TilingText.T(key));

    private TiledMarkingConfig ReadSplit()
    {
        // Starts from a clone of the machine split, so any field not overwritten here keeps its
        // machine value.
        var current = _machine.Split.Clone();
        current.TileWidthMm = Read(TileWidth, "Width");
        current.TileHeightMm = Read(TileHeight, "Height");
        current.OverlapX = Read(MarginX, "MarginX");
        current.OverlapY = Read(MarginY, "MarginY");
        current.SnakeOrder = Snake.IsChecked == true;
        current.TableOriginX = _originX;
        current.TableOriginY = _originY;
        current.TableDirectionX = _machine.ResolveTileDirections(MotionLayout.SelectedIndex == 1).DirectionX;
        current.TableDirectionY = _machine.ResolveTileDirections(MotionLayout.SelectedIndex == 1).DirectionY;
        // Always progress away from the mechanical home switches; separate hidden reference-side fields
        // must not turn one blank field (or a later edit) into a direction-only home-corner calculation.
        current.StartCorner = TileStartCorner.TopLeft;
        // The platform reference, travel, encoder polarity and compensation profile remain part of this
        // dedicated tiling machine; standard-marker geometry labels are ignored on read.
        current.GridAlignment = TileGridAlignment.ArtworkMinimum;
        // Precedence: a stationary trial gives SelectedTileCenter, else first tile at current
        // gives FirstTile, else ArtworkCorner.
        current.TableOriginReference = StationaryTrial.IsChecked == true ? TileTableOriginReference.SelectedTileCenter : FirstTileAtCurrent.IsChecked == true ? TileTableOriginReference.FirstTile : TileTableOriginReference.ArtworkCorner;
        if (StationaryTrial.IsChecked == true)
        {
            // Only the stationary trial forces single-block output. Otherwise SelectedBlockOnly
            // keeps the value cloned from the machine split.
            current.SelectedBlockOnly = true;
        }
        current.WorkpieceCorner = TileStartCorner.TopLeft;
        // Preserve a deliberate mm decimal, but let a 9 mm square still auto-split with a 1 mm overlap.
        current.ManualMargin = _manualMargin;
        ReadReferenceSplitOptions(current);
        return current;
    }

    private TiledMarkingSettings ReadMotionSettings()
    {
        // Validation runs on the snapshot, so a failing axis throws ArgumentException before any
        // motion settings are returned.
        var settings = MechanicalXYControlDialog.Snapshot(_machine);
        settings.XAxis.Validate();
        settings.YAxis.Validate();
        if (settings.RequireEncoderFeedback)
        {
            settings.XAxis.ValidateEncoderFeedback();
            settings.YAxis.ValidateEncoderFeedback();
        }
        return settings;
    }

    private TiledMarkingSettings ReadSettings(bool requirePlan = true)
    {
        // Quick-travel input is checked before any other field, so its error is reported first.
        ValidateQuickTravel();
        var settings = _machine.Clone();
        settings.Split = ReadSplit();
        ReadExtent(settings);
        settings.GantryMovesHead = MotionLayout.SelectedIndex == 1;
        settings.ManualTileSize = _manualTileSize;
        settings.UseLensFieldByDefault = !_manualTileSize;
        settings.CapturedDatumPosition = _datumPosition;
        settings.CapturedDatumDeviceId = _datumDeviceId;
        settings.RuntimeFieldSizeExact = _fieldSize;
        // Clamping happens before Split.Validate, so an oversize tile is reduced rather than
        // rejected. With a 110 mm field, a 150 mm tile becomes 110 mm.
        ClampTilesToField(settings.Split);
        settings.Split.Validate(); settings.XAxis.Validate(); settings.YAxis.Validate();
        // Negative sizes are rejected only for a fixed workpiece. Zero, which is what a blank box
        // gives, passes.
        if (!settings.UseArtworkBounds && (settings.WorkpieceWidthMm < 0 || settings.WorkpieceHeightMm < 0))
        {
            throw new ArgumentException(TilingText.T("WorkpieceNegative"));
        }
        if (settings.RequireEncoderFeedback)
        {
            settings.XAxis.ValidateEncoderFeedback();
            settings.YAxis.ValidateEncoderFeedback();
        }
        return settings;
    }

    private MechanicalXYTravelAssessment Travel() => new(_plan, _machine);

    private void ClampTilesToField(TiledMarkingConfig split)
    {
        // With no measured field, at 0 or below, tile sizes are left as typed.
        if (_fieldSize <= 0) return;
        split.TileWidthMm = Math.Min(split.TileWidthMm, _fieldSize);
        split.TileHeightMm = Math.Min(split.TileHeightMm, _fieldSize);
    }

    private static double ReadOptional(TextBox input, string key)
    {
        return string.IsNullOrWhiteSpace(input.Text) ? 0 : Read(input, key);
    }

    private void ReadExtent(TiledMarkingSettings settings)
    {
        // In artwork-bounds mode the workpiece sizes are not read and keep the values from the
        // cloned settings.
        settings.UseArtworkBounds = FixedWorkpiece.IsChecked != true;
        if (settings.UseArtworkBounds)
        {
            return;
        }
        settings.WorkpieceWidthMm = ReadOptional(WorkpieceWidth, "WorkpieceWidth");
        settings.WorkpieceHeightMm = ReadOptional(WorkpieceHeight, "WorkpieceHeight");
    }

    private void WorkpieceModeChanged(object sender, RoutedEventArgs e)
    {
        // The null check lets the handler run before the editor field has been assigned.
        if (WorkpieceSizeEditor != null)
        {
            WorkpieceSizeEditor.Visibility = FixedWorkpiece.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        Changed();
    }

    private static double WorkpieceOrPlan(TextBox input, double fallback)
    {
        try
        {
            double value = ParseNumber(input.Text, input.Name);
            // A non-positive or unparsable box falls back to the plan value. The label passed here
            // is only the control name, because the exception is caught right away.
            return value > 0 ? value : fallback;
        }
        catch (ArgumentException) { return fallback; }
    }

    internal static void ValidateWorkpiece(TiledMarkingPlan? plan, double width, double height)
    {
        // The plan bounds must lie inside 0..width and 0..height, with the edges included. For a
        // 300 mm wide workpiece, MaxX 300 passes and MaxX 300.5 throws. A missing plan or a
        // non-finite or non-positive size also throws.
        if (plan == null || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 ||
            plan.Bounds.MinX < 0 || plan.Bounds.MinY < 0 || plan.Bounds.MaxX > width || plan.Bounds.MaxY > height)
        {
            throw new ArgumentException("整图超出平台有效范围，或平台宽高未正确填写。请核对导入图形的毫米尺寸。");
        }
    }
}
#nullable restore

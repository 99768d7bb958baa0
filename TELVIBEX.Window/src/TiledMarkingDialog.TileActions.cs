using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class TiledMarkingDialog
{
    internal async Task ReadCurrentPositionAsync(bool captureDatum)
    {
        if (HardwarePreview) {
            Status.Text = TilingText.T("LocateStartOfflineHint");
            return;
        }

        if (HasActiveOperation || _readPosition is null) return;
        // The plan must rebuild before a datum capture; if it fails, the hardware is never read.
        if (captureDatum && !RebuildPlan()) return;
        try {
            // A new drag can deliberately use a different board.  Never retain the previous
            // board's counts and board identity under an already updated drag IDs field.
            EncoderReadout.Text = TilingText.T("Encoders") + " — " + TilingText.T("NotRead");
            CurrentPosition.Text = TilingText.T("PositionNotRead");
            SetBusy(true);
            // The device ID is taken right after the first read so it can be compared with the ID
            // reported by the confirming read.
            CC3DXYPosition position = await _readPosition(_machine, _cancellation!.Token);
            string? readDeviceId = _machine.LastReadDeviceId;
            UpdateHardwarePosition(position);
            if (captureDatum) {
                // The delay lets an axis that is still settling show different counts or a
                // non-zero motor status on the second read, so a moving table is never captured as
                // the datum.
                await Task.Delay(100, _cancellation.Token);
                CC3DXYPosition feedback = await _readPosition(_machine, _cancellation.Token);
                // Both reads must come from the same board; the device ID is compared
                // case-insensitively, and a mismatch fails before any datum field is written.
                if (!string.Equals(readDeviceId, _machine.LastReadDeviceId,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(TilingText.T("BoardError"));
                UpdateHardwarePosition(feedback);
                // The two encoders' status bits are the complete QC2100 axis-idle signal.
                // A shared XO output is already busy if either axis is still moving, so it must
                // never be used as an additional gate.
                if (feedback.MotorStatus != 0 || position.MotorStatus != 0
                    || position.XPulses != feedback.XPulses
                    || position.YPulses != feedback.YPulses
                    || !TiledMarkingDatum.FeedbackMatches(_machine, position, feedback))
                    throw new InvalidOperationException(TilingText.T("DatumMoving"));
                // The calibration scale is mandatory after the first datum capture.  Never
                // silently interpret encoder counts as zero millimetres: that would turn the
                // "current point is 0,0" datum into a hidden, stale-scale datum.
                if (!double.IsFinite(_machine.XAxis.PulsesPerMm) ||
                    _machine.XAxis.PulsesPerMm <= 0 ||
                    !double.IsFinite(_machine.YAxis.PulsesPerMm) ||
                    _machine.YAxis.PulsesPerMm <= 0)
                    throw new InvalidOperationException(TilingText.T("DatumScaleRequired"));
                // The datum comes from the second read. The checks above guarantee it has the same
                // counts as the first.
                double datumX = _machine.XAxis.ToMillimeters(feedback.XPulses);
                double datumY = _machine.YAxis.ToMillimeters(feedback.YPulses);
                if (!double.IsFinite(datumX) || !double.IsFinite(datumY))
                    throw new InvalidOperationException(TilingText.T("DatumScaleRequired"));
                // Origin, datum position and device ID are assigned together and only after every
                // check has passed, so a throw above leaves the previous datum untouched.
                _originX = datumX;
                _originY = datumY;
                _datumPosition = feedback;
                _datumDeviceId = _machine.LastReadDeviceId;
                SetAligned(true);
            }

            Status.Text = TilingText.T(captureDatum ? "DatumCaptured" : "CountsRead");
        } catch (OperationCanceledException) {
            // After a cancel or failure, the aligned state reflects only whether an earlier datum
            // still exists.
            SetAligned(_datumPosition is not null);
            Status.Text = TilingText.T("Stopped");
        } catch (Exception error) {
            SetAligned(_datumPosition is not null);
            SetFailure(error);
        } finally { SetBusy(false); }

        // The datum has been captured. The subsequent plan refresh is only a recalculation of
        // the already captured absolute zero; never present it as another hardware read.
        if (captureDatum && _aligned) {
            // RebuildPlan may rewrite Status. The capture message is restored only if the replan
            // left it empty, so a plan error still shows.
            string captured = Status.Text;
            RebuildPlan();
            if (string.IsNullOrEmpty(Status.Text)) Status.Text = captured;
        }
    }

    private async void Jog_Click(object sender, RoutedEventArgs e)
    {
        if (_jog is null || _readPosition is null || HasActiveOperation || _plan is null) return;
        if (!await PrepareStartAsync(false, true) || !RebuildPlan()) return;
        var tile = _plan!.Tiles[Math.Clamp(_selectedTileIndex, 0, _plan.Tiles.Count - 1)];
        bool started = false;
        try {
            var settings = ReadSettings(true);
            // started is set only after SetBusy, so the finally block never clears a busy state
            // this call did not set.
            SetBusy(true); started = true;
            var position = await _readPosition(settings, _cancellation!.Token);
            // The board check applies only once a datum has been captured. Without one, any board
            // is accepted.
            if (_datumDeviceId is not null
                && !string.Equals(_datumDeviceId, settings.LastReadDeviceId,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(TilingText.T("BoardError"));
            // Jog moves are relative. The delta is the tile's table position minus the current
            // position in millimetres; with TableX 250 and the head at 100, the move is +150, or
            // -150 when JogReverseX is set.
            double signedDeltaX = tile.TableX -
                settings.XAxis.ToMillimeters(position.XPulses);
            double signedDeltaY = tile.TableY -
                settings.YAxis.ToMillimeters(position.YPulses);
            var feedback = await _jog(settings,
                settings.JogReverseX ? -signedDeltaX : signedDeltaX,
                settings.JogReverseY ? -signedDeltaY : signedDeltaY, _cancellation.Token);
            UpdateHardwarePosition(feedback);
            Status.Text = TilingText.F("AtTile", tile.Index + 1);
        } catch (OperationCanceledException) {
            Status.Text = TilingText.T("Stopped");
        } catch (Exception error) { SetFailure(error); } finally {
            if (started) SetBusy(false);
        }
    }

    private void UpdateTileChoice()
    {
        if (_plan is null) return;
        // This flag suppresses both selection-changed handlers while ItemsSource and SelectedIndex
        // are reassigned. The finally block clears it even if formatting throws.
        _updatingTileChoice = true;
        try {
            TileChoice.ItemsSource = _plan.Tiles
                .Select(t => TilingText.F("TileChoiceItem", t.Index + 1, t.Column + 1, t.Row + 1))
                .ToArray();
            // The clamp keeps a stale selected index inside the new tile list. Labels are 1-based,
            // while indexes stay 0-based.
            TileChoice.SelectedIndex = Math.Clamp(_selectedTileIndex, 0, _plan.Tiles.Count - 1);
            int number = TileChoice.SelectedIndex + 1;
            StartTileChoice.ItemsSource = _plan.Tiles
                .Select(t => TilingText.F("StartTileChoiceItem", t.Index + 1, t.Column + 1, t.Row + 1))
                .ToArray();
            // The start choice resets to the first entry on every refresh; selecting the
            // first-block datum makes the changed handler return early.
            StartTileChoice.SelectedIndex = 0;
            RedLightTileButton.Content = TilingText.F("RedLightAligned", number);
            RedLightStartButton.Content = TilingText.T("RedLightStartTile");
            CaptureDatumButton.Content = TilingText.T("CaptureDatum");
            PositionPrompt.Text = TilingText.T(HardwarePreview
                ? "LocateStartOfflineHint" : "LocateStartHint");
        } finally { _updatingTileChoice = false; }
    }

    /// <summary>Start-block selection changes the table origin before any hardware button can
    /// act. A datum read against the old origin cannot silently continue under the new choice.</summary>
    private void StartTileChoice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Changes are ignored during list refresh, before initialization, while an operation runs,
        // with invalid artwork, or for an out-of-range index.
        if (_updatingTileChoice || !_initialized || HasActiveOperation || _sourceInvalid ||
            _plan is null || StartTileChoice.SelectedIndex < 0 ||
            StartTileChoice.SelectedIndex >= _plan.Tiles.Count) return;
        var requested = _plan.Tiles[StartTileChoice.SelectedIndex];
        if (requested.Index == 0) return; // already start on the native first-block datum
        _machine.Split.StartColumn = requested.Column;
        _machine.Split.StartRow = requested.Row;
        // The selected table block is always a real block; block-only is a marking policy,
        // not vacant-table navigation. MapTileToSource already uses StartRow/StartColumn for
        // that choice, so do not synthesize visible-tile ordinals here.
        _machine.Split.SelectedColumn = requested.Column;
        _machine.Split.SelectedRow = requested.Row;
        // Within a wide table, jump to the chosen block's left edge before marking. The
        // vertical start never offsets horizontal zero, so detecting the start does not also
        // shift movement to a mid-row point.
        _selectFirstBlock = true;
        _refresh.Stop();  // an earlier context's delayed preview must not re-plan/repaint over a newly chosen origin
        RetainDatumForReplan();
        RebuildPlan();
    }

    private void TileChoice_Changed(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_updatingTileChoice && TileChoice.SelectedIndex >= 0)
            SelectTile(TileChoice.SelectedIndex);
    }

    private void PrevTile_Click(object sender, RoutedEventArgs e) =>
        SelectTile(Math.Max(0, _selectedTileIndex - 1));

    /// <summary>
    /// With no plan, the upper limit is 0, so the index stays at the first tile.
    /// </summary>
    private void NextTile_Click(object sender, RoutedEventArgs e) =>
        SelectTile(Math.Min((_plan?.Tiles.Count ?? 1) - 1, _selectedTileIndex + 1));

    private void MarkSelectedOnly_Click(object sender, RoutedEventArgs e)
    {
        _machine.Split.SelectedBlockOnly = MarkSelectedOnly.IsChecked == true;
        RebuildPlan();
    }

    private async void GoTile_Click(object sender, RoutedEventArgs e) =>
        await GoToTileAsync(_selectedTileIndex);

    private async void GoStart_Click(object sender, RoutedEventArgs e) =>
        await GoToTileAsync(0);

    /// <summary>
    /// Without a datum, the trace runs at the current head position. With one, the head first moves
    /// to tile 0, and the trace runs only if that move succeeded.
    /// </summary>
    private async void RedLightStart_Click(object sender, RoutedEventArgs e)
    {
        // Fresh drags authorize explicitly. A retained datum verifies the same /dev before
        // continuing; no XLastBCD/encoders/status are preserved across a board change.
        bool moved = !_aligned;
        if (!moved) {
            moved = await GoToTileAsync(0);
        }
        if (moved) {
            await RedLightHereAsync(0);
        }
    }

    private async void RedLightTile_Click(object sender, RoutedEventArgs e)
    {
        await RedLightHereAsync(_selectedTileIndex);
    }

    private void StepPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: string text })
            JogStep.Text = text;
    }

    private TiledMarkingPlan BuildPlan(
        IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingConfig split)
    {
        // The machine is cloned so that ReadExtent fills in the extent without changing _machine.
        // The current plan is passed as the previous layout.
        var machine = _machine.Clone(); ReadExtent(machine);
        return TiledMarkingExtentPolicy.CreatePlanWithLayoutBounds(
            groups, machine, split, _plan);
    }

    internal async Task<bool> GoToTileAsync(int index)
    {
        if (_jog is null || _readPosition is null || HasActiveOperation || _plan is null) return false;
        if (!await PrepareStartAsync(false, true) || !RebuildPlan()) return false;
        var tile = _plan.Tiles[Math.Clamp(index, 0, _plan.Tiles.Count - 1)];
        bool started = false;
        try {
            var settings = ReadSettings(true);
            SetBusy(true); started = true;
            var position = await _readPosition(settings, _cancellation!.Token);
            if (_datumDeviceId is not null
                && !string.Equals(_datumDeviceId, settings.LastReadDeviceId,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(TilingText.T("BoardError"));
            double signedDeltaX = tile.TableX -
                settings.XAxis.ToMillimeters(position.XPulses);
            double signedDeltaY = tile.TableY -
                settings.YAxis.ToMillimeters(position.YPulses);
            var feedback = await _jog(settings,
                settings.JogReverseX ? -signedDeltaX : signedDeltaX,
                settings.JogReverseY ? -signedDeltaY : signedDeltaY, _cancellation.Token);
            UpdateHardwarePosition(feedback);
            Status.Text = TilingText.F("AtTile", tile.Index + 1);
            return true;
        } catch (OperationCanceledException) {
            Status.Text = TilingText.T("Stopped");
            return false;
        } catch (Exception error) { SetFailure(error); return false; }
        finally { if (started) SetBusy(false); }
    }

    /// <summary>RedLight uses its own verified absolute datum. It does not consult the laser
    /// tile validity, compensation coefficients, or postprocess shift.</summary>
    internal async Task RedLightHereAsync(int index)
    {
        if (_run is null || _readPosition is null || HasActiveOperation || !RebuildPlan()) return;
        bool frame = RedLightFrame.IsChecked == true;
        if (_plan!.SourcePointCount == 0) { Status.Text = TilingText.T("Empty"); return; }
        var tile = _plan.Tiles[Math.Clamp(index, 0, _plan.Tiles.Count - 1)];
        // With fixed workpiece bounds, the frame is the tile clipped to the workpiece. For
        // example, tile X 0..300 with workpiece X 50..250 gives a frame X of 50..250.
        var frameBounds = _plan.HasFixedWorkpieceBounds
            ? new TiledMarkingBounds(
                Math.Max(tile.Bounds.MinX, _plan.Bounds.MinX),
                Math.Max(tile.Bounds.MinY, _plan.Bounds.MinY),
                Math.Min(tile.Bounds.MaxX, _plan.Bounds.MaxX),
                Math.Min(tile.Bounds.MaxY, _plan.Bounds.MaxY))
            : tile.Bounds;
        bool started = false;
        try {
            var settings = ReadSettings(true);
            SetBusy(true); started = true;
            var position = await _readPosition(settings, _cancellation!.Token);
            var red = settings.Split;
            red.TableOriginReference = TileTableOriginReference.CapturedFirstTileCenter;
            red.SelectedBlockOnly = true;
            red.SelectedColumn = tile.Column;
            red.SelectedRow = tile.Row;
            red.CompensationEnabled = false;  // Red Light never applies calibration coefficients
            // The red-light datum is the position just read, so the trace is placed relative to
            // where the head is now, not the captured start datum.
            red.TableOriginX = settings.XAxis.ToMillimeters(position.XPulses);
            red.TableOriginY = settings.YAxis.ToMillimeters(position.YPulses);
            settings.CapturedDatumPosition = position;
            settings.Positioning.WorkEndPreset = -1;  // feeding in is not a laser tile offset
            // Red Light bypasses TiledMarkingPlanner and executes pen groups directly; the
            // normal planner/executor block preset is intentionally ignored.
            // RedLight and Dark/Mark deliberately share source/postprocess translation. Red
            // Light differs by using the datum captured at the observed current nozzle and
            // reporting/moving with beam-coordinate polarity rather than the verified encoder
            // feedback axis. Do not apply a real postprocess position independently here.
            // Whole-job placement is Dark/Mark's documented has-real-process-position
            // feature.  RedLight has no process position; it always previews the raw
            // body and keeps Mark's separate frame-tracing behavior.
            var redPlan = BuildPlan(frame
                ? TiledMarkingPlanner.OutlineGroups(_groups, frameBounds)
                : _groups, red);
            Status.Text = TilingText.F("RedLightRunning", tile.Index + 1);
            // Single() throws unless the block-only plan has exactly one execution tile; that
            // lands in the catch below as a failure. An empty block falls back to tracing the
            // frame outline.
            if (!frame && redPlan.GetTileGroups(redPlan.ExecutionTiles.Single(), default)
                .All(static g => g.Tracks is null || g.Tracks.Count == 0)) {
                redPlan = BuildPlan(TiledMarkingPlanner.OutlineGroups(_groups, frameBounds), red);
                Status.Text = TilingText.F("RedLightEmptyBlock", tile.Index + 1);
            }
            // Each pass is awaited to completion before the next begins. The trace repeats until
            // cancellation, which normally ends in the catch below.
            while (!_cancellation.IsCancellationRequested) {
                await _run(redPlan, settings, true, (_, _) => { }, _cancellation.Token);
                // The red-light executor owns one XY coordinate sequence. Never start a
                // second repetition while a timed-out plot could later finish behind it.
            }
        } catch (OperationCanceledException) {
            Status.Text = TilingText.T("RedLightStopped");
        } catch (Exception error) { SetFailure(error); }
        finally {
            if (started) SetBusy(false);
            // RedLight bypasses the mark executor's live PlcComponents feedback.  Restore
            // the ordinary desired-state rectangle solely as presentation after its per-block
            // and repeat loop exits, never from inside that hardware loop.
            if (started && _plan is not null) PublishLayout(_selectedTileIndex);
        }
    }

    private void ArrowsReverse_Click(object sender, RoutedEventArgs e)
    {
        _machine.JogReverseX = ArrowsReverseX.IsChecked == true;
        _machine.JogReverseY = ArrowsReverseY.IsChecked == true;
        try {
            // The stored file is loaded first and only the two reverse flags are overwritten, so
            // the other saved settings are kept. A save failure is reported, but the in-memory
            // flags and the replan still apply.
            var stored = TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath);
            stored.JogReverseX = _machine.JogReverseX;
            stored.JogReverseY = _machine.JogReverseY;
            stored.Save(TiledMarkingSettings.DefaultPath);
        } catch (Exception error) { SetFailure(error); }
        RebuildPlan();
    }

    /// <summary>Only the motion surface consumes arrow keys; typing a number elsewhere in the
    /// dialog must continue to edit text.</summary>
    private void StageKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        HandleStageJogKeyDown(e);
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        try {
            if (_plan is null || _plan.SourcePointCount == 0) { Status.Text = TilingText.T("Empty"); return; }
            var tile = _plan.Tiles[Math.Clamp(_selectedTileIndex, 0, _plan.Tiles.Count - 1)];
            var groups = _plan.GetTileGroups(tile, default);
            if (groups.Count == 0) {
                Status.Text = TilingText.T("Empty"); return;
            }
            TilePreview.Update(_plan, _groups, tile.Index);
            // A Preview on another tile becomes the live document/selection. Follow it rather
            // than leaving the previous screen frame/handles over the anchor just moved.
            _preview(groups);
        } catch (Exception error) { SetFailure(error); }
    }

    private async void DarkRun_Click(object sender, RoutedEventArgs e)
    {
        // In the standalone layout, the main window handles F1 and F2 shortcuts instead of this
        // dialog running the job itself.
        if (_standaloneLayout && Owner is MainWindow main) { main.TryHandleTiledPanelShortcut(System.Windows.Input.Key.F1); return; }
        await RunAsync(true);
    }

    private async void Mark_Click(object sender, RoutedEventArgs e)
    {
        if (_standaloneLayout && Owner is MainWindow main) { main.TryHandleTiledPanelShortcut(System.Windows.Input.Key.F2); return; }
        await RunAsync(false);
    }


    /// <summary>Produces the exact plan submitted by <see cref="RunAsync"/> without opening
    /// hardware. This keeps the HIL harness from depending on hidden WPF buttons while still
    /// using the same datum, hatch, and per-block split semantics as the operator workflow.</summary>
    internal TiledMarkingPlan? CaptureRunPlan(bool preview)
    {
        // One committed panel job always sees its complete extent. Repeats, a hidden frame
        // alignment body, and a visible, deliberately restartable start block are part of that
        // same atomic batch.
        return preview
            ? _plan
            : BuildPlan(LayerOutputPolicy.FilterGroups(_groups), ReadSplit());
    }

    internal async Task RunAsync(bool preview)
    {
        // Invalid artwork triggers one reload attempt when idle; the check is then repeated, and
        // the run is refused if the source is still invalid.
        if (_sourceInvalid && !HasActiveOperation) _reloadArtwork?.Invoke();
        if (_sourceInvalid || HasActiveOperation) {
            if (_sourceInvalid) {
                SetNotice(TilingText.T("PanelArtworkChanged"));
            }
            return;
        }
        if (_run is null) { SetNotice(TilingText.T("LocateStartOfflineHint")); return; }
        // Run tracking is reset before any early return, so a refused start does not keep the
        // previous run's ID or tile.
        _runId = null;
        _lastRunTile = 0;
        _cancelReason = null;
        if (!RebuildPlan()) {
            TELVIBEX.Common.MarkingOperationFeedback.Publish(Status.Text, true);
            return;
        }
        // A preview only needs source points. A real run also needs at least one group left after
        // layer filtering.
        if (_plan!.SourcePointCount == 0
            || (!preview && LayerOutputPolicy.FilterGroups(_groups).Count == 0)) {
            SetNotice(TilingText.T("Empty")); return;
        }
        // The plan is rebuilt again after PrepareStartAsync, so the run uses the state as it
        // stands once preparation is done.
        if (!await PrepareStartAsync(true, preview) || !RebuildPlan()) return;
        SetAligned(_datumPosition is not null);
        TiledMarkingPlan? run = CaptureRunPlan(preview);
        // One aggregate clamp for the whole move and every repetition. Tile serial numbers
        // still remain separately visible below, where each block remains an independent
        // coordinate/terminator sequence.
        string? reachAdvice = MainWindow.TiledReachAdvice(run!, _machine, true);
        // The reach check runs before any hardware is opened; advice text aborts the run as a
        // failure.
        if (reachAdvice is not null) { SetFailure(new InvalidOperationException(reachAdvice)); return; }
        bool started = false;
        try {
            var settings = ReadSettings(true);
            started = true;
            _isRunningJob = true;
            _runId = Guid.NewGuid().ToString("N");
            _cancelReason = null;
            _lastRunTile = 0;
            _refresh.Stop();
            SetBusy(true);
            HardwareRuntimeLog.Write(
                "UI.Tiling.RunStarted",
                data: new Dictionary<string, object?> {
                    ["runId"] = _runId,
                    ["preview"] = preview,
                    ["columns"] = _plan.Columns,
                    ["rows"] = _plan.Rows,
                    ["tiles"] = _plan.Tiles.Count
                });
            Status.Text = TilingText.T("Preparing");
            TELVIBEX.Common.MarkingOperationFeedback.Publish(Status.Text, false);
            Status.Foreground = WorkflowHint.Foreground;
            // Once submitted, the committed plan is an immutable batch. The UI may update
            // current-tile/progress independently; it cannot edit this run.
            await _run(run!, settings, preview, (index, count) => _ = Dispatcher.InvokeAsync(() => {
                _lastRunTile = index;
                Status.Text = TilingText.F("Progress", index, count);
                TELVIBEX.Common.MarkingOperationFeedback.Publish(Status.Text, false);
                TilePreview.Update(_plan, _groups, index - 1);
                PublishLayout(index - 1);
            }), _cancellation!.Token);
            HardwareRuntimeLog.Write(
                "UI.Tiling.RunCompleted",
                data: new Dictionary<string, object?> {
                    ["runId"] = _runId,
                    ["lastTile"] = _lastRunTile
                });
            Status.Text = TilingText.T("Done");
            TELVIBEX.Common.MarkingOperationFeedback.Publish(Status.Text, false);
            Status.Foreground = System.Windows.Media.Brushes.ForestGreen;
        } catch (OperationCanceledException cancel) {
            if (started) HardwareRuntimeLog.Write(
                "UI.Tiling.RunCancelled",
                _cancelReason ?? "Execution or operation lease cancelled.",
                new Dictionary<string, object?> {
                    ["runId"] = _runId,
                    ["tile"] = _lastRunTile
                }, cancel);
            Status.Text = TilingText.T("Stopped");
            TELVIBEX.Common.MarkingOperationFeedback.Publish(Status.Text, false);
            Status.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
        } catch (Exception error) { SetFailure(error); } finally {
            // Both flags are always cleared, even when the job throws, so the dialog leaves the
            // running state.
            _isRunningJob = false;
            SetBusy(false);
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => CancelDockedOperation("Stop button");

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_pause?.RequestPause() == true)
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("UI.Tiling.PauseRequested");
        RefreshReconnectState();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        bool reconnect = _reconnect?.IsWaiting == true;
        // A reconnect wait takes priority over a pause wait; Continue is sent to only one of them.
        bool accepted = reconnect ? _reconnect!.TryContinue() : _pause?.TryContinue() == true;
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("UI.Tiling.ContinueRequested",
            data: new System.Collections.Generic.Dictionary<string, object?> {
                ["reconnect"] = reconnect, ["accepted"] = accepted });
        RefreshReconnectState();
    }

    internal void RefreshReconnectState()
    {
        bool running = HasActiveOperation;
        bool reconnectWaiting = _reconnect?.IsWaiting == true;
        bool pauseWaiting = _pause?.IsPaused == true;
        // Pause while waiting for the tile to finish, pause that wait, and then Continue the
        // tile.  The two waits are cooperative and independent.  A physical resolver transition
        // supersedes a voluntary waiting-state pause; never show both Pause and Continue.
        PauseButton.Visibility = _pause?.IsActive == true && !reconnectWaiting && !pauseWaiting
            ? Visibility.Visible
            : Visibility.Collapsed;
        PauseButton.IsEnabled = _pause?.CanPause == true;
        PauseButton.Content = TilingText.T(_pause?.IsPauseRequested == true
            ? "PauseInProgress" : "PauseProcessing");
        // Continue is shown while either wait is pending, and its enabled state follows the
        // reconnect wait first.
        ContinueButton.Visibility = (reconnectWaiting || pauseWaiting)
            ? Visibility.Visible : Visibility.Collapsed;
        ContinueButton.IsEnabled = reconnectWaiting
            ? _reconnect!.CanContinue
            : pauseWaiting && _pause!.CanContinue;
        StopButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = CloseButton.Visibility =
            running ? Visibility.Collapsed : Visibility.Visible;
        SaveButton.IsEnabled = CloseButton.IsEnabled =
            MachineHeader.IsEnabled = Inputs.IsEnabled = !running;
        // Reconnect status text takes precedence over pause text; with neither wait active, gate
        // is null.
        string? gate = reconnectWaiting ? _reconnect!.StatusText
            : (_pause?.IsPauseRequested == true || pauseWaiting) ? _pause!.StatusText : null;
        if (gate is not null) {
            Status.Text = gate;
            _lastGateStatus = gate;
        } else if (_lastGateStatus is not null) {
            // After the waiting state is satisfied or cancelled, do not leave the operator
            // in a stale wait-pause state.
            if (Status.Text == _lastGateStatus)
                Status.Text = running ? TilingText.T("Processing") : "";
            _lastGateStatus = null;
        }
        if (running) Status.Foreground = (reconnectWaiting || pauseWaiting ||
            _pause?.IsPauseRequested == true)
            ? System.Windows.Media.Brushes.DarkGoldenrod : WorkflowHint.Foreground;
        UpdateWorkflowGuidance();
        RefreshProcessingActionPresentation();
    }

}

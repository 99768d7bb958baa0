/*
 * Builds the option rows and handles operator edits to tile division, field size and motion
 * settings, then runs single jog moves and the staged start for a tile. Tile division, field-size
 * edits and saved motion settings all end in OptionChanged, and motion settings also rebuild the
 * plan. Tile size follows the field size only while _manualTileSize is false. Every jog takes the
 * busy lock around one awaited _jog call. A keyboard-dispatched jog also publishes the shared
 * cancellation source while it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The tiling-only operation surface. <see cref="IDisposable"/> is the
    /// single lifecycle contract: closing discards uncommitted motion edits
    /// and stops an operation; stopping is not a close command. Commit exists
    /// so auxiliary coordinate surfaces remain synchronously readable.
    /// </summary>
    public partial class TiledMarkingDialog : Presentation.Dialog, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Builds a two-column row: a 64-pixel label column holding the localized text for key, and
        /// the combo in the remaining width. The row is appended to options, and the combo is
        /// returned so the caller can keep it and attach handlers; id becomes its UI Automation id.
        /// </summary>
        private ComboBox CreateComboRow(StackPanel options, string key, string id, string[] choices, int selected)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock
            {
                Text = TilingText.T(key),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            var combo = new ComboBox
            {
                ItemsSource = choices,
                SelectedIndex = selected,
                Padding = new Thickness(3),
                MinWidth = 0
            };
            AutomationProperties.SetAutomationId(combo, id);
            Grid.SetColumn(combo, 1);
            row.Children.Add(combo);
            options.Children.Add(row);
            return combo;
        }

        private void ReferenceDivisionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while the combo is being synced programmatically or
            // before initialization, so the machine split mode is not written during setup.
            if (_referenceSyncing || !_initialized) return;
            // The selected index is cast straight to TileDivisionMode, so the combo items must be
            // listed in enum order.
            _machine!.Split.DivisionMode = (TileDivisionMode)_referenceDivision!.SelectedIndex;
            // A count has no meaning for automatic text fitting and must not be
            // editable while its value is ignored.
            _referenceCounts!.Visibility = _referenceDivision.SelectedIndex == 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Index 0 makes tile width and height follow the field size; any other index leaves
            // them to the operator.
            _manualTileSize = _referenceDivision.SelectedIndex != 0;
            if (!_manualTileSize)
            {
                // _applyingPolicy is raised around the two text writes so other handlers can tell
                // them apart from operator typing; the finally block clears it even if a setter
                // throws.
                _applyingPolicy = true;
                try
                {
                    TileWidth.Text = N(_fieldSize);
                    TileHeight.Text = N(_fieldSize);
                }
                finally
                {
                    _applyingPolicy = false;
                }
            }
            // Forwarded last so downstream handling sees the new mode, count visibility and tile
            // size together.
            OptionChanged(_referenceDivision, e);
        }

        private double EditFieldSize(System.Windows.Window owner)
        {
            // The returned size is compared with the stored one, so an unchanged edit neither
            // rewrites the tile fields nor calls RetainDatumForReplan.
            double size = _editLens(owner);
            if (size != _fieldSize)
            {
                _fieldSize = size;
                if (!_manualTileSize)
                {
                    TileWidth.Text = N(size);
                    TileHeight.Text = N(size);
                    _manualTileSize = false;
                }
                RetainDatumForReplan();
            }
            return size;
        }

        private void ConfirmMotionSettings(TiledMarkingSettings edited)
        {
            try
            {
                // Saved before anything is applied: if Save throws, the running settings and plan
                // stay as they were and only the docked notice shows the error.
                edited.Save(TiledMarkingSettings.DefaultPath);
                bool pauseCompensation = _dockedAxis!.PauseTileCompensationRequested;
                ApplyUpdatedMachineSettings(edited, pauseCompensation);
                OptionChanged(null, null);
                RebuildPlan();
            }
            catch (Exception error)
            {
                _dockedAxis?.SetDockedNotice(TiledMarkingErrorText.ForTiling(error));
            }
        }

        private async void JogClick(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button, or has no string Tag, passes null; if that null
            // reaches the direction switch it throws and is reported through SetFailure.
            await JogAsync((sender as Button)?.Tag as string);
        }

        private async Task JogAsync(string direction)
        {
            // Runs on every path, including preview mode and rejected jogs.
            ConsumeStageJogGesture();
            if (HardwarePreview)
            {
                // Official software gives X/Y arrows no simulated action.
                Status.Text = TilingText.T("LocateStartOfflineHint");
                return;
            }
            // Silently ignored when no jog delegate exists, another operation is running or the
            // laser launch gate is held.
            if (_jog is null
                || HasActiveOperation
                || LaserOperationLaunchGate.IsHeld)
            {
                return;
            }
            if (!_keyboardJogDispatch && HasStageJogFocus())
            {
                // The shared host owns focused arrow-key delivery. Route the
                // tiling interpretation directly so the button handler does
                // not also see the routed Key.Down event.
                await ExecuteKeyboardJogAsync(direction);
                return;
            }

            // locked records whether this call set the busy state, so the finally block only
            // undoes what it set; a bad step or direction fails before SetBusy(true).
            bool locked = false;
            CancellationTokenSource keyboardRun = null;
            try
            {
                var settings = ReadMotionSettings();
                double distance = Read(JogStep, nameof(JogStep));
                if (distance <= 0)
                {
                    throw new ArgumentException(TilingText.F("InputError", TilingText.T("JogStep")));
                }
                // The step is applied per axis, so a step of 5 with "X-Y+" gives a delta of (-5,
                // 5).
                var delta = direction switch
                {
                    "X-" => (-distance, 0d),
                    "X+" => (distance, 0d),
                    "Y-" => (0d, -distance),
                    "Y+" => (0d, distance),
                    "X-Y+" => (-distance, distance),
                    "X+Y+" => (distance, distance),
                    "X-Y-" => (-distance, -distance),
                    "X+Y-" => (distance, -distance),
                    _ => throw new ArgumentException("Invalid jog direction."),
                };
                SetBusy(true);
                locked = true;
                if (_keyboardJogDispatch)
                {
                    // Only a keyboard-dispatched jog publishes the shared cancellation source;
                    // keyboardRun remembers which source this call published.
                    _keyboardJogCancellation = keyboardRun = _cancellation!;
                }
                var position = await _jog!(settings, delta.Item1, delta.Item2, _cancellation!.Token);
                UpdateHardwarePosition(position);
                Status.Text = "";
            }
            catch (OperationCanceledException)
            {
                // Cancelling the token given to _jog ends here and shows the stopped status
                // instead of an error.
                Status.Text = TilingText.T("Stopped");
            }
            catch (Exception error)
            {
                SetFailure(error);
            }
            finally
            {
                // The field is cleared only while it still holds the source this call published,
                // so a source published by another run is left alone.
                if (ReferenceEquals(_keyboardJogCancellation, keyboardRun)) _keyboardJogCancellation = null;
                if (locked)
                {
                    // The arrow does not relocate or invalidate the locally
                    // confirmed start datum.
                    SetAligned(_datumPosition.HasValue);
                    SetBusy(false);
                }
            }
        }

        private async void StagedStartClick(object sender, RoutedEventArgs e)
        {
            // Keeps the selected tile within the plan; with no plan the upper bound is 0, so tile
            // 0 is used.
            int tile = Math.Clamp(_selectedTileIndex, 0, (_plan?.Tiles.Count ?? 1) - 1);
            // Before alignment the red light is shown without moving. After alignment the stage
            // first goes to the tile, and the red light follows only if GoToTileAsync reports
            // success.
            if (!_aligned)
            {
                await RedLightHereAsync(tile);
            }
            else if (await GoToTileAsync(tile))
            {
                await RedLightHereAsync(tile);
            }
        }
    }
}

/*
 * Runs preview passes, moves the stage back to the table origin or to a work-end preset, updates
 * the workspace viewport on the UI thread, pauses between tiles after re-reading the stage
 * position, and stops or releases the hardware. Every move and pause check calls
 * RequireOriginalConnection before and after its hardware call, so a lost or replaced connection
 * or a cancelled token ends the step. CancelAndStopAsync and DisposeAsync share _disposed and
 * _stop: _stop is cancelled while it still exists and disposed only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SkiaSharp;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using CC3DLaserType = TELVIBEX.Core.Laser.LaserPhysicalType;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class TiledExecutionSession : IAsyncDisposable
    {
        /// <summary>
        /// Each pass checks the token and then runs all groups with no checkpoint. When loop is
        /// true, the do-while ends only through an exception, so the manual return to the table
        /// origin runs after a single pass.
        /// </summary>
        internal async Task ExecutePreviewAsync(
            IReadOnlyList<TELVIBEX.Core.Laser.TELVIBEXPenGroup> groups,
            bool loop,
            CancellationToken cancellationToken)
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ExecuteGroupsAsync(groups, null, cancellationToken, null, false).ConfigureAwait(false);
            }
            while (loop);
            await ReturnToPositionAsync(
                _settings.Split.TableOriginX,
                _settings.Split.TableOriginY,
                true,
                cancellationToken,
                null).ConfigureAwait(false);
        }

        internal Task ReturnToEndAsync(
            CancellationToken cancellationToken,
            TiledMarkingRunCheckpoint? checkpoint)
        {
            // A negative WorkEndPreset means no preset. Preview runs also skip the preset, so they
            // always end at the table origin, such as preset -1 or any preview.
            if (!_preview && _settings.Positioning.WorkEndPreset >= 0)
            {
                (double x, double y) = _settings.Positioning
                    .GetPresetMachineTarget(_settings.Positioning.WorkEndPreset);
                // Preset targets are machine coordinates, so the move is passed as non-manual,
                // unlike the table-origin move below.
                return ReturnToPositionAsync(x, y, false, cancellationToken, checkpoint);
            }
            return ReturnToPositionAsync(
                _settings.Split.TableOriginX,
                _settings.Split.TableOriginY,
                true,
                cancellationToken,
                checkpoint);
        }

        /// <summary>
        /// Moves the stage to a logical table position on the session's connection. The target is
        /// recorded in the checkpoint before the move and marked verified only after it returns.
        /// </summary>
        private async Task ReturnToPositionAsync(
            double tableX,
            double tableY,
            bool manual,
            CancellationToken cancellationToken,
            TiledMarkingRunCheckpoint? checkpoint)
        {
            // Checking before the move keeps a stale or cancelled session from sending motion to a
            // different connection.
            RequireOriginalConnection(cancellationToken);
            // The target is recorded before the move starts, so a failed move leaves the
            // checkpoint holding an expected position that was never verified.
            checkpoint?.Position.ExpectMove(_settings, tableX, tableY);
            var final = await _owner.MoveLogicalStageAsync(
                _stage, _board, _settings, _preview, tableX, tableY, _lease, cancellationToken, manual)
                .ConfigureAwait(false);
            // Checking again after the move keeps a result read over a reconnected link from being
            // taken as this session's arrival.
            RequireOriginalConnection(cancellationToken);
            _position.Arrived(final);
            checkpoint?.Position.Verified(final);
        }

        /// <summary>
        /// The update is queued without waiting. It applies only if the viewport still shows this
        /// document with the same settings instance, compared by reference, so a later session's
        /// viewport is left alone.
        /// </summary>
        private void PublishActiveTile(int index)
            => _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TiledMarkingViewportState.IsFor(_workspaceDocument) &&
                    ReferenceEquals(TiledMarkingViewportState.Settings, _workspaceSettings))
                {
                    TiledMarkingViewportState.SetActiveIndex(
                        _workspaceDocument, index);
                }
            }));
        internal void InvalidateCapturedDatum()
        {
            // Uses the same document and settings-instance guard as PublishActiveTile.
            void Invalidate()
            {
                if (TiledMarkingViewportState.IsFor(_workspaceDocument) &&
                    ReferenceEquals(
                        TiledMarkingViewportState.Settings,
                        _workspaceSettings))
                {
                    TiledMarkingViewportState.InvalidateDatum();
                }
            }
            // On the UI thread the datum is cleared at once; elsewhere the update is queued and
            // may run after this method returns.
            if (_owner.Dispatcher.CheckAccess())
            {
                Invalidate();
                return;
            }
            _owner.Dispatcher.BeginInvoke(new Action(Invalidate));
        }

        private async Task StopHardwareAsync()
        {
            try
            {
                // All three stops start together. The optional layer I/O executor is replaced by a
                // completed task when it is absent.
                await Task.WhenAll(
                    _stage.StopAsync(),
                    _executor.StopAsync(),
                    _layerIoExecutor?.StopAsync() ?? Task.CompletedTask)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The flag marks the error as a failure to stop outputs this session owns. The
                // original exception is then rethrown unchanged.
                ex.Data["CC3D.Tiling.OwnedOutputFailure"] = true;
                throw;
            }
        }

        private void RequireOriginalConnection(CancellationToken token)
        {
            // Cancellation is checked before the connection, so a cancelled token raises
            // OperationCanceledException rather than IOException.
            token.ThrowIfCancellationRequested();
            if (!HasOriginalConnection)
            {
                throw new IOException(
                    "CC3D disconnected or changed connection during tiled execution.");
            }
        }

        private Task PauseAtBoundaryAsync(
            TiledMarkingRunCheckpoint checkpoint,
            bool resumeFromReconnect,
            CancellationToken token)
        {
            RequireOriginalConnection(token);
            // With no pause controller, the only boundary work is the connection check above.
            if (_pause is null)
            {
                return Task.CompletedTask;
            }
            return _pause.WaitAtBoundaryAsync(
                checkpoint,
                async ct =>
                {
                    RequireOriginalConnection(ct);
                    MechanicalXYPositioningSettings mapping =
                        _settings.Positioning;
                    // The read passes a request built with zero coordinates and all flags off,
                    // since only the current position is wanted.
                    CC3DXYPosition observed =
                        await _stage.ReadPositionAsync(
                            _owner.TilingStageRequest(
                                _board,
                                _settings,
                                _preview,
                                0d,
                                0d,
                                false,
                                false,
                                false),
                            _lease,
                            ct).ConfigureAwait(false);
                    CC3DXYPosition logical = mapping.MapFromDevice(observed);
                    RequireOriginalConnection(ct);
                    // After a reconnect, the position is checked against what the checkpoint
                    // recorded. Otherwise it is checked against the session's own tracked
                    // position.
                    if (resumeFromReconnect)
                    {
                        checkpoint.Position.Validate(_settings, logical);
                    }
                    else
                    {
                        _position.Verify(_settings, logical);
                    }
                    if (_verifyAdditionalAxes is not null)
                    {
                        await _verifyAdditionalAxes(ct).ConfigureAwait(false);
                    }
                },
                () => HasOriginalConnection,
                token,
                _owner.GlobalProcessingBar?.TiledTimingClock);
        }

        internal Task CancelAndStopAsync()
        {
            _stoppedByOwner = true;
            _pause?.Cancel();
            // DisposeAsync disposes _stop, and cancelling a disposed CancellationTokenSource
            // throws, so cancellation is skipped here once the session is disposed. The hardware
            // stop still runs.
            if (!_disposed)
            {
                _stop.Cancel();
            }
            return StopHardwareAsync();
        }

        public async ValueTask DisposeAsync()
        {
            // Repeat calls return at once, so the hardware is stopped and its resources are
            // released only once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _stop.Cancel();
            try
            {
                await StopHardwareAsync().ConfigureAwait(false);
            }
            finally
            {
                _executor.Dispose();
                _stage.Dispose();
                _layerIoExecutor?.Dispose();
                _stop.Dispose();
            }
        }
    }

}

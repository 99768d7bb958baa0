/*
 * Runs one relief marking pass over a stream of layers. Layers are read from the channel as they
 * arrive, and each optical Z step between layers is turned into a mechanical Z move. Each layer's
 * tracks are then marked through the laser hardware service for the configured number of passes,
 * and progress is reported through events. Controller state such as PieceOutputConfirmed,
 * IsAtStartZ, LastCompletedMainLayerNumber and the active polishing fields is reset at the start
 * and updated after each layer. A hardware failure or exception ends the run as Error, and
 * cancellation stops the hardware and ends it as Cancelled or Error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkController
    {
        /// <summary>
        /// 扫描侧：按层读取通道，逐层出光；每 MoveEveryNLayers 层按层间 Z 差（折射率折算）下降，
        /// 结束后可回到起始 Z。Both Run paths end here, so the state always leaves Marking.
        /// </summary>
        private async Task _RunMarkingStreamCore(
            ChannelReader<ReliefLayer> layers, int totalLayers,
            double power, double speed, double freqKHz, ReliefMarkOptions opts,
            CancellationToken ct)
        {
            // A null options argument is replaced by defaults, so later reads of opts need no null
            // checks.
            opts ??= new ReliefMarkOptions();
            ILaserHardwareService service = LaserHardwareServiceFactory.InstanceOrNull;
            // Without a hardware service the run ends as Error before any field is reset or
            // Marking is entered.
            if (service == null)
            {
                SetState(ReliefRunState.Error, "激光硬件服务未就绪");
                return;
            }

            // These fields are reset before the state changes, so observers of Marking do not see
            // values left by an earlier run.
            PieceOutputConfirmed = false;
            IsAtStartZ = true;
            LastCompletedMainLayerNumber = 0;
            ActivePolishingObjectId = Guid.Empty;
            ActivePolishingName = null;
            ActivePolishingCompleted = false;
            SetState(ReliefRunState.Marking);
            // Listener exceptions are swallowed here and on each progress event, so a failing
            // handler cannot abort the run.
            try { MarkingStarted?.Invoke(); } catch { }

            // An explicit field size wins; otherwise the service's size is used when positive,
            // else null.
            double? fieldSize = opts.FieldSizeMm ?? (service.FieldSize > 0 ? service.FieldSize : null);
            // Both are clamped to at least 1: a MoveEveryNLayers of 0 moves Z at every eligible
            // layer, and a PassesPerLayer of 0 still marks once.
            int moveEvery = Math.Max(1, opts.MoveEveryNLayers);
            int passes = Math.Max(1, opts.PassesPerLayer);
            double movedMm = 0;          // net mechanical Z moved since the start
            double pendingMm = 0;        // layer steps not yet sent (MoveEveryNLayers)
            double? previousZ = null;
            int done = 0;
            try
            {
                await foreach (ReliefLayer layer in layers.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    // Between layers: the optical step to this layer becomes a mechanical Z move.
                    if (previousZ is { } lastZ && HasZ)
                    {
                        // The first layer has no previous Z, so steps start at the second layer.
                        // With moveEvery 3, done is 1 and 2 for layers two and three, so nothing
                        // moves. Before layer four done is 3, and the three summed steps are sent
                        // as one move.
                        pendingMm += OpticalDepthToMechanicalZ(layer.ZMm - lastZ, opts.ZRefractionIndex);
                        if (done % moveEvery == 0 && Math.Abs(pendingMm) > 1e-9)
                        {
                            _Phase("Z " + pendingMm.ToString("0.###") + " mm");
                            await MoveZByMm(pendingMm, ct).ConfigureAwait(false);
                            movedMm += pendingMm;
                            pendingMm = 0;
                            // This follows the net displacement, so moves that cancel out set
                            // IsAtStartZ back to true.
                            IsAtStartZ = Math.Abs(movedMm) <= 1e-9;
                            if (opts.ZSettleMs > 0)
                                await Task.Delay(opts.ZSettleMs, ct).ConfigureAwait(false);
                        }
                    }
                    previousZ = layer.ZMm;

                    // Pausing holds the next layer; the current one is never cut.
                    while (_paused)
                        await Task.Delay(100, ct).ConfigureAwait(false);

                    // Layers with an empty id keep the current polishing object; only a new
                    // non-empty id switches it and marks it incomplete.
                    if (layer.PolishingObjectId != Guid.Empty && layer.PolishingObjectId != ActivePolishingObjectId)
                    {
                        ActivePolishingObjectId = layer.PolishingObjectId;
                        ActivePolishingName = layer.PolishingName;
                        ActivePolishingCompleted = false;
                    }

                    // The pen's own parameters are used when there is no override and a pen is
                    // given. Otherwise the passed values are used, with kHz converted to Hz, so 20
                    // kHz becomes 20000.
                    TELVIBEXPenGroup group = !opts.OverrideLaserParams && opts.EngravePen != null
                        ? MarkJobBuilder.BuildGroupFromTracks(layer.Tracks, null, opts.EngravePen,
                            LaserDeviceState.CurrentType, "Layer " + layer.Index)
                        : new TELVIBEXPenGroup
                        {
                            Label = "Layer " + layer.Index,
                            PowerPercent = power,
                            SpeedMmPerS = speed,
                            FrequencyHz = freqKHz * 1000.0,
                            PulseWidthUs = opts.PulseWidthUsOverride,
                            Tracks = layer.Tracks,
                        };
                    ApplyDotJumpOverride(group, layer.Tracks, opts, true);
                    var groups = new List<TELVIBEXPenGroup> { group };
                    long points = CountTrackPoints(layer);

                    for (int pass = 0; pass < passes; pass++)
                    {
                        // A pass already handed to the service is awaited to its end; the check
                        // after it then throws, and the catch stops the hardware.
                        ct.ThrowIfCancellationRequested();
                        try { LayerWorkProgress?.Invoke(0, false, points); } catch { }
                        bool ok = await service.StartProcessingMultiGroupAsync(
                            groups, fieldSize, new TELVIBEXMarkingConfig { VectorPointMode = false }, 3000, false)
                            .ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        // This path returns without the return-to-start move, and reports a
                        // one-based layer number.
                        if (!ok)
                        {
                            SetState(ReliefRunState.Error, "第 " + (layer.Index + 1) + " 层出光失败");
                            return;
                        }
                        PieceOutputConfirmed = true;
                        try { LayerWorkProgress?.Invoke(1, true, points); } catch { }
                    }

                    done++;
                    // For example, a layer with Index 4 and no positive OutputIndex records 5.
                    LastCompletedMainLayerNumber = layer.OutputIndex > 0 ? layer.OutputIndex : layer.Index + 1;
                    try { LayerMarked?.Invoke(layer); } catch { }
                    // The total is at least done, so a channel yielding more than totalLayers
                    // never reports progress beyond the total.
                    try { LayerProgress?.Invoke(done, Math.Max(totalLayers, done)); } catch { }

                    if (opts.InterLayerDelayMs > 0)
                    {
                        _Phase("inter-layer delay");
                        await Task.Delay(opts.InterLayerDelayMs, ct).ConfigureAwait(false);
                    }
                }

                if (ActivePolishingObjectId != Guid.Empty)
                    ActivePolishingCompleted = true;
                // Only the distance actually moved is undone; steps still held in pendingMm were
                // never sent.
                if (opts.ReturnToStart && HasZ && Math.Abs(movedMm) > 1e-9)
                {
                    _Phase("return to start");
                    await MoveZByMm(-movedMm, ct).ConfigureAwait(false);
                    movedMm = 0;
                    IsAtStartZ = true;
                }
                SetState(ReliefRunState.Finished);
            }
            catch (OperationCanceledException ex)
            {
                // Stop errors are ignored so the cancellation outcome is still recorded.
                try { service.StopProcessing(); } catch { }
                RecordCancellationEvidence(ex);
                // When the search finds a failure behind the cancellation, the run ends as Error
                // with that failure; otherwise it ends as Cancelled.
                Exception failure = FindOwnedCancellationFailure(ex, new HashSet<Exception>());
                if (failure != null)
                    SetState(ReliefRunState.Error, failure.GetBaseException().Message, failure);
                else
                    SetState(ReliefRunState.Cancelled);
            }
            catch (Exception ex)
            {
                try { service.StopProcessing(); } catch { }
                SetState(ReliefRunState.Error, ex.GetBaseException().Message, ex);
            }
        }
    }
}

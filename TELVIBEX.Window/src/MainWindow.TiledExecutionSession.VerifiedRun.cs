/*
 * Runs a tiled marking job layer by layer, checking layer input and output, and can resume from a
 * checkpoint. On a fresh run it builds a layer checkpoint: it splits each execution tile's groups
 * into runs, compiles each run, and joins consecutive steps with the same source into visits. Each
 * visit then waits for input acceptance, prepares output history, runs the before-marking
 * transition, moves and marks its unfinished steps, persists its output and runs the after-marking
 * transition. Completion flags on visits and steps let a resumed run skip work already done, and
 * the hardware stop runs on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window
{
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        private sealed partial class TiledExecutionSession : IAsyncDisposable
        {
            /// <summary>
            /// Returns whether any visit produced optical output. On resume, checkpoint.Layers must
            /// have been built from this same plan instance.
            /// </summary>
            public async Task<bool> RunVerifiedRunAsync(
            TiledMarkingRunCheckpoint checkpoint,
            bool resumed,
            TiledMarkingPlan plan,
            Func<TiledMarkingTile, IReadOnlyList<TELVIBEXPenGroup>,
                CancellationToken, CC3DExecutionRequest?> compile,
            Func<TiledMarkingTile, CancellationToken, Task> move,
            Func<TiledMarkingTile, IReadOnlyList<TELVIBEXPenGroup>,
                CancellationToken, Task> mark,
            Action<int, int>? progress,
            CancellationToken token)
        {
            TiledLayerRunCheckpoint? layers;
            Exception? failure = null;
            try
            {
                // A null Layers means no layer checkpoint exists yet, so one is built; otherwise
                // the stored visits are resumed as they are.
                layers = checkpoint.Layers;
                if (layers == null)
                {
                    layers = new TiledLayerRunCheckpoint(plan);
                    foreach (var tile in plan.ExecutionTiles)
                    {
                        // A step keeps the index of its run within this partition, so the same run
                        // can be found again when the tile is partitioned at marking time.
                        var runs = LayerIoPlan.Partition(
                            plan.GetTileGroups(tile, token), token);
                        for (var runIndex = 0; runIndex < runs.Count; runIndex++)
                        {
                            token.ThrowIfCancellationRequested();
                            var run = runs[runIndex];
                            // Runs whose source has output switched off are dropped and leave no
                            // step. Runs with no source are kept, because the test is for false
                            // only.
                            if (run.Source?.IsOutputEnabled == false) continue;
                            var settings = run.Source?.Settings;
                            // Settings are validated before compiling, so bad settings fail the
                            // build before anything is recorded.
                            settings?.Validate();
                            if (settings?.HasOutput == true)
                                CC3DHardwareExecutor.ValidateOutputWrite(
                                    LayerOutputRequest(settings));
                            var request = compile(tile, run.Groups, token);
                            // A null request means the run has nothing to mark, so it produces no
                            // step.
                            if (request == null) continue;
                            // Only consecutive runs share a visit. For example, tile 0 with runs
                            // A,B and tile 1 with runs B,C gives three visits: A, B (holding both
                            // B steps) and C.
                            var visit = layers.Visits.LastOrDefault();
                            if (visit == null || visit.Source != run.Source)
                            {
                                visit = new TiledLayerRunCheckpoint.Visit(run.Source);
                                layers.Visits.Add(visit);
                            }
                            visit.Steps.Add(new TiledLayerRunCheckpoint.Step(
                                tile,
                                runIndex));
                            visit.Output.AddOutput(
                                request.Trace.RuntimeOutputAttribution);
                            // Counts the pending steps for each tile index.
                            layers.RemainingByTile[tile.Index] =
                                layers.RemainingByTile.GetValueOrDefault(
                                    tile.Index) + 1;
                        }
                    }
                    if (layers.Visits.Count == 0)
                        throw new InvalidOperationException(
                            "No nonempty tiles.");
                    // The checkpoint is stored only after the build finishes, so a build that is
                    // cancelled midway is rebuilt on the next attempt.
                    checkpoint.Layers = layers;
                }
                else if (!ReferenceEquals(layers.Plan, plan))
                {
                    // The check is by reference, so an equal but separately built plan is also
                    // rejected.
                    throw new InvalidOperationException(
                        "The frozen tiled layer plan changed.");
                }
                // The output of every finished, accepted visit counts as completed output. The
                // collector keeps each source once, so repeating this after each visit is harmless.
                void PersistLayers()
                {
                    foreach (var finished in layers!.Visits)
                        if (finished.Finished && finished.Accepted == true)
                            _completedOutput.AddOutput(finished.Output.Capture());
                }
                // Binds the shared executor, board, connection check, input check, lease and
                // recorder so that each transition only needs a source and a trigger.
                Task RunLayerTransitionAsync(LayerIoSource? source, LayerOutputTrigger trigger) =>
                    WriteLayerOutputAsync(source, trigger, _layerIoExecutor!, _board,
                        () => HasOriginalConnection, inputs => LayerInputSafe(inputs, token),
                        _lease, token, Record);
                // The executor is created once and reused by later calls on this session.
                _layerIoExecutor ??= new NormalThreeDCc3dExecutor(
                    _owner.CreateMarkingTransport);
                // currentTile tracks where motion last arrived. currentRunTile and currentRuns
                // cache the partition of the tile being marked.
                TiledMarkingTile? currentTile = null;
                TiledMarkingTile? currentRunTile = null;
                IReadOnlyList<LayerIoRun>? currentRuns = null;
                foreach (var visit in layers.Visits)
                {
                    token.ThrowIfCancellationRequested();
                    await PauseAtBoundaryAsync(
                        checkpoint, resumed, token).ConfigureAwait(false);
                    // A null Accepted means no decision has been made yet. A stored true or false
                    // skips the wait when resuming.
                    if (visit.Accepted == null)
                    {
                        // The timing pause exists only while waiting on a source with input, and
                        // it is disposed even if the wait throws.
                        var channelWait = visit.Source?.Settings.HasInput == true
                            ? new TiledTimingPause(
                                _owner.GlobalProcessingBar?.TiledTimingClock)
                            : null;
                        try
                        {
                            visit.Accepted = await WaitForLayerInputAsync(
                                visit.Source, _layerIoExecutor, _board,
                                () => HasOriginalConnection,
                                inputs => LayerInputSafe(inputs, token),
                                _lease, token, Record).ConfigureAwait(false);
                            RequireOriginalConnection(token);
                        }
                        finally { channelWait?.Dispose(); }
                    }
                    // A rejected visit finishes its steps as unmarked and runs neither transition.
                    if (visit.Accepted == false)
                    {
                        foreach (var step in visit.Steps) layers.FinishStep(step, checkpoint, false);
                        layers.FinishVisit(visit);
                        PersistLayers();
                        continue;
                    }
                    // The HistoryPrepared flag stops a resumed visit from preparing the same
                    // output again.
                    if (!visit.HistoryPrepared)
                    {
                        if (_preparedOutputScope != null)
                            await _preparedOutputScope
                                .PrepareAcceptedLayerAsync(visit.Output.Capture(), token)
                                .ConfigureAwait(false);
                        visit.HistoryPrepared = true;
                    }
                    if (!visit.BeforeCompleted)
                    {
                        await RunLayerTransitionAsync(
                            visit.Source, LayerOutputTrigger.BeforeMarking)
                            .ConfigureAwait(false);
                        visit.BeforeCompleted = true;
                    }
                    foreach (var step in visit.Steps)
                    {
                        token.ThrowIfCancellationRequested();
                        if (step.Finished) continue;
                        await PauseAtBoundaryAsync(
                            checkpoint, resumed, token).ConfigureAwait(false);
                        // Motion happens only when the tile changes. Progress reports a 1-based
                        // tile index against the count of all plan tiles.
                        if (!ReferenceEquals(currentTile, step.Tile))
                        {
                            PublishActiveTile(step.Tile.Index);
                            progress?.Invoke(step.Tile.Index + 1,
                                plan.Tiles.Count);
                            // Moving and Arrived bracket the move, so the checkpoint can show
                            // whether a move was cut off.
                            checkpoint.Moving(step.Tile);
                            await move(step.Tile, token).ConfigureAwait(false);
                            checkpoint.Arrived(step.Tile);
                            currentTile = step.Tile;
                        }
                        await PauseAtBoundaryAsync(
                            checkpoint, resumed, token).ConfigureAwait(false);
                        // After motion/arrival and before the mark request.
                        if (_verifyAdditionalAxes != null)
                            await _verifyAdditionalAxes(token)
                                .ConfigureAwait(false);
                        // The tile is partitioned again from the live plan, because a resumed
                        // checkpoint holds run indices and not run contents.
                        if (!ReferenceEquals(currentRunTile, step.Tile))
                        {
                            currentRuns = LayerIoPlan.Partition(
                                plan.GetTileGroups(step.Tile, token), token);
                            currentRunTile = step.Tile;
                        }
                        // Guards against the plan yielding different runs than at build time.
                        // Marking a mismatched run would send the wrong layer's groups.
                        if (step.RunIndex >= currentRuns!.Count
                            || currentRuns[step.RunIndex].Source
                                != visit.Source)
                        {
                            throw new InvalidOperationException(
                                "The frozen tiled layer identity changed.");
                        }
                        await mark(step.Tile,
                            currentRuns[step.RunIndex].Groups,
                            token).ConfigureAwait(false);
                        // A step is finished only after mark returns, so a step interrupted
                        // mid-mark is marked again on resume.
                        layers.FinishStep(step, checkpoint, true);
                    }
                    // The visit is finished and persisted before the after-marking transition, so
                    // its completed output counts even if that transition fails.
                    layers.FinishVisit(visit);
                    PersistLayers();
                    if (!visit.AfterCompleted)
                    {
                        await RunLayerTransitionAsync(
                            visit.Source, LayerOutputTrigger.AfterMarking)
                            .ConfigureAwait(false);
                        visit.AfterCompleted = true;
                    }
                }
                // A final persist covers a checkpoint whose visits were all finished before this
                // call.
                PersistLayers();
                // When no visit produced optical output, the prepared output scope is told to
                // skip.
                if (!layers.AnyOptical) _preparedOutputScope?.SkipWithoutOutput();
                return layers.AnyOptical;
            }
            catch (Exception ex)
            {
                // The failure is recorded so that an error from the final stop can be attached to
                // it rather than replacing it.
                failure = ex;
                throw;
            }
            finally
            {
                // If the run succeeded, a stop error propagates by itself. If the run already
                // failed, the stop error is stored in the original exception's Data and the
                // original is rethrown.
                try { await StopHardwareAsync().ConfigureAwait(false); }
                catch (Exception ex) when (failure != null)
                {
                    failure.Data["CC3D.Tiling.FinalStopFailure"] = ex;
                }
            }
        }
        }
    }
}

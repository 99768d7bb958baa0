using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using OccPoint = TELVIBEX.Occt.Pnt;

#nullable disable

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// The ordered normal 3D run. The layer runs are prepared (and so validated) before anything
    /// reaches the board; then each copy goes through them in order. Per layer run: its input is
    /// waited for (an unmet input ends the round as skipped), its variable-text history is
    /// recorded, its before-marking output is written, its batches run one submission per repeat
    /// (host I/O tracks between them run on the host), and its after-marking output is written.
    /// Each submission starts where the previous one ended. A cancel throws; a failed compile or
    /// submission ends the round with false. Submissions that are not streamable (repeat copies or
    /// analog output) compile repeatable, as in the single F2 round; useWallClockTiming is taken
    /// from the caller and changes nothing here.
    /// </summary>
    private async Task<bool> ExecutePreparedOrderedNormalThreeDAsync(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        IDisposable lease,
        CancellationToken cancellationToken,
        bool streamable,
        CC3DAnalogPowerOutput analogPowerOutput,
        int? repeatCopies,
        Action<int> copyCompleted,
        Func<bool> returnOriginRequested,
        Action noFieldContent,
        Action<MarkOutputAttribution> compiledOutputSources,
        Action<string> compiledFieldClipNotice,
        Func<bool> canReturnOrigin,
        Action<Exception> originReturnFailureObserved,
        AutoTextMarkingState autoTextState = null,
        Action layerConditionsNotMet = null,
        Action<ProductionLogRecord> productionLogEvent = null,
        bool useWallClockTiming = false,
        INormalThreeDCc3dExecutor executor = null)
    {
        var runs = PrepareOrderedLayerRuns(groups, context, cancellationToken);
        if (runs.Count == 0)
        {
            noFieldContent?.Invoke();
            return false;
        }
        // The window's executor is the one its stop reaches.
        executor ??= _NormalThreeDProcessingExecutor;
        var output = new MarkOutputAttribution.Collector();
        var position = new OccPoint(0, 0, 0);
        var positionTransformed = false;
        for (int copy = 0; copy < (repeatCopies ?? 1); copy++)
        {
            foreach (var run in runs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await WaitForLayerInputAsync(run.Source, executor, board, null, null, lease,
                        cancellationToken, productionLogEvent).ConfigureAwait(false))
                {
                    layerConditionsNotMet?.Invoke();
                    return false;
                }
                await CommitLayerRunAutoTextHistoryAsync(run, context, laserType, autoTextState, position,
                    positionTransformed, cancellationToken).ConfigureAwait(false);
                await WriteLayerOutputAsync(run.Source, LayerOutputTrigger.BeforeMarking, executor, board, null,
                    null, lease, cancellationToken, productionLogEvent).ConfigureAwait(false);
                foreach (var item in run.Items)
                    for (int repeat = 0; repeat < item.Repeats; repeat++)
                        foreach (var part in SplitAtHostIo(item.Batch.CreateGroupsForRepeat(repeat, cancellationToken)))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // A host I/O track always stands alone in its part.
                            var first = part[0].Tracks[0];
                            if (first.IsInputWait)
                            {
                                await WaitForCc3dInputsAsync(board, executor, first, lease, cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                            if (first.IsOutputWrite)
                            {
                                await WriteCc3dOutputsAsync(board, executor, first, lease, cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                            // Controls without geometry (a batch whose geometry was clipped away, or
                            // delays between host I/O tracks) leave nothing to compile.
                            if (!item.Geometry || !part.Any(group => group.Tracks.Any(ObjectEngravingStageBatch.IsGeometry)))
                                continue;
                            var document = await CompilePreparedNormalThreeDAsync(part, context, !streamable, laserType,
                                cancellationToken, noFieldContent, null, compiledFieldClipNotice,
                                item.Batch.Occurrence?.RepeatCount > 0
                                    ? new ObjectEngravingStageIteration(item.Batch.Occurrence, repeat, 0)
                                    : null,
                                position, positionTransformed).ConfigureAwait(false);
                            if (document is null)
                                return false;
                            // The origin return is kept between submissions and done once the
                            // round has ended.
                            if (!TryCreateNormalThreeDExecutionRequest(board.DevicePath, document, CC3DExecutionMode.Mark,
                                    laserType, out var request, 1000000, 0, null, null, returnOriginRequested,
                                    canReturnOrigin, originReturnFailureObserved, false, true, true, analogPowerOutput,
                                    true, null, false, null))
                                throw new InvalidOperationException($"CC3D marking does not support laser type {laserType}.");
                            if (!await _ExecuteCc3dRequestWithSafetyAsync(board, request, lease, cancellationToken, executor)
                                    .ConfigureAwait(false))
                                return false;
                            output.AddOutput(document.RuntimeOutputAttribution);
                            position = document.RuntimeFinalSourcePositionMm.Value;
                            positionTransformed = true;
                        }
                await WriteLayerOutputAsync(run.Source, LayerOutputTrigger.AfterMarking, executor, board, null,
                    null, lease, cancellationToken, productionLogEvent).ConfigureAwait(false);
            }
            copyCompleted?.Invoke(copy + 1);
        }
        compiledOutputSources?.Invoke(output.Capture());
        if (returnOriginRequested?.Invoke() != false)
        {
            try { await executor.ReturnOriginBetweenSubmissionsAsync(lease).ConfigureAwait(false); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                originReturnFailureObserved?.Invoke(error);
            }
        }
        return true;
    }

    /// <summary>
    /// The ordered run of one multi-file job: the same loop, on the run's executor, reporting its
    /// output, an empty field and a skipped layer to the run's observer.
    /// </summary>
    private Task<bool> ExecuteMultiFileCc3dAsync(
        INormalThreeDCc3dExecutor executor,
        IDisposable lease,
        MultiFileCc3dOutputObserver observer,
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        CC3DAnalogPowerOutput analog,
        AutoTextMarkingState autoText,
        Func<bool> canReturnOrigin,
        Action<Exception> originReturnFailed,
        CoreContext logContext,
        CancellationToken cancellationToken)
        => ExecutePreparedOrderedNormalThreeDAsync(board, groups, context, laserType, lease, cancellationToken,
            analog == null, analog, null, null, null, observer.ObserveEmpty, observer.ObserveOutput, null,
            canReturnOrigin, originReturnFailed,
            autoTextState: autoText,
            layerConditionsNotMet: observer.ObserveLayerSkip,
            productionLogEvent: entry => PublishProductionLog(entry, logContext),
            executor: executor);

    /// <summary>
    /// A layer I/O event of a normal 3D round goes to the production log of the context the round
    /// started in; hardware-dark runs write none, as the tiled session's records.
    /// </summary>
    private static void PublishProductionLog(ProductionLogRecord entry, CoreContext context)
    {
        if (!MarkPipelineTimingLog.IsHardwareDarkRun)
            context?.TryRecordProductionLog(entry);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

#nullable disable

namespace TELVIBEX.Window
{
    public partial class MainWindow : IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Validates the board and pen groups, then dispatches to tiled output, then to ordered
        /// output, and otherwise sends a single F2 job. Returns false when compilation yields no
        /// document.
        /// </summary>
        public async Task<bool> ExecuteNormalThreeDProcessingRoundAsync(
            LaserBoardConnection board, IReadOnlyList<TELVIBEXPenGroup> penGroups, IDisposable operationLease, CancellationToken cancellationToken,
            int? repeatCopies, Action<int> copyCompleted, Func<bool> returnOriginRequested, Action noFieldContent,
            Action<MarkOutputAttribution> compiledOutputSources, AutoTextMarkingState autoTextState,
            Action<Exception> originReturnFailureObserved, Action layerConditionsNotMet)
        {
            // The request is logged before validation, so rejected calls still leave a record. The
            // null-conditional reads tolerate a null board or pen group list.
            HardwareRuntimeLog.Write("UI.CC3D.ProcessingRoundRequested", null, new Dictionary<string, object>
            {
                ["normalModeActive"] = IsNormalThreeDMarkModeActive,
                ["boardPath"] = board?.DevicePath,
                ["penGroups"] = penGroups?.Count,
            }, null);
            if (!IsNormalThreeDMarkModeActive)
                throw new InvalidOperationException("CC3D XYZ output is not available in the active extension workflow.");
            if (board is null || string.IsNullOrWhiteSpace(board.DevicePath))
                throw new InvalidOperationException("A single CC3D board with a device path is required.");
            // Filtering runs before the empty check, so a round whose groups are all filtered out
            // throws.
            penGroups = LayerOutputPolicy.FilterGroups(penGroups);
            if (penGroups is null || penGroups.Count == 0)
                throw new InvalidOperationException("The CC3D round contains no pen groups.");
            // Tiled output takes precedence over ordered output. It does not receive the
            // origin-return or no-field-content callbacks.
            if (IsTiledOutputActive)
                return await ExecuteTiledNormalThreeDProcessingRoundAsync(board, penGroups, operationLease, cancellationToken, repeatCopies,
                    copyCompleted, compiledOutputSources, autoTextState, layerConditionsNotMet);
            if (RequiresOrderedNormalProcessing(penGroups))
                return await ExecuteOrderedNormalThreeDProcessingRoundAsync(board, penGroups, operationLease, cancellationToken, repeatCopies,
                    copyCompleted, returnOriginRequested, noFieldContent, compiledOutputSources, autoTextState, originReturnFailureObserved, layerConditionsNotMet);

            var operationId = MarkPipelineTimingLog.NewOperationId("cc3d-f2-prepare");
            var stopwatch = Stopwatch.StartNew();
            MarkPipelineTimingLog.Write(operationId, "Started", "CC3D.F2.Prepare", null, null, null, null);
            _RefreshThreeDWorkflow();
            var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize, null);
            var laserType = LaserDeviceState.CurrentType;
            var analog = LoadCc3dAnalogPowerOutput(CC3DExecutionMode.Mark, laserType);
            await CommitAutoTextHistoryAsync(penGroups, context, laserType, autoTextState, noFieldContent, cancellationToken);
            MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.F2.CompilationContext", stopwatch.ElapsedMilliseconds, null, null, null);
            stopwatch.Restart();

            // A prewarmed preparation is only used for a single pass with no analog power output.
            // Repeat copies or analog output always compile from scratch.
            var prepared = repeatCopies.HasValue || analog is not null ? null : TakeNormalF2Preparation(penGroups, context, laserType);
            CC3DCompiledStream stream;
            // A stream is opened only in that same case. Otherwise the stream stays null and the
            // whole document is compiled below.
            if (!repeatCopies.HasValue && analog is null)
                stream = prepared?.Binary.Open(cancellationToken)
                    ?? StartPreparedNormalThreeDStream(penGroups, context, laserType, cancellationToken, noFieldContent,
                        NotifyNormalThreeDFieldClipping, compiledOutputSources, null, null, false, 500000);
            else
                stream = null;

            // A null stream is allowed in await using. Disposal is then skipped.
            await using (stream)
            {
                if (prepared != null)
                {
                    if (prepared.FieldClipNotice != null)
                        NotifyNormalThreeDFieldClipping(prepared.FieldClipNotice);
                    // A prewarmed stream is awaited to full completion before its attribution is
                    // reported and the job is sent.
                    var prewarmed = await stream.Completion;
                    compiledOutputSources?.Invoke(prewarmed.RuntimeOutputAttribution);
                }
                // Hit means a prewarmed preparation was reused. Miss means it was compiled now or
                // skipped.
                MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.F2.PrewarmLookup", null, prepared == null ? "Miss" : "Hit", null, null);

                // With a stream, Ready gives the document while the rest may still be compiling.
                // Without one, the full compile has to finish first.
                var document = stream is null
                    ? await CompilePreparedNormalThreeDAsync(penGroups, context, true, laserType, cancellationToken, noFieldContent,
                        compiledOutputSources, null, null, null, false, 500000)
                    : await stream.Ready;
                MarkPipelineTimingLog.Write(operationId, "StageCompleted", stream is null ? "CC3D.F2.Compile" : "CC3D.F2.BinaryHeader",
                    stopwatch.ElapsedMilliseconds, null, null, null);
                stopwatch.Restart();
                // This check comes before the null check so that a cancelled round throws instead
                // of returning false.
                cancellationToken.ThrowIfCancellationRequested();
                if (document is null)
                    return false;

                LogSubResolutionContourOmissions(document.Summary.OmittedSubResolutionContourCount);
                // The board check compares object references. A reconnect that replaces the
                // service's connection object fails it, even for the same physical device. The
                // copy callback converts the long count to int.
                if (!TryCreateNormalThreeDExecutionRequest(board.DevicePath, document, CC3DExecutionMode.Mark, laserType, out var request,
                        1000000, 0, repeatCopies,
                        copyCompleted == null ? null : new Action<long>(copies => copyCompleted((int)copies)),
                        returnOriginRequested,
                        () => ReferenceEquals(LaserHardwareServiceFactory.BoardManager.ActiveBoard, board),
                        error => originReturnFailureObserved?.Invoke(error),
                        true, true, true, analog, false, null, false, null))
                    throw new InvalidOperationException($"CC3D marking does not support laser type {LaserDeviceState.CurrentType}.");
                MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.F2.ExecutionRequest", stopwatch.ElapsedMilliseconds, null, null, null);

                var executed = await _ExecuteCc3dRequestWithSafetyAsync(board, request, operationLease, cancellationToken, null).ConfigureAwait(false);
                // The final summary is logged only for a stream that finished successfully, so a
                // faulted or unfinished stream is never awaited here.
                if (stream is not null && stream.Completion.IsCompletedSuccessfully)
                    LogSubResolutionContourOmissions((await stream.Completion.ConfigureAwait(false)).Summary.OmittedSubResolutionContourCount);
                return executed;
            }
        }

#if false // repeats: RunTiledAsync has no caller and reads fields declared nowhere; IsNormalThreeDMarkModeActive is built in MainWindow.ToolbarsAndModes.cs, IsTiledOutputActive in MainWindow.TiledWorkspace.cs
        /// <summary>
        /// Marks tiles through a reconnect-aware runner. Later attempts resume from the
        /// checkpoint's next tile, and a stop request or board change ends the run.
        /// </summary>
        private async Task RunTiledAsync(
            LaserBoardConnection board, NormalThreeDCompilationContext context, LaserPhysicalType laserType,
            TiledMarkingSettings settings, IDisposable lease, bool preview, Action<MarkOutputAttribution> completedOutput, Action marked,
            TiledMarkingPlan plan, Action<int, int> progress, long? expectedStopGeneration, CancellationToken cancellationToken)
        {
            // The stop generation is pinned for the whole run. Any later change to the field
            // counts as a stop request.
            var stopGeneration = expectedStopGeneration ?? Volatile.Read(in _tiledOutputStopGeneration);

            void ThrowIfStopped(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                // A changed generation cancels the run even when the token itself was never
                // cancelled.
                if (Volatile.Read(in _tiledOutputStopGeneration) != stopGeneration)
                    throw new OperationCanceledException(token);
            }

            ThrowIfStopped(cancellationToken);
            if (MultiHeadLayoutStore.Load().Enabled)
                throw new InvalidOperationException(TilingText.T("MultiHeadCombinationUnsupported"));
            var expectedPath = board?.DevicePath ?? throw new InvalidOperationException(TilingText.T("BoardError"));
            var expectedIdentity = board.StableId;
            var currentBoard = board;
            long? continuedGeneration = null;
            var markReported = false;
            var completedSources = new MarkOutputAttribution.Collector();
            // Preview runs get no recovery object, so they never persist checkpoints.
            var recovery = preview ? null : CC3DStartRecovery.ForLease(lease, expectedPath);
            var recoverableFailure = CaptureTiledRecoverableFailure(preview, null);
            // The path is published for reconnect handling and cleared in the finally block on
            // every exit.
            if (!preview)
                Volatile.Write(ref _TiledReconnectDevicePath, expectedPath);

            try
            {
                await TiledMarkingReconnectRun.ExecuteAsync(async (checkpoint, isReconnect, attemptToken) =>
                {
                    var laser = LaserProtocolServices.GetLaserService();
                    // The board is cleared and prepared only on the first attempt. Reconnect
                    // attempts resume on the board as it is.
                    if (!isReconnect)
                    {
                        await ClearCc3dAsync(laser.BoardConnection, attemptToken);
                        await PrepareNormalThreeDBoardAsync(laser.BoardConnection, laserType, attemptToken: attemptToken);
                    }
                    var quality = TELVIBEX.Core.Settings.ParameterSettingsStore.Load().ExportQuality;
                    // The connection is reread because a reconnect may replace it.
                    currentBoard = laser.BoardConnection;
                    // One raster task per attempt is shared by every tile, and each tile awaits
                    // the same result.
                    var raster = NormalThreeDRasterTileMaterializer.CreateAsync(context.Core, context.SelectionFilter, context.GeometryTolerance, context.FieldCenter, context.FieldCenterMode,
                        context.SmallLineWidthPixels, context.FieldSize, settings, laserType, marsOptics: TELVIBEX.Core.Settings.ParameterSettingsStore.Load().MarsOptics, algorithmVersion: context.EngineVersion,
                        angleStepDegrees: quality.TypicalLineTurningStepDegrees);
                    if (preview)
                    {
                        await raster;
                        return;
                    }
                    // Raster mode repeats the same raster Copies times, with a minimum of one.
                    // Copies 0 gives 1 pass. Other modes run one pass per plan tile.
                    int count = settings.Mode == TilingMode.Raster ? Math.Max(1, settings.Copies) : plan.Count;
                    // A reconnect without a checkpoint pins the stop generation. The predicate
                    // passed to the runner reports whether it is set.
                    continuedGeneration = checkpoint is null && isReconnect
                        ? stopGeneration
                        : null;
                    // Known start times from the checkpoint go in first. Uncertain indexes are
                    // added as null only where no known time exists.
                    var startTimes = new Dictionary<int, UncertainCc3dOperationGuard.LaserStartTime?>();
                    if (checkpoint is not null)
                    {
                        foreach (var start in checkpoint.DownPositions)
                            startTimes[start.Key] = start.Value;
                        foreach (var start in checkpoint.StartTimesUncertain)
                            startTimes.TryAdd(start, null);
                    }
                    await TiledMarkingExecutor.ExecuteAsync(count, async (index, token) =>
                    {
                        currentBoard = LaserProtocolServices.GetLaserService().BoardConnection;
                        var bytes = await raster.WaitAsync(token);
                        return new TiledMarkingTileBatch(index, [new CC3DB1Tile(index, 0, bytes)]);
                    }, async (tile, token) => throw new InvalidOperationException("The normal 3D tiling process stopped."), lease.ExtendAsync,
                        async (tile, token) =>
                        {
                            var live = LaserProtocolServices.GetLaserService();
                            // The live board must match both the path and the stable id captured
                            // at the start. Reconnecting to a different board aborts with R1003.
                            if (live.BoardConnection is not { } liveBoard || !TiledMarkingArtifactLayout.SameIdentity(expectedPath, liveBoard.DevicePath, expectedIdentity, liveBoard.StableId))
                                throw new InvalidOperationException(TilingText.T("R1003"));
                            var tileStarts = new UncertainCc3dOperationGuard.LaserStartTime?[tile.BinPaths.Count];
                            for (var i = 0; i < tile.BinPaths.Count; i++)
                                tileStarts[i] = TiledMarkingExecutionCheckpoints.StartValue(
                                startTimes,
                                TiledMarkingArtifactLayout.Entries(plan.Mode, plan.Count, tile.Index, laserType)[i]);
                            // Completed starts are folded before anything is written. A failed
                            // fold aborts before the tile reaches the board.
                            if (!TiledMarkingExecutionCheckpoints.FoldCompletedStarts(recovery, liveBoard.DevicePath, tile.Index, laserType, tileStarts))
                                throw new InvalidOperationException(TilingText.T("R1003"));
                            // The guard stays active through the write, copy and confirmation, and
                            // is disposed when the tile finishes.
                            using var guard = TiledMarkingExecutionCheckpoints.Activate(recovery);
                            await CC3DRawService.WriteCommandAsync(live.BoardConnection, tile, token);
                            using var copy = await Cc3dManagedTransferSerialization.SerializeForTransferAsync(TELVIBEX.Core.Settings.ParameterSettingsStore.Load().TransferMode,
                                async serializedToken => await CC3DRawService.CopyAsync(live.BoardConnection, token: serializedToken),
                                token);
                            var copyToken = await CC3DRawService.PrepareRepeatedCopyAsync(
                                live.BoardConnection, 1, null, token);
                            // A null copy token skips confirmation. A rejected confirmation aborts
                            // with R1004.
                            if (copyToken is not null && !await CC3DRawService.WaitForCopyConfirmationAsync(
                                    live.BoardConnection, copyToken, DuplicateControllerOutputRejected, token))
                                throw new InvalidOperationException(TilingText.T("R1004"));
                            // The checkpoint is persisted only after the tile's copy is confirmed.
                            // Non-raster modes keep only this tile's entries.
                            if (recovery is not null)
                                TiledMarkingExecutionCheckpoints.Persist(
                                recovery,
                                plan.Mode == TilingMode.Raster ? startTimes : TiledMarkingExecutionCheckpoints.ForTileEntries(
                                    startTimes,
                                    TiledMarkingArtifactLayout.Entries(plan.Mode, plan.Count, tile.Index, laserType)),
                                guard.ActiveTimes(),
                                null);
                            // Output is reported once per run, from the first completed tile. The
                            // flag lives outside the retry loop, so reconnect attempts never
                            // report it again.
                            if (!markReported)
                            {
                                var active = plan.Mode == TilingMode.Raster ? plan.RasterRegion.Source
                                    : plan.Tiles[tile.Index].SourceBoundsUm.Value;
                                var output = await raster;
                                // Z is bounded to -2..2. Focus ranges are converted from mm to µm,
                                // so 1.5 to 3 mm becomes 1500 and 3000.
                                new Cc3dOutputSourceResolver().Update(output, new DirectPositionAxisMapper(
                                        new MachineBounds(0, context.FieldSize.Width, 0, context.FieldSize.Height, -2, 2),
                                        ReliefExecutionSizing.FocusMeasurementRanges(laserType)
                                            .SelectMany(range => new[] { range.FromMm * 1000d, range.ToMm * 1000d }),
                                        Cc3dManagedTransferSerialization.ModelDirectReadbackLimit),
                                    new LockedCc3dActiveSource(active, new SourceMappingDomain(context.Core.DisplayUnit,
                                        context.Core.DrawingObjectArrayGeometryVersion, context.Core.StateVersion,
                                        context.Core.ContourSelectionFilterVersion, context.Core.MaterialVersion)));
                                completedSources.Add(output.OutputMarkingSource);
                                marked();
                                markReported = true;
                            }
                        }, isReconnect ? checkpoint?.NextTile ?? 0 : 0, attemptToken, DefaultCc3dBusyBackoff);
                }, async (checkpoint, token) =>
                {
                    // Once a stop has been requested, the reconnect wait fails instead of
                    // resuming.
                    if (Volatile.Read(in _tiledOutputStopGeneration) != stopGeneration)
                        throw new InvalidOperationException(TilingText.T("R1004"));
                    // Cancellation with an unchanged generation is turned into an R1004 failure,
                    // and the generation is pinned for the runner.
                    try { await _WaitTiledBoardAsync(token); }
                    catch (OperationCanceledException) when (Volatile.Read(in _tiledOutputStopGeneration) == stopGeneration)
                    { continuedGeneration ??= stopGeneration; throw new InvalidOperationException(TilingText.T("R1004")); }
                }, cancellationToken, () => continuedGeneration is not null,
                recoverableFailure).ConfigureAwait(false);
            }
            finally
            {
                // Only non-preview runs touched reconnect state, so only they reset it.
                if (!preview)
                {
                    _TiledReconnect?.Reset();
                    Volatile.Write(ref _TiledReconnectDevicePath, null);
                }
            }
        }

        private bool IsNormalThreeDMarkModeActive => IsThreeDExportProfileActive;

        private bool IsTiledOutputActive => _markProductionMode == MarkProductionMode.Tiled;
#endif

    }
}

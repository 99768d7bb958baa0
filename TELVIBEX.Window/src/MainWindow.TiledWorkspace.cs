/*
 * Checks that a tiled marking plan can be driven on the XY table. It turns out-of-range tile
 * positions into advice on moving the workpiece, and exports every tile as a compiled CC3D trace
 * into one JSON file. It also starts and stops Relief workspace red-light previews, either as a
 * tiled direct run or as a single coordinator run on the active board. The fields
 * _ReliefWorkspacePreviewRun and _ReliefWorkspacePreviewCompletion are shared between starting a
 * preview and answering whether it is still active. Tile compilation filters layers for real
 * output, returns null when no groups remain, and throws if the compiler fails.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindow : TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput,
        TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput,
        TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Checks run in this order: null arguments, each axis and positioning setting, origin
        /// rules for the split mode, whole-plan reach, then each tile's absolute target. A reach
        /// failure therefore surfaces as one readable message before any single tile's limit error.
        /// Per-tile failures surface as ArgumentOutOfRangeException carrying the tile and limits in
        /// Data.
        /// </summary>
        internal static void ValidateTilingRunTravel(TiledMarkingPlan plan, TiledMarkingSettings settings)
        {
            ArgumentNullException.ThrowIfNull(plan);
            ArgumentNullException.ThrowIfNull(settings);
            settings.XAxis.Validate();
            settings.YAxis.Validate();
            settings.Positioning.Validate();
            // A continuous split must start its first block at the recorded
            // table position.
            if (settings.Split.TableOriginReference == TileTableOriginReference.CapturedFirstTileCenter
                && (plan.Tiles.First().TableX != settings.Split.TableOriginX
                    || plan.Tiles.First().TableY != settings.Split.TableOriginY))
            {
                // Only the first tile of plan.Tiles is compared, not of ExecutionTiles, and the
                // coordinates must match exactly. First() throws if the plan has no tiles, but
                // only when this reference mode is selected.
                throw new InvalidOperationException("连续分图的首块必须位于记录位置，请重新记录首块中心。");
            }
            // In-place single test engraves the already-recorded block and
            // never moves to a new station; reject any platform work-position move.
            if (settings.Split.TableOriginReference == TileTableOriginReference.SelectedTileCenter)
            {
                // Passes only with the selected-block-only flag set, exactly one execution tile, a
                // negative WorkEndPreset (no end move), and that tile sitting exactly on the
                // recorded origin. Any other combination is rejected.
                TiledMarkingTile[] tiles = plan.ExecutionTiles.ToArray();
                if (!settings.Split.SelectedBlockOnly || tiles.Length != 1 || settings.Positioning.WorkEndPreset >= 0
                    || tiles[0].TableX != settings.Split.TableOriginX || tiles[0].TableY != settings.Split.TableOriginY)
                {
                    throw new InvalidOperationException("原地单块试打不允许平台定位位移，请重新选择分块并记录当前位置。");
                }
            }
            // Before any tile is started, check that every block can be reached,
            // so no partial table run begins.
            string? reach = TiledReachAdvice(plan, settings, enforcedOnly: true);
            // enforcedOnly is true here, so an axis with soft limits switched off never stops the
            // run. Any non-null advice text becomes the exception message unchanged.
            if (reach is not null) throw new InvalidOperationException(reach);
            // Validate each block's absolute table target against its axis limits.
            foreach (TiledMarkingTile tile in plan.ExecutionTiles)
            {
                // Index is zero-based, and the message uses the 1-based number shown to the user.
                ValidateTileAxisTarget(tile.Index + 1, "X", settings.XAxis, tile.TableX);
                ValidateTileAxisTarget(tile.Index + 1, "Y", settings.YAxis, tile.TableY);
            }
        }

        // Reports how the workpiece must be moved (or how large a field would be
        // needed) when the table cannot reach every block. With enforcedOnly,
        // axes whose soft limits are disabled never block.
        internal static string? TiledReachAdvice(TiledMarkingPlan plan, TiledMarkingSettings settings, bool enforcedOnly = false)
        {
            // A null plan gives null through the null-conditional operator. A null plan, no
            // execution tiles or null settings all mean there is no advice.
            List<TiledMarkingTile>? tiles = plan?.ExecutionTiles.ToList();
            if (tiles is null || tiles.Count == 0 || settings is null) return null;
            // directions may differ per axis (e.g. X opposite, Y aligned)
            List<string> moves = [];
            double fieldNeeded = 0;
            // Y is checked only if X produced no hard failure, because of the ??. Both calls
            // append to the same moves list and raise the same fieldNeeded, so the text can
            // combine a move on each axis.
            string? hard =
                ReachAxis(settings.XAxis, tiles.Min(t => t.TableX), tiles.Max(t => t.TableX), plan.TableDirectionX, plan.TableOriginX, plan.Bounds.Width, plan.TileWidthMm, enforcedOnly, "ReachAxisX", "ReachRight", "ReachLeft", moves, ref fieldNeeded)
                ?? ReachAxis(settings.YAxis, tiles.Min(t => t.TableY), tiles.Max(t => t.TableY), plan.TableDirectionY, plan.TableOriginY, plan.Bounds.Height, plan.TileHeightMm, enforcedOnly, "ReachAxisY", "ReachUp", "ReachDown", moves, ref fieldNeeded);
            if (hard is not null) return hard;                 // can't be reached at all
            if (moves.Count == 0) return null;                 // reachable as-is
            // Each axis contributes at most one move phrase, and these are joined with the
            // localized separator.
            string text = TilingText.F("ReachMove",
                string.Join(TilingText.T("ReachJoin"), moves));
            // fieldNeeded holds the largest field size any axis asked for. It is rounded up before
            // being added as an alternative to moving.
            if (fieldNeeded > 0)
            {
                // moving alone may suffice, or a larger field is needed
                text += TilingText.F("ReachOrField", Math.Ceiling(fieldNeeded));
            }
            return text;
        }

        /// <summary>
        /// Returns a hard message when the span of tile positions exceeds the axis travel.
        /// Otherwise it may add one move phrase and update field, then returns null. Example:
        /// limits −50..50, tiles at 20..70, direction 1. The demand is 50, which fits in the span
        /// of 100. Because needMax 70 exceeds 50, move is −20, reported with the towardsMinus text
        /// as 20. With direction −1 the same case gives +20 and the towardsPlus text.
        /// </summary>
        private static string? ReachAxis(TELVIBEX.Laser.Protocol.CC3D.CC3DXYAxisSettings axis, double needMin, double needMax,
                                         int direction, double corner, double extent, double tile, bool enforcedOnly,
                                         string axisName, string towardsPlus, string towardsMinus, List<string> moves, ref double field)
        {
            if (enforcedOnly && !axis.SoftLimitsEnabled) return null;   // disabled limits can't block
            // Only this exact pair of limits is treated as unset; any other values are checked.
            if (axis.MinimumMm == -100 && axis.MaximumMm == 100) return null;   // unconfigured limits can't block
            double span = axis.MaximumMm - axis.MinimumMm;
            double demand = needMax - needMin;
            // Non-finite or non-positive travel gives no advice at all, rather than an error.
            if (!double.IsFinite(span) || span <= 0) return null;
            // A demand wider than the axis travel cannot be reached by moving
            // the workpiece.
            if (demand > span + 1e-6)
                return TilingText.F("ReachTooBig", TilingText.T(axisName), Math.Ceiling(demand), Math.Floor(span), Math.Ceiling(extent - span));
            // The upper limit is tested first. The lower limit matters only when the top fits. A
            // 1e-6 tolerance keeps positions that sit exactly on a limit from producing a move.
            double move = needMax > axis.MaximumMm + 1e-6
                ? -((needMax - axis.MaximumMm) * direction)
                : needMin < axis.MinimumMm - 1e-6 ? (axis.MinimumMm - needMin) * direction : 0;
            if (move == 0) return null;
            moves.Add(TilingText.F(move > 0 ? towardsPlus : towardsMinus, Math.Ceiling(Math.Abs(move))));
            // field: the size the work area would need to cover the remaining
            // extent from the reachable far end of the table
            double far = direction > 0 ? axis.MaximumMm - corner : corner - axis.MinimumMm;  // direction-aware, matches the plan
            // Example: extent 200, far 60, tile 100 gives need = 2·(200−60)−100 = 180. That
            // exceeds the tile size, so field becomes at least 180. When need is not larger than
            // one tile, no field suggestion is made.
            double need = 2 * (extent - far) - tile;
            if (need > tile + 1e-6) field = Math.Max(field, need);
            return null;
        }

        /// <summary>
        /// Only ArgumentOutOfRangeException is enriched. Other exceptions from ValidateTilingTarget
        /// pass through untouched.
        /// </summary>
        private static void ValidateTileAxisTarget(int number, string axisName, TELVIBEX.Laser.Protocol.CC3D.CC3DXYAxisSettings axis, double target)
        {
            try
            {
                ValidateTilingTarget(axis, target);
            }
            catch (ArgumentOutOfRangeException failure)
            {
                // Attach the block and the limits so the caller can report the
                // same tile the user sees.
                failure.Data["XY.Limit.Axis"] = TilingText.F("TileAxis", number, axisName);
                failure.Data["XY.Limit.Target"] = target;
                failure.Data["XY.Limit.Minimum"] = axis.MinimumMm;
                failure.Data["XY.Limit.Maximum"] = axis.MaximumMm;
                // The bare throw rethrows the same exception object with its original stack trace
                // and the Data entries added above.
                throw;
            }
        }

        /// <summary>
        /// Steps: build the trajectory, capture settings and the plan, ask for a path, then stream
        /// JSON into a staging file. The staging file is renamed onto the chosen file only after
        /// every tile has been written. Any exception becomes a warning, and the finally block
        /// removes a staging file that was never moved.
        /// </summary>
        private void ExportTiledWorkspaceTrajectories()
        {
            // Exports every block of the execution plan as its own compiled
            // program, together with its table position and compensation.
            if (!_TryBuildNormalThreeDTrajectory(out List<TELVIBEXPenGroup> groups, out List<LaserTrack> flattened, true, true))
            {
                // If the trajectory cannot be built, the method returns without a dialog or a
                // file.
                return;
            }

            string? stagingPath = null;
            try
            {
                TiledMarkingSettings settings = CaptureTiledOutputSettings();
                // requireDatum is false, so the export does not depend on a recorded table datum.
                TiledMarkingPlan plan = CreateTiledOutputPlan(groups, settings, _CurrentThreeDFieldSize, requireDatum: false);
                NormalThreeDCompilationContext context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
                LaserPhysicalType laserType = LaserDeviceState.CurrentType;
                SaveFileDialog dialog = new()
                {
                    Title = Tr.T("ThreeDWorkflow_ExportTrajectoryTitle"),
                    Filter = "SOLROVIA tiled trace (*.tiledtrace.json)|*.tiledtrace.json",
                    DefaultExt = ".tiledtrace.json",
                    AddExtension = true,
                    FileName = $"SOLROVIA_Tiled_{DateTime.Now:yyyyMMdd_HHmmss}.tiledtrace.json"
                };
                if (dialog.ShowDialog(this) != true)
                {
                    // Cancelling the dialog happens before stagingPath is set, so nothing needs
                    // cleaning up.
                    return;
                }

                // A GUID suffix keeps concurrent or repeated exports from sharing a staging file.
                // The existing target stays intact until the final move.
                stagingPath = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                long statements = 0;
                // The using blocks dispose the writer and stream before File.Move, so the staging
                // file is closed when it is renamed.
                using (FileStream stream = File.Create(stagingPath))
                using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WriteString("format", "SOLROVIA.TiledTrace/1");
                    writer.WriteBoolean("wireExecutable", false);
                    writer.WriteNumber("physicalFieldMm", _CurrentThreeDFieldSize);
                    writer.WriteNumber("workpieceWidthMm", settings.WorkpieceWidthMm);
                    writer.WriteNumber("workpieceHeightMm", settings.WorkpieceHeightMm);
                    // This is the plan's tile count. Tiles whose compilation returns null are
                    // skipped below, so the tiles array can hold fewer entries.
                    writer.WriteNumber("plannedTileCount", plan.Tiles.Count);
                    writer.WriteStartArray("tiles");
                    // The export iterates plan.Tiles, not ExecutionTiles, so all planned tiles are
                    // included regardless of block selection.
                    foreach (TiledMarkingTile tile in plan.Tiles)
                    {
                        // Each block is compiled with the same tile compiler
                        // that output uses.
                        CC3DProtocolTraceDocument? blockProgram = CompileTiledOutputTile(
                            plan, tile, context, laserType,
                            focusHeightResolver: null, CancellationToken.None);
                        if (blockProgram is null)
                        {
                            continue;
                        }

                        // statements totals only the tiles actually written. It is the count
                        // reported in the success message.
                        statements += blockProgram.Summary.StatementCount;
                        writer.WriteStartObject();
                        writer.WriteNumber("index", tile.Index + 1);
                        writer.WriteNumber("globalCenterXmm", tile.MarkCenterX);
                        writer.WriteNumber("globalCenterYmm", tile.MarkCenterY);
                        writer.WriteNumber("compensationXmm", tile.OffsetX);
                        writer.WriteNumber("compensationYmm", tile.OffsetY);
                        writer.WriteNumber("rotationDegrees", tile.RotationDegrees);
                        writer.WriteNumber("tableXmm", tile.TableX);
                        writer.WriteNumber("tableYmm", tile.TableY);
                        writer.WritePropertyName("trace");
                        // The tile's trace JSON is embedded as raw text without re-validation, so
                        // the exporter's output must itself be well-formed JSON.
                        writer.WriteRawValue(CC3DProtocolTraceExporter.ToJson(blockProgram), skipInputValidation: true);
                        writer.WriteEndObject();
                        // Flushing after each tile moves buffered output to the stream as tiles
                        // are written, instead of holding the whole document.
                        writer.Flush();
                    }

                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                File.Move(stagingPath, dialog.FileName, overwrite: true);
                // Clearing stagingPath after the move stops the finally block from deleting the
                // renamed result.
                stagingPath = null;
                Messages.Info(Tr.F("ThreeDWorkflow_TrajectoryExported", statements, dialog.FileName));
            }
            catch (Exception failure)
            {
                Messages.Warning(Tr.F("ThreeDWorkflow_TrajectoryExportFailed", failure.Message));
            }
            finally
            {
                // This runs on success, cancel and failure. It deletes only a staging file that
                // still exists.
                if (stagingPath is not null && File.Exists(stagingPath)) File.Delete(stagingPath);
            }
        }

        /// <summary>
        /// Returns null when no groups remain and throws when compilation fails. The compiler is
        /// always called with preview: false, and the preview flags only change the options passed.
        /// previewXyOnly turns off layer optimisation, protocol retention and contour separation.
        /// Compiler attribution is recorded only for real output.
        /// </summary>
        private CC3DProtocolTraceDocument? CompileTiledOutputGroups(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            NormalThreeDCompilationContext context,
            LaserPhysicalType laserType,
            Func<Pnt, double>? focusHeightResolver,
            CancellationToken ct,
            bool preview,
            bool previewXyOnly)
        {
            // Layer output filtering applies only to real output, not to
            // previews.
            if (!preview)
            {
                groups = LayerOutputPolicy.FilterGroups(groups);
            }

            if (groups.Count == 0)
            {
                return null;
            }

            // Contours are separated only when there is no focus-height resolver and the run is
            // not XY-only. Dynamic focus is always disabled. The list is capped at 500,000
            // records.
            if (!_TryCompileNormalThreeDProtocol(out CC3DProtocolTraceDocument program, out _, preview: false, groups, context, focusHeightResolver,
                    canOptimizeLayer: !previewXyOnly, includeRedLight: true, laserType, retainProtocol: !previewXyOnly,
                    repeatable: false, ignoreLayerFileIntervals: false, noFieldContent: null, producer: null,
                    maxTotalListRecords: 500_000, cancellationToken: ct, allowDynamicFocus: false,
                    separateContours: focusHeightResolver is null && !previewXyOnly, compiledFieldClipNotice: null,
                    rotarySurfaceTailQualification: null, compiledOutputSources: null, engravingStageIteration: null, forceFusionStrokeBoundaries: false,
                    recordCompilerAttribution: !preview))
            {
                throw new InvalidOperationException("The CC3D tiled trajectory could not be compiled.");
            }

            return program;
        }

        internal TiledMarkingPauseGate TiledPause => _tiledPause;

        /// <summary>
        /// True only when the tiled viewport state belongs to the current interactive document. A
        /// missing context passes null to IsFor.
        /// </summary>
        internal bool IsTiledOutputActive => TiledMarkingViewportState.IsFor(InteractiveContext.Current?.Document);

        /// <summary>
        /// Null outside tiled output. Inside it, a missing layout or missing fixed workpiece bounds
        /// throws instead of returning a partial area.
        /// </summary>
        ReliefOutputWorkArea? IReliefDynamicFocusOutput.WorkArea
        {
            get
            {
                if (!IsTiledOutputActive)
                {
                    return null;
                }

                TiledMarkingBounds bounds = (TiledMarkingViewportState.Layout
                        ?? throw new InvalidOperationException("分图工作区尚未设置完整，请打开分图设置。")).WorkpieceBounds
                    ?? throw new InvalidOperationException(TilingText.T("ReliefRequiresFixedBounds"));
                return new ReliefOutputWorkArea(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            }
        }

        bool IReliefDynamicFocusOutput.SupportsWorkspacePreview => true;
        /// <summary>
        /// &amp;&amp; binds tighter than ||. Either a tiled direct run in preview mode, or a
        /// coordinator preview run whose completion has not finished, counts as active.
        /// </summary>
        bool IReliefDynamicFocusOutput.IsWorkspacePreviewActive =>
            IsTiledDirectRunning && _TiledDirectPreview ||
            (_ReliefWorkspacePreviewRun is { Completion.IsCompleted: false });
        // Completion of the current workspace preview, if any.
        Task? IReliefDynamicFocusOutput.WorkspacePreviewCompletion => _ReliefWorkspacePreviewCompletion;

        /// <summary>
        /// The returned task completes when the run completes. It faults with the run's recorded
        /// failure, and ExceptionDispatchInfo keeps that failure's original stack trace.
        /// </summary>
        private static async Task ObserveReliefPreviewOutcomeAsync(NormalThreeDCc3dRunCoordinator.OwnedRun owned)
        {
            await owned.Completion.ConfigureAwait(false);
            if (owned.Failure is { } failure)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// The failure is read through the delegate only after completion. That lets it see a value
        /// recorded by the run's callback after this observer was created.
        /// </summary>
        private static async Task ObserveTiledReliefPreviewOutcomeAsync(Task completion, Func<Exception?> failure)
        {
            await completion.ConfigureAwait(false);
            if (failure() is { } captured)
            {
                ExceptionDispatchInfo.Capture(captured).Throw();
            }
        }

        /// <summary>
        /// Wraps the single outline in one ReliefRedLightOutline and delegates to the model
        /// preview.
        /// </summary>
        bool IReliefDynamicFocusOutput.TryStartWorkspacePreview(IReadOnlyList<Pnt> worldOutline, out string? error)
            => ((IReliefDynamicFocusOutput)this).TryStartModelWorkspacePreview(
                [new ReliefRedLightOutline([worldOutline], 0)], out error);

        /// <summary>
        /// Reports problems through error and a false result instead of throwing. Every exception
        /// in the body is caught and its message copied into error.
        /// </summary>
        bool IReliefDynamicFocusOutput.TryStartModelWorkspacePreview(
            IReadOnlyList<ReliefRedLightOutline> outlines, out string? error)
        {
            error = null;
            try
            {
                bool tiled = IsTiledOutputActive;
                bool reliefActive = IsExtensionAxis25DActive && !IsRotaryAxisWindowActive;
                // Either the tiled workspace or the 2.5D extension-axis workspace without a rotary
                // window must be open.
                if (!tiled && !reliefActive)
                {
                    // Stale/default proxy calls may request a preview after the
                    // workspace was closed; they must not borrow an unrelated
                    // rotary window.
                    throw new InvalidOperationException("请先打开深雕加工工作区。");
                }

                // A Relief preview must never reserve the table/controller
                // against a running production.
                if (TELVIBEX.Common.LaserOperationLaunchGate.IsHeld || IsTiledDirectRunning)
                {
                    throw new InvalidOperationException(TilingText.T("Busy"));
                }

                // Local settings fall back to defaults. An external config file replaces them when
                // one resolves, otherwise the raw settings are used.
                ConfigParametersSettings rawConfig = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
                    "ConfigParametersSettings") ?? new ConfigParametersSettings();
                ConfigParametersSettings config = ConfigParametersSettingsExtensions.ResolveExternalConfigFile(rawConfig) ?? rawConfig;
                // Outlines without their own focus height fall back to the
                // red-light working distance.
                bool needsWorkingDistance = outlines.Any(outline => !outline.FocusZMm.HasValue);
                // The red-light working distance is read from the raw settings only when at least
                // one outline lacks FocusZMm.
                IReadOnlyList<TELVIBEXPenGroup> passes = BuildTiledReliefPreviewGroups(
                    outlines,
                    config,
                    needsWorkingDistance ? ReadRedLightWorkingDistance(rawConfig) : null);
                // The preview loops only when the red-light loop is enabled on the processing bar.
                bool canConsumeRedLight = GlobalProcessingBar?.IsRedLightLoopEnabled == true;
                Exception? tiledReliefPreviewFailure = null;
                if (tiled)
                {
                    // The plan is created before the run starts. Any exception it throws ends the
                    // preview here, through the catch below.
                    CreateTiledOutputPlan(
                        passes,
                        CaptureTiledOutputSettings(),
                        _CurrentThreeDFieldSize,
                        requireDatum: false);
                    bool started = TryStartTiledDirectRun(LaserHardwareServiceFactory.BoardManager.ActiveBoard,
                        passes,
                        preview: true,
                        loop: canConsumeRedLight,
                        routedLease: null,
                        recordOutcomeFailure: failure => tiledReliefPreviewFailure = failure,
                        null,
                        needsWorkingDistance);
                    if (started)
                    {
                        // Clearing the coordinator run leaves the active state of a tiled preview
                        // to the tiled-run checks.
                        _ReliefWorkspacePreviewRun = null;
                        _ReliefWorkspacePreviewCompletion = ObserveTiledReliefPreviewOutcomeAsync(
                            _TiledDirectRun!,
                            () => tiledReliefPreviewFailure);
                    }

                    if (!started)
                    {
                        error = TilingText.T("Busy");
                    }

                    return started;
                }
                // The non-tiled Relief path needs a connected board and fails with a message when
                // none is active.
                LaserBoardConnection board = LaserHardwareServiceFactory.BoardManager.ActiveBoard
                    ?? throw new InvalidOperationException(Tr.T("MW_NoBoardConnected"));
                if (!TryStartCc3dHardwarePreview(board, passes,
                        loop: canConsumeRedLight, routedLaunchLease: null, reliefWorkspace: true, out NormalThreeDCc3dRunCoordinator.OwnedRun serialRun,
                        null, needsWorkingDistance))
                {
                    error = TilingText.T("Busy");
                    return false;
                }

                // These fields are what the active check and WorkspacePreviewCompletion read, so
                // they are set only after a successful start.
                _ReliefWorkspacePreviewRun = serialRun;
                _ReliefWorkspacePreviewCompletion = ObserveReliefPreviewOutcomeAsync(serialRun);
                return true;
            }
            catch (Exception failure)
            {
                error = failure.Message;
                return false;
            }
        }

        /// <summary>
        /// The parameterless stop leaves the galvo where it is.
        /// </summary>
        void IReliefDynamicFocusOutput.StopWorkspacePreview() => StopReliefWorkspacePreview(returnGalvoCenter: false);
        void IReliefDynamicFocusOutput.StopWorkspacePreview(bool returnGalvoCenter)
            => StopReliefWorkspacePreview(returnGalvoCenter);

        /// <summary>
        /// If TryStopTiledDirectRun returns true, the coordinator preview is not touched. Otherwise
        /// the stored coordinator run is stopped, with the galvo-centre option passed through.
        /// </summary>
        private void StopReliefWorkspacePreview(bool returnGalvoCenter)
        {
            // A tiled preview is stopped through its tiled run; otherwise the
            // coordinator preview is stopped.
            if (TryStopTiledDirectRun(preview: true))
            {
                return;
            }

            _NormalThreeDHardwareRun.TryStopPreview(_ReliefWorkspacePreviewRun, returnGalvoCenter);
        }

        /// <summary>
        /// Convenience overload that wraps one outline and passes no working distance.
        /// </summary>
        internal static IReadOnlyList<TELVIBEXPenGroup> BuildTiledReliefPreviewGroups(
            IReadOnlyList<Pnt> worldOutline, ConfigParametersSettings config)
            => BuildTiledReliefPreviewGroups(
                [new ReliefRedLightOutline([worldOutline], 0)], config, null);
    }
}

/*
 * Prepares and runs tiled CC3D marking output for the main window. It builds a red-pointer preview
 * group from relief outlines and snapshots the tiled settings from the UI thread. Each run
 * validates a tiling plan without a datum, reads the start position, then rebuilds the plan with
 * the datum before publishing the runtime state and executing tiles per copy. At most one tiled
 * session is held in _activeTiledOutput, claimed by compare-exchange. A stop-generation counter
 * lets a stop request cancel rounds that began before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window {
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput, TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput {
		/// <summary>
		/// Each outline's points are scaled about that outline's own XY center by a height-derived
		/// red-light factor, with Z set to its focus height or 0. Then all tracks get the
		/// configured global scale and offset about their combined center, a clamped speed, one
		/// pass and zero delays. They are returned as one pen group.
		/// </summary>
		internal static IReadOnlyList<TELVIBEXPenGroup> BuildTiledReliefPreviewGroups(IReadOnlyList<ReliefRedLightOutline> outlines, ConfigParametersSettings config, double? workingDistanceMm) {
			config ??= new ConfigParametersSettings();
			var ori = new List<TELVIBEX.Core.Laser.LaserTrack>();
			var boundingBoxRecords = new List<TELVIBEX.Core.Laser.LaserTrack>();
			foreach (var outline in outlines)
			{
				// Every point is checked for finite XY, including points in paths too short to
				// draw. Only paths with two or more points become tracks.
				var points = outline.Paths.Where(static path => path != null).SelectMany(static path => path).ToArray();
				if (points.Any(static p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) {
					throw new ArgumentException("分图红光范围包含无效的 XY 坐标。", nameof(outlines));
				}
				var paths = outline.Paths.Where(static path => path is { Count: >= 2 }).ToArray();
				if (paths.Length == 0) {
					continue;
				}
				// The center is the midpoint of the outline's point extent. For example, X from 10
				// to 30 gives 20, and with scale 0.9 a point at 30 moves to 20 + 10 × 0.9 = 29.
				double centerX = (points.Min(static p => p.X) + points.Max(static p => p.X)) / 2d;
				double centerY = (points.Min(static p => p.Y) + points.Max(static p => p.Y)) / 2d;
				double focus = outline.FocusZMm ?? 0d;
				if (!double.IsFinite(focus)) {
					throw new ArgumentException("红光轮廓的 Z 高度无效。", nameof(outlines));
				}
				// An explicit focus Z turns off height-based scaling; only outlines without one
				// use RedLightScale.
				double scale = outline.FocusZMm.HasValue ? 1d : Mm3dWorkpieceHeight.RedLightScale(workingDistanceMm, outline.HeightMm);
				// In BoundingBox style, outlines flagged UseExactContour still keep their own
				// contour tracks.
				var sourceRecords = config.RedLightStyle == RedLightStyle.BoundingBox && !outline.UseExactContour
					? boundingBoxRecords
					: ori;
				foreach (var path in paths) {
					// A path counts as closed when its first and last points lie within 1e-9 of
					// each other.
					sourceRecords.Add(new TELVIBEX.Core.Laser.LaserTrack {
						Points = path.Select(p => new TELVIBEX.Occt.Pnt(
							centerX + (p.X - centerX) * scale,
							centerY + (p.Y - centerY) * scale,
							focus)).ToList(),
						IsClosed = path[0].Distance(path[^1]) <= 1e-9,
					});
				}
			}
			// Bounding-box outlines are merged into one XY box track when the helper succeeds. If
			// it returns false, their individual tracks are kept so those outlines still appear.
			if (RedLightPreviewHelper.TryBuildXyBoundingBoxTrack(boundingBoxRecords, out var boundingBox)) {
				ori.Add(boundingBox);
			}
			else {
				ori.AddRange(boundingBoxRecords);
			}
			// Reached when every outline was skipped for having no path of two or more points.
			if (ori.Count == 0) {
				throw new ArgumentException("没有可用于分图红光的工件范围。", nameof(outlines));
			}
			// The center here spans all final tracks, including the merged box, so the global
			// scale acts about the whole preview.
			var pts = ori.SelectMany(static track => track.Points);
			double xCenter = (pts.Min(static p => p.X) + pts.Max(static p => p.X)) / 2d;
			double yCenter = (pts.Min(static p => p.Y) + pts.Max(static p => p.Y)) / 2d;
			// Non-finite settings fall back to scale 1 and offset 0. For example, with center 20,
			// scaleX 1.02 and offsetX 0.5, a point at 30 becomes 10 × 1.02 + 20 + 0.5 = 30.7.
			double scaleX = double.IsFinite(config.RedLightScaleX) ? config.RedLightScaleX : 1d;
			double scaleY = double.IsFinite(config.RedLightScaleY) ? config.RedLightScaleY : 1d;
			double offsetX = double.IsFinite(config.RedLightOffsetXMm) ? config.RedLightOffsetXMm : 0d;
			double offsetY = double.IsFinite(config.RedLightOffsetYMm) ? config.RedLightOffsetYMm : 0d;
			// A speed that is non-finite or outside (0, 10000] mm/s falls back to 3000 mm/s.
			double markSpeed = double.IsFinite(config.RedLightSpeedMmPerSec) && config.RedLightSpeedMmPerSec > 0d && config.RedLightSpeedMmPerSec <= 10000d ? config.RedLightSpeedMmPerSec : 3000d;
			foreach (var track in ori) {
				for (int i = 0; i < track.Points.Count; i++) {
					var p = track.Points[i];
					track.Points[i] = new TELVIBEX.Occt.Pnt(
						(p.X - xCenter) * scaleX + xCenter + offsetX,
						(p.Y - yCenter) * scaleY + yCenter + offsetY,
						p.Z);
				}
				// Points are replaced in place. The lists were created by this method, so no
				// caller data is changed.
				track.JumpSpeed = track.MarkSpeed = markSpeed;
				track.Passes = 1;
				track.LaserOffDelay = track.LaserOnDelay = track.MarkDelay = track.JumpDelay = track.PolyDelay = 0d;
			}
			return [new TELVIBEXPenGroup {
				Label = "CC3D tiled relief red-pointer outline",
				PowerPercent = 0d,
				SpeedMmPerS = markSpeed,
				JumpSpeedMmPerS = markSpeed,
				FrequencyHz = 20_000d,
				PulseWidthUs = 1,
				ContinuousWave = false,
				LaserOnDelayUs = 0,
				EndWaitUs = 0,
				Tracks = ori,
			}];
		}

		/// <summary>
		/// Re-enters itself on the dispatcher thread when called from elsewhere, because the active
		/// flag and viewport state are read there. It returns a clone, so datum capture and
		/// field-size updates do not touch the viewport's instance until PublishPreparedTiledStart
		/// swaps it in.
		/// </summary>
		private TiledMarkingSettings CaptureTiledOutputSettings() {
			if (!Dispatcher.CheckAccess()) {
				return Dispatcher.Invoke(CaptureTiledOutputSettings);
			}
			if (!IsTiledOutputActive) {
				throw new InvalidOperationException("分图已关闭，请重新开启并对位。");
			}
			var settings = TiledMarkingViewportState.Settings ?? throw new InvalidOperationException("请先完成分图设置和工件对位。");
			return CloneTiledOutputSettings(settings);
		}

		/// <summary>
		/// The runtime fields are assigned onto the clone explicitly, so the copy carries the
		/// captured datum, device ids, speed percent and exact field size whatever Clone itself
		/// copies.
		/// </summary>
		internal static TiledMarkingSettings CloneTiledOutputSettings(TiledMarkingSettings settings) {
			ArgumentNullException.ThrowIfNull(settings);
			var clone = settings.Clone();
			clone.CapturedDatumPosition = settings.CapturedDatumPosition;
			clone.CapturedDatumDeviceId = settings.CapturedDatumDeviceId;
			clone.LastReadDeviceId = settings.LastReadDeviceId;
			clone.RuntimeSpeedPercent = settings.RuntimeSpeedPercent;
			clone.RuntimeFieldSizeExact = settings.RuntimeFieldSizeExact;
			return clone;
		}

		/// <summary>
		/// Integer-field overload; forwards the field as a double with no reference plan.
		/// </summary>
		internal static TiledMarkingPlan CreateTiledOutputPlan(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingSettings settings, int physicalFieldMm, bool requireDatum = true) => CreateTiledOutputPlan(groups, settings, physicalFieldMm, requireDatum, null);
		/// <summary>
		/// With requireDatum, a captured datum is needed and the field recorded at capture must
		/// equal the current one. The travel of the finished plan is also checked. A reference plan
		/// switches to layout-bound plan creation.
		/// </summary>
		internal static TiledMarkingPlan CreateTiledOutputPlan(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingSettings settings, double physicalFieldMm, bool requireDatum = true, TiledMarkingPlan? referencePlan = null) {
			ArgumentNullException.ThrowIfNull(settings);
			if (requireDatum && !settings.CapturedDatumPosition.HasValue) {
				throw new InvalidOperationException(TilingText.T("AlignError"));
			}
			// Exact equality on doubles; the value is written by PrepareTiledPlanForStartAsync
			// from the same field it later passes here.
			if (requireDatum && settings.RuntimeFieldSizeExact != physicalFieldMm) {
				throw new InvalidOperationException("镜头幅面变了，请在分图面板重新设起点。");
			}
			if (!double.IsFinite(physicalFieldMm) || physicalFieldMm <= 0d) {
				throw new ArgumentException(TilingText.F("FieldError", physicalFieldMm));
			}
			// Works on a copy so capping tile sizes leaves settings.Split unchanged. For example,
			// 120 mm tiles on a 100 mm lens become 100 mm tiles.
			var split = settings.Split.Clone();
			(split.TableDirectionX, split.TableDirectionY) = settings.TileDirections;
			split.TileWidthMm = Math.Min(split.TileWidthMm, physicalFieldMm);
			split.TileHeightMm = Math.Min(split.TileHeightMm, physicalFieldMm);
			split.Validate();
			var plan = referencePlan == null
				? TiledMarkingExtentPolicy.CreatePlan(groups, settings, split)
				: TiledMarkingExtentPolicy.CreatePlanWithLayoutBounds(groups, settings, split, referencePlan);
			// A plan with no source points has nothing to mark and is rejected.
			if (plan.SourcePointCount == 0) {
				throw new InvalidOperationException(TilingText.T("Empty"));
			}
			if (requireDatum) {
				ValidateTilingRunTravel(plan, settings);
			}
			return plan;
		}
		internal static Task<TiledMarkingPlan> PrepareTiledPlanForStartAsync(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingSettings settings, int field, Func<CancellationToken, Task<CC3DXYPosition>> read, CancellationToken ct) => PrepareTiledPlanForStartAsync(groups, settings, (double)field, read, ct, null);
		/// <summary>
		/// Validates without a datum, reads the start datum through the delegate, then rebuilds
		/// with requireDatum. Settings are mutated, so callers pass a clone.
		/// </summary>
		internal static async Task<TiledMarkingPlan> PrepareTiledPlanForStartAsync(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingSettings settings, double field, Func<CancellationToken, Task<CC3DXYPosition>> read, CancellationToken ct, TiledMarkingPlan? referencePlan = null) {
			_ = CreateTiledOutputPlan(groups, settings, field, false, referencePlan);
			// Do not capture the datum until groups and settings have been validated.
			await TiledMarkingDatum.CaptureForStartAsync(settings, read, ct);
			// Must be set before the datum-requiring build, whose field check compares against
			// this value.
			settings.RuntimeFieldSizeExact = field;
			return CreateTiledOutputPlan(groups, settings, field, true, referencePlan);
		}

		/// <summary>
		/// Runs on the UI thread. The runtime settings are swapped in only if the viewport still
		/// holds the instance captured at start. Otherwise it throws OperationCanceledException so
		/// a stale preparation is not published.
		/// </summary>
		private void PublishPreparedTiledStart(TiledMarkingSettings settings, TELVIBEX.Core.Topology.Model? document, TiledMarkingSettings expected) {
			void publish() {
				if (document != null) {
					document.CurrentIO.CoordinateSystem = SmartLaserCoordinateSystem.PostprocessorSpace;
				}
				settings.RevisionKey = TiledMarkingSettings.CreateRevisionKey(settings);
				if (!ReferenceEquals(TiledMarkingViewportState.Settings, expected)) {
					throw new OperationCanceledException("Tiled settings changed before CC3D validation completed.");
				}
				TiledMarkingViewportState.ReplaceRuntimeState(expected, settings);
			}
			if (Dispatcher.CheckAccess()) {
				publish();
			}
			else {
				Dispatcher.Invoke(publish);
			}
		}

		/// <summary>
		/// Callers treat a null result as a tile with no output and skip it.
		/// </summary>
		private CC3DProtocolTraceDocument? CompileTiledOutputTile(TiledMarkingPlan plan, TiledMarkingTile tile, NormalThreeDCompilationContext context, LaserPhysicalType laserType, Func<Pnt, double>? focusHeightResolver, CancellationToken cancellationToken, bool preview = false, bool previewXyOnly = false)
			=> CompileTiledOutputGroups(
				plan.GetTileGroups(tile, cancellationToken),
				context,
				laserType,
				focusHeightResolver,
				cancellationToken,
				preview,
				previewXyOnly);

		/// <summary>
		/// Compiles every execution tile on the thread pool, without a focus resolver, only to
		/// gather output attribution. A compiled tile without attribution is an error.
		/// </summary>
		internal Task<MarkOutputAttribution> CompileTiledAutoTextHistoryAsync(TiledMarkingPlan plan, NormalThreeDCompilationContext context, LaserPhysicalType laserType, CancellationToken token) {
			return Task.Run<MarkOutputAttribution>(() => {
				var collector = new MarkOutputAttribution.Collector();
				foreach (var tile in plan.ExecutionTiles) {
					token.ThrowIfCancellationRequested();
					var compiled = CompileTiledOutputTile(plan, tile, context, laserType, null, token);
					if (compiled == null) {
						continue;
					}
					if (compiled.RuntimeOutputAttribution is not { } output) {
						throw new InvalidOperationException("The completed tiled compiler did not supply output attribution.");
					}
					collector.AddOutput(output);
				}
				return collector.Capture();
			}, token);
		}

		/// <summary>
		/// Integer-field overload; forwards the field as a double.
		/// </summary>
		internal IReadOnlyList<CC3DProtocolTraceDocument> CompileTiledOffline(TiledMarkingSettings settings, int physicalFieldMm, IReadOnlyList<TELVIBEXPenGroup> groups, LaserPhysicalType laserType, Func<Pnt, double>? focusHeightResolver = null)
	=> CompileTiledOffline(settings, (double)physicalFieldMm, groups, laserType, focusHeightResolver);
/// <summary>
/// Compiles all plan tiles, not only execution tiles, without a datum or cancellation. It returns
/// an empty list when layer filtering leaves no groups.
/// </summary>
internal IReadOnlyList<CC3DProtocolTraceDocument> CompileTiledOffline(TiledMarkingSettings settings, double physicalFieldMm, IReadOnlyList<TELVIBEXPenGroup> groups, LaserPhysicalType laserType, Func<Pnt, double>? focusHeightResolver = null) {
			groups = LayerOutputPolicy.FilterGroups(groups);
			if (groups.Count == 0) {
				return Array.Empty<CC3DProtocolTraceDocument>();
			}
			var plan = CreateTiledOutputPlan(groups, settings, physicalFieldMm, false);
			var context = _CreateNormalThreeDCompilationContext(physicalFieldMm);
			return plan.Tiles.Select(tile => CompileTiledOutputTile(plan, tile, context, laserType, focusHeightResolver, CancellationToken.None)).Where(static trace => trace != null).ToArray()!;
		}

		internal async Task<bool> ExecuteTiledNormalThreeDProcessingRoundAsync(
			TELVIBEX.Laser.Protocol.LaserBoardConnection board,
			IReadOnlyList<TELVIBEXPenGroup> groups,
			IDisposable operationLease,
			CancellationToken cancellationToken,
			int? repeatCopies = null,
			Action<int>? copyCompleted = null,
			Action<TELVIBEX.Core.Laser.MarkOutputAttribution>? compiledOutputSources = null,
			TELVIBEX.Core.Laser.AutoTextMarkingState? autoTextState = null,
			Action? layerConditionsNotMet = null) {
			// Layer filtering can remove every group, which is treated the same as an empty job.
			groups = LayerOutputPolicy.FilterGroups(groups);
			if (groups == null || groups.Count == 0) {
				throw new InvalidOperationException(TilingText.T("Empty"));
			}
			if (repeatCopies is < 0) {
				throw new ArgumentOutOfRangeException(nameof(repeatCopies));
			}
			// Read before any preparation, so a stop issued at any later point makes the next
			// round throw.
			long stopGeneration = Volatile.Read(ref _tiledOutputStopGeneration);
			var settings = CaptureTiledOutputSettings();
			// workspaceSettings is the live viewport instance, used later as the expected value
			// when the prepared clone is published.
			var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
			var document = InteractiveContext.Current is TELVIBEX.Core.CoreContext coreContext ? coreContext.Document : null;
			var workspaceSettings = TiledMarkingViewportState.Settings;
			var laserType = TELVIBEX.Core.Laser.LaserDeviceState.CurrentType;
			// A variable batch source is captured only when no auto-text state was supplied.
			var variableSource = autoTextState == null ? CaptureTiledVariableBatchSource(false) : null;
			// Early check without a datum, so an invalid job fails before the board or stage is
			// touched.
			_ = CreateTiledOutputPlan(groups, settings, context.FieldSizeMm, false);
			TiledMarkingPlan plan;
			// SOLROVIA boards need explicit start preparation, gated on the tiled motion-input
			// check, before the start position is read.
			if (board.Service is SOLROVIALaserHardwareService startingService) {
				await startingService.PrepareExplicitStartAsync(
					board.DevicePath, operationLease, inputs => startingService.IsTiledMotionInputSafe(inputs, true), cancellationToken);
			}
			// The stage executor lives only for the start-position read and is disposed before
			// marking begins.
			using (var stage = new CC3DXYStageExecutor(CreateMarkingTransport)) {
				plan = await PrepareTiledPlanForStartAsync(
					groups,
					settings,
					context.FieldSizeMm,
					ct => ReadTiledStartPositionAsync(stage, board, settings, operationLease, false, ct),
					cancellationToken);
			}
			PublishPreparedTiledStart(settings, document, workspaceSettings);
			// Auto-text preparation gets a callback that runs actions on the dispatcher thread. It
			// is disposed in the finally below.
			var preparedText = autoTextState is null ? null : new TiledVariableBatchSource.Prepared(plan, autoTextState, action => {
				if (Dispatcher.CheckAccess()) {
					action();
				}
				else {
					Dispatcher.Invoke(action);
				}
			}, null);
			// Set by any round that reports output. If it stays false, the layer-conditions
			// callback runs and false is returned.
			bool produced = false;
			try {
			await RunTiledPreparedBatchAsync(
				plan,
				settings,
				copies: repeatCopies,
				runRound: async (roundPlan, roundSettings, marked, token) => {
					token.ThrowIfCancellationRequested();
					// Catches a stop issued between copies, since each copy runs a new round.
					if (stopGeneration != Volatile.Read(ref _tiledOutputStopGeneration)) {
						throw new OperationCanceledException("The tiled job was stopped.", token);
					}
					await ExecuteTiledRoundAsync(
					board,
					roundPlan,
					roundSettings,
					context,
					laserType,
					operationLease,
					false,
					progress: null,
					cancellationToken: token,
					stopGeneration: stopGeneration,
					completedOutput: output => {
						// Each compiled output is forwarded both to the caller's observer and to
						// the batch's marked callback.
						produced = true;
						compiledOutputSources?.Invoke(output);
						marked(output);
					}).ConfigureAwait(false);
					// Automatic reconnection can replace the device connection between copies.
					board = FindReconnectedTilingBoard(board.DevicePath) ?? board;
				},
				copyCompleted,
				cancellationToken,
				variableSource,
				(roundPlan, token) => CompileTiledAutoTextHistoryAsync(roundPlan, context, laserType, token),
				preparedText).ConfigureAwait(false);
			if (!produced) layerConditionsNotMet?.Invoke();
			return produced;
			} finally {
				preparedText?.Dispose();
			}
		}

		/// <summary>
		/// Preview run: rejected when a multi-head layout is enabled. The session is registered as
		/// the single active tiled output and detached in finally, before the await-using disposal
		/// at method exit.
		/// </summary>
		internal async Task ExecuteTiledPreviewAsync(
			LaserBoardConnection board,
			IReadOnlyList<TELVIBEXPenGroup> groups,
			IDisposable operationLease,
			CancellationToken cancellationToken,
			bool loop = false,
			bool? builtinRedLightMode = null,
			bool previewXyOnly = false) {
			if (MultiHeadLayoutStore.Load().Enabled) {
				throw new InvalidOperationException(TilingText.T("MultiHeadCombinationUnsupported"));
			}
			var settings = CaptureTiledOutputSettings();
			var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
			await using var session = new TiledExecutionSession(this, board, context, TELVIBEX.Core.Laser.LaserDeviceState.CurrentType, settings, operationLease, true, null, null, null, builtinRedLightMode, previewXyOnly);
			AttachTiledOutput(session);
			try {
				await session.ExecutePreviewAsync(groups, loop, cancellationToken).ConfigureAwait(false);
			}
			finally {
				DetachTiledOutput(session);
			}
		}

/// <summary>
/// Claims the single active slot atomically, or fails with Busy. Only non-preview sessions begin
/// TiledPause, matching DetachTiledOutput.
/// </summary>
private void AttachTiledOutput(TiledExecutionSession session) {
			if (Interlocked.CompareExchange(ref _activeTiledOutput, session, null) != null) {
				throw new InvalidOperationException(TilingText.T("Busy"));
			}
			if (!session.IsPreview) {
				TiledPause.Begin();
			}
		}

		/// <summary>
		/// Clears the slot only if it still holds this session, so a later session is never
		/// detached. TiledPause ends only for non-preview sessions, pairing with Begin.
		/// </summary>
		private void DetachTiledOutput(TiledExecutionSession session) {
			if (ReferenceEquals(Interlocked.CompareExchange(ref _activeTiledOutput, null, session), session) && !session.IsPreview) {
				TiledPause.End();
			}
		}

		// The session half of StopActiveTiledOutputAsync (MainWindow.TiledMarkingControls.cs), which also stops the direct run.
		private Task StopActiveTiledSessionAsync() {
			// Bumping the generation first makes every round compare fail. Reconnection and pause
			// are then cancelled, and the returned task completes when the active session, if any,
			// has stopped.
			Interlocked.Increment(ref _tiledOutputStopGeneration);
			_TiledReconnect?.Cancel();
			var active = Volatile.Read(ref _activeTiledOutput);
			var stopping = active?.CancelAndStopAsync() ?? Task.CompletedTask;
			TiledPause.Cancel();
			return stopping;
		}
    }
}

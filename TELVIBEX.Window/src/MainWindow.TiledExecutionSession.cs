/*
 * Runs a tiled CC3D marking job or red-light preview on one board connection. The constructor
 * authorizes the output lease, checks the board path and tiling safety, and captures the service's
 * connection generation. RequireOriginalConnection is called around each hardware step, so work
 * stops once the connection is reopened. ExecuteGroupsAsync prepares the start and reads a start
 * position only when none is verified and the run is not a reconnect resume. It then hands the
 * plan to ExecutePlanAsync, which compiles each tile, moves the stage and executes the tile.
 */
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class TiledExecutionSession : IAsyncDisposable
    {
        private NormalThreeDCc3dExecutor? _layerIoExecutor;
        private readonly MainWindow _owner;
        private readonly LaserBoardConnection _board;
        private readonly NormalThreeDCompilationContext _context;
        private readonly LaserPhysicalType _laserType;
        private readonly TiledMarkingSettings _settings;
        /// <summary>
        /// The output-operation lease; it is authorized in the constructor and passed to start
        /// preparation, start-position reads and every execute call.
        /// </summary>
        private readonly IDisposable _lease;
        private readonly bool _preview;
        private readonly bool _previewXyOnly;
        private readonly bool _builtinRedLightMode;
        private readonly TELVIBEX.Core.Topology.Model? _workspaceDocument;
        private readonly TiledMarkingSettings _workspaceSettings;
        private readonly CC3DXYStageExecutor _stage;
        private readonly CC3DHardwareExecutor _executor;
        private readonly CC3DAnalogPowerOutput _analogPowerOutput;
        private readonly Func<CancellationToken, Task>? _verifyAdditionalAxes;
        private readonly TiledMarkingPauseGate? _pause;
        private readonly SOLROVIALaserHardwareService _connectionService;
        /// <summary>
        /// Generation captured at construction; HasOriginalConnection and every connection check
        /// compare against it.
        /// </summary>
        private readonly long _connectionGeneration;
        private CC3DTiledMotionGuard? _guard;
        private bool _disposed;
        /// <summary>
        /// Exposed through WasStoppedByOwner; volatile so a value written on another thread is
        /// seen.
        /// </summary>
        private volatile bool _stoppedByOwner;

        /// <summary>
        /// Captured from the ambient context at construction, so Record logs into the context that
        /// was current when the session was created.
        /// </summary>
        private readonly TELVIBEX.Core.CoreContext? _layerLogContext = TELVIBEX.Core.CoreContext.Current;
        private readonly TiledPreparedOutputScope? _preparedOutputScope = TiledPreparedOutputScope.Current;
        /// <summary>
        /// Linked into the token used by ExecuteGroupsAsync, so stopping the session cancels both
        /// preparation and the run.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// ExecuteGroupsAsync skips the start-position read once this ledger holds a verified
        /// position.
        /// </summary>
        private readonly TiledOutputPositionLedger _position = new();
        private readonly MarkOutputAttribution.Collector _completedOutput = new();

        internal TiledExecutionSession(
            MainWindow owner,
            LaserBoardConnection board,
            NormalThreeDCompilationContext context,
            LaserPhysicalType laserType,
            TiledMarkingSettings settings,
            IDisposable lease,
            bool preview,
            string? reconnectDevicePath = null,
            Func<CancellationToken, Task>? verifyAdditionalAxes = null,
            long? reconnectGeneration = null,
            bool? builtinRedLightMode = null,
            bool previewXyOnly = false)
        {
            _owner = owner;
            _board = board;
            _context = context;
            _laserType = laserType;
            _analogPowerOutput = LoadCc3dAnalogPowerOutput(
                preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark, laserType);
            // The settings are cloned, so later edits to the caller's object do not change this
            // run.
            _settings = CloneTiledOutputSettings(settings);
            _lease = lease;
            _preview = preview;
            _previewXyOnly = previewXyOnly;
            // The built-in red-light mode applies only to preview; for marking it is false
            // whatever is passed.
            _builtinRedLightMode = preview && (builtinRedLightMode ?? LoadCc3dBuiltinRedLightMode());
            _verifyAdditionalAxes = verifyAdditionalAxes;
            _workspaceDocument = InteractiveContext.Current?.Document;
            _workspaceSettings = TiledMarkingViewportState.Settings;
            var capability = preview ? LaserOperationCapability.Preview : LaserOperationCapability.Marking;
            CancellationToken leaseToken = default;
            // The lease must authorize preview or marking to match the mode, or construction fails
            // before any hardware is touched.
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out leaseToken))
                throw new UnauthorizedAccessException("CC3D tiling requires the current output-operation lease.");
            // The board's path must equal reconnectDevicePath when one is given, or otherwise the
            // current tiling board's path, ignoring case. The board must also pass TilingSafety
            // for this mode.
            if (board is null ||
                !string.Equals(reconnectDevicePath ?? RequireTilingBoard().DevicePath, board.DevicePath,
                    StringComparison.OrdinalIgnoreCase) ||
                !TilingSafety(board, preview))
                throw new InvalidOperationException(TilingText.T("BoardError"));
            // The cast throws if the board's service is not a SOLROVIA service.
            _connectionService = (SOLROVIALaserHardwareService)board.Service;
            var (generation, isOpen) = _connectionService.CaptureConnectionEpoch();
            // && binds tighter than ||, so a closed connection always throws. A reconnect also
            // throws when the expected generation differs, for example 4 expected while the
            // service reports 5.
            if (!isOpen || reconnectGeneration.HasValue && reconnectGeneration.Value != generation)
                throw new IOException("CC3D disconnected before tiled execution.");
            _connectionGeneration = generation;
            _pause = preview ? null : owner.TiledPause;
            // An XY-only preview skips the production calibration check; every other run must pass
            // it.
            if (!previewXyOnly)
                ValidateNormalThreeDProductionCalibration(context.FieldSizeMm, context.CorGrid,
                    context.PlaneFocusReady, context.IsXyOnly, context.FixedFocusS);
            _stage = new CC3DXYStageExecutor(owner.CreateMarkingTransport);
            // Only the marking executor re-checks the original connection each time it creates a
            // transport; the stage executor creates transports directly.
            _executor = new CC3DHardwareExecutor(() =>
            {
                RequireOriginalConnection(CancellationToken.None);
                return owner.CreateMarkingTransport();
            }, CC3DMarkingAudit.TryCreate);
        }

        internal bool WasStoppedByOwner => _stoppedByOwner;

        internal bool IsPreview => _preview;

        internal bool HasOriginalConnection
        {
            get
            {
                // False when the board's service object has been replaced; otherwise the
                // connection must still be open and on the captured generation.
                if (!ReferenceEquals(_board?.Service, _connectionService) || _connectionService is null)
                    return false;
                var (generation, isOpen) = _connectionService.CaptureConnectionEpoch();
                return isOpen && generation == _connectionGeneration;
            }
        }

        /// <summary>
        /// A blank path never matches.
        /// </summary>
        internal bool MatchesDevice(string? devicePath) =>
            !string.IsNullOrWhiteSpace(devicePath) &&
            string.Equals(_board?.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase);

        internal MarkOutputAttribution CompletedOutput => _completedOutput.Capture();

        internal Action? AllTilesCompleted { get; set; }

        private bool LayerInputSafe(ushort inputs, CancellationToken token)
        {
            RequireOriginalConnection(token);
            // The second argument is always true here; any failure text becomes the exception
            // message, and the raw input bits are attached under Data.
            var failure = _connectionService.GetTiledMotionInputFailure(inputs, true);
            if (failure == null)
                return true;
            throw new InvalidOperationException(failure) { Data = { ["CC3D.InputSnapshot"] = inputs } };
        }

        private void Record(TELVIBEX.Core.Diagnostics.ProductionLogRecord record)
        {
            // Nothing is logged during a hardware dark run.
            if (!TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.IsHardwareDarkRun)
                _layerLogContext?.TryRecordProductionLog(record);
        }

        private async Task PrepareStartAsync(CancellationToken token)
        {
            RequireOriginalConnection(token);
            // The start input check uses the marking-strength test only when not previewing. The
            // connection is verified on both sides of the await.
            await _connectionService.PrepareExplicitStartAsync(_board.DevicePath, _lease,
                inputs => _connectionService.IsTiledMotionInputSafe(inputs, !_preview), token).ConfigureAwait(false);
            RequireOriginalConnection(token);
        }

        internal async Task<bool> ExecuteGroupsAsync(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            Func<Pnt, double> focusHeightResolver,
            CancellationToken cancellationToken,
            TiledMarkingRunCheckpoint? checkpoint = null,
            bool resumeFromReconnect = false)
        {
            // Marking filters groups through LayerOutputPolicy and preview keeps them all; an
            // empty result throws in either case.
            if (!_preview)
                groups = LayerOutputPolicy.FilterGroups(groups);
            if (groups == null || groups.Count == 0)
                throw new InvalidOperationException(TilingText.T("Empty"));
            using var preparing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            cancellationToken = preparing.Token;
            await PrepareStartAsync(cancellationToken).ConfigureAwait(false);
            TiledMarkingPlan plan;
            // On a first start, the current position is read and the prepared start is published.
            // With a verified position or a reconnect resume, the plan is built directly without
            // reading the stage.
            if (!_position.HasVerifiedPosition && !resumeFromReconnect)
            {
                plan = await PrepareTiledPlanForStartAsync(groups, _settings, _context.FieldSizeMm, async ct =>
                {
                    RequireOriginalConnection(ct);
                    var position = await _owner.ReadTiledStartPositionAsync(_stage, _board, _settings, _lease, _preview, ct);
                    RequireOriginalConnection(ct);
                    return position;
                }, cancellationToken, null);
                _owner.PublishPreparedTiledStart(_settings, _workspaceDocument, _workspaceSettings);
            }
            else
            {
                plan = CreateTiledOutputPlan(groups, _settings, _context.FieldSizeMm, true, null);
            }
            return await ExecutePlanAsync(plan, focusHeightResolver, cancellationToken, checkpoint,
                resumeFromReconnect, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the plan tile by tile under the run checkpoint (a fresh one when none is given):
        /// each tile's groups compile to one CC3D request, the stage moves to the tile, and the
        /// request runs on the session's executor. True when any layer produced optical output.
        /// </summary>
        internal async Task<bool> ExecutePlanAsync(
            TiledMarkingPlan plan,
            Func<Pnt, double>? focusHeightResolver,
            CancellationToken cancellationToken,
            TiledMarkingRunCheckpoint? checkpoint,
            bool resumeFromReconnect,
            Action<int, int>? progress)
        {
            // Bundles this session, the checkpoint and the resume flag for the tile move; the same
            // checkpoint is passed to RunVerifiedRunAsync.
            var tileMove = new TileMove
            {
                session = this,
                checkpoint = checkpoint ?? new TiledMarkingRunCheckpoint(),
                resumeFromReconnect = resumeFromReconnect
            };
            CC3DExecutionRequest? Compile(TiledMarkingTile tile, IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken token)
            {
                var trace = _owner.CompileTiledOutputGroups(groups, _context, _laserType, focusHeightResolver, token,
                    _preview, _previewXyOnly);
                // A null trace yields no request, and MarkAsync then skips the tile without
                // touching the executor.
                if (trace is null)
                    return null;
                // A preview tile is traced once, not looped, and waited for as long as its trace
                // takes.
                if (!TryCreateNormalThreeDExecutionRequest(_board.DevicePath, trace,
                        _preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark, _laserType, out var request,
                        previewLoopCount: 1,
                        previewCompletionTimeoutMilliseconds: _preview ? ResolveNormalThreeDMarkTimeoutMilliseconds(trace) : 0,
                        analogPowerOutput: _analogPowerOutput,
                        builtinRedLightMode: _builtinRedLightMode, previewXyOnly: _previewXyOnly))
                    throw new InvalidOperationException(TilingText.T("BoardError"));
                // Marking uses the stricter input check, as at the start.
                request.InputSafetyCheck = _preview
                    ? inputs => _connectionService.IsTiledMotionInputSafe(inputs)
                    : inputs => LayerInputSafe(inputs, token);
                // Observations are attached to every request before it is returned for execution.
                _connectionService.AttachExecutionObservations(request);
                return request;
            }
            async Task MarkAsync(TiledMarkingTile tile, IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken token)
            {
                var request = Compile(tile, groups, token);
                if (request is null)
                    return;
                // The connection is checked before and after execution, so a reopen during a tile
                // fails the run instead of moving on.
                RequireOriginalConnection(token);
                await _executor.ExecuteAsync(request, _lease, token).ConfigureAwait(false);
                RequireOriginalConnection(token);
            }
            // RunVerifiedRunAsync drives the tiles through Compile, MoveToTileAsync and MarkAsync.
            // AllTilesCompleted fires only when it returns normally, so an exception or
            // cancellation skips it.
            bool produced = await RunVerifiedRunAsync(tileMove.checkpoint, resumeFromReconnect, plan, Compile,
                tileMove.MoveToTileAsync, MarkAsync, progress, cancellationToken).ConfigureAwait(false);
            AllTilesCompleted?.Invoke();
            return produced;
        }
    }
}

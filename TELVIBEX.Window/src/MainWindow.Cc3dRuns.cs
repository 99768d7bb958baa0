using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Connects the board at the device path through the manager; true when a connection stands.
    /// </summary>
    private static async Task<bool> _ConnectBoardAsync(
        LaserBoardManager manager,
        string devicePath,
        CancellationToken cancellationToken) =>
        await manager.ConnectAsync(devicePath, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// A group needs a frozen stage iteration when one of its tracks belongs to an engraving stage
    /// that repeats (a positive repeat count).
    /// </summary>
    private static bool RequiresFrozenIteration(TELVIBEXPenGroup group) =>
        group?.Tracks?.Any(track => track?.EngravingStage?.RepeatCount > 0) == true;

    /// <summary>
    /// The rotary simulation's inputs as the controls stand now, read on the UI thread: the 3D
    /// compilation context of the current field, the motor settings and the laser type.
    /// </summary>
    private (NormalThreeDCompilationContext, ExtensionAxisConfig, LaserPhysicalType) CaptureRotaryControlState(
        ExtensionAxisConfig motor) =>
        (_CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize), motor, LaserDeviceState.CurrentType);

    /// <summary>
    /// As above, with the segments copied so later edits of the caller's list do not reach the
    /// simulation.
    /// </summary>
    private (NormalThreeDCompilationContext, ExtensionAxisConfig, IReadOnlyList<SegmentedRotaryMarkSegment>, LaserPhysicalType)
        CaptureRotaryControlState(ExtensionAxisConfig motor, IReadOnlyList<SegmentedRotaryMarkSegment> segments)
    {
        var (context, frozenMotor, laserType) = CaptureRotaryControlState(motor);
        return (context, frozenMotor, segments.ToArray(), laserType);
    }

    /// <summary>
    /// One round (copy) of a tiled job: a session over the round's settings runs the prepared plan
    /// tile by tile and then returns to the work end. A stop of the tiled output after the round's
    /// stop generation was read ends the round. The round's output is reported only when a layer
    /// actually marked.
    /// </summary>
    private async Task ExecuteTiledRoundAsync(
        LaserBoardConnection board,
        TiledMarkingPlan plan,
        TiledMarkingSettings settings,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        IDisposable lease,
        bool preview,
        Action<int, int>? progress,
        CancellationToken cancellationToken,
        long stopGeneration,
        Action<MarkOutputAttribution>? completedOutput = null)
    {
        var run = new TiledOutputRun { window = this, stopGeneration = stopGeneration };
        run.ThrowIfStopped(cancellationToken);
        await using var session = new TiledExecutionSession(this, board, context, laserType, settings, lease, preview);
        AttachTiledOutput(session);
        try
        {
            bool produced = await session.ExecutePlanAsync(plan, null, cancellationToken, null, false, progress)
                .ConfigureAwait(false);
            run.ThrowIfStopped(cancellationToken);
            await session.ReturnToEndAsync(cancellationToken, null).ConfigureAwait(false);
            if (produced)
                completedOutput?.Invoke(session.CompletedOutput);
        }
        finally
        {
            DetachTiledOutput(session);
        }
    }

    /// <summary>
    /// A TPM production session on the one selected CC3D board: each layer compiles to one CC3D
    /// request and runs through the normal 3D safety path under the session's lease. The session is
    /// bound to the board's connection as it was when opened.
    /// </summary>
    private sealed class TpmCc3dSession : ITpmMarkingSession
    {
        private readonly MainWindow _owner;
        private readonly LaserBoardConnection _board;
        private readonly SOLROVIALaserHardwareService _service;
        private readonly IDisposable _lease;
        private readonly NormalThreeDCompilationContext _context;
        private readonly LaserPhysicalType _laserType;
        private readonly (long Generation, bool Valid) _epoch;
        private bool _disposed;

        internal TpmCc3dSession(MainWindow owner, LaserBoardConnection board, SOLROVIALaserHardwareService service,
            IDisposable lease, NormalThreeDCompilationContext context, LaserPhysicalType laserType)
        {
            _owner = owner;
            _board = board;
            _service = service;
            _lease = lease;
            _context = context;
            _laserType = laserType;
            _epoch = service.CaptureConnectionEpoch();
        }

        public async Task<bool> ExecuteLayerAsync(IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ct.ThrowIfCancellationRequested();
            // A reconnect or another board behind the connection ends the session's right to mark.
            if (!_epoch.Valid || !ReferenceEquals(_board.Service, _service) || _service.CaptureConnectionEpoch() != _epoch)
                throw new InvalidOperationException(TpmPreviewText.T("BoardRequired"));
            if (!_owner._TryCompileNormalThreeDProtocol(
                    out var protocol,
                    out _,
                    false,
                    groups,
                    _context,
                    null,
                    canOptimizeLayer: true,
                    laserType: _laserType,
                    retainProtocol: false,
                    repeatable: false,
                    ignoreLayerFileIntervals: false,
                    noFieldContent: null,
                    maxTotalListRecords: 500_000,
                    cancellationToken: ct,
                    allowDynamicFocus: false,
                    separateContours: true,
                    reportProgress: false))
                return false;
            if (!TryCreateNormalThreeDExecutionRequest(
                    _board.DevicePath, protocol!, CC3DExecutionMode.Mark, _laserType,
                    out var request, 1_000_000,
                    analogPowerOutput: LoadCc3dAnalogPowerOutput(CC3DExecutionMode.Mark, _laserType)))
                throw new InvalidOperationException(TpmPreviewText.T("MarkIncomplete"));
            return await _owner._ExecuteCc3dRequestWithSafetyAsync(_board, request, _lease, ct,
                _owner._NormalThreeDProcessingExecutor).ConfigureAwait(false);
        }

        public Task StopAsync() => _owner._NormalThreeDProcessingExecutor.StopAsync();

        public async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;
            _disposed = true;
            await StopAsync().ConfigureAwait(false);
        }
    }
}

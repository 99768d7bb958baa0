using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TELVIBEX.Core.History;
using TELVIBEX.Common;
using TELVIBEX.Exchange;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Resources.Localization;
using SOLROVIA.PlanarMarking.Sdk;
using Core = TELVIBEX.Core;
using LanguageViewModel = TELVIBEX.Common.LanguageViewModel;
using TELVIBEX.Resources;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        private sealed partial class Cc3dPlanarSdkEngine : SOLROVIA.PlanarMarking.Host.Engine.IPlanarMarkEngine, IAsyncDisposable
        {
            private enum OperationKind
            {
                Mark,
                Preview,
                ZHome,
                ZMove,
                Park,
                DigitalOutput,
            }

            /// <summary>
            /// Traces the job outline with the guide laser at zero power. The launch lease is held
            /// from the busy check until the hardware run ends, and the using block releases it on
            /// every exit path, including the throws below.
            /// </summary>
            private async Task RunPreviewAsync(
                DeviceSession session,
                PreparedJob prepared,
                Operation operation,
                bool loop,
                double speed,
                CancellationToken token)
            {
                CC3DProtocolTraceDocument doc;
                // Refuses at once rather than waiting when another operation already holds motion
                // capability.
                if (!LaserOperationLaunchGate.TryAcquire(
                        "SOLROVIA SDK red-light preview",
                        LaserOperationCapability.Motion,
                        out var lease))
                    throw Error(
                        "DEVICE_BUSY",
                        "Another SOLROVIA operation owns the CT3D output.");
                using (lease)
                {
                    var context = await CaptureOutputContextAsync(session, token)
                        .ConfigureAwait(false);
                    var laserType = context.Item2;
                    var compilation = context.Item1;
                    // Rejects a job prepared for a different field size before anything is
                    // compiled.
                    ValidateField(
                        prepared.FieldWidth,
                        prepared.FieldHeight,
                        compilation.FieldSizeMm);

                    var outlines = prepared.Outlines;
                    // When the job carries a document, the outlines are rebuilt from it on the
                    // window thread. The stored outlines are used only when there is no document.
                    // requireComplete makes the rebuild all-or-nothing.
                    if (prepared.Document != null)
                    {
                        outlines = await OnWindowAsync(
                            () => BuildDocumentOutlines(
                                prepared.Document.Bodies,
                                LoadDocumentSettings()),
                            token)
                            .ConfigureAwait(false);
                    }
                    // Checked again here because a rebuilt document can yield no outlines even
                    // though the caller's earlier check passed.
                    if (outlines.Count == 0)
                        throw Error(
                            "NO_PREVIEW_OUTLINE",
                            "The job contains no red-light outline.");

                    var tracks = outlines
                        .Select(track =>
                        {
                            var copy = track.DeepClone();
                            copy.MarkSpeed = speed;
                            copy.JumpSpeed = speed;
                            return copy;
                        })
                        .ToList();
                    // A single pen group at zero power, with jump speed equal to travel speed, so
                    // every move runs at the requested preview speed.
                    var groups = new[]
                    {
                        new TELVIBEXPenGroup
                        {
                            Label = "SDK preview",
                            PowerPercent = 0d,
                            SpeedMmPerS = speed,
                            JumpSpeedMmPerS = speed,
                            FrequencyHz = 20000d,
                            PulseWidthUs = 1d,
                            LaserOnDelayUs = 0,
                            EndWaitUs = 0,
                            Tracks = tracks,
                        },
                    };
                    if (!_window._TryCompileNormalThreeDProtocol(
                            out doc,
                            out _,
                            preview: true,
                            groups: groups,
                            compilationContext: compilation,
                            focusHeightResolver: null,
                            canOptimizeLayer: false,
                            includeRedLight: true,
                            laserType: laserType,
                            true,
                            false,
                            false,
                            null,
                            500000,
                            token))
                    {
                        throw Error(
                            "PREVIEW_COMPILE_FAILED",
                            "CT3D preview compilation did not produce a trajectory.");
                    }
                    // A looping preview is expressed as a repeat count of 1,000,000. It runs until
                    // a stop request, not truly forever.
                    if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                            session.Board.DevicePath,
                            doc,
                            CC3DExecutionMode.RedLightPreview,
                            laserType,
                            out var request,
                            previewLoopCount: loop ? 1_000_000u : 1u))
                    {
                        throw Error(
                            "PREVIEW_PREPARATION_FAILED",
                            "The CT3D preview could not be prepared.");
                    }
                    // Ownership of the lease passes to the hardware run. The busy error also
                    // covers the case where another optical run started after the lease was taken.
                    if (!_window._NormalThreeDHardwareRun.TryStartOwned(
                            CC3DExecutionMode.RedLightPreview,
                            "SOLROVIA SDK red-light preview",
                            () => request,
                            lease,
                            _ => throw Error(
                                "DEVICE_BUSY",
                                "The CT3D preview lease was lost."),
                            null,
                            out var owned))
                    {
                        throw Error(
                            "DEVICE_BUSY",
                            "Another SOLROVIA optical operation is still active.");
                    }

                    // The registration is scoped to this method, so cancellation asks the device
                    // to stop only while this run is awaited.
                    using var registration = token.Register(
                        () => _window._NormalThreeDHardwareRun.TryStopPreview(owned));
                    await owned.Completion.ConfigureAwait(false);
                    var failure = owned.Failure;
                    // A hardware failure is reported before cancellation, so a run that failed
                    // while being cancelled surfaces the device error.
                    if (failure != null)
                        throw HardwareFailure(
                            "PREVIEW_FAILED",
                            "SOLROVIA could not complete the red-light preview. See device diagnostics in SOLROVIA.",
                            failure);
                    // A run that finished cleanly after a stop request still ends as cancelled for
                    // the caller.
                    token.ThrowIfCancellationRequested();
                }
            }

            /// <summary>
            /// Returns once the operation has been accepted, not when the preview finishes.
            /// Completion is observed through the operation itself.
            /// </summary>
            public async Task StartRedLightAsync(
                string deviceSessionToken,
                string preparedJobToken,
                bool loop,
                double speedMmPerSecond,
                CancellationToken ct)
            {
                // Rejects NaN, infinities, zero and negative speeds before any session state is
                // touched.
                if (!double.IsFinite(speedMmPerSecond) || speedMmPerSecond <= 0)
                    throw Error(
                        "INVALID_PREVIEW_SPEED",
                        "Red-light speed must be a positive value in mm/s.");
                Operation? operation;
                // Session lookup, job lookup and operation start happen under one lock, so the
                // session and job cannot change between validation and start.
                lock (_gate)
                {
                    ct.ThrowIfCancellationRequested();
                    var session = RequireSession(deviceSessionToken, true);
                    var job = RequirePrepared(
                        session,
                        preparedJobToken);
                    // This is only an early rejection. A job with a document passes here and is
                    // checked again after its outlines are rebuilt.
                    if (job.Document == null &&
                        job.Outlines.Count == 0)
                        throw Error(
                            "NO_PREVIEW_OUTLINE",
                            "The job contains no red-light outline.");
                    operation = StartOperation(
                        session,
                        OperationKind.Preview,
                        (run, token) => RunPreviewAsync(
                            session,
                            job,
                            run,
                            loop,
                            speedMmPerSecond,
                            token));
                }
                // Cancelling while waiting for acceptance requests a stop, and WaitAsync then
                // throws OperationCanceledException.
                using var registration = ct.Register(operation.RequestStop);
                await operation.Accepted.Task.WaitAsync(ct).ConfigureAwait(false);
                if (operation.Failure is { } failure) throw failure;
            }

            /// <summary>
            /// Outcome order is failure first, then cancellation, then a plain stop. A stop not
            /// caused by this token is reported as OPERATION_STOPPED instead of completing
            /// silently.
            /// </summary>
            private async Task WaitForOperationAsync(
                Operation operation,
                CancellationToken ct)
            {
                using var registration = ct.Register(operation.RequestStop);
                await operation.Completion.ConfigureAwait(false);
                if (operation.Failure is { } failure) throw failure;
                ct.ThrowIfCancellationRequested();
                if (operation.State == MarkOperationState.Stopped)
                    throw Error(
                        "OPERATION_STOPPED",
                        "The SDK operation stopped before completing.");
            }

#if false // repeat of WriteDigitalOutputAsync (MainWindow.Cc3dPlanarSdkEngine.DocumentIoAndZ.cs), which SetDigitalOutputAsync runs
            private async Task RedLightOutputAsync(
                DeviceSession session,
                ushort mask,
                bool high,
                CancellationToken ct)
            {
                // The output is written only while the digital-output lease is held. A false
                // result means the lease was never obtained and nothing was written.
                bool acquired = await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "SOLROVIA SDK digital output",
                    LaserOperationCapability.DigitalOutput,
                    async _ =>
                    {
                        await _window._NormalThreeDHardwareRun
                            .WriteRedLightOutputAsync(
                                mask,
                                high,
                                ct)
                            .ConfigureAwait(false);
                    }).ConfigureAwait(false);
                if (!acquired)
                    throw Error(
                        "DEVICE_BUSY",
                        "Another SOLROVIA operation owns the CT3D output.");
            }
#endif
        }

        private sealed partial class ReliefAuxiliaryCc3dBackend
            : IAsyncDisposable
        {
            private readonly MainWindow _owner;
            private readonly LaserBoardConnection _board;
            private readonly SOLROVIALaserHardwareService _service;
            private readonly string _path;
            /// <summary>
            /// Connection epoch captured at construction. Any reconnect changes the epoch, and Safe
            /// then fails for the rest of this backend's life.
            /// </summary>
            private readonly long _connectionGeneration;
            private readonly
                MainWindow.NormalThreeDCompilationContext _context;
            private readonly LaserPhysicalType _laserType;
            private readonly IDisposable _lease;
            private readonly double _referenceHeight;
            private readonly ReliefFocusDrive _drive;
            private readonly CrystalOpticalFocusIdentity? _opticalIdentity;
            private readonly ReliefAuxiliaryStop _stopOnce;
            private readonly CC3DSingleAxisExecutor _stage = new();
            private ExtensionAxisConfig? _zConfig;
            private CC3DXYAxisSettings? _zSettings;
            private Cc3dZReadoutToken? _observation;
            /// <summary>
            /// Z position in pulses that MarkAsync requires the axis to still report before it
            /// marks.
            /// </summary>
            private int? _lastZ;
            /// <summary>
            /// Volatile so that Safe sees a stop set on another thread.
            /// </summary>
            private volatile bool _stopped;

            internal ReliefAuxiliaryCc3dBackend(
                MainWindow owner,
                LaserBoardConnection board,
                MainWindow.NormalThreeDCompilationContext context,
                LaserPhysicalType laserType,
                IDisposable lease,
                double referenceHeight,
                ReliefFocusDrive drive = ReliefFocusDrive.Legacy,
                CrystalOpticalFocusIdentity? opticalIdentity = null)
            {
                _owner = owner;
                _board = board;
                // Throws InvalidCastException when the board is not served by the SOLROVIA hardware
                // service.
                _service = (SOLROVIALaserHardwareService)board.Service;
                _path = board.DevicePath;
                (_connectionGeneration, _) = _service.CaptureConnectionEpoch();
                _context = context;
                _laserType = laserType;
                _lease = lease;
                _referenceHeight = referenceHeight;
                _drive = drive;
                _opticalIdentity = opticalIdentity;
                _stopOnce = new ReliefAuxiliaryStop(
                    StopCoreAsync);
            }

            /// <summary>
            /// True only while the device connection, path, tiling state and, where used, the
            /// optical focus and Z observation all still match what was captured. Any mismatch
            /// makes the backend permanently unsafe.
            /// </summary>
            private bool Safe()
            {
                (long epoch, bool opened) =
                    _service.CaptureConnectionEpoch();
                var connectionCurrent = !_stopped &&
                    opened &&
                    epoch == _connectionGeneration &&
                    _board.IsConnected &&
                    string.Equals(
                        _path,
                        _service.OpenedDevicePath,
                        StringComparison.OrdinalIgnoreCase) &&
                    MainWindow.TilingSafety(_board, false);
                if (!connectionCurrent) return false;
                if (_drive == ReliefFocusDrive.Optical &&
                    !_owner.IsReliefOpticalFocusCurrent(_opticalIdentity, _lease, true))
                    return false;
                // When no Z observation exists this check passes. When one exists but the manual Z
                // runtime is null, the result is false.
                return !_observation.HasValue ||
                       _owner._ManualZRuntime?
                           .IsObservationCurrent(
                               _observation.Value,
                               _zConfig!) == true;
            }

            private void EnsureSafe(
                CancellationToken ct)
            {
                // Cancellation is checked before safety, so a cancelled caller gets
                // OperationCanceledException rather than the state-changed error.
                ct.ThrowIfCancellationRequested();
                if (!Safe())
                    throw new InvalidOperationException(
                        AxisSettingsText.T(
                            "AuxiliaryStateChanged"));
            }

            public async Task<bool> MarkAsync(
                IReadOnlyList<TELVIBEXPenGroup> groups,
                CancellationToken ct)
            {
                EnsureSafe(ct);
                if (_lastZ.HasValue)
                {
                    // Confirms the axis is idle (status 0) and has not moved since the last
                    // recorded position before marking again.
                    var readback = await _stage
                        .ReadPositionAsync(
                            ZRequest(0, null),
                            _lease,
                            ct)
                        .ConfigureAwait(false);
                    if (readback.MotorStatus != 0 ||
                        readback.Pulses != _lastZ.Value)
                        throw new InvalidOperationException(
                            AxisSettingsText.T(
                                "ZPositionChanged"));
                }
                // Every point must lie exactly on Z = 0, within 1e-9, because compilation replaces
                // every Z with the reference height. NaN and infinite Z are rejected. Null track
                // or point lists count as empty.
                foreach (var group in groups)
                    foreach (var track in group.Tracks ?? new List<LaserTrack>())
                        foreach (var point in track.Points ?? new List<TELVIBEX.Occt.Pnt>())
                            if (!double.IsFinite(point.Z) || Math.Abs(point.Z) > 1e-9)
                                throw new InvalidOperationException(
                                    AxisSettingsText.T(
                                        "AuxiliaryFlatPlaneRequired"));

                if (!_owner._TryCompileNormalThreeDProtocol(
                        out var doc,
                        out _,
                        preview: false,
                        groups: groups,
                        compilationContext: _context,
                        focusHeightResolver: _ => _referenceHeight,
                        canOptimizeLayer: true,
                        includeRedLight: true,
                        laserType: _laserType,
                        true,
                        false,
                        false,
                        null,
                        500000,
                        ct,
                        _drive == ReliefFocusDrive.Optical,
                        true,
                        false,
                        null,
                        null,
                        null,
                        false,
                        null,
                        null,
                        null,
                        false,
                        true))
                    throw new InvalidOperationException(
                        AxisSettingsText.T(
                            "AuxiliaryMarkFailed"));
                if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                        _path,
                        doc,
                        CC3DExecutionMode.Mark,
                        _laserType,
                        out var request,
                        previewLoopCount: 1_000_000u,
                        0,
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        false,
                        true,
                        MainWindow.LoadCc3dAnalogPowerOutput(
                            CC3DExecutionMode.Mark,
                            _laserType)))
                    throw new InvalidOperationException(
                        AxisSettingsText.T(
                            "AuxiliaryLaserUnsupported"));
                // With optical-delay focus, the focus state is also rechecked through the input
                // safety callback while the run executes. Any existing check is kept, and a
                // missing one counts as passing.
                if (_drive == ReliefFocusDrive.Optical)
                {
                    var inputCheck = request.InputSafetyCheck;
                    request.InputSafetyCheck = inputs =>
                        (inputCheck?.Invoke(inputs) ?? true) && Safe();
                }
                var success = await _owner._ExecuteCc3dRequestWithSafetyAsync(
                    _board, request, _lease, ct).ConfigureAwait(false);
                // Rechecked after the run, so a state change during marking throws even if the
                // device reported success.
                EnsureSafe(ct);
                return success;
            }

            private void PrepareZ()
            {
                // Mechanical Z preparation is refused in optical-delay mode.
                if (_drive == ReliefFocusDrive.Optical)
                    throw new InvalidOperationException(
                        OpticalFocusText.T("ExternalModeRequired"));
                // Runs once. After the settings exist, the captured config and observation are
                // kept for the rest of this backend's life.
                if (_zSettings is not null) return;
                _zConfig = ReliefZAxisHost.Current.Config;
                _zSettings = Cc3dMechanicalZMotion.CreateSettings(_zConfig, false);
                _observation = (_owner._ManualZRuntime
                                ?? throw new InvalidOperationException(
                                    AxisSettingsText.T(
                                        "ZRuntimeUnavailable")))
                    .BeginObservation(_board, _zConfig);
            }
        }

    }
}

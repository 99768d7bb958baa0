using AvalonDock.Layout;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Panels.Laser;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Exchange;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Presentation;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using DrawingPoint = System.Drawing.Point;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using SkiaSharp;
using SysThreadContext = System.Threading.Thread;
namespace TELVIBEX.Window;

public partial class MainWindow : System.Windows.Window, TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput, TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput, TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
{
    private sealed partial class ReliefAuxiliaryCc3dBackend : IAsyncDisposable
    {
        /// <summary>
        /// Z is axis 2. The settle time is clamped to 0..30000 ms, so 45000 becomes 30000 and -5
        /// becomes 0. With no observation the input check always fails, which blocks motion.
        /// </summary>
        private CC3DSingleAxisRequest ZRequest(double target = 0, int? expected = null) =>
            new()
            {
                DevicePath = _path,
                AxisIndex = 2,
                AxisSettings = _zSettings,
                TargetMm = target,
                ExpectedInitialPulses = expected,
                CompletionTimeoutMilliseconds = 60_000,
                SettleMilliseconds = Math.Clamp(_zConfig.SettleTimeMs, 0, 30_000),
                SafetyCheck = Safe,
                PositionObserved = p =>
                {
                    if (_observation != null)
                        _owner._ManualZRuntime?.Observe(_observation.Value, _zConfig, p);
                },
                InputSafetyCheck = inputs =>
                    _observation != null &&
                    (_owner._ManualZRuntime?.ObserveInputs(_observation.Value, _zConfig, inputs) ?? false) &&
                    _service.IsTiledMotionInputSafe(inputs)
            };

        public async Task MoveByAsync(double deltaMm, CancellationToken ct)
        {
            EnsureSafe(ct);
            PrepareZ();
            var before = await _stage.ReadPositionAsync(ZRequest(), _lease, ct).ConfigureAwait(false);
            // A null or nonzero motor status rejects the move. Before the first successful move
            // _lastZ is null, so only the status is checked. After that, the stage must still be
            // at the pulses recorded last time.
            if (before.MotorStatus is null or not 0 || _lastZ is { } expected && before.Pulses != expected)
                throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
            // The target is relative to the position read from the stage, not to _lastZ. For
            // example, 12.5 mm current and -0.2 mm delta give a 12.3 mm target.
            double current = _zSettings.ToMillimeters(before.Pulses), target = current + deltaMm;
            // Passing the pulses just read as the expected start lets the move detect a stage that
            // shifted between the read and the move.
            var final = await _stage.MoveToAsync(ZRequest(target, before.Pulses), _lease, ct).ConfigureAwait(false);
            EnsureSafe(ct);
            // This is recorded only after the post-move check passes. If that check throws, _lastZ
            // keeps the older position and the next MoveByAsync rejects the new reading.
            _lastZ = final.Pulses;
        }
        /// <summary>
        /// Stopping goes through _stopOnce.
        /// </summary>
        public Task StopAsync() => _stopOnce.RunAsync();
        private Task StopCoreAsync()
        {
            _stopped = true;
            if (_observation != null)
                _owner._ManualZRuntime?.InvalidateObservation(_observation.Value);
            // The stage and the 3D executor are stopped concurrently, and the task waits for both.
            return Task.WhenAll(_stage.StopAsync(), _owner._NormalThreeDProcessingExecutor.StopAsync());
        }
        public async ValueTask DisposeAsync()
        {
            // The stage is disposed even when stopping throws.
            try { await StopAsync().ConfigureAwait(false); }
            finally { _stage.Dispose(); }
        }
    }
    private sealed partial class ReliefCc3dSession : IReliefDynamicFocusSession, IAsyncDisposable
    {
        private CC3DSingleAxisExecutor? _mechanicalZ;
        private Cc3dMechanicalZMotion? _mechanicalZMotion;
        private Cc3dZReadoutToken? _mechanicalObservation;
        private TiledExecutionSession? _tiledOutput;
        private readonly MainWindow _owner;
        private readonly LaserBoardConnection _board;
        private readonly NormalThreeDCompilationContext _context;
        private readonly DynamicFocusMapper _mapper;
        private readonly LaserPhysicalType _laserType;
        private readonly CC3DAnalogPowerOutput _analogPowerOutput;
        private readonly IDisposable _operationLease;
        private readonly ReliefFocusDrive _focusDrive;
        private readonly CrystalOpticalFocusIdentity? _opticalIdentity;
        private readonly ReliefOpticalHeightMode _opticalHeightMode;
        private bool _disposed;

        public bool HasMechanicalStage => _mechanicalZMotion != null;

        public double? ConfirmedMechanicalTravelMm => _mechanicalZMotion?.ConfirmedTravelMm;

        /// <summary>
        /// If the "ZAxisConfig" settings are missing or disabled, all mechanical fields stay null
        /// and the session runs without a stage.
        /// </summary>
        private void InitializeMechanicalOutput()
        {
            var config = CoreContext.Current?.LoadLocalSettings<ExtensionAxisConfig>("ZAxisConfig");
            if (config?.Cc3dMechanicalZEnabled != true)
                return;
            var settings = Cc3dMechanicalZMotion.CreateSettings(config, true);
            int settleMilliseconds = Math.Clamp(config.SettleTimeMs, 0, 30_000);
            _mechanicalZ = new();
            // BeginObservation may yield null. In that case the safety checks below skip the
            // observation tests and rely on tiling safety and the hardware inputs alone.
            var observation = _owner._ManualZRuntime?.BeginObservation(_board, config);
            _mechanicalObservation = observation;
            _mechanicalZMotion = new(settings, ct =>
                    _mechanicalZ.ReadPositionAsync(ZRequest(0), _operationLease, ct),
                    (target, expected, ct) =>
                        _mechanicalZ.MoveToAsync(
                                ZRequest(target, expected), _operationLease, ct),
                    () =>
                    {
                        // The readout is invalidated before the stop is issued.
                        InvalidateMechanicalReadout();
                        return _mechanicalZ.StopAsync();
                    });

            // The safety check requires tiling to be safe and, when an observation exists, that it
            // is still current. The input check also requires the board service to be an SOLROVIA
            // laser service.
            CC3DSingleAxisRequest ZRequest(double target, int? expected = null) =>
                new()
                {
                    DevicePath = _board.DevicePath,
                    AxisIndex = 2,
                    AxisSettings = settings,
                    TargetMm = target,
                    ExpectedInitialPulses = expected,
                    PositionObserved = position =>
                    {
                        if (observation != null)
                            _owner._ManualZRuntime?.Observe(observation.Value, config, position);
                    },
                    CompletionTimeoutMilliseconds = 60_000,
                    SettleMilliseconds = settleMilliseconds,
                    SafetyCheck = () => TilingSafety(_board, false) &&
                        (observation == null ||
                         (_owner._ManualZRuntime?.IsObservationCurrent(
                             observation.Value, config) ?? false)),
                    InputSafetyCheck = inputs =>
                        (observation == null || (_owner._ManualZRuntime?.ObserveInputs(
                            observation.Value, config, inputs) ?? false)) &&
                        _board.Service is SOLROVIALaserHardwareService laser &&
                        laser.IsTiledMotionInputSafe(inputs)
                };
        }

        /// <summary>
        /// Throws once disposed, or when no mechanical stage was configured.
        /// </summary>
        public Task MoveMechanicalByMmAsync(double deltaMm, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_mechanicalZMotion == null)
                throw new InvalidOperationException(AxisSettingsText.T("ZNotEnabled"));
            return _mechanicalZMotion.MoveByAsync(deltaMm, ct);
        }

        /// <summary>
        /// Same preconditions as MoveMechanicalByMmAsync. The check is against an absolute
        /// position, not a relative one.
        /// </summary>
        public Task VerifyInitialMechanicalPositionAsync(double expectedMm, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_mechanicalZMotion == null)
                throw new InvalidOperationException(AxisSettingsText.T("ZNotEnabled"));
            return _mechanicalZMotion.VerifyAbsoluteAsync(expectedMm, ct);
        }

        /// <summary>
        /// With no stage there is nothing to verify, so this completes at once.
        /// </summary>
        private Task VerifyMechanicalPositionAsync(CancellationToken ct) =>
            _mechanicalZMotion?.VerifyAsync(ct) ?? Task.CompletedTask;

        private void InvalidateMechanicalReadout()
        {
            if (_mechanicalObservation is { } observation)
                _owner._ManualZRuntime?.InvalidateObservation(observation);
        }

        /// <summary>
        /// With no stage this only invalidates the readout, which is a no-op when there is no
        /// observation.
        /// </summary>
        private Task StopMechanicalOutputAsync()
        {
            InvalidateMechanicalReadout();
            return _mechanicalZMotion?.StopAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// The optical focus runtime is invalidated before the stage stops. The executor is disposed
        /// even if the stop throws.
        /// </summary>
        private async Task ReleaseMechanicalOutputAsync()
        {
            _owner.InvalidateReliefOpticalFocusRuntime();
            // The executor is captured first so the field is not read again in the finally block.
            var mechanicalZ = _mechanicalZ;
            try
            {
                await StopMechanicalOutputAsync().ConfigureAwait(false);
#if false // no part declares this reset, and no file shows what the applied working height is or how it is reset
                if (_focusDrive == ReliefFocusDrive.ExternalZ)
                    _ = await _owner
                        .ResetCrystalAppliedWorkingHeightWithConfirmedZBoundaryAsync(
                            _laserType, default)
                        .ConfigureAwait(false);
#endif
            }
            finally { mechanicalZ?.Dispose(); }
        }

        /// <summary>
        /// Tiled output exists only if the owner's tiled output was active when the session was
        /// built.
        /// </summary>
        private void InitializeTiledOutput()
        {
            if (!_owner.IsTiledOutputActive)
                return;
            // The session only borrows the operation lease; ownsLease is false, so the tiled
            // session must not release it. Every tiled start first verifies the mechanical
            // position.
            _tiledOutput = new TiledExecutionSession(
                _owner, _board, _context, _laserType, _owner.CaptureTiledOutputSettings(),
                _operationLease, preview: false,
                verifyAdditionalAxes: VerifyMechanicalPositionAsync);
            _owner.AttachTiledOutput(_tiledOutput);
        }

        /// <summary>
        /// This is called only after _tiledOutput has been checked for null.
        /// </summary>
        private Task<bool> ExecuteTiledLayerAsync(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            Func<Pnt, double> resolveFocusHeight,
            CancellationToken cancellationToken) =>
            _tiledOutput!.ExecuteGroupsAsync(
                groups, resolveFocusHeight, cancellationToken, null);

        /// <summary>
        /// When tiled output exists, stopping goes to the tiled session instead of the normal 3D
        /// executor.
        /// </summary>
        private Task StopSessionOutputAsync() =>
            _tiledOutput == null
                ? _owner._NormalThreeDProcessingExecutor.StopAsync()
                : _tiledOutput.CancelAndStopAsync();

        private async ValueTask DisposeTiledOutputAsync()
        {
            if (_tiledOutput is not { } session)
                return;
            // The field is cleared before disposing so that a second call returns at once. Detach
            // runs even if dispose throws.
            _tiledOutput = null;
            try { await session.DisposeAsync().ConfigureAwait(false); }
            finally { _owner.DetachTiledOutput(session); }
        }

        /// <summary>
        /// Defaults to mechanical drive with no optical identity.
        /// </summary>
        public ReliefCc3dSession(MainWindow owner, LaserBoardConnection board,
            NormalThreeDCompilationContext context, DynamicFocusMapper mapper,
            LaserPhysicalType laserType, IDisposable operationLease)
            : this(owner, board, context, mapper, laserType, operationLease,
                ReliefFocusDrive.Legacy, null)
        {
        }

        /// <summary>
        /// Defaults to the Artwork optical height mode.
        /// </summary>
        public ReliefCc3dSession(MainWindow owner, LaserBoardConnection board,
            NormalThreeDCompilationContext context, DynamicFocusMapper mapper,
            LaserPhysicalType laserType, IDisposable operationLease,
            ReliefFocusDrive focusDrive, CrystalOpticalFocusIdentity? opticalIdentity)
            : this(owner, board, context, mapper, laserType, operationLease,
                focusDrive, opticalIdentity, ReliefOpticalHeightMode.CurrentPlane)
        {
        }

        /// <summary>
        /// Optical drive never sets up mechanical output. Crystal drive needs the mechanical stage
        /// and throws without it. Tiled output is created last so its pre-start check can use the
        /// mechanical motion.
        /// </summary>
        public ReliefCc3dSession(MainWindow owner, LaserBoardConnection board,
            NormalThreeDCompilationContext context, DynamicFocusMapper mapper,
            LaserPhysicalType laserType, IDisposable operationLease,
            ReliefFocusDrive focusDrive, CrystalOpticalFocusIdentity? opticalIdentity,
            ReliefOpticalHeightMode heightMode)
        {
            _owner = owner;
            _board = board;
            _context = context;
            _mapper = mapper;
            _laserType = laserType;
            // Analog power output is loaded once per session and reused for every layer.
            _analogPowerOutput = LoadCc3dAnalogPowerOutput(
                CC3DExecutionMode.Mark, laserType);
            _operationLease = operationLease;
            _focusDrive = focusDrive;
            _opticalIdentity = opticalIdentity;
            _opticalHeightMode = heightMode;
            if (focusDrive != ReliefFocusDrive.Optical)
                InitializeMechanicalOutput();
            // If this throws, tiled output has not been created yet.
            if (focusDrive == ReliefFocusDrive.ExternalZ && _mechanicalZMotion == null)
                throw new InvalidOperationException(AxisSettingsText.T("ZNotEnabled"));
            InitializeTiledOutput();
        }

        public double FieldSizeMm => _context.FieldSizeMm;

        /// <summary>
        /// Any run that does not complete, or that throws, invalidates the mechanical readout so a
        /// later step does not reuse it. "throw;" keeps the original stack.
        /// </summary>
        public async Task<bool> ExecuteLayerAsync(
            IReadOnlyList<TELVIBEXPenGroup> penGroups,
            ReliefDynamicFocusLayerPlan focusPlan,
            CancellationToken cancellationToken)
        {
            try
            {
                bool completed = await ExecuteLayerCoreAsync(
                    penGroups, focusPlan, cancellationToken).ConfigureAwait(false);
                if (!completed)
                    InvalidateMechanicalReadout();
                return completed;
            }
            catch
            {
                InvalidateMechanicalReadout();
                throw;
            }
        }

        private async Task<bool> ExecuteLayerCoreAsync(
            IReadOnlyList<TELVIBEXPenGroup> penGroups,
            ReliefDynamicFocusLayerPlan focusPlan,
            CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An empty or null layer is an error, not a no-op.
            if (penGroups == null || penGroups.Count == 0)
                throw new InvalidOperationException("The 2.5D CC3D layer has no pen groups.");
            MainWindow.ValidateXyOnlyReliefLayer(_context.IsXyOnly, focusPlan);
            bool optical = _focusDrive == ReliefFocusDrive.Optical;
            if (optical)
            {
                // Optical drive requires an optical plan and no mechanical stage.
                if (focusPlan.FocusDrive != ReliefFocusDrive.Optical ||
                    _mechanicalZMotion != null)
                {
                    throw new InvalidOperationException(
                        OpticalFocusText.T("OpticalModeRequired"));
                }
                bool absoluteHeights = _opticalHeightMode == ReliefOpticalHeightMode.ModelWorld;
                // Absolute height mode and a model-world plane Z in the plan must appear together.
                // A mismatch means the plan no longer fits the mode frozen at session creation.
                if (absoluteHeights != focusPlan.ModelWorldPlaneZMm.HasValue)
                    throw new InvalidOperationException(
                        "The relief layer changed its frozen optical coordinate mode.");
                // The optical identity is checked on the UI thread before every layer, not only
                // once at session start.
                await _owner.Dispatcher.InvokeAsync(() =>
                    _owner.ValidateReliefOpticalIdentity(
                        _operationLease, _opticalIdentity,
                        _opticalHeightMode != ReliefOpticalHeightMode.ModelWorld));
            }
            // The stage position is verified before either output path runs.
            await VerifyMechanicalPositionAsync(cancellationToken)
                .ConfigureAwait(false);
            if (_tiledOutput != null)
            {
                return await ExecuteTiledLayerAsync(
                    penGroups,
                    point =>
                    {
                        // When the plan carries a model-world plane, heights are always absolute
                        // and need calibration.
                        if (focusPlan.ModelWorldPlaneZMm is { } modelPlaneZ)
                        {
                            if (!_mapper.HasHeightCalibration)
                                throw new InvalidOperationException(
                                    OpticalFocusText.T("CalibrationRequired"));
                            return focusPlan.ResolveAbsoluteFocusHeightMm(
                                _mapper.ReferenceZMm, point.Z);
                        }
                        // The residual is the focus offset still required relative to the
                        // reference. NaN or infinity stops the layer.
                        double residual = focusPlan.ResolveFocusOffsetFromReferenceMm(point.Z);
                        if (!double.IsFinite(residual))
                            throw new InvalidOperationException(
                                "The 2.5D residual focus height is not finite.");
                        if (!_mapper.HasHeightCalibration)
                        {
                            // Without STF calibration, the mechanical stage has to cover the whole
                            // focus change. A residual within 1e-6 mm counts as zero: 0.0000004
                            // gives 0, while 0.002 throws and reports "+0.002 mm".
                            if (Math.Abs(residual) > 1e-6)
                                throw new InvalidOperationException(
                                    $"The mechanical stage leaves {residual:+0.######;-0.######} mm " +
                                    "of focus height, " +
                                    "but the selected field has no STF calibration. Complete the " +
                                    "2.5D height calibration before optical-only layer marking.");
                            return 0;
                        }
                        // With calibration, the residual only serves the finiteness check above.
                        // The returned height is absolute, taken from the mapper reference Z.
                        return focusPlan.ResolveAbsoluteFocusHeightMm(
                            _mapper.ReferenceZMm, point.Z);
                    },
                    cancellationToken).ConfigureAwait(false);
            }

            // Dynamic focus is allowed only for optical drive. Neither the protocol nor the layer
            // review is kept after execution.
            if (!_owner._TryCompileNormalThreeDProtocol(
                    out var protocol,
                    out var layerReview,
                    false,
                    penGroups,
                    _context,
                    point =>
                    {
                        // This resolver must stay identical to the one given to the tiled path, so
                        // both outputs focus the same point at the same height.
                        if (focusPlan.ModelWorldPlaneZMm is { } modelPlaneZ)
                        {
                            if (!_mapper.HasHeightCalibration)
                                throw new InvalidOperationException(
                                    OpticalFocusText.T("CalibrationRequired"));
                            return focusPlan.ResolveAbsoluteFocusHeightMm(
                                _mapper.ReferenceZMm, point.Z);
                        }
                        double residual = focusPlan.ResolveFocusOffsetFromReferenceMm(point.Z);
                        if (!double.IsFinite(residual))
                            throw new InvalidOperationException(
                                "The 2.5D residual focus height is not finite.");
                        if (!_mapper.HasHeightCalibration)
                        {
                            if (Math.Abs(residual) > 1e-6)
                                throw new InvalidOperationException(
                                    $"The mechanical stage leaves {residual:+0.######;-0.######} mm " +
                                    "of focus height, " +
                                    "but the selected field has no STF calibration. Complete the " +
                                    "2.5D height calibration before optical-only layer marking.");
                            return 0;
                        }
                        return focusPlan.ResolveAbsoluteFocusHeightMm(
                            _mapper.ReferenceZMm, point.Z);
                    },
                    canOptimizeLayer: true,
                    laserType: _laserType,
                    retainProtocol: false,
                    repeatable: false,
                    ignoreLayerFileIntervals: false,
                    noFieldContent: null,
                    maxTotalListRecords: 500_000,
                    cancellationToken: cancellationToken,
                    allowDynamicFocus: optical,
                    separateContours: true,
                    reportProgress: false))
            {
                throw new InvalidOperationException(
                    "The 2.5D CC3D layer could not be compiled.");
            }

            // Fails when the laser type has no CC3D execution request.
            if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                    _board.DevicePath, protocol!, CC3DExecutionMode.Mark, _laserType,
                    out var request, 1_000_000,
                    analogPowerOutput: _analogPowerOutput))
            {
                throw new InvalidOperationException(
                    $"CC3D 2.5D marking does not support laser type {_laserType}.");
            }

            request.RetryPreparationReads = true;
            if (optical)
            {
                // The existing input check is kept, and a null one counts as passing. In optical
                // mode the check also fails once the optical focus captured for this session is no
                // longer current.
                var inputCheck = request.InputSafetyCheck;
                request.InputSafetyCheck = inputs =>
                    (inputCheck?.Invoke(inputs) ?? true) &&
                    _owner.IsReliefOpticalFocusCurrent(
                        _opticalIdentity, _operationLease,
                        _opticalHeightMode != ReliefOpticalHeightMode.ModelWorld);
            }

            // False means the run ended by cancellation rather than by completion.
            bool completedWithoutCancellation = await _owner
                ._ExecuteCc3dRequestWithSafetyAsync(
                    _board, request, _operationLease, cancellationToken)
                .ConfigureAwait(false);
            return completedWithoutCancellation;
        }

        /// <summary>
        /// This stops output but does not dispose the session, so it can still be disposed
        /// afterwards.
        /// </summary>
        public Task StopAsync()
            => Task.WhenAll(
                StopSessionOutputAsync(), StopMechanicalOutputAsync());

        /// <summary>
        /// Only the first call does work. Output stop and mechanical release run concurrently.
        /// Tiled output is disposed even if they fail, and the executor is disposed even if that
        /// fails.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                await Task.WhenAll(
                    StopSessionOutputAsync(), ReleaseMechanicalOutputAsync()).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    await DisposeTiledOutputAsync().ConfigureAwait(false);
                }
                finally
                {
                    _mechanicalZ?.Dispose();
                    // Mechanical drives invalidate the optical runtime in
                    // ReleaseMechanicalOutputAsync. Optical drive does it here.
                    if (_focusDrive == ReliefFocusDrive.Optical)
                        _owner.InvalidateReliefOpticalFocusRuntime();
                }
            }
        }
    }
}

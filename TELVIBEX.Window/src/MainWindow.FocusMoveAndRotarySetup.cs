/*
 * Two nested runtimes of the main window drive a CC3D device: one moves the optical focus to a
 * calibrated height or prepares an explicit laser start, and one holds a rotary-axis session. Both
 * focus methods follow the same pattern. They take a non-waiting single-slot gate and publish a
 * linked cancellation source in _activeCancellation under _stateGate. They capture a device
 * binding on the UI dispatcher, pin the launch-gate revision, and re-check lease, connection and
 * revision before and after device work. Any failure calls Invalidate. The rotary session captures
 * a connection epoch at construction and treats optical-only preparation and axis preparation as
 * mutually exclusive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindow : System.Windows.Window,
        TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput,
        TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput,
        TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
    {
        private sealed partial class Cc3dOpticalFocusRuntime : TELVIBEX.Interaction.Panels.Relief.IReliefOpticalFocusRuntime, IDisposable
        {
            /// <summary>
            /// Returns a snapshot whose HeightMm is the requested calibrated height and whose
            /// FocusSignal is the Z the device confirmed. When operationLease is null, the method
            /// acquires its own command-execution lease and disposes it at the end; a lease
            /// supplied by the caller is never disposed here.
            /// </summary>
            public async Task<TELVIBEX.Interaction.Panels.Relief.ReliefOpticalFocusSnapshot> MoveToAsync(
                double calibratedZMm, CancellationToken cancellationToken,
                IDisposable? operationLease)
            {
                // Declared outside both try blocks so the outer finally disposes it only after the
                // inner finally has cleared _activeCancellation and released the gate; it stays
                // null if the gate wait itself throws.
                var stop = default(CancellationTokenSource);
                try
                {
                    // A zero timeout means a second concurrent call fails at once with Busy
                    // instead of queuing; on that path the inner try is never entered, so the gate
                    // is not released for a slot that was never taken.
                    if (!await _operationGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                        throw new InvalidOperationException(OpticalFocusText.T("Busy"));
                    // Gives this operation its own token, linked to the caller's, which is
                    // published through _activeCancellation for as long as the operation runs.
                    stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var lease = operationLease;
                    var leaseOwned = false;
                    try
                    {
                        // The disposal check runs only after the gate is held, so a runtime
                        // already disposed cannot start a new move.
                        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                        lock (_stateGate)
                            _activeCancellation = stop;

                        // leaseOwned is set only on this path, so the finally disposes a
                        // self-acquired lease and leaves a borrowed one alone.
                        if (lease == null)
                        {
                            if (!LaserOperationLaunchGate.TryAcquire("CC3D optical focus positioning", LaserOperationCapability.CommandExecution, out lease))
                                throw new InvalidOperationException(OpticalFocusText.T("Busy"));
                            leaseOwned = true;
                        }

                        if (!Authorized(lease!))
                            throw new UnauthorizedAccessException(OpticalFocusText.T("StateChanged"));
                        // CaptureBinding is called directly when already on the dispatcher thread.
                        // Otherwise it is marshalled at Send priority with stop.Token, so
                        // cancelling the operation also abandons a marshal that is still pending.
                        var binding = _owner.Dispatcher.CheckAccess()
                            ? CaptureBinding(forceRefresh: true, validateReferenceCenter: true)
                            : await _owner.Dispatcher.InvokeAsync(
                                () => CaptureBinding(forceRefresh: true, validateReferenceCenter: true),
                                System.Windows.Threading.DispatcherPriority.Send, stop.Token)
                                .Task.ConfigureAwait(false);
                        var target = EncodeReliefOpticalFocusCenter(binding.Calibration.Context, binding.Calibration.Mapper, calibratedZMm);
                        CC3DEncodedPosition? expectedCommand = null;

                        // A previously confirmed height becomes the expected command position only
                        // if its confirmation is still current for this lease. The confirmation is
                        // then cleared and the revision bumped, so no confirmed snapshot exists
                        // until this move succeeds, and a failure leaves _confirmed null.
                        lock (_stateGate)
                        {
                            if (_confirmed != null && ConfirmationCurrent(lease!))
                                expectedCommand = EncodeReliefOpticalFocusCenter(binding.Calibration.Context, binding.Calibration.Mapper, _confirmed.HeightMm);
                            _confirmed = null;
                            _commandRevision++;
                        }

                        // Pins the launch-gate revision; any change to it during the move makes
                        // both safety checks fail.
                        var gateRevision = LaserOperationLaunchGate.Revision;

                        // Safe requires every display in AllRequired, while SafeInput requires
                        // only those needed before the given mask; the executor receives them as
                        // SafetyCheck and InputSafetyCheck respectively.
                        bool Safe() => Authorized(lease!) && ConnectionCurrent(binding) &&
                            LaserOperationLaunchGate.Revision == gateRevision &&
                            WindowsDisplayAvailability.TryCapture(StationaryCC3DDisplayAvailability.AllRequired, out _);
                        bool SafeInput(ushort mask) =>
                            Authorized(lease!) && ConnectionCurrent(binding) &&
                            LaserOperationLaunchGate.Revision == gateRevision &&
                            WindowsDisplayAvailability.TryCapture(StationaryCC3DDisplayAvailability.RequiredBefore(mask), out _);

                        // Checked once before any command is sent, so a stale binding or lease
                        // never reaches the device.
                        if (!Safe())
                            throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));

                        // The correction-grid plan is built from the same calibration context as
                        // the target; the axes mask and interval literals are passed through
                        // unchanged.
                        var result = await _executor.PositionOpticalDarkAsync(new CC3DOpticalPositionRequest
                        {
                            DevicePath = binding.Path,
                            Target = target,
                            ExpectedCommandPosition = expectedCommand,
                            CorrectionGrid = binding.Calibration.Context.CorGrid,
                            DeviceCorrectionGridPlan = Mm3dCorrectionGridProtocol.BuildPlan(
                                binding.Calibration.Context.CorGrid, useCustomizedGrid: true,
                                axesUsd: 0xFFFF, interval: 40),
                            SafetyCheck = Safe,
                            InputSafetyCheck = SafeInput
                        }, lease!, LaserOperationCapability.CommandExecution, stop.Token).ConfigureAwait(false);

                        // The move counts only if the state is still safe afterwards and the
                        // device confirmed a command position equal to the target on X, Y and Z
                        // exactly; any mismatch throws, which also invalidates the runtime.
                        if (!Safe() || !result.CommandPositionConfirmed ||
                            result.CommandPosition.X != target.X || result.CommandPosition.Y != target.Y ||
                            result.CommandPosition.Z != target.Z)
                            throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));

                        // The connection is checked again under the lock so a confirmation is
                        // never recorded against a connection that was replaced during the move.
                        // The lease and gate revision are stored beside it for later
                        // ConfirmationCurrent checks.
                        lock (_stateGate)
                        {
                            if (!ConnectionCurrent(binding))
                                throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                            _commandRevision++;
                            _confirmationLease = lease;
                            _confirmationGateRevision = gateRevision;
                            // The snapshot is built unconfirmed and then overridden, keeping the
                            // caller's calibrated height while FocusSignal takes the
                            // device-reported encoded Z.
                            _confirmed = Snapshot(binding, confirmed: false) with
                            {
                                HeightMm = calibratedZMm,
                                FocusSignal = result.CommandPosition.Z,
                                CommandConfirmed = true
                            };
                            return _confirmed;
                        }
                    }
                    catch
                    {
                        // Every exception, cancellation included, invalidates the runtime before
                        // it is rethrown with its original stack.
                        Invalidate();
                        throw;
                    }
                    finally
                    {
                        // The owned lease is disposed first and the gate released last. The
                        // ReferenceEquals test clears _activeCancellation only if it still holds
                        // this operation's source.
                        if (leaseOwned) lease?.Dispose();
                        lock (_stateGate)
                            if (ReferenceEquals(_activeCancellation, stop))
                                _activeCancellation = null;
                        _operationGate.Release();
                    }
                }
                finally { stop?.Dispose(); }
            }

            /// <summary>
            /// Requires the caller's lease to authorize ConnectionMutation and never acquires a
            /// lease of its own. The reference-center check is skipped when modelCoordinates is
            /// true.
            /// </summary>
            public async Task LaserOnAsync(bool modelCoordinates, IDisposable operationLease, CancellationToken cancellationToken)
            {
                var stop = default(CancellationTokenSource);
                try
                {
                    if (!await _operationGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                        throw new InvalidOperationException(OpticalFocusText.T("Busy"));
                    stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    try
                    {
                        // Unlike MoveToAsync, authorization happens before the cancellation source
                        // is published, so an unauthorized call never appears as the active
                        // operation.
                        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                                operationLease, LaserOperationCapability.ConnectionMutation, out _))
                            throw new UnauthorizedAccessException(OpticalFocusText.T("StateChanged"));

                        lock (_stateGate)
                            _activeCancellation = stop;
                        var binding = _owner.Dispatcher.CheckAccess()
                            ? CaptureBinding(forceRefresh: true, validateReferenceCenter: !modelCoordinates)
                            : await _owner.Dispatcher.InvokeAsync(
                                () => CaptureBinding(forceRefresh: true, validateReferenceCenter: !modelCoordinates),
                                System.Windows.Threading.DispatcherPriority.Send, stop.Token)
                                .Task.ConfigureAwait(false);
                        var gateRevision = LaserOperationLaunchGate.Revision;

                        // Current has no display-availability check, unlike Safe in MoveToAsync.
                        // It is handed to PrepareExplicitStartAsync as a per-mask check that
                        // ignores the mask.
                        bool Current() =>
                            Authorized(operationLease) && ConnectionCurrent(binding) &&
                            LaserOperationLaunchGate.Revision == gateRevision;
                        if (!Current()) throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                        await binding.Service.PrepareExplicitStartAsync(
                            binding.Path, operationLease, mask => Current(), stop.Token).ConfigureAwait(false);
                        // Re-checked after preparation so a change during the awaited call still
                        // fails the operation and triggers Invalidate.
                        if (!Current()) throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                    }
                    catch
                    {
                        Invalidate();
                        throw;
                    }
                    finally
                    {
                        lock (_stateGate)
                            if (ReferenceEquals(_activeCancellation, stop))
                                _activeCancellation = null;
                        _operationGate.Release();
                    }
                }
                finally { stop?.Dispose(); }
            }
        }

        private sealed partial class RotaryCc3dSession : TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dSession, IAsyncDisposable
        {
            /// <summary>
            /// Identity and executors are fixed at construction; the mutable fields below track
            /// which preparation mode the session has entered.
            /// </summary>
            private readonly MainWindow _owner;
            private readonly LaserBoardConnection _board;
            private readonly string _devicePath;
            private readonly SOLROVIALaserHardwareService _service;
            private readonly RotaryCc3dConnectionSnapshot _connection;
            /// <summary>
            /// A boxed value tuple, so Equals compares service, upper-cased path and generation;
            /// two sessions on the same connection match regardless of path casing.
            /// </summary>
            private readonly object _connectionIdentity;
            private readonly CC3DEncoderObserver _encoderObserver;
            private readonly NormalThreeDCompilationContext _context;
            private readonly LaserPhysicalType _laserType;
            private readonly IDisposable _lease;
            private readonly bool _marking;
            private readonly CC3DSingleAxisExecutor _axis;
            private readonly NormalThreeDCc3dExecutor _markExecutor;
            private readonly NormalThreeDCc3dExecutor _ioExecutor;
            /// <summary>
            /// Null until a settle and timeout pair is set.
            /// </summary>
            private (int Settle, int Timeout)? _markTarget;
            /// <summary>
            /// Maps an axis index to the pulse count confirmed as that axis's stationary position.
            /// </summary>
            private readonly Dictionary<int, int> _confirmed = new();
            /// <summary>
            /// Linked to the constructor's token; PrepareAxisAsync links it again with each call's
            /// token.
            /// </summary>
            private readonly CancellationTokenSource _stop;
            private readonly SemaphoreSlim _serial = new(1, 1);
            /// <summary>
            /// Set together with _axisSignature, and only at the end of a successful
            /// PrepareAxisAsync.
            /// </summary>
            private ExtensionAxisConfig? _preparedAxis;
            private string? _axisSignature;
            private bool _disposed;
            private bool _initialPreparationAttempted;
            private bool _initialPreparationActive;
            private bool _opticalOnlyPrepared;
            private bool _surfaceFocusRequested, _surfaceFocusPrepared;
            private RotarySurfaceTailQualification _surfaceTailQualification;
            private readonly Queue<(IReadOnlyList<TELVIBEXPenGroup> Groups, ObjectEngravingStageIteration Stage, string Hash)> _surfaceFocusSegments = new();
            private readonly Dictionary<IReadOnlyList<TELVIBEXPenGroup>, string> _surfaceTemplateHashes = new();
            private readonly Dictionary<IReadOnlyList<TELVIBEXPenGroup>, (ObjectEngravingStageIteration Stage, string Hash)> _surfaceHistoryTemplates = new();
            private RotarySurfaceExecutionPlan? _surfacePreparedPlan;
            private IEnumerator<SegmentedRotaryMarkSegment>? _surfacePlanCursor;

            public object? ConnectionIdentity { get { return _connectionIdentity; } }

            /// <summary>
            /// Allowed only for a marking session with a compilation context, before any axis has
            /// been prepared or initial preparation attempted. Once set, the flag makes
            /// PrepareAxisAsync refuse. The work is synchronous and the returned task is already
            /// complete.
            /// </summary>
            public Task PrepareOpticalOnlyAsync(System.Threading.CancellationToken ct)
            {
                EnsureSafe(ct);
                if (!_marking || _context == null || _preparedAxis != null || _initialPreparationAttempted)
                    throw new InvalidOperationException("The active session cannot change to stationary optical output.");
                _opticalOnlyPrepared = true;
                return Task.CompletedTask;
            }

            /// <summary>
            /// Builds a culture-invariant key from the motion settings, with doubles in round-trip
            /// R format. For example, AxisIndex 1, 3200 pulses and a ratio of 1.5 produce a key
            /// beginning "1|3200|1.5|", and equal settings always give equal keys.
            /// </summary>
            private static string AxisSignature(ExtensionAxisConfig c)
                => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{c.AxisIndex}|{c.PulsesPerRevolution}|{c.ReductionRatio:R}|{c.ScaleCompensation:R}|{c.InvertDirection}|" +
                    $"{c.RunSpeed}|{c.StartSpeed}|{c.MaxSpeed}|{c.HomeSpeed}|{c.AccelTime:R}|{c.DecelTime:R}|" +
                    $"{c.SettleTimeMs}|{c.Cc3dRStartActiveHigh}|{c.Cc3dRStopActiveHigh}");

            public async Task PrepareAxisAsync(ExtensionAxisConfig config, CancellationToken ct)
            {
                if (_opticalOnlyPrepared) throw new InvalidOperationException("A stationary optical session cannot prepare axis movement.");
                // ct is reassigned so every later await observes both the caller's token and the
                // session stop; the linked source is disposed when the method returns.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
                ct = linked.Token;
                await PrepareInitialAxisAsync(config, ct).ConfigureAwait(false);
                EnsureSafe(ct);
                Cc3dRotaryAxisDriver.AngleToPulses(config, 0);
                var request = Request(config, 0, initial: null);
                request.AxisSettings.Validate();
                // The axis counts as stopped only if two reads 20 ms apart both report MotorStatus
                // 0 and the same pulses. For example, 1200 then 1200 passes, while 1200 then 1204
                // throws RotaryCc3dAxisNotStopped.
                var first = await _axis.ReadPositionAsync(request, _lease, ct).ConfigureAwait(false);
                await Task.Delay(20, ct).ConfigureAwait(false);
                EnsureSafe(ct);
                var second = await _axis.ReadPositionAsync(request, _lease, ct).ConfigureAwait(false);
                EnsureSafe(ct);
                if (first.MotorStatus != 0 || second.MotorStatus != 0 || first.Pulses != second.Pulses)
                    throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dAxisNotStopped"));
                // For axis index 3 a move to the position just read is issued, and the reported
                // pulses must equal that reading or RotaryCc3dPositionChanged is thrown.
                if (config.AxisIndex == 3)
                {
                    var identity = await _axis.MoveToAsync(Request(
                        config, second.Pulses, initial: second.Pulses), _lease, ct)
                        .ConfigureAwait(false);
                    EnsureSafe(ct);
                    if (identity.Pulses != second.Pulses)
                        throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dPositionChanged"));
                }
                // Recorded only after all checks pass, so a failed preparation leaves the previous
                // confirmed position and prepared axis untouched.
                _confirmed[config.AxisIndex] = second.Pulses;
                _preparedAxis = config;
                _axisSignature = AxisSignature(config);
            }

            /// <summary>
            /// Throws if the board's service is not a SOLROVIALaserHardwareService or its
            /// connection epoch is invalid. The mark executor uses this session's optical
            /// transport, while the axis and IO executors use the owner's marking transport.
            /// </summary>
            internal RotaryCc3dSession(
                MainWindow owner, LaserBoardConnection board, NormalThreeDCompilationContext context,
                LaserPhysicalType type, IDisposable lease, bool marking, CancellationToken ct)
            {
                _owner = owner; _board = board; _devicePath = board.DevicePath; _context = context;
                _axis = new CC3DSingleAxisExecutor(owner.CreateMarkingTransport);
                _markExecutor = new NormalThreeDCc3dExecutor(CreateOpticalTransport);
                _ioExecutor = new NormalThreeDCc3dExecutor(owner.CreateMarkingTransport);
                _service = board.Service as SOLROVIALaserHardwareService
                    ?? throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
                // The generation captured here is what ConnectionCurrent later compares against.
                var epoch = _service.CaptureConnectionEpoch();
                if (!epoch.Valid)
                    throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
                _connection = new RotaryCc3dConnectionSnapshot(_service, _devicePath, epoch.Generation);
                _connectionIdentity = (_service, _devicePath.ToUpperInvariant(), epoch.Generation);
                _encoderObserver = _service.CreateEncoderObserver();
                _laserType = type;
                _lease = lease;
                _marking = marking;
                _stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            }

            /// <summary>
            /// Reads the epoch and board state afresh on each call and hands them to the snapshot's
            /// IsCurrent. The validity flag passed in is false whenever the epoch is invalid or the
            /// board is disconnected.
            /// </summary>
            private bool ConnectionCurrent()
            {
                var epoch = _service.CaptureConnectionEpoch();
                return _connection.IsCurrent(
                    _board.Service, _board.DevicePath, _service.OpenedDevicePath,
                    (epoch.Generation, epoch.Valid && _board.IsConnected));
            }

        }
    }
}

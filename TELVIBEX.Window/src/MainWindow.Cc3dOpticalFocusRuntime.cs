/*
 * Keeps a cached binding between the optical-focus runtime and the single selected SOLROVIA board,
 * and reports snapshots of its calibration and confirmed focus state. CaptureBinding builds or
 * reuses a Calibration and a Binding, ConnectionCurrent and IsCurrent re-check that binding
 * against live board, service and manual-Z state, and Inspect returns a ReliefOpticalFocusSnapshot
 * on the dispatcher thread. A shared epoch counter, raised by Invalidate and by every rebind,
 * makes older bindings stale, and board events and disposal call Invalidate. Mutable state is read
 * and written under _stateGate, while _epoch and _disposed are also read without the lock through
 * Interlocked and Volatile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Turns a board, service, path and generation tuple into a session identity string that
        /// stays the same for as long as the tuple is unchanged.
        /// </summary>
        internal sealed class ReliefOpticalBoardIdentityTracker
        {
            private object _board;
            private object _service;
            private string _path;
            private string _identity;
            private long _generation;

            /// <summary>
            /// A new 32-character GUID is made on the first call or when any input differs. Board
            /// and service are compared by reference and the path ignores case, so "a" and "A" keep
            /// the identity, while generation 4 followed by 5 yields a new one.
            /// </summary>
            internal string Resolve(object board, object service, string path, long generation)
            {
                if (_identity == null
                    || board != _board
                    || service != _service
                    || generation != _generation
                    || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                {
                    _board = board;
                    _service = service;
                    _path = path;
                    _generation = generation;
                    _identity = Guid.NewGuid().ToString("N");
                }
                return _identity;
            }
        }

        private sealed partial class Cc3dOpticalFocusRuntime : IReliefOpticalFocusRuntime, IDisposable
        {
            /// <summary>
            /// Board-change, disconnect and mark-target events are subscribed here in the
            /// constructor and removed again in Dispose.
            /// </summary>
            private readonly MainWindow _owner;
            private readonly LaserBoardManager _boards;
            private Calibration _calibration;
            private Binding _binding;
            private ReliefOpticalFocusSnapshot _confirmed;
            private IDisposable _confirmationLease;
            /// <summary>
            /// Gate revision tied to the current confirmation; CanCarryReliefOpticalConfirmation
            /// uses it to decide whether a confirmation still holds.
            /// </summary>
            private long _confirmationGateRevision;
            /// <summary>
            /// Raised by every Invalidate and every rebind, so a Binding whose Epoch differs from
            /// this value is stale.
            /// </summary>
            private long _epoch;
            /// <summary>
            /// Raised together with the epoch and exposed in snapshots as CommandRevision.
            /// </summary>
            private long _commandRevision;
            private CancellationTokenSource _activeCancellation;
            /// <summary>
            /// Holds 0 or 1 as an int so Dispose can flip it once with Interlocked.Exchange.
            /// </summary>
            private int _disposed;
            private readonly CC3DHardwareExecutor _executor = new CC3DHardwareExecutor();
            /// <summary>
            /// Single-slot gate; StopAsync waits on it to learn when a holder has released it.
            /// </summary>
            private readonly SemaphoreSlim _operationGate = new SemaphoreSlim(1, 1);
            private readonly object _stateGate = new object();
            private readonly ReliefOpticalBoardIdentityTracker _boardIdentity = new ReliefOpticalBoardIdentityTracker();

            internal Cc3dOpticalFocusRuntime(MainWindow owner)
            {
                _owner = owner;
                _boards = LaserHardwareServiceFactory.BoardManager;
                _boards.BoardConnected += OnBoardChanged;
                _boards.BoardDisconnected += OnBoardChanged;
                _boards.MarkTargetsChanged += Invalidate;
            }

            /// <summary>
            /// Invalidates when nothing is bound or when the event is for the bound board; events
            /// for other boards leave the binding in place.
            /// </summary>
            private void OnBoardChanged(LaserBoardConnection board)
            {
                Binding binding;
                lock (_stateGate)
                {
                    binding = _binding;
                }
                if (binding == null || ReferenceEquals(binding.Board, board))
                {
                    Invalidate();
                }
            }

            /// <summary>
            /// A lease passes if it is authorized for either Mark or Preview; the returned token is
            /// discarded.
            /// </summary>
            private static bool Authorized(IDisposable lease)
            {
                CancellationToken token = default;
                return LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Mark, out token)
                    || LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Preview, out token);
            }

            /// <summary>
            /// Returns the current binding, or throws InvalidOperationException when the selection
            /// is unusable or state changed mid-call. A new Binding is made only when connection,
            /// fingerprint or external axis state differ, so repeated calls with unchanged state
            /// return the same instance.
            /// </summary>
            private Binding CaptureBinding(bool forceRefresh = false, bool validateReferenceCenter = true)
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                IReadOnlyList<LaserBoardConnection> selected = _boards.SelectedBoards;
                // Exactly one selected, connected board backed by a SOLROVIA service is required.
                if (selected.Count != 1
                    || selected[0]?.IsConnected != true
                    || selected[0].Service is not SOLROVIALaserHardwareService service)
                {
                    throw new InvalidOperationException(OpticalFocusText.T("SelectionRequired"));
                }

                LaserBoardConnection board = selected[0];
                (long generation, bool connected) = service.CaptureConnectionEpoch();
                if (!connected || !string.Equals(board.DevicePath, service.OpenedDevicePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(OpticalFocusText.T("SelectionRequired"));
                }

                double fieldSize = _owner._CurrentThreeDFieldSize;
                LaserPhysicalType laserType = LaserDeviceState.CurrentType;
                // The epoch is captured up front; if Invalidate runs during the calibration work
                // below, the check under the lock fails with StateChanged.
                long epoch = Interlocked.Read(ref _epoch);

                Calibration calibration;
                lock (_stateGate)
                {
                    calibration = _calibration;
                }

                // FieldSizeMm is compared exactly as a double, so any change in field size or
                // laser type rebuilds the context, mapper and fingerprint.
                if (forceRefresh
                    || calibration == null
                    || calibration.Context.FieldSizeMm != fieldSize
                    || calibration.LaserType != laserType)
                {
                    NormalThreeDCompilationContext context = _owner._CreateNormalThreeDCompilationContext(fieldSize, null);
                    DynamicFocusMapper mapper = CreateReliefOpticalFocusMapper(context);
                    calibration = new Calibration(context, mapper, laserType, ReliefOpticalFingerprint(context, laserType));
                }

                if (validateReferenceCenter)
                {
                    // The encoded result is discarded. The call runs only when
                    // validateReferenceCenter is true, and model-coordinate inspection turns that
                    // off.
                    EncodeReliefOpticalFocusCenter(calibration.Context, calibration.Mapper, calibration.Mapper.ReferenceZMm);
                }

                Cc3dManualZRuntime externalRuntime = _owner._ManualZRuntime;
                // With no manual Z runtime the revision is 0, which matches the 0 default used by
                // ConnectionCurrent.
                long externalRevision = externalRuntime?.MotionRevision ?? 0L;

                lock (_stateGate)
                {
                    if (epoch != _epoch)
                    {
                        throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                    }

                    Binding current = _binding;
                    // A forced refresh that produces a different fingerprint while a binding
                    // exists throws instead of silently rebinding.
                    if (forceRefresh && current != null && current.Calibration.Fingerprint != calibration.Fingerprint)
                    {
                        throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                    }

                    bool sameConnection = current != null
                        && ReferenceEquals(current.Board, board)
                        && ReferenceEquals(current.Service, service)
                        && current.Generation == generation
                        && string.Equals(current.Path, board.DevicePath, StringComparison.OrdinalIgnoreCase);

                    if (!sameConnection
                        || current.Calibration.Fingerprint != calibration.Fingerprint
                        || !ReferenceEquals(current.ExternalRuntime, externalRuntime)
                        || current.ExternalRevision != externalRevision)
                    {
                        // Rebinding drops any confirmation and its lease and raises both
                        // revisions, so snapshots taken before report an older CommandRevision and
                        // fail ConnectionCurrent.
                        _confirmed = null;
                        _confirmationLease = null;
                        _commandRevision++;
                        long newEpoch = Interlocked.Increment(ref _epoch);
                        _binding = new Binding(
                            calibration,
                            board,
                            service,
                            board.DevicePath,
                            generation,
                            externalRuntime,
                            externalRevision,
                            _boardIdentity.Resolve(board, service, board.DevicePath, generation),
                            newEpoch);
                    }

                    // The calibration is cached even when the existing binding is kept, so the
                    // next call skips rebuilding it.
                    _calibration = calibration;
                    return _binding;
                }
            }

            public ReliefOpticalFocusSnapshot Inspect(IDisposable operationLease = null)
            {
                return InspectForCoordinates(operationLease, false);
            }

            public ReliefOpticalFocusSnapshot InspectModelCoordinates(IDisposable operationLease = null)
            {
                return InspectForCoordinates(operationLease, true);
            }

            /// <summary>
            /// Runs InspectCore on the window's dispatcher thread, calling Invoke when on another
            /// thread. Any exception clears all cached state through Invalidate before it is
            /// rethrown.
            /// </summary>
            private ReliefOpticalFocusSnapshot InspectForCoordinates(IDisposable operationLease, bool modelCoordinates)
            {
                try
                {
                    return _owner.Dispatcher.CheckAccess()
                        ? InspectCore(operationLease, modelCoordinates)
                        : _owner.Dispatcher.Invoke(() => InspectCore(operationLease, modelCoordinates));
                }
                catch
                {
                    Invalidate();
                    throw;
                }
            }

            private ReliefOpticalFocusSnapshot InspectCore(IDisposable lease, bool modelCoordinates = false)
            {
                // Reference-center validation runs only for non-model coordinates.
                Binding binding = CaptureBinding(false, !modelCoordinates);
                if (!ConnectionCurrent(binding))
                {
                    throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
                }

                lock (_stateGate)
                {
                    // Confirmation is read under the lock so _confirmed cannot be cleared between
                    // this check and building the snapshot.
                    bool confirmed = _confirmed != null && ConfirmationCurrent(lease);
                    return Snapshot(binding, confirmed);
                }
            }

            /// <summary>
            /// The launch gate revision is read before and after the authorization checks; if it
            /// moved in between, the confirmation is treated as not current.
            /// </summary>
            private bool ConfirmationCurrent(IDisposable suppliedLease)
            {
                long revisionBefore = LaserOperationLaunchGate.Revision;
                bool suppliedAuthorized = Authorized(suppliedLease);
                bool confirmationAuthorized = Authorized(_confirmationLease);
                bool gateHeld = LaserOperationLaunchGate.IsHeld;
                long revisionAfter = LaserOperationLaunchGate.Revision;
                return revisionBefore == revisionAfter
                    && CanCarryReliefOpticalConfirmation(_confirmationGateRevision, revisionAfter, gateHeld, suppliedAuthorized, confirmationAuthorized);
            }

            /// <summary>
            /// Expects the caller to hold _stateGate, because it reads _confirmed and
            /// _commandRevision. Without confirmation, HeightMm is NaN and FocusSignal is 0.
            /// </summary>
            private ReliefOpticalFocusSnapshot Snapshot(Binding binding, bool confirmed)
            {
                DynamicFocusMapper mapper = binding.Calibration.Mapper;
                return new ReliefOpticalFocusSnapshot
                {
                    CalibrationFingerprint = binding.Calibration.Fingerprint,
                    BoardSessionId = binding.SessionId,
                    ExternalAxisRevision = binding.ExternalRevision,
                    CommandRevision = _commandRevision,
                    ReferenceZMm = mapper.ReferenceZMm,
                    MinimumZMm = mapper.MinimumCalibratedZMm,
                    MaximumZMm = mapper.MaximumCalibratedZMm,
                    HeightMm = confirmed ? _confirmed.HeightMm : double.NaN,
                    FocusSignal = confirmed ? _confirmed.FocusSignal : (short)0,
                    CommandConfirmed = confirmed
                };
            }

            /// <summary>
            /// Returns false on any mismatch instead of throwing. It checks disposal and epoch,
            /// then that the bound board is still the only selected one, is connected, has the same
            /// service and path, and that the manual Z runtime is unchanged.
            /// </summary>
            private bool ConnectionCurrent(Binding binding)
            {
                if (binding == null
                    || Volatile.Read(ref _disposed) != 0
                    || Interlocked.Read(ref _epoch) != binding.Epoch)
                {
                    return false;
                }

                IReadOnlyList<LaserBoardConnection> selected = _boards.SelectedBoards;
                if (selected.Count != 1
                    || !ReferenceEquals(selected[0], binding.Board)
                    || !binding.Board.IsConnected
                    || !ReferenceEquals(binding.Board.Service, binding.Service)
                    || !string.Equals(binding.Path, binding.Board.DevicePath, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(binding.Path, binding.Service.OpenedDevicePath, StringComparison.OrdinalIgnoreCase)
                    || !ReferenceEquals(_owner._ManualZRuntime, binding.ExternalRuntime))
                {
                    return false;
                }

                (long generation, bool connected) = binding.Service.CaptureConnectionEpoch();
                // A reconnect raises the generation, so a binding from an earlier connection fails
                // here even if every reference still matches.
                if (connected && generation == binding.Generation)
                {
                    // Uses the cached motion revision, whereas CaptureBinding stored
                    // MotionRevision.
                    return (binding.ExternalRuntime?.CachedMotionRevision ?? 0L) == binding.ExternalRevision;
                }
                return false;
            }

            /// <summary>
            /// Compares an expected identity with the live binding. With requireConfirmedCommand it
            /// needs a current confirmation, otherwise only an authorized lease. The connection is
            /// then re-checked outside the lock.
            /// </summary>
            internal bool IsCurrent(CrystalOpticalFocusIdentity expected, IDisposable lease, bool requireConfirmedCommand = true)
            {
                Binding binding;
                lock (_stateGate)
                {
                    binding = _binding;
                    if (expected?.IsValid != true
                        || binding == null
                        || (requireConfirmedCommand
                            ? _confirmed == null || !ConfirmationCurrent(lease)
                            : !Authorized(lease))
                        || expected.CalibrationFingerprint != binding.Calibration.Fingerprint
                        || expected.BoardSessionId != binding.SessionId
                        || expected.ExternalAxisRevision != binding.ExternalRevision)
                    {
                        return false;
                    }
                }
                return ConnectionCurrent(binding);
            }

            /// <summary>
            /// Delegates with the model-coordinate flag false; PrepareModelMarkStartAsync passes
            /// true.
            /// </summary>
            public Task PrepareMarkStartAsync(CancellationToken cancellationToken = default, IDisposable operationLease = null)
            {
                return LaserOnAsync(false, operationLease, cancellationToken);
            }

            public Task PrepareModelMarkStartAsync(CancellationToken cancellationToken = default, IDisposable operationLease = null)
            {
                return LaserOnAsync(true, operationLease, cancellationToken);
            }

            /// <summary>
            /// Clears binding, calibration and confirmation and raises the epoch, so every
            /// outstanding binding fails ConnectionCurrent. The active cancellation source is
            /// captured under the lock but cancelled outside it.
            /// </summary>
            public void Invalidate()
            {
                CancellationTokenSource cancellation;
                lock (_stateGate)
                {
                    Interlocked.Increment(ref _epoch);
                    _commandRevision++;
                    _confirmed = null;
                    _confirmationLease = null;
                    _binding = null;
                    _calibration = null;
                    cancellation = _activeCancellation;
                }

                try
                {
                    cancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            /// <summary>
            /// After invalidating and stopping the executor, taking and at once releasing
            /// _operationGate waits until any current holder of the gate has let it go.
            /// </summary>
            public async Task StopAsync()
            {
                Invalidate();
                await _executor.StopAsync().ConfigureAwait(false);
                await _operationGate.WaitAsync().ConfigureAwait(false);
                _operationGate.Release();
            }

            public void Dispose()
            {
                // Only the first call proceeds; later calls return immediately.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                // Handlers are removed before Invalidate so a board event cannot arrive partway
                // through teardown.
                _boards.BoardConnected -= OnBoardChanged;
                _boards.BoardDisconnected -= OnBoardChanged;
                _boards.MarkTargetsChanged -= Invalidate;
                Invalidate();
                _executor.Dispose();
            }

            /// <summary>
            /// Fingerprint is the value compared to decide whether a binding still matches its
            /// calibration.
            /// </summary>
            private sealed record Calibration(
                NormalThreeDCompilationContext Context,
                DynamicFocusMapper Mapper,
                LaserPhysicalType LaserType,
                string Fingerprint);

            private sealed partial record Binding(
                Calibration Calibration,
                LaserBoardConnection Board,
                SOLROVIALaserHardwareService Service,
                string Path,
                long Generation,
                Cc3dManualZRuntime ExternalRuntime,
                long ExternalRevision,
                string SessionId,
                long Epoch);
        }
    }
}

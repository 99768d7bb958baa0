/*
 * Tracks which laser board the manual mechanical Z axis uses and turns that into versioned
 * coordinate references, so position reads, jogs, moves and program-zero commits can be rejected
 * once the board, its connection epoch or the axis scaling changes. Connection() samples the board
 * tuple and compares it with the previous sample; any difference bumps the motion and
 * program-connection revisions, clears the last observed pulse count and cancels the active
 * operation. Board-manager events, the MotionRevision getter, IsConnected, position reads and
 * reference creation all pass through it. Coordinate-related property changes on a config bump
 * that config's own version counter. The file also declares small layer-batch records and the
 * layer toolbar's setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Markup;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using Task = System.Threading.Tasks.Task;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Dialogs.Tpm;
namespace TELVIBEX.Window
{
    public partial class MainWindow
        : System.Windows.Window,
            ITpmMarkingOutput,
            IReliefDynamicFocusOutput,
            IRotaryCc3dOutput,
            IComponentConnector
    {
        /// <summary>
        /// Pairs one stage batch with its repeat count and a geometry flag.
        /// </summary>
        private sealed record PreparedLayerBatch(
            ObjectEngravingStageBatch Batch,
            int Repeats,
            bool Geometry);

        /// <summary>
        /// Groups the prepared batches that come from one layer IO source.
        /// </summary>
        private sealed record PreparedLayerRun(
            LayerIoSource Source,
            IReadOnlyList<PreparedLayerBatch> Items);

        /// <summary>
        /// 图层工具栏的 user-scope 设置。
        /// </summary>
        [SerializeType]
        internal sealed class LayerToolbarSettings
        {
            /// <summary>
            /// Defaults to true, so the toolbar is visible until something sets this to false.
            /// </summary>
            [SerializeMember]
            public bool IsVisible { get; set; } = true;
        }

        // MarkingRangeSnapshot is declared once, in MainWindow.MarkingRange.cs.

        internal sealed partial class Cc3dManualZRuntime
            : IMechanicalZProgramRuntime,
              IReliefMechanicalStageRuntime,
              IDisposable
        {
            /// <summary>
            /// Holds one version counter per config instance. Keys are weakly held, so a discarded
            /// config does not keep its counter alive.
            /// </summary>
            private readonly ConditionalWeakTable<ExtensionAxisConfig, CoordinateVersion> _coordinateVersions = new();

            /// <summary>
            /// Per board object: the last generation and connected flag seen, plus a key string
            /// that changes whenever either of them changes.
            /// </summary>
            private readonly ConditionalWeakTable<object, ConnectionProfile> _connectionProfiles = new();
            /// <summary>
            /// Raised together with _motionRevision in Connection() and embedded in every
            /// coordinate reference, so a reference taken before any connection change stops
            /// matching.
            /// </summary>
            private long _programConnectionRevision;
            private readonly LaserBoardManager _boardManager;
            /// <summary>
            /// Returns the current board, its connection generation and whether it is connected. It
            /// is called outside _stateGate.
            /// </summary>
            private readonly Func<(LaserBoardConnection? Board, long Generation, bool Connected)> _connection;
            /// <summary>
            /// The config most recently passed to Watch. PositionMm and ReadInputBit(int) use it
            /// and fall back to null or false while it is unset.
            /// </summary>
            private ExtensionAxisConfig? _lastConfiguration;
            /// <summary>
            /// Cancelled whenever Connection() sees a changed tuple or OnConnectionChanged passes
            /// its readout check.
            /// </summary>
            private CancellationTokenSource? _activeCancellation;
            private long _motionRevision;
            /// <summary>
            /// Reset to null on every connection change, so no pulse count survives from a previous
            /// board or epoch.
            /// </summary>
            private int? _lastObservedPulses;
            private LaserBoardConnection? _motionOwner;
            private long _motionConnectionGeneration;
            private bool _motionConnected;
            /// <summary>
            /// False until the first Connection() call, so the first sample is recorded without
            /// counting as a change.
            /// </summary>
            private bool _hasMotionConnection;
            private bool _disposed;

            /// <summary>
            /// Must run under _stateGate, as it does from Connection(). The first sighting of an
            /// owner only records its values. After that, a change in generation or connected state
            /// replaces Key with a fresh GUID, while a repeat of the same values keeps it.
            /// </summary>
            private void ObserveProgramConnection(
                object? owner,
                long generation,
                bool connected)
            {
                // Owner is the board object, which is null when no single board is selected;
                // nothing is recorded then.
                if (owner is null) return;
                var profile = _connectionProfiles.GetValue(owner, _ => new ConnectionProfile());
                if (profile.Known)
                {
                    if (profile.Generation != generation || profile.Connected != connected)
                        profile.Key = Guid.NewGuid().ToString("N");
                }
                profile.Known = true;
                profile.Generation = generation;
                profile.Connected = connected;
            }

            /// <summary>
            /// Creates an empty profile if this owner has never been observed, so it never returns
            /// for a missing entry.
            /// </summary>
            private string ConnectionProfileKey(object owner)
            {
                lock (_stateGate)
                    return _connectionProfiles.GetValue(owner, _ => new ConnectionProfile()).Key;
            }

            /// <summary>
            /// Only changes that can alter the mapping between pulses and millimetres bump the
            /// version. A null or empty property name signals that every property changed and is
            /// treated the same way. Other property names leave the version untouched, although
            /// OnConfigurationChanged still invalidates.
            /// </summary>
            private void NoteProgramCoordinateChange(object? sender, PropertyChangedEventArgs args)
            {
                if (sender is ExtensionAxisConfig config && string.IsNullOrEmpty(args.PropertyName) ||
                    sender is ExtensionAxisConfig relevant && args.PropertyName is
                        nameof(ExtensionAxisConfig.PulsesPerRevolution) or
                        nameof(ExtensionAxisConfig.LengthPerRevolution) or
                        nameof(ExtensionAxisConfig.ScaleCompensation) or
                        nameof(ExtensionAxisConfig.InvertDirection) or
                        nameof(ExtensionAxisConfig.IsRotaryAxis))
                {
                    // The increment happens under the lock, but readers use Interlocked.Read
                    // without the lock, so the counter is also updated atomically.
                    lock (_stateGate)
                        Interlocked.Increment(ref _coordinateVersions.GetValue(
                            (ExtensionAxisConfig)sender!,
                            _ => new CoordinateVersion()).Value);
                }
            }

            /// <summary>
            /// Builds a snapshot that captures the board, generation, this config's coordinate
            /// version, a board identity, the coordinate system derived from the config, and the
            /// program-connection revision. Calling Connection() first means a pending board change
            /// is applied before the snapshot, so the new reference already carries the bumped
            /// revision.
            /// </summary>
            public MechanicalZCoordinateReference GetCoordinateReference(ExtensionAxisConfig config)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                Watch(config);
                var connection = Connection();
                // Disconnected boards and the no-board case both end here. This includes any board
                // without a SOLROVIA service, because DefaultConnection reports those as
                // disconnected.
                if (!connection.Connected || connection.Board == null)
                    throw new InvalidOperationException(AxisSettingsText.T("ZRuntimeUnavailable"));
                // Without a service, the identity is the upper-cased device path prefixed with
                // "PATH:". Otherwise it is the board's StableId.
                var identity = connection.Board.Service == null
                    ? "PATH:" + connection.Board.DevicePath.ToUpperInvariant()
                    : connection.Board.StableId;
                // Only serial-number identities are kept as they are. Any other identity gets the
                // connection key appended, so the same path matches only while the board's
                // generation and connected flag stay unchanged. Example: after a reconnect bumps
                // the generation, the key changes and older references no longer match.
                if (!identity.StartsWith("SN:", StringComparison.Ordinal))
                    identity += "|CONNECTION:" + ConnectionProfileKey(connection.Board);
                return new MechanicalZCoordinateReference(
                    connection.Board,
                    connection.Generation,
                    Interlocked.Read(ref _coordinateVersions.GetValue(
                        config, _ => new CoordinateVersion()).Value),
                    identity,
                    MechanicalZCoordinateSystem.From(config),
                    Interlocked.Read(ref _programConnectionRevision));
            }

            public bool IsCoordinateReferenceCurrent(
                ExtensionAxisConfig config,
                MechanicalZCoordinateReference reference)
            {
                try
                {
                    // A null reference gives false. A disposed or disconnected runtime throws
                    // inside GetCoordinateReference, and the catch turns that into false as well.
                    return reference?.Matches(GetCoordinateReference(config)) ?? false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Only the sampleObserved callback stores a result. If RunAsync completes without
            /// delivering a sample, the method reports that the position changed instead of
            /// returning null.
            /// </summary>
            public async Task<MechanicalZPositionSample> ReadMechanicalPositionAsync(
                ExtensionAxisConfig config,
                CancellationToken ct)
            {
                MechanicalZPositionSample? sample = null;
                await RunAsync(config, null, false, ct, sampleObserved: value => sample = value)
                    .ConfigureAwait(false);
                return sample
                    ?? throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
            }

            public async Task CommitProgramZeroAsync(
                ExtensionAxisConfig config,
                Func<MechanicalZProgramCommit, Task> prepareAndCommit,
                CancellationToken ct)
            {
                ArgumentNullException.ThrowIfNull(prepareAndCommit);
                // The commit scope is disposed when the callback ends. If the caller's delegate
                // returns without committing it, the whole operation fails with ReferenceChanged.
                await RunAsync(config, null, false, ct, sampleCommit: async (sample, token) =>
                {
                    using var scope = CreateProgramCommit(config, sample, token);
                    await prepareAndCommit(scope).ConfigureAwait(false);
                    if (!scope.IsCommitted)
                        throw new InvalidOperationException(MechanicalZControlText.T("ReferenceChanged"));
                }).ConfigureAwait(false);
            }

            /// <summary>
            /// The validation and publish delegate runs entirely inside _stateGate.
            /// Connection-state updates in this class take the same lock, so none can slip in
            /// between the check and publish(). MotionRevision re-enters the lock through
            /// OnConnectionChanged, which is allowed because Monitor locks are reentrant.
            /// </summary>
            internal MechanicalZProgramCommit CreateProgramCommit(
                ExtensionAxisConfig config,
                MechanicalZPositionSample sample,
                CancellationToken token)
            {
                return new MechanicalZProgramCommit(
                    sample,
                    publish =>
                    {
                        lock (_stateGate)
                        {
                            token.ThrowIfCancellationRequested();
                            // Both the coordinate reference and the motion revision must still
                            // equal what was captured with the sample. A reconnect, a board swap
                            // or a scaling change on the config each break one of these.
                            if (!IsCoordinateReferenceCurrent(config, sample.Reference) ||
                                MotionRevision != sample.MotionRevision)
                                throw new InvalidOperationException(
                                    MechanicalZControlText.T("ReferenceChanged"));
                            // Checked again because the validation above can itself trigger a
                            // connection change that cancels the active token.
                            token.ThrowIfCancellationRequested();
                            publish();
                        }
                    });
            }

            public async Task JogAtSpeedAsync(
                ExtensionAxisConfig config,
                double deltaMm,
                double speedPercent,
                MechanicalZCoordinateReference reference,
                CancellationToken ct)
            {
                // Passes true as the third argument, where MoveToAtSpeedAsync passes false, along
                // with a true flag and the caller's reference. A null reference throws before
                // RunAsync is called.
                await RunAsync(
                    config,
                    deltaMm,
                    true,
                    ct,
                    null,
                    null,
                    true,
                    speedPercent,
                    reference ?? throw new ArgumentNullException(nameof(reference))
                ).ConfigureAwait(false);
            }

            public async Task MoveToAtSpeedAsync(
                ExtensionAxisConfig config,
                double mechanicalMm,
                double speedPercent,
                MechanicalZCoordinateReference reference,
                CancellationToken ct)
            {
                await RunAsync(
                    config,
                    mechanicalMm,
                    false,
                    ct,
                    speedPercent: speedPercent,
                    expectedReference: reference ?? throw new ArgumentNullException(nameof(reference))
                ).ConfigureAwait(false);
            }

            /// <summary>
            /// Production wiring: the connection comes from the single selected board, and events
            /// come from the shared board manager.
            /// </summary>
            internal Cc3dManualZRuntime()
                : this(DefaultConnection, LaserHardwareServiceFactory.BoardManager)
            {
            }

            private readonly CC3DSingleAxisExecutor _stage = new();
            /// <summary>
            /// Allows one holder at a time.
            /// </summary>
            private readonly SemaphoreSlim _operationGate = new(1, 1);
            private readonly object _stateGate = new();
            private readonly Cc3dZReadoutCache _readout = new();
            /// <summary>
            /// Used only as a set of configs that already have OnConfigurationChanged attached, so
            /// each config instance is subscribed once.
            /// </summary>
            private readonly ConditionalWeakTable<ExtensionAxisConfig, object> _watchedConfigurations = new();
            internal Cc3dManualZRuntime(
                Func<(LaserBoardConnection? Board, long Generation, bool Connected)> connection,
                LaserBoardManager boardManager)
            {
                _connection = connection;
                _boardManager = boardManager;
                // Connect and disconnect events carry the board, but all four events lead to the
                // same re-sampling in OnConnectionChanged.
                _boardManager.BoardDisconnected += OnBoardChanged;
                _boardManager.BoardConnected += OnBoardChanged;
                _boardManager.ActiveBoardChanged += OnConnectionChanged;
                _boardManager.MarkTargetsChanged += OnConnectionChanged;
            }

            private static LaserBoardConnection? SelectedBoard()
            {
                var selectedBoards = LaserHardwareServiceFactory.BoardManager.SelectedBoards;
                // With zero or several boards selected there is no board, so DefaultConnection
                // reports (null, 0, false).
                return selectedBoards.Count == 1 ? selectedBoards[0] : null;
            }

            private (LaserBoardConnection? Board, long Generation, bool Connected)
                Connection()
            {
                // Sampled outside the lock; the comparison and the bookkeeping that follow happen
                // inside it.
                var fresh = _connection();
                lock (_stateGate)
                {
                    // A change in board identity (by reference), generation or connected flag
                    // counts as a new connection. Example: the same board going from generation 4
                    // to 5 bumps both revisions even if it stays connected.
                    if (_hasMotionConnection &&
                        (!ReferenceEquals(_motionOwner, fresh.Board) ||
                         _motionConnectionGeneration != fresh.Generation ||
                         _motionConnected != fresh.Connected))
                    {
                        Interlocked.Increment(ref _motionRevision);
                        Interlocked.Increment(ref _programConnectionRevision);
                        _lastObservedPulses = null;
                        // The token source may already be disposed by whoever owns it; that case
                        // is ignored.
                        try { _activeCancellation?.Cancel(); }
                        catch (ObjectDisposedException) { }
                    }
                    _motionOwner = fresh.Board;
                    _motionConnectionGeneration = fresh.Generation;
                    _motionConnected = fresh.Connected;
                    _hasMotionConnection = true;
                    ObserveProgramConnection(
                        fresh.Board,
                        fresh.Generation,
                        fresh.Connected);
                }
                return fresh;
            }

            private static (LaserBoardConnection? Board, long Generation, bool Connected)
                DefaultConnection()
            {
                var board = SelectedBoard();
                var service = board?.Service as SOLROVIALaserHardwareService;
                if (service == null)
                {
                    // Boards without an SOLROVIA service report generation 0 and disconnected, so they
                    // can never serve coordinate references.
                    return (board, 0, false);
                }
                // Generation and connected flag come from one call, so they describe the same
                // connection epoch.
                var (generation, connected) = service.CaptureConnectionEpoch();
                return (board, generation, connected);
            }

            private void Watch(ExtensionAxisConfig config)
            {
                lock (_stateGate)
                {
                    // Set on every call, so PositionMm and ReadInputBit(int) follow whichever
                    // config was used most recently.
                    _lastConfiguration = config;
                    if (!_watchedConfigurations.TryGetValue(config, out _))
                    {
                        _watchedConfigurations.Add(config, new object());
                        config.PropertyChanged += OnConfigurationChanged;
                    }
                }
            }

            private void OnConfigurationChanged(object? sender, PropertyChangedEventArgs args)
            {
                NoteProgramCoordinateChange(sender, args);
                // Runs for every property change, including ones that do not bump the coordinate
                // version.
                Invalidate();
            }

            private void OnBoardChanged(LaserBoardConnection board)
            {
                OnConnectionChanged();
            }

            private void OnConnectionChanged()
            {
                var connection = Connection();
                // Connection() has already bumped revisions if the tuple changed. Beyond that, the
                // active operation is cancelled and the shown Z position is cleared to NaN only
                // when the readout cache's check returns true.
                if (!_readout.CheckConnection(
                    connection.Board,
                    connection.Generation,
                    connection.Connected))
                {
                    return;
                }
                lock (_stateGate)
                {
                    try { _activeCancellation?.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
                ReliefZAxisHost.ReportCc3dPosition(double.NaN);
            }

            public void ConfigurationChanged(ExtensionAxisConfig config)
            {
                Watch(config);
                Invalidate();
            }

            /// <summary>
            /// Reading this property re-samples the connection first, so a board change that has
            /// not yet raised an event still bumps the revision before it is returned.
            /// </summary>
            public long MotionRevision
            {
                get
                {
                    // Re-anchor immediately: do not rely on an eventually
                    // delivered hardware event for a stale planner authority.
                    OnConnectionChanged();
                    return Interlocked.Read(ref _motionRevision);
                }
            }

            /// <summary>
            /// Returns the stored value without re-sampling, so a connection change that has not
            /// yet been seen is not reflected.
            /// </summary>
            internal long CachedMotionRevision =>
                Interlocked.Read(ref _motionRevision);

            /// <summary>
            /// Also passes the new tuple to the readout cache, but ignores the cache's result and
            /// does not cancel or clear the displayed position.
            /// </summary>
            public bool IsConnected
            {
                get
                {
                    var connection = Connection();
                    _readout.CheckConnection(
                        connection.Board,
                        connection.Generation,
                        connection.Connected);
                    return connection.Connected;
                }
            }

            public double? PositionMm
            {
                get
                {
                    return _lastConfiguration == null
                        ? null
                        : GetPositionMm(_lastConfiguration);
                }
            }

            /// <summary>
            /// Watches the config and re-samples the connection, then asks the readout cache for
            /// the position, keyed by board, generation, a snapshot of the config's readout
            /// settings and the connected flag.
            /// </summary>
            public double? GetPositionMm(ExtensionAxisConfig config)
            {
                Watch(config);
                var connection = Connection();
                return _readout.Position(
                    connection.Board,
                    connection.Generation,
                    Cc3dZReadoutConfiguration.From(config),
                    connection.Connected);
            }

            public bool ReadInputBit(int bit)
            {
                // False when no config has been watched yet; otherwise it defers to the overload
                // that takes a config.
                return _lastConfiguration != null && ReadInputBit(_lastConfiguration, bit);
            }
        }
    }
}

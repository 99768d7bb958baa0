/*
 * Tracks laser board channels by USB device path, each with its own hardware service, a stable
 * display number, a set of mark-target boards and one active board whose identity is copied into
 * LaserDeviceState. Connect, disconnect and read-only maintenance calls run one at a time under an
 * async gate. A plain lock guards the shared collections, so the query properties and selection
 * methods can run alongside them. A connect opens the device, validates its identity and only then
 * registers the board; a failed or rejected board is closed and, if newly created, disposed.
 * Change events fire after the gate is released, and Dispose cancels pending work, waits for
 * in-flight operations, then disposes every registered service.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol
{
    /// <summary>
    /// Owns every discovered laser board channel. One board maps to one service instance and
    /// one USB device path; the active board only drives the information panel and sidebar.
    /// </summary>
    public sealed class LaserBoardManager : System.IDisposable
    {
        /// <summary>
        /// Creates a new service for a path that has no board entry yet; a reconnect reuses the
        /// board's existing service instead.
        /// </summary>
        private readonly System.Func<ILaserHardwareService> _serviceFactory;
        /// <summary>
        /// The open, close and identity-check steps are delegates so they can be swapped in; the
        /// constructor falls back to the service's own calls and the static helpers below.
        /// </summary>
        private readonly System.Func<ILaserHardwareService, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> _openDevice;
        private readonly System.Func<ILaserHardwareService, string, System.Threading.CancellationToken, System.Threading.Tasks.Task> _closeDevice;
        private readonly System.Func<ILaserHardwareService, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> _validateIdentity;
        private readonly bool _requireSolroviaService;
        /// <summary>
        /// Guards _boards, _markTargetPaths, _maintenanceDevicePaths, _activeDevicePath,
        /// _nextNumber and the lifecycle counter; it is never held across an await.
        /// </summary>
        private readonly object _stateGate = new object();
        /// <summary>
        /// Serializes connect, disconnect and maintenance reads. SemaphoreSlim is not reentrant, so
        /// events are raised only after it is released, letting a handler start another connect or
        /// disconnect without waiting on a gate that is still held.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _lifecycleGate = new(1, 1);
        /// <summary>
        /// Linked into every lifecycle operation's token so Dispose can abort waits on the gate and
        /// in-progress opens and closes.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _shutdownCts = new();
        /// <summary>
        /// Set while no lifecycle operation is running; Dispose blocks on it before tearing down
        /// boards.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim _lifecycleIdle = new(true);
        /// <summary>
        /// Keyed case-insensitively, so two spellings of one path that differ only in case map to
        /// the same board.
        /// </summary>
        private readonly Dictionary<string, LaserBoardConnection> _boards = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _markTargetPaths = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _maintenanceDevicePaths = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only ever incremented, so a board number is never reused after a disconnect within one
        /// manager's lifetime.
        /// </summary>
        private int _nextNumber;
        private int _activeLifecycleOperations;
        private string _activeDevicePath;
        /// <summary>
        /// Volatile because ThrowIfDisposed reads it outside _stateGate.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Only serviceFactory is required; each null delegate is replaced by a default.
        /// </summary>
        internal LaserBoardManager(
            System.Func<ILaserHardwareService> serviceFactory,
            System.Func<ILaserHardwareService, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> openDevice = null,
            System.Func<ILaserHardwareService, string, System.Threading.CancellationToken, System.Threading.Tasks.Task> closeDevice = null,
            System.Func<ILaserHardwareService, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> validateIdentity = null)
        {
            _serviceFactory = serviceFactory ?? throw new System.ArgumentNullException(nameof(serviceFactory));
            _openDevice = openDevice ?? ((service, path, ct) => service.OpenDeviceAsync(path, ct));
            _closeDevice = closeDevice ?? CloseDeviceDefaultAsync;
            _validateIdentity = validateIdentity ?? ValidateSnIdentityAsync;
        }

        /// <summary>
        /// BoardsChanged, ActiveBoardChanged and MarkTargetsChanged are raised outside both the
        /// lock and the lifecycle gate, so handlers may call back into the manager.
        /// </summary>
        public event System.Action BoardsChanged;
        public event System.Action ActiveBoardChanged;
        public event System.Action MarkTargetsChanged;
        public event System.Action<LaserBoardConnection> BoardConnected;
        public event System.Action<LaserBoardConnection> BoardDisconnected;

        /// <summary>
        /// Returns a snapshot array ordered by board number, so callers can enumerate it without
        /// holding the lock.
        /// </summary>
        public IReadOnlyList<LaserBoardConnection> Boards
        {
            get
            {
                lock (_stateGate)
                    return _boards.Values.OrderBy(static board => board.Number).ToArray();
            }
        }

        /// <summary>
        /// Null when no board is active or when the active path no longer has an entry.
        /// </summary>
        public LaserBoardConnection ActiveBoard
        {
            get
            {
                lock (_stateGate)
                    return _activeDevicePath != null && _boards.TryGetValue(_activeDevicePath, out var board) ? board : null;
            }
        }

        public ILaserHardwareService ActiveService => ActiveBoard?.Service;

        /// <summary>
        /// Ordered by board number, not by the order in which boards were selected.
        /// </summary>
        public IReadOnlyList<LaserBoardConnection> SelectedBoards
        {
            get
            {
                lock (_stateGate)
                    return _boards.Values
                        .Where(board => _markTargetPaths.Contains(board.DevicePath))
                        .OrderBy(static board => board.Number)
                        .ToArray();
            }
        }

        /// <summary>
        /// Connects each distinct, non-blank path in turn and counts the non-null results.
        /// Already-connected boards count too, because ConnectAsync returns their existing
        /// connection. Unlike the retry variant, an exception from one path stops the loop and
        /// propagates.
        /// </summary>
        public async System.Threading.Tasks.Task<int> ConnectAllAsync(IEnumerable<string> devicePaths, System.Threading.CancellationToken ct = default)
        {
            var connected = 0;
            // Distinct uses the same case-insensitive comparer as _boards, so a duplicate path is
            // attempted only once.
            foreach (var path in (devicePaths ?? System.Array.Empty<string>())
                .Where(static path => !string.IsNullOrWhiteSpace(path)).Distinct(System.StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                if (await ConnectAsync(path, ct).ConfigureAwait(false) != null)
                    connected++;
            }

            return connected;
        }

        /// <summary>
        /// Applies a finite SOLROVIA enumeration retry policy before app-owned automatic probing may
        /// be re-enabled. State changes are serialized by <c>_lifecycleGate</c>; returning the
        /// best observed count lets the caller preserve suppression on a partial first attempt.
        /// </summary>
        public System.Threading.Tasks.Task<int> ConnectPresentBoardsWithRetryAsync(int maxAttempts = 6, int retryDelayMilliseconds = 350, System.Threading.CancellationToken ct = default)
            => ConnectPresentBoardsWithRetryAsync(
                SOLROVIADeviceEnumerator.FindDevicePaths,
                maxAttempts,
                retryDelayMilliseconds,
                static (delay, token) => System.Threading.Tasks.Task.Delay(delay, token),
                ct);

        /// <summary>
        /// Each attempt re-enumerates device paths and tries every one. It stops early only when
        /// every discovered path connected in that attempt. Example with three paths: attempt 1
        /// connects 2 and attempt 2 connects 3, so it returns 3. If enumeration keeps returning
        /// nothing, all attempts run and 0 is returned.
        /// </summary>
        internal async System.Threading.Tasks.Task<int> ConnectPresentBoardsWithRetryAsync(
            System.Func<IReadOnlyList<string>> enumerateDevicePaths,
            int maxAttempts,
            int retryDelayMilliseconds,
            System.Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task> delayAsync,
            System.Threading.CancellationToken ct)
        {
            // Argument checks run before any attempt, so a bad policy fails before any device is
            // touched.
            if (enumerateDevicePaths == null)
                throw new System.ArgumentNullException(nameof(enumerateDevicePaths));
            if (delayAsync == null)
                throw new System.ArgumentNullException(nameof(delayAsync));
            if (maxAttempts <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(maxAttempts));
            if (retryDelayMilliseconds < 0)
                throw new System.ArgumentOutOfRangeException(nameof(retryDelayMilliseconds));

            var bestConnectedCount = 0;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                IReadOnlyList<string> discovered;
                try
                {
                    discovered = enumerateDevicePaths() ?? System.Array.Empty<string>();
                }
                catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // The existing boards remain connected. A failed probe has not observed an absence.
                    discovered = System.Array.Empty<string>();
                }

                // Blank and case-insensitively duplicated paths are dropped so the early-exit
                // comparison against paths.Length counts each device once.
                var paths = discovered
                    .Where(static path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var connectedThisAttempt = 0;
                foreach (var path in paths)
                {
                    ct.ThrowIfCancellationRequested();
                    // Per-path failures are swallowed so the remaining paths in the same attempt
                    // are still tried; only cancellation of ct escapes.
                    try
                    {
                        if (await ConnectAsync(path, ct).ConfigureAwait(false) != null)
                            connectedThisAttempt++;
                    }
                    catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch
                    {
                        // One bad radio/control channel must not stop a multi-board restore.
                    }
                }

                // The best single-attempt count is kept rather than a sum, because the same
                // already-connected boards are counted again in every attempt.
                bestConnectedCount = System.Math.Max(bestConnectedCount, connectedThisAttempt);
                // With the defaults of 6 attempts and 350 ms, a run that never fully succeeds
                // waits through at most 5 delays, 1750 ms in total, since no delay follows the
                // last attempt.
                if (paths.Length > 0 && connectedThisAttempt == paths.Length)
                    return connectedThisAttempt;

                if (attempt < maxAttempts)
                    await delayAsync(retryDelayMilliseconds, ct).ConfigureAwait(false);
            }

            return bestConnectedCount;
        }

        /// <summary>
        /// Returns the registered connection on success or when the board is already connected, and
        /// returns null when the path is held for maintenance, the open reports failure or identity
        /// is rejected. Only the success path through registration raises events; the early returns
        /// release the gate and raise nothing.
        /// </summary>
        public async System.Threading.Tasks.Task<LaserBoardConnection> ConnectAsync(string devicePath, System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(devicePath))
                throw new System.ArgumentException(Tr.T("Laser_Error_DevicePathEmpty"), nameof(devicePath));
            // Counting the operation before waiting on the gate lets Dispose wait for this call
            // even while it is still queued on the gate.
            BeginLifecycleOperation();
            try
            {
            using var operationCts = System.Threading.CancellationTokenSource
                .CreateLinkedTokenSource(ct, _shutdownCts.Token);
            // Reassigning ct makes every later await, including the open and validate delegates,
            // observe shutdown as well as the caller's token.
            ct = operationCts.Token;
            await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
            LaserBoardConnection connection = null;
            var activeChanged = false;
            var markTargetsChanged = false;
            var diagnosticId = MarkPipelineTimingLog.NewOperationId("board-connect");
            try
            {
                ThrowIfDisposed();
                lock (_stateGate)
                {
                    // A path under maintenance is left untouched, so automatic probing never opens
                    // a channel that a service-mode operation owns.
                    if (_maintenanceDevicePaths.Contains(devicePath))
                        return null;
                    if (_boards.TryGetValue(devicePath, out connection) && connection.IsConnected)
                        return connection;
                }

                // A board that is known but no longer connected is reconnected in place, keeping
                // its number, its service and its selection state.
                var reconnecting = connection != null;
                var service = connection?.Service ?? _serviceFactory();
                if (_requireSolroviaService && service is not SOLROVIALaserHardwareService)
                {
                    DisposeService(service);
                    throw new System.NotSupportedException("SOLROVIA only supports the CC3D 3D board protocol.");
                }

                // A reconnecting board keeps its service; a freshly created one is simply released.
                async System.Threading.Tasks.Task ReleaseUnopenedServiceAsync()
                {
                    if (reconnecting)
                        await CloseRejectedServiceAsync(service, devicePath, disposeService: false).ConfigureAwait(false);
                    else
                        DisposeService(service);
                }

                var opened = false;
                try
                {
                    // An exception from the open is logged, the service is released, and the
                    // exception is rethrown to the caller.
                    opened = await _openDevice(service, devicePath, ct).ConfigureAwait(false);
                    MarkPipelineTimingLog.Write(diagnosticId, "StageCompleted", "LaserBoard.OpenDevice",
                        status: opened ? "Success" : "Failed",
                        data: new Dictionary<string, object> { ["devicePath"] = devicePath, ["serviceType"] = service.GetType().Name });
                }
                catch (System.Exception ex)
                {
                    MarkPipelineTimingLog.Write(diagnosticId, "StageCompleted", "LaserBoard.OpenDevice", status: "Error",
                        data: new Dictionary<string, object> { ["devicePath"] = devicePath, ["serviceType"] = service.GetType().Name }, exception: ex);
                    await ReleaseUnopenedServiceAsync().ConfigureAwait(false);
                    throw;
                }
                if (!opened)
                {
                    await ReleaseUnopenedServiceAsync().ConfigureAwait(false);
                    return null;
                }

                bool identityAccepted;
                try
                {
                    identityAccepted = await _validateIdentity(service, ct).ConfigureAwait(false);
                    // Catches cancellation even if the validator ignored the token; the throw goes
                    // through the catch below, so the opened device is still closed.
                    ct.ThrowIfCancellationRequested();
                    MarkPipelineTimingLog.Write(diagnosticId, "StageCompleted", "LaserBoard.ValidateIdentity",
                        status: identityAccepted ? "Success" : "Rejected",
                        // Signed serial-number values are sensitive and must never appear in diagnostics.
                        data: new Dictionary<string, object>
                        {
                            ["devicePath"] = devicePath,
                            ["connectedLive"] = service.IsConnectedLive,
                            ["serialNumberPresent"] = !string.IsNullOrWhiteSpace(service.BoardSerialNumber),
                            ["modelCode"] = service.BoardModelCode
                        });
                }
                catch (System.Exception ex)
                {
                    MarkPipelineTimingLog.Write(diagnosticId, "StageCompleted", "LaserBoard.ValidateIdentity", status: "Error",
                        data: new Dictionary<string, object> { ["devicePath"] = devicePath, ["connectedLive"] = service.IsConnectedLive }, exception: ex);
                    // Disposes only a freshly created service; a reconnecting board keeps its
                    // service registered.
                    await CloseRejectedServiceAsync(service, devicePath, disposeService: !reconnecting).ConfigureAwait(false);
                    throw;
                }
                if (!identityAccepted)
                {
                    await CloseRejectedServiceAsync(service, devicePath, disposeService: !reconnecting).ConfigureAwait(false);
                    return null;
                }

                lock (_stateGate)
                {
                    // Dispose may have started while the device was opening. A fresh service has
                    // not been added to _boards yet, so Dispose's own sweep would not reach it.
                    if (_disposed)
                    {
                        DisposeService(service);
                        throw new System.ObjectDisposedException(nameof(LaserBoardManager));
                    }
                    if (!reconnecting)
                    {
                        // The first board ever connected gets number 1; a reconnect skips this and
                        // keeps its old number.
                        var number = ++_nextNumber;
                        connection = new LaserBoardConnection(number, devicePath, service);
                        _boards.Add(devicePath, connection);
                    }
                    else
                    {
                        // Reconnecting the active board re-publishes its identity, since the board
                        // answering on that path may differ from before.
                        activeChanged = string.Equals(_activeDevicePath, devicePath, System.StringComparison.OrdinalIgnoreCase);
                    }
                    // The first board to connect becomes active and, while nothing is selected,
                    // also becomes the sole mark target, keeping single-board behaviour working
                    // with no user selection.
                    if (_activeDevicePath == null)
                    {
                        _activeDevicePath = devicePath;
                        activeChanged = true;
                    }
                    if (_markTargetPaths.Count == 0)
                    {
                        _markTargetPaths.Add(devicePath);
                        markTargetsChanged = true;
                    }
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }

            if (activeChanged)
            {
                // State is published before ActiveBoardChanged so handlers reading
                // LaserDeviceState see the new board.
                PublishActiveBoardState();
                ActiveBoardChanged?.Invoke();
            }
            // BoardConnected fires for reconnects as well as for new boards.
            BoardConnected?.Invoke(connection);
            BoardsChanged?.Invoke();
            if (markTargetsChanged)
                MarkTargetsChanged?.Invoke();
            return connection;
            }
            finally
            {
                EndLifecycleOperation();
            }
        }

        /// <summary>
        /// Keeps automatic discovery/presence probing away from a known device while a
        /// service-mode code selects an explicit port. Maintenance owns that channel end to end.
        /// </summary>
        internal System.IDisposable SuppressAutomaticConnection(string devicePath)
        {
            if (string.IsNullOrWhiteSpace(devicePath))
                throw new System.ArgumentException(Tr.T("Laser_Error_DevicePathEmpty"), nameof(devicePath));
            ThrowIfDisposed();

            lock (_stateGate)
            {
                if (!_maintenanceDevicePaths.Add(devicePath))
                    throw new System.InvalidOperationException("This board channel is already held for maintenance.");
            }
            return new MaintenanceConnectionLease(this, devicePath);
        }

        /// <summary>
        /// Called only from MaintenanceConnectionLease, which makes sure each lease releases at
        /// most once.
        /// </summary>
        private void ReleaseMaintenanceConnection(string devicePath)
        {
            lock (_stateGate)
                _maintenanceDevicePaths.Remove(devicePath);
        }

        /// <summary>
        /// Runs one bounded, non-mutating service observation under both the automatic-connection
        /// suppression and board lifecycle gate. It must already be bound to the requested path.
        /// </summary>
        internal async System.Threading.Tasks.Task<T> ReadOnlyMaintenanceAsync<T>(
            string devicePath,
            System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> read,
            System.Threading.CancellationToken ct)
        {
            System.ArgumentNullException.ThrowIfNull(read);
            if (string.IsNullOrWhiteSpace(devicePath))
                throw new System.ArgumentException("Device path is required.", nameof(devicePath));

            BeginLifecycleOperation();
            try
            {
                using var linked = System.Threading.CancellationTokenSource
                    .CreateLinkedTokenSource(ct, _shutdownCts.Token);
                await _lifecycleGate.WaitAsync(linked.Token).ConfigureAwait(false);
                try
                {
                    using var _ = SuppressAutomaticConnection(devicePath);
                    LaserBoardConnection board;
                    lock (_stateGate)
                        _boards.TryGetValue(devicePath, out board);
                    // Only an SOLROVIA service wraps the read. For any other service, or an unknown
                    // path, the delegate runs directly.
                    if (board?.Service is SOLROVIALaserHardwareService solrovia)
                        return await solrovia.ReadOnlyConnectionAsync(read, linked.Token).ConfigureAwait(false);

                    return await read(linked.Token).ConfigureAwait(false);
                }
                finally { _lifecycleGate.Release(); }
            }
            finally { EndLifecycleOperation(); }
        }

        /// <summary>
        /// Both public entry points share DisconnectCoreAsync; only the removal variant tells an
        /// SOLROVIA service that the device has physically gone first.
        /// </summary>
        public System.Threading.Tasks.Task<bool> DisconnectAsync(string devicePath, System.Threading.CancellationToken ct = default)
            => DisconnectCoreAsync(devicePath, ct, deviceRemoved: false);

        internal System.Threading.Tasks.Task<bool> DisconnectRemovedDeviceAsync(string devicePath, System.Threading.CancellationToken ct = default)
            => DisconnectCoreAsync(devicePath, ct, deviceRemoved: true);

        /// <summary>
        /// Returns false for a blank or unknown path without raising events. The board is removed
        /// from the collections before its device is closed, so a close exception still leaves it
        /// unregistered and disposed; that exception then propagates with no events raised.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DisconnectCoreAsync(
            string devicePath,
            System.Threading.CancellationToken ct,
            bool deviceRemoved)
        {
            if (string.IsNullOrWhiteSpace(devicePath)) return false;
            BeginLifecycleOperation();
            try
            {
                using var operationCts = System.Threading.CancellationTokenSource
                    .CreateLinkedTokenSource(ct, _shutdownCts.Token);
                ct = operationCts.Token;
                await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
                LaserBoardConnection connection;
                bool activeChanged;
                bool markTargetsChanged;
                try
                {
                    ThrowIfDisposed();
                    lock (_stateGate)
                    {
                        // Removing under the lock means concurrent readers of Boards or
                        // ActiveBoard stop seeing the board before its service is closed.
                        if (!_boards.Remove(devicePath, out connection))
                            return false;
                        markTargetsChanged = _markTargetPaths.Remove(devicePath);
                        activeChanged = string.Equals(_activeDevicePath, devicePath, System.StringComparison.OrdinalIgnoreCase);
                        // The new active board is the lowest-numbered remaining mark target, or
                        // else the lowest-numbered remaining board. Example: boards 1, 2 and 3
                        // with targets {1, 3} and board 2 active; disconnecting 2 makes board 1
                        // active.
                        if (activeChanged)
                            _activeDevicePath = _boards.Values.OrderBy(board => _markTargetPaths.Contains(board.DevicePath) ? 0 : 1).ThenBy(static board => board.Number).Select(static board => board.DevicePath).FirstOrDefault();
                        // If the removed board was the last mark target, the new active board
                        // becomes the sole target, so marking never silently goes to no board
                        // while a board remains.
                        if (_markTargetPaths.Count == 0 && _activeDevicePath != null)
                        {
                            _markTargetPaths.Add(_activeDevicePath);
                            markTargetsChanged = true;
                        }
                    }

                    // Suppress retained-session close probing for this exact path before the USB
                    // nodes are released. No silent retry can race the physical detach.
                    if (deviceRemoved && connection.Service is SOLROVIALaserHardwareService solrovia)
                        solrovia.ObserveDeviceRemoval(devicePath);
                    try
                    {
                        // Close uses the linked token, so shutdown can cut a slow close short. The
                        // service is disposed whether or not the close succeeds.
                        await _closeDevice(connection.Service, devicePath, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        DisposeService(connection.Service);
                    }
                }
                finally
                {
                    _lifecycleGate.Release();
                }

                if (activeChanged)
                {
                    PublishActiveBoardState();
                    ActiveBoardChanged?.Invoke();
                }
                BoardDisconnected?.Invoke(connection);
                BoardsChanged?.Invoke();
                if (markTargetsChanged)
                    MarkTargetsChanged?.Invoke();
                return true;
            }
            finally
            {
                EndLifecycleOperation();
            }
        }

        /// <summary>
        /// Returns false for a blank or unknown path, and when trying to deselect the only
        /// connected board. Returns true when the selection already matched, raising no events in
        /// that case. The active board follows the selection: a single target becomes active, and
        /// with several targets a non-target active board moves to the lowest-numbered target.
        /// </summary>
        public bool SetBoardSelectedForMarking(string devicePath, bool selected)
        {
            if (string.IsNullOrWhiteSpace(devicePath)) return false;
            ThrowIfDisposed();

            var activeChanged = false;
            lock (_stateGate)
            {
                if (!_boards.ContainsKey(devicePath)) return false;

                // One board is auto-selected to preserve single-board behavior; that board
                // cannot be cleared from the multi-board panel.
                if (!selected && _boards.Count == 1) return false;
                var changed = selected ? _markTargetPaths.Add(devicePath) : _markTargetPaths.Remove(devicePath);
                if (!changed) return true;

                // Example: targets {A}, A active; selecting B gives {A, B} and A stays active.
                // Deselecting A then leaves {B}, so B becomes active.
                if (_markTargetPaths.Count == 1)
                {
                    var only = _markTargetPaths.First();
                    if (!string.Equals(_activeDevicePath, only, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _activeDevicePath = only;
                        activeChanged = true;
                    }
                }
                else if (_markTargetPaths.Count > 1 && !_markTargetPaths.Contains(_activeDevicePath ?? ""))
                {
                    _activeDevicePath = _boards.Values.Where(board => _markTargetPaths.Contains(board.DevicePath))
                        .OrderBy(static board => board.Number).Select(static board => board.DevicePath).FirstOrDefault();
                    activeChanged = true;
                }
            }

            if (activeChanged)
            {
                PublishActiveBoardState();
                ActiveBoardChanged?.Invoke();
            }
            // Raised whenever the set actually changed, whether or not the active board moved.
            MarkTargetsChanged?.Invoke();
            return true;
        }

        public bool IsBoardSelectedForMarking(string devicePath)
        {
            if (string.IsNullOrWhiteSpace(devicePath)) return false;
            lock (_stateGate) return _markTargetPaths.Contains(devicePath);
        }

        /// <summary>
        /// Returns true for any registered path even when it is already active; the state publish
        /// and event happen only on an actual change. Selecting does not alter the mark targets.
        /// </summary>
        public bool SelectBoard(string devicePath)
        {
            ThrowIfDisposed();
            bool changed;
            lock (_stateGate)
            {
                // The null check comes first because Dictionary.ContainsKey throws on a null key.
                if (devicePath == null || !_boards.ContainsKey(devicePath))
                    return false;
                changed = !string.Equals(_activeDevicePath, devicePath, System.StringComparison.OrdinalIgnoreCase);
                _activeDevicePath = devicePath;
            }
            if (changed)
            {
                PublishActiveBoardState();
                ActiveBoardChanged?.Invoke();
            }
            return true;
        }

        /// <summary>
        /// Same ordered snapshot as SelectedBoards.
        /// </summary>
        public IReadOnlyList<LaserBoardConnection> GetMarkTargets()
            => SelectedBoards;

        /// <summary>
        /// Re-reads the model from the active board's service, outside any lock, and republishes.
        /// With no active board it only clears the published state.
        /// </summary>
        public void RefreshActiveBoardIdentity()
        {
            var board = ActiveBoard;
            if (board == null)
            {
                PublishActiveBoardState();
                return;
            }

            board.Service.ReadBoardModel();
            PublishActiveBoardState();
            BoardsChanged?.Invoke();
        }

        /// <summary>
        /// Called after an online reauthentication activates a different signed board in place.
        /// </summary>
        public void NotifyBoardIdentityChanged(ILaserHardwareService service)
        {
            if (service == null) return;
            var active = ActiveBoard;
            if (active != null && ReferenceEquals(active.Service, service))
                PublishActiveBoardState();
            BoardsChanged?.Invoke();
        }

        /// <summary>
        /// Dump-only services are always rejected. SOLROVIA services need authentication and a live
        /// connection; every other service must also report a non-blank serial number.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> ValidateSnIdentityAsync(ILaserHardwareService service, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (service == null || service.DumpOnly) return System.Threading.Tasks.Task.FromResult(false);

            // Identity validation requires one successful controller-scoped authenticated
            // round trip. Stored credentials are not sufficient evidence that this currently
            // connected board is usable, however, so every generic board must expose a
            // service-owned serial-number value before it is admitted to the selection set.
            if (service is SOLROVIALaserHardwareService)
                return System.Threading.Tasks.Task.FromResult(service.IsAuthenticated && service.IsConnectedLive);

            return System.Threading.Tasks.Task.FromResult(service.IsAuthenticated
                && service.IsConnectedLive
                && !string.IsNullOrWhiteSpace(service.BoardSerialNumber));
        }

        /// <summary>
        /// Uses CancellationToken.None so the close still runs when the operation's own token is
        /// already cancelled, which is the case when validation failed through cancellation.
        /// </summary>
        private async System.Threading.Tasks.Task CloseRejectedServiceAsync(
            ILaserHardwareService service,
            string devicePath,
            bool disposeService = true)
        {
            try
            {
                await _closeDevice(service, devicePath, System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // A failed close attempt must not hide the original authentication error.
            }
            finally
            {
                if (disposeService)
                    DisposeService(service);
            }
        }

        /// <summary>
        /// Writes to the static LaserDeviceState; with no active board the model code becomes -1
        /// and both text fields become empty strings.
        /// </summary>
        private void PublishActiveBoardState()
        {
            var active = ActiveBoard;
            LaserDeviceState.BoardModelCode = active?.ModelCode ?? -1;
            LaserDeviceState.BoardSn = active?.SerialNumber ?? "";
            LaserDeviceState.BoardModel = active?.ModelName ?? "";
        }

        private static async System.Threading.Tasks.Task CloseDeviceDefaultAsync(ILaserHardwareService service, string devicePath, System.Threading.CancellationToken ct)
        {
            // A StopProcessing failure is ignored so the re-initialisation of the path still runs.
            try { service.StopProcessing(); } catch { }
            await service.ReInitDeviceAsync(devicePath, false, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Services that do not implement IDisposable are skipped, and dispose exceptions are
        /// swallowed so cleanup of other boards continues.
        /// </summary>
        private static void DisposeService(ILaserHardwareService service)
        {
            try { (service as System.IDisposable)?.Dispose(); } catch { }
        }

        /// <summary>
        /// The _disposed check and the increment happen under the same lock that Dispose uses to
        /// set the flag, so an operation either is refused or is counted before Dispose reads the
        /// counter and waits.
        /// </summary>
        private void BeginLifecycleOperation()
        {
            lock (_stateGate)
            {
                if (_disposed)
                    throw new System.ObjectDisposedException(nameof(LaserBoardManager));

                _activeLifecycleOperations++;
                // Only the transition from 0 to 1 resets the idle event, and only the return to 0
                // in EndLifecycleOperation sets it.
                if (_activeLifecycleOperations == 1)
                    _lifecycleIdle.Reset();
            }
        }

        private void EndLifecycleOperation()
        {
            lock (_stateGate)
            {
                _activeLifecycleOperations--;
                if (_activeLifecycleOperations == 0)
                    _lifecycleIdle.Set();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new System.ObjectDisposedException(nameof(LaserBoardManager));
        }

        /// <summary>
        /// A second call returns at once. Dispose raises none of the board events, and it blocks
        /// the calling thread until in-flight lifecycle operations finish.
        /// </summary>
        public void Dispose()
        {
            var operationId = MarkPipelineTimingLog.NewOperationId("board-manager-shutdown");
            int initialLifecycleOperations, initialBoardCount;
            LaserBoardConnection[] boards;
            lock (_stateGate)
            {
                if (_disposed)
                    return;

                // Setting the flag first makes BeginLifecycleOperation refuse new operations, so
                // the drain below cannot be extended indefinitely.
                _disposed = true;
                initialLifecycleOperations = _activeLifecycleOperations;
                initialBoardCount = _boards.Count;
            }

            MarkPipelineTimingLog.Write(operationId, "Started", "LaserBoard.ManagerShutdown",
                data: new Dictionary<string, object>
                {
                    ["activeLifecycleOperations"] = initialLifecycleOperations,
                    ["boardCount"] = initialBoardCount
                });
            // Cancelling wakes operations queued on the gate or waiting inside open, validate or
            // close through their linked tokens, so the wait below does not sit behind slow device
            // I/O.
            try { _shutdownCts.Cancel(); } catch { }
            // Wait for in-flight close/reopen operations instead of disposing their
            // board channels underneath them.
            _lifecycleIdle.Wait();
            // Collections are cleared only after the drain, so no operation can add a board after
            // this snapshot.
            lock (_stateGate)
            {
                boards = _boards.Values.ToArray();
                _boards.Clear();
                _markTargetPaths.Clear();
                _activeDevicePath = null;
            }

            foreach (var board in boards)
                DisposeService(board.Service);
            // The token source, idle event and gate are disposed last, after no operation can
            // still be using them.
            _shutdownCts.Dispose();
            _lifecycleIdle.Dispose();
            _lifecycleGate.Dispose();
            MarkPipelineTimingLog.Write(operationId, "Completed", "LaserBoard.ManagerShutdown",
                status: "Success",
                data: new Dictionary<string, object>
                {
                    ["drainedLifecycleOperations"] = initialLifecycleOperations,
                    ["disposedBoardCount"] = boards.Length
                });
        }

        /// <summary>
        /// Lightweight owner token for a suppressed channel. Disposal is intentionally
        /// idempotent and unable to clear another service's or overlapping owner's lease.
        /// </summary>
        private sealed class MaintenanceConnectionLease : System.IDisposable
        {
            /// <summary>
            /// Not readonly so Dispose can swap it for null; the first caller gets the owner and
            /// later calls get null and do nothing.
            /// </summary>
            private LaserBoardManager _owner;
            private readonly string _devicePath;

            internal MaintenanceConnectionLease(LaserBoardManager owner, string devicePath)
            {
                _owner = owner;
                _devicePath = devicePath;
            }

            public void Dispose()
            {
                // A stale second Dispose cannot remove a newer lease taken on the same path after
                // this one was released.
                System.Threading.Interlocked.Exchange(ref _owner, null)
                    ?.ReleaseMaintenanceConnection(_devicePath);
            }
        }
    }
}

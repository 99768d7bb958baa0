/*
 * Serializes connect and disconnect work per device path, with one background worker per
 * normalised path that drains pending requests. ArrivedAsync and RemovedAsync only update that
 * path's flags under one shared lock, start the worker if it is idle, and return the worker's
 * task. The worker always handles a queued removal before a queued arrival. Each arrival waits
 * through the settle delay and then opens the device. A newer notification cancels an arrival only
 * while it is still settling. ReconcileAsync settles, lists the current paths and raises an
 * arrival for each one.
 */
namespace TELVIBEX.Laser.Protocol.SOLROVIA;

/// <summary>
/// Serializes hot-plug for managed Quanelia devices.  The enumerator's full list is only the
/// platform settlement boundary; all callbacks and states are per normalised PnP symbolic link.
/// </summary>
internal sealed class CC3DHotplugCoordinator : IDisposable
{
    private readonly Func<string, CancellationToken, Task<bool>> _connect;
    private readonly Func<string, Task> _disconnect;
    private readonly Func<CancellationToken, Task> _settle;
    /// <summary>
    /// Optional check of a live connection; when it is null, a path already marked Connected is
    /// taken as still connected.
    /// </summary>
    private readonly Func<string, bool>? _isConnected;
    private readonly Action<string, Exception> _reportError;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Keys are normalised paths compared without case, so notifications that differ only in case
    /// share one state.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);
    internal CC3DHotplugCoordinator(Func<string, CancellationToken, Task<bool>> connect,
        Func<string, Task> disconnect, Action<string, Exception> reportError,
        Func<CancellationToken, Task>? settle = null, Func<string, bool>? isConnected = null)
    {
        _connect = connect ?? throw new ArgumentNullException(nameof(connect));
        _isConnected = isConnected;
        _disconnect = disconnect ?? throw new ArgumentNullException(nameof(disconnect));
        _reportError = reportError ?? throw new ArgumentNullException(nameof(reportError));
        // Without a settle delegate, each settle is a cancellable 1.5 second delay.
        _settle = settle ?? (ct => Task.Delay(TimeSpan.FromMilliseconds(1500), ct));
    }
    /// <summary>Settle the exact CyUSB path list and reconcile every managed path, including repeated removals.</summary>
    internal async Task ReconcileAsync(Func<IReadOnlyList<string>> findPaths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(findPaths);
        await _settle(cancellationToken).ConfigureAwait(false);
        var paths = await Task.Run(findPaths, cancellationToken).ConfigureAwait(false);
        // Paths missing from the list get no removal here. Because each ArrivedAsync returns the
        // path's worker task, this completes once those workers drain. WaitAsync stops the waiting
        // on cancellation but not the workers.
        await Task.WhenAll(paths.Select(ArrivedAsync)).WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    internal Task ArrivedAsync(string path) => Notify(path, present: true);
    internal Task RemovedAsync(string path) => Notify(path, present: false);
    private Task Notify(string path, bool present)
    {
        path = SOLROVIADeviceEnumerator.NormalizeDevicePath(path);
        // A null or blank path is ignored and returns a completed task.
        if (string.IsNullOrWhiteSpace(path)) return Task.CompletedTask;
        ArrivalAttempt? cancelled = null;
        Task owner;
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            // A removal for an unknown path also creates state, so the worker still calls
            // disconnect and then drops the entry.
            if (!_devices.TryGetValue(path, out var state)) _devices.Add(path, state = new DeviceState(path));
            if (present)
            {
                // A repeated arrival during an open joins that open instead of cancelling it.
                if (state.Present && state.Opening) return state.Work;
                // Absence in one full-list snapshot is only an input, not authority to keep a
                // closed/lost handle forever.  When the managed Connection contradicts the
                // normalised path still being present, fall through to the one serial worker.
                if (state.Present && state.Connected && (_isConnected?.Invoke(path) ?? true)) return state.Work;
                state.Connected = false;
                state.Present = true;
                state.ArrivalPending = true;
                // An arrival that is still settling is cancelled; ArrivalPending makes the worker
                // start a fresh settle.
                cancelled = state.ArrivalCancellation;
            }
            else
            {
                state.Present = false;
                state.ArrivalPending = false;
                // If a disconnect is already running, no second removal is queued.
                state.RemovalPending = !state.Disconnecting;
                cancelled = state.ArrivalCancellation;
            }
            // Running is cleared under this same lock when the worker exits, so a notification
            // either sees a live worker or starts a new one.
            if (!state.Running)
            {
                state.Running = true;
                state.Work = Task.Run(() => RunAsync(state));
            }
            owner = state.Work;
        }
        // Preserve callback order while allowing an in-flight external open/close to finish.
        // Waiting for it here could deadlock a bounded hotplug callback behind its bounded open.
        CancelWithoutBlockingNotification(cancelled);
        return owner;
    }

    private static void CancelWithoutBlockingNotification(ArrivalAttempt? attempt)
    {
        attempt?.Cancel();
    }
    private async Task RunAsync(DeviceState state)
    {
        while (true)
        {
            ArrivalAttempt? attempt = null;
            bool removal;
            lock (_gate)
            {
                // Removal is taken first, so a quick remove then arrive disconnects before
                // reopening.
                removal = state.RemovalPending;
                if (removal)
                {
                    state.RemovalPending = false;
                    state.Disconnecting = true;
                }
                else if (!_disposed && state.Present && state.ArrivalPending)
                {
                    state.ArrivalPending = false;
                    state.ArrivalCancellation = attempt = new ArrivalAttempt();
                }
                else
                {
                    state.Running = false;
                    // Only absent paths are forgotten; present ones keep their Connected flag for
                    // later arrivals.
                    if (!state.Present) _devices.Remove(state.Path);
                    return;
                }
            }
            try
            {
                try
                {
                    if (removal) await _disconnect(state.Path).ConfigureAwait(false);
                    else
                    {
                        // Settling on the attempt token lets a newer notification cut the wait
                        // short.
                        await _settle(attempt!.Token).ConfigureAwait(false);
                        lock (_gate)
                        {
                            // A change seen after settling restarts the loop; the finally block
                            // still finishes the attempt and clears Opening.
                            if (_disposed || !state.Present || state.RemovalPending || state.ArrivalPending) continue;
                            // From here, further arrivals join the open (see the check above), but
                            // a removal can still cancel it.
                            state.Opening = true;
                        }
                        // Catches a cancellation that landed between settling and taking the lock.
                        attempt!.Token.ThrowIfCancellationRequested();
                        bool connected = await _connect(state.Path, attempt.Token).ConfigureAwait(false);
                        lock (_gate) state.Connected = connected;
                    }
                }
                catch (OperationCanceledException) when (attempt?.IsCancellationRequested == true) { }
                catch (Exception exception)
                {
                    // Errors thrown by the reporter are swallowed so the worker keeps draining.
                    try { _reportError(state.Path, exception); } catch (Exception) { }
                }
            }
            finally
            {
                // Waits for any cancel callbacks before the attempt's token source is disposed.
                if (attempt is not null) await attempt.FinishAsync().ConfigureAwait(false);
                lock (_gate)
                {
                    if (removal)
                    {
                        state.Disconnecting = false;
                        // After any disconnect, success or failure, the path counts as not
                        // connected.
                        state.Connected = false;
                    }
                    else
                    {
                        state.Opening = false;
                        state.ArrivalCancellation = null;
                    }
                }
            }
        }
    }
    public void Dispose()
    {
        ArrivalAttempt[] attempts;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Collects only arrivals in flight; they are cancelled after the lock is released.
            attempts = _devices.Values.Select(s => s.ArrivalCancellation).Where(s => s is not null).ToArray()!;
        }
        foreach (var attempt in attempts) CancelWithoutBlockingNotification(attempt);
    }
    private sealed class DeviceState(string path)
    {
        internal readonly string Path = path;
        /// <summary>
        /// All flags are read and written only under the coordinator's lock.
        /// </summary>
        internal bool Present, Connected, ArrivalPending, RemovalPending, Disconnecting, Opening, Running;
        internal ArrivalAttempt? ArrivalCancellation;
        internal Task Work = Task.CompletedTask;
    }
    private sealed class ArrivalAttempt
    {
        private readonly CancellationTokenSource _source = new();
        private readonly object _cancelGate = new();
        private Task? _callbacks;
        private bool _finished;
        internal CancellationToken Token => _source.Token;
        internal bool IsCancellationRequested => _source.IsCancellationRequested;
        internal void Cancel()
        {
            lock (_cancelGate)
            {
                // Cancelling after FinishAsync, or a second time, does nothing.
                if (_finished || _callbacks is not null) return;
                // CancellationTokenSource.Cancel runs registration callbacks synchronously.
                // The token is marked cancelled at once, but the callbacks run asynchronously,
                // so a hotplug notification never waits on an external driver call here.
                _callbacks = _source.CancelAsync();
            }
        }
        internal async Task FinishAsync()
        {
            Task callbacks;
            // Setting _finished under the cancel lock stops any later Cancel from starting on a
            // source that is about to be disposed.
            lock (_cancelGate) { _finished = true; callbacks = _callbacks ?? Task.CompletedTask; }
            try { await callbacks.ConfigureAwait(false); } catch (Exception) { }
            finally { _source.Dispose(); }
        }
    }
}

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>Registers secondary outputs and cancels them through one shutdown path.</summary>
/// <remarks>
/// Construction stays synchronized, but the returned session may not be in
/// the map when its constructor begins waiting for laser hardware. Callers
/// should also bound this task's lifetime so a hardware callback that never
/// completes cannot block release or application exit; its synchronous part
/// only waits for the factory's session initializer.
/// </remarks>
internal sealed class ReliefAuxiliaryRegistry
{
    /// <summary>
    /// One lock guards both the closed flag and the set, so registering and shutting down cannot
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<IReliefAuxiliarySession> _sessions = [];
    private bool _closed;

    /// <summary>Whether new secondary outputs are prohibited.</summary>
    internal bool IsClosed
    {
        get
        {
            lock (_gate)
            {
                return _closed;
            }
        }
    }

    /// <summary>
    /// Registers, under the closure gate, and returns a factory-created
    /// session. The factory's initializer must run before another thread can
    /// observe the returned session.
    /// </summary>
    /// <param name="factory">Creates the session whose disposed callback unregisters it.</param>
    /// <returns>The registered auxiliary session.</returns>
    /// <exception cref="OperationCanceledException">
    /// The registry has been shut down.
    /// </exception>
    internal IReliefAuxiliarySession Register(
        Func<Action, IReliefAuxiliarySession> factory)
    {
        lock (_gate)
        {
            // Checked under the same lock that ShutdownAsync takes to set the flag, so no session
            // can be added after shutdown has taken its snapshot.
            if (_closed)
            {
                throw new OperationCanceledException("CC3D auxiliary host is shutting down.");
            }

            // The callback captures this variable and removes whatever instance the factory
            // returned. It takes the same gate, so a dispose on another thread waits until the Add
            // below has finished.
            IReliefAuxiliarySession? session = null;
            session = factory(() =>
            {
                lock (_gate)
                {
                    _sessions.Remove(session!);
                }
            });
            _sessions.Add(session);
            return session;
        }
    }

    /// <summary>Closes the registry and requests every registered session to stop before waiting.</summary>
    /// <returns>A task that completes after all stop requests have completed.</returns>
    internal Task ShutdownAsync()
    {
        IReliefAuxiliarySession[] snapshot;
        lock (_gate)
        {
            _closed = true;
            // The copy is made under the lock, but StopAsync runs outside it. Unregister callbacks
            // arriving from other threads during the stops are not blocked.
            snapshot = new IReliefAuxiliarySession[_sessions.Count];
            _sessions.CopyTo(snapshot);
        }

        var stops = new List<Task>(snapshot.Length);
        foreach (var session in snapshot)
        {
            try
            {
                // If one StopAsync throws synchronously, the exception becomes a faulted task, so
                // the remaining sessions still get their stop request and WhenAll reports the
                // error.
                stops.Add(session.StopAsync());
            }
            catch (Exception ex)
            {
                stops.Add(Task.FromException(ex));
            }
        }
        // With no sessions registered, this is an already completed task.
        return Task.WhenAll(stops);
    }
}

/// <summary>Runs one stop attempt and shares the completion of all callers.</summary>
/// <remarks>
/// Cancelling one awaiting caller cannot inject cancellation into the
/// underlying stop, and any exception is observed exactly once here.
/// </remarks>
internal sealed class ReliefAuxiliaryStop
{
    private readonly Func<Task> _stop;
    private readonly object _gate = new();
    private Task? _task;

    /// <summary>Initializes one shared stop operation.</summary>
    /// <param name="stop">The actual asynchronous stop command.</param>
    internal ReliefAuxiliaryStop(Func<Task> stop)
    {
        _stop = stop ?? throw new ArgumentNullException(nameof(stop));
    }

    /// <summary>Starts the stop or returns the existing task to every caller.</summary>
    /// <returns>A task that completes when the stop attempt completes.</returns>
    internal Task RunAsync()
    {
        lock (_gate)
        {
            // Every later caller gets the same task, so the stop command runs at most once.
            if (_task is not null)
            {
                return _task;
            }
            // Callers' continuations are not run inline on the thread that finishes the stop
            // inside InvokeAsync.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _task = completed.Task;
            // The synchronous part of the stop delegate runs while the gate is held. The discarded
            // task cannot fault, because InvokeAsync moves every outcome into the completion
            // source.
            _ = InvokeAsync(completed);
            return _task;
        }
    }

    private async Task InvokeAsync(TaskCompletionSource completed)
    {
        try
        {
            await _stop().ConfigureAwait(false);
            completed.TrySetResult();
        }
        catch (OperationCanceledException ex)
        {
            // Keeps the token that cancelled the stop, so awaiting callers see the same
            // cancellation.
            completed.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            completed.TrySetException(ex);
        }
    }
}

namespace TELVIBEX.Common;

/// <summary>
/// The one program-wide gate that laser operations (marking, previews, red light, positioning,
/// IO tests, firmware maintenance) pass before they touch the output hardware. At most one lease
/// is current at a time; a second acquire is refused until the holder releases it.
/// <para>
/// A lease is acquired for a capability set and each hardware step authorizes it again for the
/// capability it needs (<see cref="TryAuthorizeCurrentLease"/>). Authorization fails once the lease
/// was released or transferred, and the token it hands out is cancelled at that moment, so work
/// linked to it stops with the lease. <see cref="Revision"/> changes by one on every acquire,
/// release, transfer and hand-over, so a caller can tell whether the gate changed in between.
/// </para>
/// <para>
/// Releasing: Dispose or <see cref="FinishAsync"/>. Finish actions registered on the lease
/// (<see cref="SetFinishAction"/>, e.g. returning the galvo to its origin) run first, while the
/// lease is still current; then the gate is free. Releasing a lease that is no longer current does
/// nothing, so disposing twice is safe.
/// </para>
/// </summary>
public static class LaserOperationLaunchGate
{
    /// <summary>
    /// Granted when an operation names no capability: all ordinary work, not maintenance.
    /// </summary>
    private const LaserOperationCapability DefaultCapability =
        LaserOperationCapability.Mark | LaserOperationCapability.Serial;

    private static readonly object _Gate = new();
    private static Lease? _Current;
    private static long _Revision;

    public static bool IsHeld
    {
        get { lock (_Gate) return _Current != null; }
    }

    /// <summary>
    /// The name of the operation holding the gate, or null when it is free.
    /// </summary>
    public static string? CurrentOperation
    {
        get { lock (_Gate) return _Current?.Operation; }
    }

    public static long Revision
    {
        get { lock (_Gate) return _Revision; }
    }

    public static bool TryGetCurrentExclusiveOperationName(out string operation)
    {
        lock (_Gate)
        {
            operation = _Current?.Operation ?? string.Empty;
            return _Current != null;
        }
    }

    /// <summary>
    /// Takes the gate for ordinary work (every capability except maintenance).
    /// </summary>
    public static bool TryAcquire(string operation, out IDisposable? lease) =>
        TryAcquire(operation, DefaultCapability, out lease);

    /// <summary>
    /// Takes the gate when it is free. The lease is null when another operation holds it.
    /// </summary>
    public static bool TryAcquire(string operation, LaserOperationCapability capability, out IDisposable? lease)
    {
        lock (_Gate)
        {
            if (_Current != null)
            {
                lease = null;
                return false;
            }
            _Current = new Lease(operation, capability);
            _Revision++;
            lease = _Current;
            return true;
        }
    }

    /// <summary>
    /// True when the lease is the current one and holds every bit of the capability. The token is
    /// cancelled when the lease stops being current; it is <c>default</c> on failure.
    /// </summary>
    public static bool TryAuthorizeCurrentLease(IDisposable? lease, LaserOperationCapability capability,
        out CancellationToken token)
    {
        lock (_Gate)
        {
            if (lease is Lease held && ReferenceEquals(held, _Current) && (held.Capability & capability) == capability)
            {
                token = held.Token;
                return true;
            }
        }
        token = default;
        return false;
    }

    /// <summary>
    /// Runs the work under a lease and releases the lease (running its finish actions) when the
    /// work ends, also when it throws. Without a routed lease the gate is taken here; false means
    /// another operation holds it and the work never ran. A routed lease is one the caller took
    /// earlier and hands over: it is used for this operation, renamed and given the capability,
    /// provided it is still current; a routed lease that is no longer current is refused.
    /// </summary>
    public static async Task<bool> TryRunWithLeaseAsync(string operation, LaserOperationCapability capability,
        Func<IDisposable, Task> work, IDisposable? routedLease = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        Lease lease;
        if (routedLease != null)
        {
            lock (_Gate)
            {
                if (routedLease is not Lease routed || !ReferenceEquals(routed, _Current) || routed.Finishing)
                    return false;
                routed.Operation = operation;
                routed.Capability = capability;
                _Revision++;
                lease = routed;
            }
        }
        else
        {
            if (!TryAcquire(operation, capability, out var acquired))
                return false;
            lease = (Lease)acquired!;
        }
        try
        {
            await work(lease).ConfigureAwait(false);
        }
        finally
        {
            await FinishAsync(lease).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// <see cref="TryRunWithLeaseAsync"/> for ordinary work that does not need the lease itself.
    /// </summary>
    public static Task<bool> TryRunAsync(string operation, Func<Task> work, IDisposable? routedLease = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        return TryRunWithLeaseAsync(operation, DefaultCapability, _ => work(), routedLease);
    }

    /// <summary>
    /// Runs the lease's finish actions, in the order they were set, while it is still current, then
    /// releases it. A failing action does not stop the others or the release. A lease that is no
    /// longer current (or already finishing) is left alone.
    /// </summary>
    public static async Task FinishAsync(IDisposable? lease)
    {
        List<Func<Task>> actions;
        lock (_Gate)
        {
            if (lease is not Lease held || !ReferenceEquals(held, _Current) || held.Finishing)
                return;
            held.Finishing = true;
            actions = held.TakeFinishActions();
        }
        await RunFinishActionsAsync(actions).ConfigureAwait(false);
        Release((Lease)lease);
    }

    /// <summary>
    /// Registers work that must run before the lease is released; an action set again under the
    /// same key replaces the earlier one. Ignored when the lease is not current.
    /// </summary>
    public static void SetFinishAction(IDisposable? lease, string key, Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_Gate)
        {
            if (lease is Lease held && ReferenceEquals(held, _Current) && !held.Finishing)
                held.FinishActions[key ?? string.Empty] = action;
        }
    }

    /// <summary>
    /// Hands the current lease over to the next operation without freeing the gate in between, so
    /// nothing else can start. On success <paramref name="next"/> is a new lease with the same
    /// capability; the old one is no longer current (its token is cancelled, its finish actions
    /// are dropped and disposing it does nothing).
    /// </summary>
    public static bool TryTransfer(IDisposable? current, string operation, ref IDisposable? next)
    {
        Lease old;
        lock (_Gate)
        {
            if (current is not Lease held || !ReferenceEquals(held, _Current) || held.Finishing)
                return false;
            old = held;
            _Current = new Lease(operation, held.Capability);
            _Revision++;
            next = _Current;
        }
        old.Cancel();
        return true;
    }

    /// <summary>
    /// True when the gate is held and its lease holds the capability.
    /// </summary>
    internal static bool CurrentLeaseGrants(LaserOperationCapability capability)
    {
        lock (_Gate)
            return _Current != null && (_Current.Capability & capability) == capability;
    }

    private static void Release(Lease lease)
    {
        lock (_Gate)
        {
            if (!ReferenceEquals(lease, _Current))
                return;
            _Current = null;
            _Revision++;
        }
        lease.Cancel();
    }

    private static async Task RunFinishActionsAsync(List<Func<Task>> actions)
    {
        foreach (var action in actions)
        {
            try { await action().ConfigureAwait(false); }
            catch { }
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly CancellationTokenSource _Cancellation = new();

        public Lease(string operation, LaserOperationCapability capability)
        {
            Operation = operation;
            Capability = capability;
        }

        public string Operation { get; set; }
        public LaserOperationCapability Capability { get; set; }
        public bool Finishing { get; set; }
        public Dictionary<string, Func<Task>> FinishActions { get; } = new();
        public CancellationToken Token => _Cancellation.Token;

        public List<Func<Task>> TakeFinishActions()
        {
            var actions = FinishActions.Values.ToList();
            FinishActions.Clear();
            return actions;
        }

        public void Cancel()
        {
            try { _Cancellation.Cancel(); }
            catch (AggregateException) { }
        }

        /// <summary>
        /// Releases the gate at once, or after the pending finish actions have run.
        /// </summary>
        public void Dispose()
        {
            List<Func<Task>> actions;
            lock (_Gate)
            {
                if (!ReferenceEquals(this, _Current) || Finishing)
                    return;
                if (FinishActions.Count == 0)
                {
                    _Current = null;
                    _Revision++;
                    actions = null!;
                }
                else
                {
                    Finishing = true;
                    actions = TakeFinishActions();
                }
            }
            if (actions == null)
            {
                Cancel();
                return;
            }
            _ = FinishThenReleaseAsync(actions);
        }

        private async Task FinishThenReleaseAsync(List<Func<Task>> actions)
        {
            await RunFinishActionsAsync(actions).ConfigureAwait(false);
            Release(this);
        }
    }
}

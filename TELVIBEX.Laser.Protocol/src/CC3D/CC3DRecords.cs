namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>The complete semantic request for changing one CC3D output-port group.</summary>
internal sealed record CC3DOutputWriteRequest
{
    /// <summary>Gets the exact opaque CC3D device path selected at startup.</summary>
    public string DevicePath
    {
        get;
        init;
    }

    /// <summary>The lease capability the write runs under; digital output unless a caller says otherwise.</summary>
    public TELVIBEX.Common.LaserOperationCapability Capability { get; init; } = TELVIBEX.Common.LaserOperationCapability.DigitalOutput;

    /// <summary>Gets the CY62xx output-port bits selected by this request.</summary>
    public ushort Mask
    {
        get;
        init;
    }

    /// <summary>Gets whether masked bits should be driven high.</summary>
    public bool High
    {
        get;
        init;
    }

    /// <summary>Gets the new value for only the masked bits.</summary>
    public ushort? MaskedValue
    {
        get;
        init;
    }

    /// <summary>Gets whether the exact written complete value must be confirmed.</summary>
    public bool WholePort
    {
        get;
        init;
    }

    /// <summary>Gets the complete verified output value to be written.</summary>
    public ushort WholeValue
    {
        get;
        init;
    }

    /// <summary>Gets whether the same value is pulsed briefly after it is set.</summary>
    public bool Pulse
    {
        get;
        init;
    }

    /// <summary>Gets the compatibility output-reset request shape.</summary>
    public bool ClearToZero
    {
        get;
        init;
    }

    /// <summary>Gets the clamped pulse duration in milliseconds.</summary>
    public int PulseWidthMilliseconds
    {
        get;
        init;
    }

    /// <summary>Gets the opening connection confirmation used before hardware activity.</summary>
    public Func<bool>? ConnectionCurrent
    {
        get;
        init;
    }

    /// <summary>Gets the independent SP20 input confirmation checked before output activity.</summary>
    public Func<ushort, bool>? InputSafetyCheck
    {
        get;
        init;
    }
}

/// <summary>Confirmed result returned when a CC3D output write is accepted.</summary>
/// <param name="ChangedMask">The output-port bits changed by the request.</param>
/// <param name="RequestedValue">The requested output value before any pulse finish value.</param>
/// <param name="FinalCommandedValue">The value the function leaves commanded after completion.</param>
/// <param name="PulseReturned">Whether a pulse returned to the masked low state before this reported success.</param>
internal sealed record CC3DOutputWriteReceipt(
    ushort ChangedMask,
    ushort RequestedValue,
    ushort FinalCommandedValue,
    bool PulseReturned);

/// <summary>
/// Carries one SP20-confirmed CC3D connection across a single explicit recovery boundary.
/// </summary>
internal sealed class CC3DStartRecovery
{
    /// <summary>
    /// Scopes are keyed by the lease object's identity and vanish with it, so the table never keeps
    /// a lease alive and two leases never share device state.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.IDisposable, Scope> Allowances = new();

    /// <summary>
    /// A null lease yields null rather than a recovery. Paths compare case-insensitively, so "A"
    /// and "a" share one instance. Once frozen, only paths named at freeze time resolve; any other
    /// throws.
    /// </summary>
    internal static CC3DStartRecovery? ForLease(System.IDisposable? lease, string path)
    {
        if (lease == null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new System.InvalidOperationException("The original CC3D device is missing.");
        }

        var scope = Allowances.GetValue(lease, _ => new Scope());
        lock (scope.Gate)
        {
            // Checked before Frozen so frozen members still resolve.
            if (scope.Devices.TryGetValue(path, out var recovery))
            {
                return recovery;
            }

            if (scope.Frozen)
            {
                throw new System.InvalidOperationException("The CC3D target was not part of this operation.");
            }

            recovery = new CC3DStartRecovery();
            scope.Devices.Add(path, recovery);
            return recovery;
        }
    }

    /// <summary>
    /// Fixes the device group for the lease. Paths must be non-blank and distinct ignoring case,
    /// each with a service. If ForLease already registered devices, the set must name exactly those
    /// paths; an empty scope accepts any group.
    /// </summary>
    internal static void FreezeDevices(System.IDisposable lease, System.Collections.Generic.IEnumerable<(string Path, object Service, long Generation)> devices)
    {
        System.ArgumentNullException.ThrowIfNull(lease);
        var scope = Allowances.GetValue(lease, _ => new Scope());
        lock (scope.Gate)
        {
            var required = new System.Collections.Generic.Dictionary<string, (object Service, long Generation)>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var device in devices)
            {
                if (string.IsNullOrWhiteSpace(device.Path) ||
                    device.Service == null ||
                    !required.TryAdd(device.Path, (device.Service, device.Generation)))
                {
                    throw new System.InvalidOperationException("The frozen CC3D group identity is invalid.");
                }
            }

            if (scope.Devices.Count != 0 &&
                (scope.Devices.Count != required.Count || !scope.Devices.Keys.All(required.ContainsKey)))
            {
                throw new System.InvalidOperationException("The CC3D target group changed during this operation.");
            }

            foreach (var device in required)
            {
                if (!scope.Devices.TryGetValue(device.Key, out var recovery))
                {
                    scope.Devices.Add(device.Key, recovery = new CC3DStartRecovery());
                }

                // Throws if an earlier recovery for this path was bound to another service or
                // generation. Frozen is set only after every bind succeeds.
                recovery.BindConnection(device.Value.Service, device.Value.Generation);
            }

            scope.Frozen = true;
        }
    }

    /// <summary>
    /// Allowed only before freezing and only for the recovery currently registered. A given
    /// previous can be continued once; a second call with the same previous finds the replacement
    /// and throws.
    /// </summary>
    internal static CC3DStartRecovery ContinueAfterVerifiedReconnect(
        System.IDisposable lease,
        string path,
        CC3DStartRecovery previous,
        TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService service,
        long generation)
    {
        if (!TELVIBEX.Common.LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, TELVIBEX.Common.LaserOperationCapability.Mark, out _))
        {
            throw new System.UnauthorizedAccessException("Confirmed CC3D reconnect requires the current marking lease.");
        }

        if (previous == null ||
            service == null ||
            string.IsNullOrWhiteSpace(path))
        {
            throw new System.InvalidOperationException("The confirmed CC3D connection is no longer current.");
        }

        // Checked outside the scope lock; the continuation re-reads the epoch below before it is
        // published.
        var currentGeneration = service.CaptureConnectionEpoch();
        if (currentGeneration.Generation != generation ||
            !currentGeneration.Valid ||
            !string.Equals(service.OpenedDevicePath, path, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException("The confirmed CC3D connection is no longer current.");
        }

        // TryGetValue, not GetValue, so a reconnect never creates a scope.
        if (!Allowances.TryGetValue(lease, out var activeScope))
        {
            throw new System.InvalidOperationException("The original CC3D operation is missing.");
        }

        lock (activeScope.Gate)
        {
            if (activeScope.Frozen ||
                !activeScope.Devices.TryGetValue(path, out var current) ||
                !ReferenceEquals(current, previous))
            {
                throw new System.InvalidOperationException("The CC3D operation changed before reconnect was continued.");
            }

            var continuation = new CC3DStartRecovery();
            continuation.BindConnection(service, generation);
            continuation.EnsureConnectionCurrent();
            // Carry over the one-shot flags so a boundary or attempt already used stays used after
            // reconnect.
            continuation._boundaryChecked = System.Threading.Volatile.Read(ref previous._boundaryChecked);
            continuation._attempted = System.Threading.Volatile.Read(ref previous._attempted);
            activeScope.Devices[path] = continuation;
            return continuation;
        }
    }

    private sealed class Scope
    {
        internal readonly object Gate = new();
        internal readonly System.Collections.Generic.Dictionary<string, CC3DStartRecovery> Devices = new(System.StringComparer.OrdinalIgnoreCase);
        internal bool Frozen;
    }

    private readonly object _identityGate = new();
    private object? _service;
    private long _generation;
    private int _boundaryChecked;
    private int _attempted;

    /// <summary>
    /// First bind wins. Rebinding the same service reference and generation is a no-op; any other
    /// pair throws.
    /// </summary>
    internal void BindConnection(object service, long generation)
    {
        lock (_identityGate)
        {
            if (_service == null)
            {
                _service = service;
                _generation = generation;
            }
            else if (!ReferenceEquals(_service, service) || _generation != generation)
            {
                throw new System.InvalidOperationException("板卡连接已改变，本次操作已取消。");
            }
        }
    }

    internal void EnsureConnectionCurrent()
    {
        lock (_identityGate)
        {
            // Only an SOLROVIA service is re-read; its epoch must still be valid and carry the bound
            // generation.
            if (_service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService controller)
            {
                var current = controller.CaptureConnectionEpoch();
                if (current.Generation != _generation || !current.Valid)
                {
                    throw new CC3DReconnectRequiredException("板卡连接已改变，本次操作已取消。");
                }
            }
        }
    }

    /// <summary>
    /// True for exactly one caller per instance; later calls return false, including on a
    /// continuation that copied a used flag.
    /// </summary>
    internal bool TryEnterBoundary() =>
        System.Threading.Interlocked.CompareExchange(ref _boundaryChecked, 1, 0) == 0;

    internal bool TryBegin() =>
        System.Threading.Interlocked.CompareExchange(ref _attempted, 1, 0) == 0;
}

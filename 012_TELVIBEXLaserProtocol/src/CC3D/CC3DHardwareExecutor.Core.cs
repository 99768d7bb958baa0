using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>EP6 wait for one standard reply.</summary>
    private const int ExchangeTimeoutMilliseconds = 2000;

    /// <summary>Guards the active-run fields (transport, stop owner, list session, flags).</summary>
    private readonly object _activeGate = new();

    /// <summary>One run (execution, origin return, test, I/O) at a time.</summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>Serializes the shutdown writes of a stop with the run's own cleanup.</summary>
    private readonly SemaphoreSlim _shutdownGate = new(1, 1);

    /// <summary>The attached board's transport, or the stand-in board when none is attached.</summary>
    internal CC3DHardwareExecutor()
        : this(() => CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(usePolling: true, useOnePipe: true)))
    {
    }

    internal CC3DHardwareExecutor(
        Func<ICC3DUsbTransport> transportFactory,
        Func<CC3DExecutionRequest, CC3DMarkingAudit?>? auditFactory = null)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _auditFactory = auditFactory;
    }

    /// <summary>
    /// Stops the active run: its owner is cancelled and, once its transport is open, the list is
    /// stopped and the dark gates are written. A run that has not opened its transport yet is
    /// only cancelled; the request is kept for it.
    /// </summary>
    internal async Task StopAsync()
    {
        ICC3DUsbTransport? transport;
        CancellationTokenSource? stop;
        lock (_activeGate)
        {
            transport = _activeTransport;
            stop = _activeStop;
            if (transport is null) _pendingStopOwner = stop;
        }
        if (stop is null) return;
        if (transport is null)
        {
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
            return;
        }
        await ShutdownActiveAsync(transport, stop).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the executor disposed and cancels a run still in progress; that run shuts its own
    /// transport down and releases its gates.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? stop;
        lock (_activeGate)
        {
            if (_disposed) return;
            _disposed = true;
            stop = _activeStop;
        }
        try { stop?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static CC3DPayloadWriter W() => new();

    private static byte[] Frame(CC3DOpcode opcode, CC3DPayloadWriter payload) =>
        CC3DFrameCodec.EncodeRequest(opcode, payload.ToArray());

    /// <summary>Writes one EP2 transfer and returns the number of frames it holds.</summary>
    private static async Task<int> WriteAsync(ICC3DUsbTransport transport, byte[] frames, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(frames);
        await transport.WriteEp2Async(frames, token).ConfigureAwait(false);
        int count = 0;
        // Frames are back to back; the length byte is rounded up to an even size.
        for (int offset = 0; offset + 1 < frames.Length; count++)
        {
            int length = frames[offset + 1] + (frames[offset + 1] & 1);
            if (length < 2) break;
            offset += length;
        }
        return Math.Max(1, count);
    }

    /// <summary>Sends one request and returns its EP6 reply, trimmed to the bytes received.</summary>
    internal static async Task<byte[]> ExchangeAsync(ICC3DUsbTransport transport, byte[] request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(transport);
        var response = new byte[64];
        int read = transport is ICC3DPrequeuedUsbTransport exchange
            ? await exchange.ExchangeEp2Ep6Async(request, response, ExchangeTimeoutMilliseconds, token).ConfigureAwait(false)
            : await transport.TransactEp6FirstAsync(request, response, 0, response.Length, ExchangeTimeoutMilliseconds, token).ConfigureAwait(false);
        if (read <= 0)
            throw new TimeoutException($"No CC3D response for 0x{request[0]:X2}.");
        if (read > response.Length)
            throw new CC3DProtocolException("CC3D returned an invalid response count.");
        Array.Resize(ref response, read);
        return response;
    }

    /// <summary>Throws unless the lease is still the current one for this capability.</summary>
    internal static void EnsureCurrentOperationLease(IDisposable lease, LaserOperationCapability capability, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out var current) ||
            current.IsCancellationRequested)
            throw new UnauthorizedAccessException("The CC3D operation lease is no longer current.");
    }

    private void ThrowIfStopped(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        token.ThrowIfCancellationRequested();
    }

    /// <summary>A recovery continues only while its run's stop owner is not cancelled.</summary>
    private void EnsureRecoveryNotStopped(CancellationTokenSource stop, CancellationToken token)
    {
        ThrowIfStopped(token);
        if (stop.IsCancellationRequested)
            throw new OperationCanceledException("The CC3D run was stopped.", stop.Token);
    }
}

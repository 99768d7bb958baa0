/*
 * Implements IRotaryAxisTransport over ILaserHardwareService. A provider delegate resolves the
 * service again on each access, so a service that is replaced or removed later is picked up. Each
 * operation reads Service into a local once, treats a null service as failure (false or no action)
 * and writes diagnostics to the rotary desktop log. EnsureReady makes at most two readiness
 * attempts. InvalidateReady only logs, leaving the readiness state with the service.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

internal sealed class RotaryAxisServiceTransport : IRotaryAxisTransport
{
    /// <summary>
    /// Called on every Service access; it may return null when no hardware service is present.
    /// </summary>
    private readonly Func<ILaserHardwareService?> _serviceProvider;

    /// <summary>
    /// A fixed service is wrapped in a lambda, so both constructors share one lookup path.
    /// </summary>
    public RotaryAxisServiceTransport(ILaserHardwareService svc) : this(() => svc) { }

    public RotaryAxisServiceTransport(Func<ILaserHardwareService?> serviceProvider)
    {
        // A null provider becomes one that always yields null, so operations fail with false
        // instead of throwing.
        _serviceProvider = serviceProvider ?? (() => null);
    }

    /// <summary>
    /// Each access calls the provider again, so methods copy it into a local to use the same
    /// instance for both the call and its log line.
    /// </summary>
    private ILaserHardwareService? Service => _serviceProvider();

    private static void Log(string message) => RotaryAxisDesktopLog.Log(message);

    /// <summary>
    /// Rotary actions are allowed only when the shared hardware service reports
    /// that it is ready for marking.
    /// </summary>
    public bool IsConnected => LaserHardwareServiceFactory.IsServiceReadyForMarking(Service);

    /// <summary>
    /// Force-refresh the rotary authentication path, retrying once if the first
    /// attempt fails.
    /// </summary>
    public bool EnsureReady()
    {
        var service = Service;
        if (service is null)
        {
            Log("[RotaryTransport] EnsureReady failed: service is null.");
            return false;
        }

        // Each attempt passes the same 3000 argument; the second attempt runs only when the first
        // returns false.
        var refreshed = service.EnsureRotaryReady(3000);
        if (!refreshed)
        {
            // One more attempt; a just-reconnected board can miss the first
            // challenge-response until its transport settles.
            refreshed = service.EnsureRotaryReady(3000);
        }

        // Logs the final result after at most two attempts, together with the service's
        // authentication and liveness flags.
        Log($"[RotaryTransport] EnsureReady -> {refreshed} (authenticated={service.IsAuthenticated}, alive={service.IsDeviceAlive})");
        return refreshed;
    }

    public bool SetSpeed(uint halfPeriod)
    {
        var svc = Service;
        // A null service gives false, which is logged with serviceNull=true.
        var ok = svc?.RotarySetSpeed(halfPeriod) ?? false;
        if (!ok)
        {
            Log($"[RotaryTransport] SetSpeed failed: hp={halfPeriod}, serviceNull={svc is null}");
        }

        return ok;
    }

    public bool Move(bool dir, uint pulses)
    {
        var svc = Service;
        var ok = svc?.RotaryMove(dir, pulses) ?? false;
        // Unlike the other operations, every move is logged, whether it succeeds or fails.
        Log($"[RotaryTransport] Move: dir={dir}, pulses={pulses}, ok={ok}, authenticated={svc?.IsAuthenticated}, alive={svc?.IsDeviceAlive}");
        return ok;
    }

    public bool ReadStatus(out bool busy, out uint remainingPulses)
    {
        // The outputs are set before the call, so a null service leaves busy false and
        // remainingPulses 0.
        busy = false;
        remainingPulses = 0;
        var svc = Service;
        var ok = svc?.RotaryReadStatus(out busy, out remainingPulses) ?? false;
        if (!ok)
        {
            Log($"[RotaryTransport] ReadStatus failed: serviceNull={svc is null}, authenticated={svc?.IsAuthenticated}, alive={svc?.IsDeviceAlive}");
        }
        return ok;
    }

    public bool ReadInput(int bit)
    {
        // Not logged: a null service returns false, which cannot be told apart from an input that
        // reads false.
        return Service?.ReadDigitalInput(bit) ?? false;
    }

    public void Abort()
    {
        Log("[RotaryTransport] Abort requested.");
        // With no service, the abort request is logged but nothing is sent.
        Service?.RotaryAbort();
    }

    public void InvalidateReady()
    {
        // Only logs; a later EnsureReady call still refreshes readiness through the service.
        Log("[RotaryTransport] InvalidateReady (no-op: auth ledger lives in V3LaserHardwareService).");
    }
}

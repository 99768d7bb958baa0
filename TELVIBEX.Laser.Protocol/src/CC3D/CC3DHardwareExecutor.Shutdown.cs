/*
 * Shuts down the transport that a given cancellation owner opened and sends it to a dark state. It
 * cancels the owner, then serializes shutdowns on a semaphore and snapshots the active state under
 * a lock. It acts only if the target is still the active, open and control-allowed transport. It
 * then stops the list session or sends an abort, stops concurrent rotary motion if flagged, and
 * writes the dark gates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    private async Task ShutdownActiveAsync(ICC3DUsbTransport target, CancellationTokenSource owner)
    {
        OwnedSafetyFailures failures = (target as OwnedSafetyTransport)?.Failures;
        try
        {
            // An already disposed source throws here; that is ignored so shutdown still runs.
            owner.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            CC3DListSession session;
            bool concurrentRotary;
            uint? darkModeFlags;
            bool ownsPolygonConfiguration;
            // State is copied under the lock because the awaits below cannot run inside a lock.
            lock (_activeGate)
            {
                if (!ReferenceEquals(_activeTransport, target)
                    || !ReferenceEquals(_activeStop, owner)
                    || target == null
                    || !_activeControlAllowed
                    || !target.IsOpen)
                {
                    return;
                }

                session = _activeListSession;
                concurrentRotary = _activeConcurrentRotary;
                darkModeFlags = _activePreviewDarkModeFlags;
                ownsPolygonConfiguration = ReferenceEquals(_polygonConfigurationOwner, owner);
            }

            bool stopped = true;
            if (session != null)
            {
                try
                {
                    await session.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stopped = false;
                    failures?.RecordCleanup(ex);
                }

                // A stop counts only if the wire state afterwards is certain.
                stopped &= !session.HasUncertainWire;
            }
            else
            {
                stopped = await TryWriteSafetyFrameAsync(target, Frame(CC3DOpcode.Abort, W().I16(0))).ConfigureAwait(false);
            }

            if (concurrentRotary)
            {
                await StopConcurrentRotaryAsync(target).ConfigureAwait(false);
            }

            await WriteDarkGatesAsync(target, darkModeFlags, stopped, ownsPolygonConfiguration).ConfigureAwait(false);
        }
        finally
        {
            _shutdownGate.Release();
            // Recorded cleanup failures are thrown only after the gate is released.
            AggregateException error = failures?.CreateException();
            if (error != null)
            {
                throw error;
            }
        }
    }
}

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Laser.Protocol.V3;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Optional prequeued EP2/EP6 submission path without changing the V3 framing or acknowledgement stream.</summary>
internal interface ICC3DPrequeuedUsbTransport
{
    /// <summary>
    /// The caller supplies both buffers. The timeout and the cancellation token each bound this
    /// single exchange.
    /// </summary>
    Task<int> ExchangeEp2Ep6Async(
        byte[] request,
        byte[] response,
        int timeoutMilliseconds,
        CancellationToken cancellationToken = default);
}

using CyUSB;
using SOLROVIA.CC3DFirmwareBridge;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// CyUSB transport for the UFW2/SDU1 firmware update: EP2 bulk OUT for requests, EP6 bulk IN read
/// through two posted transfers, so a Boot reply that follows its predecessor closely (PREPARE
/// progress, DATA acknowledgements) already has a buffer waiting.
/// </summary>
internal sealed class CC3DFirmwareBridgeUsbTransport : ICC3DUsbTransport
{
    private const byte Ep2OutAddress = 0x02;
    private const byte Ep6InAddress = 0x86;
    private const uint WriteTimeoutMs = 5000;

    private readonly Action<string>? _trace;
    private readonly object _writeLock = new();
    private readonly object _readLock = new();
    private USBDeviceList? _list;
    private CyBulkEndPoint? _ep2, _ep6;
    private DoubleBufferedUsbReadSession? _reads;

    /// <param name="trace">Receives one line per failed transfer; null keeps nothing.</param>
    internal CC3DFirmwareBridgeUsbTransport(Action<string>? trace)
    {
        _trace = trace;
    }

    public bool IsOpen => _ep2 is not null && _reads is not null;

    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var device = SOLROVIADeviceEnumerator.FindDevice(devicePath, out _list);
            var ep2 = device?.EndPointOf(Ep2OutAddress) as CyBulkEndPoint;
            var ep6 = device?.EndPointOf(Ep6InAddress) as CyBulkEndPoint;
            if (ep2 is null || ep6 is null) return Task.FromResult(false);
            _ep2 = ep2;
            _ep6 = ep6;
            ResetPipes();
            return Task.FromResult(true);
        }
        catch (Exception error)
        {
            _trace?.Invoke("CC3D firmware channel open failed: " + error.Message);
            return Task.FromResult(false);
        }
    }

    public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        CC3DUsbRequestBoundary.Check(ct);
        lock (_writeLock)
        {
            var ep2 = _ep2 ?? throw new InvalidOperationException("The CC3D firmware channel is not open.");
            byte[] buffer = (byte[])data.Clone();
            int length = buffer.Length;
            ep2.TimeOut = WriteTimeoutMs;
            if (!ep2.XferData(ref buffer, ref length) || length != data.Length)
            {
                string error = $"CC3D EP2 write failed (written={length}/{data.Length}, usbd=0x{ep2.UsbdStatus:X8}).";
                _trace?.Invoke(error);
                throw new IOException(error);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Returns 0 when no reply arrived within the timeout.</summary>
    public Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeoutMilliseconds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count <= 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));
        ct.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            lock (_readLock)
            {
                var reads = _reads ?? throw new InvalidOperationException("The CC3D firmware channel is not open.");
                if (!reads.ReadPacket(count, timeoutMilliseconds, out byte[] response))
                {
                    _trace?.Invoke("CC3D EP6 read: " + reads.LastFailure);
                    return 0;
                }
                int n = Math.Min(count, response.Length);
                Buffer.BlockCopy(response, 0, buffer, offset, n);
                return n;
            }
        }, ct);
    }

    /// <summary>
    /// Both pipes are aborted and reset, and the posted reads start over, so no reply from before
    /// the reset can be handed out after it.
    /// </summary>
    public void ResetPipes()
    {
        try { _ep2?.Abort(); } catch { }
        try { _ep6?.Abort(); } catch { }
        lock (_writeLock)
        lock (_readLock)
        {
            _reads?.Dispose();
            _reads = null;
            try { _ep2?.Reset(); } catch { }
            try { _ep6?.Reset(); } catch { }
            if (_ep6 is not null)
                _reads = new DoubleBufferedUsbReadSession(new CyUsbReadTransfer(_ep6), new CyUsbReadTransfer(_ep6));
        }
    }

    public void Dispose()
    {
        lock (_readLock)
        {
            _reads?.Dispose();
            _reads = null;
        }
        try { _list?.Dispose(); } catch { }
        _list = null;
        _ep2 = _ep6 = null;
    }
}

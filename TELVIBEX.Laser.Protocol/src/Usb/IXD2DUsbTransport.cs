namespace TELVIBEX.Laser.Protocol.Usb;

/// <summary>
/// EP2 and EP6 are written, and EP4 and EP8 are read. EP4 frames arrive through Ep4FrameReceived
/// only while the listener is running.
/// </summary>
public interface IXD2DUsbTransport : IDisposable
{
    bool IsOpen { get; }

    Task<bool> OpenAsync(string devicePath, CancellationToken ct = default);
    Task WriteEp2Async(byte[] data, CancellationToken ct = default);
    Task SubmitEp2Async(byte[] data, CancellationToken ct = default);
    void DrainEp2();
    Task WriteEp6Async(byte[] data, CancellationToken ct = default);
    Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default);
    Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default);
    /// <summary>
    /// Writes on EP6, then reads the reply from EP8 into readBuffer starting at readOffset, taking
    /// at most readCount bytes.
    /// </summary>
    Task<int> WriteEp6ReadEp8Async(byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default);

    event Action<byte[]>? Ep4FrameReceived;

    void StartEp4Listener();
    void StopEp4Listener();
    void ResetEp2OutPipe();

    /// <summary>EP2 USB drained + EP4 event listener restarted, preserving the open native device handle.</summary>
    bool ColdReArm();

    /// <summary>Discard stale EP4 descriptors and restart the event listener without touching the native device handle or vendor lanes.</summary>
    void ResetEp4InPipe();

    /// <summary>Direct vendor read that bypasses the serialized read lane (e.g. FPGA appId poll during
    /// EP2 starvation). Returns false when no device is open or the control transfer failed.</summary>
    bool TryVendorReadUInt16(byte bRequest, out ushort value);
}

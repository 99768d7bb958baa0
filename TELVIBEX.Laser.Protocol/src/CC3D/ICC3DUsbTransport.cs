namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>CC3D board USB pipes: requests go out on EP2, replies come back on EP6.</summary>
internal interface ICC3DUsbTransport : IDisposable
{
    bool IsOpen { get; }

    Task<bool> OpenAsync(string devicePath, CancellationToken ct = default);

    Task WriteEp2Async(byte[] data, CancellationToken ct = default);

    /// <summary>Returns the byte count received into the buffer at the given offset.</summary>
    Task<int> ReadEp6Async(
        byte[] buffer,
        int offset,
        int count,
        int timeoutMilliseconds,
        CancellationToken ct = default);

    /// <summary>
    /// The EP6 read is queued before the request goes out on EP2, so a fast reply cannot be
    /// missed. Transports with their own transaction path override this.
    /// </summary>
    async Task<int> TransactEp6FirstAsync(
        byte[] request,
        byte[] responseBuffer,
        int offset,
        int count,
        int timeoutMilliseconds,
        CancellationToken ct = default)
    {
        Task<int> read = ReadEp6Async(responseBuffer, offset, count, timeoutMilliseconds, ct);
        await WriteEp2Async(request, ct).ConfigureAwait(false);
        return await read.ConfigureAwait(false);
    }

    void ResetPipes();
}

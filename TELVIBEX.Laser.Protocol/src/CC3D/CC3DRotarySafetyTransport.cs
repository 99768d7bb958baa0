namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The marking transport of a rotary segment: the tiled safety transport with the axis's confirmed
/// position as its motion guard. Before every frame that fires or runs, the safety check, the
/// live inputs and the axis (stopped, still at the confirmed pulses) are checked again.
/// </summary>
internal sealed class CC3DRotarySafetyTransport : ICC3DUsbTransport, ICC3DPrequeuedUsbTransport
{
    private readonly CC3DTiledSafetyTransport _inner;

    internal CC3DRotarySafetyTransport(
        ICC3DUsbTransport inner,
        int axisIndex,
        int confirmedPulses,
        Func<bool> safetyCheck,
        Func<ushort, bool> inputSafetyCheck)
    {
        if ((uint)axisIndex > 3) throw new ArgumentOutOfRangeException(nameof(axisIndex));
        _inner = new CC3DTiledSafetyTransport(inner, safetyCheck, inputSafetyCheck,
            motionGuard: new CC3DTiledMotionGuard(new CC3DXYPosition(confirmedPulses, confirmedPulses), false, false, 0, 0)
            {
                AxisIndex = axisIndex,
            });
    }

    public bool IsOpen => _inner.IsOpen;

    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default) => _inner.OpenAsync(devicePath, ct);

    public Task WriteEp2Async(byte[] data, CancellationToken ct = default) => _inner.WriteEp2Async(data, ct);

    public Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeoutMilliseconds, CancellationToken ct = default) =>
        _inner.ReadEp6Async(buffer, offset, count, timeoutMilliseconds, ct);

    public Task<int> ExchangeEp2Ep6Async(byte[] request, byte[] response, int timeoutMilliseconds, CancellationToken cancellationToken = default) =>
        _inner.ExchangeEp2Ep6Async(request, response, timeoutMilliseconds, cancellationToken);

    public void ResetPipes() => _inner.ResetPipes();

    public void Dispose() => _inner.Dispose();
}

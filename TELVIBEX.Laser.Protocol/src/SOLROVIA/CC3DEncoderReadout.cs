using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Laser.Protocol.SOLROVIA;

/// <summary>
/// An open reader of one encoder input of a CC3D board: each read hands on the sample a run took
/// since the last read, if any, and otherwise queries the board over the service's connection.
/// </summary>
internal sealed class CC3DEncoderReadout : IDisposable
{
    private readonly SOLROVIALaserHardwareService _service;
    private RotaryEncoderReadout? _observed;
    private int _disposed;

    internal CC3DEncoderReadout(SOLROVIALaserHardwareService service, RotaryEncoderInput input)
    {
        _service = service;
        Input = input;
    }

    internal RotaryEncoderInput Input { get; }

    internal void Publish(RotaryEncoderReadout sample) => Volatile.Write(ref _observed, sample);

    public Task<RotaryEncoderReadout> ReadAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var observed = Interlocked.Exchange(ref _observed, null);
        return observed is not null ? Task.FromResult(observed) : _service.ReadEncoderAsync(Input, ct);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _service.ReleaseEncoderReadout(this);
    }
}

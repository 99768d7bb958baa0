/*
 * Reads rotary encoder counts from the controller and hands each one to a callback.
 * CC3DEncoderReadProtocol builds the request for an input and decodes the response.
 * CC3DEncoderObserver decides when to sample, sends requests through a query delegate supplied by
 * the caller, and publishes each decoded readout. The caller's delegates decide which inputs are
 * read and whether results are still wanted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal static class CC3DEncoderReadProtocol
{
    /// <summary>
    /// X, Y and Z share one request whose response carries all three counts; Auxiliary has its own
    /// request.
    /// </summary>
    internal static byte[] Query(RotaryEncoderInput input) => input switch
    {
        RotaryEncoderInput.X or RotaryEncoderInput.Y or RotaryEncoderInput.Z =>
            CC3DFrameCodec.EncodeRequest(0xC8, [0, 0]),
        RotaryEncoderInput.Auxiliary => CC3DFrameCodec.EncodeRequest(0xC9, [3]),
        _ => throw new ArgumentOutOfRangeException(nameof(input))
    };
    internal static RotaryEncoderReadout Decode(RotaryEncoderInput input, byte[] response,
        DateTimeOffset sampledAt)
    {
        var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)Query(input)[0], response,
            response.Length);
        // Expects 12 payload bytes (three 4-byte counts), or 2 for Auxiliary, inside a frame
        // exactly 2 bytes longer; any other size throws.
        int length = input == RotaryEncoderInput.Auxiliary ? 2 : 12;
        if (payload.Length != length || response.Length != length + 2)
            throw new CC3DProtocolException("Invalid CC3D encoder snapshot length.");
        if (input == RotaryEncoderInput.Auxiliary)
        {
            uint raw = CC3DBigEndian.ReadUInt16(payload.Span);
            return new(input, RotaryEncoderReadState.Unknown, raw, sampledAt)
            { RawCount = raw };
        }
        // The enum value picks the count, so value 2 reads bytes 4 to 7. A raw 0xFFFFFFFF becomes
        // -1 as the signed count, while RawCount keeps 4294967295.
        int offset = ((int)input - 1) * 4;
        uint count = CC3DBigEndian.ReadUInt32(payload.Span[offset..]);
        return new(input, RotaryEncoderReadState.Unknown, unchecked((int)count), sampledAt)
        { RawCount = count };
    }
}
/// <summary>
/// Samples the enabled CC3D encoder inputs at most once every 200 ms and publishes each
/// readout while the observer is still current.
/// </summary>
internal sealed class CC3DEncoderObserver
{
    readonly Func<RotaryEncoderInput[]> _inputs;
    readonly Func<bool> _isCurrent;
    readonly Action<RotaryEncoderReadout> _publish;
    readonly Action<Exception>? _failed;
    int _sampling;
    long _lastSampleTick = -1;

    internal CC3DEncoderObserver(Func<RotaryEncoderInput[]> inputs, Func<bool> isCurrent,
        Action<RotaryEncoderReadout> publish, Action<Exception>? failed = null)
    {
        _inputs = inputs;
        _isCurrent = isCurrent;
        _publish = publish;
        _failed = failed;
    }
    internal async Task ObserveAsync(Func<byte[], CancellationToken, Task<byte[]>> query,
        CancellationToken ct)
    {
        // Overlapping calls return at once instead of waiting. The finally block reopens the gate
        // even after a failure or cancellation.
        if (Interlocked.Exchange(ref _sampling, 1) != 0) return;
        try
        {
            await ObserveCoreAsync(query, ct).ConfigureAwait(false);
        }
        finally { Volatile.Write(ref _sampling, 0); }
    }
    async Task ObserveCoreAsync(Func<byte[], CancellationToken, Task<byte[]>> query,
        CancellationToken ct)
    {
        if (!_isCurrent()) return;
        long now = Environment.TickCount64;
        if (_lastSampleTick >= 0 && now - _lastSampleTick < 200) return;
        var inputs = _inputs();
        if (inputs.Length == 0) return;
        // Stamped before querying, so a failed sample still starts the 200 ms interval. A stale
        // observer or an empty input list leaves the stamp untouched.
        _lastSampleTick = now;
        try
        {
            byte[]? xyz = null, general = null;
            foreach (var input in inputs)
            {
                ct.ThrowIfCancellationRequested();
                if (!_isCurrent()) return;
                byte[] response;
                // Each response is fetched at most once per sample, so X, Y and Z reuse one reply.
                if (input == RotaryEncoderInput.Auxiliary)
                    response = general ??= await query(CC3DEncoderReadProtocol.Query(input), ct)
                        .ConfigureAwait(false);
                else response = xyz ??= await query(CC3DEncoderReadProtocol.Query(input), ct)
                        .ConfigureAwait(false);
                var readout = CC3DEncoderReadProtocol.Decode(input, response, DateTimeOffset.UtcNow);
                // Checked again after decoding, so a readout that finishes after the observer went
                // stale is dropped.
                if (_isCurrent()) _publish(readout);
            }
        }
        catch (Exception ex) { _failed?.Invoke(ex); throw; }
    }
}

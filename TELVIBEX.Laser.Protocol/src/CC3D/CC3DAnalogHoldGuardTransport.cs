/*
 * Checks every outgoing EP2 buffer against a fixed allow-list of frame shapes before passing it to
 * the wrapped CC3D transport. Opening, reading, pipe resets and disposal go straight to the inner
 * transport. Both writes and request/response exchanges call Validate first, so a rejected buffer
 * throws before any byte reaches the device.
 */
using System.Buffers.Binary;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Admits only the bounded analog-output frames used by the DA voltage-off test. No list,
/// marking, scanner-motion or digital laser command can pass through this decorator.
/// </summary>
internal sealed class CC3DAnalogHoldGuardTransport(ICC3DUsbTransport inner) : ICC3DUsbTransport, ICC3DPrequeuedUsbTransport
{
    private readonly ICC3DUsbTransport _inner = inner
        ?? throw new ArgumentNullException(nameof(inner));

    public bool IsOpen => _inner.IsOpen;

    public Task<bool> OpenAsync(string path, CancellationToken ct = default)
        => _inner.OpenAsync(path, ct);

    public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        Validate(data);
        return _inner.WriteEp2Async(data, ct);
    }

    public Task<int> ExchangeEp2Ep6Async(
        byte[] request,
        byte[] response,
        int timeoutMilliseconds,
        CancellationToken ct = default)
    {
        Validate(request);
        // Exchanges need an inner transport that supports prequeued exchanges; there is no
        // fallback to a separate write and read.
        return _inner is not ICC3DPrequeuedUsbTransport exchange
            ? throw new NotSupportedException("DA voltage testing requires prequeued CC3D exchanges.")
            : exchange.ExchangeEp2Ep6Async(request, response, timeoutMilliseconds, ct);
    }

    internal static void Validate(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // An empty buffer is rejected here, because otherwise the loop below would accept it with
        // zero frames.
        if (data.Length == 0) throw new IOException("DA voltage test requires complete frames.");
        for (var offset = 0; offset < data.Length;)
        {
            if (offset + 2 > data.Length) throw new IOException("Truncated DA voltage test frame.");
            var declared = data[offset + 1];
            // A frame takes an even number of bytes. For example, a declared length of 5 takes up
            // 6 bytes, so the next frame starts 6 bytes on, but only 5 bytes are checked.
            var atomic = declared + (declared & 1);
            // A declared length below 2 would leave the opcode and length bytes out of the frame,
            // and a length of 0 would stop the offset from moving.
            if (declared < 2 || offset + atomic > data.Length)
                throw new IOException("Truncated DA voltage test frame.");
            var frame = data.AsSpan(offset, declared);
            var clean = true;
            // A frame is clean when every byte after its two-byte header is zero.
            for (var i = 2; i < declared; i++) clean &= frame[i] == 0;
            // The && operators bind tighter than ||. So 0xB1 is accepted either bare or as 10
            // bytes holding 1000 and then 0. 0xAE is accepted bare, or as 6 bytes whose first word
            // is 2 or 3 and whose second word is at most 1023, or whose words are 1 and 0.
            var valid = frame[0] switch
            {
                0x61 or 0x84 or 0xE5 or 0xEB => declared == 4 && clean,
                0xB1 => declared == 2 || declared == 10
                    && BinaryPrimitives.ReadUInt32BigEndian(frame[2..]) == 1000u
                    && BinaryPrimitives.ReadUInt32BigEndian(frame[6..]) == 0u,
                0xAE => declared == 2
                    || declared == 6 && BinaryPrimitives.ReadUInt16BigEndian(frame[2..]) is 2 or 3
                        && BinaryPrimitives.ReadUInt16BigEndian(frame[4..]) <= 1023
                    || declared == 6
                        && BinaryPrimitives.ReadUInt16BigEndian(frame[2..]) == 1
                        && BinaryPrimitives.ReadUInt16BigEndian(frame[4..]) == 0,
                0x7D or 0x90 or 0x9D or 0x9F or 0xC6 => declared == 4 && clean,
                0x6B or 0x7C or 0x8D or 0x93 or 0xD7 or 0xE1 => declared == 2,
                _ => false
            };
            if (!valid)
                throw new IOException($"DA voltage test forbids frame {Convert.ToHexString(frame)}.");
            offset += atomic;
        }
    }

    public Task<int> ReadEp6Async(
        byte[] data,
        int offset,
        int count,
        int timeoutMilliseconds,
        CancellationToken ct = default)
        => _inner.ReadEp6Async(data, offset, count, timeoutMilliseconds, ct);

    public void ResetPipes() => _inner.ResetPipes();

    public void Dispose() => _inner.Dispose();
}

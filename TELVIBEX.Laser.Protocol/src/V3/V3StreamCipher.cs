namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Transforms one 12-byte frame in place with the native V3 core's session stream for the given
/// nonce. Outgoing frames and incoming status/ACK frames go through the same call.
/// </summary>
internal static class V3StreamCipher
{
    internal static unsafe void TransformFrame(ulong sessionHandle, ulong nonce, byte[] buffer, int offset)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || offset > buffer.Length - 12) throw new ArgumentOutOfRangeException(nameof(offset));
        fixed (byte* frame = &buffer[offset])
        {
            var result = V3Native.TransformFrame(sessionHandle, nonce, frame);
            if (result != V3Native.TransformResult.Ok)
                throw new InvalidOperationException($"V3 frame transform failed ({result}).");
        }
    }
}

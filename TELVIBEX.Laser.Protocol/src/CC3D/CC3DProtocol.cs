/*
 * Provides the byte-level parts of the CC3D control protocol: status records that test bits of raw
 * status words, a codec that builds and checks [opcode][length][payload] frames, a big-endian
 * payload writer and reader, and the exception that decoding errors throw. EncodeRequest frames
 * can be joined into one buffer with ConcatFrames. DecodeStandardResponse returns the payload
 * slice of a reply, and CC3DBigEndian reads fields from it, throwing CC3DProtocolException when
 * bytes run short.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

#nullable enable

namespace TELVIBEX.Laser.Protocol.CC3D;

internal readonly record struct CC3DDetailedStatus(
    CC3DSummaryStatus Status,
    byte FailingOpcode,
    CC3DErrorReason Reason)
{
    /// <summary>
    /// True when the CommandError flag is set in Status, whatever FailingOpcode and Reason hold.
    /// </summary>
    public bool HasCommandError => (Status & CC3DSummaryStatus.CommandError) != 0;
}

/// <summary>
/// Each property tests one low bit of RawStatus; e.g. 0x0003 reads as Busy and SegmentCompleted,
/// with Waiting and UnsupportedRecord false.
/// </summary>
internal readonly record struct CC3DWaitStatus(ushort RawStatus, uint ElapsedMicroseconds)
{
    public bool Busy => (RawStatus & 0x0001) != 0;
    public bool SegmentCompleted => (RawStatus & 0x0002) != 0;
    public bool Waiting => (RawStatus & 0x0004) != 0;
    public bool UnsupportedRecord => (RawStatus & 0x0008) != 0;
}

/// <summary>
/// Low-level CC3D control-frame codec.
///
/// Request format:
/// <code>
///     [opcode][length][payload...]
/// </code>
///
/// <para>
/// For replies to an opcode whose high bit is set, the first response byte is the
/// original request opcode rather than the high-bit reply code seen in batch responses.
/// Callers should pass the length-prefixed body returned by this codec to the existing
/// status/request decoder unchanged.
/// </para>
/// </summary>
internal static class CC3DFrameCodec
{
    public const int HeaderLength = 2;
    /// <summary>
    /// This is the largest payload whose header plus payload, 0xFD + 2 = 0xFF, still fits in the
    /// single length byte.
    /// </summary>
    public const int MaxPayloadLength = 0xFD;

    public static byte[] EncodeRequest(CC3DOpcode opcode, ReadOnlySpan<byte> payload)
        => EncodeRequest((byte)opcode, payload);

    public static byte[] EncodeRequest(byte opcode, ReadOnlySpan<byte> payload)
    {
        // Checked before the payload size, so a wire-unknown opcode throws NotSupportedException
        // even with a valid payload.
        if (IsWireUnknown(opcode))
            throw new NotSupportedException(
                $"The wire byte of the CC3D command {(CC3DOpcode)opcode} is not known, so no {(CC3DOpcode)opcode} frame is built.");
        if (payload.Length > MaxPayloadLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                payload.Length,
                $"CC3D payload must not exceed {MaxPayloadLength} bytes.");
        }

        var messageLength = HeaderLength + payload.Length;
        // Frames are padded to an even size with one zero byte that the length byte does not
        // count; e.g. a 3-byte payload gives length 5 in a 6-byte frame.
        var paddedLength = messageLength + (messageLength & 1);
        var frame = new byte[paddedLength];

        frame[0] = opcode;
        // Cannot overflow, because the payload limit caps messageLength at 255.
        frame[1] = checked((byte)messageLength);
        payload.CopyTo(frame.AsSpan(HeaderLength));

        return frame;
    }

    /// <summary>True for the opcodes the executor names whose wire byte no file shows.</summary>
    internal static bool IsWireUnknown(byte opcode) => (CC3DOpcode)opcode is
        CC3DOpcode.ClearSpecificDoFlag or CC3DOpcode.SetSpecificDoFlag or CC3DOpcode.StoreZeroDo or
        CC3DOpcode.UploadMp or CC3DOpcode.SafetyControl or CC3DOpcode.IoStatus or CC3DOpcode.ListControl or
        CC3DOpcode.ListQueueClear or CC3DOpcode.GetListProcess or CC3DOpcode.GalvoCall or
        CC3DOpcode.ClearXyRecord or CC3DOpcode.Mm3dCallibGo or CC3DOpcode.GalvoHpenSet or
        CC3DOpcode.PositionStreamSet or CC3DOpcode.MotorPosition or CC3DOpcode.VectorStartSpeed or
        CC3DOpcode.VectorEndSpeed;

    /// <summary>
    /// Checks a reply in order: a received count of at least the header and within the buffer, a
    /// first byte equal to the expected opcode, and a declared length between 2 and the received
    /// count. It then returns the bytes after the header up to the declared length as a view over
    /// the response array, leaving out padding and trailing bytes.
    /// </summary>
    public static ReadOnlyMemory<byte> DecodeStandardResponse(
        CC3DOpcode expectedOpcode,
        byte[] response,
        int receivedLength)
    {
        if (response == null) throw new ArgumentNullException(nameof(response));
        if (receivedLength < HeaderLength || receivedLength > response.Length)
        {
            throw new CC3DProtocolException($"CC3D response is truncated ({receivedLength} byte(s)).");
        }
        if (response[0] != (byte)expectedOpcode)
        {
            throw new CC3DProtocolException(
                $"CC3D response opcode mismatch: expected 0x{(byte)expectedOpcode:X2}, " +
                $"received 0x{response[0]:X2}.");
        }

        var declaredLength = response[1];
        if (declaredLength < HeaderLength || declaredLength > receivedLength)
        {
            throw new CC3DProtocolException(
                $"CC3D response length is invalid: declared {declaredLength}, " +
                $"received {receivedLength}.");
        }

        return new ReadOnlyMemory<byte>(
            response,
            HeaderLength,
            declaredLength - HeaderLength);
    }

    /// <summary>
    /// Joins the frames in list order into one new array; null or empty entries add nothing, and
    /// the checked sum throws OverflowException if the total exceeds int range.
    /// </summary>
    public static byte[] ConcatFrames(IReadOnlyList<byte[]> frames)
    {
        if (frames == null) throw new ArgumentNullException(nameof(frames));

        var total = 0;
        for (var i = 0; i < frames.Count; i++)
            total = checked(total + (frames[i]?.Length ?? 0));

        var result = new byte[total];
        var offset = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];
            if (frame == null || frame.Length == 0) continue;
            Buffer.BlockCopy(frame, 0, result, offset, frame.Length);
            offset += frame.Length;
        }
        return result;
    }
}

/// <summary>
/// Tiny fluent builder for CC3D payload structs. CC3D uses big-endian integers.
/// </summary>
internal sealed class CC3DPayloadWriter
{
    private readonly List<byte> _bytes = new List<byte>();

    public int Length => _bytes.Count;

    public CC3DPayloadWriter U8(byte value)
    {
        _bytes.Add(value);
        return this;
    }

    /// <summary>
    /// Negative values are written as their two's-complement bits, e.g. -2 becomes FF FE.
    /// </summary>
    public CC3DPayloadWriter I16(short value) => U16(unchecked((ushort)value));

    /// <summary>
    /// Writes the most significant byte first, so 0x1234 becomes 12 34.
    /// </summary>
    public CC3DPayloadWriter U16(ushort value)
    {
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)value);
        return this;
    }

    public CC3DPayloadWriter I32(int value) => U32(unchecked((uint)value));

    /// <summary>
    /// Writes four bytes, most significant first; I32 passes in the same two's-complement bits.
    /// </summary>
    public CC3DPayloadWriter U32(uint value)
    {
        _bytes.Add((byte)(value >> 24));
        _bytes.Add((byte)(value >> 16));
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)value);
        return this;
    }

    public CC3DPayloadWriter Bytes(ReadOnlySpan<byte> bytes)
    {
        for (var i = 0; i < bytes.Length; i++) _bytes.Add(bytes[i]);
        return this;
    }

    /// <summary>
    /// Returns a new array, so the writer can keep appending afterwards without changing it.
    /// </summary>
    public byte[] ToArray() => _bytes.ToArray();

}

/// <summary>
/// Reads big-endian values from the start of a span; bytes beyond the needed count are ignored.
/// </summary>
internal static class CC3DBigEndian
{
    public static ushort ReadUInt16(ReadOnlySpan<byte> data)
    {
        Require(data, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(data);
    }

    public static short ReadInt16(ReadOnlySpan<byte> data)
    {
        Require(data, 2);
        return BinaryPrimitives.ReadInt16BigEndian(data);
    }

    public static uint ReadUInt32(ReadOnlySpan<byte> data)
    {
        Require(data, 4);
        return BinaryPrimitives.ReadUInt32BigEndian(data);
    }

    public static int ReadInt32(ReadOnlySpan<byte> data)
    {
        Require(data, 4);
        return BinaryPrimitives.ReadInt32BigEndian(data);
    }

    /// <summary>
    /// Runs before each read so that short input throws CC3DProtocolException rather than the
    /// ArgumentOutOfRangeException from BinaryPrimitives.
    /// </summary>
    private static void Require(ReadOnlySpan<byte> data, int required)
    {
        if (data.Length < required)
        {
            throw new CC3DProtocolException($"CC3D payload is truncated: need {required}, received {data.Length}.");
        }
    }
}

/// <summary>
/// Thrown by response decoding and big-endian reads when received bytes are too short or do not
/// match the expected frame.
/// </summary>
internal sealed class CC3DProtocolException : Exception
{
    public CC3DProtocolException(string message) : base(message)
    {
    }

    public CC3DProtocolException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/*
 * Holds its own copy of whole binary LIST frames and hands out slices of it in size-bounded
 * batches. The constructor walks the frames once, validating each one and counting records, so
 * later walks by FrameLength stay within the array. CopyBatch returns a new array, optionally with
 * two bytes zeroed in certain 6-byte frames.
 */
using System;
using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
///     Immutable sequence of complete binary LIST commands.
/// </summary>
internal sealed class CC3DListBinaryBlock
{
    internal CC3DListBinaryBlock(
        ReadOnlySpan<byte> bytes,
        ushort polygonDelayMicroseconds = 0)
    {
        // Accepts 2 to 65536 bytes. Frames with opcode 75 are refused because batch planning needs
        // an exact record cost for every frame.
        if (bytes.Length is < 2 or > 0x10000)
            throw new ArgumentOutOfRangeException(nameof(bytes));

        _bytes = bytes.ToArray();
        PolygonDelayMicroseconds = polygonDelayMicroseconds;
        var offset = 0;
        var records = 0;
        while (offset < _bytes.Length)
        {
            var length = FrameLength(_bytes.AsSpan(offset));
            CC3DListProtocol.ValidateRecordFrame(
                _bytes.AsSpan(offset, length), 1);
            if (_bytes[offset] == 75)
            {
                throw new InvalidDataException(
                    "Incremental output requires exact record costs.");
            }
            offset += length;
            records++;
        }

        RecordCount = records;
    }

    internal int RecordCount { get; }
    internal ushort PolygonDelayMicroseconds { get; }
    internal int ByteCount => _bytes.Length;
    internal ReadOnlySpan<byte> Bytes => _bytes;

    /// <summary>
    /// Byte 1 holds the frame length, rounded up to even for the pad byte, so 7 gives 8. Lengths
    /// below 2, or lengths that run past the end, throw.
    /// </summary>
    internal static int FrameLength(ReadOnlySpan<byte> remaining)
    {
        if (remaining.Length < 2 || remaining[1] < 2)
            throw new InvalidDataException("Incomplete binary LIST frame.");
        var length = remaining[1] + (remaining[1] & 1);
        if (length > remaining.Length)
            throw new InvalidDataException("Truncated binary LIST frame.");
        return length;
    }

    /// <summary>
    /// Takes whole frames from offset until maximumRecords or maximumBytes would be exceeded.
    /// Offset must be a frame boundary, and the first frame must fit, or it throws.
    /// </summary>
    internal byte[] CopyBatch(
        int offset,
        int maximumRecords,
        int maximumBytes,
        bool forceDark,
        out int count)
    {
        var end = offset;
        count = 0;
        while (end < _bytes.Length && count < maximumRecords)
        {
            var length = FrameLength(_bytes.AsSpan(end));
            if (end + length - offset > maximumBytes)
                break;
            end += length;
            count++;
        }

        if (count == 0)
            throw new InvalidDataException(
                "The next complete record exceeds the transfer budget.");

        var batch = _bytes.AsSpan(offset, end - offset).ToArray();
        // Only the copy is changed: in 6-byte frames with opcode 43 and word 1, or with opcode 42
        // and word 6, bytes 4 and 5 are set to zero.
        if (forceDark)
        {
            for (var index = 0;
                index < batch.Length;
                index += FrameLength(batch.AsSpan(index)))
            {
                if (batch[index + 1] != 6)
                    continue;
                var move = batch[index] == 43
                           && CC3DBigEndian.ReadUInt16(
                               batch.AsSpan(index + 2, 2)) == 1;
                var jump = batch[index] == 42
                           && CC3DBigEndian.ReadUInt16(
                               batch.AsSpan(index + 2, 2)) == 6;
                if (move || jump)
                {
                    batch[index + 4] = 0;
                    batch[index + 5] = 0;
                }
            }
        }

        return batch;
    }

    private readonly byte[] _bytes;
}

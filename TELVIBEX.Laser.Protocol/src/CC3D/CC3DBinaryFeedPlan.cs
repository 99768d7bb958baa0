/*
 * Estimates whether movement time already buffered on the device will outlast uploading the rest
 * of a job in batches of 10000 records. Movement comes from two big-endian fields of 16-byte
 * frames with opcode 60 or 62, summed per frame, per block range or per command. The coverage
 * walks charge each batch's upload at the per-record rate times 1.5 plus 200 ms against the
 * running coverage. They credit that batch's movement only after it has been paid for.
 * CoversProducingPrefix adds minimum thresholds before running the same block walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal static class CC3DBinaryFeedPlan
{
    /// <summary>
    /// Needs at least 4096 records already written, at least 20000 frames left, and a buffer of at
    /// least max(1000 ms, upload window, production window). For example, 0.05 ms upload and 0.1 ms
    /// production per record give windows of 950 and 2000 ms, so 2,000,000 µs must be buffered.
    /// </summary>
    internal static bool CoversProducingPrefix(
        IReadOnlyList<CC3DListBinaryBlock> blocks,
        int index,
        int offset,
        long writtenRecords,
        long bufferedMicroseconds,
        double uploadMillisecondsPerRecord,
        double productionMillisecondsPerRecord,
        bool dark)
    {
        if (writtenRecords < 4096
            || !double.IsFinite(uploadMillisecondsPerRecord)
            || uploadMillisecondsPerRecord <= 0
            || !double.IsFinite(productionMillisecondsPerRecord)
            || productionMillisecondsPerRecord <= 0)
        {
            return false;
        }

        // Counts frames, not record costs, starting from offset in the first block and from byte 0
        // of each later block.
        var unwritten = 0;
        for (var blockIndex = index; blockIndex < blocks.Count; blockIndex++)
        {
            var block = blocks[blockIndex];
            var start = blockIndex == index ? offset : 0;
            while (start < block.ByteCount)
            {
                start += CC3DListBinaryBlock.FrameLength(
                    block.Bytes[start..]);
                unwritten++;
            }
        }

        var uploadMilliseconds = 10000 * uploadMillisecondsPerRecord * 1.5
            + 200;
        var productionMilliseconds =
            10000 * productionMillisecondsPerRecord * 1.5 + 500;
        return unwritten >= 20000
            && bufferedMicroseconds / 1000.0 >= Math.Max(
                1000,
                Math.Max(uploadMilliseconds, productionMilliseconds))
            && CoversRemaining(
                blocks,
                index,
                offset,
                bufferedMicroseconds,
                uploadMillisecondsPerRecord,
                dark);
    }

    /// <summary>
    /// Only 16-byte frames with opcode 60 or 62 carry movement. The result is the smaller of the
    /// first field times 10 and the second field, so 50 and 400 give min(500, 400) = 400; a
    /// nonpositive field gives 0.
    /// </summary>
    internal static long MovementMicroseconds(ReadOnlySpan<byte> frame)
    {
        if (frame[0] != 60
            && frame[0] != 62
            || frame.Length != 16)
        {
            return 0;
        }

        var x = CC3DBigEndian.ReadInt32(frame[8..]);
        var y = CC3DBigEndian.ReadInt32(frame[12..]);
        if (x <= 0 || y <= 0)
            return 0;
        return Math.Min(x * 10L, y);
    }

    /// <summary>
    /// Sums every frame that starts before offset + length, so a frame crossing the end counts in
    /// full; the checked sum throws OverflowException if it passes long.
    /// </summary>
    internal static long MovementMicroseconds(
        CC3DListBinaryBlock block,
        int offset,
        int length)
    {
        var bounded = offset + length;
        long duration = 0;
        while (offset < bounded)
        {
            var frameLength = CC3DListBinaryBlock.FrameLength(
                block.Bytes[offset..]);
            duration = checked(
                duration + MovementMicroseconds(
                    block.Bytes.Slice(offset, frameLength)));
            offset += frameLength;
        }

        return duration;
    }

    /// <summary>
    /// Any command with no exact record cost makes the result false; an empty remainder gives true.
    /// </summary>
    internal static bool CoversRemaining(
        IReadOnlyList<CC3DListCommand> commands,
        int index,
        long bufferedMicroseconds,
        double worstMillisecondsPerRecord)
    {
        if (!double.IsFinite(worstMillisecondsPerRecord)
            || worstMillisecondsPerRecord <= 0)
            return false;
        var coverageMs = bufferedMicroseconds / 1000.0;
        double uploadMs = 0;
        var count = 0;
        long duration = 0;
        for (; index < commands.Count; index++)
        {
            var command = commands[index];
            if (!command.IsExactRecordCost)
                return false;
            duration = checked(duration + command.MovementMicroseconds);
            count += command.MaximumRecordCost;
            // For example, with 1000 ms buffered at 0.05 ms per record, the first full batch needs
            // 750 + 200 = 950 ms; only then does its movement extend coverage.
            if (count >= 10000 || index + 1 >= commands.Count)
            {
                uploadMs += count * worstMillisecondsPerRecord * 1.5;
                if (coverageMs < uploadMs + 200)
                    return false;
                coverageMs += duration / 1000.0;
                count = 0;
                duration = 0;
            }
        }

        return true;
    }

    internal static bool CoversRemaining(
        IReadOnlyList<CC3DListBinaryBlock> blocks,
        int index,
        int offset,
        long bufferedMicroseconds,
        double worstMillisecondsPerRecord,
        bool dark)
    {
        var coverageMs = bufferedMicroseconds / 1000.0;
        double uploadMs = 0;
        // With dark set, every batch starts already charged one extra record.
        var count = dark ? 1 : 0;
        long duration = 0;

        bool Commit()
        {
            uploadMs += count * worstMillisecondsPerRecord * 1.5;
            if (coverageMs < uploadMs + 200)
                return false;
            coverageMs += duration / 1000.0;
            count = dark ? 1 : 0;
            duration = 0;
            return true;
        }

        while (index < blocks.Count)
        {
            var block = blocks[index];
            while (offset < block.ByteCount)
            {
                var length = CC3DListBinaryBlock.FrameLength(
                    block.Bytes[offset..]);
                duration = duration + MovementMicroseconds(
                    block.Bytes.Slice(offset, length));
                offset += length;
                if (++count == 10000 && !Commit())
                    return false;
            }

            index++;
            offset = 0;
        }

        // A trailing partial batch is charged only if it holds at least one frame.
        return count == (dark ? 1 : 0) || Commit();
    }
}

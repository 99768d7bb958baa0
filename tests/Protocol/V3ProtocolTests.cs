/*
 * Checks V3Protocol point batches: compact mode writes one 12-byte frame per point, legacy mode
 * writes 36 bytes with EXT_A and EXT_B frames, and RewritePointSequences re-stamps the sequence
 * bytes in place, wrapping past 0xFF.
 */
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.V3;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class V3ProtocolTests
{
    [Fact]
    public void PointBatch_IsTwelveBytePointFramesWithRestampableSequence()
    {
        var proto = new V3Protocol();
        var points = new List<ILaserProtocol.V3Point>
        {
            ILaserProtocol.V3Point.Mark(0x1234, 0xABCD, 480, 200, seq: 7),
            ILaserProtocol.V3Point.Jump(0x8000, 0x8000, 4800, seq: 8),
        };

        byte[] bytes = proto.EncodeBatchPoints(points, pointOnlyMode: true);

        // Traced: byte 2 is 1 for Mark and 0 for Jump, byte 3 is the sequence, and the values are
        // little-endian, so 0x1234 is 34 12 and 4800 is C0 12.
        Assert.Equal(new byte[]
        {
            0x03, 0x10, 0x01, 0x07, 0x34, 0x12, 0xCD, 0xAB, 0xE0, 0x01, 0xC8, 0x00,
            0x03, 0x10, 0x00, 0x08, 0x00, 0x80, 0x00, 0x80, 0xC0, 0x12, 0x00, 0x00,
        }, bytes);

        // The compatibility layout adds EXT_A and EXT_B after every POINT.
        byte[] legacy = proto.EncodeBatchPoints(points, pointOnlyMode: false);
        Assert.Equal(2 * 36, legacy.Length);
        Assert.Equal(new byte[] { 0x10, 0x11, 0x12, 0x10 }, new[] { legacy[1], legacy[13], legacy[25], legacy[37] });
        Assert.Equal(bytes[..12], legacy[..12]);

        // Copies are re-stamped in place: the sequence byte counts on across batches.
        byte seq = 0xFF;
        V3Protocol.RewritePointSequences(bytes, 12, ref seq);
        Assert.Equal(0xFF, bytes[3]);
        Assert.Equal(0x00, bytes[15]);
        // 0xFF went to the first frame and 0x00 to the second, which leaves 0x01 as the next value
        // to use.
        Assert.Equal(0x01, seq);
    }
}

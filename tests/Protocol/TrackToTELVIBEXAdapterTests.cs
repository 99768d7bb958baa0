using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.Frames;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class TrackToTELVIBEXAdapterTests
{
    [Fact]
    public void DelayTrack_CompilesToDownstreamWaitFrames()
    {
        // 150 ms is split into waits of at most 60000 µs: 60000, 60000 and 30000.
        var tracks = new[] { new LaserTrack { IsDelayOnly = true, DelayMs = 150 } };

        byte[] bytes = TrackToTELVIBEXAdapter.Convert(tracks, new TELVIBEXSessionParams()).ToBytes();

        // Each wait: category SofDown, command Wait, slot A = EncodeWaitDelay(µs) = µs - 1 (big-endian).
        Assert.Equal(3 * 12, bytes.Length);
        Assert.Equal(0xEA5F, Encoders.EncodeWaitDelay(60000));
        Assert.Equal(new byte[] { 0x02, 0x42, 0xEA, 0x5F, 0, 0, 0, 0, 0, 0, 0, 0 }, bytes[..12]);
        Assert.Equal(bytes[..12], bytes[12..24]);
        Assert.Equal(new byte[] { 0x02, 0x42, 0x75, 0x2F, 0, 0, 0, 0, 0, 0, 0, 0 }, bytes[24..]);
    }
}

/*
 * Checks V3TrackConverter.ConvertStreaming against the buffered ConvertGroups. The streamed points
 * and boundary totals match the buffered result. Segmented rotary runs end each segment with its
 * move, and cancellation stops the producer before anything is queued.
 */
using System.Collections.Concurrent;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.V3;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class V3StreamingConvertTests
{
    /// <summary>
    /// Each group holds one L-shaped track of three points starting at x.
    /// </summary>
    private static TELVIBEXPenGroup Group(double x) => new()
    {
        PowerPercent = 50, SpeedMmPerS = 500, FrequencyHz = 20000,
        Tracks = [new LaserTrack { MarkSpeed = 500, Points = [new Pnt(x, 0, 0), new Pnt(x + 10, 0, 0), new Pnt(x + 10, 10, 0)] }],
    };

    private static List<V3StreamMsg> Stream(List<TELVIBEXPenGroup> groups, IReadOnlyList<SegmentedRotaryMarkSegment> segments = null)
    {
        // ConvertStreaming runs to completion on this thread before the channel is read, so every
        // message must fit within 256; GetConsumingEnumerable ends only because the producer
        // completes adding.
        var channel = new BlockingCollection<V3StreamMsg>(256);
        V3TrackConverter.ConvertStreaming(channel, groups, () => false, CancellationToken.None, _ => { },
            V3TrackConverter.ComputeDefaultSafetyMs, 2400, 0, 0, 0x4000, null, null, null,
            new V3StreamingProducerState(), null, null,
            sessionParams: V3TrackConverter.V3SessionParams.Default, fieldSizeMm: 110, segments: segments);
        return channel.GetConsumingEnumerable().ToList();
    }

    /// <summary>The stream carries the buffered conversion's points, a boundary per group, then End.</summary>
    [Fact]
    public void StreamHoldsTheBufferedPointsAndGroupBoundaries()
    {
        var groups = new List<TELVIBEXPenGroup> { Group(0), Group(20), Group(40) };
        var buffered = V3TrackConverter.ConvertGroups(groups, 110, V3TrackConverter.V3SessionParams.Default, out var ends);
        var messages = Stream(groups);
        var points = messages.Where(m => m.Type == V3StreamMsg.Kind.Points).SelectMany(m => m.Chunk).ToList();
        Assert.Equal(buffered, points);
        // The boundaries carry the same totals ConvertGroups reports in ends, widened to long.
        Assert.Equal(ends.Select(e => (long)e), messages.Where(m => m.Type == V3StreamMsg.Kind.Boundary).Select(m => m.Total));
        Assert.Equal(V3StreamMsg.Kind.End, messages[^1].Type);
    }

    /// <summary>Segmented rotary: each segment ends with its boundary carrying the move after it.</summary>
    [Fact]
    public void SegmentsEndWithTheirRotaryMoves()
    {
        var segments = new List<SegmentedRotaryMarkSegment>
        {
            new() { Groups = [Group(0)], MoveAfterDegrees = 30 },
            new() { MotionOnly = true, MoveAfterDegrees = 15 },
            new() { Groups = [Group(40)], MoveAfterDegrees = -45 },
        };
        // The motion-only segment still yields a boundary, so all three moves come out in order.
        var moves = Stream(null, segments).Where(m => m.Type == V3StreamMsg.Kind.SegmentBoundary).Select(m => m.MoveAfterDegrees);
        Assert.Equal([30.0, 15.0, -45.0], moves);
    }

    [Fact]
    public void CancelStopsTheProducerBeforeAnyPoint()
    {
        var channel = new BlockingCollection<V3StreamMsg>(16);
        // The cancel callback returns true from the start, so the producer throws before adding a
        // message.
        Assert.ThrowsAny<OperationCanceledException>(() => V3TrackConverter.ConvertStreaming(channel, [Group(0)], () => true,
            CancellationToken.None, _ => { }, _ => 1, 2400, 0, 0, 0x4000, null, null, null, new V3StreamingProducerState(), null, null, fieldSizeMm: 110));
        Assert.Equal(0, channel.Count);
    }
}

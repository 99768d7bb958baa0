using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Collects a whole conversion into one point list for the buffered (non-streaming) path. Queued
/// I/O tracks do not run on that path (the service reports them skipped), so I/O steps and refill
/// boundaries are not kept here.
/// </summary>
internal sealed class ListPointSink : IV3PointSink
{
    private readonly List<int> _groupEnds = [];

    internal ListPointSink(int initialCapacity)
    {
        List = new List<ILaserProtocol.V3Point>(Math.Max(0, initialCapacity));
    }

    internal List<ILaserProtocol.V3Point> List { get; }

    /// <summary>
    /// Cumulative exclusive point end of each group, by group index: ends [3, 3, 8] mean group 1
    /// added no points and group 2 holds points 3..7.
    /// </summary>
    internal int[] GroupEndIndices => [.. _groupEnds];

    public int Count => List.Count;

    public double FrameFloorPhase { get; set; }

    public void Add(in ILaserProtocol.V3Point p) => List.Add(p);

    public void OnGroupEnd(int groupIndex)
    {
        // A group index never reported ends where the group before it ended.
        while (_groupEnds.Count <= groupIndex) _groupEnds.Add(List.Count);
        _groupEnds[groupIndex] = List.Count;
    }

    public void OnIoOp(in V3IoOp op)
    {
    }

    public void OnSafeRefillBoundary(ushort x, ushort y)
    {
    }
}

using System.Collections.Concurrent;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Batches generated points into chunks and publishes them, with group, segment, IO and end
/// markers, into one channel, so the consumer sees everything in generation order. Every marker
/// flushes pending points first, so its Total and HoldSum cover exactly the points published ahead
/// of it.
/// </summary>
internal sealed class ChannelPointSink : IV3PointSink
{
    private const int ChunkSize = 1024;

    private readonly BlockingCollection<V3StreamMsg> _ch;
    private readonly CancellationToken _ct;
    private readonly int _preheatPointTarget;
    private readonly Action? _preheatReady;
    /// <summary>
    /// Reused for every chunk. FlushChunk publishes a copy, so later points never overwrite an
    /// array the consumer holds.
    /// </summary>
    private ILaserProtocol.V3Point[] _chunk = new ILaserProtocol.V3Point[ChunkSize];
    private int _chunkLen;
    private long _count;
    private long _holdSum;
    private bool _preheatSignaled;
    private readonly List<V3SafeRefillBoundary> _safeRefillBoundaries = new();

    public ChannelPointSink(
        BlockingCollection<V3StreamMsg> channel,
        CancellationToken ct,
        int preheatPointTarget = 0,
        Action? preheatReady = null)
    {
        _ch = channel ?? throw new ArgumentNullException(nameof(channel));
        _ct = ct;
        _preheatPointTarget = Math.Max(0, preheatPointTarget);
        _preheatReady = preheatReady;
    }

    /// <summary>
    /// Clamped so a run past int.MaxValue points does not wrap negative. TotalCount keeps the exact
    /// value.
    /// </summary>
    public int Count => (int)Math.Min(_count, int.MaxValue);
    public long TotalCount => _count;
    public long HoldSum => _holdSum;
    public double FrameFloorPhase { get; set; }

    public void Add(in ILaserProtocol.V3Point p)
    {
        _chunk[_chunkLen++] = p;
        _count++;
        _holdSum += p.HoldCycles;
        if (_chunkLen == ChunkSize) FlushChunk();
        // Fires once, when the running count first reaches the target. A target of 0 leaves
        // signalling to Complete.
        if (!_preheatSignaled && _preheatPointTarget > 0 && _count >= _preheatPointTarget)
        {
            // Publish the generated prefix before signalling that preheat
            // may start.
            FlushChunk();
            SignalPreheatReady();
        }
    }

    public void OnGroupEnd(int groupIndex)
    {
        FlushChunk();
        _ch.Add(V3StreamMsg.Boundary(groupIndex, _count, _holdSum), _ct);
    }

    public void Complete()
    {
        FlushChunk();
        // End must be added before CompleteAdding, since adding after it throws. Preheat is
        // signalled afterwards so a waiter is released even when fewer points than the target were
        // produced.
        _ch.Add(V3StreamMsg.End(_count, _holdSum), _ct);
        _ch.CompleteAdding();
        SignalPreheatReady();
    }

    public void AddSegmentBoundary(int segmentIndex, double moveAfterDegrees, string? label = null)
    {
        // Flush buffered points first so the segment boundary sits exactly
        // between this segment's last point and the next segment's first.
        FlushChunk();
        _ch.Add(V3StreamMsg.SegmentBoundary(segmentIndex, moveAfterDegrees, _count, _holdSum, label), _ct);
    }

    /// <summary>
    /// Forward an engineering IO op through the same BlockingCollection as
    /// points so the bridge can apply it in timeline order relative to
    /// surrounding point chunks. The op message doesn't itself contribute
    /// to the point-count accounting that drives preheat / total-points.
    /// </summary>
    public void OnIoOp(in V3IoOp op)
    {
        FlushChunk();
        _ch.Add(V3StreamMsg.IoOp(in op, _count, _holdSum), _ct);
    }

    public void OnSafeRefillBoundary(ushort x, ushort y)
    {
        // Offset is the slot the next point will take in the current chunk, so the boundary
        // travels inside the Points message that holds that point. If the next flush finds no
        // buffered points, it goes out as a standalone SafeRefillBoundary message carrying only
        // coordinates and totals.
        _safeRefillBoundaries.Add(new V3SafeRefillBoundary(_chunkLen, x, y, _count, _holdSum));
    }

    private void SignalPreheatReady()
    {
        if (_preheatSignaled) return;
        _preheatSignaled = true;
        // A throwing callback is ignored so it cannot abort point generation. The flag is set
        // first, so the callback is never retried.
        try { _preheatReady?.Invoke(); } catch { }
    }

    private void FlushChunk()
    {
        if (_chunkLen == 0)
        {
            for (var i = 0; i < _safeRefillBoundaries.Count; i++)
            {
                var b = _safeRefillBoundaries[i];
                _ch.Add(V3StreamMsg.SafeRefillBoundary(b.X, b.Y, b.Total, b.HoldSum), _ct);
            }
            _safeRefillBoundaries.Clear();
            return;
        }
        var dup = new ILaserProtocol.V3Point[_chunkLen];
        Array.Copy(_chunk, dup, _chunkLen);
        var boundaries = _safeRefillBoundaries.Count == 0
            ? Array.Empty<V3SafeRefillBoundary>()
            : _safeRefillBoundaries.ToArray();
        // Blocks while a bounded channel is full and throws on cancellation. The buffer and
        // boundaries are reset only after the add succeeds.
        _ch.Add(V3StreamMsg.Points(dup, boundaries), _ct);
        _chunkLen = 0;
        _safeRefillBoundaries.Clear();
    }

    void IV3PointSink.Add(in ILaserProtocol.V3Point p) => Add(in p);
    void IV3PointSink.OnIoOp(in V3IoOp op) => OnIoOp(in op);
}

internal readonly struct V3SafeRefillBoundary
{
    /// <summary>
    /// Index within the owning Points chunk of the first point after the boundary. It is 0 when
    /// recorded right after a flush.
    /// </summary>
    public readonly int Offset;
    public readonly ushort X;
    public readonly ushort Y;
    public readonly long Total;
    public readonly long HoldSum;

    public V3SafeRefillBoundary(int offset, ushort x, ushort y, long total, long holdSum)
    {
        Offset = offset;
        X = x;
        Y = y;
        Total = total;
        HoldSum = holdSum;
    }
}

/// <summary>
/// Message passed from the libzmotion producer thread to the transport thread
/// for real-time streaming.
/// <para>
/// <b>Kind.Points</b>   — a chunk of generated V3 points ready to be packetized.<br/>
/// <b>Kind.Boundary</b> — an end-of-group control marker.<br/>
/// <b>Kind.IoOp</b>     — an engineering IO opcode (D / M / SLEEP / WAIT_*).
/// Carried through the same pipeline as points so it is applied in submission
/// order.
/// </para>
/// </summary>
internal readonly struct V3StreamMsg
{
    public enum Kind : byte
    {
        Points = 0,
        Boundary = 1,
        SafeRefillBoundary = 2,
        SegmentBoundary = 3,
        IoOp = 4,
        End = 5
    }

    public readonly Kind Type;
    public readonly ILaserProtocol.V3Point[]? Chunk;  // Points; null for Boundary/IoOp
    /// <summary>
    /// Also carries the segment index for SegmentBoundary messages.
    /// </summary>
    public readonly int GroupIndex;     // Boundary
    /// <summary>
    /// Points messages leave Total and HoldSum at zero. Only markers are stamped with running
    /// totals.
    /// </summary>
    public readonly long Total;
    public readonly long HoldSum;
    public readonly double MoveAfterDegrees;  // SegmentBoundary
    public readonly string? Label;            // SegmentBoundary (diagnostics only)
    public readonly V3IoOp Io;                // IoOp
    /// <summary>
    /// Never null: the constructor substitutes an empty array.
    /// </summary>
    public readonly V3SafeRefillBoundary[] SafeRefillBoundaries;
    /// <summary>
    /// Set only for SafeRefillBoundary messages; zero otherwise.
    /// </summary>
    public readonly ushort X;
    public readonly ushort Y;

    private V3StreamMsg(
        Kind type,
        ILaserProtocol.V3Point[]? chunk,
        int groupIndex,
        long total,
        long holdSum,
        double moveAfterDegrees,
        string? label,
        in V3IoOp io = default,
        ushort x = 0,
        ushort y = 0,
        V3SafeRefillBoundary[]? safeRefillBoundaries = null)
    {
        Type = type;
        Chunk = chunk;
        GroupIndex = groupIndex;
        Total = total;
        HoldSum = holdSum;
        MoveAfterDegrees = moveAfterDegrees;
        Label = label;
        Io = io;
        X = x;
        Y = y;
        SafeRefillBoundaries = safeRefillBoundaries ?? Array.Empty<V3SafeRefillBoundary>();
    }

    public static V3StreamMsg Points(
        ILaserProtocol.V3Point[] chunk,
        V3SafeRefillBoundary[]? safeRefillBoundaries = null)
        => new(Kind.Points, chunk, 0, 0, 0, 0, null, safeRefillBoundaries: safeRefillBoundaries);

    public static V3StreamMsg Boundary(int groupIndex, long total, long holdSum)
        => new(Kind.Boundary, null, groupIndex, total, holdSum, 0, null);

    public static V3StreamMsg SegmentBoundary(
        int segmentIndex, double moveAfterDegrees, long total, long holdSum, string? label)
        => new(Kind.SegmentBoundary, null, segmentIndex, total, holdSum, moveAfterDegrees, label);

    public static V3StreamMsg IoOp(in V3IoOp op, long total, long holdSum)
        => new(Kind.IoOp, null, 0, total, holdSum, 0, null, io: op);

    public static V3StreamMsg SafeRefillBoundary(ushort x, ushort y, long total, long holdSum)
        => new(Kind.SafeRefillBoundary, null, 0, total, holdSum, 0, null, x: x, y: y);

    public static V3StreamMsg End(long total, long holdSum)
        => new(Kind.End, null, 0, total, holdSum, 0, null);
}

/// <summary>
/// Joins the native producer publication with a terminal failure. The failure
/// check and item publication happen under the same lock, so no submission is
/// made after a failure has been published.
/// </summary>
internal sealed class V3StreamingProducerState
{
    private readonly object _sync = new();
    private Exception? _failure;

    internal Exception? ReadFailure()
    {
        lock (_sync)
        {
            return _failure;
        }
    }

    internal void PublishFailure(Exception failure)
    {
        if (failure == null)
        {
            throw new ArgumentNullException(nameof(failure));
        }

        lock (_sync)
        {
            // The first failure wins; later ones are dropped.
            _failure ??= failure;
        }
    }

    internal bool TrySubmit(Action submission, out Exception? failure)
    {
        if (submission == null)
        {
            throw new ArgumentNullException(nameof(submission));
        }

        lock (_sync)
        {
            failure = _failure;
            if (failure != null)
            {
                return false;
            }

            // Runs under the lock, so PublishFailure waits until an in-progress submission
            // returns. A submission that blocks, for example on a full channel, holds up failure
            // publication for as long as it blocks. An exception from it propagates and releases
            // the lock.
            submission();
            return true;
        }
    }
}

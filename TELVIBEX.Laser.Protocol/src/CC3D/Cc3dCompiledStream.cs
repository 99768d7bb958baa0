/*
 * Runs a compile callback on a background task and streams its output to one consumer. The
 * callback feeds statements through Add, which validates each one, hashes every frame and packs
 * most frames into blocks of up to 64 KiB or 4096 records. Blocks go into a bounded channel that
 * holds at most four. The consumer awaits Ready for the sealed header that PublishHeader sets,
 * reads blocks through ReadBlocks, then awaits Completion; DrainAsync and CaptureAsync both follow
 * that order. CaptureAsync can keep every block in a Prepared snapshot, whose Open builds a new
 * stream that replays the stored blocks with no producer.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace TELVIBEX.Laser.Protocol.CC3D;
// Stateful, bounded producer/consumer.
internal sealed class CC3DCompiledStream : IAsyncDisposable
{
    /// <summary>
    /// Linked to the caller's token; cancelling it stops AddFrame, the blocking channel write in
    /// Flush and prepared-block replay.
    /// </summary>
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// Fill counts of the two hash staging buffers and of the block buffer _buffer.
    /// </summary>
    private int _frameHashUsed;
    private int _motionHashUsed;
    private int _used;
    /// <summary>
    /// Records in the block being built; Flush runs when this reaches 4096.
    /// </summary>
    private int _blockRecords;
    private int _statements;
    private int _motionCount;
    private long _frameBytes;
    /// <summary>
    /// Passed by ref to ValidateCriticalRecords so its timing-group state carries from one
    /// statement to the next.
    /// </summary>
    private int? _activeTimingGroup;
    /// <summary>
    /// Set by a standby timing statement under the CC3D_UV_POWER_DUTY contract and cleared by the
    /// next 0x2B; Finish rejects a stream that ends with it still set.
    /// </summary>
    private int? _pendingCwPowerGroup;
    private CC3DProtocolTraceDocument? _header;
    private CC3DEncodedPosition? _origin;
    private double _fpk;
    private string? _headerHash;
    private byte[]? _firstTiming;
    private Task<CC3DProtocolTraceDocument>? _producer;
    /// <summary>
    /// 0 until a reader claims the stream, then 1; swapped with Interlocked so only one caller
    /// wins.
    /// </summary>
    private int _readerClaimed;
    /// <summary>
    /// Non-null only on streams built by Prepared.Open, which replay these blocks instead of the
    /// channel.
    /// </summary>
    private CC3DListBinaryBlock[]? _preparedBlocks;
    private ushort _polygonDelayMicroseconds;
    private bool _hasPolygonMark;
    /// <summary>
    /// Written and read with Interlocked so a reader on another thread sees the whole 64-bit value.
    /// </summary>
    private long _estimatedDurationMicroseconds;
    /// <summary>
    /// With capacity 4 and Wait mode, Flush blocks the producer thread while four blocks are still
    /// unread.
    /// </summary>
    private readonly Channel<CC3DListBinaryBlock> _blocks =
        Channel.CreateBounded<CC3DListBinaryBlock>(new BoundedChannelOptions(4)
        {
            SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait
        });
    /// <summary>
    /// Asynchronous continuations keep consumer code from running inline on the producer thread
    /// inside PublishHeader.
    /// </summary>
    private readonly TaskCompletionSource<CC3DProtocolTraceDocument> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IncrementalHash _frames =
        IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly IncrementalHash _motions =
        IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly byte[] _buffer = new byte[checked(16 * 4096)];
    /// <summary>
    /// Frames are staged here so the hash receives larger chunks instead of one AppendData call per
    /// frame.
    /// </summary>
    private readonly byte[] _frameHashBuffer = new byte[16 * 1024];
    private readonly byte[] _motionHashBuffer = new byte[16 * 1024];
    /// <summary>
    /// One-element array reused by Add to pass a statement to ValidateCriticalRecords without
    /// allocating.
    /// </summary>
    private readonly CC3DProtocolStatement[] _one = new CC3DProtocolStatement[1];
    internal CC3DCompiledStream(CancellationToken token)
    {
        _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
    }
    internal Task<CC3DProtocolTraceDocument> Ready => _ready.Task;
    internal void CancelProduction() { _stop.Cancel(); }
    /// <summary>
    /// Throws until Start or Prepared.Open has set _producer.
    /// </summary>
    internal Task<CC3DProtocolTraceDocument> Completion => _producer ??
        throw new InvalidOperationException("Compiler not started.");
    internal string MotionSha256 { get; private set; }
    internal int MotionCount => _motionCount;
    /// <summary>
    /// Returns a copy, so callers cannot change the stored frame.
    /// </summary>
    internal byte[]? FirstTimingFrame => _firstTiming?.ToArray();
    internal int PublishedBlocks { get; private set; }
    internal double EstimatedDurationMilliseconds =>
        Interlocked.Read(ref _estimatedDurationMicroseconds) / 1000d;

    internal void UpdateEstimatedDuration(long microseconds)
    {
        Interlocked.Exchange(ref _estimatedDurationMicroseconds, microseconds);
    }
    internal void Start(Func<CC3DCompiledStream, CancellationToken,
        CC3DProtocolTraceDocument> compile)
    {
        if (_producer != null)
            throw new InvalidOperationException("Compiler already started.");
        // CancellationToken.None makes the task always run its body, so the catch below always
        // gets the chance to fault Ready and the channel.
        _producer = Task.Run(() =>
        {
            try
            {
                var result = compile(this, _stop.Token);
                if (result == null) throw new InvalidDataException("No incremental mark output.");
                if (_header == null) throw new InvalidDataException(
                    "Compiler did not publish its configuration.");
                // The writer is completed only after the result and header checks pass, so the
                // reader's loop ends only on success.
                _blocks.Writer.TryComplete();
                return result;
            }
            catch (Exception ex)
            {
                // Faulting both Ready and the channel makes a waiting consumer see the exception
                // instead of waiting forever.
                _ready.TrySetException(ex);
                _blocks.Writer.TryComplete(ex);
                throw;
            }
        }, CancellationToken.None);
    }
    /// <summary>
    /// Must run before PublishHeader, which copies these values into the sealed header.
    /// </summary>
    internal void SetRuntimeContext(CC3DEncodedPosition origin,
        double firstPulseSuppressionUs)
    {
        _origin = origin;
        _fpk = firstPulseSuppressionUs;
    }
    internal void PublishHeader(CC3DProtocolTraceDocument source)
    {
        // The header is a copy, so later changes to the source document do not reach the sealed
        // header or its content hash.
        _header = source.CopyStreamHeader();
        _polygonDelayMicroseconds = _header.UniformPolygonDelayMicroseconds ?? 0;
        _header.RuntimeOrigin = _origin;
        _header.RuntimeFirstPulseSuppressionUs = _fpk;
        _header.RuntimeBinaryStream = this;
        _header.SealRuntimeContent();
        _headerHash = _header.RuntimeContentSha256;
        _ready.TrySetResult(_header);
    }

    internal void ValidateHeader(CC3DProtocolTraceDocument header)
    {
        // Rejects a header that is not this stream's own instance, was not compiled in this
        // process, has different runtime values, or now hashes differently from when it was
        // sealed.
        if (!ReferenceEquals(header, _header) ||
            !ReferenceEquals(header.RuntimeBinaryStream, this) ||
            !CC3DProtocolTraceExporter.WasCompiledInCurrentProcess(header) ||
            header.RuntimeOrigin != _origin ||
            header.RuntimeFirstPulseSuppressionUs != _fpk ||
            CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(header) != _headerHash)
        {
            throw new InvalidDataException(
                "The incremental job configuration was changed or is not owned by this compiler.");
        }
    }

    internal IAsyncEnumerable<CC3DListBinaryBlock> ReadBlocks(CancellationToken token)
    {
        if (Interlocked.Exchange(ref _readerClaimed, 1) != 0)
            throw new InvalidOperationException(
                "A compiled stream has only one consumer.");
        // Streams opened from a Prepared snapshot replay the stored array; the others read from
        // the live channel.
        if (_preparedBlocks != null) return ReadPreparedBlocks(token);
        return _blocks.Reader.ReadAllAsync(token);
    }

    internal void ChangePolygonDelay(ushort microseconds)
    {
        // Once the sealed header fixes a uniform delay, any other value is rejected, even though
        // the delay itself is unchanged.
        if (_header?.UniformPolygonDelayMicroseconds is { } sealedDelay &&
            sealedDelay != microseconds)
        {
            throw new InvalidDataException(
                "The Polygon setting differs from the sealed job configuration.");
        }
        if (_polygonDelayMicroseconds == microseconds) return;
        // Records already buffered under the old delay are published first, so each block carries
        // a single delay value.
        if (_hasPolygonMark || PublishedBlocks != 0) Flush();
        _polygonDelayMicroseconds = microseconds;
    }

    internal void Add(CC3DProtocolStatement statement)
    {
        _one[0] = statement;
        CC3DProtocolTraceExporter.ValidateCriticalRecords(_one, ref _activeTimingGroup);
        // After a standby timing under power duty, the next 0x2B must be in the pending group with
        // PowerDac 0x3FF; a missing PowerDac counts as 0 and fails.
        if (statement.Opcode == 0x2B && _pendingCwPowerGroup != null &&
            (_pendingCwPowerGroup != statement.GroupIndex ||
             (statement.PowerDac ?? 0) != 0x3FF))
        {
            throw new InvalidDataException(
                "Legacy UV CW requires full power in the same group.");
        }
        if (statement.Opcode == 0x2B) _pendingCwPowerGroup = null;
        if (statement.Opcode == 0x08)
        {
            string contract = _header!.LaserTimingContract;
            bool standby = statement.ContinuousWave == true;
            // Standby timing is rejected under the two pulse contracts, and non-standby timing
            // under the two continuous contracts.
            if ((standby && contract is "CC3D_0X08_PULSE_WIDTH" or
                    "CC3D_UV_INDEPENDENT_PULSE") ||
                (!standby && contract is "CC3D_UV_INDEPENDENT_CW" or
                    "CC3D_FIBER_PRR_CONTINUOUS"))
            {
                throw new InvalidDataException(
                    "Incremental standby timing does not match the job's laser mode/power.");
            }
            if (standby && contract == "CC3D_UV_POWER_DUTY")
                _pendingCwPowerGroup = statement.GroupIndex ??
                    throw new InvalidDataException("Missing UV power group.");
            // Only the first 0x08 frame in the stream is kept.
            _firstTiming ??= statement.CopyFrame();
        }
        if (statement.Opcode is 0x31 or 0x3E)
        {
            // Every 0x31 or 0x3E mark must carry the current delay; a null delay also fails the
            // comparison.
            int? markDelay = statement.PolygonDelayMicroseconds;
            if (markDelay != _polygonDelayMicroseconds)
                throw new InvalidDataException(
                    "The actual mark lost its Polygon configuration.");
            _hasPolygonMark = true;
        }
        long ended = statement.EndTimeUs;
        // The estimate is replaced with this statement's end time, not added to it.
        UpdateEstimatedDuration(ended);
        AddFrame(statement.FrameBytes);
        // Cleared so the reused array does not keep the statement alive.
        _one[0] = null!;
    }
    private void AddFrame(ReadOnlySpan<byte> frame)
    {
        _stop.Token.ThrowIfCancellationRequested();
        _statements = checked(_statements + 1);
        _frameBytes = checked(_frameBytes + frame.Length);
        // Every frame goes into the ordered-frame hash and the counts, including the opcodes
        // skipped from blocks just below.
        HashFrame(_frames, _frameHashBuffer, ref _frameHashUsed, frame);
        byte opcode = frame[0];
        // These opcodes are counted and hashed but never copied into a block.
        if (opcode is 0x02 or 0x03 or 0x04 or 0x86 or 0xA4 or 0xA7 or 0xE3) return;
        if (CC3DMotionWriteAudit.IsMotion(opcode))
        {
            HashFrame(_motions, _motionHashBuffer, ref _motionHashUsed, frame);
            _motionCount = checked(_motionCount + 1);
        }
        // Flush happens before the copy if the frame would overflow; for example, with _used at
        // 65,530 a 10-byte frame gives 65,540 > 65,536, so the block is published first.
        if (_used + frame.Length > _buffer.Length || _blockRecords == 4096) Flush();
        frame.CopyTo(_buffer.AsSpan(_used));
        _used += frame.Length;
        _blockRecords++;
    }

    private void Flush()
    {
        if (_used == 0) return;
        var block = new CC3DListBinaryBlock(_buffer.AsSpan(0, _used),
            _polygonDelayMicroseconds);
        // The synchronous wait provides backpressure to the compile thread; cancellation of _stop
        // ends the wait with an exception.
        _blocks.Writer.WriteAsync(block, _stop.Token).AsTask().GetAwaiter().GetResult();
        PublishedBlocks++;
        _blockRecords = _used = 0;
    }

    private static void HashFrame(IncrementalHash hash, byte[] buffer,
        ref int used, ReadOnlySpan<byte> frame)
    {
        // Staged bytes are appended only when the next frame would not fit, so the hash sees the
        // same byte sequence as appending each frame directly.
        if (used + frame.Length > buffer.Length)
        {
            hash.AppendData(buffer.AsSpan(0, used));
            used = 0;
        }
        frame.CopyTo(buffer.AsSpan(used));
        used += frame.Length;
    }

    internal void Finish(CC3DProtocolTraceDocument result)
    {
        if (_pendingCwPowerGroup != null)
            throw new InvalidDataException("Missing legacy UV CW power.");
        Flush();
        // Bytes still staged must be appended before GetHashAndReset, or the final frames would be
        // missing from both digests.
        _frames.AppendData(_frameHashBuffer.AsSpan(0, _frameHashUsed));
        _motions.AppendData(_motionHashBuffer.AsSpan(0, _motionHashUsed));
        result.Summary.StatementCount = _statements;
        result.Summary.FrameByteCount = _frameBytes;
        // The frame hash is stored in lowercase hex; MotionSha256 keeps the uppercase form from
        // ToHexString.
        result.OrderedFrameSha256 =
            Convert.ToHexString(_frames.GetHashAndReset()).ToLowerInvariant();
        result.RuntimeBinaryStream = this;
        result.RuntimeOrigin = _origin;
        result.RuntimeFirstPulseSuppressionUs = _fpk;
        MotionSha256 = Convert.ToHexString(_motions.GetHashAndReset());
    }

    internal async Task<CC3DProtocolTraceDocument> DrainAsync(CancellationToken token)
    {
        try
        {
            var header = await Ready.WaitAsync(token).ConfigureAwait(false);
            // Blocks are read and discarded only to let the producer run to completion.
            await foreach (var _ in ReadBlocks(token).ConfigureAwait(false))
                token.ThrowIfCancellationRequested();
            var completed = await Completion.WaitAsync(token).ConfigureAwait(false);
            ValidateHeader(header);
            token.ThrowIfCancellationRequested();
            return completed;
        }
        catch
        {
            // Any failure, including the caller's cancellation, cancels the producer so it is not
            // left blocked in Flush.
            CancelProduction();
            throw;
        }
    }

    internal async Task<Prepared> CaptureAsync(int maximumRecords,
        CancellationToken token)
    {
        // Accepts budgets from 1 through 500,000 records.
        if (maximumRecords is < 1 or > 500000)
            throw new ArgumentOutOfRangeException(nameof(maximumRecords));
        try
        {
            var header = await Ready.WaitAsync(token).ConfigureAwait(false);
            var blocks = new List<CC3DListBinaryBlock>();
            int count = 0;
            await foreach (var block in ReadBlocks(token).ConfigureAwait(false))
            {
                // Records are summed across blocks, and the capture fails as soon as the running
                // total passes the budget.
                count = checked(count + block.RecordCount);
                if (count > maximumRecords)
                    throw new InvalidDataException("Prepared job exceeds its x86 record budget.");
                blocks.Add(block);
            }
            var completed = await Completion.WaitAsync(token).ConfigureAwait(false);
            ValidateHeader(header);
            token.ThrowIfCancellationRequested();
            return new Prepared(header, completed, blocks.ToArray(), _origin, _fpk,
                FirstTimingFrame, MotionCount, MotionSha256);
        }
        catch
        {
            CancelProduction();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first releases a producer blocked in Flush; its exception is then ignored so
        // disposal can finish.
        _stop.Cancel();
        if (_producer != null)
        {
            try { await _producer.ConfigureAwait(false); }
            catch { }
        }
        _frames.Dispose();
        _motions.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Immutable snapshot of a captured job that records content hashes of both documents so
    /// Validate can detect later changes before Open.
    /// </summary>
    internal sealed class Prepared
    {
        private readonly CC3DProtocolTraceDocument _header;
        private readonly CC3DProtocolTraceDocument _completed;
        private readonly CC3DListBinaryBlock[] _blocks;
        private readonly CC3DEncodedPosition? _origin;
        private readonly double _fpk;
        private readonly byte[]? _firstTiming;
        private readonly int _motionCount;
        private readonly string _motionHash;
        private readonly string _headerHash;
        private readonly string _completedHash;
        private int _opened;
        internal Prepared(CC3DProtocolTraceDocument header,
            CC3DProtocolTraceDocument completed, CC3DListBinaryBlock[] blocks,
            CC3DEncodedPosition? origin, double fpk, byte[]? firstTiming,
            int motionCount, string motionHash)
        {
            // The stream links are cleared before hashing, so the stored hashes are taken with no
            // owner set.
            _header = header.CopyStreamHeader();
            _header.RuntimeBinaryStream = null;
            _completed = completed;
            _completed.RuntimeBinaryStream = null;
            _blocks = blocks;
            _origin = origin;
            _fpk = fpk;
            _firstTiming = firstTiming;
            _motionCount = motionCount;
            _motionHash = motionHash;
            _headerHash = CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(_header);
            _completedHash =
                CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(_completed);
        }

        internal void Validate()
        {
            if (!CC3DProtocolTraceExporter.WasCompiledInCurrentProcess(_header) ||
                !CC3DProtocolTraceExporter.WasCompiledInCurrentProcess(_completed) ||
                _header.RuntimeOrigin != _origin ||
                _completed.RuntimeOrigin != _origin ||
                _header.RuntimeFirstPulseSuppressionUs != _fpk ||
                _completed.RuntimeFirstPulseSuppressionUs != _fpk ||
                CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(_header) !=
                    _headerHash ||
                CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(_completed) !=
                    _completedHash)
                throw new InvalidDataException("Prepared binary job metadata changed.");
        }
        internal CC3DCompiledStream Open(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Validate();
            // Validate runs first, so a snapshot that fails validation is not marked as opened.
            if (Interlocked.Exchange(ref _opened, 1) != 0)
                throw new InvalidOperationException(
                    "A prepared job has only one consumer.");
            var stream = new CC3DCompiledStream(token);
            // Runtime values are set before PublishHeader, which copies them into the new sealed
            // header.
            stream._origin = _origin;
            stream._fpk = _fpk;
            stream._firstTiming = _firstTiming?.ToArray();
            stream._motionCount = _motionCount;
            stream.MotionSha256 = _motionHash;
            stream._preparedBlocks = _blocks;
            stream.PublishedBlocks = _blocks.Length;
            _completed.RuntimeBinaryStream = stream;
            // A completed producer task makes Completion return the stored result at once.
            stream._producer = Task.FromResult(_completed);
            // PublishHeader copies and seals the header again with the new stream as owner, so
            // ValidateHeader passes on that copy.
            stream.PublishHeader(_header);
            // The channel is completed unused because ReadBlocks takes the prepared array on this
            // stream.
            stream._blocks.Writer.TryComplete();
            return stream;
        }
    }

    private async IAsyncEnumerable<CC3DListBinaryBlock> ReadPreparedBlocks(
        [EnumeratorCancellation] CancellationToken token)
    {
        // Awaiting a completed task makes this a valid async iterator without yielding control.
        await Task.CompletedTask.ConfigureAwait(false);
        foreach (var block in _preparedBlocks!)
        {
            token.ThrowIfCancellationRequested();
            // Both the reader's token and the stream's own cancellation stop the replay between
            // blocks.
            _stop.Token.ThrowIfCancellationRequested();
            yield return block;
        }
    }
}

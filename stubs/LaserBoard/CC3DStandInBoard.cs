// Stand-in for the CC3D controller board (a device, not rebuilt), compiled into
// TELVIBEX.Laser.Protocol because the transport interfaces it answers are internal there.
// It accepts what the board accepts on EP2 (LIST records, segment/mode/pointer commands,
// start, commit, abort) into a record ring of whole 10000-record segments, runs the submitted
// records when started, answers the EP6 status queries in the frame format the protocol decodes,
// keeps the output word it is sent, and identifies itself as main firmware. It carries no
// authentication chip, so the board authentication it answers never passes. A test can make it fail a record opcode (a board command error) or fall silent (every
// read times out).
using System.Buffers.Binary;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DStandInBoard : ICC3DUsbTransport, ICC3DPrequeuedUsbTransport
{
    /// <summary>The path the stand-in reports as its own; OpenAsync accepts any path.</summary>
    internal const string DevicePath = "stand-in:cc3d";

    // Payload sizes of the LIST records, as the list protocol validates them.
    private static readonly HashSet<byte> RecordOpcodes =
    [
        0, 1, 6, 19, 22, 36, 50, 51, 52, 12, 20, 24, 38, 40, 72, 47, 60, 62, 64, 66,
        7, 8, 9, 10, 29, 17, 30, 43, 76, 42, 49, 75,
    ];

    private readonly object _gate = new();
    private readonly Queue<byte[]> _replies = new();
    private readonly SemaphoreSlim _replyReady = new(0);
    private readonly List<byte[]> _received = [];
    private readonly uint _capacity;
    private readonly int _recordsPerPoll;
    private readonly System.Diagnostics.Stopwatch _timer = new();
    private uint _pointer;
    private long _occupied, _submitted, _executed;
    private bool _running, _ended, _disposed;
    private CC3DListMode _mode;
    private CC3DSummaryStatus _error;
    private ushort _errorDetail;

    /// <param name="capacity">Active LIST pool, whole 10000-record segments up to 200000.</param>
    /// <param name="recordsPerPoll">Records the board runs between two status polls.</param>
    internal CC3DStandInBoard(uint capacity = CC3DListProtocol.DefaultCapacity, int recordsPerPoll = 50_000)
    {
        if (capacity == 0 || capacity > CC3DListProtocol.DefaultCapacity || capacity % CC3DListProtocol.SegmentCapacity != 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _recordsPerPoll = Math.Max(1, recordsPerPoll);
    }

    public bool IsOpen { get; private set; }

    /// <summary>A record with this opcode raises a command error (hardware reason) when it runs.</summary>
    internal byte? FailOnOpcode { get; set; }

    /// <summary>The board stops answering: every EP6 read runs into its timeout.</summary>
    internal bool Unresponsive { get; set; }

    /// <summary>Main-firmware version the board reports.</summary>
    internal uint FirmwareVersion { get; set; } = 0x0001_0000;

    /// <summary>Input word answered to the I/O read.</summary>
    internal uint Inputs { get; set; }

    /// <summary>Output word last written with 0xAF.</summary>
    internal ushort Outputs { get; private set; }

    /// <summary>Every frame received on EP2, in order.</summary>
    internal IReadOnlyList<byte[]> ReceivedFrames { get { lock (_gate) return [.. _received]; } }

    /// <summary>Records the board has run since it was opened.</summary>
    internal long ExecutedRecords { get { lock (_gate) return _executed; } }

    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsOpen = true;
        return Task.FromResult(true);
    }

    public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        CC3DUsbRequestBoundary.Check(ct);
        RequireOpen();
        foreach (var reply in Accept(data))
            Post(reply);
        return Task.CompletedTask;
    }

    public async Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeoutMilliseconds, CancellationToken ct = default)
    {
        RequireOpen();
        // No reply within the timeout reads as zero bytes, as a timed-out USB read does.
        if (!await _replyReady.WaitAsync(timeoutMilliseconds, ct).ConfigureAwait(false)) return 0;
        byte[] reply;
        lock (_gate) reply = _replies.Dequeue();
        int length = Math.Min(count, reply.Length);
        Buffer.BlockCopy(reply, 0, buffer, offset, length);
        return length;
    }

    public async Task<int> ExchangeEp2Ep6Async(byte[] request, byte[] response, int timeoutMilliseconds, CancellationToken cancellationToken = default)
    {
        await WriteEp2Async(request, cancellationToken).ConfigureAwait(false);
        int read = await ReadEp6Async(response, 0, response.Length, timeoutMilliseconds, cancellationToken).ConfigureAwait(false);
        if (read == 0) throw new TimeoutException($"The board did not answer 0x{request[0]:X2} within {timeoutMilliseconds} ms.");
        return read;
    }

    public void ResetPipes()
    {
        lock (_gate)
        {
            _replies.Clear();
            while (_replyReady.CurrentCount > 0) _replyReady.Wait(0);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        IsOpen = false;
    }

    private void RequireOpen()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsOpen) throw new InvalidOperationException("The CC3D channel is not open.");
    }

    private void Post(byte[] reply)
    {
        if (Unresponsive) return;
        lock (_gate) _replies.Enqueue(reply);
        _replyReady.Release();
    }

    /// <summary>Walks the concatenated frames of one EP2 transfer and returns the replies.</summary>
    private List<byte[]> Accept(byte[] data)
    {
        var replies = new List<byte[]>();
        lock (_gate)
        {
            for (int i = 0; i + 1 < data.Length;)
            {
                int length = data[i + 1];
                int size = length + (length & 1);
                if (length < 2 || i + size > data.Length)
                {
                    // A frame the board cannot parse is a command error on that opcode.
                    Fail(data[i], CC3DErrorReason.InvalidParameter);
                    break;
                }
                var frame = data.AsSpan(i, size).ToArray();
                _received.Add(frame);
                if (Handle(frame) is { } reply) replies.Add(reply);
                i += size;
            }
        }
        return replies;
    }

    private byte[]? Handle(byte[] frame)
    {
        byte opcode = frame[0];
        var payload = frame.AsSpan(2, frame[1] - 2);
        // 0x18 with no payload is the segment commit; with a payload it is record 24.
        if (RecordOpcodes.Contains(opcode) && !(opcode == 0x18 && payload.Length == 0))
        {
            AppendRecord(opcode);
            return null;
        }
        switch (opcode)
        {
            case 0x18: // commit the partly filled segment
                uint position = _pointer % CC3DListProtocol.SegmentCapacity;
                if (position != 0)
                {
                    uint pad = CC3DListProtocol.SegmentCapacity - position;
                    _pointer = (_pointer + pad) % _capacity;
                    _occupied += pad;
                }
                _submitted = _occupied;
                return null;
            case 0xE3 or 0xA3: // select the write segment
                ushort segment = BinaryPrimitives.ReadUInt16BigEndian(payload);
                if (_occupied != 0 || segment >= _capacity / CC3DListProtocol.SegmentCapacity) Fail(opcode, CC3DErrorReason.InvalidParameter);
                else _pointer = segment * (uint)CC3DListProtocol.SegmentCapacity;
                return null;
            case 0xA6 or 0xE2: // set the write pointer
                uint pointer = BinaryPrimitives.ReadUInt32BigEndian(payload);
                if (_occupied != 0 || pointer >= _capacity) Fail(opcode, CC3DErrorReason.InvalidParameter);
                else _pointer = pointer;
                return null;
            case 0xA7:
                _mode = (CC3DListMode)BinaryPrimitives.ReadUInt16BigEndian(payload);
                return null;
            case 0x86 or 0x7A or 0x9C or 0xAB: // execute the submitted queue
                if (_submitted == 0) Fail(opcode, CC3DErrorReason.InvalidParameter);
                else { _running = true; _ended = false; _timer.Restart(); }
                return null;
            case 0xE5: // abort: the queue is discarded
                _running = false;
                _ended = true;
                _occupied = _submitted = 0;
                _pointer = 0;
                return null;
            case 0xE0: // input gates
                return null;
            case 0x90:
                Run();
                return Reply(opcode, w => w.U16((ushort)Status()));
            case 0x9F:
                return Reply(opcode, w => w.U16((ushort)Status()).U16(_errorDetail));
            case 0x93:
                ushort vm = (ushort)((_running ? 0x0001 : 0) | (_error != 0 ? 0x0008 : 0));
                return Reply(opcode, w => w.U16(vm).U32((uint)_timer.Elapsed.TotalMicroseconds));
            case 0xD7:
                return Reply(opcode, w => w.U32(_capacity));
            case 0x8D:
                return Reply(opcode, w => w.U32(_capacity - (uint)_occupied));
            case 0xF3:
                return Reply(opcode, w => w.U16((ushort)Math.Min(ushort.MaxValue, _capacity - _occupied)));
            case 0xE1 or 0x8B:
                return Reply(opcode, w => w.U32(_pointer));
            case 0x87:
                return Reply(opcode, w => w.U32((uint)_executed).U32((uint)_occupied).U32(_pointer));
            case 0x9D:
                return Reply(opcode, w => w.U32(Inputs));
            case 0xAF: // output word, no reply
                Outputs = BinaryPrimitives.ReadUInt16BigEndian(payload);
                return null;
            case 0xA0:
                return Reply(opcode, w => w.U16(0));
            case 0xC8:
                return Reply(opcode, w => w.U32(0).U32(0).U32(0));
            case 0xC9:
                return Reply(opcode, w => w.U16(0));
            case CC3DFirmwareUpdateProtocol.IdentityOpcode: // runs main firmware, not Boot
                return [0x7D, 0x06, 0x00, 0x0C, 0x03, 0x01];
            case CC3DFirmwareUpdateProtocol.FirmwareInfoOpcode when payload.Length == 0:
                return Reply(opcode, w => w.U32(FirmwareVersion));
            case CC3DFirmwareUpdateProtocol.AuthenticationOpcode: // no chip, control not allowed
                return [CC3DFirmwareUpdateProtocol.AuthenticationOpcode, (byte)CC3DAuthVerdict.NoChip, 0, 0];
            default:
                // The board refuses what it does not know and says so in its status.
                Fail(opcode, CC3DErrorReason.Unsupported);
                return (opcode & 0x80) != 0 ? Reply(opcode, _ => { }) : null;
        }
    }

    private void AppendRecord(byte opcode)
    {
        if (_occupied >= _capacity)
        {
            _error |= CC3DSummaryStatus.BufferFull;
            return;
        }
        if (FailOnOpcode == opcode)
        {
            Fail(opcode, CC3DErrorReason.Hardware);
            return;
        }
        _pointer = (_pointer + 1) % _capacity;
        _occupied++;
        // A record that fills its segment submits the segment.
        if (_pointer % CC3DListProtocol.SegmentCapacity == 0) _submitted = _occupied;
    }

    /// <summary>Between two polls the board runs up to recordsPerPoll submitted records.</summary>
    private void Run()
    {
        if (!_running) return;
        long step = Math.Min(_submitted, _recordsPerPoll);
        _submitted -= step;
        _occupied -= step;
        _executed += step;
        if (_submitted == 0)
        {
            _running = false;
            _ended = true;
        }
    }

    private CC3DSummaryStatus Status() =>
        CC3DSummaryStatus.ProgramReady
        | (_running ? CC3DSummaryStatus.MarkBusy : CC3DSummaryStatus.MarkReady)
        | (_ended ? CC3DSummaryStatus.MarkEnd : 0)
        | _error;

    private void Fail(byte opcode, CC3DErrorReason reason)
    {
        _error |= CC3DSummaryStatus.CommandError;
        _errorDetail = (ushort)(opcode << 8 | (byte)reason);
        _running = false;
    }

    private static byte[] Reply(byte opcode, Action<CC3DPayloadWriter> payload)
    {
        var writer = new CC3DPayloadWriter();
        payload(writer);
        return CC3DFrameCodec.EncodeRequest(opcode, writer.ToArray());
    }
}

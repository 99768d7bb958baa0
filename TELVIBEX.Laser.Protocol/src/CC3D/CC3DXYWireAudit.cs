/*
 * Records one XY stage read or move as a JSON Lines audit in a new, uniquely named file. Callers'
 * Write calls stamp each entry with a time and a sequence number under a lock and queue it on a
 * bounded channel. One background task turns each entry into a JSON line and writes it. Frame
 * bytes are logged as hex only for listed opcodes, cut to their declared length. Dispose queues a
 * closing entry, completes the channel and waits briefly for the writer. Any dropped entry, write
 * failure or timeout sets Incomplete.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DXYWireAudit : IDisposable
{
    /// <summary>
    /// Named literals let NaN or Infinity values serialize instead of throwing, since one exception
    /// in the pump stops all further writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    private readonly StreamWriter _writer;
    private readonly Channel<(DateTimeOffset Clock, int Sequence, string Phase, object? Data)> _queue;
    private readonly Task _pump;
    private readonly object _gate = new();
    /// <summary>
    /// Volatile because both the pump task and caller threads set and read it.
    /// </summary>
    private volatile bool _incomplete;
    private int _sequence;
    private bool _disposed;
    internal string FilePath { get; }
    internal bool Incomplete => _incomplete;
    internal static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLROVIA", "Diagnostics", "XY");

    internal CC3DXYWireAudit(string directory,
        CC3DXYStageRequest request, bool moving)
    {
        Directory.CreateDirectory(directory);
        var full = Path.GetFullPath(directory);
        FilePath = Path.Combine(full,
            $"xy-{(moving ? "move" : "read")}-{DateTime.Now:yyyyMMdd-HHmmssfff}-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
        // CreateNew throws if the file already exists; FileShare.Read allows reading during the
        // run; AutoFlush pushes each line out as it is written.
        _writer = new StreamWriter(new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false)) { AutoFlush = true };
        // Write uses TryWrite, so when 2048 entries are waiting a new entry is dropped and marked
        // incomplete rather than blocking the caller.
        _queue = Channel.CreateBounded<(DateTimeOffset, int, string, object?)>(
            new BoundedChannelOptions(2048) { SingleReader = true, SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait });
        _pump = Task.Run(async () =>
        {
            try
            {
                // The loop ends once Dispose completes the writer and the queue has drained.
                await foreach (var released in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // The closing entry's data is built here, so it reports drops and failures up
                    // to this point; a later Dispose timeout does not appear in the file.
                    var data = released.Phase == "audit_closed" ? (object?)new { incomplete = Incomplete }
                        : released.Data;
                    await _writer.WriteLineAsync(JsonSerializer.Serialize(
                        new { timestamp = released.Clock, sequence = released.Sequence,
                            phase = released.Phase, data }, Options)).ConfigureAwait(false);
                }
            }
            catch { _incomplete = true; }
            finally { try { _writer.Dispose(); } catch { _incomplete = true; } }
        });
        // First entry, sequence 1; the physical verification flags are always recorded as false.
        Write("operation_begin", new
        {
            processId = Environment.ProcessId, bitness = IntPtr.Size * 8,
            protocol = "CC3D", requestedTransport = "CyApi EP2 OUT / EP6 IN", operation = moving ? "move" : "read",
            request.DevicePath, nativeAxis0 = request.XAxis, nativeAxis1 = request.YAxis,
            request.TargetXmm, request.TargetYmm, request.RequireExternalInPosition,
            request.RequireEncoderFeedback, request.SettleMilliseconds,
            request.CompletionTimeoutMilliseconds, request.UseImmediateMotionDiagnostic,
            request.ForbidAxisMotion, request.AllowSoftLimitRecovery,
            request.ConcurrentAxes, request.SingleAxisIndex, request.ExpectedInitialPulses,
            request.ExpectedInitialPosition, request.RotarySettings,
            request.RequireConfiguredRotaryInputs,
            physicalUnitsVerified = false, physicalPositionVerified = false
        });
    }

    internal static bool MayRecordFrame(byte opcode) => opcode is
        0x11 or 0x18 or 0x2F or 0x34 or 0x48 or 0x4C or 0x6B or 0x6D or
        0x7C or 0x7D or 0x84 or 0x86 or 0x87 or 0x8D or 0x90 or 0x93 or
        0x9D or 0x9F or 0xA4 or 0xA7 or 0xB7 or 0xB8 or 0xB9 or 0xBE or
        0xC3 or 0xC5 or 0xC6 or 0xC8 or 0xD4 or 0xD7 or 0xE1 or 0xE3 or
        0xE5 or 0xEB;

    internal static string? SafeFrameHex(byte[]? bytes)
    {
        if (bytes is not { Length: >= 2 } || !MayRecordFrame(bytes[0])) return null;
        if (bytes[0] == 0x6B)
            return bytes.Length is 2 or 4 ? Convert.ToHexString(bytes) : null;
        var declared = bytes[1];
        // Byte 1 is the declared length, accepted only from 2 to 32 and within the buffer.
        if (declared < 2 || declared > 32 || declared > bytes.Length) return null;
        // Rounds an odd length up to even, capped at the buffer: declared 5 in an 8-byte buffer
        // gives 6 bytes, and in a 5-byte buffer gives 5.
        int PaddedLength(int value) => Math.Min(bytes.Length, value + (value & 1));
        var length = PaddedLength(declared);
        return Convert.ToHexString(bytes.AsSpan(0, length));
    }

    internal void Transfer(CC3DUsbTransferEvidence evidence)
    {
        Write("usb_transfer", new {
            evidence.Transaction, evidence.Phase, endpoint = $"0x{evidence.Endpoint:X2}",
            opcode = $"0x{evidence.Opcode:X2}", evidence.RequestedBytes, evidence.CompletedBytes,
            evidence.WriteCompleted, evidence.ElapsedMilliseconds,
            frame = MayRecordFrame(evidence.Opcode) ? SafeFrameHex(evidence.Bytes) : (string?)null,
            evidence.Error });
    }

    internal void ApiFrame(string phase, byte[]? bytes, string? error = null)
    {
        // A null or empty frame is logged as opcode 0x00 with a null frame.
        var opcode = bytes is { Length: > 0 } ? bytes[0] : (byte)0;
        Write(phase, new { opcode = $"0x{opcode:X2}", length = bytes?.Length,
            frame = SafeFrameHex(bytes), error });
    }

    internal void Write(string phase, object? data)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // After 100000 entries nothing more is numbered; a failed TryWrite has already
            // consumed a number, so a gap in sequence marks a dropped entry.
            if (_sequence >= 100000 || !_queue.Writer.TryWrite(
                (DateTimeOffset.Now, ++_sequence, phase, data)))
                _incomplete = true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Lock re-entry lets Write take _gate again, and it runs before _disposed is set so
            // the closing entry is not rejected.
            Write("audit_closed", null);
            _disposed = true;
            _queue.Writer.TryComplete();
        }
        // On timeout the pump may still be writing; the flag is then set only in memory.
        try { if (!_pump.Wait(2000)) _incomplete = true; }
        catch { _incomplete = true; }
    }
}

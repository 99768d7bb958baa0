/*
 * Defines value records for CC3D encoded positions and native calibration results, and a USB
 * transport decorator for tiled jobs that runs every wire operation one at a time and runs live
 * safety checks before chosen frame batches reach the board. Writes and EP2/EP6 exchanges pass
 * through one semaphore. The outgoing batch is scanned frame by frame. If it holds a listed
 * opcode, a six-byte 0xAE frame with a nonzero tail, or a 0x3C/0x3E frame after 50 ms without a
 * check, three checks run first over the same inner transport while the gate is still held: the
 * interlock callback, optional motion-guard queries and an IO read. A failed check throws before
 * the batch is sent.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TELVIBEX.Occt;
namespace TELVIBEX.Laser.Protocol.CC3D;
/// <summary>Encoded X/Y/Z position with optional base focus and field focus DAC values.</summary>
public readonly record struct CC3DEncodedPosition(
    short X,
    short Y,
    short Z,
    long? BaseFocusDac = null,
    int? FieldFocusDeltaDac = null);
/// <summary>Exact native payload for one retained workflow dot and its run-unique commanded point.</summary>
public readonly record struct CC3DNativeCalibrationDotPoint(
    Pnt CommandPositionMm,
    Pnt SourcePosition,
    Pnt MappedPosition);

/// <summary>Curve-focus event from a native CC3D calibration run.</summary>
public readonly record struct CC3DNativeCalibrationCurveFocusEvent(
    int GroupIndex,
    int TrackIndex,
    int PassIndex,
    short FocusS);

/// <summary>Exact plan-space return target for the separate native keep-active real-job run.</summary>
public sealed record CC3DNativeCalibrationReturnTarget(
    double XMm,
    double YMm,
    double ZMm,
    short X,
    short Y,
    short Z);

internal sealed class CC3DTiledSafetyTransport : ICC3DUsbTransport, ICC3DPrequeuedUsbTransport
{
    private readonly ICC3DUsbTransport _inner;
    private readonly Func<bool> _safetyCheck;
    private readonly Func<ushort, bool> _inputSafetyCheck;
    private readonly CC3DTiledMotionGuard? _motionGuard;
    private readonly Func<long> _milliseconds;
    /// <summary>
    /// Held for the whole of each public wire call, including the safety queries it issues. This
    /// keeps another caller's frames from landing between a check and the batch it approves.
    /// </summary>
    private readonly SemaphoreSlim _wireGate = new(1, 1);
    /// <summary>
    /// Tick of the last passed live check, or -1 before any. It only throttles checks for batches
    /// marked by 0x3C/0x3E frames.
    /// </summary>
    private long _lastInputCheck = -1;
    private bool _disposed;

    /// <summary>
    /// Builds the inner transport through board selection over a CyApi transport and uses the
    /// default tick source.
    /// </summary>
    internal CC3DTiledSafetyTransport(
        Func<bool> safetyCheck,
        Func<ushort, bool> inputSafetyCheck,
        CC3DTiledMotionGuard? motionGuard = null)
        : this(
            CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(true, true, true)),
            safetyCheck,
            inputSafetyCheck,
            motionGuard: motionGuard)
    {
    }

    internal CC3DTiledSafetyTransport(
        ICC3DUsbTransport inner,
        Func<bool> safetyCheck,
        Func<ushort, bool> inputSafetyCheck,
        Func<long>? milliseconds = null,
        CC3DTiledMotionGuard? motionGuard = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _safetyCheck = safetyCheck ?? throw new ArgumentNullException(nameof(safetyCheck));
        _inputSafetyCheck = inputSafetyCheck
                            ?? throw new ArgumentNullException(nameof(inputSafetyCheck));
        _motionGuard = motionGuard;
        // Defaults to Environment.TickCount64, so the 50 ms throttle is measured on a monotonic
        // millisecond clock. A different source can be passed in.
        _milliseconds = milliseconds ?? (() => Environment.TickCount64);
    }

    public bool IsOpen => !_disposed && _inner.IsOpen;

    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _inner.OpenAsync(devicePath, ct);
    }

    public async Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Empty batches are rejected here, though the frame scan alone would return false for
        // them.
        if (data.Length == 0)
        {
            throw new ArgumentException("A CC3D frame is required.", nameof(data));
        }

        // The gate is taken before the disposed check, so Dispose, which also takes the gate,
        // cannot run in between.
        await EnterWireAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (RequiresInputCheck(data))
            {
                await CheckLiveInputsAsync(ct).ConfigureAwait(false);
                // Stamped only after every check in CheckLiveInputsAsync has passed.
                _lastInputCheck = _milliseconds();
            }

            await _inner.WriteEp2Async(data, ct).ConfigureAwait(false);
        }
        finally
        {
            _wireGate.Release();
        }
    }

    private async Task EnterWireAsync(CancellationToken token)
    {
        try
        {
            // A cancel while waiting becomes the boundary's canceled exception. Other
            // OperationCanceledExceptions pass through unchanged.
            await _wireGate.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw CC3DUsbRequestBoundary.Canceled(token);
        }
    }

    /// <summary>
    /// Walks the batch as back-to-back frames. Byte 0 is the opcode and byte 1 the length, which
    /// must be at least 2 and is rounded up to even: a length byte of 5 gives a 6-byte frame. A
    /// truncated or malformed frame reached by the scan throws, so that batch is never sent.
    /// </summary>
    private bool RequiresInputCheck(byte[] data)
    {
        var retainedPhase = false;
        var offset = 0;
        while (offset < data.Length)
        {
            if (offset + 2 > data.Length || data[offset + 1] < 2)
            {
                throw new ArgumentException("A complete CC3D frame batch is required.", nameof(data));
            }

            var opcode = data[offset];
            var frameLength = data[offset + 1] + (data[offset + 1] & 1);
            if (offset + frameLength > data.Length)
            {
                throw new ArgumentException("A complete CC3D frame batch is required.", nameof(data));
            }

            // Any of these opcodes forces a check at once, ignoring the throttle.
            if (opcode is 0x85 or 0x86 or 0x90 or 0x93)
            {
                return true;
            }

            // A 0xAE frame of exactly six bytes forces a check when either of its last two bytes
            // is nonzero. An all-zero tail does not.
            if (opcode == 0xae && frameLength == 6
                && (data[offset + 4] != 0 || data[offset + 5] != 0))
            {
                return true;
            }

            // 0x3C/0x3E frames only mark the batch. They lead to a check when the scan ends with
            // no earlier match and the throttle allows it.
            retainedPhase = retainedPhase || opcode is 0x3c or 0x3e;
            offset += frameLength;
        }

        // With the last check at tick 1000, a batch at 1040 gives 40 and is not checked, while one
        // at 1050 is.
        return retainedPhase && (_lastInputCheck < 0 || _milliseconds() - _lastInputCheck >= 50);
    }

    public async Task<int> ExchangeEp2Ep6Async(
        byte[] request,
        byte[] response,
        int timeoutMilliseconds,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);

        await EnterWireAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Exchanges work only when the inner transport also supports prequeued exchanges.
            // Otherwise this throws before any check runs.
            if (_inner is not ICC3DPrequeuedUsbTransport exchange)
            {
                throw new NotSupportedException(
                    "The tiled List transport requires EP6 prequeued exchanges.");
            }

            if (RequiresInputCheck(request))
            {
                await CheckLiveInputsAsync(ct).ConfigureAwait(false);
                _lastInputCheck = _milliseconds();
            }

            return await exchange.ExchangeEp2Ep6Async(
                request,
                response,
                timeoutMilliseconds,
                ct).ConfigureAwait(false);
        }
        finally
        {
            _wireGate.Release();
        }
    }

    /// <summary>
    /// Checks run in this order: interlock callback, motion guard, IO read. The interlock is read
    /// again after the inputs, so a change during the queries still stops the batch.
    /// </summary>
    private async Task CheckLiveInputsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!_safetyCheck())
        {
            throw new InvalidOperationException(
                "The tiled CC3D job lost its safety interlock.");
        }

        if (_motionGuard != null)
        {
            await CheckFrozenMotionTargetAsync(ct).ConfigureAwait(false);
        }

        var response = new byte[256];
        int bytesRead;
        // Uses one prequeued exchange when available, else a write followed by a separate read
        // with a 500 ms timeout.
        if (_inner is ICC3DPrequeuedUsbTransport prequeued)
        {
            bytesRead = await prequeued.ExchangeEp2Ep6Async(
                [0x9d, 4, 0, 0],
                response,
                500,
                ct).ConfigureAwait(false);
        }
        else
        {
            await _inner.WriteEp2Async([0x9d, 4, 0, 0], ct)
                .ConfigureAwait(false);
            bytesRead = await _inner.ReadEp6Async(response, 0, response.Length, 500, ct)
                .ConfigureAwait(false);
        }

        if (bytesRead <= 0)
        {
            throw new TimeoutException("CC3D live safety input query did not respond.");
        }

        var payload = CC3DFrameCodec.DecodeStandardResponse(
            CC3DOpcode.ReadIo,
            response,
            bytesRead);
        // Decoding runs first, so a decode error surfaces before this size check. Only a six-byte
        // reply with a four-byte payload passes.
        if (bytesRead != 6 || payload.Length != 4)
        {
            throw new IOException("CC3D live safety input query returned an invalid response.");
        }

        // Only the low 16 bits of the big-endian word are kept. If bit 0x8000 is set, the job
        // stops before the caller's input predicate is consulted.
        var inputs = (ushort)CC3DBigEndian.ReadUInt32(payload.Span);
        ct.ThrowIfCancellationRequested();
        if ((inputs & 0x8000) != 0 || !_inputSafetyCheck(inputs) || !_safetyCheck())
        {
            throw new InvalidOperationException("CC3D live inputs stopped the tiled job.");
        }
    }

    /// <summary>
    /// Requires _motionGuard to be non-null. The four-byte 0xC6 reply must read as zero before any
    /// position is compared with the frozen target.
    /// </summary>
    private async Task CheckFrozenMotionTargetAsync(CancellationToken ct)
    {
        var target = _motionGuard!.Target;
        var status = await QueryMotionFeedbackAsync(
            0xc6,
            [0, 0],
            4,
            ct).ConfigureAwait(false);
        if (CC3DBigEndian.ReadUInt32(status.Span) != 0)
        {
            throw new InvalidOperationException("CC3D mechanical axes are no longer idle at the tile target.");
        }

        // When a single axis is set, only that axis's pulses are compared, against target.XPulses.
        // The in-position and encoder checks below are then skipped.
        if (_motionGuard.AxisIndex is { } single)
        {
            // The fourth axis is not in the 0xD4 reply, and its own read has no known wire byte,
            // so the encoder refuses it and nothing fires on it.
            var pulses = single == 3
                ? await QueryMotionFeedbackAsync((byte)CC3DOpcode.MotorPosition, [0, 3], 4, ct).ConfigureAwait(false)
                : (await QueryMotionFeedbackAsync(0xd4, [], 12, ct).ConfigureAwait(false))[(single * 4)..];
            // Axis 1 reads the Int32 at bytes 4 to 7 of the 12-byte 0xD4 reply. Axis 0 reads bytes
            // 0 to 3.
            if (CC3DBigEndian.ReadInt32(pulses.Span) != target.XPulses)
            {
                throw new InvalidOperationException("CC3D axis position changed after it was confirmed.");
            }
            return;
        }

        // Otherwise X and Y are the first two Int32s of the 12-byte reply. The third value is not
        // compared.
        var axes = await QueryMotionFeedbackAsync(
            0xd4,
            [],
            12,
            ct).ConfigureAwait(false);
        if (CC3DBigEndian.ReadInt32(axes.Span) != target.XPulses
            || CC3DBigEndian.ReadInt32(axes.Span[4..]) != target.YPulses)
        {
            throw new InvalidOperationException("CC3D mechanical position changed after the tile move completed.");
        }

        if (_motionGuard.RequireExternalInPosition)
        {
            // Axes 0 and 1 must each report exactly 1.
            for (var axis = (ushort)0; axis < 2; axis++)
            {
                var inPosition = await QueryMotionFeedbackAsync(
                    0xbe,
                    [0, (byte)axis],
                    2,
                    ct).ConfigureAwait(false);
                if (CC3DBigEndian.ReadUInt16(inPosition.Span) != 1)
                {
                    throw new InvalidOperationException("CC3D external in-position confirmation was lost before tile execution.");
                }
            }
        }

        // Tolerances are in encoder counts per axis. Target encoder counts must be set when this
        // flag is on, or Value throws.
        if (_motionGuard.RequireEncoderFeedback)
        {
            var encoder = await QueryMotionFeedbackAsync(
                0xc8,
                [0, 0],
                12,
                ct).ConfigureAwait(false);
            if (!EncoderMatches(
                    CC3DBigEndian.ReadInt32(encoder.Span),
                    target.XEncoderCounts!.Value,
                    _motionGuard.XEncoderToleranceCounts)
                || !EncoderMatches(
                    CC3DBigEndian.ReadInt32(encoder.Span[4..]),
                    target.YEncoderCounts!.Value,
                    _motionGuard.YEncoderToleranceCounts))
            {
                throw new InvalidOperationException("CC3D encoder position drifted after the tile move completed.");
            }
        }
    }

    /// <summary>
    /// Sends one encoded request and returns its decoded payload. The payload must be exactly
    /// payloadLength bytes in a reply of payloadLength + 2 bytes: the 12-byte 0xD4 reply needs 14
    /// bytes read.
    /// </summary>
    private async Task<ReadOnlyMemory<byte>> QueryMotionFeedbackAsync(
        byte opcode,
        byte[] payload,
        int payloadLength,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var request = CC3DFrameCodec.EncodeRequest(
            opcode,
            (ReadOnlySpan<byte>)payload);
        var response = new byte[256];
        int bytesRead;
        if (_inner is ICC3DPrequeuedUsbTransport prequeued)
        {
            bytesRead = await prequeued.ExchangeEp2Ep6Async(
                request,
                response,
                500,
                ct).ConfigureAwait(false);
        }
        else
        {
            await _inner.WriteEp2Async(request, ct).ConfigureAwait(false);
            bytesRead = await _inner.ReadEp6Async(response, 0, response.Length, 500, ct)
                .ConfigureAwait(false);
        }

        if (bytesRead <= 0)
        {
            throw new TimeoutException(
                $"CC3D tile motion guard received no response to 0x{opcode:X2}.");
        }

        var decoded = CC3DFrameCodec.DecodeStandardResponse(
            (CC3DOpcode)opcode,
            response,
            bytesRead);
        if (bytesRead != payloadLength + 2 || decoded.Length != payloadLength)
        {
            throw new IOException(
                $"CC3D tile motion guard received invalid 0x{opcode:X2} feedback.");
        }

        return decoded;
    }

    /// <summary>
    /// Widened to long so the difference cannot overflow. Actual 105 against expected 100 with
    /// tolerance 5 matches, and 106 does not.
    /// </summary>
    private static bool EncoderMatches(int actual, int expected, int tolerance) =>
        Math.Abs((long)actual - expected) <= tolerance;

    /// <summary>
    /// Plain reads run no checks but still wait on the gate, so they cannot overlap a write or a
    /// check.
    /// </summary>
    public async Task<int> ReadEp6Async(
        byte[] buffer,
        int offset,
        int count,
        int timeoutMilliseconds,
        CancellationToken ct = default)
    {
        await EnterWireAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await _inner.ReadEp6Async(
                buffer,
                offset,
                count,
                timeoutMilliseconds,
                ct).ConfigureAwait(false);
        }
        finally
        {
            _wireGate.Release();
        }
    }

    /// <summary>
    /// Waits on the gate synchronously, blocking the thread until any in-flight async call releases
    /// it.
    /// </summary>
    public void ResetPipes()
    {
        _wireGate.Wait();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _inner.ResetPipes();
        }
        finally
        {
            _wireGate.Release();
        }
    }

    /// <summary>
    /// Takes the gate, so disposal waits for in-flight calls. A second call returns without
    /// disposing the inner transport again.
    /// </summary>
    public void Dispose()
    {
        _wireGate.Wait();
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _inner.Dispose();
        }
        finally
        {
            _wireGate.Release();
        }
    }
}

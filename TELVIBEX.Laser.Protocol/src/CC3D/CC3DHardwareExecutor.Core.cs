using TELVIBEX.Common;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>EP6 wait for one standard reply.</summary>
    private const int ExchangeTimeoutMilliseconds = 2000;

    /// <summary>Guards the active-run fields (transport, stop owner, list session, flags).</summary>
    private readonly object _activeGate = new();

    /// <summary>One run (execution, origin return, test, I/O) at a time.</summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>Serializes the shutdown writes of a stop with the run's own cleanup.</summary>
    private readonly SemaphoreSlim _shutdownGate = new(1, 1);

    /// <summary>The attached board's transport, or the stand-in board when none is attached.</summary>
    internal CC3DHardwareExecutor()
        : this(() => CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(usePolling: true, useOnePipe: true)))
    {
    }

    internal CC3DHardwareExecutor(
        Func<ICC3DUsbTransport> transportFactory,
        Func<CC3DExecutionRequest, CC3DMarkingAudit?>? auditFactory = null)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _auditFactory = auditFactory;
    }

    /// <summary>
    /// Stops the active run: its owner is cancelled and, once its transport is open, the list is
    /// stopped and the dark gates are written. A run that has not opened its transport yet is
    /// only cancelled; the request is kept for it.
    /// </summary>
    internal async Task StopAsync()
    {
        ICC3DUsbTransport? transport;
        CancellationTokenSource? stop;
        lock (_activeGate)
        {
            transport = _activeTransport;
            stop = _activeStop;
            if (transport is null) _pendingStopOwner = stop;
        }
        if (stop is null) return;
        if (transport is null)
        {
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
            return;
        }
        await ShutdownActiveAsync(transport, stop).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the executor disposed and cancels a run still in progress; that run shuts its own
    /// transport down and releases its gates.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? stop;
        lock (_activeGate)
        {
            if (_disposed) return;
            _disposed = true;
            stop = _activeStop;
        }
        try { stop?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static CC3DPayloadWriter W() => new();

    private static byte[] Frame(CC3DOpcode opcode, CC3DPayloadWriter payload) =>
        CC3DFrameCodec.EncodeRequest(opcode, payload.ToArray());

    /// <summary>The laser mode frame for preview; the flags go out least significant byte first.</summary>
    private static byte[] PreviewModeFrame(uint modeFlags) =>
        Frame(CC3DOpcode.LaserSetMode, W().U8((byte)modeFlags).U8((byte)(modeFlags >> 8))
            .U8((byte)(modeFlags >> 16)).U8((byte)(modeFlags >> 24)));

    /// <summary>Writes one EP2 transfer and returns the number of frames it holds.</summary>
    private static async Task<int> WriteAsync(ICC3DUsbTransport transport, byte[] frames, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(frames);
        await transport.WriteEp2Async(frames, token).ConfigureAwait(false);
        int count = 0;
        // Frames are back to back; the length byte is rounded up to an even size.
        for (int offset = 0; offset + 1 < frames.Length; count++)
        {
            int length = frames[offset + 1] + (frames[offset + 1] & 1);
            if (length < 2) break;
            offset += length;
        }
        return Math.Max(1, count);
    }

    /// <summary>Sends one request and returns its EP6 reply, trimmed to the bytes received.</summary>
    internal static async Task<byte[]> ExchangeAsync(ICC3DUsbTransport transport, byte[] request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(transport);
        var response = new byte[64];
        int read = transport is ICC3DPrequeuedUsbTransport exchange
            ? await exchange.ExchangeEp2Ep6Async(request, response, ExchangeTimeoutMilliseconds, token).ConfigureAwait(false)
            : await transport.TransactEp6FirstAsync(request, response, 0, response.Length, ExchangeTimeoutMilliseconds, token).ConfigureAwait(false);
        if (read <= 0)
            throw new TimeoutException($"No CC3D response for 0x{request[0]:X2}.");
        if (read > response.Length)
            throw new CC3DProtocolException("CC3D returned an invalid response count.");
        Array.Resize(ref response, read);
        return response;
    }

    /// <summary>Throws unless the lease is still the current one for this capability.</summary>
    internal static void EnsureCurrentOperationLease(IDisposable lease, LaserOperationCapability capability, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out var current) ||
            current.IsCancellationRequested)
            throw new UnauthorizedAccessException("The CC3D operation lease is no longer current.");
    }

    private void ThrowIfStopped(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        token.ThrowIfCancellationRequested();
    }

    /// <summary>A recovery continues only while its run's stop owner is not cancelled.</summary>
    private void EnsureRecoveryNotStopped(CancellationTokenSource stop, CancellationToken token)
    {
        ThrowIfStopped(token);
        if (stop.IsCancellationRequested)
            throw new OperationCanceledException("The CC3D run was stopped.", stop.Token);
    }

    /// <summary>Reads and discards replies left on EP6 from before this channel was opened.</summary>
    private static async Task DrainInitialRepliesAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        var buffer = new byte[64];
        // A quiet pipe answers the first short read with nothing; a bounded number of stale
        // replies is read away.
        for (int read = 0; read < 16; read++)
            if (await transport.ReadEp6Async(buffer, 0, buffer.Length, 20, token).ConfigureAwait(false) <= 0)
                return;
    }

    /// <summary>
    /// Reads the running main-firmware version and the board's own authentication, and returns the
    /// version only when the board reports Pass with control allowed.
    /// </summary>
    private static async Task<uint> RequireRuntimeAuthorizationAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        uint firmware = CC3DFirmwareUpdateProtocol.ParseFirmwareVersion(
            await ExchangeAsync(transport, CC3DFirmwareUpdateProtocol.EncodeFirmwareVersionQuery(), token).ConfigureAwait(false));
        var authentication = CC3DFirmwareUpdateProtocol.ParseAuthentication(
            await ExchangeAsync(transport, CC3DFirmwareUpdateProtocol.EncodeAuthenticationQuery(), token).ConfigureAwait(false));
        if (authentication.RawVerdict != CC3DAuthVerdict.Pass || !authentication.ControlAllowed)
            throw new UnauthorizedAccessException(
                $"CC3D board authentication is {authentication.RawVerdict} (control allowed: {authentication.ControlAllowed}); nothing was configured.");
        return firmware;
    }

    /// <summary>
    /// Reads the summary status and requires an idle board: program ready, and nothing set beyond
    /// the flags an idle board keeps from its last job.
    /// </summary>
    private static async Task<CC3DSummaryStatus> RequireIdleBeforeConfigurationAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        byte[] reply = await ExchangeAsync(transport, CC3DListProtocol.QueryTaskStatus(), token).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeTaskStatus(reply, reply.Length);
        if ((status & CC3DSummaryStatus.ProgramReady) == 0 || (status & ~IdleRecoveryFlags) != 0)
            throw new CC3DHostPreStartRejectedException(
                $"CC3D board is not idle (status 0x{(ushort)status:X4}); nothing was configured.");
        return status;
    }

    /// <summary>Writes the two analog output codes (DA channels 2 and 3) and returns the frame count.</summary>
    private static async Task<int> WriteAnalogPairAsync(ICC3DUsbTransport transport, ushort channel2, ushort channel3, CancellationToken token)
    {
        int frames = await WriteAsync(transport, Frame(CC3DOpcode.DacWriteOutput, W().U16(2).U16(channel2)), token).ConfigureAwait(false);
        frames += await WriteAsync(transport, Frame(CC3DOpcode.DacWriteOutput, W().U16(3).U16(channel3)), token).ConfigureAwait(false);
        return frames;
    }

    /// <summary>
    /// A shutdown write that must not throw: false when it failed (an owned transport records the
    /// failure itself).
    /// </summary>
    private static async Task<bool> TryWriteSafetyFrameAsync(ICC3DUsbTransport transport, byte[] frame)
    {
        try
        {
            await transport.WriteEp2Async(frame, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("CC3D.Safety.WriteFailed", Convert.ToHexString(frame), exception: ex);
            return false;
        }
    }

    /// <summary>
    /// Reads one input snapshot, confirms the connection is still the one checked, reports the
    /// snapshot and refuses it when the input check rejects it.
    /// </summary>
    private static async Task CheckIdleRecoveryInputsAsync(
        ICC3DUsbTransport transport,
        IDisposable lease,
        Func<ushort, bool>? inputCheck,
        Action ensureCurrent,
        CancellationToken token,
        Action<uint>? inputsObserved)
    {
        token.ThrowIfCancellationRequested();
        byte[] response = await ExchangeAsync(transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
        if (response.Length != 6 || payload.Length != 4)
            throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
        // A snapshot from a connection that changed meanwhile is never judged.
        ensureCurrent?.Invoke();
        uint inputs = CC3DBigEndian.ReadUInt32(payload.Span);
        inputsObserved?.Invoke(inputs);
        // Only the low 16 bits are inputs.
        if (inputCheck?.Invoke((ushort)inputs) == false)
            throw new CC3DHostPreStartRejectedException("上位机读取到已启用的输入互锁，未启动。");
    }
    /// <summary>
    /// Reads the XYZ command position (0xA1): an empty request answered by X, Y and Z as three
    /// big-endian signed 16-bit values.
    /// </summary>
    private static async Task<CC3DEncodedPosition> ReadOpticalCommandPositionAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport,
            CC3DFrameCodec.EncodeRequest(CC3DOpcode.ReadPositionHighSpeed, ReadOnlySpan<byte>.Empty), token).ConfigureAwait(false);
        var data = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadPositionHighSpeed, response, response.Length);
        if (data.Length != 6) throw new CC3DProtocolException("Invalid A1 command position response.");
        return new CC3DEncodedPosition(
            CC3DBigEndian.ReadInt16(data.Span),
            CC3DBigEndian.ReadInt16(data.Span[2..]),
            CC3DBigEndian.ReadInt16(data.Span[4..]));
    }

    /// <summary>
    /// Moves the galvo dark to a command position and confirms it by readback; the steps, checks
    /// and audit event are those of <see cref="OpticalDarkPositionAsync"/>.
    /// </summary>
    private static Task MoveDarkPositionAsync(
        ICC3DUsbTransport transport,
        CC3DEncodedPosition target,
        Mm3dCorGrid grid,
        Func<bool> canMove,
        CC3DMarkingAudit? audit,
        string reason,
        CancellationToken ct,
        bool xyOnly = false,
        bool keepScanAtPosition = false) =>
        OpticalDarkPositionAsync(grid, target, xyOnly, transport, ct, audit, canMove, reason, keepScanAtPosition);

    /// <summary>
    /// Writes the polygon delay (the 6-byte 0x72 form: delay in microseconds, then the mode, 0 for
    /// no delay and 2 otherwise) and returns the frame count.
    /// </summary>
    private static Task<int> ConfigurePolygonDelayAsync(ICC3DUsbTransport transport, ushort microseconds, CancellationToken token) =>
        WriteAsync(transport, Frame(CC3DOpcode.NormalizedCorrectionGrid,
            W().U16(microseconds).U16(microseconds == 0 ? (ushort)0 : (ushort)2)), token);

    /// <summary>Requires the mechanical axes to be stopped: the motor status word must read zero.</summary>
    private static async Task RequireRotaryEngineIdleAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, Frame(CC3DOpcode.MotorStatus, W().U16(0)), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorStatus, response, response.Length);
        if (payload.Length != 4 || CC3DBigEndian.ReadUInt32(payload.Span) != 0u)
            throw new CC3DHostPreStartRejectedException("机械轴尚未停止，本次操作未开始。");
    }
    /// <summary>
    /// One summary status exchange after a correction commit or configuration write: the board
    /// must be program ready with the correction valid. Returns the status read; the audit event
    /// says whether a Polygon settings run asked.
    /// </summary>
    private static async Task<CC3DSummaryStatus> RequireCorrectionActiveAfterCommitAsync(
        ICC3DUsbTransport transport,
        CC3DMarkingAudit? audit = null,
        CancellationToken ct = default,
        bool afterWrite = false,
        bool polygonRun = false)
    {
        byte[] reply = await ExchangeAsync(transport, CC3DListProtocol.QueryTaskStatus(), ct).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeTaskStatus(reply, reply.Length);
        bool active = (status & CC3DSummaryStatus.ProgramReady) != 0 && (status & CC3DSummaryStatus.CorrectionInvalid) == 0;
        audit?.Write(afterWrite ? "correction_active_after_write" : "correction_active_after_commit", new
        {
            status = $"0x{(ushort)status:X4}", active, polygonRun, physicalOutputVerified = false,
        });
        if (!active)
            throw new CC3DHostPreStartRejectedException(
                $"CC3D correction is not active (status 0x{(ushort)status:X4}); nothing was started.");
        return status;
    }

    /// <summary>
    /// Writes the plan's 0x72 frames (BEGIN, DATA, COMMIT) in order, then waits the plan's
    /// settling time.
    /// </summary>
    private static async Task DownloadCorrectionGridAsync(ICC3DUsbTransport transport, Mm3dGridDownloadPlan plan, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        foreach (var frame in plan.Frames)
            await WriteAsync(transport, frame, ct).ConfigureAwait(false);
        if (plan.StabilizationMilliseconds > 0)
            await Task.Delay(plan.StabilizationMilliseconds, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the shutdown gates that must never throw: laser disable, guide light off, scan
    /// disable, the dark laser mode (the preview's dark flags, else 0) and, when this run owns
    /// the polygon configuration, a zero polygon delay. The list is aborted first when it was not
    /// confirmed stopped, or always with force (nothing is known about the board's state yet).
    /// Returns false when any write failed; an owned transport records the failure itself.
    /// </summary>
    private static async Task<bool> WriteDarkGatesAsync(
        ICC3DUsbTransport transport,
        uint? darkModeFlags,
        bool listStopped = true,
        bool ownsPolygonConfiguration = false,
        bool force = false)
    {
        bool written = true;
        if (force || !listStopped)
            written &= await TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.Abort, W().I16(0))).ConfigureAwait(false);
        written &= await TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.LaserDisable, W().U16(0))).ConfigureAwait(false);
        written &= await TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.GuideLight, W().I16(0))).ConfigureAwait(false);
        written &= await TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.GalvoScanEnable, W().U16(0))).ConfigureAwait(false);
        written &= await TryWriteSafetyFrameAsync(transport, PreviewModeFrame(darkModeFlags ?? 0u)).ConfigureAwait(false);
        if (ownsPolygonConfiguration)
            written &= await TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.NormalizedCorrectionGrid, W().U16(0).U16(0))).ConfigureAwait(false);
        return written;
    }
    /// <summary>
    /// Stops the rotary jog (0xC5 with the rotary axis 3, the frame C5 03 03 00) as a shutdown
    /// write that must not throw; an owned transport records a failure itself.
    /// </summary>
    private static Task<bool> StopConcurrentRotaryAsync(ICC3DUsbTransport transport) =>
        TryWriteSafetyFrameAsync(transport, CC3DFrameCodec.EncodeRequest(RotaryJogStop, [3]));
}

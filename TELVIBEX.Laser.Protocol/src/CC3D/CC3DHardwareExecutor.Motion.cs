using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The mechanical-axis steps of the CC3D stage executors (<see cref="CC3DSingleAxisExecutor"/>,
/// <see cref="CC3DXYStageExecutor"/>). Every channel they use is opened here and passes the same
/// board authentication as an execution before anything else is sent.
/// </summary>
internal sealed partial class CC3DHardwareExecutor
{
    /// <summary>
    /// Opens the channel, reads away stale replies and requires the board's authentication; a board
    /// that does not pass is sent nothing further.
    /// </summary>
    internal static async Task OpenAuthorizedChannelAsync(ICC3DUsbTransport transport, string devicePath, CancellationToken token)
    {
        if (!await transport.OpenAsync(devicePath, token).ConfigureAwait(false))
            throw new IOException("Unable to open the selected CC3D axis channel.");
        await DrainInitialRepliesAsync(transport, token).ConfigureAwait(false);
        _ = await RequireRuntimeAuthorizationAsync(transport, token).ConfigureAwait(false);
    }

    /// <summary>Axis position read (0xD4): an empty request answered by X, Y and Z as big-endian 32-bit pulses.</summary>
    private const byte AxisPositionQuery = 0xD4;

    /// <summary>External in-position read (0xBE) of one axis: 1 when its drive confirms the position.</summary>
    private const byte InPositionQuery = 0xBE;

    /// <summary>
    /// Reads the commanded pulse position of one native axis: axes 0..2 from the 0xD4 read; the
    /// fourth axis is not in that reply, and no file shows the wire byte of its read, so the frame
    /// encoder refuses it.
    /// </summary>
    internal static async Task<int> ReadAxisPulsesAsync(ICC3DUsbTransport transport, int axis, CancellationToken token)
    {
        if ((uint)axis > 3) throw new ArgumentOutOfRangeException(nameof(axis));
        if (axis == 3)
        {
            byte[] reply = await ExchangeAsync(transport, Frame(CC3DOpcode.MotorPosition, W().U16(3)), token).ConfigureAwait(false);
            var data = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorPosition, reply, reply.Length);
            if (data.Length != 4)
                throw new CC3DProtocolException("CC3D axis position response must contain one 32-bit position.");
            return CC3DBigEndian.ReadInt32(data.Span);
        }
        byte[] response = await ExchangeAsync(transport, CC3DFrameCodec.EncodeRequest(AxisPositionQuery, ReadOnlySpan<byte>.Empty), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)AxisPositionQuery, response, response.Length);
        if (payload.Length != 12)
            throw new CC3DProtocolException("CC3D axis position response must contain X, Y and Z.");
        return CC3DBigEndian.ReadInt32(payload.Span[(axis * 4)..]);
    }

    /// <summary>Reads whether the drive of one axis confirms its position.</summary>
    internal static async Task<bool> ReadInPositionAsync(ICC3DUsbTransport transport, int axis, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, CC3DFrameCodec.EncodeRequest(InPositionQuery, [0, (byte)axis]), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)InPositionQuery, response, response.Length);
        if (payload.Length != 2)
            throw new CC3DProtocolException("CC3D in-position response must contain one 16-bit state.");
        return CC3DBigEndian.ReadUInt16(payload.Span) == 1;
    }

    /// <summary>Reads the motor status word; zero means every mechanical axis is stopped.</summary>
    internal static async Task<uint> ReadMotorStatusAsync(ICC3DUsbTransport transport, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, Frame(CC3DOpcode.MotorStatus, W().U16(0)), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorStatus, response, response.Length);
        if (payload.Length != 4)
            throw new CC3DProtocolException("CC3D motor status response must contain one 32-bit word.");
        return CC3DBigEndian.ReadUInt32(payload.Span);
    }

    /// <summary>Reads the count of one physical encoder input (0..2 for X, Y, Z).</summary>
    internal static async Task<int> ReadEncoderCountsAsync(ICC3DUsbTransport transport, int channel, CancellationToken token)
    {
        if (channel is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(channel));
        var input = (RotaryEncoderInput)(channel + 1);
        byte[] response = await ExchangeAsync(transport, CC3DEncoderReadProtocol.Query(input), token).ConfigureAwait(false);
        var readout = CC3DEncoderReadProtocol.Decode(input, response, DateTimeOffset.Now);
        return unchecked((int)(readout.Count ?? throw new CC3DProtocolException("CC3D encoder snapshot carries no count.")));
    }

    /// <summary>
    /// Reads the inputs before motion: a latched STOP (bit 0x8000) or a rejecting input check
    /// refuses it.
    /// </summary>
    internal static async Task CheckMotionInputsAsync(ICC3DUsbTransport transport, Func<ushort, bool>? inputCheck, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
        if (response.Length != 6 || payload.Length != 4)
            throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
        var inputs = unchecked((ushort)CC3DBigEndian.ReadUInt32(payload.Span));
        if ((inputs & 0x8000) != 0 || inputCheck?.Invoke(inputs) == false)
            throw new CC3DHostPreStartRejectedException("上位机读取到已启用的输入互锁，轴未移动。");
    }

    /// <summary>Requires an idle board before motion and returns its summary status.</summary>
    internal static Task<CC3DSummaryStatus> RequireIdleBeforeMotionAsync(ICC3DUsbTransport transport, CancellationToken token) =>
        RequireIdleBeforeConfigurationAsync(transport, token);

    /// <summary>
    /// Writes one axis's motor parameters (0xB8: axis, mode, acceleration, speed and soft range in
    /// pulses) and requires the readback of mode, acceleration and speed to match.
    /// </summary>
    internal static async Task ConfigureAxisAsync(ICC3DUsbTransport transport, int axis, CC3DXYAxisSettings settings, CancellationToken token)
    {
        settings.Validate();
        int acceleration = settings.PulseRate(settings.AccelerationMmPerSecondSquared);
        int speed = settings.PulseRate(settings.SpeedMmPerSecond);
        var (minimum, maximum) = settings.SoftLimitThresholds();
        int range = settings.SoftLimitsEnabled ? Math.Max(Math.Abs(minimum), Math.Abs(maximum)) : 0;
        const ushort mode = CC3DRotaryPositioningSettings.QualifiedAxisMode;
        await WriteAsync(transport, Frame(CC3DOpcode.MotorParameters, W().I16((short)axis).U16(mode).I32(acceleration).I32(speed).I32(range)), token).ConfigureAwait(false);
        byte[] accepted = await ExchangeAsync(transport, Frame(CC3DOpcode.MotorParameters, W().I16((short)axis)), token).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorParameters, accepted, accepted.Length);
        if (payload.Length != 10 || CC3DBigEndian.ReadUInt16(payload.Span) != mode ||
            (int)CC3DBigEndian.ReadUInt32(payload.Span[2..]) != acceleration ||
            (int)CC3DBigEndian.ReadUInt32(payload.Span[6..]) != speed)
            throw new CC3DProtocolException($"CC3D axis {axis} B8 configuration readback did not match.");
    }

    /// <summary>
    /// Runs the motion records as one LIST job and then waits until the motor status reads zero,
    /// polling the read-only observer between reads.
    /// </summary>
    internal static async Task RunMotionAsync(
        ICC3DUsbTransport transport,
        IReadOnlyList<CC3DListCommand> records,
        Func<ushort, bool>? inputCheck,
        int timeoutMilliseconds,
        Func<Func<byte[], CancellationToken, Task<byte[]>>, CancellationToken, Task>? observer,
        CancellationToken token)
    {
        var session = new CC3DListSession(transport);
        await session.RunAsync(records, new CC3DListSessionOptions
        {
            InputSafetyCheck = inputCheck,
            CompletionTimeoutMilliseconds = timeoutMilliseconds,
            ReadOnlyObserverAsync = observer,
        }, token).ConfigureAwait(false);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (await ReadMotorStatusAsync(transport, token).ConfigureAwait(false) != 0)
        {
            if (clock.ElapsedMilliseconds > timeoutMilliseconds)
                throw new TimeoutException("The CC3D axis did not stop within the completion timeout.");
            if (observer is not null)
                await observer((request, ct) => ExchangeAsync(transport, request, ct), token).ConfigureAwait(false);
            await Task.Delay(20, token).ConfigureAwait(false);
        }
    }

    /// <summary>Aborts the board's list after an interrupted motion; a shutdown write that never throws.</summary>
    internal static Task<bool> AbortMotionAsync(ICC3DUsbTransport transport) =>
        TryWriteSafetyFrameAsync(transport, Frame(CC3DOpcode.Abort, W().I16(0)));

    /// <summary>
    /// Clears the known idle latch of the board (the executor's own first-boundary recovery);
    /// any other fault is refused.
    /// </summary>
    internal static Task RecoverIdleFaultAsync(ICC3DUsbTransport transport, Action check, CancellationToken token) =>
        PrepareNewOperationAsync(transport, null, _ => { check(); return Task.CompletedTask; }, () => { }, ct: token, knownFirstBoundary: true);
}

/// <summary>
/// One axis operation at a time on its own authenticated channel: the lease and the caller's
/// safety check are verified before the channel is opened and again before every step;
/// <see cref="StopAsync"/> cancels the running operation and waits for it to end.
/// </summary>
internal sealed class CC3DAxisOperationGate
{
    private readonly Func<ICC3DUsbTransport> _transportFactory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private CancellationTokenSource? _active;
    private bool _disposed;

    internal CC3DAxisOperationGate(Func<ICC3DUsbTransport> transportFactory) =>
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));

    internal async Task<T> RunAsync<T>(
        string? devicePath,
        IDisposable lease,
        Func<bool>? safetyCheck,
        CancellationToken ct,
        Func<ICC3DUsbTransport, Action, CancellationToken, Task<T>> body)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (string.IsNullOrWhiteSpace(devicePath)) throw new ArgumentException("An exact CC3D Device Path is required.", nameof(devicePath));
        lock (_sync) ObjectDisposedException.ThrowIf(_disposed, this);
        Check(ct);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_sync) _active = stop;
        ICC3DUsbTransport? transport = null;
        CC3DFirmwareDeviceLock? deviceLock = null;
        try
        {
            deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(devicePath, TimeSpan.FromSeconds(2), stop.Token).ConfigureAwait(false);
            transport = _transportFactory() ?? throw new IOException("CC3D axis transport is unavailable.");
            Check(stop.Token);
            await CC3DHardwareExecutor.OpenAuthorizedChannelAsync(transport, devicePath, stop.Token).ConfigureAwait(false);
            Check(stop.Token);
            return await body(transport, () => Check(stop.Token), stop.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (_sync) if (_active == stop) _active = null;
            try { transport?.Dispose(); }
            finally
            {
                try { deviceLock?.Dispose(); }
                finally { _gate.Release(); }
            }
        }

        void Check(CancellationToken token)
        {
            CC3DHardwareExecutor.EnsureCurrentOperationLease(lease, LaserOperationCapability.Positioning, token);
            if (safetyCheck?.Invoke() == false)
                throw new InvalidOperationException("The CC3D axis operation is no longer safe; nothing further was sent.");
        }
    }

    internal async Task StopAsync()
    {
        CancellationTokenSource? active;
        lock (_sync) active = _active;
        try { active?.Cancel(); }
        catch (ObjectDisposedException) { }
        // The running operation aborts its own motion; this waits until it has let go.
        await _gate.WaitAsync().ConfigureAwait(false);
        _gate.Release();
    }

    internal void Dispose()
    {
        CancellationTokenSource? active;
        lock (_sync)
        {
            _disposed = true;
            active = _active;
        }
        try { active?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}

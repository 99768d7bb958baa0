namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// One reading of a single mechanical axis: its commanded pulses, the motor status word (zero when
/// every axis is stopped) and, when asked for, the count of a physical encoder input.
/// </summary>
internal readonly record struct CC3DSingleAxisPosition(
    int Pulses,
    uint? MotorStatus = null,
    int? EncoderCounts = null
);

/// <summary>
/// Typed request for one native CC3D axis (0..3: the Z, rotary or extension axis). The target is in
/// the axis settings' logical unit (millimetres, or pulses for a rotary axis at one pulse per unit).
/// </summary>
internal sealed class CC3DSingleAxisRequest
{
    public string? DevicePath { get; init; }
    public int AxisIndex { get; init; }
    public CC3DXYAxisSettings AxisSettings { get; init; } = new();
    public double TargetMm { get; init; }
    /// <summary>The position that must still be read immediately before motion.</summary>
    public int? ExpectedInitialPulses { get; init; }
    public int CompletionTimeoutMilliseconds { get; init; } = 60_000;
    public int SettleMilliseconds { get; init; } = 100;
    public bool RequireExternalInPosition { get; init; } = true;
    public bool AllowSoftLimitRecovery { get; init; }
    /// <summary>True when the axis is rotary; its target is an angle in pulses.</summary>
    public bool IsRotaryAxis { get; init; }
    internal CC3DRotaryPositioningSettings? RotarySettings { get; init; }
    internal bool RequireConfiguredRotaryInputs { get; init; }
    public Func<bool>? SafetyCheck { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
    public Action<CC3DSingleAxisPosition>? PositionObserved { get; init; }
    public Action<CC3DSummaryStatus>? ControllerStatusObserved { get; init; }
    internal Func<Func<byte[], CancellationToken, Task<byte[]>>, CancellationToken, Task>? ReadOnlyObserverAsync { get; init; }

    /// <summary>
    /// The native axis must be 0..3 and its settings valid; the target must convert to pulses
    /// and lie inside the soft limits (outside them only as a recovery move back toward them).
    /// Returns the target in pulses.
    /// </summary>
    internal int TargetPulses(double currentMm)
    {
        if ((uint)AxisIndex > 3)
            throw new ArgumentOutOfRangeException(nameof(AxisIndex), "A CC3D axis index is 0..3.");
        AxisSettings.Validate();
        CC3DXYStageExecutor.ValidateTarget(AxisSettings, currentMm, TargetMm, AllowSoftLimitRecovery);
        return AxisSettings.ToPulses(TargetMm);
    }
}

/// <summary>
/// Moves, homes, reads and recovers one mechanical axis through the CC3D board. Each operation
/// opens its own channel through the executor's authenticated board path.
/// </summary>
internal sealed class CC3DSingleAxisExecutor : IDisposable
{
    private readonly CC3DAxisOperationGate _operations;

    internal CC3DSingleAxisExecutor()
        : this(() => CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(usePolling: true, useOnePipe: true)))
    {
    }

    internal CC3DSingleAxisExecutor(Func<ICC3DUsbTransport> transportFactory) =>
        _operations = new CC3DAxisOperationGate(transportFactory);

    internal Task<CC3DSingleAxisPosition> ReadPositionAsync(CC3DSingleAxisRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, (transport, check, token) => ReadAsync(transport, request, null, token));

    internal Task<CC3DSingleAxisPosition> ReadEncoderPositionAsync(CC3DSingleAxisRequest request, int encoderChannel, IDisposable lease, CancellationToken ct)
    {
        if (encoderChannel is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(encoderChannel));
        return Run(request, lease, ct, (transport, check, token) => ReadAsync(transport, request, encoderChannel, token));
    }

    internal Task<CC3DSingleAxisPosition> MoveToAsync(CC3DSingleAxisRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, async (transport, check, token) =>
        {
            var initial = await PrepareMotionAsync(transport, request, check, token).ConfigureAwait(false);
            int target = request.TargetPulses(request.AxisSettings.ToMillimeters(initial.Pulses));
            if (target == initial.Pulses) return initial;
            await CC3DHardwareExecutor.ConfigureAxisAsync(transport, request.AxisIndex, request.AxisSettings, token).ConfigureAwait(false);
            return await MoveAsync(transport, request, check,
                [CC3DListProtocol.MotorMoveTo((byte)request.AxisIndex, false, target)], target, token).ConfigureAwait(false);
        });

    /// <summary>Runs the board's home search of the axis and returns the position it ends at.</summary>
    internal Task<CC3DSingleAxisPosition> HomeAsync(CC3DSingleAxisRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, async (transport, check, token) =>
        {
            if ((uint)request.AxisIndex > 3) throw new ArgumentOutOfRangeException(nameof(request), "A CC3D axis index is 0..3.");
            await PrepareMotionAsync(transport, request, check, token).ConfigureAwait(false);
            await CC3DHardwareExecutor.ConfigureAxisAsync(transport, request.AxisIndex, request.AxisSettings, token).ConfigureAwait(false);
            return await MoveAsync(transport, request, check,
                [CC3DListProtocol.Home((ushort)(1 << request.AxisIndex))], null, token).ConfigureAwait(false);
        });

    /// <summary>Clears the board's known idle latch, then reads the axis.</summary>
    internal Task<CC3DSingleAxisPosition> RecoverFaultAsync(CC3DSingleAxisRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, async (transport, check, token) =>
        {
            await CC3DHardwareExecutor.RecoverIdleFaultAsync(transport, check, token).ConfigureAwait(false);
            return await ReadAsync(transport, request, null, token).ConfigureAwait(false);
        });

    internal Task StopAsync() => _operations.StopAsync();

    public void Dispose() => _operations.Dispose();

    private Task<CC3DSingleAxisPosition> Run(CC3DSingleAxisRequest request, IDisposable lease, CancellationToken ct,
        Func<ICC3DUsbTransport, Action, CancellationToken, Task<CC3DSingleAxisPosition>> body)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _operations.RunAsync(request.DevicePath, lease, request.SafetyCheck, ct, body);
    }

    private static async Task<CC3DSingleAxisPosition> ReadAsync(ICC3DUsbTransport transport, CC3DSingleAxisRequest request, int? encoderChannel, CancellationToken token)
    {
        int pulses = await CC3DHardwareExecutor.ReadAxisPulsesAsync(transport, request.AxisIndex, token).ConfigureAwait(false);
        uint status = await CC3DHardwareExecutor.ReadMotorStatusAsync(transport, token).ConfigureAwait(false);
        int? counts = encoderChannel is { } channel
            ? await CC3DHardwareExecutor.ReadEncoderCountsAsync(transport, channel, token).ConfigureAwait(false)
            : null;
        var position = new CC3DSingleAxisPosition(pulses, status, counts);
        request.PositionObserved?.Invoke(position);
        return position;
    }

    /// <summary>
    /// Inputs, an idle board and a stopped axis still at the expected position: nothing moves
    /// otherwise.
    /// </summary>
    private static async Task<CC3DSingleAxisPosition> PrepareMotionAsync(ICC3DUsbTransport transport, CC3DSingleAxisRequest request, Action check, CancellationToken token)
    {
        await CC3DHardwareExecutor.CheckMotionInputsAsync(transport, request.InputSafetyCheck, token).ConfigureAwait(false);
        var status = await CC3DHardwareExecutor.RequireIdleBeforeMotionAsync(transport, token).ConfigureAwait(false);
        request.ControllerStatusObserved?.Invoke(status);
        var initial = await ReadAsync(transport, request, null, token).ConfigureAwait(false);
        if (initial.MotorStatus != 0)
            throw new CC3DHostPreStartRejectedException("机械轴尚未停止，本次操作未开始。");
        if (request.ExpectedInitialPulses is { } expected && initial.Pulses != expected)
            throw new InvalidOperationException($"The CC3D axis {request.AxisIndex} moved since it was read ({expected} -> {initial.Pulses}); nothing was moved.");
        check();
        return initial;
    }

    /// <summary>
    /// Runs the motion, waits out the settle time and reads the axis; a move must end exactly on its
    /// target. An interrupted motion aborts the board's list.
    /// </summary>
    private static async Task<CC3DSingleAxisPosition> MoveAsync(ICC3DUsbTransport transport, CC3DSingleAxisRequest request, Action check,
        IReadOnlyList<CC3DListCommand> records, int? target, CancellationToken token)
    {
        await CC3DHardwareExecutor.CheckMotionInputsAsync(transport, request.InputSafetyCheck, token).ConfigureAwait(false);
        check();
        try
        {
            await CC3DHardwareExecutor.RunMotionAsync(transport, records, request.InputSafetyCheck,
                request.CompletionTimeoutMilliseconds, request.ReadOnlyObserverAsync, token).ConfigureAwait(false);
        }
        catch
        {
            await CC3DHardwareExecutor.AbortMotionAsync(transport).ConfigureAwait(false);
            throw;
        }
        if (request.SettleMilliseconds > 0)
            await Task.Delay(request.SettleMilliseconds, token).ConfigureAwait(false);
        var final = await ReadAsync(transport, request, null, token).ConfigureAwait(false);
        if (target is { } pulses && final.Pulses != pulses)
            throw new InvalidOperationException($"The CC3D axis {request.AxisIndex} stopped at {final.Pulses} instead of {pulses}.");
        return final;
    }
}

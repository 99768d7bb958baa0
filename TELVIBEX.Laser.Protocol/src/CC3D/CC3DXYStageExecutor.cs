namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Moves, reads and recovers the XY stage (native axes 0 and 1) through the CC3D board. Each
/// operation opens its own channel through the executor's authenticated board path.
/// </summary>
internal sealed class CC3DXYStageExecutor : IDisposable
{
    private const int XAxis = 0;
    private const int YAxis = 1;
    private readonly CC3DAxisOperationGate _operations;

    internal CC3DXYStageExecutor(Func<ICC3DUsbTransport> transportFactory) =>
        _operations = new CC3DAxisOperationGate(transportFactory);

    /// <summary>
    /// A target is refused when it is not finite or, with soft limits on, lies outside the travel
    /// range; the one exception is a recovery move from outside the range back toward it.
    /// </summary>
    internal static void ValidateTarget(CC3DXYAxisSettings axis, double current, double target, bool allowRecovery)
    {
        ArgumentNullException.ThrowIfNull(axis);
        if (!double.IsFinite(target))
            throw new ArgumentOutOfRangeException(nameof(target), target, "The axis target is not a finite value.");
        _ = axis.ToPulses(target);
        if (!axis.SoftLimitsEnabled || target >= axis.MinimumMm && target <= axis.MaximumMm)
            return;
        // Below the minimum a recovery must go up from a position that is itself below it, and
        // above the maximum it must come down.
        bool recovery = allowRecovery && double.IsFinite(current) &&
            (target < axis.MinimumMm && current < axis.MinimumMm && target > current ||
             target > axis.MaximumMm && current > axis.MaximumMm && target < current);
        if (!recovery)
            throw new ArgumentOutOfRangeException(nameof(target), target,
                $"The axis target {target} lies outside the travel range {axis.MinimumMm}..{axis.MaximumMm}.");
    }

    /// <summary>A manual move may leave the soft limits only as a recovery back toward them.</summary>
    internal static void ValidateManualTarget(CC3DXYAxisSettings axis, double current, double target) =>
        ValidateTarget(axis, current, target, allowRecovery: true);

    /// <summary>
    /// The move records from one native position to another: X before Y, one absolute move per axis
    /// whose target differs; with a single axis only that axis (its pulses in X) is moved.
    /// </summary>
    internal static IReadOnlyList<CC3DListCommand> OrderedMotionRecords(CC3DXYStageRequest request, CC3DXYPosition initial, CC3DXYPosition target)
    {
        ArgumentNullException.ThrowIfNull(request);
        var records = new List<CC3DListCommand>(2);
        if (request.SingleAxisIndex is { } single)
        {
            if ((uint)single > 3) throw new ArgumentOutOfRangeException(nameof(request), "A CC3D axis index is 0..3.");
            if (target.XPulses != initial.XPulses)
                records.Add(CC3DListProtocol.MotorMoveTo((byte)single, false, target.XPulses));
            return records;
        }
        if (target.XPulses != initial.XPulses)
            records.Add(CC3DListProtocol.MotorMoveTo(XAxis, false, target.XPulses));
        if (target.YPulses != initial.YPulses)
            records.Add(CC3DListProtocol.MotorMoveTo(YAxis, false, target.YPulses));
        return records;
    }

    internal Task<CC3DXYPosition> ReadPositionAsync(CC3DXYStageRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, (transport, check, token) => ReadAsync(transport, request, token));

    internal Task<CC3DXYPosition> MoveToAsync(CC3DXYStageRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, async (transport, check, token) =>
        {
            await CC3DHardwareExecutor.CheckMotionInputsAsync(transport, request.InputSafetyCheck, token).ConfigureAwait(false);
            var status = await CC3DHardwareExecutor.RequireIdleBeforeMotionAsync(transport, token).ConfigureAwait(false);
            request.ControllerStatusObserved?.Invoke(status);
            var initial = await ReadAsync(transport, request, token).ConfigureAwait(false);
            if (initial.MotorStatus != 0)
                throw new CC3DHostPreStartRejectedException("机械轴尚未停止，本次操作未开始。");
            if (request.ExpectedInitialPulses is { } pulses && initial.XPulses != pulses ||
                request.ExpectedInitialPosition is { } expected &&
                (initial.XPulses != expected.XPulses || initial.YPulses != expected.YPulses))
                throw new InvalidOperationException("The CC3D stage moved since it was read; nothing was moved.");
            ValidateTarget(request.XAxis, request.XAxis.ToMillimeters(initial.XPulses), request.TargetXmm, request.AllowSoftLimitRecovery);
            var target = new CC3DXYPosition(request.XAxis.ToPulses(request.TargetXmm), initial.YPulses);
            if (request.SingleAxisIndex is null)
            {
                ValidateTarget(request.YAxis, request.YAxis.ToMillimeters(initial.YPulses), request.TargetYmm, request.AllowSoftLimitRecovery);
                target = target with { YPulses = request.YAxis.ToPulses(request.TargetYmm) };
            }
            else target = target with { YPulses = target.XPulses };
            var records = OrderedMotionRecords(request, initial, target);
            if (records.Count == 0) return initial;
            if (request.ForbidAxisMotion)
                throw new InvalidOperationException("This CC3D stage request forbids axis motion; nothing was moved.");
            if (request.SingleAxisIndex is { } single)
                await CC3DHardwareExecutor.ConfigureAxisAsync(transport, single, request.XAxis, token).ConfigureAwait(false);
            else
            {
                if (target.XPulses != initial.XPulses)
                    await CC3DHardwareExecutor.ConfigureAxisAsync(transport, XAxis, request.XAxis, token).ConfigureAwait(false);
                if (target.YPulses != initial.YPulses)
                    await CC3DHardwareExecutor.ConfigureAxisAsync(transport, YAxis, request.YAxis, token).ConfigureAwait(false);
            }
            await CC3DHardwareExecutor.CheckMotionInputsAsync(transport, request.InputSafetyCheck, token).ConfigureAwait(false);
            check();
            try
            {
                // Both axes start in one job only when the request asks for it; otherwise one job
                // per axis, X first.
                foreach (var job in request.ConcurrentAxes ? [records] : records.Select(record => (IReadOnlyList<CC3DListCommand>)[record]))
                {
                    check();
                    await CC3DHardwareExecutor.RunMotionAsync(transport, job, request.InputSafetyCheck,
                        request.CompletionTimeoutMilliseconds, request.ReadOnlyObserverAsync, token).ConfigureAwait(false);
                }
            }
            catch
            {
                await CC3DHardwareExecutor.AbortMotionAsync(transport).ConfigureAwait(false);
                throw;
            }
            if (request.SettleMilliseconds > 0)
                await Task.Delay(request.SettleMilliseconds, token).ConfigureAwait(false);
            var final = await ReadAsync(transport, request, token).ConfigureAwait(false);
            if (request.RequireExternalInPosition && request.SingleAxisIndex is null)
                final = await WaitInPositionAsync(transport, final, request.CompletionTimeoutMilliseconds, token).ConfigureAwait(false);
            request.Diagnostic?.Invoke(new CC3DXYDiagnostic(CC3DXYDiagnosticKind.MoveCompleted, Position: final));
            if (final.XPulses != target.XPulses || final.YPulses != target.YPulses)
                throw new InvalidOperationException(
                    $"The CC3D stage stopped at {final.XPulses}/{final.YPulses} instead of {target.XPulses}/{target.YPulses}.");
            return final;
        });

    /// <summary>Clears the board's known idle latch, then reads the stage.</summary>
    internal Task<CC3DXYPosition> RecoverFaultAsync(CC3DXYStageRequest request, IDisposable lease, CancellationToken ct) =>
        Run(request, lease, ct, async (transport, check, token) =>
        {
            await CC3DHardwareExecutor.RecoverIdleFaultAsync(transport, check, token).ConfigureAwait(false);
            return await ReadAsync(transport, request, token).ConfigureAwait(false);
        });

    internal Task StopAsync() => _operations.StopAsync();

    public void Dispose() => _operations.Dispose();

    private Task<CC3DXYPosition> Run(CC3DXYStageRequest request, IDisposable lease, CancellationToken ct,
        Func<ICC3DUsbTransport, Action, CancellationToken, Task<CC3DXYPosition>> body)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _operations.RunAsync(request.DevicePath, lease, request.SafetyCheck, ct, body);
    }

    /// <summary>Waits until both drives confirm their position; the timeout names the axis that did not.</summary>
    private static async Task<CC3DXYPosition> WaitInPositionAsync(ICC3DUsbTransport transport, CC3DXYPosition position, int timeoutMilliseconds, CancellationToken token)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            bool x = await CC3DHardwareExecutor.ReadInPositionAsync(transport, XAxis, token).ConfigureAwait(false);
            bool y = await CC3DHardwareExecutor.ReadInPositionAsync(transport, YAxis, token).ConfigureAwait(false);
            if (x && y) return position with { XInPosition = true, YInPosition = true };
            if (clock.ElapsedMilliseconds > timeoutMilliseconds)
                throw new CC3DXYInPositionTimeoutException(x, y);
            await Task.Delay(20, token).ConfigureAwait(false);
        }
    }

    /// <summary>Reads both axes (or the single one), the motor status and, when asked, the encoders.</summary>
    private static async Task<CC3DXYPosition> ReadAsync(ICC3DUsbTransport transport, CC3DXYStageRequest request, CancellationToken token)
    {
        int x = await CC3DHardwareExecutor.ReadAxisPulsesAsync(transport, request.SingleAxisIndex ?? XAxis, token).ConfigureAwait(false);
        int y = request.SingleAxisIndex is null
            ? await CC3DHardwareExecutor.ReadAxisPulsesAsync(transport, YAxis, token).ConfigureAwait(false)
            : x;
        uint status = await CC3DHardwareExecutor.ReadMotorStatusAsync(transport, token).ConfigureAwait(false);
        int? xCounts = null, yCounts = null;
        if (request.RequireEncoderFeedback)
        {
            xCounts = await CC3DHardwareExecutor.ReadEncoderCountsAsync(transport, XAxis, token).ConfigureAwait(false);
            yCounts = await CC3DHardwareExecutor.ReadEncoderCountsAsync(transport, YAxis, token).ConfigureAwait(false);
        }
        var position = new CC3DXYPosition(x, y, xCounts, yCounts, MotorStatus: status);
        request.Diagnostic?.Invoke(new CC3DXYDiagnostic(CC3DXYDiagnosticKind.PositionRead, Position: position));
        return position;
    }
}

/*
 * Drives one Z axis for a calibration workflow and runs every operation through a single gate
 * taken without waiting, so a second request made while one is running fails instead of queueing.
 * Each public operation goes through Run, which checks the axis scale, creates the runtime on
 * first use and passes a token that StopAsync can cancel. A calibration anchor is captured by
 * CaptureStartAsync, checked by Verify and moved forward by MoveToRelativeAsync; jogs, control
 * moves, homing, any failure, a stop or disposal clear it, so the start must be captured again.
 * The control-panel methods instead pin a connection-bound coordinate frame and check that it is
 * unchanged around each hardware call.
 */
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The delegates are called on demand: factory only while no runtime exists yet, configuration on
/// every operation so each one sees the current settings, and controlContext each time a coordinate
/// frame is built.
/// </summary>
internal sealed class Mm3dCalibrationZMotion(
    Func<IReliefMechanicalStageRuntime> factory,
    Func<ExtensionAxisConfig?> configuration,
    Func<IReliefMechanicalStageRuntime, ExtensionAxisConfig, Mm3dCalibrationZHardwareContext>? controlContext = null)
    : IMm3dCalibrationZMotion, IDisposable, IMm3dCalibrationZControlMotion
{
    private readonly Func<IReliefMechanicalStageRuntime> _factory = factory;
    private readonly Func<ExtensionAxisConfig?> _configuration = configuration;
    /// <summary>
    /// The default builder accepts only the manual Z runtime type, so with any other runtime every
    /// control-panel operation fails with NotSupportedException.
    /// </summary>
    private readonly Func<IReliefMechanicalStageRuntime, ExtensionAxisConfig,
        Mm3dCalibrationZHardwareContext> _controlContext = controlContext ??
            ((runtime, config) =>
            {
                if (runtime is not MainWindow.Cc3dManualZRuntime context)
                    throw new NotSupportedException("The Z runtime does not expose a connection-bound manual-control context.");
                return context.CaptureCalibrationContext(config);
            });
    /// <summary>
    /// This capacity-one gate is always taken with a zero timeout, so concurrent calls are rejected
    /// rather than awaited.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This lock guards only _active, so StopAsync can cancel the running token source from another
    /// thread without racing Run's disposal of it.
    /// </summary>
    private readonly object _sync = new();
    private IReliefMechanicalStageRuntime? _runtime;
    /// <summary>
    /// Anchor fields: the machine position at capture, the relative Z the caller gave that point,
    /// the last confirmed machine position, and the runtime motion revision it was confirmed
    /// against.
    /// </summary>
    private double _origin;
    private double _relativeStart;
    private double _last;
    private long _revision;
    /// <summary>
    /// This is the scale at capture; any later difference in pulses, length, compensation or
    /// direction invalidates the anchor.
    /// </summary>
    private CoordinateScale _scale;
    private bool _anchored;
    private bool _disposed;
    /// <summary>
    /// Holds the linked token source of the running operation, or null when idle; StopAsync treats
    /// null as nothing to stop.
    /// </summary>
    private CancellationTokenSource? _active;

    /// <summary>
    /// Uses the manual Z runtime and the ZAxisConfig local settings; a missing CoreContext yields a
    /// null config, which Run rejects through CoordinateScale.From.
    /// </summary>
    internal Mm3dCalibrationZMotion() : this(
        () => new MainWindow.Cc3dManualZRuntime(),
        () => CoreContext.Current?.LoadLocalSettings<ExtensionAxisConfig>("ZAxisConfig"))
    {
    }

    /// <summary>
    /// Fails fast when disposed or busy, validates the config, makes sure a runtime exists and runs
    /// action with a token linked to ct. Any exception, cancellation included, clears the anchor
    /// before it propagates.
    /// </summary>
    private async Task<T> Run<T>(Func<IReliefMechanicalStageRuntime, ExtensionAxisConfig,
        CancellationToken, Task<T>> action, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // WaitAsync(0) still observes ct, and this call sits outside the try, so a refused or
        // cancelled acquire never reaches the Release in finally.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            throw new InvalidOperationException("Z 轴操作仍在进行。 / Z operation is still running.");
        CancellationTokenSource? linked = null;
        try
        {
            linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            lock (_sync) _active = linked;
            var config = _configuration();
            // This call only validates: it throws for a missing or non-linear scale, which is why
            // config is passed on with the null-forgiving operator.
            _ = CoordinateScale.From(config);
            // The runtime is created on first use and then kept for the object's lifetime.
            _runtime ??= _factory();
            return await action(_runtime, config!, linked.Token).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled operation leaves the position unconfirmed relative to the
            // anchor.
            _anchored = false;
            throw;
        }
        finally
        {
            // _active is cleared under the lock before the source is disposed, so StopAsync never
            // cancels a disposed source.
            lock (_sync) _active = null;
            linked?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Plain position read that drops the anchor when the scale or motion revision changed, or when
    /// the position moved more than half a pulse from the last confirmed value; it never sets the
    /// anchor.
    /// </summary>
    public Task<double> ReadAsync(CancellationToken ct) => Run(async (runtime, config, token) =>
    {
        var value = await runtime.ReadPositionMmAsync(config, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (!double.IsFinite(value)) throw PositionChanged();
        if (_anchored && (_scale != CoordinateScale.From(config) || _revision != runtime.MotionRevision ||
            Math.Abs(value - _last) > _scale.HalfPulse + 1e-8))
            _anchored = false;
        return value;
    }, ct);

    /// <summary>
    /// Jogs without any frame check and returns a new read; the anchor is cleared first because the
    /// jog moves the axis outside the anchored path.
    /// </summary>
    public Task<double> JogAsync(double deltaMm, CancellationToken ct) => Run(async (runtime, config, token) =>
    {
        if (!double.IsFinite(deltaMm)) throw new ArgumentOutOfRangeException(nameof(deltaMm));
        _anchored = false;
        await runtime.JogByMmAsync(config, deltaMm, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return await runtime.ReadPositionMmAsync(config, token).ConfigureAwait(false);
    }, ct);

    /// <summary>
    /// Builds the frame from the current scale and the live connection. It throws when the context
    /// is null, the axis is not connected, or it has no owner or device path. The context is handed
    /// back so callers can read the limit, home and in-position flags.
    /// </summary>
    private Mm3dCalibrationZCoordinateFrame Frame(IReliefMechanicalStageRuntime runtime,
        ExtensionAxisConfig config, out Mm3dCalibrationZHardwareContext context)
    {
        var scale = CoordinateScale.From(config);
        context = _controlContext(runtime, config);
        var connection = context?.Connection;
        if (connection == null || !connection.Connected || connection.Owner == null ||
            string.IsNullOrWhiteSpace(connection.DevicePath))
            throw new InvalidOperationException("Z 轴未连接。 / Z axis is unavailable.");
        return new Mm3dCalibrationZCoordinateFrame(connection, scale.Pulses, scale.Length,
            scale.Compensation, scale.Reverse);
    }

    /// <summary>
    /// Reads the position between two frame builds; if the frame differs before and after, or
    /// differs from expected when one is given, the read is rejected. The returned state uses the
    /// later frame and context.
    /// </summary>
    private async Task<Mm3dCalibrationZMachineState> ReadControl(
        IReliefMechanicalStageRuntime runtime, ExtensionAxisConfig config,
        Mm3dCalibrationZCoordinateFrame? expected, CancellationToken ct)
    {
        var frame = Frame(runtime, config, out _);
        if (expected != null && expected != frame) throw PositionChanged();
        var position = await runtime.ReadPositionMmAsync(config, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var after = Frame(runtime, config, out var context);
        if (!double.IsFinite(position) || after != frame) throw PositionChanged();
        // Applies the same drift rule as ReadAsync, so control reads also drop a stale anchor.
        if (_anchored && (_scale != CoordinateScale.From(config) || _revision != runtime.MotionRevision ||
            Math.Abs(position - _last) > _scale.HalfPulse + 1e-8))
            _anchored = false;
        return new Mm3dCalibrationZMachineState(position, after, context.PositiveLimit,
            context.Home, context.NegativeLimit, context.InPosition);
    }

    public Task<Mm3dCalibrationZMachineState> ReadControlAsync(CancellationToken ct) =>
        Run((runtime, config, token) => ReadControl(runtime, config, null, token), ct);

    /// <summary>
    /// Copies the axis config with only RunSpeed and StartSpeed scaled; the scale fields are copied
    /// unchanged, so CoordinateScale and HalfPulse match the original config.
    /// </summary>
    private static ExtensionAxisConfig ManualMoveConfiguration(
        ExtensionAxisConfig c, double speedPercent)
    {
        static uint Rate(uint original, double percent)
        {
            // Example: RunSpeed 2000 at 25% gives 500; StartSpeed 3 at 10% gives 0.3, which rounds
            // to 0 and is rejected, as is any original rate of 0.
            var value = Math.Round(original * (percent / 100.0), MidpointRounding.AwayFromZero);
            if (!double.IsFinite(value) || value < 1 || value > uint.MaxValue)
                throw new InvalidOperationException("该速度无法表示为有效的整脉冲每秒。 / The requested speed is outside the pulse-rate representation.");
            return (uint)value;
        }
        if (!double.IsFinite(speedPercent) || speedPercent <= 0)
            throw new ArgumentOutOfRangeException(nameof(speedPercent), "速度百分比须为正有限数值。 / Speed percentage must be positive and finite.");
        return new ExtensionAxisConfig
        {
            IsRotaryAxis = c.IsRotaryAxis,
            PulsesPerRevolution = c.PulsesPerRevolution,
            LengthPerRevolution = c.LengthPerRevolution,
            ScaleCompensation = c.ScaleCompensation,
            InvertDirection = c.InvertDirection,
            MinCoord = c.MinCoord,
            MaxCoord = c.MaxCoord,
            LimitEnabled = c.LimitEnabled,
            Cc3dMechanicalZEnabled = c.Cc3dMechanicalZEnabled,
            HasZeroSignal = c.HasZeroSignal,
            Cc3dHomeInputIndex = c.Cc3dHomeInputIndex,
            ZeroSignalNormallyClosed = c.ZeroSignalNormallyClosed,
            SettleTimeMs = c.SettleTimeMs,
            RunSpeed = Rate(c.RunSpeed, speedPercent),
            StartSpeed = Rate(c.StartSpeed, speedPercent),
            AccelTime = c.AccelTime,
            DecelTime = c.DecelTime
        };
    }

    /// <summary>
    /// Shared path for absolute and relative control moves: reads a confirmed position under
    /// expectedFrame, computes the target, moves from that position tied to the captured motion
    /// revision, then reads again and requires the result to be within half a pulse of the target.
    /// </summary>
    private Task<Mm3dCalibrationZMachineState> ManualMove(
        double value, bool relative, double speedPercent,
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct) =>
        Run(async (runtime, config, token) =>
        {
            if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
            ArgumentNullException.ThrowIfNull(expectedFrame);
            var frozen = ManualMoveConfiguration(config, speedPercent);
            _anchored = false;
            var before = await ReadControl(runtime, frozen, expectedFrame, token).ConfigureAwait(false);
            // Relative example: before 12.0 mm and value -0.5 give a target of 11.5 mm; an
            // absolute move uses value as is.
            var target = relative ? before.MachineMm + value : value;
            if (!double.IsFinite(target)) throw new ArgumentOutOfRangeException(nameof(value));
            var revision = runtime.MotionRevision;
            // The frame is checked again with the live config just before moving, after the
            // awaited read.
            if (Frame(runtime, config, out _) != expectedFrame) throw PositionChanged();
            token.ThrowIfCancellationRequested();
            await runtime.MoveFromConfirmedPositionMmAsync(frozen, before.MachineMm,
                target - before.MachineMm, revision, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var after = await ReadControl(runtime, frozen, expectedFrame, token).ConfigureAwait(false);
            // Tolerance example: 1000 pulses over 5 mm with compensation 1 gives a HalfPulse of
            // 0.0025 mm, so a target of 11.5 accepts 11.4975 to 11.5025, plus 1e-8.
            if (Frame(runtime, config, out _) != expectedFrame ||
                Math.Abs(after.MachineMm - target) >
                    CoordinateScale.From(frozen).HalfPulse + 1e-8)
                throw PositionChanged();
            return after;
        }, ct);

    public Task<Mm3dCalibrationZMachineState> MoveToMachineAsync(
        double targetMm, double speedPercent,
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct) =>
        ManualMove(targetMm, false, speedPercent, expectedFrame, ct);

    public Task<Mm3dCalibrationZMachineState> JogControlAsync(
        double deltaMm, double speedPercent,
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct) =>
        ManualMove(deltaMm, true, speedPercent, expectedFrame, ct);

    /// <summary>
    /// Homes from a newly confirmed position. The returned position comes from the home call
    /// itself, not from a second read, and the frame must still match expectedFrame afterwards.
    /// </summary>
    public Task<Mm3dCalibrationZMachineState> HomeControlAsync(
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct) =>
        Run(async (runtime, config, token) =>
        {
            _anchored = false;
            ArgumentNullException.ThrowIfNull(expectedFrame);
            var before = await ReadControl(runtime, config, expectedFrame, token).ConfigureAwait(false);
            var position = await runtime.HomeFromConfirmedPositionMmAsync(config,
                before.MachineMm, runtime.MotionRevision, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var frame = Frame(runtime, config, out var context);
            if (!double.IsFinite(position) || frame != expectedFrame) throw PositionChanged();
            return new Mm3dCalibrationZMachineState(position, frame, context.PositiveLimit,
                context.Home, context.NegativeLimit, context.InPosition);
        }, ct);

    /// <summary>
    /// Synchronous and non-blocking: it throws rather than waits while an operation holds the gate,
    /// so the anchor is never cleared under a running operation.
    /// </summary>
    public void InvalidateCalibrationAnchor()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_gate.Wait(0))
            throw new InvalidOperationException("Z 轴操作仍在进行。 / Z operation is still running.");
        try { _anchored = false; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Records the current machine position as the point that matches relativeZ; relativeZ is
    /// checked before Run, so an invalid value neither takes the gate nor clears the anchor.
    /// </summary>
    public async Task CaptureStartAsync(double relativeZ, CancellationToken ct)
    {
        if (!double.IsFinite(relativeZ)) throw new ArgumentOutOfRangeException(nameof(relativeZ));
        await Run(async (runtime, config, token) =>
        {
            _anchored = false;
            var scale = CoordinateScale.From(config);
            var value = await runtime.ReadPositionMmAsync(config, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The scale is recomputed after the await to reject a config object whose scale fields
            // changed during the read.
            if (!double.IsFinite(value) || scale != CoordinateScale.From(config)) throw PositionChanged();
            _origin = _last = value;
            _relativeStart = relativeZ;
            _scale = scale;
            _revision = runtime.MotionRevision;
            // The flag is set only after every anchor field, so a failure before this point leaves
            // it false.
            _anchored = true;
            return value;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Used by VerifyAsync and MoveToRelativeAsync: it requires a captured anchor with unchanged
    /// scale and revision, reads the axis, then repeats those checks and adds the half-pulse drift
    /// check against _last. Unlike ReadAsync it throws instead of quietly clearing, and the catch
    /// in Run then clears the anchor.
    /// </summary>
    private async Task Verify(IReliefMechanicalStageRuntime runtime, ExtensionAxisConfig config,
        CancellationToken ct)
    {
        if (!_anchored || _scale != CoordinateScale.From(config) || _revision != runtime.MotionRevision)
            throw PositionChanged();
        var value = await runtime.ReadPositionMmAsync(config, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (!double.IsFinite(value) || _scale != CoordinateScale.From(config) ||
            _revision != runtime.MotionRevision || Math.Abs(value - _last) > _scale.HalfPulse + 1e-8)
            throw PositionChanged();
    }

    public async Task VerifyAsync(CancellationToken ct) =>
        await Run(async (runtime, config, token) =>
        {
            await Verify(runtime, config, token).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);

    public async Task MoveToRelativeAsync(double relativeZ, CancellationToken ct)
    {
        if (!double.IsFinite(relativeZ)) throw new ArgumentOutOfRangeException(nameof(relativeZ));
        await Run(async (runtime, config, token) =>
        {
            await Verify(runtime, config, token).ConfigureAwait(false);
            // Example: an anchor captured at machine 10.0 mm as relative 2.0 and a relativeZ of
            // 3.5 give a target of 11.5 mm; the move delta is taken from _last, not _origin.
            var target = _origin + relativeZ - _relativeStart;
            await runtime.MoveFromConfirmedPositionMmAsync(
                config, _last, target - _last, _revision, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The position comes from GetPositionMm rather than a new async read; a null result
            // becomes NaN and fails the finiteness check.
            var after = runtime.GetPositionMm(config) ?? double.NaN;
            if (!double.IsFinite(after) || _scale != CoordinateScale.From(config) ||
                Math.Abs(after - target) > _scale.HalfPulse + 1e-8)
                throw PositionChanged();
            // Advancing _last and _revision keeps the anchor valid, since the next Verify compares
            // against this move's result.
            _last = after;
            _revision = runtime.MotionRevision;
            return after;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One error is used for every lost or unconfirmed reference, frame mismatches in the
    /// control-panel path included.
    /// </summary>
    private static InvalidOperationException PositionChanged() =>
        new("Z 轴基准已变化或未确认，请重新确认开始位置。 / Z reference changed; confirm the start position again.");

    /// <summary>
    /// Cancels only the operation in progress; when idle it returns a completed task and leaves the
    /// anchor and runtime alone. The runtime stop is started inside the lock and its task is
    /// returned.
    /// </summary>
    public Task StopAsync()
    {
        lock (_sync)
        {
            if (_active == null) return Task.CompletedTask;
            _anchored = false;
            _active.Cancel();
            return _runtime?.StopAsync() ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Repeat calls do nothing, but it throws instead of waiting while an operation still holds the
    /// gate, so the operation has to finish first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (!_gate.Wait(0))
            throw new InvalidOperationException("Wait for the Z operation to stop before closing.");
        try
        {
            _disposed = true;
            _anchored = false;
            (_runtime as IDisposable)?.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The four fields that define the millimetre-to-pulse mapping; equality on all of them is what
    /// the anchor and frame checks compare.
    /// </summary>
    private readonly record struct CoordinateScale(uint Pulses, float Length, double Compensation, bool Reverse)
    {
        internal static CoordinateScale From(ExtensionAxisConfig? c)
        {
            // Rejects null, rotary axes, zero pulses, and non-finite or non-positive length or
            // compensation, so HalfPulse never divides by zero.
            if (c == null || c.IsRotaryAxis || c.PulsesPerRevolution == 0 ||
                !float.IsFinite(c.LengthPerRevolution) || c.LengthPerRevolution <= 0 ||
                !double.IsFinite(c.ScaleCompensation) || c.ScaleCompensation <= 0)
                throw new InvalidOperationException("请先设置 Z 轴的有效毫米比例。 / Set a valid linear Z axis scale.");
            return new CoordinateScale(c.PulsesPerRevolution, c.LengthPerRevolution,
                c.ScaleCompensation, c.InvertDirection);
        }

        /// <summary>
        /// Half of one pulse's travel in millimetres, used as the position tolerance; 5 mm over
        /// 1000 pulses at compensation 1.0 gives 0.0025 mm.
        /// </summary>
        internal double HalfPulse => 0.5 * Length / (Pulses * Compensation);
    }
}

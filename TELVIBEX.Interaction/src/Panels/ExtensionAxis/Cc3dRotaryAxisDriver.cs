/*
 * Drives a rotary extension axis through a CC3D controller session, tracking a commanded angle and
 * its pulse count so that moves are computed against an absolute target. Every operation that
 * reaches the controller goes through RunWithSessionAsync, which admits one caller at a time. It
 * uses the focused session when one is set, or else acquires the launch gate and opens its own
 * session, and it checks the connection identity before and after the work. Trust in the position
 * rests on three fields, and after a failed or uncertain move only homing or ResetPosition restore
 * the absolute reference. The encoder methods move a commanded amount between two stable encoder
 * readings to produce calibration samples.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

internal sealed class Cc3dRotaryAxisDriver : IRotaryAxisDriver
{
    /// <summary>
    /// Axis settings read on every call, so changes made to this object take effect on the next
    /// move.
    /// </summary>
    private readonly ExtensionAxisConfig _config;
    /// <summary>
    /// Single-slot gate that serializes controller work; it is tried with a zero timeout, so a
    /// second caller fails at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stop source of the operation holding the gate, kept here so Abort can cancel it from another
    /// thread.
    /// </summary>
    private CancellationTokenSource? _activeStop;
    /// <summary>
    /// Commanded angle in degrees, accumulated across moves and reset to zero by homing or
    /// ResetPosition.
    /// </summary>
    private double _angle;
    /// <summary>
    /// Pulse count matching the commanded angle; while a reference is missing it advances by
    /// relative amounts and can drift from AngleToPulses(_angle).
    /// </summary>
    private long _pulses;
    private bool _positionKnown = true;
    /// <summary>
    /// Connection identity on which the position was last established; null means no session has
    /// confirmed it yet.
    /// </summary>
    private object? _connectionIdentity;
    /// <summary>
    /// When set, RotateByAsync moves relative to the current pulse count; only ResetPosition and
    /// homing clear it.
    /// </summary>
    private bool _needsNewJobReference;

    internal Cc3dRotaryAxisDriver(ExtensionAxisConfig config, bool directJog = false)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public bool RequiresRotaryConfiguration => true;
    internal bool IsPositionKnown => _positionKnown;
    internal double CommandAngleDegrees => _angle;
    public long PositionPulses => _pulses;

    /// <summary>
    /// Configured and jog checks are currently the same rule set.
    /// </summary>
    internal static void ValidateConfigured(ExtensionAxisConfig config) => ValidateJog(config);

    internal static void ValidateJog(ExtensionAxisConfig config)
    {
        // A null config fails here too, because the null-conditional comparison yields false.
        if (config?.IsEnabled != true || !config.IsRotaryAxis)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dEnableAxis"));
        }
        // Channels 0 to 3 are accepted; homing rejects channel 3 separately.
        if (config.AxisIndex is < 0 or > 3)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dUnsupportedChannel"));
        }
    }

    /// <summary>
    /// Converts degrees to output pulses as angle/360 × pulses per revolution × ratio × scale.
    /// Example: 90° with 3200 pulses, ratio 2 and scale 1 gives 1600 pulses.
    /// </summary>
    internal static long AngleToPulses(ExtensionAxisConfig config, double angle)
    {
        if (!double.IsFinite(angle) || config.PulsesPerRevolution == 0
            || !double.IsFinite(config.ReductionRatio) || config.ReductionRatio <= 0
            || !double.IsFinite(config.ScaleCompensation) || config.ScaleCompensation <= 0)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dInvalidPulseScale"));
        }
        // Midpoints round away from zero (2.5 becomes 3, −2.5 becomes −3), and the checked cast
        // throws OverflowException if the result does not fit in a long.
        return checked((long)Math.Round(
            angle / 360d * config.PulsesPerRevolution * config.ReductionRatio * config.ScaleCompensation,
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Declares the current spot as zero and forgets the connection identity, so the next session
    /// is accepted without invalidating the position.
    /// </summary>
    public void ResetPosition()
    {
        // Refuse to overwrite the position while a move holds the gate.
        if (_gate.CurrentCount == 0)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dMovingReference"));
        }
        _angle = 0;
        _pulses = 0;
        _positionKnown = true;
        _connectionIdentity = null;
        _needsNewJobReference = false;
    }

    /// <summary>
    /// Used whenever the outcome of a motion is uncertain; the next RotateByAsync then moves
    /// relatively until a new reference is set.
    /// </summary>
    public void InvalidatePosition()
    {
        _positionKnown = false;
        _needsNewJobReference = true;
    }

    /// <summary>
    /// True when a reference is flagged as missing, or when an identity was recorded and this
    /// session's differs; with no recorded identity, only the flag counts.
    /// </summary>
    internal bool NeedsNewJobReference(IRotaryCc3dSession session)
        => _needsNewJobReference || (_connectionIdentity is not null
           && !Equals(_connectionIdentity, session.ConnectionIdentity));

    /// <summary>
    /// Runs after a successful positioning move. A changed connection flags a new job reference
    /// while still marking the position known for that connection.
    /// </summary>
    internal void EstablishSessionReference(IRotaryCc3dSession session)
    {
        var identity = session.ConnectionIdentity
            ?? throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
        if (_connectionIdentity is not null && !Equals(_connectionIdentity, identity))
        {
            _needsNewJobReference = true;
        }
        _connectionIdentity = identity;
        _positionKnown = true;
    }

    /// <summary>
    /// Books a rotation done outside this driver without moving anything; the pulse count is
    /// computed first, so a scale error leaves both fields unchanged.
    /// </summary>
    public void CommitExternalRotation(double angleDeg)
    {
        var targetAngle = _angle + angleDeg;
        var targetPulses = AngleToPulses(_config, targetAngle);
        _angle = targetAngle;
        _pulses = targetPulses;
    }

    public async Task RotateByAsync(double angleDeg, CancellationToken ct = default)
    {
        // Checked before taking the gate, so a bad config never opens a session.
        ValidateConfigured(_config);
        await RunWithSessionAsync(async (session, token) =>
        {
            var targetAngle = _angle + angleDeg;
            // MoveWithSessionAsync has already cleared the known flag if the connection changed,
            // so this decision also reflects a reconnect.
            var needsReference = !_positionKnown || _needsNewJobReference;
            // Without a verified reference the move is relative to the current
            // pulse count instead of the absolute commanded angle.
            var targetPulses = needsReference
                ? checked(_pulses + AngleToPulses(_config, angleDeg))
                : AngleToPulses(_config, targetAngle);
            // With an absolute target, rounding does not accumulate: at 1 pulse per degree, three
            // 0.4° moves target 0, 1 and 1 pulses, a total of 1 pulse, where per-step rounding
            // would send 0.
            var delta = checked(targetPulses - _pulses);
            try
            {
                // Direction inversion is applied only to the physical delta; stored angle and
                // pulses stay in logical direction.
                await session.MoveRelativePulsesAsync(
                    _config,
                    _config.InvertDirection ? -delta : delta,
                    token);
                _angle = targetAngle;
                _pulses = targetPulses;
            }
            catch
            {
                // The move may have run partly, so the stored target is not committed and the
                // position is marked unverified.
                InvalidatePosition();
                throw;
            }
        }, ct, establishesPosition: true);
    }

    public async Task<bool> HomeAsync(CancellationToken ct = default)
    {
        ValidateConfigured(_config);
        // Without a zero sensor, homing just takes the current spot as zero, and fails like
        // ResetPosition if a move holds the gate.
        if (!_config.HasZeroSignal)
        {
            ResetPosition();
            return true;
        }
        if (_config.AxisIndex == 3)
        {
            throw new NotSupportedException(AxisSettingsText.T("RHomeUnavailable"));
        }
        // The home input must be one of inputs 0 to 14.
        if (_config.Cc3dHomeInputIndex is < 0 or > 14)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dHomeInputMissing"));
        }

        await RunWithSessionAsync(async (session, token) =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // HomeTimeout is clamped to 1 s to 10 min before arming the deadline.
            deadline.CancelAfter(checked((int)Math.Clamp(_config.HomeTimeout, 1000u, 600000u)));
            // Search step is one degree in pulses, but at least one pulse so the loop always
            // moves.
            var step = Math.Max(1L, Math.Abs(AngleToPulses(_config, 1)));
            // Accurate zero requires three consecutive matching reads, filtering single noisy
            // samples; otherwise one read ends the search.
            var required = _config.IsAccurateZero ? 3 : 1;
            var hits = 0;
            try
            {
                while (true)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    // The raw input is compared with the normally-closed setting, so the same loop
                    // works for either sensor wiring.
                    var sensorActive = await session.ReadInputAsync(
                                             _config,
                                             _config.Cc3dHomeInputIndex,
                                             deadline.Token)
                                       == _config.ZeroSignalNormallyClosed;
                    // Stepping continues while the comparison is true; a false result counts
                    // toward the exit, with a 10 ms pause between confirmation reads.
                    if (!sensorActive)
                    {
                        if (++hits >= required)
                        {
                            break;
                        }
                        await Task.Delay(10, deadline.Token);
                        continue;
                    }
                    // Any true read restarts the confirmation count, so the required reads must be
                    // consecutive.
                    hits = 0;
                    await session.MoveHomeStepAsync(
                        _config,
                        _config.InvertDirection ? step : -step,
                        deadline.Token);
                    await Task.Delay(5, deadline.Token);
                }
                // After the sensor point, the axis moves by the configured zero offset, and the
                // point it reaches becomes angle zero.
                var offset = _config.GetZeroOffsetDegrees();
                var pulses = AngleToPulses(_config, offset);
                if (pulses != 0)
                {
                    await session.MoveRelativePulsesAsync(
                        _config,
                        _config.InvertDirection ? -pulses : pulses,
                        deadline.Token);
                }
                _angle = 0;
                _pulses = 0;
                _positionKnown = true;
                _needsNewJobReference = false;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                InvalidatePosition();
                throw new TimeoutException(AxisSettingsText.T("RotaryCc3dHomeTimeout"));
            }
            catch
            {
                InvalidatePosition();
                throw;
            }
        }, ct, establishesPosition: true, establishesHomeReference: true);
        return true;
    }

    private async Task RunWithSessionAsync(
        Func<IRotaryCc3dSession, CancellationToken, Task> run,
        CancellationToken ct,
        bool establishesPosition = false,
        bool establishesHomeReference = false)
    {
        // The cancellation token is checked before the gate is taken; a canceled token throws
        // before any state changes.
        if (!await _gate.WaitAsync(0, ct))
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dAxisBusy"));
        }
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Publish while holding the gate, so a cancel on this slot cannot hit
        // another owner.
        _activeStop = stop;

        // Set once a session is in hand. It decides whether a not-submitted exception may pass
        // through unchanged or must be treated as an uncertain motion.
        var preserveLocalState = false;
        try
        {
            // A focused session is used as is, without the launch gate and without a StopAsync
            // afterwards.
            if (RotaryCc3dOutputHost.Session is { } focused)
            {
                preserveLocalState = true;
                await MoveWithSessionAsync(focused);
                return;
            }

            // Without a focused session, this driver must own the output connection; the pin is
            // held until its own session is closed.
            if (!LaserOperationLaunchGate.TryAcquire("CC3D rotary positioning",
                    LaserOperationCapability.OwnOutputConnection, out var ownerPin))
            {
                throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dBusy"));
            }
            using (ownerPin)
            {
                var outputHost = RotaryCc3dOutputHost.Current
                    ?? throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dServiceUnavailable"));
                await using var session = await outputHost.OpenSessionAsync(
                    ownerPin,
                    marking: false,
                    stop.Token);

                // The move failure is kept and StopAsync still runs, so the session is stopped
                // even after a failed move.
                preserveLocalState = true;
                Exception? failure = null;
                try
                {
                    await MoveWithSessionAsync(session);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                try
                {
                    await session.StopAsync();
                }
                catch (Exception ex)
                {
                    // A stop failure is reported only when the move itself succeeded.
                    failure ??= ex;
                }

                if (failure is not null)
                {
                    // Rethrows the first failure with its original stack trace.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }

            async Task MoveWithSessionAsync(IRotaryCc3dSession active)
            {
                // A session without an identity cannot anchor a position, so the work does not
                // start.
                var identity = active.ConnectionIdentity
                    ?? throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
                // A different controller connection cannot keep the old origin.
                if (_connectionIdentity is not null && !Equals(_connectionIdentity, identity))
                {
                    InvalidatePosition();
                }
                // The work gets the stop token, so Abort reaches controller calls inside it.
                await run(active, stop.Token);
                // A cancel that lands after the work returns still counts as failure, so the
                // position is invalidated instead of confirmed.
                stop.Token.ThrowIfCancellationRequested();
                // If the connection changed during the work, the result is rejected because it may
                // belong to another controller.
                if (!Equals(identity, active.ConnectionIdentity))
                {
                    throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
                }
                if (establishesPosition)
                {
                    EstablishSessionReference(active);
                }
                if (establishesHomeReference)
                {
                    // Set after EstablishSessionReference, so homing clears the flag that a
                    // changed identity may have just raised.
                    _needsNewJobReference = false;
                }
            }
        }
        catch (AxisMotionNotSubmittedException) when (!preserveLocalState)
        {
            // Nothing reached the controller, so the position is kept, except when an earlier
            // connection was recorded and cannot be confirmed now.
            if (_connectionIdentity is not null)
            {
                InvalidatePosition();
            }
            throw;
        }
        catch (Exception ex)
        {
            // Once a motion may have been submitted its outcome is unknown, so
            // the position must be verified again before the next move.
            InvalidatePosition();
            // Once a session was held, a not-submitted report is surfaced as a state change
            // instead of passing through as-is.
            if (ex is AxisMotionNotSubmittedException)
            {
                throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"), ex);
            }
            throw;
        }
        finally
        {
            // Clears the slot only if it still refers to this call's source, before the gate is
            // released for the next owner.
            if (ReferenceEquals(_activeStop, stop))
            {
                _activeStop = null;
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads a controller input under the gate; any failure here also invalidates the position, as
    /// in all session work.
    /// </summary>
    public async Task<bool> ReadInputAsync(int bit, CancellationToken ct = default)
    {
        var active = false;
        await RunWithSessionAsync(async (session, token) =>
            active = await session.ReadInputAsync(_config, bit, token), ct);
        return active;
    }

    /// <summary>
    /// Cancels the operation in progress, if any. Disposal of the source can race with this call,
    /// so that case is ignored.
    /// </summary>
    public void Abort()
    {
        try
        {
            _activeStop?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal async Task<(int Position, int Value)> ReadEncoderAsync(CancellationToken ct)
    {
        // Encoder channels 0 to 2 are accepted.
        if (_config.RotaryEncoderChannel is < 0 or > 2)
        {
            throw new InvalidOperationException("请选择实际接线的编码器输入 X、Y 或 Z。");
        }
        var sample = (0, 0);
        await RunWithSessionAsync(async (session, token) =>
            sample = await session.ReadEncoderPositionAsync(_config, _config.RotaryEncoderChannel, token), ct);
        return sample;
    }

    internal async Task<RotaryEncoderMotionSample> MeasureEncoderRotationAsync(
        double angleDegrees,
        CancellationToken ct)
    {
        // Both jog and encoder settings are checked before the gate is taken.
        ValidateJog(_config);
        ValidateEncoderMeasurement(_config);
        var base10Pulses = AngleToPulses(_config, angleDegrees);
        var physicalPulses = _config.InvertDirection ? checked(-base10Pulses) : base10Pulses;
        // A zero result after rounding would produce no motion to measure, so the test is refused.
        if (physicalPulses == 0)
        {
            throw new InvalidOperationException("校正角度小于一个指令脉冲，请增大测试角度。");
        }
        // Encoder counts per load revolution: a motor-side encoder of 4000 counts with ratio 5
        // gives 20000; an encoder on the load uses its own count.
        var expectedCounts = _config.RotaryEncoderCountsPerRevolution
            * (_config.RotaryEncoderOnLoad ? 1d : _config.ReductionRatio);
        // Expected encoder travel in counts for the commanded pulses.
        var expectedAngle = Math.Abs(physicalPulses)
            / RotaryAxisUnits.GetEffectiveLoadPulsesPerRevolution(
                _config.PulsesPerRevolution,
                _config.ReductionRatio,
                _config.ScaleCompensation)
            * expectedCounts;
        // Readings are 32-bit ints, so a travel of 2^31 counts or more could not be told apart
        // from a wrap.
        if (!double.IsFinite(expectedAngle) || expectedAngle >= 2_147_483_648d)
        {
            throw new InvalidOperationException("校正行程可能跨越编码器半量程，请缩短角度后重试。");
        }
        RotaryEncoderMotionSample? motionSample = null;
        await RunWithSessionAsync(async (session, token) =>
        {
            var before = await WaitForStableEncoderAsync(session, token);
            await session.MoveRelativePulsesAsync(_config, physicalPulses, token);
            var after = await WaitForStableEncoderAsync(session, token);
            // Output counter difference taken in long, so two int readings cannot overflow.
            var measuredPulses = (long)after.Position - before.Position;
            // The output counter must show exactly the commanded pulses, or the encoder reading
            // cannot be matched to the move.
            if (measuredPulses != physicalPulses)
            {
                throw new InvalidOperationException("本次输出脉冲与指令不符，未生成编码器校正结果。");
            }
            // The calibration result derives the measured angle and a suggested scale from the
            // measured pulses and the two encoder values.
            var result = RotaryEncoderCalibration.Evaluate(
                measuredPulses,
                before.Value,
                after.Value,
                _config,
                _config.PulsesPerRevolution,
                _config.ReductionRatio,
                _config.ScaleCompensation);
            motionSample = new RotaryEncoderMotionSample(
                before.Position,
                after.Position,
                before.Value,
                after.Value,
                result);
            // Invariant formatting with round-trip doubles keeps the log parseable whatever the UI
            // culture.
            AxisTrafficLog.Log(FormattableString.Invariant(
                $"[RotCalEncoder] axis={_config.AxisIndex} feedback={_config.RotaryEncoderChannel} output={before.Position}->{after.Position} encoder={before.Value}->{after.Value} requestedAngle={angleDegrees:R} actualAngle={result.MeasuredAngleDegrees:R} countsPerRev={_config.RotaryEncoderCountsPerRevolution:R} onLoad={_config.RotaryEncoderOnLoad} ratio={_config.ReductionRatio:R} candidateScale={result.SuggestedRotaryScale:R}"));
        }, ct);
        return motionSample;
    }

    private static void ValidateEncoderMeasurement(ExtensionAxisConfig config)
    {
        if (config.RotaryEncoderChannel is < 0 or > 2)
        {
            throw new InvalidOperationException("请选择实际接线的编码器输入 X、Y 或 Z。");
        }
        // A non-finite or non-positive count per revolution is rejected.
        if (!double.IsFinite(config.RotaryEncoderCountsPerRevolution)
            || config.RotaryEncoderCountsPerRevolution <= 0)
        {
            throw new InvalidOperationException("请填写独立确认的编码器每圈计数，不能从指令脉冲反推。");
        }
        // The timeout must exceed the stable time, or a stable window could never complete.
        if (config.RotaryEncoderToleranceCounts < 0
            || config.RotaryEncoderStableMilliseconds <= 0
            || config.RotaryEncoderTimeoutMilliseconds <= config.RotaryEncoderStableMilliseconds)
        {
            throw new InvalidOperationException("编码器容差须非负，等待超时须大于稳定时间。");
        }
    }

    private async Task<(int Position, int Value)> WaitForStableEncoderAsync(
        IRotaryCc3dSession session,
        CancellationToken ct)
    {
        // Arms the timeout; only its own expiry becomes a TimeoutException, while a cancel from
        // the caller passes through unchanged.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_config.RotaryEncoderTimeoutMilliseconds);
        try
        {
            return await ReadStableEncoderAsync(session, deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("编码器反馈未在设定时间内稳定，未生成校正结果。");
        }
    }

    /// <summary>
    /// Returns the first sample after encoder values stayed within the tolerance band for the
    /// stable time, polling every 25 ms or faster.
    /// </summary>
    private async Task<(int Position, int Value)> ReadStableEncoderAsync(
        IRotaryCc3dSession session,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var reference = await session.ReadEncoderPositionAsync(_config, _config.RotaryEncoderChannel, ct);
        var stableSince = watch.ElapsedMilliseconds;
        long min = 0;
        long max = 0;
        // The stopwatch limit and the deadline token both end the wait; either yields a
        // TimeoutException.
        while (watch.ElapsedMilliseconds < _config.RotaryEncoderTimeoutMilliseconds)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(Math.Min(25, _config.RotaryEncoderStableMilliseconds), ct);
            var sample = await session.ReadEncoderPositionAsync(_config, _config.RotaryEncoderChannel, ct);
            // The output counter must not move while waiting, or the sample would not belong to a
            // resting axis.
            if (sample.Position != reference.Position)
            {
                throw new InvalidOperationException("读取编码器时输出位置发生变化，本次样本已丢弃。");
            }
            var delta = sample.Value - reference.Value;
            // Min and max start at zero, so the band always includes the reference itself.
            min = Math.Min(min, delta);
            max = Math.Max(max, delta);
            // Example with tolerance 2: deltas 1 and −1 keep a spread of 2, still accepted; a
            // following 3 widens it to 4 and restarts the window from that sample.
            if (max - min > _config.RotaryEncoderToleranceCounts)
            {
                reference = sample;
                stableSince = watch.ElapsedMilliseconds;
                min = max = 0;
                continue;
            }
            // With 100 ms stable time, about four in-band polls are needed before a sample is
            // returned.
            if (watch.ElapsedMilliseconds - stableSince >= _config.RotaryEncoderStableMilliseconds)
            {
                return sample;
            }
        }
        throw new TimeoutException("编码器反馈未在设定时间内稳定，未生成校正结果。");
    }
}

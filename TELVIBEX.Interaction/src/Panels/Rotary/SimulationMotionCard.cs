/*
 * Simulates a rotary-axis motion card in software, reading and writing the axis position only
 * through the two delegates it is given. A move is converted to degrees and stepped on a 20 ms
 * schedule, pushing each intermediate position through the updater. A move ends early on
 * cancellation, on Stop, or when a soft limit is crossed in the direction of travel. Signal and
 * counter queries are computed from the provider's current position plus stored offsets. Homing
 * chains moves and checks the limit and stop flags between phases. Every extension-axis call maps
 * onto this single axis.
 */
using System.Diagnostics;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// 旋转轴模拟卡：在软件中模拟旋转轴的运动与信号状态。
/// </summary>
internal class SimulationMotionCard : IMotionCard, IDigitalInputProvider
{
    /// <summary>
    /// Must agree with SimulationStepMs: 50 steps per second at 20 ms per step.
    /// </summary>
    private const int SimulationFrequencyHz = 50;
    private const int SimulationStepMs = 20;
    /// <summary>
    /// Also serves as the minimum speed, so speed divisions never use zero.
    /// </summary>
    private const double SensorToleranceDeg = 1e-1;
    private readonly Action<double> _positionUpdater;
    private readonly Func<double> _currentPositionProvider;
    private readonly RotaryConfig _config;
    /// <summary>
    /// Replaced on every move and linked to the caller's token, so Stop cancels only the current
    /// move.
    /// </summary>
    private CancellationTokenSource? _cts;

    private int _limitSwitchLevel;
    private int _homeSwitchLevel;
    private int _indexSwitchLevel;
    private int _limitStopMode;

    private double _cfgStartSpeed;
    private double _cfgMaxSpeed;
    private double _cfgAccelTime;
    /// <summary>
    /// Set by ResetCommandPosition so the command counter reads zero at that moment's position.
    /// </summary>
    private int _commandOffset;
    private int _encoderOffset;
    private bool _simulatedLimitTriggered;
    /// <summary>
    /// Volatile so the checks between homing phases see the value written by Stop.
    /// </summary>
    private volatile bool _stopRequested;

    public bool IsSimulated => true;
    public bool IsMoving { get; private set; }

    public SimulationMotionCard(RotaryConfig config, Func<double> currentPositionProvider, Action<double> positionUpdater)
    {
        _config = config;
        _currentPositionProvider = currentPositionProvider;
        _positionUpdater = positionUpdater;
    }

    // ── 信号配置（仅记录设置，模拟不依赖硬件信号电平）────────────────────────────

    public void ConfigureAxisSignals(int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int limitStopMode)
    {
        _limitSwitchLevel = limitSwitchLevel;
        _homeSwitchLevel = homeSwitchLevel;
        _indexSwitchLevel = indexSwitchLevel;
        _limitStopMode = limitStopMode;
    }

    public void SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime)
    {
        _cfgStartSpeed = startSpeed;
        _cfgMaxSpeed = maxSpeed;
        _cfgAccelTime = accelTime;
    }

    // ── 运动（通过定时器沿物理轴方向逐步更新输出位置）──────────────────

    public Task MoveAxisRelativeAsync(int pulses, CancellationToken ct = default)
        => RunMotionAsync(PulsesToDegrees(pulses), null, ct);

    /// <summary>
    /// Home speed falls back to Speed when not positive, and leave speed falls back to home speed.
    /// Reverse example at 30°: move -30° to 0, move +5° to 5°, then move -5° back to 0 at the leave
    /// speed.
    /// </summary>
    public async Task HomeAxisAsync(bool reverse = false, CancellationToken ct = default)
    {
        _simulatedLimitTriggered = false;
        _stopRequested = false;
        double homeSpeed = _config.HomeSpeed > 0 ? _config.HomeSpeed : _config.Speed;
        double leaveSpeed = _config.LeaveHomeSpeed > 0 ? _config.LeaveHomeSpeed : homeSpeed;

        double currentPos = _currentPositionProvider();

        if (!reverse)
        {
            await RunMotionAsync(-currentPos, homeSpeed, ct);
            if (!ct.IsCancellationRequested && !_simulatedLimitTriggered && !_stopRequested)
            {
                // Forces an exact zero. It also covers a start already within 1e-6° of zero, where
                // RunMotionAsync returns without moving.
                _positionUpdater(0);
            }
        }
        else
        {
            await RunMotionAsync(-currentPos, homeSpeed, ct);
            if (ct.IsCancellationRequested || _simulatedLimitTriggered || _stopRequested) return;

            await RunMotionAsync(5, homeSpeed, ct);
            if (ct.IsCancellationRequested || _simulatedLimitTriggered || _stopRequested) return;

            // Negating the position after the 5° move makes the return move end at 0.
            double currentPos2 = -_currentPositionProvider();
            await RunMotionAsync(currentPos2, leaveSpeed, ct);

            if (!ct.IsCancellationRequested && !_simulatedLimitTriggered && !_stopRequested)
            {
                _positionUpdater(0);
            }
        }
    }

    // ── 模拟信号状态 ────────────────────────────────────────
    public bool IsHomeSwitchActive() => System.Math.Abs(_currentPositionProvider()) <= SensorToleranceDeg;
    public bool IsPositiveLimitActive()
    {
        if (!_config.UseSoftLimits) return false;
        // Example: with origin 10 and PositiveLimit 90, this is active from physical 99.9° upward.
        return (_currentPositionProvider() - _config.ProgramOrigin) >= (_config.PositiveLimit - SensorToleranceDeg);
    }

    public bool IsNegativeLimitActive()
    {
        if (!_config.UseSoftLimits) return false;
        return (_currentPositionProvider() - _config.ProgramOrigin) <= (_config.NegativeLimit + SensorToleranceDeg);
    }

    public bool IsIndexActive() => false;
    public bool IsPositionReached() => !IsMoving;

    // ── Position Counters ─────────────────────────────────────────────────────

    public int GetEncoderPosition()
    {
        double pos = _currentPositionProvider();
        // Both counters come from the same position and differ only by their offsets.
        return _config.DegreesToPulses(pos) + _encoderOffset;
    }

    public int GetCommandPosition()
    {
        double pos = _currentPositionProvider();
        return _config.DegreesToPulses(pos) + _commandOffset;
    }

    public void ResetCommandPosition()
    {
        double pos = _currentPositionProvider();
        // Example: at 1000 pulses the offset becomes -1000, so GetCommandPosition returns 0 until
        // the position changes.
        _commandOffset = -_config.DegreesToPulses(pos);
    }

    public void SetEncoderOffset(int offsetPulses)
    {
        _encoderOffset = offsetPulses;
    }

    // ── 运动 ──────────────────────────────────────────

    private async Task RunMotionAsync(double deltaDeg, double? overrideSpeed, CancellationToken ct)
    {
        // Returns before IsMoving is set, so tiny moves never report motion.
        if (System.Math.Abs(deltaDeg) < 1e-6) return;

        _simulatedLimitTriggered = false;
        IsMoving = true;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            const double minSpeedFloor = SensorToleranceDeg;
            double startDeg = _currentPositionProvider();
            double targetDeg = startDeg + deltaDeg;
            double distance = System.Math.Abs(deltaDeg);
            double baseSpeed = _config.Speed > 0 ? _config.Speed : 20.0;
            double moveVelocity = overrideSpeed ?? (baseSpeed * (_config.SpeedPercent / 100.0));
            // 最小速度下限设为一个有效的极小正值，避免除零。
            double minAllowedSpeed = System.Math.Max(minSpeedFloor, _config.MinSpeed);
            double maxAllowedSpeed = System.Math.Max(minAllowedSpeed, _config.MaxSpeed);
            if (moveVelocity < minAllowedSpeed) moveVelocity = minAllowedSpeed;
            if (moveVelocity > maxAllowedSpeed) moveVelocity = maxAllowedSpeed;

            double configuredStartSpeed = _config.StartSpeed;
            if (configuredStartSpeed < minAllowedSpeed) configuredStartSpeed = minAllowedSpeed;
            if (configuredStartSpeed > moveVelocity) configuredStartSpeed = moveVelocity;

            double configuredAccelTime = _config.AccelTime;
            if (configuredAccelTime < 0) configuredAccelTime = 0;

            double estimatedMoveSec = EstimateMoveTime(distance, configuredStartSpeed, moveVelocity, configuredAccelTime);
            // The 0.05 s floor yields at least 2 steps (0.05 × 50 = 2.5, truncated).
            if (estimatedMoveSec < 0.05) estimatedMoveSec = 0.05;

            int steps = System.Math.Max(1, (int)(estimatedMoveSec * SimulationFrequencyHz));
            double stepDeg = deltaDeg / steps;

            var sw = Stopwatch.StartNew();
            for (int i = 0; i < steps; i++)
            {
                if (_cts.Token.IsCancellationRequested) break;

                // Waits until (i+1)×20 ms after the start, so delays do not accumulate drift; when
                // behind schedule, the step runs without waiting.
                long elapsed = (i + 1) * (long)SimulationStepMs - sw.ElapsedMilliseconds;
                if (elapsed > 0)
                {
                    try { await Task.Delay((int)elapsed, _cts.Token); }
                    catch (OperationCanceledException) { break; }
                }

                // Each position is computed from the start rather than accumulated, which avoids
                // rounding buildup.
                double targetPhysicalDeg = startDeg + stepDeg * (i + 1);
                _positionUpdater(targetPhysicalDeg);

                // The check comes after the update, so the position that crossed the limit is the
                // last one written.
                if (CheckLimitTriggered(targetPhysicalDeg, deltaDeg))
                {
                    _simulatedLimitTriggered = true;
                    break;
                }
            }

            // Snaps to the exact target only when the loop was neither cancelled nor limited.
            if (!_cts.Token.IsCancellationRequested && !_simulatedLimitTriggered)
            {
                _positionUpdater(targetDeg);
            }
        }
        finally
        {
            // Cleared in finally, so cancellation or an exception still ends the moving state.
            IsMoving = false;
        }
    }

    private bool CheckLimitTriggered(double physicalDeg, double deltaDeg)
    {
        if (!_config.UseSoftLimits) return false;

        // Only the limit in the direction of travel counts, so a move away from an exceeded limit
        // proceeds. This uses the exact limit, unlike the 0.1° tolerance in the Is*LimitActive
        // methods.
        double programDeg = physicalDeg - _config.ProgramOrigin;

        if (deltaDeg > 0 && programDeg >= _config.PositiveLimit)
        {
            return true;
        }

        if (deltaDeg < 0 && programDeg <= _config.NegativeLimit)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Models a linear ramp from startSpeed to maxSpeed over accelTime, with no deceleration.
    /// Example: start 10, max 30, accel 1 s gives a = 20 and a 20° ramp. A 50° move takes 1 + 30/30
    /// = 2 s.
    /// </summary>
    private static double EstimateMoveTime(double distance, double startSpeed, double maxSpeed, double accelTime)
    {
        if (distance <= 1e-9) return 0;
        if (maxSpeed <= 1e-9) return 0.05;

        if (accelTime <= 1e-9 || System.Math.Abs(maxSpeed - startSpeed) <= 1e-9)
        {
            double effectiveSpeed = System.Math.Max(SensorToleranceDeg, maxSpeed);
            return distance / effectiveSpeed;
        }

        double accel = (maxSpeed - startSpeed) / accelTime;
        if (accel <= 1e-9)
        {
            return distance / System.Math.Max(SensorToleranceDeg, maxSpeed);
        }

        // Distance covered during the ramp is the average speed times the ramp time.
        double distanceToReach = (startSpeed + maxSpeed) * 0.5 * accelTime;
        if (distance <= distanceToReach)
        {
            double c = -distance;
            // Discriminant of d = v0·t + a·t²/2. Example: d = 10 gives t = (-10 + √500)/20 ≈ 0.618
            // s.
            double squareRoot = startSpeed * startSpeed - 2.0 * accel * c;
            if (squareRoot < 0) squareRoot = 0;
            double t = (-startSpeed + System.Math.Sqrt(squareRoot)) / accel;
            return System.Math.Max(0, t);
        }

        return accelTime + (distance - distanceToReach) / maxSpeed;
    }

    public Task MoveAxisAbsoluteAsync(int pulses, CancellationToken ct = default)
    {
        // 轴绝对运动：以当前位置换算的脉冲数为基准，计算相对脉冲后执行相对运动。
        double currentDeg = _currentPositionProvider();
        int currentPulses = _config.DegreesToPulses(currentDeg);
        // Absolute targets become relative pulses, which convert back to degrees through
        // PulsesToDegrees.
        int relativePulses = pulses - currentPulses;
        return MoveAxisRelativeAsync(relativePulses, ct);
    }

    /// <summary>
    /// The shape is ignored; the call only waits 500 ms and honours cancellation.
    /// </summary>
    public Task MarkShapeAsync(TopoDS_Shape shape, CancellationToken ct = default) =>
        Task.Delay(500, ct);

    /// <summary>
    /// Cancels only the current move's linked source and ends any homing in progress; the caller's
    /// token stays uncancelled.
    /// </summary>
    public void Stop()
    {
        // Cleared only when homing starts; plain moves do not read this flag.
        _stopRequested = true;
        _cts?.Cancel();
    }

    /// <summary>
    /// Always reports an inactive input, for every index.
    /// </summary>
    public bool IsDigitalInputActive(int ioIndex) => false;

    // ── 扩展轴操作（软件模拟：直接映射到主轴的模拟运动与信号）──
    public Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default)
        => MoveAxisRelativeAsync(pulses, ct);
    /// <summary>
    /// axisIndex is ignored here and in the calls below, so every extension axis drives the main
    /// axis.
    /// </summary>
    public Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default)
        => MoveAxisAbsoluteAsync(pulses, ct);
    /// <summary>
    /// accurateZero is ignored; homing always runs the forward sequence.
    /// </summary>
    public async Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero = false, CancellationToken ct = default)
        => await HomeAxisAsync(reverse: false, ct);
    public int GetExtensionAxisPosition(int axisIndex) => GetCommandPosition();
    public void ResetExtensionAxisPosition(int axisIndex) => ResetCommandPosition();
    public bool IsExtensionAxisMoving(int axisIndex) => IsMoving;
    public bool IsExtensionAxisHomeActive(int axisIndex) => IsHomeSwitchActive();
    public bool IsExtensionAxisPositiveLimitActive(int axisIndex) => IsPositiveLimitActive();
    public bool IsExtensionAxisNegativeLimitActive(int axisIndex) => IsNegativeLimitActive();
    public void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime) => SetAxisSpeed(startSpeed, maxSpeed, accelTime);

    // ── 私有辅助方法 ──

    private double PulsesToDegrees(int pulses)
    {
        double pulsesPerDeg = (_config.PulsesPerRevolution * _config.ReductionRatio);
        // Example: 10000 for the product gives 2500 pulses = 90°. A near-zero product yields 0°,
        // which RunMotionAsync skips.
        return System.Math.Abs(pulsesPerDeg) < 1e-9 ? 0.0 : (pulses / pulsesPerDeg) * 360.0;
    }
}

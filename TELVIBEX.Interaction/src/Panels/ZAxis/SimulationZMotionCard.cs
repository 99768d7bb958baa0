/*
 * Simulates a Z-axis motion card without hardware by stepping position updates on a timer. All
 * position state lives behind the injected getter and setter. Relative moves convert pulses to mm
 * and run through RunMotionAsync. Absolute moves first derive a relative pulse delta from the
 * current position. Homing chains one or more runs that ignore soft limits. Home, limit, encoder
 * and command readings are computed from the current mm position when queried. Stop cancels the
 * linked token source of the run in progress, and each run records in _motionStopped whether it
 * was cut short; homing reads that flag between steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.ZAxis;

namespace TELVIBEX.Interaction.Panels.ZAxis;

// Z 轴模拟运动控制卡
internal class SimulationZMotionCard : IZMotionCard, IDigitalInputProvider
{
    /// <summary>
    /// Each step waits SimulationStepMs, so a move of moveTime seconds gets moveTime × 50 steps and
    /// lasts roughly that long in real time.
    /// </summary>
    private const int SimulationFrequencyHz = 50;
    private const int SimulationStepMs = 20;
    /// <summary>
    /// Used both in mm, as the band within which the home and limit sensors read active, and in
    /// seconds, as the minimum simulated move time.
    /// </summary>
    private const double SensorTolerance = 0.05;

    private readonly ZAxisConfig _config;
    private readonly Func<double> _currentPositionProvider;
    private readonly Action<double> _positionUpdater;

    /// <summary>
    /// Replaced on every run and linked to the caller's token, so Stop only cancels the move
    /// currently running.
    /// </summary>
    private CancellationTokenSource? _cts;

    // 状态变量
    private bool _simulatedLimitTriggered;
    /// <summary>
    /// Set at the end of each run from the run's token, and reset at the start of the next run.
    /// </summary>
    private bool _motionStopped;

    // 配置参数缓存
    private int _limitSwitchLevel;
    private int _homeSwitchLevel;
    private int _indexSwitchLevel;
    private int _positionSwitchLevel;
    private int _limitStopMode;

    // 速度配置缓存
    private double _cfgStartSpeed;
    private double _cfgMaxSpeed;
    private double _cfgAccelTime;

    // 位置偏移量
    private int _commandOffset;
    private int _encoderOffset;

    public bool IsSimulated => true;
    public bool IsMoving { get; private set; }

    public SimulationZMotionCard(ZAxisConfig config, Func<double> currentPositionProvider, Action<double> positionUpdater)
    {
        _config = config;
        _currentPositionProvider = currentPositionProvider;
        _positionUpdater = positionUpdater;
    }

    public void ConfigureAxisSignals(int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int positionSwitchLevel, int limitStopMode)
    {
        _limitSwitchLevel = limitSwitchLevel;
        _homeSwitchLevel = homeSwitchLevel;
        _indexSwitchLevel = indexSwitchLevel;
        _positionSwitchLevel = positionSwitchLevel;
        _limitStopMode = limitStopMode;
    }

    public void SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime)
    {
        _cfgStartSpeed = startSpeed;
        _cfgMaxSpeed = maxSpeed;
        _cfgAccelTime = accelTime;
    }

    public async Task MoveAxisRelativeAsync(int pulses, CancellationToken ct = default)
    {
        if (pulses == 0) return;
        double mm = PulsesToMm(pulses);
        // Soft limits apply here, so the move can end early at a limit without the final snap to
        // the target.
        await RunMotionAsync(mm, null, ct, ignoreSoftLimits: false);
    }

    public Task MoveAxisAbsoluteAsync(int pulses, CancellationToken ct = default)
    {
        // The current position is converted to pulses and negated when the motor is inverted, so
        // the delta is taken in the same pulse sign as the caller's target.
        var currentPulses = _config.MmToPulses(_currentPositionProvider());
        if (_config.InvertMotor) currentPulses = -currentPulses;

        var delta = pulses - currentPulses;
        return MoveAxisRelativeAsync(delta, ct);
    }

    public void Stop()
    {
        _cts?.Cancel();
    }

    public async Task HomeAxisAsync(bool reverse = false, CancellationToken ct = default)
    {
        _simulatedLimitTriggered = false;

        var homeSpeed = _config.HomeSpeed > 0 ? _config.HomeSpeed : _config.Speed;
        var leaveSpeed = _config.LeaveHomeSpeed > 0 ? _config.LeaveHomeSpeed : homeSpeed;

        var currentMm = _currentPositionProvider();

        if (!reverse)
        {
            // Forward homing is a single run straight back to 0 mm. The position is snapped to
            // exactly 0 only if nothing cancelled it.
            await RunMotionAsync(-currentMm, homeSpeed, ct, ignoreSoftLimits: true);

            if (!ct.IsCancellationRequested && !_motionStopped)
            {
                _positionUpdater(0);
            }
            return;
        }

        // Reverse homing goes to 0, moves out 2 mm, then returns at the leave speed. For example,
        // from 5 mm the moves are −5, +2 and −2.
        await RunMotionAsync(-currentMm, homeSpeed, ct, ignoreSoftLimits: true);
        if (ct.IsCancellationRequested || _motionStopped) return;

        await RunMotionAsync(2.0, homeSpeed, ct, ignoreSoftLimits: true);
        if (ct.IsCancellationRequested || _motionStopped) return;

        var posDist = -_currentPositionProvider();
        await RunMotionAsync(posDist, leaveSpeed, ct, ignoreSoftLimits: true);

        if (!ct.IsCancellationRequested && !_motionStopped)
        {
            _positionUpdater(0);
        }
    }

    public bool IsHomeSwitchActive()
    {
        // Home is checked against physical 0 mm, not ProgramOrigin. It reads active within ±0.05
        // mm.
        return Math.Abs(_currentPositionProvider()) <= SensorTolerance;
    }

    public bool IsPositiveLimitActive()
    {
        if (!_config.UseSoftLimits) return false;
        // Example: with ProgramOrigin 10 and PositiveLimit 50, a position of 59.96 gives logical
        // 49.96. That is at least 49.95, so the limit reads active.
        var logicalPos = _currentPositionProvider() - _config.ProgramOrigin;
        return logicalPos >= (_config.PositiveLimit - SensorTolerance);
    }

    public bool IsNegativeLimitActive()
    {
        if (!_config.UseSoftLimits) return false;
        var logicalPos = _currentPositionProvider() - _config.ProgramOrigin;
        return logicalPos <= (_config.NegativeLimit + SensorTolerance);
    }

    public bool IsIndexActive() => false;

    public bool IsPositionReached() => !IsMoving;

    public int GetEncoderPosition()
    {
        double currentMm = _currentPositionProvider();
        // Falls back to 1000 counts per mm when EncoderUnit is not positive. For example, 1.25 mm
        // gives 1250 plus the offset.
        double unit = _config.EncoderUnit > 0 ? _config.EncoderUnit : 1000.0;
        return (int)Math.Round(currentMm * unit) + _encoderOffset;
    }

    public void ResetCommandPosition()
    {
        var mm = _currentPositionProvider();
        var pulses = _config.MmToPulses(mm);
        // After this call GetCommandPosition returns 0 at the current position, since it adds this
        // offset to the same conversion.
        _commandOffset = -pulses;
    }

    public void SetEncoderOffset(int offsetPulses)
    {
        _encoderOffset = offsetPulses;
    }

    public int GetCommandPosition()
    {
        var mm = _currentPositionProvider();
        var pulses = _config.MmToPulses(mm);
        return pulses + _commandOffset;
    }

    public bool IsDigitalInputActive(int ioIndex) => false;

    // ==================== 辅助逻辑 ====================

    private double PulsesToMm(int pulses) => _config.PulsesToMm(pulses);

    private async Task RunMotionAsync(
        double deltaMm, double? overrideSpeed, CancellationToken ct, bool ignoreSoftLimits = false)
    {
        // The flag is cleared before the zero-distance return, so a stale cancel cannot block the
        // next homing step. A zero-length run leaves IsMoving and _cts untouched.
        _motionStopped = false;
        if (Math.Abs(deltaMm) < 1e-6) return;

        _simulatedLimitTriggered = false;
        IsMoving = true;

        // Disposes the previous run's source before replacing it. Both the caller's token and Stop
        // can now end the loop.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            var startMm = _currentPositionProvider();
            var targetMm = startMm + deltaMm;

            double distMm = Math.Abs(deltaMm);

            // Example: Speed 20 at 50% gives 10 mm/s, and Speed 0 falls back to 10 mm/s. A homing
            // override speed bypasses the percentage.
            var maxSpeed = (_config.Speed > 0 ? _config.Speed : 10.0)
                * (_config.SpeedPercent / 100.0);
            double targetSpeed = overrideSpeed ?? maxSpeed;
            if (targetSpeed < 0.01) targetSpeed = 0.01;

            double startSpeed = _config.StartSpeed;
            if (startSpeed < 0) startSpeed = 0;
            if (startSpeed > targetSpeed) startSpeed = targetSpeed;

            double accelTime = _config.AccelTime;
            if (accelTime < 0) accelTime = 0;

            var moveTime = EstimateMoveTime(distMm, startSpeed, targetSpeed, accelTime);
            if (moveTime < SensorTolerance) moveTime = SensorTolerance;

            // Example: 10 mm at 10 mm/s with no acceleration is 1 s, which gives 50 steps of 0.2
            // mm, 20 ms apart.
            int steps = (int)(moveTime * SimulationFrequencyHz);
            if (steps < 1) steps = 1;

            double stepMm = deltaMm / steps;

            for (int i = 0; i < steps; i++)
            {
                if (_cts.Token.IsCancellationRequested) break;
                try
                {
                    await Task.Delay(SimulationStepMs, _cts.Token);
                }
                catch (OperationCanceledException) { break; }

                // Each step is computed from the start position rather than accumulated, so the
                // last step lands on the target without drift.
                double nextMm = startMm + stepMm * (i + 1);
                _positionUpdater(nextMm);

                // The limit is checked after the position has already been written. The axis can
                // therefore stop up to one step past the limit.
                if (!ignoreSoftLimits && CheckLimitTriggered(nextMm, deltaMm))
                {
                    _simulatedLimitTriggered = true;
                    break;
                }
            }

            _motionStopped = _cts.Token.IsCancellationRequested;
            // Only a run that was neither cancelled nor limited is snapped exactly to the target.
            if (!_cts.Token.IsCancellationRequested && !_simulatedLimitTriggered)
            {
                _positionUpdater(targetMm);
            }
        }
        finally
        {
            // Clears IsMoving even if the position updater throws. This keeps IsPositionReached
            // from reporting motion forever.
            IsMoving = false;
        }
    }

    private bool CheckLimitTriggered(double physicalMm, double deltaMm)
    {
        if (!_config.UseSoftLimits) return false;

        var logicalMm = physicalMm - _config.ProgramOrigin;
        // Each limit is checked only in the direction of travel, so a move back away from a
        // tripped limit is allowed.
        if (deltaMm > 0 && logicalMm >= _config.PositiveLimit) return true;
        if (deltaMm < 0 && logicalMm <= _config.NegativeLimit) return true;

        return false;
    }

    /// <summary>
    /// Models a linear ramp from startSpeed to maxSpeed over accelTime, then constant speed, with
    /// no deceleration phase.
    /// </summary>
    private static double EstimateMoveTime(double distance, double startSpeed, double maxSpeed, double accelTime)
    {
        if (distance <= 1e-9) return 0;
        if (maxSpeed <= 1e-9) return SensorTolerance;

        if (accelTime <= 1e-9 || Math.Abs(maxSpeed - startSpeed) <= 1e-9)
        {
            // For constant-speed motion, speed is floored at 0.1 mm/s so the time stays bounded.
            var conservative = Math.Max(0.1, maxSpeed);
            return distance / conservative;
        }

        var accel = (maxSpeed - startSpeed) / accelTime;
        if (accel <= 1e-9)
            return distance / Math.Max(0.1, maxSpeed);

        // Distance covered during the ramp. Example: start 0, max 10, accelTime 1 gives accel 10
        // and trapArea 5, so 20 mm takes 1 + 15/10 = 2.5 s.
        var trapArea = (startSpeed + maxSpeed) * 0.5 * accelTime;
        if (distance <= trapArea)
        {
            // Solves distance = startSpeed·t + accel·t²/2 for t. Example: 5 mm with start 0 and
            // accel 10 gives t = √100 / 10 = 1 s.
            var a = -distance;
            var b = startSpeed;
            var disc = b * b - 2.0 * accel * a;
            if (disc < 0) disc = 0;
            var sqrt = Math.Sqrt(disc);
            var t = (-b + sqrt) / accel;
            return Math.Max(0, t);
        }

        return accelTime + (distance - trapArea) / maxSpeed;
    }
}

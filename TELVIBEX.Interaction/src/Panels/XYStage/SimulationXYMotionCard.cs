/*
 * Simulates a two-axis motion card in software. Each move becomes a timed loop that interpolates
 * the command pulse count in 20 ms steps and pushes the matching program-millimetre position to
 * the injected updater callback. The move's duration comes from a trapezoidal estimate that uses
 * the per-axis speeds stored by SetAxisSpeed; speeds are treated as millimetres per second. Stop
 * and StopAll cancel the axis's current linked token source and bump a per-axis counter that
 * homing reads. The home and limit switches read position back through the injected provider, not
 * from the internal pulse counters.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.XYStage;

namespace TELVIBEX.Interaction.Panels.XYStage;

/// <summary> SIM 模式 XY 板卡：不依赖任何外部驱动，提供与真实板卡同形 API 的纯软件仿真实现。 </summary>
internal class SimulationXYMotionCard : IXYMotionCard, IDigitalInputProvider
{
    /// <summary> 模拟的控制卡内部速度规划频率（Hz），即每秒钟控制器发送位置指令的更新频率。 </summary>
    private const int SimulationFrequencyHz = 50;

    /// <summary> 模拟速度规划的刷新循环单次睡眠间隔（毫秒）。 </summary>
    private const int SimulationStepMs = 20;

    private readonly XYStageConfig _config;
    /// <summary>
    /// Reads an axis's current position in program millimetres; homing and the simulated home and
    /// limit switches depend on it.
    /// </summary>
    private readonly Func<XYAxis, double> _currentPositionProvider;
    /// <summary>
    /// Receives the interpolated program-millimetre position once per step, and once more with the
    /// exact target when a move finishes without cancellation.
    /// </summary>
    private readonly Action<XYAxis, double> _positionUpdater;

    /// <summary>
    /// True only while MoveAxisRelativeAsync runs for that axis; its finally block clears the flag
    /// even when the move is stopped.
    /// </summary>
    private bool _xMoving;
    private bool _yMoving;
    /// <summary>
    /// Linked token source of the axis's running move, or null when the axis is idle; Stop and
    /// StopAll cancel through it.
    /// </summary>
    private CancellationTokenSource? _xCts;
    private CancellationTokenSource? _yCts;

    /// <summary>
    /// Stored by SetAxisSpeed and read at the start of each move; values that were never set stay
    /// zero and are clamped there.
    /// </summary>
    private double _xStartSpeed;
    private double _xMaxSpeed;
    private double _xAccelTime;

    private double _yStartSpeed;
    private double _yMaxSpeed;
    private double _yAccelTime;

    /// <summary>
    /// Command position in device pulses, updated on every interpolation step, so a stopped move
    /// leaves it at the last step reached.
    /// </summary>
    private int _xCommandPulses;
    private int _yCommandPulses;

    /// <summary> Counts Stop/StopAll requests per axis, so a multi-leg sequence can tell that a leg was stopped. </summary>
    private int _xStopCount;
    private int _yStopCount;

    /// <summary>
    /// Written only when a move completes without cancellation, so after a stop this can differ
    /// from the command position.
    /// </summary>
    private int _xEncoderPulses;
    private int _yEncoderPulses;

    /// <summary> 记录模拟编码器的初始零点偏移量（用于模拟卡内寄存器偏移设定）。 </summary>
    private int _xEncoderOffset;
    private int _yEncoderOffset;

    /// <summary> 初始化 SIM 占位板卡。 </summary>
    public SimulationXYMotionCard(XYStageConfig config, Func<XYAxis, double> currentPositionProvider, Action<XYAxis, double> positionUpdater)
    {
        _config = config;
        _currentPositionProvider = currentPositionProvider;
        _positionUpdater = positionUpdater;
    }

    #region 初始化与参数高阶设置

    /// <summary>
    /// Accepts the signal settings of a real card and stores none of them.
    /// </summary>
    public void ConfigureAxisSignals(XYAxis axis, int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int positionSwitchLevel, int limitStopMode) { }

    /// <summary>
    /// The offset is applied only when reading through GetEncoderPosition, and ResetCommandPosition
    /// leaves it unchanged.
    /// </summary>
    public void SetEncoderOffset(XYAxis axis, int offsetPulses)
    {
        if (axis == XYAxis.X) _xEncoderOffset = offsetPulses;
        else _yEncoderOffset = offsetPulses;
    }

    public bool IsSimulated => true;

    public bool IsMoving(XYAxis axis) => axis == XYAxis.X ? _xMoving : _yMoving;
    public bool IsAnyAxisMoving => _xMoving || _yMoving;

    public void SetAxisSpeed(XYAxis axis, double startSpeed, double maxSpeed, double accelTime)
    {
        if (axis == XYAxis.X)
        {
            _xStartSpeed = startSpeed;
            _xMaxSpeed = maxSpeed;
            _xAccelTime = accelTime;
        }
        else
        {
            _yStartSpeed = startSpeed;
            _yMaxSpeed = maxSpeed;
            _yAccelTime = accelTime;
        }
    }

    #endregion

    #region 异步运动管理

    /// <summary> 单轴相对运动。 </summary>
    public async Task MoveAxisRelativeAsync(XYAxis axis, int pulses, CancellationToken ct = default)
    {
        // A zero-length move returns at once, without raising the moving flag or calling the
        // updater.
        if (pulses == 0) return;

        // Linking lets either the caller's token or Stop/StopAll end the move.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (axis == XYAxis.X)
        {
            _xCts = cts;
            _xMoving = true;
        }
        else
        {
            _yCts = cts;
            _yMoving = true;
        }

        try
        {
            bool invertMotor = axis == XYAxis.X ? _config.X_InvertMotor : _config.Y_InvertMotor;

            // Moves are relative to the last command position, not to the encoder count or the
            // provider's position.
            int startPulses = axis == XYAxis.X ? _xCommandPulses : _yCommandPulses;
            int targetPulses = startPulses + pulses;

            // 将设备坐标脉冲值转换为界面程序坐标 (减去手工归零原点 origin) 用于驱动 UI 实时预览
            double startProgramMm = PulsesToProgramMm(axis, startPulses, invertMotor);
            double targetProgramMm = PulsesToProgramMm(axis, targetPulses, invertMotor);

            // The origin is subtracted from both ends, so it cancels out of this distance.
            double distance = Math.Abs(targetProgramMm - startProgramMm);

            // 获取对应轴的运动速度参数
            double start, max, accel;
            if (axis == XYAxis.X)
            {
                start = _xStartSpeed;
                max = _xMaxSpeed;
                accel = _xAccelTime;
            }
            else
            {
                start = _yStartSpeed;
                max = _yMaxSpeed;
                accel = _yAccelTime;
            }

            // With speeds never set (all zero), both speeds become 0.1 and the zero accel time
            // selects the constant-speed branch, so a 1 mm move takes 10 s.
            if (start < 0.1) start = 0.1;
            if (max < start) max = start;

            // 按梯形速度曲线估算运行时间
            double estimatedTime = EstimateMoveTime(distance, start, max, accel);

            // 根据板卡内部主频（50Hz）匹配推演的物理总步数
            int steps = (int)(estimatedTime * SimulationFrequencyHz);
            // Even a zero-length estimate runs one 20 ms step. An estimate of 0.54 s gives
            // (int)27.0 = 27 steps.
            if (steps < 1) steps = 1;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < steps; i++)
            {
                // A cancellation that arrives between steps ends the loop before the next sleep.
                if (cts.Token.IsCancellationRequested) break;

                long elapsed = sw.ElapsedMilliseconds;
                // Sleeping until (i + 1) × 20 ms of total elapsed time absorbs drift, because a
                // late iteration gets a shorter sleep or none. Since steps = seconds × 50, the
                // loop lasts about the estimated time.
                long expectedElapsed = (i + 1) * SimulationStepMs;
                long sleepMs = expectedElapsed - elapsed;
                if (sleepMs > 0)
                {
                    try
                    {
                        await Task.Delay((int)sleepMs, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation here is swallowed, so a stopped move ends the task normally
                        // instead of throwing. Callers detect a stop through the stop counters.
                        break;
                    }
                }

                // Example: with pulses = 100 and steps = 27, the first step gives progress 1/27
                // and Math.Round(3.70) = 4 pulses; the last step gives exactly 100.
                double progress = (i + 1.0) / steps;

                // 线性插值推算当前的绝对指令脉冲值
                int currentCommandPulses = startPulses + (int)Math.Round(pulses * progress);

                // 转换为程序位置
                double currentProgramMm = PulsesToProgramMm(axis, currentCommandPulses, invertMotor);

                // 实时推送 UI 渲染
                _positionUpdater(axis, currentProgramMm);

                // 更新物理脉冲状态
                StoreCommandPulses(axis, currentCommandPulses);
            }

            // Only a move that was not cancelled snaps to the exact target and updates the
            // simulated encoder.
            if (!cts.Token.IsCancellationRequested)
            {
                // 确保物理内存与 UI 绝对精准归位对齐
                _positionUpdater(axis, targetProgramMm);

                // 指令脉冲对齐目标位置
                StoreCommandPulses(axis, targetPulses);

                // 写入模拟绝对编码器
                if (axis == XYAxis.X) _xEncoderPulses = targetPulses;
                else _yEncoderPulses = targetPulses;
            }
        }
        finally
        {
            // Runs after normal completion, after a stop and after any exception, so the axis
            // always returns to idle.
            if (axis == XYAxis.X)
            {
                _xMoving = false;
                _xCts = null;
            }
            else
            {
                _yMoving = false;
                _yCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Converts the target to a relative move from the command position read now. Example: target
    /// 500 with the command position at 200 moves by +300.
    /// </summary>
    public Task MoveAxisAbsoluteAsync(XYAxis axis, int pulses, CancellationToken ct = default)
    {
        int current = axis == XYAxis.X ? _xCommandPulses : _yCommandPulses;
        int delta = pulses - current;
        return MoveAxisRelativeAsync(axis, delta, ct);
    }

    /// <summary>
    /// Both axes start together and run independently; the task ends when both moves have ended,
    /// whether they were stopped or not.
    /// </summary>
    public async Task MoveXYAbsoluteAsync(int xPulses, int yPulses, CancellationToken ct = default)
    {
        var t1 = MoveAxisAbsoluteAsync(XYAxis.X, xPulses, ct);
        var t2 = MoveAxisAbsoluteAsync(XYAxis.Y, yPulses, ct);
        await Task.WhenAll(t1, t2);
    }

    /// <summary> 立即紧急停止指定轴。 </summary>
    public void Stop(XYAxis axis)
    {
        // The counter is bumped before cancelling, so a homing leg that returns because of this
        // stop already sees the changed count.
        if (axis == XYAxis.X)
        {
            Interlocked.Increment(ref _xStopCount);
            _xCts?.Cancel();
        }
        else
        {
            Interlocked.Increment(ref _yStopCount);
            _yCts?.Cancel();
        }
    }

    /// <summary> 立即紧急停止 XY 双轴。 </summary>
    public void StopAll()
    {
        // Both counters are bumped, even for an axis that is idle.
        Interlocked.Increment(ref _xStopCount);
        Interlocked.Increment(ref _yStopCount);
        _xCts?.Cancel();
        _yCts?.Cancel();
    }

    /// <summary>
    /// Example: an encoder count of 1000 with an offset of -50 reads as 950.
    /// </summary>
    public int GetEncoderPosition(XYAxis axis) => axis == XYAxis.X ? _xEncoderPulses + _xEncoderOffset : _yEncoderPulses + _yEncoderOffset;

    public int GetCommandPosition(XYAxis axis) => axis == XYAxis.X ? _xCommandPulses : _yCommandPulses;

    /// <summary>
    /// Zeroes the command and encoder counters but neither the offset nor the provider's millimetre
    /// position.
    /// </summary>
    public void ResetCommandPosition(XYAxis axis)
    {
        if (axis == XYAxis.X)
        {
            _xCommandPulses = 0;
            _xEncoderPulses = 0;
        }
        else
        {
            _yCommandPulses = 0;
            _yEncoderPulses = 0;
        }
    }

    #endregion

    #region 模拟归零回零、限位与外部 IO 信号

    /// <summary>
    /// Homing works in the provider's program millimetres, converts the needed change to pulses and
    /// drives it through the normal relative move.
    /// </summary>
    public async Task HomeAxisAsync(XYAxis axis, bool reverse = false, CancellationToken ct = default)
    {
        double currentMm = _currentPositionProvider(axis);

        // Without reverse, one move by minus the current position reaches program zero; at 3.5 mm
        // the move is -3.5 mm.
        if (!reverse)
        {
            // 强制一次到原点 0 mm
            int deltaPulses = ProgramMmDeltaToPulses(axis, -currentMm);
            await MoveAxisRelativeAsync(axis, deltaPulses, ct);
        }
        else
        {
            // 双向寻找归零
            int dir = currentMm >= 0 ? 1 : -1;
            // The search moves away from zero, on the side the axis already sits: at -1 mm it goes
            // to about -3 mm before returning.
            int searchPulses = ProgramMmDeltaToPulses(axis, dir * 2.0); // 探测位移 2mm

            // MoveAxisRelativeAsync returns normally when stopped, so comparing this counter
            // before and after the leg is how a stop during it is detected.
            int stopCountBefore = axis == XYAxis.X ? Volatile.Read(ref _xStopCount) : Volatile.Read(ref _yStopCount);
            await MoveAxisRelativeAsync(axis, searchPulses, ct);
            // The caller's token or a Stop/StopAll during the search leg ends homing here, so the
            // return leg does not start.
            int stopCountAfter = axis == XYAxis.X ? Volatile.Read(ref _xStopCount) : Volatile.Read(ref _yStopCount);
            if (ct.IsCancellationRequested || stopCountAfter != stopCountBefore) return;

            // 精准滑回零点
            double searchMm = _currentPositionProvider(axis);
            // The return leg is computed from the provider's position after the search, not from
            // the planned 2 mm.
            int backPulses = ProgramMmDeltaToPulses(axis, -searchMm);
            await MoveAxisRelativeAsync(axis, backPulses, ct);
        }
    }

    /// <summary>
    /// Converts a program-millimetre change to device pulses, negating it for an inverted motor in
    /// the same way PulsesToProgramMm negates.
    /// </summary>
    private int ProgramMmDeltaToPulses(XYAxis axis, double deltaMm)
    {
        int deltaPulses = axis == XYAxis.X ? _config.X_MmToPulses(deltaMm) : _config.Y_MmToPulses(deltaMm);
        bool invertMotor = axis == XYAxis.X ? _config.X_InvertMotor : _config.Y_InvertMotor;
        return invertMotor ? -deltaPulses : deltaPulses;
    }

    /// <summary>
    /// The simulated home switch is active within 0.01 mm of program zero, as reported by the
    /// provider.
    /// </summary>
    public bool IsHomeSwitchActive(XYAxis axis) => Math.Abs(_currentPositionProvider(axis)) < 0.01;

    /// <summary>
    /// Active when the provider's position is at, above, or within 0.001 mm below the configured
    /// positive limit.
    /// </summary>
    public bool IsPositiveLimitActive(XYAxis axis)
    {
        double current = _currentPositionProvider(axis);
        double max = axis == XYAxis.X ? _config.X_PositiveLimit : _config.Y_PositiveLimit;
        return current >= (max - 0.001);
    }

    public bool IsNegativeLimitActive(XYAxis axis)
    {
        double current = _currentPositionProvider(axis);
        double min = axis == XYAxis.X ? _config.X_NegativeLimit : _config.Y_NegativeLimit;
        return current <= (min + 0.001);
    }

    /// <summary>
    /// True whenever the axis is idle, including after a stopped move.
    /// </summary>
    public bool IsPositionReached(XYAxis axis) => !IsMoving(axis);
    public bool IsIndexActive(XYAxis axis) => false;
    public bool IsDigitalInputActive(int ioIndex) => false;

    #endregion

    #region 私有辅助方法

    /// <summary> 将物理脉冲数转换为界面程序毫米 (自动减去 origin 归零偏移)。 </summary>
    private double PulsesToProgramMm(XYAxis axis, int pulses, bool invertMotor)
    {
        // Example: if the raw conversion gives 5 mm and the origin is 2 mm, the program position
        // is 3 mm. An inverted motor negates the pulses before conversion.
        int effective = invertMotor ? -pulses : pulses;
        double rawMm = axis == XYAxis.X ? _config.X_PulsesToMm(effective) : _config.Y_PulsesToMm(effective);
        double origin = axis == XYAxis.X ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
        return rawMm - origin;
    }

    private void StoreCommandPulses(XYAxis axis, int pulses)
    {
        if (axis == XYAxis.X) _xCommandPulses = pulses;
        else _yCommandPulses = pulses;
    }

    /// <summary> 梯形速度曲线积分估算物理运行时间。 </summary>
    private static double EstimateMoveTime(double distance, double startSpeed, double maxSpeed, double accelTime)
    {
        const double Epsilon = 1e-9;
        const double MinSimulationTimeSec = 0.05;

        // A zero distance returns 0 s, which the caller turns into a single step.
        if (distance <= Epsilon) return 0.0;
        if (maxSpeed <= Epsilon) return MinSimulationTimeSec;
        // With no acceleration phase, the whole move runs at maxSpeed.
        if (accelTime <= Epsilon || Math.Abs(maxSpeed - startSpeed) <= Epsilon)
            return distance / Math.Max(0.1, maxSpeed);

        double accel = (maxSpeed - startSpeed) / accelTime;
        if (accel <= Epsilon)
            return distance / Math.Max(0.1, maxSpeed);
        // This is the distance covered while ramping linearly from startSpeed to maxSpeed: the
        // average speed times accelTime.
        double accelDistance = (startSpeed + maxSpeed) * 0.5 * accelTime;

        // Short moves never reach maxSpeed, and v² = v0² + 2ad gives their time. Example: start 1,
        // max 11, accelTime 1 gives a = 10 and a ramp of 6; d = 2 takes (√41 − 1)/10 ≈ 0.54 s.
        if (distance <= accelDistance)
        {
            double val = startSpeed * startSpeed + 2 * accel * distance;
            if (val < 0) val = 0;
            return (Math.Sqrt(val) - startSpeed) / accel;
        }
        else
        {
            // Longer moves add cruise time at maxSpeed. With the same numbers, d = 16 takes 1 +
            // 10/11 ≈ 1.91 s.
            double remainingDist = distance - accelDistance;
            double remainingTime = remainingDist / maxSpeed;
            return accelTime + remainingTime;
        }
    }

    #endregion
}

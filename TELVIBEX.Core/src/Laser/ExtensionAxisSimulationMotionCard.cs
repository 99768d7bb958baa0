/*
 * Simulates a motion card without hardware. The main axis position lives outside the class: it is
 * read in degrees through a provider callback and written through an updater callback. Four
 * extension axes keep pulse counts in an array but push their degrees to the same updater. Moves
 * finish at once and return completed tasks, with pulses and degrees converted through the
 * config's PulsesPerRevolution. Signal levels and speeds are only stored. Limit, index and digital
 * inputs always read inactive, while home reads active near zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// 扩展轴模拟运动卡 - 完全独立的模拟实现
/// </summary>
public class ExtensionAxisSimulationMotionCard : IMotionCard, IDigitalInputProvider {
    private const int SimulationFrequencyHz = 50;
    private const int SimulationStepMs = 20;
    /// <summary>
    /// Main-axis home reads active only while the absolute position is below this, so 0.05° is
    /// active and 0.1° is not.
    /// </summary>
    private const double SensorToleranceDeg = 0.1;

    private readonly System.Action<double> _positionUpdater;
    private readonly Func<double> _currentPositionProvider;
    private readonly ExtensionAxisConfig _config;

    private CancellationTokenSource? _cts;
    private int _limitSwitchLevel;
    private int _homeSwitchLevel;
    private int _indexSwitchLevel;
    private int _limitStopMode;
    private double _cfgStartSpeed;
    private double _cfgMaxSpeed;
    private double _cfgAccelTime;
    private int _commandOffset;
    private int _encoderOffset;
    private readonly int[] _extensionAxisPositions = new int[4];
    private readonly bool[] _extensionAxisMoving = new bool[4];

    public bool IsSimulated => true;
    public bool IsMoving { get; private set; }

    /// <summary>
    /// A null config falls back to the default config. Either callback may be null: with no
    /// provider, position reads 0, and with no updater, moves change nothing that is visible.
    /// </summary>
    public ExtensionAxisSimulationMotionCard(ExtensionAxisConfig config, Func<double>? currentPositionProvider = null,
        System.Action<double>? positionUpdater = null) {
        _config = config ?? ExtensionAxisConfig.Default;
        _currentPositionProvider = currentPositionProvider!;
        _positionUpdater = positionUpdater!;
    }

    /// <summary>
    /// Uses the default config and no callbacks, so every main-axis reading is 0 and moves have no
    /// visible effect.
    /// </summary>
    public ExtensionAxisSimulationMotionCard() : this(ExtensionAxisConfig.Default, null!, null!) { }

    /// <summary>
    /// Adds the converted pulses to the current degrees. For example, at 10000 pulses per
    /// revolution, being at 90° and moving 2500 pulses pushes 180°. The token is not observed.
    /// </summary>
    public Task MoveAxisRelativeAsync(int pulses, CancellationToken ct = default) {
        var currentDegrees = GetCurrentPositionDegrees();
        currentDegrees += PulsesToDegrees(pulses);
        _positionUpdater?.Invoke(currentDegrees);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Converts pulses to degrees measured from zero, ignoring the current position.
    /// </summary>
    public Task MoveAxisAbsoluteAsync(int pulses, CancellationToken ct = default) {
        var targetDegrees = PulsesToDegrees(pulses);
        _positionUpdater?.Invoke(targetDegrees);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pushes 0° no matter which direction is requested.
    /// </summary>
    public Task HomeAxisAsync(bool reverse = false, CancellationToken ct = default) {
        _positionUpdater?.Invoke(0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels any pending token source and clears IsMoving, which makes IsPositionReached read
    /// true.
    /// </summary>
    public void Stop() {
        _cts?.Cancel();
        IsMoving = false;
    }

    public void ConfigureAxisSignals(int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel,
        int limitStopMode) {
        _limitSwitchLevel = limitSwitchLevel;
        _homeSwitchLevel = homeSwitchLevel;
        _indexSwitchLevel = indexSwitchLevel;
        _limitStopMode = limitStopMode;
    }

    public void SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime) {
        _cfgStartSpeed = startSpeed;
        _cfgMaxSpeed = maxSpeed;
        _cfgAccelTime = accelTime;
    }

    /// <summary>
    /// Both readings round the current degrees to pulses and add their own offset. The encoder
    /// offset is set directly, while the command offset comes from ResetCommandPosition.
    /// </summary>
    public int GetEncoderPosition() {
        var currentDegrees = GetCurrentPositionDegrees();
        return DegreesToPulses(currentDegrees) + _encoderOffset;
    }

    public int GetCommandPosition() {
        var currentDegrees = GetCurrentPositionDegrees();
        return DegreesToPulses(currentDegrees) + _commandOffset;
    }

    /// <summary>
    /// Stores minus the current pulse count, so GetCommandPosition reads 0 here. For example, at
    /// 1800 pulses the offset is -1800, and a later 2000 pulses reads 200.
    /// </summary>
    public void ResetCommandPosition() {
        var currentDegrees = GetCurrentPositionDegrees();
        _commandOffset = -DegreesToPulses(currentDegrees);
    }

    public void SetEncoderOffset(int offset) {
        _encoderOffset = offset;
    }

    public bool IsHomeSwitchActive() => Math.Abs(GetCurrentPositionDegrees()) < SensorToleranceDeg;
    public bool IsPositiveLimitActive() => false;
    public bool IsNegativeLimitActive() => false;
    public bool IsIndexActive() => false;
    public bool IsPositionReached() => !IsMoving;
    public bool IsDigitalInputActive(int ioIndex) => false;

    /// <summary>
    /// Only waits 500 ms; cancelling the token ends the wait with a cancellation exception.
    /// </summary>
    public Task MarkShapeAsync(TopoDS_Shape shape, CancellationToken ct = default) => Task.Delay(500, ct);

    /// <summary>
    /// Adds pulses to the stored count for the axis, which must be 0 to 3, and pushes the total in
    /// degrees to the shared updater. The shared position therefore shows whichever axis moved
    /// last.
    /// </summary>
    public Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));

        _extensionAxisPositions[axisIndex] += pulses;
        var currentDegrees = PulsesToDegrees(_extensionAxisPositions[axisIndex]);
        _positionUpdater?.Invoke(currentDegrees);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the stored count and pushes its degree value to the shared updater.
    /// </summary>
    public Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));

        _extensionAxisPositions[axisIndex] = pulses;
        var targetDegrees = PulsesToDegrees(pulses);
        _positionUpdater?.Invoke(targetDegrees);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Zeroes the count and pushes 0°; accurateZero has no effect here.
    /// </summary>
    public Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero, CancellationToken ct = default) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));

        _extensionAxisPositions[axisIndex] = 0;
        _positionUpdater?.Invoke(0);
        return Task.CompletedTask;
    }

    public int GetExtensionAxisPosition(int axisIndex) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        return _extensionAxisPositions[axisIndex];
    }

    /// <summary>
    /// Zeroes the count without calling the updater, so the shared position is left as it was.
    /// </summary>
    public void ResetExtensionAxisPosition(int axisIndex) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _extensionAxisPositions[axisIndex] = 0;
    }

    public bool IsExtensionAxisMoving(int axisIndex) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        return _extensionAxisMoving[axisIndex];
    }

    /// <summary>
    /// The window is in pulses, not degrees: a count of 99 or -99 reads home, and 100 does not.
    /// </summary>
    public bool IsExtensionAxisHomeActive(int axisIndex) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        return Math.Abs(_extensionAxisPositions[axisIndex]) < 100; // 允许少量误差
    }

    public bool IsExtensionAxisPositiveLimitActive(int axisIndex) => false;
    public bool IsExtensionAxisNegativeLimitActive(int axisIndex) => false;

    /// <summary>
    /// Only checks the index; the speed values are not kept.
    /// </summary>
    public void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime) {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
    }

    private double GetCurrentPositionDegrees() => _currentPositionProvider?.Invoke() ?? 0;

    /// <summary>
    /// Rounds to the nearest pulse; at 10000 pulses per revolution, 90° gives 2500. Without a
    /// config it scales by 100 and truncates.
    /// </summary>
    private int DegreesToPulses(double degrees) {
        if (_config == null) return (int)(degrees * 100);
        return (int)Math.Round(degrees * _config.PulsesPerRevolution / 360.0);
    }

    /// <summary>
    /// The inverse without rounding: 2500 pulses at 10000 per revolution gives 90.0°.
    /// </summary>
    private double PulsesToDegrees(int pulses) {
        if (_config == null) return pulses / 100.0;
        return pulses * 360.0 / _config.PulsesPerRevolution;
    }
}

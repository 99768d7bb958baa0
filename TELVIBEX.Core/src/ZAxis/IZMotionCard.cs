/*
 * Single-axis Z counterpart of the XY card: the same signal setup, speed, pulse moves, homing and
 * status queries, with no axis argument. ZAxisRunState names idle, moving, homing and error, and
 * Idle is zero.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ZAxis;

/// <summary>
/// Z轴运动状态
/// </summary>
public enum ZAxisRunState
{
    Idle = 0,
    Moving = 1,
    Homing = 2,
    Error = 3
}

/// <summary>
/// Z轴运动控制卡接口
/// </summary>
public interface IZMotionCard : IDigitalInputProvider
{
    bool IsSimulated { get; }
    /// <summary>
    /// Here IsMoving is a property, not the per-axis method the XY card has.
    /// </summary>
    bool IsMoving { get; }
    void ConfigureAxisSignals(int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int positionSwitchLevel, int limitStopMode);
    void SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime);
    Task MoveAxisRelativeAsync(int pulses, CancellationToken ct = default);
    Task MoveAxisAbsoluteAsync(int pulses, CancellationToken ct = default);
    void Stop();
    int GetEncoderPosition();
    void ResetCommandPosition();
    void SetEncoderOffset(int offsetPulses);
    int GetCommandPosition();
    Task HomeAxisAsync(bool reverse = false, CancellationToken ct = default);
    bool IsHomeSwitchActive();
    bool IsPositiveLimitActive();
    bool IsNegativeLimitActive();
    bool IsIndexActive();
    bool IsPositionReached();
}

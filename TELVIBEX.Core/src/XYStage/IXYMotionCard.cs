/*
 * Abstracts a two-axis motion card. It sets each axis's switch signal levels and speeds, moves an
 * axis by pulses (relative or absolute) or both axes together, homes an axis, and polls its
 * motion, encoder, command position and switch states. Moves and homing return tasks that take a
 * cancellation token, while the stop calls return nothing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.XYStage;

/// <summary>
/// XY 运动控制卡抽象接口
/// </summary>
public interface IXYMotionCard : IDigitalInputProvider
{
    bool IsSimulated { get; }

    /// <summary>
    /// Switch levels and the limit stop mode are plain ints whose meaning is left to each
    /// implementation.
    /// </summary>
    void ConfigureAxisSignals(XYAxis axis, int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int positionSwitchLevel, int limitStopMode);
    void SetEncoderOffset(XYAxis axis, int offsetPulses);
    Task MoveAxisRelativeAsync(XYAxis axis, int pulses, CancellationToken ct = default);
    Task MoveAxisAbsoluteAsync(XYAxis axis, int pulses, CancellationToken ct = default);
    /// <summary>
    /// Sends both axes to absolute pulse targets in one call instead of moving them one at a time.
    /// </summary>
    Task MoveXYAbsoluteAsync(int xPulses, int yPulses, CancellationToken ct = default);
    bool IsMoving(XYAxis axis);
    bool IsAnyAxisMoving { get; }
    void Stop(XYAxis axis);
    void StopAll();
    void SetAxisSpeed(XYAxis axis, double startSpeed, double maxSpeed, double accelTime);
    /// <summary>
    /// Positions are int pulse counts, the same unit the move calls take.
    /// </summary>
    int GetEncoderPosition(XYAxis axis);
    int GetCommandPosition(XYAxis axis);
    void ResetCommandPosition(XYAxis axis);
    Task HomeAxisAsync(XYAxis axis, bool reverse = false, CancellationToken ct = default);
    bool IsHomeSwitchActive(XYAxis axis);
    bool IsPositiveLimitActive(XYAxis axis);
    bool IsNegativeLimitActive(XYAxis axis);
    bool IsPositionReached(XYAxis axis);
    bool IsIndexActive(XYAxis axis);
}

/// <summary>
/// XY轴枚举
/// </summary>
public enum XYAxis
{
    /// <summary>
    /// Selects which axis a per-axis card call acts on.
    /// </summary>
    X,
    Y
}

/// <summary>
/// 运动补偿类型
/// </summary>
/// <summary>
/// Where the stage's displayed coordinates have their origin.
/// </summary>
public enum CoordinateSystemType
{
    /// <summary>以十字中心为坐标原点 (the program origin).</summary>
    ProgramCoordinates = 0,
    /// <summary>以左上角为坐标原点 (the machine zero).</summary>
    MachineCoordinates = 1
}

/// <summary>
/// None is the zero member.
/// </summary>
public enum CompensationMode
{
    None = 0,
    LoadTxt = 1,
    LoadRtl  = 2
}

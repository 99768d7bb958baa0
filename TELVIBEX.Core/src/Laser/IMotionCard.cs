/*
 * Declares the contract for a motion card that drives one rotary axis plus extension axes selected
 * by index. It covers signal and speed setup, and awaitable relative, absolute and homing moves
 * that take a cancellation token. It also covers position and switch queries, and marking a shape
 * at the current position. Extension axes repeat the main axis operations with an axisIndex
 * argument.
 */
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Motion card of the rotary axis and the extension axes. Distances and positions are integer
/// pulses; the callers convert from degrees or millimetres before calling.
/// </summary>
public interface IMotionCard : IDigitalInputProvider
{
    bool IsSimulated { get; }
    bool IsMoving { get; }

    void ConfigureAxisSignals(int limitSwitchLevel, int homeSwitchLevel, int indexSwitchLevel, int limitStopMode);
    void SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime);
    /// <summary>
    /// Moves return a Task and accept an optional CancellationToken, while Stop is a separate
    /// synchronous call.
    /// </summary>
    Task MoveAxisRelativeAsync(int pulses, CancellationToken ct = default);
    Task MoveAxisAbsoluteAsync(int pulses, CancellationToken ct = default);
    Task HomeAxisAsync(bool reverse = false, CancellationToken ct = default);
    void Stop();
    /// <summary>
    /// Encoder and command positions are read by separate members, both as integer pulses.
    /// </summary>
    int GetEncoderPosition();
    int GetCommandPosition();
    void ResetCommandPosition();
    void SetEncoderOffset(int offsetPulses);
    bool IsHomeSwitchActive();
    bool IsPositiveLimitActive();
    bool IsNegativeLimitActive();
    bool IsIndexActive();
    bool IsPositionReached();

    /// <summary>Marks the shape at the current axis position.</summary>
    Task MarkShapeAsync(TopoDS_Shape shape, CancellationToken ct = default);

    Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default);
    Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default);
    Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero = false, CancellationToken ct = default);
    int GetExtensionAxisPosition(int axisIndex);
    void ResetExtensionAxisPosition(int axisIndex);
    bool IsExtensionAxisMoving(int axisIndex);
    bool IsExtensionAxisHomeActive(int axisIndex);
    bool IsExtensionAxisPositiveLimitActive(int axisIndex);
    bool IsExtensionAxisNegativeLimitActive(int axisIndex);
    void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime);
}

using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Offline twin of the in-session rotary move: follows the commanded angle and the absolute pulse
/// position the same way, so each committed move echoes the pulses, direction bit and move
/// register (0x41) the board would receive, without touching hardware.
/// </summary>
internal sealed class RotaryEchoState
{
    private readonly ExtensionAxisConfig? _config;
    private double _commandAngleDegrees;
    private long _positionPulses;

    internal RotaryEchoState(ExtensionAxisConfig? config, double initialLogicalAngleDegrees)
    {
        _config = config;
        _commandAngleDegrees = initialLogicalAngleDegrees;
        _positionPulses = config is null
            ? 0
            : V3SessionExecutor.RotaryAngleToAbsolutePulses(initialLogicalAngleDegrees, config);
    }

    /// <summary>
    /// As in the session, the target comes from the accumulated angle, so sub-pulse remainders
    /// carry into the next move; a move under one pulse echoes zero pulses.
    /// </summary>
    internal V3RotaryMoveEcho Commit(double logicalDeltaDegrees)
    {
        if (_config is null)
            throw new InvalidOperationException("Rotary config is required for a rotary move echo.");

        double pulsesPerRev = V3SessionExecutor.RotaryPulsesPerRev(_config);
        double newCommandAngle = _commandAngleDegrees + logicalDeltaDegrees;
        long target = V3SessionExecutor.RotaryAngleToAbsolutePulses(newCommandAngle, _config);
        long delta = target - _positionPulses;
        bool forward = delta >= 0;
        bool directionBit = _config.InvertDirection ? !forward : forward;
        uint pulses = (uint)Math.Min(Math.Abs(delta), uint.MaxValue);
        var echo = new V3RotaryMoveEcho
        {
            LogicalDeltaDegrees = logicalDeltaDegrees,
            QuantizedLogicalDeltaDegrees = pulsesPerRev > 0 ? delta / pulsesPerRev * 360.0 : 0.0,
            // Motor-shaft degrees: the pulses over the motor's own pulses per revolution.
            PhysicalDeltaDegrees = _config.PulsesPerRevolution > 0 ? delta / (double)_config.PulsesPerRevolution * 360.0 : 0.0,
            PulsesPerRevolution = pulsesPerRev,
            StartPositionPulses = _positionPulses,
            EndPositionPulses = target,
            Pulses = pulses,
            DirectionBit = directionBit,
            InvertDirection = _config.InvertDirection,
            MoveRegisterValue = pulses == 0 ? 0u : (directionBit ? 0x80000000u : 0u) | (pulses & 0x7FFFFF),
        };
        _positionPulses = target;
        _commandAngleDegrees = newCommandAngle;
        return echo;
    }
}

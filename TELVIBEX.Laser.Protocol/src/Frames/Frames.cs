/*
 * Wire codes for the downstream frame protocol: command opcodes, laser source types and mark
 * modes, plus a phase enum for tracking a marking session.
 */
namespace TELVIBEX.Laser.Protocol.Frames;

public enum DownCmd : byte
{
    Reset = 0x04,
    Eof = 0x05,
    MopaInit = 0x06,
    Pause = 0x0D,
    LaserTiming = 0x08,
    LaserParams = 0x10,
    GlobalConfig1 = 0x11,
    GlobalConfig2 = 0x12,
    GlobalConfig3 = 0x13,
    Co2Init = 0x17,
    PulseInit = 0x18,
    Jump = 0x41,
    Wait = 0x42,
    Mark = 0x43,
    PointDot = 0x44,
    SessionEnd = 0x80,
    SessionStart = 0x81,
    Abort = 0x81,
    GpioOutSet = 0x82,
    GpioOutRelease = 0x83,
}

public enum LaserType : ushort
{
    Fiber = 0x0000,
    Mopa = 0x1100,
    Co2 = 0x2200,
    Yag = 0x3300,
    Uv = 0x4400,
}

public enum MarkMode : byte
{
    Outline = 0,
    VectorDot = 2,
    PointDot = 3,
}

/// <summary>
/// No explicit values, so Unknown is 0 and is the default.
/// </summary>
public enum TELVIBEXMarkingPhase
{
    Unknown,
    PreStart,
    Marking,
    Eof,
    SessionEnd,
}

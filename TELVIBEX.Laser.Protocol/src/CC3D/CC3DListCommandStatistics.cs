namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
///     Combined total/selected-command counters and current list write
///     pointer.
/// </summary>
internal readonly record struct CC3DListCommandStatistics(
    uint TotalCommands,
    uint SelectedOpcodeCommands,
    uint WritePointer);

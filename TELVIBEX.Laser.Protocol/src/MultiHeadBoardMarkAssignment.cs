using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Explicit board-to-head assignment for distributed multi-board execution.
/// </summary>
public sealed class MultiHeadBoardMarkAssignment
{
    /// <summary>
    /// Both defaults are null!, so whoever creates an assignment must set both.
    /// </summary>
    public LaserBoardConnection Board { get; init; } = null!;
    public MultiHeadBoardJob Job { get; init; } = null!;
}

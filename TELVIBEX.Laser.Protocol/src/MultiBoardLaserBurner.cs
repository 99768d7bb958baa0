using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Outcome for one board in a multi-board marking dispatch.
/// </summary>
public sealed class MultiBoardMarkItemResult
{
    public LaserBoardConnection Board { get; init; } = null!;
    public bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Aggregate outcome for one multi-board marking dispatch.
/// </summary>
public sealed class MultiBoardMarkResult
{
    public IReadOnlyList<MultiBoardMarkItemResult> Items { get; init; } = Array.Empty<MultiBoardMarkItemResult>();
    /// <summary>
    /// An empty dispatch is not a success. With 2 boards succeeding and 1 failing, Success is false
    /// and PartialSuccess is true.
    /// </summary>
    public bool Success => Items.Count > 0 && Items.All(item => item.Success);
    public bool PartialSuccess => Items.Any(item => item.Success) && Items.Any(item => !item.Success);
}

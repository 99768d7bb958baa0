using System.Collections.Generic;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// One segment of a single-session rotary ruler batch: its tracks, the centre it was cut at, and
/// the turn to make after it is marked (0 after the last segment).
/// </summary>
public sealed class SupRulerSegmentBatchItem
{
    public IReadOnlyList<LaserTrack>? Tracks { get; init; }

    public double CenterPos { get; init; }

    /// <summary>
    /// Settable because a batch runner hands the move of a segment left empty on to the segment
    /// before it.
    /// </summary>
    public double MoveAfterDegrees { get; set; }

    public string? Label { get; init; }

    /// <summary>
    /// The object the tracks were taken from, when the caller keeps one; the controller sets none.
    /// </summary>
    public object? Source { get; init; }
}

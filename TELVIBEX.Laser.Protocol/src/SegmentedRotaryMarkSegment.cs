/*
 * Describes one rotary segment: an optional stage iteration, pen groups, a motion-only flag, a
 * label, and a post-segment rotation that can still be changed after construction.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Rotary segment 描述：定义一段连续的打标/对点阶段（MotionOnly/MarkData）。
/// </summary>
public sealed class SegmentedRotaryMarkSegment
{
    public ObjectEngravingStageIteration? EngravingStageIteration { get; init; }
    public List<TELVIBEXPenGroup>? Groups { get; init; }
    public bool MotionOnly { get; init; }
    public double MoveAfterDegrees { get; set; }
    public string? Label { get; init; }
}

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// One group of ruler ticks: Count ticks from StartOffset, StepValue apart (mm on a linear ruler,
/// degrees on a disk or ring). Type numbers the forms as the panel's tick items do: 0 linear, 1
/// arc, 2 ring. default(RulerTickGroup) is an empty linear group.
/// </summary>
public struct RulerTickGroup
{
    public int Type { get; set; }

    public int Count { get; set; }

    public float StartOffset { get; set; }

    public float StepValue { get; set; }

    /// <summary>
    /// The step as entered: a distance for a linear group, an angle for an arc or ring.
    /// </summary>
    public float AngleOrDistance { get; set; }

    /// <summary>
    /// Ring groups only: the ring's diameter. The other forms leave it 0.
    /// </summary>
    public float Diameter { get; set; }

    public static RulerTickGroup CreateLinear(float startOffset, float distance, int count) =>
        new() { Type = 0, StartOffset = startOffset, StepValue = distance, AngleOrDistance = distance, Count = count };

    public static RulerTickGroup CreateArc(float startOffset, float angle, int count) =>
        new() { Type = 1, StartOffset = startOffset, StepValue = angle, AngleOrDistance = angle, Count = count };

    public static RulerTickGroup CreateRing(float startOffset, float angle, float diameter, int count) =>
        new() { Type = 2, StartOffset = startOffset, StepValue = angle, AngleOrDistance = angle, Diameter = diameter, Count = count };
}

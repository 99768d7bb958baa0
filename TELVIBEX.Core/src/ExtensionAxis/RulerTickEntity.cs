namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// One drawn ruler tick: a line from (X1, Y1) to (X2, Y2), or a band of a ring around (CenterX,
/// CenterY) between InnerRadius and OuterRadius from StartAngle to EndAngle (degrees).
/// default(RulerTickEntity) is a zero-length line at the origin.
/// </summary>
public struct RulerTickEntity
{
    public bool IsArc { get; set; }

    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }

    public float CenterX { get; set; }
    public float CenterY { get; set; }
    public float InnerRadius { get; set; }
    public float OuterRadius { get; set; }
    public float StartAngle { get; set; }
    public float EndAngle { get; set; }

    public static RulerTickEntity CreateLine(float x1, float y1, float x2, float y2) =>
        new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };

    public static RulerTickEntity CreateArc(float centerX, float centerY, float innerRadius, float outerRadius,
        float startAngle, float endAngle) =>
        new()
        {
            IsArc = true,
            CenterX = centerX,
            CenterY = centerY,
            InnerRadius = innerRadius,
            OuterRadius = outerRadius,
            StartAngle = startAngle,
            EndAngle = endAngle
        };
}

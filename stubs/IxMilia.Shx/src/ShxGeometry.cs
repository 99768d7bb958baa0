// Replacement for the IxMilia.Shx library, which no package registry serves: the glyph geometry
// types TELVIBEX.Core reads (lines and arcs in font units).
namespace IxMilia.Shx;

public readonly record struct ShxPoint(double X, double Y);

/// <summary>A piece of a glyph's outline.</summary>
public abstract class ShxGlyphPath
{
}

public sealed class ShxLine : ShxGlyphPath
{
    public ShxLine(ShxPoint p1, ShxPoint p2)
    {
        P1 = p1;
        P2 = p2;
    }

    public ShxPoint P1 { get; }

    public ShxPoint P2 { get; }
}

/// <summary>
/// A circular arc, run counter-clockwise from StartAngle to EndAngle (radians, EndAngle greater
/// than StartAngle).
/// </summary>
public sealed class ShxArc : ShxGlyphPath
{
    public ShxArc(ShxPoint center, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public ShxPoint Center { get; }

    public double Radius { get; }

    public double StartAngle { get; }

    public double EndAngle { get; }
}

public sealed class ShxGlyph
{
    internal ShxGlyph(ushort code, string name, IReadOnlyList<ShxGlyphPath> paths, double width)
    {
        Code = code;
        Name = name;
        Paths = paths;
        Width = width;
    }

    public ushort Code { get; }

    public string Name { get; }

    public IReadOnlyList<ShxGlyphPath> Paths { get; }

    /// <summary>The advance: where the pen stands when the glyph ends, along X.</summary>
    public double Width { get; }
}

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Axis-aligned extent of a traced path in millimetres. The default value holds no point, so
/// HasValue is false and the sizes read zero.
/// </summary>
internal readonly struct TraceBounds2D
{
    public TraceBounds2D(double minX, double maxX, double minY, double maxY)
    {
        MinX = minX;
        MaxX = maxX;
        MinY = minY;
        MaxY = maxY;
        HasValue = true;
    }

    public bool HasValue { get; }
    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }
    public double WidthX => HasValue ? MaxX - MinX : 0;
    public double HeightY => HasValue ? MaxY - MinY : 0;
}

namespace TELVIBEX.Core.Laser;

/// <summary>Runtime-calculated physical material bounds of enabled heads.</summary>
public readonly record struct MultiHeadWorkArea(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// Never negative for areas built by MultiHeadWorkAreaCalculator, whose max never falls below
    /// min.
    /// </summary>
    public double WidthMm => MaxX - MinX;

    public double HeightMm => MaxY - MinY;
}

/*
 * Holds document metadata, parameters, layers, element counts and a running bounding box. Code in
 * the same assembly fills it through internal setters and Include.
 */
namespace TELVIBEX.Exchange.Tpm;

public sealed class TpmDocument
{
    public string? SourcePath { get; internal set; }
    public string? ApplicationName { get; internal set; }
    public string? ApplicationVersion { get; internal set; }
    public string? Version { get; internal set; }
    public IReadOnlyList<string>? PartNames { get; internal set; }
    public IReadOnlyList<TpmProcessParameter>? Parameters { get; internal set; }
    public IReadOnlyList<TpmLayer>? Layers { get; internal set; }

    public double? LayerThickness { get; internal set; }
    public long ContourCount { get; internal set; }
    public long PathCount { get; internal set; }
    public long ContourPointCount { get; internal set; }
    public long PathPointCount { get; internal set; }

    /// <summary>
    /// Always returns null; no unit is ever stored.
    /// </summary>
    public string? CoordinateUnit => null;

    /// <summary>
    /// Minimums start at positive infinity and maximums at negative infinity, so the first Include
    /// call sets every bound to that point. If Include is never called, each Min stays greater than
    /// its Max.
    /// </summary>
    public double MinX { get; internal set; } = double.PositiveInfinity;
    public double MinY { get; internal set; } = double.PositiveInfinity;
    public double MinZ { get; internal set; } = double.PositiveInfinity;
    public double MaxX { get; internal set; } = double.NegativeInfinity;
    public double MaxY { get; internal set; } = double.NegativeInfinity;
    public double MaxZ { get; internal set; } = double.NegativeInfinity;

    /// <summary>
    /// Widens each axis on its own. For example, including (1,2,3) and then (-1,5,0) gives Min
    /// (-1,2,0) and Max (1,5,3).
    /// </summary>
    internal void Include(double x, double y, double z)
    {
        MinX = Math.Min(MinX, x);
        MinY = Math.Min(MinY, y);
        MinZ = Math.Min(MinZ, z);
        MaxX = Math.Max(MaxX, x);
        MaxY = Math.Max(MaxY, y);
        MaxZ = Math.Max(MaxZ, z);
    }
}

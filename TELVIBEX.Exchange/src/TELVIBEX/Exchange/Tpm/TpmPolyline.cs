/*
 * Keeps the caller's x,y interleaved float array without copying it.
 */
namespace TELVIBEX.Exchange.Tpm;

public sealed class TpmPolyline
{
    private readonly float[] _xy;

    public ushort PartId { get; }
    public ReadOnlyMemory<float> Coordinates => _xy;
    /// <summary>
    /// Halves the array length, so an odd trailing value is ignored.
    /// </summary>
    public int PointCount => _xy.Length / 2;

    internal TpmPolyline(ushort part, float[] xy)
    {
        PartId = part;
        _xy = xy;
    }
}

/*
 * Represents one layer at height Z. It wraps the given contour and path-group lists in read-only
 * views.
 */
namespace TELVIBEX.Exchange.Tpm;

public sealed class TpmLayer
{
    public double Z { get; }
    public IReadOnlyList<TpmPolyline> Contours { get; }
    public IReadOnlyList<TpmPathGroup> PathGroups { get; }
    public int PathCount { get; }

    internal TpmLayer(double z, List<TpmPolyline> contours, List<TpmPathGroup> groups)
    {
        Z = z;
        Contours = contours.AsReadOnly();
        PathGroups = groups.AsReadOnly();
        // Summed once here, so later changes to the wrapped group lists do not update it.
        PathCount = groups.Sum(static g => g.Paths.Count);
    }
}

/*
 * Stamps the owner's 2.5D process height onto each non-empty track that has no height yet, but
 * only when the owner engraves with 2.5D enabled. Otherwise the list comes back untouched,
 * including a null list.
 */
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

internal static class Object25DTrackHeight
{
    internal static List<LaserTrack> Stamp(Shape? owner,
        List<LaserTrack> tracks)
    {
        if (owner is not IEngravable { Engraving: { Enable25D: true } e }
            || tracks == null) return tracks!;
        foreach (var tr in tracks)
            if (tr?.Points?.Count > 0 && tr.Object25DHeightMm is null)
                tr.Object25DHeightMm = e.ProcessHeight;
        return tracks;
    }
}

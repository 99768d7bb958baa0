using System;

namespace TELVIBEX.Core.Auxiliary;

// The target check needs Topology.Body, so it comes into the build with the Body/Shape group.
public static partial class SurfaceMeshMemoryBudget
{
    /// <summary>
    /// Headroom for mapping onto a solid or mesh target, checked before any bounds or mesh work:
    /// the target's triangulation is extracted first, so the extraction budget is what it needs.
    /// </summary>
    public static void EnsureForTarget(Topology.Body target)
    {
        ArgumentNullException.ThrowIfNull(target);
        EnsureExtractionHeadroom();
    }

    /// <summary>
    /// Headroom for projecting one artwork, placed by sourcePlacement, onto the target: the
    /// target's triangulation is extracted, then the projected edges are written. The budget does
    /// not depend on the placement.
    /// </summary>
    public static void EnsureForProjection(Topology.Body target, TELVIBEX.Occt.Trsf sourcePlacement)
    {
        EnsureForTarget(target);
        EnsureMappingHeadroom(4L * 1024 * 1024);
    }
}

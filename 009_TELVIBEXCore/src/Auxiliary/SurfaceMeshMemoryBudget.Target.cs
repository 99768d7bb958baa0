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
}

/*
 * Contracts for property pages: capturing and restoring a topology draft, reading a target's world
 * bounds and oriented size or setting that size, and the three outcomes of preparing apply-all.
 */
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels;

internal interface IPropertyTopologyDraftPage
{
    PropertyTopologyDraft CaptureTopologyDraft();
    void RestoreTopologyDraft(PropertyTopologyDraft draft);
}

internal interface IPropertyTransformTarget
{
    bool TryGetWorldBounds(out Bnd_Box box);
    bool TryGetOrientedDimensions(out double width, out double height);
    bool TrySetOrientedDimensions(double width, double height);
    void NotifyShapeGeometryChanged();
    bool CanEditZ { get; }
    Body PlacementBody { get; }
}

internal enum PropertyPageApplyAllKind
{
    Ready,
    Clean,
    Blocked
}

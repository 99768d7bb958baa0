namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// The model's extent for crystal surface focus: its bounds in the Relief machine frame (null when
/// unknown) and the Z planes of its point-cloud layers (null when it has none).
/// </summary>
public sealed class CrystalSurfaceFocusModelExtent
{
    public CrystalSurfaceFocusBox? Bounds { get; init; }
    public IReadOnlyList<CrystalSurfaceFocusLayerPlane>? PointCloudPlanes { get; init; }
}

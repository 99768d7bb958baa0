using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>One projected planar outline. One model plane can contain disjoint parts.</summary>
/// <param name="Paths">Outer and hole polygons sharing a model plane and tool Z.</param>
/// <param name="HeightMm">Nominal Z of the tool at the focused internal point.</param>
/// <param name="FocusZMm">Optional Z of this plane's own DOTCOUNT focus record.</param>
public sealed record ReliefRedLightOutline(
    IReadOnlyList<IReadOnlyList<Pnt>> Paths,
    double HeightMm,
    double? FocusZMm = null)
{
    /// <summary>The actual replayed command ribbon for an accurate red-light bounds preview.</summary>
    public bool UseExactContour { get; init; }
}

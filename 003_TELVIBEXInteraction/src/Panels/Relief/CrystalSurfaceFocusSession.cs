namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>The panel's surface-focus state: the surface record taken for the current crystal, if any.</summary>
internal sealed class CrystalSurfaceFocusSession
{
    public CrystalSurfaceFocusRecord? Record { get; internal set; }
}

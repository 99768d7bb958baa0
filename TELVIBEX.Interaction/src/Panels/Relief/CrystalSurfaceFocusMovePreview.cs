namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// What the operator is asked before Z moves from the recorded surface to the first layer: the
/// dialog's title and its message. The operator's answer decides whether the move runs.
/// </summary>
public sealed record CrystalSurfaceFocusMovePreview(string Title, string Message);

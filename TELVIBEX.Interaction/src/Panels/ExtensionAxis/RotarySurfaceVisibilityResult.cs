/*
 * Immutable record holding model, point and source counts plus a notice string.
 */
namespace TELVIBEX.Interaction.Panels.ExtensionAxis;
public sealed record RotarySurfaceVisibilityResult(
    int BoundModels,
    long CheckedPoints,
    long UnverifiedPoints,
    int UnboundSources,
    string Notice);

/*
 * Immutable result of mapping one design height to a focus signal and DAC, with clamp and
 * saturation flags.
 */
namespace TELVIBEX.Interaction.Tools.Laser;

public readonly record struct DynamicFocusHeightResult(
    double DesignZMm,
    double FocusSignal,
    short FocusDac,
    DynamicFocusHeightMappingKind MappingKind,
    bool HeightWasClamped,
    bool FocusWasSaturated);

/*
 * Pairs a planar XY position with its height result and its wire and effective point results.
 */
namespace TELVIBEX.Interaction.Tools.Laser;

public readonly record struct DynamicFocusMappedPoint(
    double PlanarX,
    double PlanarY,
    DynamicFocusHeightResult Height,
    DynamicFocusPointResult Wire,
    DynamicFocusPointResult Effective);

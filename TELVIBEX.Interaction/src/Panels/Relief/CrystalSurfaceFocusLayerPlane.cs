/*
 * Pairs a layer index with a Z height in millimetres.
 */
namespace TELVIBEX.Interaction.Panels.Relief;

public readonly record struct CrystalSurfaceFocusLayerPlane(
    int Index,
    double ZMm);

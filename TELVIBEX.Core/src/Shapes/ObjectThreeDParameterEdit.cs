/*
 * Bundles a shape and its config with a 3D enable flag and a backing model.
 */
namespace TELVIBEX.Core.Shapes;

public record struct ObjectThreeDParameterEdit(
    Shape Source,
    EngravingConfig Config,
    bool Enabled,
    BackingModel Model
);

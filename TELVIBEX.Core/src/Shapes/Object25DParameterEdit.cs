/*
 * Snapshots a config's 2.5D flag and process height, and bundles that snapshot with its source
 * shape and config.
 */
namespace TELVIBEX.Core.Shapes;

public readonly record struct Object25DParameterValues(bool Enabled, double HeightMm)
{
    public static Object25DParameterValues Read(EngravingConfig config) =>
        new(config.Enable25D, config.ProcessHeight);
}

public readonly record struct Object25DParameterEdit(
    Shape Source,
    EngravingConfig Config,
    Object25DParameterValues Values
);

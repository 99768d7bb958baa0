/*
 * Immutable record grouping a version, ushort-keyed tag blobs, two lists of doubles and a list of
 * entities.
 */
namespace TELVIBEX.Exchange.Ezm3D;

internal sealed record EzmTextBlock(
    uint Version,
    IReadOnlyDictionary<ushort, EzmBlob> Tags,
    IReadOnlyList<double> Matrix,
    IReadOnlyList<double> RealBox,
    IReadOnlyList<EzmEntity> Entities);

/*
 * Immutable tree node holding a kind code, an optional version, a raw blob, tag blobs keyed by
 * ushort, base data and child nodes, so a whole hierarchy nests through Children.
 */
namespace TELVIBEX.Exchange.Ezm3D;

internal sealed record EzmNode(
    ushort Kind,
    uint? Version,
    EzmBlob Raw,
    IReadOnlyDictionary<ushort, EzmBlob> Tags,
    EzmObjectBase Base,
    IReadOnlyList<EzmNode> Children,
    string? ExternalReference = null,
    IReadOnlyList<double>? RadiusData = null,
    IReadOnlyList<double>? TextMatrix = null,
    IReadOnlyList<EzmTextBlock>? TextBlocks = null,
    EzmUvBinding? UvBinding = null,
    uint? LayerColor = null,
    IReadOnlyList<byte>? LayerState = null,
    uint? UvSplitField = null,
    byte? LayerSourceFlag3E4 = null,
    EzmCircle? Circle = null);

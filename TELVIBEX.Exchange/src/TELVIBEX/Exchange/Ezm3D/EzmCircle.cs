/*
 * Immutable record pairing a list of doubles with an unsigned 32-bit source field.
 */
namespace TELVIBEX.Exchange.Ezm3D;

internal sealed record EzmCircle(
    IReadOnlyList<double> Scalars,
    uint SourceField3E0);

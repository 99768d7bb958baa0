/*
 * Immutable link from a model and face index to UV curve entities, with face and mapped id lists
 * and raw legacy fields.
 */
using System.Collections.Generic;

namespace TELVIBEX.Exchange.Ezm3D;

internal sealed record EzmUvBinding(
    uint ModelId,
    uint FaceIndex,
    double Source580,
    double Source588,
    uint LegacyReference,
    ulong EmbeddedLegacyBytes,
    uint LegacyField,
    uint Source5B0,
    IReadOnlyList<EzmEntity> UvCurves,
    IReadOnlyList<uint> FaceIds,
    IReadOnlyList<uint> MappedIds);

/*
 * Immutable records holding a model with its parts, matrix and optional Brep, plus per-pen
 * geometry and marking attributes that refer to pens by integer index.
 */
using System.Collections.Generic;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// BaseModel holds another EzmModel, so models can form a chain; Brep and Name default to null when
/// not passed.
/// </summary>
internal sealed record EzmModel(
    uint Kind,
    EzmBlob Raw,
    IReadOnlyDictionary<ushort, EzmBlob> Tags,
    EzmModel? BaseModel,
    IReadOnlyList<EzmTrianglePart> Parts,
    IReadOnlyList<double> Matrix,
    EzmBrep? Brep = null,
    string? Name = null)
{
}

internal sealed record EzmWorkReference(
    int PenIndex,
    uint SourceField);

internal sealed record EzmPenGeometry(
    int PenIndex,
    uint SourceEnable3D,
    uint SourceTargetReference,
    uint? ModelId,
    EzmBlob Raw);

internal sealed record EzmMarkingAttributes(
    uint Version,
    uint? MappingMode,
    IReadOnlyList<EzmWorkReference> WorkReferences,
    IReadOnlyDictionary<ushort, EzmBlob> Tags);

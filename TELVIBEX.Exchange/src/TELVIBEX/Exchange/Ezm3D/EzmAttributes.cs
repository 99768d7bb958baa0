/*
 * Immutable attribute data for one Ezm3D object: position, matrix and box values, raw source
 * fields, an attribute kind with its blob, and optional extras.
 */
using System.Collections.Generic;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// Name, FillTags and Marking are nullable and may be absent.
/// </summary>
internal sealed record EzmAttributes(
    uint SourceField1E4,
    IReadOnlyList<uint> FillReferences,
    uint SourceFlags14,
    IReadOnlyList<double> Position,
    IReadOnlyList<uint> SourceFields,
    IReadOnlyList<double> Matrix,
    IReadOnlyList<double> RealBox,
    ushort AttributeKind,
    EzmBlob AttributeAndPostData,
    string? Name,
    IReadOnlyDictionary<ushort, EzmBlob>? FillTags,
    EzmMarkingAttributes? Marking);

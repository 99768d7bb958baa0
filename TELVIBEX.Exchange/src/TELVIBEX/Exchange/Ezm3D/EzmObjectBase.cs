/*
 * Immutable Ezm3D object carrying a version, optional tag blobs, three entity lists and optional
 * attributes.
 */
using System.Collections.Generic;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// Record equality compares these lists and the dictionary by reference, not by contents.
/// </summary>
internal sealed record EzmObjectBase(
    uint Version,
    IReadOnlyDictionary<ushort, EzmBlob>? Tags,
    IReadOnlyList<EzmEntity> Entities,
    IReadOnlyList<EzmEntity> Frame3D,
    IReadOnlyList<EzmEntity> Filled3D,
    EzmAttributes? Attributes);

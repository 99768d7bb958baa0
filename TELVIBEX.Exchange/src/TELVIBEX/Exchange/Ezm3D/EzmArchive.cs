using System.Collections.Generic;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// Strongly typed view over an E3D/EZM package.
/// </summary>
internal sealed record EzmArchive(
    string SourceSha256,
    int SourceBytes,
    double DatabaseVersion,
    string Producer,
    IReadOnlyList<EzmModel> Models,
    EzmNode Root,
    IReadOnlyDictionary<ushort, EzmBlob> PenTags,
    IReadOnlyDictionary<ushort, EzmBlob> CoreTags,
    IReadOnlyDictionary<ushort, EzmBlob> ExternalTags,
    IReadOnlyList<EzmPenGeometry> PenGeometry,
    int VertexCount,
    int TriangleCount,
    IReadOnlyList<string> AcceptanceGaps,
    EzmBlob SourceData);

/*
 * A read-only triangle list that also exposes an index span and vertices fetched by position.
 */
using System.Collections.Generic;

namespace TELVIBEX.Core.SurfaceMapping;

internal interface ICoatIndexedTriangles : IReadOnlyList<CoatTriangle>
{
    System.ReadOnlySpan<int> Indices { get; }

    int VertexCount { get; }

    CoatPoint Vertex(int index);
}

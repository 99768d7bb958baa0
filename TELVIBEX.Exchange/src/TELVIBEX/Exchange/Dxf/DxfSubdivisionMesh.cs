/*
 * Smooths a DXF MESH entity by repeated Catmull-Clark subdivision that honours per-edge crease
 * values, then hands the resulting faces to a DxfMeshBuilder. AddTo validates the entity and
 * gathers the nonzero creases, keyed by unordered vertex pair. It then calls Subdivide once per
 * subdivision level, feeding each step's vertices, faces and child creases into the next step.
 * Subdivide indexes the faces, computes face, edge and vertex points in that order into one array,
 * and splits every n-sided face into n quads. Each step checks the import limits and the
 * cancellation token, so oversized or cancelled imports stop early.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using CSMath;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using XYZ = CSMath.XYZ;

namespace TELVIBEX.Exchange.Dxf;

internal static class DxfSubdivisionMesh
{
    // Catmull-Clark with DXF MESH edge creases. A crease of n dampens n
    // subdivision steps along that edge; sharpness is fixed at this step.
    public static void AddTo(DxfMeshBuilder builder, Mesh mesh, System.Func<XYZ, Pnt> position,
        bool reverse, ModelImportRequest request)
    {
        // The vertex limit here covers only the unsubdivided mesh, because Subdivide checks each
        // step's own growth.
        if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            throw new InvalidDataException("The DXF MESH entity contains no faces.");
        }

        if (mesh.Vertices.Count > request.Limits.MaximumVertexCount)
        {
            throw new InvalidDataException("DXF vertex count exceeds the model import limit.");
        }

        var vertices = mesh.Vertices;
        var faces = mesh.Faces;
        if (mesh.SubdivisionLevel > 0)
        {
            // Keys are sorted pairs, so an edge given as (5, 2) or (2, 5) maps to one entry, and a
            // later duplicate overwrites an earlier one. Zero creases are dropped because a
            // missing key already reads as 0. Negative values are kept, and they act as fully
            // sharp at every step.
            var creases = new Dictionary<(int, int), double>();
            foreach (var edge in mesh.Edges)
            {
                var crease = edge.Crease ?? 0d;
                if (!double.IsFinite(crease))
                {
                    throw new InvalidDataException("The DXF MESH entity has an invalid crease value.");
                }

                if (crease != 0d)
                {
                    creases[EdgeKey(edge.Start, edge.End)] = crease;
                }
            }

            // At level 0 the original faces reach the builder unchanged.
            for (var step = 0; step < mesh.SubdivisionLevel; step++)
            {
                (vertices, faces, creases) = Subdivide(vertices, faces, creases, request);
            }
        }

        builder.AddFaces(vertices.Select(position).ToArray(), faces, reverse);
    }

    private static (List<XYZ> Vertices, List<int[]> Faces, Dictionary<(int, int), double> Creases) Subdivide(
        List<XYZ> vertices, List<int[]> faces, Dictionary<(int, int), double> creases,
        ModelImportRequest request)
    {
        var cancellation = request.CancellationToken;
        // estimatedFaces ends as the exact number of output quads, because an n-sided face becomes
        // n quads; doubling it counts each quad as two triangles, so 1000 input quads give 4000
        // quads, checked as 8000 triangles.
        long estimatedFaces = 0;
        var edges = new Dictionary<(int, int), Edge>();
        var facePoints = new XYZ[faces.Count];
        var info = new Vertex[vertices.Count];
        for (var faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            var face = faces[faceIndex];
            // Repeated indices are rejected so that each face adds its centre to a vertex only
            // once and yields no zero-length edge.
            if (face.Length < 3 || face.Distinct().Count() != face.Length)
            {
                throw new InvalidDataException("A DXF subdivision face has an invalid boundary.");
            }

            estimatedFaces += face.Length;
            if (estimatedFaces * 2 > request.Limits.MaximumTriangleCount)
            {
                throw new InvalidDataException("DXF subdivision exceeds the model import triangle limit.");
            }

            var center = XYZ.Zero;
            foreach (var ring in face)
            {
                // The unsigned cast turns negative indices into huge values, so one comparison
                // catches both cases; this loop must finish before the corner loop below indexes
                // info with these values.
                if ((uint)ring >= (uint)vertices.Count)
                {
                    throw new InvalidDataException("A DXF subdivision face references a missing vertex.");
                }

                center += vertices[ring];
            }

            center *= 1d / face.Length;
            facePoints[faceIndex] = center;
            for (var index = 0; index < face.Length; index++)
            {
                var start = face[index];
                var end = face[(index + 1) % face.Length];
                // The ref updates the struct inside the array; a plain copy would lose the sums.
                ref var info_start = ref info[start];
                info_start.FaceSum += center;
                info_start.FaceCount++;

                var key = EdgeKey(start, end);
                // Edge is a class, so setting SecondFace on the value read from the dictionary
                // updates the stored entry. An edge seen once stays a boundary edge with
                // SecondFace -1, and a third face is refused because the smooth rule averages
                // exactly two face points.
                if (edges.TryGetValue(key, out var edge))
                {
                    if (edge.SecondFace >= 0)
                    {
                        throw new InvalidDataException("A DXF subdivision edge is shared by more than two faces.");
                    }

                    edge.SecondFace = faceIndex;
                    continue;
                }

                // Creases on edges that no face uses are never looked up, so they vanish here.
                edges.Add(key, new Edge(faceIndex, creases.GetValueOrDefault(key)));
            }
        }

        // The new vertices are laid out as the updated originals at [0, V), then one face point
        // per face at [V, V+F), then one edge point per edge from V+F in dictionary order.
        var estimatedVertices = (long)vertices.Count + faces.Count + edges.Count;
        if (estimatedVertices > request.Limits.MaximumVertexCount)
        {
            throw new InvalidDataException("DXF subdivision exceeds the model import vertex limit.");
        }

        var result = new XYZ[(int)estimatedVertices];
        facePoints.CopyTo(result, vertices.Count);
        var childCreases = new Dictionary<(int, int), double>();
        var offset = vertices.Count + faces.Count;
        foreach (var ((start, end), edge) in edges)
        {
            cancellation.ThrowIfCancellationRequested();
            var midpoint = (vertices[start] + vertices[end]) * 0.5;
            var boundary = edge.SecondFace < 0;
            // Boundary edges and negative creases are fully sharp, and a crease above 1 clamps to
            // 1. A fraction such as 0.4 moves the point 40% of the way from the smooth position
            // toward the plain midpoint, and an uncreased edge has sharpness 0.
            var sharpness = boundary || edge.Crease < 0d ? 1d : System.Math.Min(edge.Crease, 1d);
            var position = boundary
                ? midpoint
                : (vertices[start] + vertices[end] + facePoints[edge.FirstFace] + facePoints[edge.SecondFace]) * 0.25;

            edge.NewIndex = offset;
            result[offset++] = Blend(position, midpoint, sharpness);
            // Both endpoints receive the plain midpoint for the vertex rule, and the sharpness
            // decides which neighbours shape a crease.
            info[start].AddEdge(end, midpoint, sharpness);
            info[end].AddEdge(start, midpoint, sharpness);

            // Both child half-edges inherit the crease minus one, so 2.5 becomes 1.5 and then 0.5,
            // after which the next child value of -0.5 is dropped. Negative creases are copied
            // unchanged, so they never expire.
            var childCrease = edge.Crease < 0d ? edge.Crease : edge.Crease - 1d;
            if (edge.Crease < 0d || childCrease > 0d)
            {
                childCreases[EdgeKey(start, edge.NewIndex)] = childCrease;
                childCreases[EdgeKey(end, edge.NewIndex)] = childCrease;
            }
        }

        for (var index = 0; index < vertices.Count; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var state = info[index];
            var original = vertices[index];
            // A vertex that no face references has no edges and keeps its position.
            if (state.FaceCount == 0 || state.EdgeCount == 0)
            {
                result[index] = original;
                continue;
            }

            // This is (Q + 2R + (n - 3)P) / n, where Q is the face-point average, R is the
            // midpoint average and n is the number of incident edges; for an interior vertex with
            // four edges it gives (Q + 2R + P) / 4.
            var average = (state.FaceSum * (1d / state.FaceCount) +
                           state.EdgeSum * (2d / state.EdgeCount) +
                           original * (state.EdgeCount - 3d)) * (1d / state.EdgeCount);
            // With two sharp incident edges, the vertex moves toward the crease rule (6P + A + B)
            // / 8, where A and B are the neighbours on the two sharpest edges; a vertex with
            // exactly two boundary edges lands fully on it.
            if (state.SecondSharpness > 0d)
            {
                var curve = (original * 6d + vertices[state.Neighbour1] + vertices[state.Neighbour2]) * 0.125;
                average = Blend(average, curve, state.SecondSharpness);
            }

            // A third sharp edge makes the vertex a corner, and at sharpness 1 it keeps its
            // original position.
            result[index] = Blend(average, original, state.ThirdSharpness);
        }

        var outFaces = new List<int[]>((int)estimatedFaces);
        for (var faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            var face = faces[faceIndex];
            for (var index = 0; index < face.Length; index++)
            {
                // Each corner becomes a quad of the corner, the outgoing edge point, the face
                // point and the incoming edge point, which keeps the face's winding; every lookup
                // succeeds because the first pass registered each edge.
                var previous = face[(index + face.Length - 1) % face.Length];
                var start = face[index];
                var end = face[(index + 1) % face.Length];
                outFaces.Add(new[] {
                    start,
                    edges[EdgeKey(start, end)].NewIndex,
                    vertices.Count + faceIndex,
                    edges[EdgeKey(previous, start)].NewIndex
                });
            }
        }

        return (result.ToList(), outFaces, childCreases);
    }

    /// <summary>
    /// Weight 0 returns smooth, weight 1 returns sharp, and values between interpolate linearly.
    /// </summary>
    private static XYZ Blend(XYZ smooth, XYZ sharp, double weight)
    {
        return smooth * (1d - weight) + sharp * weight;
    }

    private static (int, int) EdgeKey(int a, int b)
    {
        return a < b ? (a, b) : (b, a);
    }

    /// <summary>
    /// Holds the face that first listed the edge, an optional second face and the crease, plus
    /// NewIndex, which the second pass sets to the index of the edge point.
    /// </summary>
    private sealed class Edge
    {
        public readonly int FirstFace;
        public readonly double Crease;

        public Edge(int firstFace, double crease)
        {
            FirstFace = firstFace;
            Crease = crease;
            SecondFace = -1;
        }

        public int SecondFace;
        public int NewIndex;
    }

    /// <summary>
    /// Both passes fill these accumulators. AddEdge also keeps the three largest incident sharpness
    /// values in descending order, along with the neighbours on the two largest.
    /// </summary>
    private struct Vertex
    {
        public XYZ FaceSum;
        public XYZ EdgeSum;
        public int FaceCount;
        public int EdgeCount;
        public int Neighbour1;
        public int Neighbour2;
        public double SecondSharpness;
        public double ThirdSharpness;
        private double _firstSharpness;

        public void AddEdge(int neighbour, XYZ midpoint, double sharpness)
        {
            EdgeCount++;
            EdgeSum += midpoint;
            // The comparisons are strict, so sharpness-0 edges change nothing, and Neighbour1 and
            // Neighbour2 are read only once SecondSharpness is positive, by which point both are
            // set.
            if (sharpness > _firstSharpness)
            {
                ThirdSharpness = SecondSharpness;
                SecondSharpness = _firstSharpness;
                Neighbour2 = Neighbour1;
                _firstSharpness = sharpness;
                Neighbour1 = neighbour;
                return;
            }

            if (sharpness > SecondSharpness)
            {
                ThirdSharpness = SecondSharpness;
                SecondSharpness = sharpness;
                Neighbour2 = neighbour;
                return;
            }

            if (sharpness > ThirdSharpness)
            {
                ThirdSharpness = sharpness;
            }
        }
    }
}

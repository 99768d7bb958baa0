/*
 * Holds a triangle mesh as one shared vertex array plus a flat array of index triples, with
 * optional per-vertex normals. FromTriangles merges vertices with identical coordinates out of a
 * triangle soup, and Validate runs on the result before it is returned. ToTriangles expands the
 * mesh back into a soup. The constructor only rejects null arrays, so meshes built from external
 * data must be passed through Validate, which throws InvalidDataException at the first problem it
 * finds.
 */
using TELVIBEX.Occt;
using System;
using System.Collections.Generic;
using System.IO;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Indexed triangle mesh in shape-local model coordinates.
/// </summary>
public sealed class IndexedMesh
{
    public IndexedMesh(Pnt[] vertices, int[] indices, Dir[]? normals = null)
    {
        // Only null is rejected here; array lengths and index ranges are not checked until
        // Validate runs.
        Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
        Indices = indices ?? throw new ArgumentNullException(nameof(indices));
        Normals = normals;
    }

    /// <summary>Shared vertex positions in local model-space millimetres.</summary>
    public Pnt[] Vertices { get; }

    /// <summary>Flat triangle indices: every three values define one triangle.</summary>
    public int[] Indices { get; }

    /// <summary>Optional per-vertex normals; null when the source format has no normals.</summary>
    public Dir[]? Normals { get; }

    /// <summary>
    /// Integer division: with 7 indices this reports 2 triangles and drops the leftover index,
    /// which is why Validate rejects lengths that are not multiples of three.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;

    /// <summary>Defensive checks for imported/external mesh data before OCCT conversion.</summary>
    public void Validate(int maximumVertexCount = int.MaxValue, int maximumTriangleCount = int.MaxValue)
    {
        // The accepted range is 1 to maximumVertexCount inclusive, so a mesh with no vertices is
        // always rejected.
        if (Vertices.Length == 0 || Vertices.Length > maximumVertexCount)
        {
            throw new InvalidDataException($"Mesh vertex count {Vertices.Length} is outside the supported range.");
        }

        if (Indices.Length == 0 || Indices.Length % 3 != 0)
        {
            throw new InvalidDataException("Mesh index data is empty or not divisible by three.");
        }

        // The int.MaxValue defaults mean no limit unless the caller supplies one.
        if (TriangleCount > maximumTriangleCount)
        {
            throw new InvalidDataException($"Mesh triangle count {TriangleCount} exceeds the supported limit.");
        }

        // Normals, when present, must be exactly one per vertex so that they can share the same
        // indices.
        if (Normals is not null && Normals.Length != Vertices.Length)
        {
            throw new InvalidDataException("Mesh normal count does not match its vertex count.");
        }

        foreach (var vertex in Vertices)
        {
            // Both NaN and the infinities fail, for example a vertex at (0, NaN, 0).
            if (!double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y) || !double.IsFinite(vertex.Z))
            {
                throw new InvalidDataException("Mesh contains a non-finite vertex coordinate.");
            }
        }

        foreach (var index in Indices)
        {
            // The unsigned cast turns a negative index into a very large value (-1 becomes
            // 4294967295), so this single comparison rejects both negative indices and indices
            // past the end.
            if ((uint)index >= (uint)Vertices.Length)
            {
                throw new InvalidDataException("Mesh contains an out-of-range vertex index.");
            }
        }

        if (Normals is null)
        {
            return;
        }

        foreach (var normal in Normals)
        {
            if (!double.IsFinite(normal.X) || !double.IsFinite(normal.Y) || !double.IsFinite(normal.Z))
            {
                throw new InvalidDataException("Mesh contains a non-finite vertex normal.");
            }
        }
    }

    public static IndexedMesh FromTriangles(
        IReadOnlyList<(Pnt P1, Pnt P2, Pnt P3)> triangles)
    {
        if (triangles == null) throw new ArgumentNullException(nameof(triangles));
        if (triangles.Count == 0) throw new InvalidDataException("Mesh does not contain any triangles.");
        // Each triangle needs three index slots, so above this count the multiplication that sizes
        // the index array would exceed the largest array .NET allows.
        if (triangles.Count > Array.MaxLength / 3)
            throw new InvalidDataException("The mesh indices cannot fit in a single array.");

        // Triangle soup has at most three unique vertices per triangle. Most CAD meshes
        // share vertices, so start with a conservative estimate rather than three full
        // preallocations per triangle, while still avoiding repeated dictionary growth.
        int estimatedVertices = triangles.Count / 2;
        var vertices = new List<Pnt>(estimatedVertices);
        var indices = new int[triangles.Count * 3];
        // Keys compare exact coordinates with no tolerance, so points that differ by any rounding
        // error stay separate vertices.
        var indexByPosition = new Dictionary<(double X, double Y, double Z), int>(estimatedVertices);

        // Returns the index of the first occurrence of a position, or appends the point at the
        // next index. Example: triangles (A,B,C) and (B,D,C) give vertices A,B,C,D and indices
        // 0,1,2,1,3,2.
        int AddVertex(Pnt point)
        {
            var key = (point.X, point.Y, point.Z);
            if (indexByPosition.TryGetValue(key, out var existingIndex))
            {
                return existingIndex;
            }

            int newIndex = vertices.Count;
            vertices.Add(point);
            indexByPosition.Add(key, newIndex);
            return newIndex;
        }

        for (int triangleIndex = 0; triangleIndex < triangles.Count; triangleIndex++)
        {
            var (P1, P2, P3) = triangles[triangleIndex];
            indices[(triangleIndex * 3)] = AddVertex(P1);
            indices[(triangleIndex * 3) + 1] = AddVertex(P2);
            indices[(triangleIndex * 3) + 2] = AddVertex(P3);
        }

        var mesh = new IndexedMesh(vertices.ToArray(), indices);
        // Indices are in range by construction here, but Validate still rejects non-finite
        // coordinates coming from the input.
        mesh.Validate();
        return mesh;
    }

    /// <summary>
    /// Triangle-soup projection for converters or image pipelines that run outside OCCT.
    /// </summary>
    public List<(Pnt P1, Pnt P2, Pnt P3)> ToTriangles()
    {
        // The loop does no checks of its own; it relies on Indices having a length that is a
        // multiple of three and values in range, which Validate enforces.
        var result = new List<(Pnt, Pnt, Pnt)>(TriangleCount);
        for (int i = 0; i < Indices.Length; i += 3)
        {
            result.Add((Vertices[Indices[i]], Vertices[Indices[i + 1]], Vertices[Indices[i + 2]]));
        }
        return result;
    }
}

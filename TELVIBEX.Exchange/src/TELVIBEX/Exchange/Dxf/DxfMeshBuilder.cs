/*
 * Turns n-gon faces that index into point lists into one shared triangle mesh, checking each face
 * before adding it. Faces with more than three distinct corners go through ear-clipping
 * triangulation. Each triangle's winding is matched to the face's summed normal, or flipped the
 * other way when reverse is set. Vertices are merged by exact coordinates across all AddFaces
 * calls, and the vertex and triangle limits are enforced as data is added. Build then validates
 * the gathered arrays against the same limits.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>Builds a bounded, validated indexed triangle mesh from n-gon DXF elements.</summary>
internal sealed class DxfMeshBuilder
{
    private readonly ModelImportRequest _Request;
    private readonly List<Pnt> _vertices;
    private readonly List<int> _indices;
    /// <summary>
    /// Maps exact coordinates to their index in _vertices, so equal points from different calls
    /// share one vertex.
    /// </summary>
    private readonly Dictionary<(double X, double Y, double Z), int> _vertexIndices;

    public DxfMeshBuilder(ModelImportRequest request)
    {
        _Request = request;
        _vertices = [];
        _indices = [];
        _vertexIndices = [];
    }

    public bool HasFaces => _indices.Count != 0;

    public void AddFaces(IReadOnlyList<Pnt> points, IEnumerable<int[]> faces, bool reverse)
    {
        if (points.Count > _Request.Limits.MaximumVertexCount)
        {
            throw new InvalidDataException("DXF vertex count exceeds the model import limit.");
        }
        // Reuses the caller's list when it already is one, rather than copying it.
        List<Pnt> vertices = points as List<Pnt> ?? [.. points];
        foreach (int[] face in faces)
        {
            _Request.CancellationToken.ThrowIfCancellationRequested();
            if (face.Any(index => index < 0 || index >= vertices.Count))
            {
                throw new InvalidDataException("A DXF mesh face references a missing vertex.");
            }
            // Drops repeated indices and keeps first-seen order; for example, face [0,1,2,2]
            // becomes triangle [0,1,2].
            int[] corners = [.. face.Distinct()];
            if (corners.Length < 3)
            {
                throw new InvalidDataException("A DXF mesh face has fewer than three distinct corners.");
            }
            Vec faceNormal = default;
            // Adds up fan cross products from the first corner, which gives twice the polygon's
            // area vector; a zero or non-finite sum marks a degenerate face.
            for (int i = 1; i < corners.Length - 1; i++)
            {
                faceNormal = faceNormal.Added(new Vec(vertices[corners[0]], vertices[corners[i]])
                    .Crossed(new Vec(vertices[corners[0]], vertices[corners[i + 1]])));
            }
            if (!double.IsFinite(faceNormal.SquareMagnitude()) || faceNormal.SquareMagnitude() == 0d)
            {
                throw new InvalidDataException("A DXF mesh face has an invalid area.");
            }

            int[]? triangles = corners.Length == 3
                ? corners
                : new EarClippingTriangulator().DoTriangulation(vertices, corners)?.ToArray();
            // A face with n corners must yield n−2 triangles; for example, a pentagon must give 9
            // indices.
            if (triangles is null || triangles.Length != (corners.Length - 2) * 3)
            {
                throw new InvalidDataException("A DXF mesh face could not be triangulated.");
            }
            // Counts in long, so that adding the new triangles cannot overflow int.
            if (_indices.Count / 3L + triangles.Length / 3 > _Request.Limits.MaximumTriangleCount)
            {
                throw new InvalidDataException("DXF triangle count exceeds the model import limit.");
            }
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Pnt a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vec triangleNormal = new Vec(a, b).Crossed(new Vec(a, c));
                double dot = triangleNormal.Dot(faceNormal);
                if (triangleNormal.SquareMagnitude() == 0d || !double.IsFinite(dot))
                {
                    throw new InvalidDataException("DXF mesh triangulation produced an invalid triangle.");
                }
                // Flips a triangle that disagrees with the face normal, and reverse inverts the
                // choice; for example, dot < 0 with reverse set keeps the order a, b, c.
                bool flip = (dot < 0d) ^ reverse;
                _indices.Add(AddVertex(a));
                _indices.Add(AddVertex(flip ? c : b));
                _indices.Add(AddVertex(flip ? b : c));
            }
        }
    }

    public IndexedMesh Build()
    {
        IndexedMesh mesh = new(_vertices.ToArray(), _indices.ToArray(), null);
        mesh.Validate(_Request.Limits.MaximumVertexCount, _Request.Limits.MaximumTriangleCount);
        return mesh;
    }

    private int AddVertex(Pnt point)
    {
        var key = (point.X, point.Y, point.Z);
        if (_vertexIndices.TryGetValue(key, out int index)) { return index; }
        // Only new points are checked against the limit, since merged points add no vertex.
        if (_vertices.Count >= _Request.Limits.MaximumVertexCount)
        {
            throw new InvalidDataException("DXF vertex count exceeds the model import limit.");
        }
        index = _vertices.Count;
        _vertexIndices.Add(key, index);
        _vertices.Add(point);
        return index;
    }
}

/*
 * Extracts triangle meshes from shapes and packs them into TriangulationData: an index array,
 * vertex points and optional per-vertex normals. GetTriangulation and GetReliefTriangulation both
 * call a six-argument GetTriangulation with different vertex and triangle caps; the public
 * GetTriangulation discards the missing-face count and can append a reversed copy of every
 * triangle. _ValidateTriangulationData states what valid data looks like: whole triangles, finite
 * points, in-range indices and matching normal counts.
 */
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
#pragma warning disable 649

namespace TELVIBEX.Occt.Helper
{
    /// <summary>Structure to hold OCCT triangulation data</summary>
    public sealed class TriangulationData
    {
        /// <summary>
        /// Every three consecutive indices form one triangle by vertex position; e.g. {0,1,2,0,2,3}
        /// over four vertices is two triangles sharing an edge.
        /// </summary>
        private int[] _Indices;
        private Pnt[] _Vertices;
        private Dir[] _Normals;
        
        public int[] Indices => _Indices;
        public Pnt[] Vertices => _Vertices;
        public Dir[] Normals => _Normals;
        /// <summary>
        /// Integer division, so one or two trailing indices are not counted; a null Indices array
        /// throws here.
        /// </summary>
        public int TriangleCount => _Indices.Length / 3;
        
        public TriangulationData(int[] indices, Pnt[] vertices, Dir[] normals)
        {
            // Arrays are stored as given, not copied, so later changes by the caller show through.
            _Indices = indices;
            _Vertices = vertices;
            _Normals = normals;
        }
    }
    
    /// <summary>Helper class for OCCT triangulation operations</summary>
    public sealed partial class TriangulationHelper
    {
        private static bool _IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool _IsFinitePoint(Pnt point)
        {
            return _IsFinite(point.X) && _IsFinite(point.Y) && _IsFinite(point.Z);
        }

        private static bool _ValidateTriangulationData(TriangulationData? data)
        {
            if (null == data || null == data.Vertices) return false;
            var vertices = data.Vertices;
            var indices = data.Indices;
            int vertexCount = vertices.Length;
            if (3 > vertexCount) return false;
            // Without indices the vertices are read as consecutive triples, so their count must be
            // a multiple of three.
            if (null == indices)
            {
                if (0 != (vertexCount % 3)) return false;
            }
            else
            {
                int indexCount = indices.Length;
                // With indices, at least one full triangle is required.
                if (0 == indexCount || 0 != (indexCount % 3)) return false;
            }
            // Any NaN or infinite coordinate rejects the whole mesh.
            for (int i = 0; i < vertexCount; ++i)
                if (!_IsFinitePoint(vertices[i])) return false;
            if (null != indices)
            {
                int indexCount = indices.Length;
                for (int i = 0; i < indexCount; ++i)
                {
                    int index = indices[i];
                    // E.g. with 4 vertices, indices 0 to 3 pass, while 4 or -1 fail.
                    if (0 > index || index >= vertexCount) return false;
                }
            }
            // Normals, when present, must be exactly one per vertex.
            return null == data.Normals || data.Normals.Length == vertexCount;
        }

        /// <summary>Gets triangulation from a TopoDS_Shape; doubleSidedUv adds every triangle a second time with the
        /// opposite winding, so that the mesh shows both sides.</summary>
        public static TriangulationData? GetTriangulation(TopoDS_Shape brepShape, bool getNormals = false, bool doubleSidedUv = false)
        {
            int ignored;
            // 715827882 × 3 = 2147483646, which fits in an int; vertices are capped only at
            // int.MaxValue, and the missing-face count is thrown away.
            var data = GetTriangulation(brepShape, getNormals, int.MaxValue, 715827882, false, out ignored);
            if (!doubleSidedUv || null == data) return data;
            // For n indices the result holds 2n: the originals first, then the reversed copy.
            var indices = new int[data.Indices.Length * 2];
            data.Indices.CopyTo(indices, 0);
            for (int i = 0; i < data.Indices.Length; i += 3)
            {
                indices[data.Indices.Length + i] = data.Indices[i];
                // Swapping the second and third index flips the winding; triangle (5,6,7) is
                // copied as (5,7,6).
                indices[data.Indices.Length + i + 1] = data.Indices[i + 2];
                indices[data.Indices.Length + i + 2] = data.Indices[i + 1];
            }
            // Vertices and normals are shared with the first result, not duplicated, so each
            // reversed triangle reuses the same normals.
            return new TriangulationData(indices, data.Vertices, data.Normals);
        }

        public static TriangulationData? GetReliefTriangulation(
            TopoDS_Shape brepShape, int maximumVertices, int maximumTriangles, out int missingFaces)
        {
            // Passes the caller's caps and true for the fifth flag, and returns the missing-face
            // count through the out parameter.
            return GetTriangulation(brepShape, false, maximumVertices, maximumTriangles, true, out missingFaces);
        }
    }
}

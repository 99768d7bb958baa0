/*
 * Converts between shape triangulations and flat indexed meshes. GetTriangulation walks every
 * face, reads each face's native triangulation block and appends its nodes, optional normals and
 * triangles to shared lists, shifting each face's indices by the vertices already gathered.
 * CreateFaceFromTriangulation goes the other way: it flattens vertices and normals into x, y, z
 * arrays and hands them, with the triangle indices, to the kernel, which builds one face carrying
 * that mesh.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Occt.Helper
{
    public sealed partial class TriangulationHelper
    {
        /// <summary>
        /// Gathers the triangulations of all faces of the shape into one indexed mesh. A face without
        /// triangulation counts in missingFaces; unless allowMissingFaces is set it makes the result
        /// null. More vertices or triangles than the maxima, or none at all, also give null.
        /// </summary>
        public static unsafe TriangulationData? GetTriangulation(TopoDS_Shape brepShape, bool getNormals,
            int maximumVertices, int maximumTriangles, bool allowMissingFaces, out int missingFaces)
        {
            missingFaces = 0;
            if (null == brepShape || brepShape.IsDisposed()) return null;

            var vertices = new List<Pnt>();
            var normals = getNormals ? new List<Dir>() : null;
            var indices = new List<int>();
            foreach (var face in new TopoDS_Explorer(brepShape, TopAbs_ShapeEnum.FACE, TopAbs_ShapeEnum.SHAPE, true, true))
            {
                // Each face wrapper is disposed at the end of its iteration, including when one of
                // the early returns inside the loop is taken.
                using (face)
                {
                    byte* block = global::Module1.BRep_Tool_TriangulationBlock((global::TopoDS_Shape*)face.NativeInstance);
                    if (null == block)
                    {
                        missingFaces++;
                        if (!allowMissingFaces) return null;
                        continue;
                    }

                    // The block begins with the node count at offset 0 and the triangle count at
                    // offset 4, followed by the addresses of the node, triangle and normal arrays
                    // at offsets 8, 12 and 16.
                    int nodeCount = *(int*)block, triangleCount = *(int*)(block + 4);
                    // The sums are widened to long so large counts cannot overflow, and
                    // indices.Count / 3 is the number of triangles gathered so far. With a maximum
                    // of 1000 vertices, 900 already gathered and a face of 200 nodes, 1100 exceeds
                    // the limit and the whole result is null.
                    if ((long)vertices.Count + nodeCount > maximumVertices ||
                        (long)indices.Count / 3 + triangleCount > maximumTriangles)
                        return null;

                    var nodes = (double*)(nint)(*(int*)(block + 8));
                    var triangles = (int*)(nint)(*(int*)(block + 12));
                    var faceNormals = (double*)(nint)(*(int*)(block + 16));
                    // first offsets this face's local indices into the shared vertex list: if
                    // earlier faces gave 4 nodes, a local index 2 becomes 6.
                    int first = vertices.Count;
                    for (int i = 0; i < nodeCount; i++)
                    {
                        vertices.Add(new Pnt(nodes[3 * i], nodes[3 * i + 1], nodes[3 * i + 2]));
                        // A face without normals still adds one (0, 0, 1) per node, so the normals
                        // list stays aligned index for index with the vertices.
                        if (null != normals)
                            normals.Add(null == faceNormals ? new Dir(0.0, 0.0, 1.0)
                                : new Dir(faceNormals[3 * i], faceNormals[3 * i + 1], faceNormals[3 * i + 2]));
                    }
                    for (int i = 0; i < 3 * triangleCount; i++)
                        indices.Add(first + triangles[i]);
                }
            }

            // An empty mesh arises when there are no faces, or when every face lacked
            // triangulation and that was allowed.
            if (0 == indices.Count) return null;
            return new TriangulationData(indices.ToArray(), vertices.ToArray(), normals?.ToArray());
        }

        /// <summary>
        /// A face that carries the mesh as its triangulation, or null when the data is not valid
        /// (see _ValidateTriangulationData). Without indices every three vertices form a triangle.
        /// </summary>
        public static unsafe TopoDS_Face CreateFaceFromTriangulation(TriangulationData data)
        {
            if (!_ValidateTriangulationData(data)) return null;

            var vertices = data.Vertices;
            int[] indices = data.Indices;
            // Identity indices make consecutive vertex triples into triangles: six vertices give
            // triangles 0-1-2 and 3-4-5.
            if (null == indices)
            {
                indices = new int[vertices.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = i;
            }

            var nodes = new double[vertices.Length * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                nodes[3 * i] = vertices[i].X;
                nodes[3 * i + 1] = vertices[i].Y;
                nodes[3 * i + 2] = vertices[i].Z;
            }
            double[] normals = null;
            if (null != data.Normals)
            {
                normals = new double[vertices.Length * 3];
                for (int i = 0; i < vertices.Length; i++)
                {
                    normals[3 * i] = data.Normals[i].X;
                    normals[3 * i + 1] = data.Normals[i].Y;
                    normals[3 * i + 2] = data.Normals[i].Z;
                }
            }

            global::TopoDS_Shape* face;
            // Fixing a null normals array yields a null pointer, so no normals are passed to the
            // kernel.
            fixed (double* pNodes = nodes)
            fixed (int* pTriangles = indices)
            fixed (double* pNormals = normals)
            {
                // The triangle count passed is the index count divided by three.
                face = global::Module1.BRepMesh_MakeTriangulatedFace(pNodes, vertices.Length, pTriangles, indices.Length / 3, pNormals);
            }
            return new TopoDS_Face((global::TopoDS_Face*)face);
        }
    }
}

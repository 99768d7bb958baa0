using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core;

/// <summary>
/// Topology helpers on BRep shapes: the faces of a shape, its bounding box and a vertex's point.
/// </summary>
public static class TopoDSShapeExtensions
{
    /// <summary>
    /// The faces of the shape in explorer order. With <paramref name="unique"/> a face met again
    /// through another shell or an orientation twin is listed once; with
    /// <paramref name="skipNull"/> faces without geometry (null shapes) are left out; with
    /// <paramref name="parallel"/> the shape's children are explored on parallel workers, giving
    /// the same list.
    /// </summary>
    public static List<TopoDS_Face> Faces(this TopoDS_Shape shape, bool unique = false, bool skipNull = false,
        bool parallel = false)
    {
        var faces = new List<TopoDS_Face>();
        if (shape == null) return faces;
        if (parallel)
            return TopoDSSubshapeExtensions.Collect(shape, TopAbs_ShapeEnum.FACE, unique, skipNull, sub => sub.ToFace(), true);
        for (var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.FACE); explorer.More(); explorer.Next())
        {
            TopoDS_Face face = explorer.Current().ToFace();
            if (skipNull && (face == null || face.IsNull())) continue;
            if (unique && faces.Exists(known => known.IsSame(face))) continue;
            faces.Add(face);
        }
        return faces;
    }

    /// <summary>The axis-aligned box of the shape's BRep (exact geometry, not triangulation); null for no shape.</summary>
    public static Bnd_Box BoundingBox(this TopoDS_Shape shape)
    {
        if (shape == null) return null;
        var box = new Bnd_Box();
        BRepBndLib.Add(shape, box, false);
        return box;
    }

    /// <summary>The 3D point of a vertex.</summary>
    public static Pnt Pnt(TopoDS_Vertex vertex) => BRep_Tool.Pnt(vertex);
}

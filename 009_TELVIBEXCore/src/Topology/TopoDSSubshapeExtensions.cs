using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core;

/// <summary>
/// The edges, wires and vertices of a BRep shape, listed the way <see cref="TopoDSShapeExtensions.Faces"/>
/// lists its faces: explorer order; with <c>unique</c> a sub-shape met again through another face
/// or as an orientation twin is listed once; with <c>skipNull</c> null sub-shapes are left out.
/// </summary>
public static class TopoDSSubshapeExtensions
{
    public static List<TopoDS_Edge> Edges(this TopoDS_Shape shape, bool unique = false, bool skipNull = false)
        => Collect(shape, TopAbs_ShapeEnum.EDGE, unique, skipNull, sub => sub.ToEdge());

    public static List<TopoDS_Wire> Wires(this TopoDS_Shape shape, bool unique = false, bool skipNull = false)
        => Collect(shape, TopAbs_ShapeEnum.WIRE, unique, skipNull, sub => sub.ToWire());

    public static List<TopoDS_Vertex> Vertices(this TopoDS_Shape shape, bool unique = false, bool skipNull = false)
        => Collect(shape, TopAbs_ShapeEnum.VERTEX, unique, skipNull, sub => sub.ToVertex());

    private static List<T> Collect<T>(TopoDS_Shape shape, TopAbs_ShapeEnum kind, bool unique, bool skipNull,
        System.Func<TopoDS_Shape, T> cast) where T : TopoDS_Shape
    {
        var found = new List<T>();
        if (shape == null || shape.IsNull()) return found;
        for (var explorer = new TopExp_Explorer(shape, kind); explorer.More(); explorer.Next())
        {
            T sub = cast(explorer.Current());
            if (skipNull && (sub == null || sub.IsNull())) continue;
            if (unique && found.Exists(known => known.IsSame(sub))) continue;
            found.Add(sub);
        }
        return found;
    }
}

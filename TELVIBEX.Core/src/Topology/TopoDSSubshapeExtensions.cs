using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core;

/// <summary>
/// The edges, wires and vertices of a BRep shape, listed the way <see cref="TopoDSShapeExtensions.Faces"/>
/// lists its faces: explorer order; with <c>unique</c> a sub-shape met again through another face
/// or as an orientation twin is listed once; with <c>skipNull</c> null sub-shapes are left out; with
/// <c>parallel</c> the shape's children are explored on parallel workers and their lists joined in
/// child order, which is the explorer order.
/// </summary>
public static class TopoDSSubshapeExtensions
{
    public static List<TopoDS_Edge> Edges(this TopoDS_Shape shape, bool unique = false, bool skipNull = false,
        bool parallel = false)
        => Collect(shape, TopAbs_ShapeEnum.EDGE, unique, skipNull, sub => sub.ToEdge(), parallel);

    public static List<TopoDS_Wire> Wires(this TopoDS_Shape shape, bool unique = false, bool skipNull = false)
        => Collect(shape, TopAbs_ShapeEnum.WIRE, unique, skipNull, sub => sub.ToWire());

    public static List<TopoDS_Vertex> Vertices(this TopoDS_Shape shape, bool unique = false, bool skipNull = false,
        bool parallel = false)
        => Collect(shape, TopAbs_ShapeEnum.VERTEX, unique, skipNull, sub => sub.ToVertex(), parallel);

    internal static List<T> Collect<T>(TopoDS_Shape shape, TopAbs_ShapeEnum kind, bool unique, bool skipNull,
        System.Func<TopoDS_Shape, T> cast, bool parallel = false) where T : TopoDS_Shape
    {
        var found = new List<T>();
        if (shape == null || shape.IsNull()) return found;
        if (parallel) return CollectChildren(shape, kind, unique, skipNull, cast, found);
        for (var explorer = new TopExp_Explorer(shape, kind); explorer.More(); explorer.Next())
        {
            T sub = cast(explorer.Current());
            if (skipNull && (sub == null || sub.IsNull())) continue;
            if (unique && found.Exists(known => known.IsSame(sub))) continue;
            found.Add(sub);
        }
        return found;
    }

    /// <summary>
    /// The explorer walks the children depth first, so each child explored on its own and the
    /// lists joined in child order give the same list. A shape of the kind itself, or one with
    /// fewer than two children, is explored directly.
    /// </summary>
    private static List<T> CollectChildren<T>(TopoDS_Shape shape, TopAbs_ShapeEnum kind, bool unique, bool skipNull,
        System.Func<TopoDS_Shape, T> cast, List<T> found) where T : TopoDS_Shape
    {
        var children = new List<TopoDS_Shape>();
        if (shape.ShapeType() != kind)
            using (var iterator = new TopoDS_Iterator(shape))
                for (; iterator.More(); iterator.Next()) children.Add(iterator.Value());
        if (children.Count < 2) return Collect(shape, kind, unique, skipNull, cast);
        var parts = new List<T>[children.Count];
        System.Threading.Tasks.Parallel.For(0, children.Count,
            index => parts[index] = Collect(children[index], kind, false, skipNull, cast));
        // Uniqueness spans the children, so it is applied on the joined list.
        foreach (List<T> part in parts)
            foreach (T sub in part)
            {
                if (unique && found.Exists(known => known.IsSame(sub))) continue;
                found.Add(sub);
            }
        return found;
    }
}

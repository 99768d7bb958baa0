/*
 * Holds a captured text shape together with its primitives, each tagged with a laser track, and
 * keeps them in step under transforms: each Transform copies Geometry, maps every primitive
 * through the transformer, then replaces Geometry.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser;

internal sealed class NativeTextCapture
{
    internal TopoDS_Shape Geometry { get; private set; }
    internal List<Primitive> Primitives { get; private set; }
    internal string Content { get; }

    internal NativeTextCapture(TopoDS_Shape geometry, List<Primitive> primitives, string content)
    {
        Geometry = geometry;
        Primitives = primitives;
        Content = content;
    }

    /// <summary>
    /// Builds a new list rather than editing the old one; each track is kept and only its shape is
    /// replaced.
    /// </summary>
    internal void Remap(Func<TopoDS_Shape, TopoDS_Shape> map)
    {
        Primitives = Primitives
            .Select(p => new Primitive(map(p.Shape), p.Track))
            .ToList();
    }

    internal void Transform(Trsf transform)
    {
        // Empty or missing geometry leaves both Geometry and Primitives unchanged.
        if (Geometry is null || Geometry.IsNull()) return;
        using var transformer = new BRepBuilderAPI_Transform(Geometry, transform, true);
        if (!transformer.IsDone())
            throw new InvalidOperationException("Rotary text transform failed.");
        // ModifiedShape gives each primitive's counterpart in the transformed copy, so tracks stay
        // attached to the matching pieces.
        Remap(transformer.ModifiedShape);
        Geometry = transformer.Shape();
    }

    /// <summary>
    /// gp_GTrsf also allows non-uniform scaling, which Trsf cannot express.
    /// </summary>
    internal void Transform(gp_GTrsf transform)
    {
        if (Geometry is null || Geometry.IsNull()) return;
        using var transformer = new BRepBuilderAPI_GTransform(Geometry, transform, true);
        if (!transformer.IsDone())
            throw new InvalidOperationException("Rotary text group transform failed.");
        Remap(transformer.ModifiedShape);
        Geometry = transformer.Shape();
    }

    internal sealed record Primitive(TopoDS_Shape Shape, LaserTrack Track);
}

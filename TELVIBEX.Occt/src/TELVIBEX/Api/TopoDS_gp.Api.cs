namespace TELVIBEX.Occt
{
    /// <summary>
    /// Casts of a shape to its own type: the shape must be of that type (or null).
    /// </summary>
    public sealed partial class TopoDS
    {
        public static TopoDS_Vertex Vertex(TopoDS_Shape S) => S.ToVertex();

        public static TopoDS_Edge Edge(TopoDS_Shape S) => S.ToEdge();

        public static TopoDS_Wire Wire(TopoDS_Shape S) => S.ToWire();

        public static TopoDS_Face Face(TopoDS_Shape S) => S.ToFace();
    }

    /// <summary>
    /// The main axes and the main coordinate system.
    /// </summary>
    public static class gp
    {
        public static Ax1 OX => new Ax1(Pnt.Origin, Dir.DX);

        public static Ax1 OY => new Ax1(Pnt.Origin, Dir.DY);

        public static Ax1 OZ => new Ax1(Pnt.Origin, Dir.DZ);

        public static Ax2 XOY => new Ax2(Pnt.Origin, Dir.DZ, Dir.DX);
    }
}

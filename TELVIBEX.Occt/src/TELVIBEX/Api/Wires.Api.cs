using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepBuilderAPI_MakeWire
    {
        /// <summary>
        /// An empty wire builder; Add gives it edges.
        /// </summary>
        public BRepBuilderAPI_MakeWire()
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
        }

        public BRepBuilderAPI_MakeWire(TopoDS_Edge E) : this()
        {
            Add(E);
        }

        public BRepBuilderAPI_MakeWire(TopoDS_Edge E1, TopoDS_Edge E2, TopoDS_Edge E3, TopoDS_Edge E4) : this()
        {
            Add(E1);
            Add(E2);
            Add(E3);
            Add(E4);
        }

        public TopoDS_Wire Wire()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no wire");
            var wire = new TopoDS_Wire((global::TopoDS_Wire*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return wire;
        }
    }

    public unsafe partial class BRepBuilderAPI_MakePolygon
    {
        /// <summary>
        /// An empty polygon; Add gives it vertices, each joined to the one before by an edge.
        /// </summary>
        public BRepBuilderAPI_MakePolygon()
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
        }

        public BRepBuilderAPI_MakePolygon(Pnt P1, Pnt P2, Pnt P3, Pnt P4, bool Close = false) : this()
        {
            Add(P1);
            Add(P2);
            Add(P3);
            Add(P4);
            if (Close) this.Close();
        }

        /// <summary>
        /// Adds a vertex at P; a point equal to the last one is not added (Added() is then false).
        /// </summary>
        public void Add(Pnt P)
        {
            Module1.BRepBuilderAPI_MakePolygon_AddPoint(NativeInstance, P.X, P.Y, P.Z);
            GC.KeepAlive(this);
        }

        public TopoDS_Wire Wire()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no wire");
            var wire = new TopoDS_Wire((global::TopoDS_Wire*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return wire;
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepTools_WireExplorer
    {
        public BRepTools_WireExplorer() : this(Module1.BRepTools_WireExplorer_New())
        {
        }

        public BRepTools_WireExplorer(TopoDS_Wire W) : this()
        {
            Init(W);
        }

        /// <summary>
        /// A new wrapper on the current edge.
        /// </summary>
        public TopoDS_Edge Current()
        {
            if (!More()) throw new InvalidOperationException("Standard_NoMoreObject: BRepTools_WireExplorer has no current edge");
            var edge = new TopoDS_Edge((global::TopoDS_Edge*)Module1.BRepTools_WireExplorer_Current(_NativeInstance));
            GC.KeepAlive(this);
            return edge;
        }
    }
}

/*
 * Wraps native shape builders. Each constructor allocates a native builder with MakeShape_New and
 * passes it to the base with deleteOnFinalize set to true. It then runs the matching build step at
 * once, so the result is ready when construction returns. IsDone reports whether a shape was made.
 * Shape, Vertex and Edge call IsDone first and throw instead of reading a builder that has no
 * result. They wrap the same MakeShape_Shape pointer, cast to the typed wrapper the caller asked
 * for.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepBuilderAPI_MakeShape
    {
        /// <summary>
        /// True when the builder made its shape.
        /// </summary>
        public bool IsDone()
        {
            bool done = Module1.MakeShape_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return done;
        }

        /// <summary>
        /// The shape made; the builder must be done.
        /// </summary>
        public TopoDS_Shape Shape()
        {
            // A failed build surfaces as InvalidOperationException, with a message carrying the
            // kernel's StdFail_NotDone name.
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no shape");
            var shape = new TopoDS_Shape(Module1.MakeShape_Shape(_NativeInstance));
            // Called after the pointer is wrapped, so the builder cannot be collected while
            // MakeShape_Shape is reading it.
            GC.KeepAlive(this);
            return shape;
        }
    }

    public unsafe partial class BRepBuilderAPI_MakeVertex
    {
        public BRepBuilderAPI_MakeVertex(Pnt P)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            // The point goes across as three separate doubles rather than as a Pnt.
            Module1.MakeVertex_Build(_NativeInstance, P.X, P.Y, P.Z);
        }

        public TopoDS_Vertex Vertex()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no vertex");
            var vertex = new TopoDS_Vertex((global::TopoDS_Vertex*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return vertex;
        }
    }

    public unsafe partial class BRepBuilderAPI_MakeEdge
    {
        /// <summary>
        /// A straight edge between two distinct points.
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Pnt P1, Pnt P2)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeEdge_Build(_NativeInstance, P1.X, P1.Y, P1.Z, P2.X, P2.Y, P2.Z);
        }

        /// <summary>
        /// An edge between two distinct vertices.
        /// </summary>
        public BRepBuilderAPI_MakeEdge(TopoDS_Vertex V1, TopoDS_Vertex V2)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            // The vertices are cast to the base shape pointer because this build step takes
            // generic shapes.
            Module1.MakeEdge_Build(_NativeInstance, (global::TopoDS_Shape*)V1.NativeInstance, (global::TopoDS_Shape*)V2.NativeInstance);
            // Keeps both vertex wrappers alive until the native build has read them.
            GC.KeepAlive(V1);
            GC.KeepAlive(V2);
        }

        public TopoDS_Edge Edge()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no edge");
            var edge = new TopoDS_Edge((global::TopoDS_Edge*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return edge;
        }
    }
}

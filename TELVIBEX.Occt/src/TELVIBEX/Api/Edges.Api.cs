using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepBuilderAPI_MakeEdge
    {
        /// <summary>
        /// An edge on the whole curve C (which must be bounded).
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Geom_Curve C) : this(C, C.FirstParameter(), C.LastParameter())
        {
        }

        /// <summary>
        /// An edge on C between the parameters p1 and p2, with vertices at their points (one
        /// vertex when the points coincide, as on a whole circle).
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Geom_Curve C, double p1, double p2)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeEdge_FromCurve(_NativeInstance, C.NativeInstance, p1, p2);
            GC.KeepAlive(C);
        }

        /// <summary>
        /// An edge on C between the vertices V1 and V2 (their points projected on C give the range).
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Geom_Curve C, TopoDS_Vertex V1, TopoDS_Vertex V2)
            : this(C, Module1.Curve_Parameter(C.NativeInstance, BRep_Tool.Pnt(V1)), Module1.Curve_Parameter(C.NativeInstance, BRep_Tool.Pnt(V2)))
        {
        }

        /// <summary>
        /// An edge on C between the parameters p1 and p2, bounded by the vertices V1 and V2.
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Geom_Curve C, TopoDS_Vertex V1, TopoDS_Vertex V2, double p1, double p2)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeEdge_FromCurve(_NativeInstance, C.NativeInstance, p1, p2, (global::TopoDS_Shape*)V1.NativeInstance, (global::TopoDS_Shape*)V2.NativeInstance);
            GC.KeepAlive(C);
            GC.KeepAlive(V1);
            GC.KeepAlive(V2);
        }

        public BRepBuilderAPI_MakeEdge(gp_Circ L) : this(new Geom_Circle(L))
        {
        }

        public BRepBuilderAPI_MakeEdge(gp_Circ L, double p1, double p2) : this(new Geom_Circle(L), p1, p2)
        {
        }

        public BRepBuilderAPI_MakeEdge(gp_Elips L) : this(new Geom_Ellipse(L))
        {
        }

        public BRepBuilderAPI_MakeEdge(gp_Elips L, double p1, double p2) : this(new Geom_Ellipse(L), p1, p2)
        {
        }

        /// <summary>
        /// An edge on the 2D curve L drawn on the surface S (the stand-in draws on planes only).
        /// </summary>
        public BRepBuilderAPI_MakeEdge(Geom2d_Curve L, Geom_Surface S)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            void* curve = Module1.Curve_OnSurface(L.NativeInstance, S.NativeInstance);
            if (curve != null)
                Module1.MakeEdge_FromCurve(_NativeInstance, curve, Module1.Curve_FirstParameter(curve), Module1.Curve_LastParameter(curve));
            GC.KeepAlive(L);
            GC.KeepAlive(S);
        }
    }
}

/*
 * Collects static queries on shapes, each passing the native pointers of its arguments to one
 * Module1 function and returning that function's bool, double or enum result unchanged. No method
 * uses an instance, so no state is shared between calls. Overloads that share a name also share
 * one Module1 entry point, told apart by argument types. The internal constructor passes false for
 * delete-on-finalize, so disposing a BRep_Tool wrapper only clears its pointer.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRep_Tool : BRepToolBase
    {
        internal BRep_Tool(global::BRep_Tool* nativeInstance) : base(nativeInstance, false)
        {
        }
        internal global::BRep_Tool* NativeInstance { get => _NativeInstance; }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool IsClosed(TopoDS_Edge E, TopoDS_Face F)
        {
            // Both IsClosed overloads call Module1.aklz: this one with an edge and a face, the
            // next with a single shape.
            bool result = Module1.aklz(E.NativeInstance, F.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool IsClosed(TopoDS_Shape S)
        {
            bool result = Module1.aklz(S.NativeInstance);
            return result;
        }
        
        /// <summary>
        /// The vertex, edge and face Tolerance overloads all reach Module1.aklo; which overload
        /// runs depends on the argument's declared type, not its runtime type.
        /// </summary>
        public static  double Tolerance(TopoDS_Vertex V)
        {
            double result = Module1.aklo(V.NativeInstance);
            return result;
        }
        
        public static  double Tolerance(TopoDS_Edge E)
        {
            double result = Module1.aklo(E.NativeInstance);
            return result;
        }
        
        public static  double Tolerance(TopoDS_Face F)
        {
            double result = Module1.aklo(F.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool NaturalRestriction(TopoDS_Face F)
        {
            bool result = Module1.akme(F.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool IsGeometric(TopoDS_Edge E)
        {
            bool result = Module1.akmd(E.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool IsGeometric(TopoDS_Face F)
        {
            bool result = Module1.akmd(F.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool SameParameter(TopoDS_Edge E)
        {
            bool result = Module1.akly(E.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool SameRange(TopoDS_Edge E)
        {
            bool result = Module1.aklx(E.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool Degenerated(TopoDS_Edge E)
        {
            bool result = Module1.aklw(E.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool HasContinuity(TopoDS_Edge E)
        {
            bool result = Module1.aklr(E.NativeInstance);
            return result;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static  bool HasContinuity(TopoDS_Edge E, TopoDS_Face F1, TopoDS_Face F2)
        {
            // With F1 and F2 this asks about one face pair; the single-edge overload above calls
            // the same Module1.aklr with the edge alone.
            bool result = Module1.aklr(E.NativeInstance, F1.NativeInstance, F2.NativeInstance);
            return result;
        }
        
        public static  GeomAbs_Shape Continuity(TopoDS_Edge E, TopoDS_Face F1, TopoDS_Face F2)
        {
            // The native result is cast straight back to GeomAbs_Shape, so the managed enum must
            // keep the native numbering; an unknown value becomes an unnamed enum value rather
            // than an error.
            GeomAbs_Shape result = (GeomAbs_Shape)Module1.akls(E.NativeInstance, F1.NativeInstance, F2.NativeInstance);
            return result;
        }
        
        public static  GeomAbs_Shape MaxContinuity(TopoDS_Edge theEdge)
        {
            GeomAbs_Shape result = (GeomAbs_Shape)Module1.aklq(theEdge.NativeInstance);
            return result;
        }

        public static  double Parameter(TopoDS_Vertex V, TopoDS_Edge E, TopoDS_Face F)
        {
            double result = Module1.akln(V.NativeInstance, E.NativeInstance, F.NativeInstance);
            return result;
        }
        
        public static  double Parameter(TopoDS_Vertex V, TopoDS_Edge E)
        {
            // The edge-only overload and the edge-and-face overload above both call Module1.akln.
            double result = Module1.akln(V.NativeInstance, E.NativeInstance);
            return result;
        }
        
        public static  double MaxTolerance(TopoDS_Shape theShape, TopAbs_ShapeEnum theSubShape)
        {
            // theSubShape is converted to the native TopAbs_ShapeEnum by numeric value before the
            // call.
            double result = Module1.akll(theShape.NativeInstance, (global::TopAbs_ShapeEnum)(theSubShape));
            return result;
        }
    }
}

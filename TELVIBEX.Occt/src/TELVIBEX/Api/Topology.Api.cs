using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRep_Builder
    {
        /// <summary>
        /// Makes E an edge on the curve C (its whole parameter range) with the tolerance Tol.
        /// </summary>
        public void MakeEdge(TopoDS_Edge E, Geom_Curve C, double Tol)
        {
            MakeEdge(E);
            Module1.Edge_SetCurve((global::TopoDS_Shape*)E.NativeInstance, C.NativeInstance, C.FirstParameter(), C.LastParameter());
            UpdateEdge(E, Tol);
            GC.KeepAlive(C);
        }
    }

    public unsafe partial class BRepTools
    {
        /// <summary>
        /// The outer wire of the face: the one whose box holds the others' (the first wire of a
        /// face with one wire); a null wire when the face has none.
        /// </summary>
        public static TopoDS_Wire OuterWire(TopoDS_Face F)
        {
            TopoDS_Wire outer = null;
            double outerSize = double.NegativeInfinity;
            using var iterator = new TopoDS_Iterator(F, false, true);
            for (; iterator.More(); iterator.Next())
            {
                var shape = iterator.Value();
                if (shape.ShapeType() != TopAbs_ShapeEnum.WIRE) continue;
                using var box = new Bnd_Box();
                BRepBndLib.Add(shape, box);
                double size = box.IsVoid() ? 0 : box.SquareExtent();
                if (size > outerSize)
                {
                    outer = TopoDS.Wire(shape);
                    outerSize = size;
                }
            }
            return outer ?? new TopoDS_Wire();
        }

        /// <summary>
        /// The bounds of the face's parameters (its restricted surface range).
        /// </summary>
        public static void UVBounds(TopoDS_Face F, ref double UMin, ref double UMax, ref double VMin, ref double VMax)
        {
            using var surface = new BRepAdaptor_Surface(F, true);
            UMin = surface.FirstUParameter();
            UMax = surface.LastUParameter();
            VMin = surface.FirstVParameter();
            VMax = surface.LastVParameter();
        }
    }

    public unsafe partial class TopExp
    {
        /// <summary>
        /// The FORWARD vertex of the edge (null vertex when it has none).
        /// </summary>
        public static TopoDS_Vertex FirstVertex(TopoDS_Edge E) => EdgeVertex(E, TopAbs_Orientation.FORWARD);

        private static TopoDS_Vertex EdgeVertex(TopoDS_Edge E, TopAbs_Orientation orientation)
        {
            using var iterator = new TopoDS_Iterator(E, false, true);
            for (; iterator.More(); iterator.Next())
            {
                var shape = iterator.Value();
                if (shape.ShapeType() == TopAbs_ShapeEnum.VERTEX && shape.Orientation() == orientation)
                    return TopoDS.Vertex(shape);
            }
            return new TopoDS_Vertex();
        }
    }

    public unsafe partial class TopoDS_Shape
    {
        /// <summary>
        /// The shape's TShape (shared by all shapes IsPartner reports); null for a null shape.
        /// </summary>
        public TopoDS_TShape TShape()
        {
            var tshape = (global::TopoDS_TShape*)(nint)(*(int*)_NativeInstance);
            GC.KeepAlive(this);
            return tshape == null ? null : new TopoDS_TShape(tshape);
        }
    }

    public unsafe partial class BRepPrimAPI_MakeBox
    {
        /// <summary>
        /// A box from the origin to (dx, dy, dz).
        /// </summary>
        public BRepPrimAPI_MakeBox(double dx, double dy, double dz)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeBox_Build(_NativeInstance, dx, dy, dz);
        }

        public TopoDS_Solid Solid()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no solid");
            var solid = new TopoDS_Solid((global::TopoDS_Solid*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return solid;
        }
    }

    public unsafe partial class BRepBuilderAPI_Transform
    {
        /// <summary>
        /// As the three-argument form; copyMesh also copies the triangulation (the stand-in's
        /// transformed shapes share it).
        /// </summary>
        public BRepBuilderAPI_Transform(TopoDS_Shape S, Trsf T, bool Copy, bool copyMesh) : this(S, T, Copy)
        {
        }
    }

    public unsafe partial class BRepBuilderAPI_NurbsConvert
    {
        /// <summary>
        /// Converts the geometry of S to NURBS. Conversion is kernel work: the stand-in's builder
        /// is not done.
        /// </summary>
        public BRepBuilderAPI_NurbsConvert(TopoDS_Shape S)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
        }
    }

    public unsafe partial class BRepOffsetAPI_ThruSections
    {
        /// <summary>
        /// A loft through the wires added next (a solid when isSolid, ruled faces when ruled).
        /// </summary>
        public BRepOffsetAPI_ThruSections(bool isSolid, bool ruled, double pres3d = 1e-6)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Init(isSolid, ruled, pres3d);
        }

        /// <summary>
        /// Builds the loft. The stand-in makes ruled lofts (plane faces between the wires'
        /// matching vertices); a smooth loft is kernel work and leaves the builder not done.
        /// </summary>
        public void Build()
        {
            Module1.ThruSections_Build(_NativeInstance);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Quantity_Color
    {
        /// <summary>
        /// The colour of the name.
        /// </summary>
        public Quantity_Color(Quantity_NameOfColor theName) : this(Module1.Quantity_Color_Ctor())
        {
            Module1.Quantity_Color_SetName(NativeInstance, theName);
        }
    }

    public unsafe partial class GProp_GProps
    {
        /// <summary>
        /// The centre of mass of the system.
        /// </summary>
        public Pnt CentreOfMass()
        {
            var centre = Module1.GProp_GProps_CentreOfMass(_NativeInstance);
            GC.KeepAlive(this);
            return centre;
        }
    }

    public unsafe partial class IntCurvesFace_Intersector
    {
        /// <summary>
        /// An intersector of lines with the face F, with the tolerance aTol.
        /// </summary>
        public IntCurvesFace_Intersector(TopoDS_Face F, double aTol)
            : this(Module1.IntCurvesFace_Intersector_Ctor((global::TopoDS_Shape*)F.NativeInstance, aTol))
        {
            GC.KeepAlive(F);
        }

        /// <summary>
        /// The point of hit I, for I in 1..NbPnt().
        /// </summary>
        public Pnt Pnt(int I)
        {
            if (I < 1 || I > NbPnt()) throw new ArgumentOutOfRangeException(nameof(I));
            var point = *(Pnt*)Module1.apbx((NativeIntersectionPoints*)((nint)_NativeInstance + 24), I);
            GC.KeepAlive(this);
            return point;
        }

        /// <summary>
        /// The face.
        /// </summary>
        public TopoDS_Face Face()
        {
            var face = new TopoDS_Face((global::TopoDS_Face*)Module1.IntCurvesFace_Intersector_Face(NativeInstance));
            GC.KeepAlive(this);
            return face;
        }

        /// <summary>
        /// A new box around the face.
        /// </summary>
        public Bnd_Box Bounding()
        {
            var box = new Bnd_Box();
            using var face = Face();
            BRepBndLib.Add(face, box);
            return box;
        }

        /// <summary>
        /// Where the point Puv of the face's parameter space lies: in, out or on the face.
        /// </summary>
        public TopAbs_State ClassifyUVPoint(Pnt2d Puv)
        {
            var state = Module1.IntCurvesFace_Intersector_ClassifyUVPoint(NativeInstance, Puv.X, Puv.Y);
            GC.KeepAlive(this);
            return state;
        }
    }

    public unsafe partial class gp_Lin
    {
        /// <summary>
        /// Moves the line's origin to P (its direction is kept).
        /// </summary>
        public void SetLocation(Pnt P)
        {
            *(Pnt*)_NativeInstance = P;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class gp_GTrsf
    {
        /// <summary>
        /// Applies the transformation to the coordinates.
        /// </summary>
        public void Transforms(ref XYZ Coord)
        {
            double x = Coord.X, y = Coord.Y, z = Coord.Z;
            Coord = new XYZ(
                Value(1, 1) * x + Value(1, 2) * y + Value(1, 3) * z + Value(1, 4),
                Value(2, 1) * x + Value(2, 2) * y + Value(2, 3) * z + Value(2, 4),
                Value(3, 1) * x + Value(3, 2) * y + Value(3, 3) * z + Value(3, 4));
        }

        /// <summary>
        /// Replaces the translation part.
        /// </summary>
        public void SetTranslationPart(XYZ Coord)
        {
            SetValue(1, 4, Coord.X);
            SetValue(2, 4, Coord.Y);
            SetValue(3, 4, Coord.Z);
        }

        /// <summary>
        /// The 3x3 matrix part.
        /// </summary>
        public Mat VectorialPart() => new Mat(
            new XYZ(Value(1, 1), Value(2, 1), Value(3, 1)),
            new XYZ(Value(1, 2), Value(2, 2), Value(3, 2)),
            new XYZ(Value(1, 3), Value(2, 3), Value(3, 3)));

        /// <summary>
        /// The translation part.
        /// </summary>
        public XYZ TranslationPart() => new XYZ(Value(1, 4), Value(2, 4), Value(3, 4));
    }

    public unsafe partial class gp_GTrsf2d
    {
        /// <summary>
        /// The translation part.
        /// </summary>
        public XY TranslationPart() => new XY(Value(1, 3), Value(2, 3));
    }
}

using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepBuilderAPI_ModifyShape
    {
        protected BRepBuilderAPI_ModifyShape()
        {
        }

        private protected BRepBuilderAPI_ModifyShape(BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// The shape the sub-shape S of the original became.
        /// </summary>
        public TopoDS_Shape ModifiedShape(TopoDS_Shape S)
        {
            var modified = new TopoDS_Shape(Module1.Transform_Modified(_NativeInstance, S.NativeInstance));
            GC.KeepAlive(this);
            GC.KeepAlive(S);
            return modified;
        }
    }

    public unsafe partial class BRepBuilderAPI_Transform
    {
        public BRepBuilderAPI_Transform()
        {
        }

        /// <summary>
        /// Transforms the shape by T; Copy asks for new geometry instead of a new location.
        /// </summary>
        public BRepBuilderAPI_Transform(TopoDS_Shape S, Trsf T, bool Copy = false)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Create(T), true)
        {
            Module1.Transform_Perform(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(S);
        }

        private static BRepBuilderAPI_MakeShape_Native* Create(Trsf T)
        {
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    matrix[r * 4 + c] = T.Value(r + 1, c + 1);
            return Module1.Transform_New(matrix);
        }
    }

    public unsafe partial class BRepBuilderAPI_GTransform
    {
        public BRepBuilderAPI_GTransform()
        {
        }

        /// <summary>
        /// Transforms the shape by the general transformation T (its 3x3 matrix at the start of
        /// the native gp_GTrsf, the translation after it).
        /// </summary>
        public BRepBuilderAPI_GTransform(TopoDS_Shape S, gp_GTrsf T, bool Copy = false)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Create(T), true)
        {
            Module1.Transform_Perform(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(S);
            GC.KeepAlive(T);
        }

        private static BRepBuilderAPI_MakeShape_Native* Create(gp_GTrsf T)
        {
            double* g = (double*)T.NativeInstance;
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    matrix[r * 4 + c] = g[r * 3 + c];
                matrix[r * 4 + 3] = g[9 + r];
            }
            return Module1.Transform_New(matrix);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepBuilderAPI_Copy
    {
        /// <summary>
        /// Copies the shape; the stand-in kernel's copy shares the sub-shapes of the original, so
        /// ModifiedShape gives each sub-shape back as it is.
        /// </summary>
        public BRepBuilderAPI_Copy(TopoDS_Shape S, bool copyGeom = true, bool copyMesh = false)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Create(), true)
        {
            Module1.Transform_Perform(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(S);
        }

        private static BRepBuilderAPI_MakeShape_Native* Create()
        {
            double* identity = stackalloc double[12];
            identity[0] = identity[5] = identity[10] = 1.0;
            return Module1.Transform_New(identity);
        }
    }

    public unsafe partial class BRepBuilderAPI_MakeFace
    {
        /// <summary>
        /// A face bounded by the wire.
        /// </summary>
        public BRepBuilderAPI_MakeFace(TopoDS_Wire W, bool OnlyPlane = false)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeFace_Build(_NativeInstance, (global::TopoDS_Shape*)W.NativeInstance);
            GC.KeepAlive(W);
        }

        /// <summary>
        /// A face on the plane bounded by the wire.
        /// </summary>
        public BRepBuilderAPI_MakeFace(Pln P, TopoDS_Wire W, bool Inside = true) : this(W)
        {
        }

        /// <summary>
        /// The rectangle UMin..UMax x VMin..VMax of the plane's parameters, bounded by its four
        /// edges.
        /// </summary>
        public BRepBuilderAPI_MakeFace(Pln P, double UMin, double UMax, double VMin, double VMax)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            if (!(UMin < UMax) || !(VMin < VMax)) return;
            using var polygon = new BRepBuilderAPI_MakePolygon(P.Value(new Pnt2d(UMin, VMin)), P.Value(new Pnt2d(UMax, VMin)),
                P.Value(new Pnt2d(UMax, VMax)), P.Value(new Pnt2d(UMin, VMax)), true);
            using var wire = polygon.Wire();
            Module1.MakeFace_Build(_NativeInstance, (global::TopoDS_Shape*)wire.NativeInstance);
        }

        public TopoDS_Face Face()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no face");
            var face = new TopoDS_Face((global::TopoDS_Face*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return face;
        }
    }
}

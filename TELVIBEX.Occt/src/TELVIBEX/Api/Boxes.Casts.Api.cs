using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class Bnd_Box2d
    {
        /// <summary>
        /// A void box.
        /// </summary>
        public Bnd_Box2d() : this(Module1.Bnd_Box2d_Ctor())
        {
        }

        public void Add(Pnt2d P)
        {
            Update(P.X, P.Y);
        }

        /// <summary>
        /// The bounds, widened by the gap; an open side gives the largest value. A void box throws,
        /// as the kernel does.
        /// </summary>
        public void Get(ref double theXmin, ref double theYmin, ref double theXmax, ref double theYmax)
        {
            double* b = (double*)_NativeInstance;
            int flags = *(int*)((nint)_NativeInstance + 40);
            if ((flags & 1) != 0)
                throw new InvalidOperationException("Bnd_Box2d is void");
            double gap = b[4];
            theXmin = (flags & 2) != 0 ? -double.MaxValue : b[0] - gap;
            theXmax = (flags & 4) != 0 ? double.MaxValue : b[1] + gap;
            theYmin = (flags & 8) != 0 ? -double.MaxValue : b[2] - gap;
            theYmax = (flags & 16) != 0 ? double.MaxValue : b[3] + gap;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Bnd_Box
    {
        /// <summary>
        /// The box with these two corners.
        /// </summary>
        public Bnd_Box(Pnt theMin, Pnt theMax) : this()
        {
            Update(theMin.X, theMin.Y, theMin.Z, theMax.X, theMax.Y, theMax.Z);
        }

        public void Add(Pnt P)
        {
            Update(P.X, P.Y, P.Z);
        }

        /// <summary>
        /// The box of the eight corners moved by T (the gap and open sides are kept); a void box
        /// stays void.
        /// </summary>
        public Bnd_Box Transformed(Trsf T)
        {
            var result = new Bnd_Box();
            if (IsVoid()) return result;
            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            double gap = GetGap();
            Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Pnt((i & 1) == 0 ? xmin + gap : xmax - gap, (i & 2) == 0 ? ymin + gap : ymax - gap, (i & 4) == 0 ? zmin + gap : zmax - gap);
                result.Add(corner.Transformed(T));
            }
            result.SetGap(gap);
            return result;
        }
    }

    public unsafe partial class TopoDS_Shape
    {
        private global::TopoDS_Shape* _CastTo(TopAbs_ShapeEnum type)
        {
            var own = ShapeType();
            if (own != type && own != TopAbs_ShapeEnum.SHAPE)
                throw new InvalidCastException("Standard_TypeMismatch: the shape is a " + own + ", not a " + type);
            return Module1.TopoDS_Shape_Copy(_NativeInstance);
        }

        public TopoDS_Vertex ToVertex() => new TopoDS_Vertex((global::TopoDS_Vertex*)_CastTo(TopAbs_ShapeEnum.VERTEX));

        public TopoDS_Edge ToEdge() => new TopoDS_Edge((global::TopoDS_Edge*)_CastTo(TopAbs_ShapeEnum.EDGE));

        public TopoDS_Wire ToWire() => new TopoDS_Wire((global::TopoDS_Wire*)_CastTo(TopAbs_ShapeEnum.WIRE));

        public TopoDS_Face ToFace() => new TopoDS_Face((global::TopoDS_Face*)_CastTo(TopAbs_ShapeEnum.FACE));
    }

    public unsafe partial class TopLoc_Location
    {
        /// <summary>
        /// This location followed by Other: the transformation of this times that of Other.
        /// </summary>
        public TopLoc_Location Multiplied(TopLoc_Location Other)
        {
            var product = new TopLoc_Location(Transformation().Multiplied(Other.Transformation()));
            GC.KeepAlive(this);
            GC.KeepAlive(Other);
            return product;
        }
    }
}

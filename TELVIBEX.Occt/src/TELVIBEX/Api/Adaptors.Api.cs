using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// The curve interface the algorithms read: parameter range, points, derivatives, and the
    /// elementary or B-spline curve underneath.
    /// </summary>
    public unsafe partial class Adaptor3d_Curve
    {
        public double FirstParameter()
        {
            double result = Module1.Adaptor_First(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public double LastParameter()
        {
            double result = Module1.Adaptor_Last(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsClosed()
        {
            bool result = Module1.Adaptor_IsClosed(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsPeriodic()
        {
            bool result = Module1.Adaptor_IsPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public Pnt Value(double U)
        {
            Pnt result = Module1.Adaptor_Value(_NativeInstance, U);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The point P and first derivative V at U.
        /// </summary>
        public void D1(double U, ref Pnt P, ref Vec V)
        {
            P = Module1.Adaptor_Value(_NativeInstance, U);
            V = Module1.Adaptor_D1(_NativeInstance, U);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The kind of curve underneath (the kernel's GetType).
        /// </summary>
        public GeomAbs_CurveType GetCurveType()
        {
            GeomAbs_CurveType result = Module1.Adaptor_Type(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public int Degree()
        {
            var d = Module1.Adaptor_Data(_NativeInstance);
            GC.KeepAlive(this);
            if (d.Type != GeomAbs_CurveType.BezierCurve && d.Type != GeomAbs_CurveType.BSplineCurve)
                throw new InvalidOperationException("Standard_NoSuchObject: the curve is a " + d.Type + ", it has no degree");
            return d.Degree;
        }

        public bool IsRational()
        {
            var d = Module1.Adaptor_Data(_NativeInstance);
            GC.KeepAlive(this);
            return d.Weights != null;
        }

        /// <summary>
        /// The number of intervals of continuity S. The stand-in knows no continuity inside a curve:
        /// a composite curve answers one interval per edge, other curves one.
        /// </summary>
        public int NbIntervals(GeomAbs_Shape S)
        {
            int result = Module1.Adaptor_NbIntervals(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The bounds of the intervals NbIntervals counts, into T (NbIntervals + 1 values).
        /// </summary>
        public void Intervals(TColStd_Array1OfReal T, GeomAbs_Shape S)
        {
            var bounds = Module1.Adaptor_Intervals(_NativeInstance);
            int lower = T.Lower();
            for (int i = 0; i < bounds.Length; i++) T.SetValue(lower + i, bounds[i]);
            GC.KeepAlive(this);
        }

        public gp_Lin Line()
        {
            var d = Kind(GeomAbs_CurveType.Line);
            return new gp_Lin(d.Frame.Location, d.Frame.XDirection);
        }

        public gp_Circ Circle()
        {
            var d = Kind(GeomAbs_CurveType.Circle);
            return new gp_Circ(d.Frame, d.Radius1);
        }

        public gp_Elips Ellipse()
        {
            var d = Kind(GeomAbs_CurveType.Ellipse);
            return new gp_Elips(d.Frame, d.Radius1, d.Radius2);
        }

        public Geom_BezierCurve Bezier()
        {
            Kind(GeomAbs_CurveType.BezierCurve);
            void* curve = Module1.Adaptor_CopyCurve(_NativeInstance);
            GC.KeepAlive(this);
            return new Geom_BezierCurve((global::Geom_BezierCurve*)curve);
        }

        public Geom_BSplineCurve BSpline()
        {
            Kind(GeomAbs_CurveType.BSplineCurve);
            void* curve = Module1.Adaptor_CopyCurve(_NativeInstance);
            GC.KeepAlive(this);
            return new Geom_BSplineCurve((global::Geom_BSplineCurve*)curve);
        }

        /// <summary>
        /// The adapted curve's data; asking for another kind than it is throws, as the kernel's
        /// Standard_NoSuchObject.
        /// </summary>
        private Module1.CurveData Kind(GeomAbs_CurveType type)
        {
            var d = Module1.Adaptor_Data(_NativeInstance);
            GC.KeepAlive(this);
            if (d.Type != type)
                throw new InvalidOperationException("Standard_NoSuchObject: the curve is a " + d.Type + ", not a " + type);
            return d;
        }
    }

    public unsafe partial class BRepAdaptor_Curve
    {
        /// <summary>
        /// The curve of the edge E over its range.
        /// </summary>
        public BRepAdaptor_Curve(TopoDS_Edge E) : this((global::BRepAdaptor_Curve*)Module1.Adaptor_Ctor(null, 0, 0))
        {
            Module1.Adaptor_LoadEdge(_NativeInstance, (global::TopoDS_Shape*)E.NativeInstance);
            GC.KeepAlive(E);
        }
    }

    public unsafe partial class BRepAdaptor_CompCurve
    {
        /// <summary>
        /// The edges of the wire W as one curve, its parameter running from 0 through the edges'
        /// ranges in turn.
        /// </summary>
        public BRepAdaptor_CompCurve(TopoDS_Wire W, bool KnotByCurvilinearAbcissa = false)
            : this((global::BRepAdaptor_CompCurve*)Module1.Adaptor_Ctor(null, 0, 0))
        {
            Initialize(W, KnotByCurvilinearAbcissa);
        }
    }

    public unsafe partial class GeomAdaptor_Curve
    {
        /// <summary>
        /// The curve C over its whole range.
        /// </summary>
        public GeomAdaptor_Curve(Geom_Curve C)
            : this((global::GeomAdaptor_Curve*)Module1.Adaptor_Ctor(C.NativeInstance, C.FirstParameter(), C.LastParameter()))
        {
            GC.KeepAlive(C);
        }
    }
}

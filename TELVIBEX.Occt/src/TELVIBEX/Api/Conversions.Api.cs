using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class gp_Elips2d
    {
        /// <summary>
        /// The major axis: the centre and the X direction.
        /// </summary>
        public Ax2d XAxis() => new Ax2d(Location(), XDirection());
    }

    public unsafe partial class ShapeConstruct
    {
        /// <summary>
        /// C between First and Last as a B-spline. Lines, circles and ellipses are converted
        /// exactly (degree 1; rational degree 2 with one arc per quarter turn at most, the knots
        /// at the arcs' end parameters); a B-spline is given back as a copy. Approximating other
        /// curves within Tol2d is kernel work: the stand-in gives null for them.
        /// </summary>
        public static Geom2d_BSplineCurve ConvertCurveToBSpline(Geom2d_Curve C, double First, double Last, double Tol2d,
            GeomAbs_Shape Continuity, int MaxSegments, int MaxDegree)
        {
            if (C is Geom2d_BSplineCurve spline) return (Geom2d_BSplineCurve)spline.Copy();
            var kind = Module1.Curve_Data(C.NativeInstance).Kind.Type;
            if (!(First < Last)) return null;
            if (kind == GeomAbs_CurveType.Line)
            {
                using var linePoles = new TColgp_Array1OfPnt2d(1, 2);
                using var lineKnots = new TColStd_Array1OfReal(1, 2);
                using var lineMults = new TColStd_Array1OfInteger(1, 2);
                linePoles.SetValue(1, C.Value(First));
                linePoles.SetValue(2, C.Value(Last));
                lineKnots.SetValue(1, First);
                lineKnots.SetValue(2, Last);
                lineMults.SetValue(1, 2);
                lineMults.SetValue(2, 2);
                return new Geom2d_BSplineCurve(linePoles, lineKnots, lineMults, 1);
            }
            if (kind != GeomAbs_CurveType.Circle && kind != GeomAbs_CurveType.Ellipse) return null;

            // P(u) = O + A cos u + B sin u, read back from the curve itself.
            Pnt2d p0 = C.Value(0), pHalf = C.Value(Math.PI / 2), pPi = C.Value(Math.PI);
            double ox = (p0.X + pPi.X) / 2, oy = (p0.Y + pPi.Y) / 2;
            double ax = p0.X - ox, ay = p0.Y - oy, bx = pHalf.X - ox, by = pHalf.Y - oy;
            int arcs = Math.Max(1, (int)Math.Ceiling((Last - First) / (Math.PI / 2) - 1e-9));
            double step = (Last - First) / arcs, w = Math.Cos(step / 2);
            using var poles = new TColgp_Array1OfPnt2d(1, 2 * arcs + 1);
            using var weights = new TColStd_Array1OfReal(1, 2 * arcs + 1);
            using var knots = new TColStd_Array1OfReal(1, arcs + 1);
            using var mults = new TColStd_Array1OfInteger(1, arcs + 1);
            for (int i = 0; i <= arcs; i++)
            {
                double u = First + i * step;
                poles.SetValue(2 * i + 1, new Pnt2d(ox + ax * Math.Cos(u) + bx * Math.Sin(u), oy + ay * Math.Cos(u) + by * Math.Sin(u)));
                weights.SetValue(2 * i + 1, 1.0);
                knots.SetValue(i + 1, u);
                mults.SetValue(i + 1, i == 0 || i == arcs ? 3 : 2);
                if (i == arcs) break;
                double m = u + step / 2;
                poles.SetValue(2 * i + 2, new Pnt2d(ox + (ax * Math.Cos(m) + bx * Math.Sin(m)) / w, oy + (ay * Math.Cos(m) + by * Math.Sin(m)) / w));
                weights.SetValue(2 * i + 2, w);
            }
            return new Geom2d_BSplineCurve(poles, weights, knots, mults, 2);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class Geom_Curve
    {
        /// <summary>
        /// Reverses the curve's direction: the same points, run the other way (on a conic the
        /// point at u moves to -u).
        /// </summary>
        public void Reverse()
        {
            Module1.Curve_Reverse(NativeInstance);
            GC.KeepAlive(this);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class gp_Cylinder
    {
        /// <summary>The origin of the cylinder's frame (a point of its axis).</summary>
        public Pnt Location()
        {
            Pnt result = (*(Ax3*)_NativeInstance).Location;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>The cylinder's axis.</summary>
        public Ax1 Axis()
        {
            var frame = *(Ax3*)_NativeInstance;
            GC.KeepAlive(this);
            return new Ax1(frame.Location, frame.Direction);
        }
    }

    public unsafe partial class gp_Cone
    {
        /// <summary>The origin of the cone's frame (the centre of its reference circle).</summary>
        public Pnt Location()
        {
            Pnt result = (*(Ax3*)_NativeInstance).Location;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>The cone's axis.</summary>
        public Ax1 Axis()
        {
            var frame = *(Ax3*)_NativeInstance;
            GC.KeepAlive(this);
            return new Ax1(frame.Location, frame.Direction);
        }
    }

    public unsafe partial class TopExp
    {
        /// <summary>
        /// The REVERSED vertex of the edge (null vertex when it has none).
        /// </summary>
        public static TopoDS_Vertex LastVertex(TopoDS_Edge E) => EdgeVertex(E, TopAbs_Orientation.REVERSED);
    }

    public unsafe partial class BRepTools_WireExplorer
    {
        /// <summary>
        /// The vertex where the current edge starts as the wire runs (its FORWARD vertex, or its
        /// REVERSED one when the edge is used reversed).
        /// </summary>
        public TopoDS_Vertex CurrentVertex()
        {
            using var edge = Current();
            return edge.Orientation() == TopAbs_Orientation.REVERSED ? TopExp.LastVertex(edge) : TopExp.FirstVertex(edge);
        }
    }
}

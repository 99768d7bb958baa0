// Stand-in for the OpenCascade kernel (continued): the entries behind the curve wrappers
// (Geom_*/Geom2d_* curves, the curve adaptors, the 2D-to-3D and conversion helpers). Like the rest
// of the stand-in it keeps what is stored into a native object and gives it back: a curve keeps
// its kind, poles, weights, knots, multiplicities, degree, frame, radii and parameter range, and
// reads them back. It computes no curve geometry: evaluation, projection, conversion and
// segmenting are kernel work; only the plain math of lines and conics (the gp value classes' own
// formulas, see ElCLib) is evaluated, and other kinds answer their stored end poles.
#pragma warning disable CS8500

using System.Collections.Generic;
using TELVIBEX.Occt;
using CurveKind = TELVIBEX.Occt.GeomAbs_CurveType;
using ElCurveLib = TELVIBEX.Occt.ElCLib;
using SurfaceKind = TELVIBEX.Occt.GeomAbs_SurfaceType;

internal static unsafe partial class Module1
{
    /// <summary>
    /// What a stand-in curve keeps. 2D curves keep Z = 0 and the frame's main direction +Z (or -Z
    /// for an indirect 2D frame).
    /// </summary>
    internal sealed class CurveData
    {
        public CurveKind Type = CurveKind.OtherCurve;
        public bool Is2d;
        public Ax2 Frame = new Ax2();
        public double Radius1, Radius2;
        public Pnt[] Poles = [];
        public double[] Weights;
        public double[] Knots = [];
        public int[] Mults = [];
        public int Degree;
        public bool Periodic;
        public double First, Last;
        /// <summary>The basis of a trimmed curve (it answers the basis' kind and frame).</summary>
        public CurveData Basis;
        public bool Trimmed;

        public CurveData Clone()
        {
            var c = (CurveData)MemberwiseClone();
            c.Poles = (Pnt[])Poles.Clone();
            c.Weights = (double[])Weights?.Clone();
            c.Knots = (double[])Knots.Clone();
            c.Mults = (int[])Mults.Clone();
            c.Basis = Basis?.Clone();
            return c;
        }

        /// <summary>The kind as the adaptors report it: a trimmed curve reports its basis.</summary>
        public CurveData Kind => Trimmed && Basis != null ? Basis.Kind : this;
    }

    private static readonly Dictionary<nint, CurveData> Curves = new();
    private static readonly Dictionary<nint, (nint Curve, double First, double Last)> EdgeCurves = new();

    /// <summary>
    /// A new native curve object of type T keeping the data.
    /// </summary>
    internal static T* Curve_New<T>(CurveData data) where T : unmanaged
    {
        T* curve = OcctKernel.New<T>();
        lock (Curves) Curves[(nint)curve] = data;
        return curve;
    }

    /// <summary>
    /// The data a curve keeps; an object the stand-in did not make answers an empty curve.
    /// </summary>
    internal static CurveData Curve_Data(void* curve)
    {
        lock (Curves)
        {
            if (curve != null && Curves.TryGetValue((nint)curve, out var data)) return data;
        }
        return new CurveData();
    }

    internal static bool Curve_Known(void* curve)
    {
        lock (Curves) return curve != null && Curves.ContainsKey((nint)curve);
    }

    /// <summary>
    /// A new native curve of the same type keeping a copy of the data.
    /// </summary>
    internal static void* Curve_Copy(void* curve) => Curve_Known(curve) ? Curve_New<global::Geom_Curve>(Curve_Data(curve).Clone()) : null;

    internal static double Curve_FirstParameter(void* curve) => Curve_Data(curve).First;

    internal static double Curve_LastParameter(void* curve) => Curve_Data(curve).Last;

    internal static bool Curve_IsPeriodic(void* curve)
    {
        var d = Curve_Data(curve);
        var k = d.Kind;
        return !d.Trimmed && (k.Periodic || k.Type == CurveKind.Circle || k.Type == CurveKind.Ellipse);
    }

    internal static bool Curve_IsClosed(void* curve)
    {
        var d = Curve_Data(curve);
        if (Curve_IsPeriodic(curve)) return true;
        var k = d.Kind;
        if (k.Type == CurveKind.Circle || k.Type == CurveKind.Ellipse)
            return d.Last - d.First >= 2 * System.Math.PI - 1e-12;
        return k.Poles.Length > 1 && k.Poles[0].Distance(k.Poles[^1]) <= 1e-7;
    }

    /// <summary>
    /// The point at u: lines and conics by their gp formulas; Bezier and B-spline curves (whose
    /// evaluation is kernel work) answer their first pole at the start and their last pole
    /// elsewhere at or past the end, and the origin in between.
    /// </summary>
    internal static Pnt Curve_Value(void* curve, double u) => Curve_Value(Curve_Data(curve), u);

    internal static Pnt Curve_Value(CurveData d, double u)
    {
        var k = d.Kind;
        var f = k.Frame;
        switch (k.Type)
        {
        case CurveKind.Line:
            return f.Location.Translated(f.XDirection.ToVec(u));
        case CurveKind.Circle:
            return ElCurveLib.Value(u, f, k.Radius1, k.Radius1);
        case CurveKind.Ellipse:
            return ElCurveLib.Value(u, f, k.Radius1, k.Radius2);
        default:
            if (k.Poles.Length == 0) return Pnt.Origin;
            if (u <= d.First) return k.Poles[0];
            if (u >= d.Last) return k.Poles[^1];
            return Pnt.Origin;
        }
    }

    /// <summary>
    /// The first derivative at u for lines and conics; zero for the kinds the stand-in does not
    /// evaluate.
    /// </summary>
    internal static Vec Curve_D1(void* curve, double u) => Curve_D1(Curve_Data(curve), u);

    internal static Vec Curve_D1(CurveData d, double u)
    {
        var k = d.Kind;
        var f = k.Frame;
        switch (k.Type)
        {
        case CurveKind.Line:
            return f.XDirection.ToVec();
        case CurveKind.Circle:
        case CurveKind.Ellipse:
            double b = k.Type == CurveKind.Circle ? k.Radius1 : k.Radius2;
            var x = f.XDirection.ToVec(-k.Radius1 * System.Math.Sin(u));
            var y = f.YDirection.ToVec(b * System.Math.Cos(u));
            return new Vec(x.X + y.X, x.Y + y.Y, x.Z + y.Z);
        default:
            return new Vec(0, 0, 0);
        }
    }

    internal static Pnt Curve_StartPoint(void* curve)
    {
        var d = Curve_Data(curve);
        return Curve_Value(d, d.First);
    }

    internal static Pnt Curve_EndPoint(void* curve)
    {
        var d = Curve_Data(curve);
        return Curve_Value(d, d.Last);
    }

    internal static void Curve_SetPole(void* curve, int index, Pnt p, double weight, bool withWeight)
    {
        var d = Curve_Data(curve).Kind;
        if (index < 1 || index > d.Poles.Length) throw new System.IndexOutOfRangeException();
        d.Poles[index - 1] = p;
        if (!withWeight) return;
        if (d.Weights == null)
        {
            d.Weights = new double[d.Poles.Length];
            System.Array.Fill(d.Weights, 1.0);
        }
        d.Weights[index - 1] = weight;
    }

    /// <summary>
    /// Keeps the new range; cutting the poles to it is kernel work the stand-in does not do.
    /// </summary>
    internal static void Curve_Segment(void* curve, double u1, double u2)
    {
        var d = Curve_Data(curve);
        d.First = System.Math.Min(u1, u2);
        d.Last = System.Math.Max(u1, u2);
    }

    // Edges keep the curve they were built on (by address), with its range.

    /// <summary>
    /// Records the curve an edge's TShape was built on, with its parameter range.
    /// </summary>
    internal static void Edge_SetCurve(global::TopoDS_Shape* edge, void* curve, double first, double last)
    {
        byte* tshape = edge == null ? null : (byte*)(nint)(*(int*)edge);
        if (tshape == null) return;
        lock (EdgeCurves) EdgeCurves[(nint)tshape] = ((nint)curve, first, last);
    }

    /// <summary>
    /// The curve an edge was built on, or a line through its vertex points (parameters 0 to the
    /// distance) when none was recorded; null for an edge without either.
    /// </summary>
    internal static void* Edge_Curve(global::TopoDS_Shape* edge, out double first, out double last)
    {
        first = last = 0;
        byte* tshape = edge == null ? null : (byte*)(nint)(*(int*)edge);
        if (tshape == null) return null;
        lock (EdgeCurves)
        {
            if (EdgeCurves.TryGetValue((nint)tshape, out var kept))
            {
                first = kept.First;
                last = kept.Last;
                return (void*)kept.Curve;
            }
        }
        int count = *(int*)(tshape + 36);
        byte* subShapes = (byte*)(nint)(*(int*)(tshape + 40));
        if (count < 2 || subShapes == null) return null;
        byte* v1 = (byte*)(nint)(*(int*)subShapes);
        byte* v2 = (byte*)(nint)(*(int*)(subShapes + 12 * (count - 1)));
        if (v1 == null || v2 == null) return null;
        var p1 = *(Pnt*)(v1 + 56);
        var p2 = *(Pnt*)(v2 + 56);
        double length = p1.Distance(p2);
        if (length <= 0) return null;
        var line = Curve_New<global::Geom_Line>(Line(p1, new Dir(new Vec(p1, p2)), false));
        last = length;
        lock (EdgeCurves) EdgeCurves[(nint)tshape] = ((nint)line, 0, length);
        return line;
    }

    internal static CurveData Line(Pnt p, Dir d, bool is2d)
    {
        var normal = System.Math.Abs(d.Z) < 0.9 ? Dir.DZ : Dir.DX;
        var n = new Dir(d.Coord.Crossed(normal.Coord).Crossed(d.Coord));
        return new CurveData
        {
            Type = CurveKind.Line, Is2d = is2d, Frame = new Ax2(p, is2d ? Dir.DZ : n, d),
            First = double.NegativeInfinity, Last = double.PositiveInfinity,
        };
    }

    // Curve adaptors (stand-in blocks): +0 the adapted curve (32-bit pointer), +8 first, +16 last,
    // +24 1 for a composite curve, +28 1 when the curve runs reversed inside a composite, +32 the
    // composite's curve count, +36 its curves (32-bit pointer to 32-bit pointers of adaptors). A
    // composite's parameter starts at 0 and runs through its curves' ranges in turn.

    internal static void* Adaptor_Ctor(void* curve, double first, double last)
    {
        byte* adaptor = (byte*)OcctKernel.Allocate(64);
        Adaptor_Load(adaptor, curve, first, last);
        return adaptor;
    }

    internal static void Adaptor_Load(void* adaptor, void* curve, double first, double last)
    {
        byte* a = (byte*)adaptor;
        *(int*)a = (int)(nint)curve;
        *(double*)(a + 8) = first;
        *(double*)(a + 16) = last;
    }

    /// <summary>
    /// Adapts the edge's curve over the edge's range.
    /// </summary>
    internal static void Adaptor_LoadEdge(void* adaptor, global::TopoDS_Shape* edge)
    {
        void* curve = Edge_Curve(edge, out double first, out double last);
        Adaptor_Load(adaptor, curve, first, last);
    }

    /// <summary>
    /// Adapts the wire's edges, in the wire's order, as one curve.
    /// </summary>
    internal static void Adaptor_LoadWire(void* adaptor, global::TopoDS_Shape* wire)
    {
        byte* a = (byte*)adaptor;
        byte* tshape = wire == null ? null : (byte*)(nint)(*(int*)wire);
        int count = tshape == null ? 0 : *(int*)(tshape + 36);
        byte* edges = tshape == null ? null : (byte*)(nint)(*(int*)(tshape + 40));
        int* items = (int*)OcctKernel.Allocate((nuint)(4 * System.Math.Max(count, 1)));
        double total = 0;
        for (int i = 0; i < count; i++)
        {
            var edge = (global::TopoDS_Shape*)(edges + 12 * i);
            byte* item = (byte*)Adaptor_Ctor(null, 0, 0);
            Adaptor_LoadEdge(item, edge);
            *(int*)(item + 28) = *(int*)((byte*)edge + 8) == 1 ? 1 : 0;
            items[i] = (int)(nint)item;
            total += Adaptor_Last(item) - Adaptor_First(item);
        }
        *(int*)(a + 24) = 1;
        *(int*)(a + 32) = count;
        *(int*)(a + 36) = (int)(nint)items;
        *(double*)(a + 8) = 0;
        *(double*)(a + 16) = total;
    }

    internal static double Adaptor_First(void* adaptor) => *(double*)((byte*)adaptor + 8);

    internal static double Adaptor_Last(void* adaptor) => *(double*)((byte*)adaptor + 16);

    private static bool Adaptor_IsComposite(void* adaptor) => *(int*)((byte*)adaptor + 24) != 0;

    /// <summary>
    /// The simple adaptor holding parameter u, and u on its curve.
    /// </summary>
    private static void* Adaptor_Locate(void* adaptor, double u, out double local)
    {
        local = u;
        if (!Adaptor_IsComposite(adaptor)) return adaptor;
        byte* a = (byte*)adaptor;
        int count = *(int*)(a + 32);
        int* items = (int*)(nint)(*(int*)(a + 36));
        double start = 0;
        for (int i = 0; i < count; i++)
        {
            byte* item = (byte*)(nint)items[i];
            double f = Adaptor_First(item), l = Adaptor_Last(item);
            if (u <= start + (l - f) || i == count - 1)
            {
                local = *(int*)(item + 28) != 0 ? l - (u - start) : f + (u - start);
                return item;
            }
            start += l - f;
        }
        return null;
    }

    /// <summary>
    /// The adapted curve's data: a composite of one curve answers that curve, other composites
    /// an empty curve.
    /// </summary>
    internal static CurveData Adaptor_Data(void* adaptor)
    {
        if (Adaptor_IsComposite(adaptor))
        {
            byte* a = (byte*)adaptor;
            if (*(int*)(a + 32) != 1) return new CurveData();
            adaptor = (void*)(nint)(*(int*)(nint)(*(int*)(a + 36)));
        }
        return Curve_Data((void*)(nint)(*(int*)adaptor)).Kind;
    }

    internal static void* Adaptor_Curve(void* adaptor)
    {
        if (Adaptor_IsComposite(adaptor))
        {
            byte* a = (byte*)adaptor;
            if (*(int*)(a + 32) != 1) return null;
            adaptor = (void*)(nint)(*(int*)(nint)(*(int*)(a + 36)));
        }
        return (void*)(nint)(*(int*)adaptor);
    }

    internal static CurveKind Adaptor_Type(void* adaptor) => Adaptor_Data(adaptor).Type;

    internal static Pnt Adaptor_Value(void* adaptor, double u)
    {
        void* item = Adaptor_Locate(adaptor, u, out double local);
        return item == null ? Pnt.Origin : Curve_Value(Adaptor_Range(item), local);
    }

    internal static Vec Adaptor_D1(void* adaptor, double u)
    {
        void* item = Adaptor_Locate(adaptor, u, out double local);
        if (item == null) return new Vec(0, 0, 0);
        var v = Curve_D1(Adaptor_Range(item), local);
        return *(int*)((byte*)item + 28) != 0 ? v.Reversed() : v;
    }

    /// <summary>
    /// The simple adaptor's curve limited to the adaptor's range.
    /// </summary>
    private static CurveData Adaptor_Range(void* item)
    {
        var kept = Curve_Data((void*)(nint)(*(int*)item));
        return new CurveData { Type = kept.Kind.Type, Trimmed = true, Basis = kept.Kind, First = Adaptor_First(item), Last = Adaptor_Last(item) };
    }

    internal static bool Adaptor_IsClosed(void* adaptor)
    {
        double f = Adaptor_First(adaptor), l = Adaptor_Last(adaptor);
        if (l <= f) return false;
        return Adaptor_Value(adaptor, f).Distance(Adaptor_Value(adaptor, l)) <= 1e-7 && Adaptor_Data(adaptor).Type != CurveKind.OtherCurve
            || Adaptor_IsComposite(adaptor) && Adaptor_EndsMeet(adaptor);
    }

    /// <summary>
    /// A composite is closed when its first curve's start vertex point is its last curve's end.
    /// </summary>
    private static bool Adaptor_EndsMeet(void* adaptor)
    {
        byte* a = (byte*)adaptor;
        int count = *(int*)(a + 32);
        if (count == 0) return false;
        int* items = (int*)(nint)(*(int*)(a + 36));
        byte* first = (byte*)(nint)items[0];
        byte* last = (byte*)(nint)items[count - 1];
        var start = Adaptor_Value(first, *(int*)(first + 28) != 0 ? Adaptor_Last(first) : Adaptor_First(first));
        var end = Adaptor_Value(last, *(int*)(last + 28) != 0 ? Adaptor_First(last) : Adaptor_Last(last));
        return start.Distance(end) <= 1e-7;
    }

    internal static bool Adaptor_IsPeriodic(void* adaptor)
    {
        if (Adaptor_IsComposite(adaptor)) return false;
        var d = Adaptor_Data(adaptor);
        return (d.Periodic || d.Type == CurveKind.Circle || d.Type == CurveKind.Ellipse) && !Curve_Data(Adaptor_Curve(adaptor)).Trimmed;
    }

    /// <summary>
    /// A new native curve of the adapted kind keeping a copy of its data, limited to the range.
    /// </summary>
    internal static void* Adaptor_CopyCurve(void* adaptor)
    {
        var d = Adaptor_Data(adaptor).Clone();
        if (d.Type == CurveKind.BezierCurve || d.Type == CurveKind.BSplineCurve)
        {
            d.First = Adaptor_First(adaptor);
            d.Last = Adaptor_Last(adaptor);
        }
        return Curve_New<global::Geom_Curve>(d);
    }

    internal static void aknk(global::BRepAdaptor_CompCurve* p0, global::TopoDS_Wire* p1, bool p2) => Adaptor_LoadWire(p0, (global::TopoDS_Shape*)p1);
    internal static void aknk(global::BRepAdaptor_CompCurve* p0, global::TopoDS_Wire* p1, bool p2, double p3, double p4, double p5)
    {
        Adaptor_LoadWire(p0, (global::TopoDS_Shape*)p1);
        *(double*)((byte*)p0 + 8) = p3;
        *(double*)((byte*)p0 + 16) = p4;
    }

    // Projections keep +0 the number of results, +8 the parameter, +16 the distance, +24 the point
    // (x, y, z). Finding the nearest point of a curve is kernel work: only lines and circles (plain
    // math) get an answer, other curves none.

    internal static void* Project_Ctor(Pnt p, void* curve)
    {
        return Project_Ctor(p, Curve_Data(curve));
    }

    internal static void* Project_Ctor(Pnt p, CurveData d)
    {
        byte* proj = (byte*)OcctKernel.Allocate(64);
        var k = d.Kind;
        double u;
        switch (k.Type)
        {
        case CurveKind.Line:
            u = new Vec(k.Frame.Location, p).Dot(k.Frame.XDirection.ToVec());
            break;
        case CurveKind.Circle:
        case CurveKind.Ellipse:
            var v = new Vec(k.Frame.Location, p);
            u = System.Math.Atan2(v.Dot(k.Frame.YDirection.ToVec()) * k.Radius1, v.Dot(k.Frame.XDirection.ToVec()) * (k.Type == CurveKind.Circle ? k.Radius1 : k.Radius2));
            if (u < 0) u += 2 * System.Math.PI;
            if (u < d.First) u += 2 * System.Math.PI;
            break;
        default:
            return proj;
        }
        if (u < d.First - 1e-9 || u > d.Last + 1e-9) return proj;
        var on = Curve_Value(d, u);
        *(int*)proj = 1;
        *(double*)(proj + 8) = u;
        *(double*)(proj + 16) = on.Distance(p);
        *(Pnt*)(proj + 24) = on;
        return proj;
    }

    // gp conics: see Api/Conics.Api.cs for the layout.

    internal static void* gp_Conic_Ctor(Ax2* frame, double major, double minor)
    {
        double* conic = (double*)OcctKernel.Allocate(112);
        *(Ax2*)conic = *frame;
        conic[12] = major;
        conic[13] = minor;
        return conic;
    }

    internal static void* gp_Conic2d_Ctor(Ax2d xAxis, bool sense, double major, double minor)
    {
        double* conic = (double*)OcctKernel.Allocate(64);
        var x = xAxis.Direction;
        *(Pnt2d*)conic = xAxis.Location;
        *(Dir2d*)(conic + 2) = sense ? new Dir2d(-x.Y, x.X) : new Dir2d(x.Y, -x.X);
        *(Dir2d*)(conic + 4) = x;
        conic[6] = major;
        conic[7] = minor;
        return conic;
    }

    /// <summary>
    /// gce_MakeCirc2d: +0 status, +8 the circle (gp_Circ2d layout). The circle through the three
    /// points runs from P1 towards P2 and P3.
    /// </summary>
    internal static void* gce_MakeCirc2d_Ctor(Pnt2d p1, Pnt2d p2, Pnt2d p3)
    {
        byte* maker = (byte*)OcctKernel.Allocate(64);
        const double confusion = 1e-7;
        if (p1.Distance(p2) <= confusion || p2.Distance(p3) <= confusion || p1.Distance(p3) <= confusion)
        {
            *(int*)maker = (int)global::TELVIBEX.Occt.gce_ErrorType.ConfusedPoints;
            return maker;
        }
        double bx = p2.X - p1.X, by = p2.Y - p1.Y, cx = p3.X - p1.X, cy = p3.Y - p1.Y;
        double cross = bx * cy - by * cx;
        if (System.Math.Abs(cross) <= confusion * System.Math.Max(System.Math.Sqrt(bx * bx + by * by), System.Math.Sqrt(cx * cx + cy * cy)))
        {
            *(int*)maker = (int)global::TELVIBEX.Occt.gce_ErrorType.ColinearPoints;
            return maker;
        }
        double b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
        var center = new Pnt2d(p1.X + (cy * b2 - by * c2) / (2 * cross), p1.Y + (bx * c2 - cx * b2) / (2 * cross));
        double radius = center.Distance(p1);
        var circle = (double*)gp_Conic2d_Ctor(new Ax2d(center, new Dir2d(p1.X - center.X, p1.Y - center.Y)), cross > 0, radius, radius);
        System.Buffer.MemoryCopy(circle, maker + 8, 56, 56);
        OcctKernel.Free(circle);
        return maker;
    }

    // Curve construction: the data each kind keeps.

    internal static CurveData Conic(CurveKind type, Ax2 frame, double major, double minor, bool is2d) => new CurveData
    {
        Type = type, Is2d = is2d, Frame = frame, Radius1 = major, Radius2 = minor, First = 0, Last = 2 * System.Math.PI,
    };

    /// <summary>
    /// A 2D conic on the plane z = 0: an indirect frame (Y turned clockwise from X) keeps its main
    /// direction as -Z.
    /// </summary>
    internal static CurveData Conic2d(CurveKind type, Pnt2d location, Dir2d x, Dir2d y, double major, double minor)
    {
        bool direct = x.X * y.Y - x.Y * y.X > 0;
        var frame = new Ax2(new Pnt(location.X, location.Y, 0), direct ? Dir.DZ : new Dir(0, 0, -1), new Dir(x.X, x.Y, 0));
        return Conic(type, frame, major, minor, true);
    }

    /// <summary>
    /// The part of a curve between u1 and u2 (a trimmed curve's basis is its own basis).
    /// </summary>
    internal static CurveData Trim(void* curve, double u1, double u2)
    {
        var basis = Curve_Data(curve);
        if (basis.Trimmed && basis.Basis != null) basis = basis.Basis;
        if (u1 > u2 && (basis.Type == CurveKind.Circle || basis.Type == CurveKind.Ellipse || basis.Periodic))
            u2 += 2 * System.Math.PI * System.Math.Ceiling((u1 - u2) / (2 * System.Math.PI));
        return new CurveData
        {
            Type = basis.Type, Is2d = basis.Is2d, Trimmed = true, Basis = basis,
            First = System.Math.Min(u1, u2), Last = System.Math.Max(u1, u2),
        };
    }

    internal static void* Curve_Basis(void* curve)
    {
        var data = Curve_Data(curve);
        return data.Basis == null ? null : Curve_New<global::Geom_Curve>(data.Basis.Clone());
    }

    internal static CurveData Bezier(Pnt[] poles, double[] weights, bool is2d) => new CurveData
    {
        Type = CurveKind.BezierCurve, Is2d = is2d, Poles = poles, Weights = Rational(weights),
        Degree = poles.Length - 1, Knots = [0, 1], Mults = [poles.Length, poles.Length], First = 0, Last = 1,
    };

    internal static CurveData BSpline(Pnt[] poles, double[] weights, double[] knots, int[] mults, int degree, bool periodic, bool is2d) => new CurveData
    {
        Type = CurveKind.BSplineCurve, Is2d = is2d, Poles = poles, Weights = Rational(weights), Knots = knots, Mults = mults,
        Degree = degree, Periodic = periodic, First = knots.Length > 0 ? knots[0] : 0, Last = knots.Length > 0 ? knots[^1] : 0,
    };

    /// <summary>
    /// Weights that are all equal make a non-rational curve, which keeps none.
    /// </summary>
    private static double[] Rational(double[] weights)
    {
        if (weights == null || weights.Length == 0) return null;
        foreach (double w in weights)
            if (System.Math.Abs(w - weights[0]) > 1e-15) return weights;
        return null;
    }

    // NCollection_Array1 contents (layout in Module1.Kernel.ShapesAndDisplay.cs: +4 lower, +8 length, +12 data).

    private static T[] Array1<T>(void* array) where T : unmanaged
    {
        if (array == null) return [];
        int length = *(int*)((byte*)array + 8);
        T* data = *(T**)((byte*)array + 12);
        var result = new T[length];
        for (int i = 0; i < length; i++) result[i] = data[i];
        return result;
    }

    internal static Pnt[] Poles3d(void* array) => Array1<Pnt>(array);

    internal static Pnt[] Poles2d(void* array) => System.Array.ConvertAll(Array1<Pnt2d>(array), p => new Pnt(p.X, p.Y, 0));

    internal static double[] Reals(void* array) => Array1<double>(array);

    internal static int[] Integers(void* array) => Array1<int>(array);

    internal static Pnt Curve_Pole(void* curve, int index)
    {
        var d = Curve_Data(curve).Kind;
        if (index < 1 || index > d.Poles.Length) throw new System.IndexOutOfRangeException("Standard_OutOfRange: pole index");
        return d.Poles[index - 1];
    }

    /// <summary>
    /// Moving a point of the curve is kernel work; at the first or last parameter of a clamped
    /// curve the point is the end pole, which the stand-in moves (when it is among the poles
    /// allowed to move).
    /// </summary>
    internal static void Curve_MovePoint(void* curve, double u, Pnt p, int index1, int index2, out int first, out int last)
    {
        first = last = 0;
        var d = Curve_Data(curve);
        var k = d.Kind;
        if (k.Periodic || k.Poles.Length == 0) return;
        int pole = u <= d.First ? 1 : u >= d.Last ? k.Poles.Length : 0;
        if (pole == 0 || pole < index1 || pole > index2) return;
        k.Poles[pole - 1] = p;
        first = last = pole;
    }

    // The wrappers' own B-spline and Bezier accessors (3D, then 2D).

    internal static int anek() => 25;
    internal static int anot() => 25;
    internal static double anem(global::Geom_BSplineCurve* p0, int p1) => Weight(p0, p1);
    internal static double anov(global::Geom2d_BSplineCurve* p0, int p1) => Weight(p0, p1);
    internal static double Geom_BezierCurve_Weight_(global::Geom_BezierCurve* p0, int p1) => Weight(p0, p1);
    internal static int anep(global::Geom_BSplineCurve* p0) => Curve_Data(p0).Kind.Poles.Length;
    internal static int anoy(global::Geom2d_BSplineCurve* p0) => Curve_Data(p0).Kind.Poles.Length;
    internal static int Geom_BezierCurve_NbPoles_(global::Geom_BezierCurve* p0) => Curve_Data(p0).Kind.Poles.Length;
    internal static int aneq(global::Geom_BSplineCurve* p0) => Curve_Data(p0).Kind.Knots.Length;
    internal static int anoz(global::Geom2d_BSplineCurve* p0) => Curve_Data(p0).Kind.Knots.Length;
    internal static int anes(global::Geom_BSplineCurve* p0, int p1) => Curve_Data(p0).Kind.Mults[KnotIndex(p0, p1)];
    internal static int anpb(global::Geom2d_BSplineCurve* p0, int p1) => Curve_Data(p0).Kind.Mults[KnotIndex(p0, p1)];
    internal static double aney(global::Geom_BSplineCurve* p0, int p1) => Curve_Data(p0).Kind.Knots[KnotIndex(p0, p1)];
    internal static double anph(global::Geom2d_BSplineCurve* p0, int p1) => Curve_Data(p0).Kind.Knots[KnotIndex(p0, p1)];
    internal static int anfg(global::Geom_BSplineCurve* p0) => Curve_Data(p0).Kind.Degree;
    internal static int anpp(global::Geom2d_BSplineCurve* p0) => Curve_Data(p0).Kind.Degree;
    internal static int Geom_BezierCurve_Degree_(global::Geom_BezierCurve* p0) => Curve_Data(p0).Kind.Degree;
    internal static bool anfh(global::Geom_BSplineCurve* p0) => Curve_Data(p0).Kind.Weights != null;
    internal static bool anpq(global::Geom2d_BSplineCurve* p0) => Curve_Data(p0).Kind.Weights != null;
    internal static bool Geom_BezierCurve_IsRational_(global::Geom_BezierCurve* p0) => Curve_Data(p0).Kind.Weights != null;
    internal static int anqo() => 25;
    internal static double anqp(global::Geom2d_BezierCurve* p0, int p1) => Weight(p0, p1);
    internal static int anqr(global::Geom2d_BezierCurve* p0) => Curve_Data(p0).Kind.Poles.Length;
    internal static int anqs(global::Geom2d_BezierCurve* p0) => Curve_Data(p0).Kind.Degree;
    internal static bool anqt(global::Geom2d_BezierCurve* p0) => Curve_Data(p0).Kind.Weights != null;
    internal static void anqw(global::Geom2d_BezierCurve* p0, double p1, double p2) => Curve_Segment(p0, p1, p2);
    internal static void anft(global::Geom_BSplineCurve* p0, double p1, double p2, double p3) => Curve_Segment(p0, p1, p2);
    internal static void anqc(global::Geom2d_BSplineCurve* p0, double p1, double p2, double p3) => Curve_Segment(p0, p1, p2);
    internal static void Geom_BezierCurve_Segment_(global::Geom_BezierCurve* p0, double p1, double p2) => Curve_Segment(p0, p1, p2);

    private static double Weight(void* curve, int index)
    {
        var d = Curve_Data(curve).Kind;
        if (index < 1 || index > d.Poles.Length) throw new System.IndexOutOfRangeException("Standard_OutOfRange: weight index");
        return d.Weights == null ? 1.0 : d.Weights[index - 1];
    }

    private static int KnotIndex(void* curve, int index)
    {
        var d = Curve_Data(curve).Kind;
        if (index < 1 || index > d.Knots.Length) throw new System.IndexOutOfRangeException("Standard_OutOfRange: knot index");
        return index - 1;
    }

    internal static double anvt(global::GeomAPI_ProjectPointOnCurve* p0) => ProjectLower(p0, 16);
    internal static double anvu(global::GeomAPI_ProjectPointOnCurve* p0) => ProjectLower(p0, 8);
    internal static double anvw(global::GeomAPI_ProjectPointOnCurve* p0, int p1) => ProjectResult(p0, p1, 16);
    internal static double anvx(global::GeomAPI_ProjectPointOnCurve* p0, int p1) => ProjectResult(p0, p1, 8);
    internal static int anvz(global::GeomAPI_ProjectPointOnCurve* p0) => *(int*)p0;
    internal static double ansn(global::Geom2dAPI_ProjectPointOnCurve* p0) => ProjectLower(p0, 16);
    internal static double anso(global::Geom2dAPI_ProjectPointOnCurve* p0) => ProjectLower(p0, 8);
    internal static double ansq(global::Geom2dAPI_ProjectPointOnCurve* p0, int p1) => ProjectResult(p0, p1, 16);
    internal static double ansr(global::Geom2dAPI_ProjectPointOnCurve* p0, int p1) => ProjectResult(p0, p1, 8);
    internal static int anst(global::Geom2dAPI_ProjectPointOnCurve* p0) => *(int*)p0;

    private static double ProjectLower(void* proj, int offset)
    {
        if (*(int*)proj == 0) throw new System.InvalidOperationException("StdFail_NotDone: no projection");
        return *(double*)((byte*)proj + offset);
    }

    private static double ProjectResult(void* proj, int index, int offset)
    {
        if (index < 1 || index > *(int*)proj) throw new System.IndexOutOfRangeException("Standard_OutOfRange: projection index");
        return *(double*)((byte*)proj + offset);
    }

    // Curves moved between a plane and its 2D frame (GeomAPI To3d / To2d): the kept points and
    // directions are carried over, the rest of the data is kept as it is.

    internal static void* Curve_ToPlane(void* curve, Pnt origin, Dir x, Dir y, bool to3d)
    {
        if (!Curve_Known(curve)) return null;
        var d = Curve_Data(curve).Clone();
        Carry(d, origin, x, y, to3d);
        return Curve_New<global::Geom_Curve>(d);
    }

    private static void Carry(CurveData d, Pnt o, Dir x, Dir y, bool to3d)
    {
        if (d.Basis != null) Carry(d.Basis, o, x, y, to3d);
        d.Is2d = !to3d;
        Pnt point(Pnt p) => to3d
            ? new Pnt(o.X + p.X * x.X + p.Y * y.X, o.Y + p.X * x.Y + p.Y * y.Y, o.Z + p.X * x.Z + p.Y * y.Z)
            : new Pnt(new Vec(o, p).Dot(x.ToVec()), new Vec(o, p).Dot(y.ToVec()), 0);
        Dir dir(Dir v) => to3d
            ? new Dir(v.X * x.X + v.Y * y.X, v.X * x.Y + v.Y * y.Y, v.X * x.Z + v.Y * y.Z)
            : new Dir(v.Dot(x), v.Dot(y), 0);
        for (int i = 0; i < d.Poles.Length; i++) d.Poles[i] = point(d.Poles[i]);
        var f = d.Frame;
        var location = point(f.Location);
        var xDir = dir(f.XDirection);
        var normal = x.Crossed(y);
        bool direct = to3d ? f.Direction.Z >= 0 : f.Direction.Dot(normal) >= 0;
        if (d.Type == CurveKind.Line)
        {
            d.Frame = Line(location, xDir, !to3d).Frame;
            return;
        }
        var main = to3d ? (direct ? normal : normal.Reversed()) : (direct ? Dir.DZ : new Dir(0, 0, -1));
        d.Frame = new Ax2(location, main, xDir);
    }

    /// <summary>
    /// Points whose box holds the curve between u1 and u2: a line's ends, the corners of a
    /// conic's frame rectangle, the poles of a Bezier or B-spline curve (their hull holds the
    /// curve).
    /// </summary>
    internal static List<Pnt> Curve_Hull(void* curve, double u1, double u2)
    {
        var d = Curve_Data(curve);
        var k = d.Kind;
        var points = new List<Pnt>();
        switch (k.Type)
        {
        case CurveKind.Line:
            if (double.IsFinite(u1)) points.Add(Curve_Value(d, u1));
            if (double.IsFinite(u2)) points.Add(Curve_Value(d, u2));
            break;
        case CurveKind.Circle:
        case CurveKind.Ellipse:
            double b = k.Type == CurveKind.Circle ? k.Radius1 : k.Radius2;
            foreach (var (sx, sy) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                points.Add(k.Frame.Location.Translated(k.Frame.XDirection.ToVec(sx * k.Radius1)).Translated(k.Frame.YDirection.ToVec(sy * b)));
            break;
        default:
            points.AddRange(k.Poles);
            break;
        }
        return points;
    }

    // Joining curves into one B-spline (Geom2dConvert_CompCurveToBSplineCurve): +0 the B-spline
    // so far (32-bit pointer, 0 while there is none). Curves join where their ends meet; a
    // B-spline, Bezier or line keeps its poles, the join point gets full multiplicity (degree).
    // Curves of other kinds or of another degree do not join: raising the degree is kernel work.

    internal static void* Join_Ctor(void* curve)
    {
        byte* join = (byte*)OcctKernel.Allocate(16);
        var spline = AsBSpline(Curve_Data(curve));
        if (spline != null) *(int*)join = (int)(nint)Curve_New<global::Geom2d_BSplineCurve>(spline);
        return join;
    }

    internal static bool Join_Add(void* join, void* curve, double tolerance, bool after)
    {
        void* kept = (void*)(nint)(*(int*)join);
        var next = AsBSpline(Curve_Data(curve));
        if (kept == null || next == null) return false;
        var chain = Curve_Data(kept);
        var joined = after ? Joined(chain, next, tolerance) : Joined(next, chain, tolerance);
        if (joined == null) return false;
        lock (Curves) Curves[(nint)kept] = joined;
        return true;
    }

    internal static void* Join_Result(void* join)
    {
        void* kept = (void*)(nint)(*(int*)join);
        return kept == null ? null : Curve_New<global::Geom2d_BSplineCurve>(Curve_Data(kept).Clone());
    }

    internal static void anty(global::Geom2dConvert_CompCurveToBSplineCurve* p0) => *(int*)p0 = 0;

    private static CurveData AsBSpline(CurveData d)
    {
        var k = d.Kind;
        switch (k.Type)
        {
        case CurveKind.BSplineCurve:
            var spline = k.Clone();
            spline.Trimmed = false;
            spline.Basis = null;
            return spline.Periodic ? null : spline;
        case CurveKind.BezierCurve:
            return BSpline((Pnt[])k.Poles.Clone(), (double[])k.Weights?.Clone(), [0, 1], [k.Poles.Length, k.Poles.Length], k.Poles.Length - 1, false, k.Is2d);
        case CurveKind.Line:
            if (!double.IsFinite(d.First) || !double.IsFinite(d.Last)) return null;
            return BSpline([Curve_Value(d, d.First), Curve_Value(d, d.Last)], null, [d.First, d.Last], [2, 2], 1, false, k.Is2d);
        default:
            return null;
        }
    }

    private static CurveData Joined(CurveData a, CurveData b, double tolerance)
    {
        if (a.Degree != b.Degree || a.Poles.Length == 0 || b.Poles.Length == 0) return null;
        if (a.Poles[^1].Distance(b.Poles[0]) > tolerance) return null;
        int p = a.Degree;
        var poles = new List<Pnt>(a.Poles);
        poles.AddRange(b.Poles[1..]);
        double[] weights = null;
        if (a.Weights != null || b.Weights != null)
        {
            var wa = a.Weights ?? Ones(a.Poles.Length);
            var wb = b.Weights ?? Ones(b.Poles.Length);
            double scale = wa[^1] / wb[0];
            var w = new List<double>(wa);
            for (int i = 1; i < wb.Length; i++) w.Add(wb[i] * scale);
            weights = w.ToArray();
        }
        double shift = a.Knots[^1] - b.Knots[0];
        var knots = new List<double>(a.Knots);
        var mults = new List<int>(a.Mults);
        mults[^1] = p;
        for (int i = 1; i < b.Knots.Length; i++)
        {
            knots.Add(b.Knots[i] + shift);
            mults.Add(b.Mults[i]);
        }
        return BSpline(poles.ToArray(), weights, knots.ToArray(), mults.ToArray(), p, false, a.Is2d);
    }

    private static double[] Ones(int n)
    {
        var w = new double[n];
        System.Array.Fill(w, 1.0);
        return w;
    }

    // Cutting a B-spline into Bezier arcs (Geom2dConvert_BSplineCurveToBezierCurve): +0 the arc
    // count, +4 the arcs (32-bit pointer to 32-bit pointers). Every inner knot is inserted up to
    // the degree (Boehm's insertion on the weighted poles); each run of degree + 1 poles is then an
    // arc. Only the whole curve is cut: the range given is kept by the kernel, not here.

    internal static void* Arcs_Ctor(void* spline, double u1, double u2)
    {
        byte* arcs = (byte*)OcctKernel.Allocate(16);
        var d = AsBSpline(Curve_Data(spline));
        if (d == null || d.Degree < 1) return arcs;
        int p = d.Degree;
        var flat = new List<double>();
        for (int i = 0; i < d.Knots.Length; i++)
            for (int m = 0; m < d.Mults[i]; m++) flat.Add(d.Knots[i]);
        var w = d.Weights ?? Ones(d.Poles.Length);
        var hw = new List<double[]>();
        for (int i = 0; i < d.Poles.Length; i++)
            hw.Add([d.Poles[i].X * w[i], d.Poles[i].Y * w[i], d.Poles[i].Z * w[i], w[i]]);
        for (int j = 1; j < d.Knots.Length - 1; j++)
        {
            double u = d.Knots[j];
            for (int s = d.Mults[j]; s < p; s++)
            {
                int k = flat.LastIndexOf(u);
                var next = new List<double[]>();
                for (int i = 0; i <= hw.Count; i++)
                {
                    if (i <= k - p) next.Add(hw[i]);
                    else if (i >= k - s + 1) next.Add(hw[i - 1]);
                    else
                    {
                        double alpha = (u - flat[i]) / (flat[i + p] - flat[i]);
                        var a = hw[i];
                        var b = hw[i - 1];
                        next.Add([alpha * a[0] + (1 - alpha) * b[0], alpha * a[1] + (1 - alpha) * b[1], alpha * a[2] + (1 - alpha) * b[2], alpha * a[3] + (1 - alpha) * b[3]]);
                    }
                }
                hw = next;
                flat.Insert(k + 1, u);
            }
        }
        int count = (hw.Count - 1) / p;
        int* items = (int*)OcctKernel.Allocate((nuint)(4 * System.Math.Max(count, 1)));
        bool rational = d.Weights != null;
        for (int a = 0; a < count; a++)
        {
            var poles = new Pnt[p + 1];
            var weights = new double[p + 1];
            for (int i = 0; i <= p; i++)
            {
                var h = hw[a * p + i];
                poles[i] = new Pnt(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
                weights[i] = h[3];
            }
            items[a] = (int)(nint)Curve_New<global::Geom2d_BezierCurve>(Bezier(poles, rational ? weights : null, d.Is2d));
        }
        *(int*)arcs = count;
        *(int*)(arcs + 4) = (int)(nint)items;
        return arcs;
    }

    internal static int anuc(global::Geom2dConvert_BSplineCurveToBezierCurve* p0) => *(int*)p0;

    internal static void* Arcs_Arc(void* arcs, int index)
    {
        if (index < 1 || index > *(int*)arcs) throw new System.IndexOutOfRangeException("Standard_OutOfRange: arc index");
        return (void*)(nint)((int*)(nint)(*(int*)((byte*)arcs + 4)))[index - 1];
    }

    // Elementary surfaces and Cartesian points: see Api/Surfaces.Api.cs for the layout.

    internal static void* Surface_Ctor(Ax3* frame, double r1, double r2, SurfaceKind type)
    {
        byte* surface = (byte*)OcctKernel.Allocate(128);
        *(Ax3*)(surface + 8) = *frame;
        *(double*)(surface + 104) = r1;
        *(double*)(surface + 112) = r2;
        lock (SurfaceKinds) SurfaceKinds[(nint)surface] = type;
        return surface;
    }

    private static readonly Dictionary<nint, SurfaceKind> SurfaceKinds = new();
    private static readonly Dictionary<nint, nint> FaceSurfaces = new();

    /// <summary>
    /// The kind of a surface the stand-in made; others answer OtherSurface.
    /// </summary>
    internal static SurfaceKind Surface_Type(void* surface)
    {
        lock (SurfaceKinds) return surface != null && SurfaceKinds.TryGetValue((nint)surface, out var t) ? t : SurfaceKind.OtherSurface;
    }

    private static Ax3 Surface_Frame(void* surface) => *(Ax3*)((byte*)surface + 8);

    private static double Surface_R1(void* surface) => *(double*)((byte*)surface + 104);

    private static double Surface_R2(void* surface) => *(double*)((byte*)surface + 112);

    /// <summary>
    /// The natural parameter range of an elementary surface.
    /// </summary>
    internal static void Surface_Bounds(void* surface, out double u1, out double u2, out double v1, out double v2)
    {
        u1 = v1 = double.NegativeInfinity;
        u2 = v2 = double.PositiveInfinity;
        switch (Surface_Type(surface))
        {
        case SurfaceKind.Cylinder:
        case SurfaceKind.Cone:
            u1 = 0; u2 = 2 * System.Math.PI;
            break;
        case SurfaceKind.Sphere:
            u1 = 0; u2 = 2 * System.Math.PI; v1 = -System.Math.PI / 2; v2 = System.Math.PI / 2;
            break;
        case SurfaceKind.Torus:
            u1 = v1 = 0; u2 = v2 = 2 * System.Math.PI;
            break;
        }
    }

    internal static bool Surface_IsUPeriodic(void* surface)
    {
        var t = Surface_Type(surface);
        return t == SurfaceKind.Cylinder || t == SurfaceKind.Cone || t == SurfaceKind.Sphere || t == SurfaceKind.Torus;
    }

    internal static bool Surface_IsVPeriodic(void* surface) => Surface_Type(surface) == SurfaceKind.Torus;

    /// <summary>
    /// The point at (u, v) of an elementary surface and its first derivatives, by the gp
    /// formulas (ElSLib's); other surfaces answer the origin.
    /// </summary>
    internal static Pnt Surface_D1(void* surface, double u, double v, out Vec du, out Vec dv)
    {
        du = dv = new Vec(0, 0, 0);
        if (surface == null) return Pnt.Origin;
        var f = Surface_Frame(surface);
        var o = f.Location;
        Vec x = f.XDirection.ToVec(), y = f.YDirection.ToVec(), z = f.Direction.ToVec();
        double r = Surface_R1(surface), a = Surface_R2(surface);
        double cu = System.Math.Cos(u), su = System.Math.Sin(u), cv = System.Math.Cos(v), sv = System.Math.Sin(v);
        var radial = x.Multiplied(cu).Added(y.Multiplied(su));
        var tangent = x.Multiplied(-su).Added(y.Multiplied(cu));
        Vec at;
        switch (Surface_Type(surface))
        {
        case SurfaceKind.Plane:
            du = x; dv = y;
            at = x.Multiplied(u).Added(y.Multiplied(v));
            break;
        case SurfaceKind.Cylinder:
            du = tangent.Multiplied(r); dv = z;
            at = radial.Multiplied(r).Added(z.Multiplied(v));
            break;
        case SurfaceKind.Cone:
            double rho = r + v * System.Math.Sin(a);
            du = tangent.Multiplied(rho); dv = radial.Multiplied(System.Math.Sin(a)).Added(z.Multiplied(System.Math.Cos(a)));
            at = radial.Multiplied(rho).Added(z.Multiplied(v * System.Math.Cos(a)));
            break;
        case SurfaceKind.Sphere:
            du = tangent.Multiplied(r * cv); dv = radial.Multiplied(-r * sv).Added(z.Multiplied(r * cv));
            at = radial.Multiplied(r * cv).Added(z.Multiplied(r * sv));
            break;
        case SurfaceKind.Torus:
            double ring = r + a * cv;
            du = tangent.Multiplied(ring); dv = radial.Multiplied(-a * sv).Added(z.Multiplied(a * cv));
            at = radial.Multiplied(ring).Added(z.Multiplied(a * sv));
            break;
        default:
            return Pnt.Origin;
        }
        return o.Translated(at);
    }

    // Faces keep the surface they were built on (by TShape address, as edges keep curves).

    internal static void Face_SetSurface(global::TopoDS_Shape* face, void* surface)
    {
        byte* tshape = face == null ? null : (byte*)(nint)(*(int*)face);
        if (tshape == null) return;
        lock (FaceSurfaces) FaceSurfaces[(nint)tshape] = (nint)surface;
    }

    /// <summary>
    /// The surface a face was built on; a face without one gets the plane through its vertex
    /// points (normal by Newell's sum, XOY when they span no plane), kept from then on.
    /// </summary>
    internal static void* Face_Surface(global::TopoDS_Shape* face)
    {
        byte* tshape = face == null ? null : (byte*)(nint)(*(int*)face);
        if (tshape == null) return null;
        lock (FaceSurfaces)
        {
            if (FaceSurfaces.TryGetValue((nint)tshape, out var kept)) return (void*)kept;
        }
        var points = new List<Pnt>();
        VertexPoints(tshape, points);
        var frame = Ax3.XOY;
        if (points.Count > 0)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                nx += (p.Y - q.Y) * (p.Z + q.Z);
                ny += (p.Z - q.Z) * (p.X + q.X);
                nz += (p.X - q.X) * (p.Y + q.Y);
            }
            double n = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
            frame = n > 1e-12 ? new Ax3(points[0], new Dir(nx / n, ny / n, nz / n)) : new Ax3(points[0], Dir.DZ, Dir.DX);
        }
        void* plane = Surface_Ctor(&frame, 0, 0, SurfaceKind.Plane);
        lock (FaceSurfaces) FaceSurfaces[(nint)tshape] = (nint)plane;
        return plane;
    }

    /// <summary>
    /// The points of the vertices under the TShape, depth first, each vertex once in a row.
    /// </summary>
    private static void VertexPoints(byte* tshape, List<Pnt> points)
    {
        if (*(int*)(tshape + 32) == (int)TELVIBEX.Occt.TopAbs_ShapeEnum.VERTEX)
        {
            var p = *(Pnt*)(tshape + 56);
            if (points.Count == 0 || points[^1].Distance(p) > 1e-9) points.Add(p);
            return;
        }
        int count = *(int*)(tshape + 36);
        byte* subShapes = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0; i < count && subShapes != null; i++)
        {
            byte* sub = (byte*)(nint)(*(int*)(subShapes + 12 * i));
            if (sub != null) VertexPoints(sub, points);
        }
    }

    // Surface adaptors (stand-in blocks): +0 the surface (32-bit pointer), +8 first U, +16 last U,
    // +24 first V, +32 last V. A restricted face adaptor takes the face's range from its vertex
    // points: on a plane their coordinates in its frame, on a cylinder or cone their heights along
    // the axis (U then runs once round); finding the range of curved faces is kernel work.

    internal static void* SurfaceAdaptor_Ctor() => OcctKernel.Allocate(64);

    internal static void aknc(global::BRepAdaptor_Surface* p0, global::TopoDS_Face* p1, bool p2)
    {
        byte* a = (byte*)p0;
        var face = (global::TopoDS_Shape*)p1;
        void* surface = Face_Surface(face);
        *(int*)a = (int)(nint)surface;
        Surface_Bounds(surface, out double u1, out double u2, out double v1, out double v2);
        var points = new List<Pnt>();
        byte* tshape = face == null ? null : (byte*)(nint)(*(int*)face);
        if (p2 && tshape != null) VertexPoints(tshape, points);
        var type = Surface_Type(surface);
        if (points.Count > 0 && (type == SurfaceKind.Plane || type == SurfaceKind.Cylinder || type == SurfaceKind.Cone))
        {
            var f = Surface_Frame(surface);
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (var p in points)
            {
                var d = new Vec(f.Location, p);
                double pu = d.Dot(f.XDirection.ToVec()), pv = type == SurfaceKind.Plane ? d.Dot(f.YDirection.ToVec()) : d.Dot(f.Direction.ToVec());
                if (type == SurfaceKind.Cone) pv /= System.Math.Cos(Surface_R2(surface));
                minU = System.Math.Min(minU, pu); maxU = System.Math.Max(maxU, pu);
                minV = System.Math.Min(minV, pv); maxV = System.Math.Max(maxV, pv);
            }
            if (type == SurfaceKind.Plane) { u1 = minU; u2 = maxU; }
            v1 = minV; v2 = maxV;
        }
        *(double*)(a + 8) = u1;
        *(double*)(a + 16) = u2;
        *(double*)(a + 24) = v1;
        *(double*)(a + 32) = v2;
    }

    internal static void* SurfaceAdaptor_Surface(void* adaptor) => (void*)(nint)(*(int*)adaptor);

    internal static double SurfaceAdaptor_Bound(void* adaptor, int index) => ((double*)((byte*)adaptor + 8))[index];

    /// <summary>
    /// The parametric step for a 3D length: the length over the radius on the round directions,
    /// the length itself on straight ones.
    /// </summary>
    internal static double SurfaceAdaptor_Resolution(void* adaptor, double length, bool u)
    {
        void* surface = SurfaceAdaptor_Surface(adaptor);
        double r = Surface_R1(surface), a = Surface_R2(surface);
        switch (Surface_Type(surface))
        {
        case SurfaceKind.Cylinder:
        case SurfaceKind.Cone:
            return u && r > 0 ? length / r : length;
        case SurfaceKind.Sphere:
            return r > 0 ? length / r : length;
        case SurfaceKind.Torus:
            double radius = u ? r + a : a;
            return radius > 0 ? length / radius : length;
        default:
            return length;
        }
    }

    internal static double amzz(global::Geom_CylindricalSurface* p0) => *(double*)((byte*)p0 + 104);
    internal static double amwc(global::Geom_SphericalSurface* p0) => *(double*)((byte*)p0 + 104);
    internal static double amve(global::Geom_ToroidalSurface* p0) => *(double*)((byte*)p0 + 104);
    internal static double amvd(global::Geom_ToroidalSurface* p0) => *(double*)((byte*)p0 + 112);
    internal static double anag(global::Geom_ConicalSurface* p0) => *(double*)((byte*)p0 + 104);
    internal static double anaf(global::Geom_ConicalSurface* p0) => *(double*)((byte*)p0 + 112);
    internal static int anbo() => 25;
    internal static void anbi(global::Geom_CartesianPoint* p0, double p1, double p2, double p3) => *(Pnt*)((byte*)p0 + 8) = new Pnt(p1, p2, p3);
    internal static void anbg(global::Geom_CartesianPoint* p0, double p1) => ((double*)((byte*)p0 + 8))[0] = p1;
    internal static void anbf(global::Geom_CartesianPoint* p0, double p1) => ((double*)((byte*)p0 + 8))[1] = p1;
    internal static void anbe(global::Geom_CartesianPoint* p0, double p1) => ((double*)((byte*)p0 + 8))[2] = p1;

    // BRepAdaptor_Curve.Initialize: the edge's curve over its range (on a face, the same: the
    // stand-in keeps no curves on surfaces).
    internal static void BRepAdaptor_Curve_Initialize(global::BRepAdaptor_Curve* p0, global::TopoDS_Edge* p1) => Adaptor_LoadEdge(p0, (global::TopoDS_Shape*)p1);
    internal static void BRepAdaptor_Curve_Initialize(global::BRepAdaptor_Curve* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) => Adaptor_LoadEdge(p0, (global::TopoDS_Shape*)p1);

    /// <summary>
    /// A new gp quadric block (frame, radius, cone semi-angle) of the adapted surface.
    /// </summary>
    internal static void* SurfaceAdaptor_Quadric(void* adaptor, int size)
    {
        void* surface = SurfaceAdaptor_Surface(adaptor);
        byte* quadric = (byte*)OcctKernel.Allocate((nuint)size);
        *(Ax3*)quadric = Surface_Frame(surface);
        if (size > 96) *(double*)(quadric + 96) = Surface_R1(surface);
        if (size > 104) *(double*)(quadric + 104) = Surface_R2(surface);
        return quadric;
    }

    internal static int Adaptor_NbIntervals(void* adaptor) =>
        Adaptor_IsComposite(adaptor) ? System.Math.Max(1, *(int*)((byte*)adaptor + 32)) : 1;

    internal static double[] Adaptor_Intervals(void* adaptor)
    {
        int n = Adaptor_NbIntervals(adaptor);
        var bounds = new double[n + 1];
        bounds[0] = Adaptor_First(adaptor);
        bounds[n] = Adaptor_Last(adaptor);
        if (Adaptor_IsComposite(adaptor) && *(int*)((byte*)adaptor + 32) > 1)
        {
            int* items = (int*)(nint)(*(int*)((byte*)adaptor + 36));
            double at = 0;
            for (int i = 0; i < n; i++)
            {
                void* item = (void*)(nint)items[i];
                at += Adaptor_Last(item) - Adaptor_First(item);
                if (i + 1 < n) bounds[i + 1] = at;
            }
        }
        return bounds;
    }

    /// <summary>
    /// Builds (BRepBuilderAPI_MakeEdge) the edge on the curve between u1 and u2: vertices at the
    /// curve's points there (one shared vertex when they coincide), the curve recorded on the
    /// edge. A range that is empty or infinite, or a curve the stand-in did not make, builds
    /// nothing.
    /// </summary>
    internal static void MakeEdge_FromCurve(void* builder, void* curve, double u1, double u2,
        global::TopoDS_Shape* vertex1 = null, global::TopoDS_Shape* vertex2 = null)
    {
        if (!Curve_Known(curve) || !(u1 < u2) || !double.IsFinite(u1) || !double.IsFinite(u2)) return;
        var p1 = Curve_Value(curve, u1);
        var p2 = Curve_Value(curve, u2);
        var v1 = stackalloc byte[12];
        var v2 = stackalloc byte[12];
        new System.Span<byte>(v1, 12).Clear();
        new System.Span<byte>(v2, 12).Clear();
        if (vertex1 != null && vertex2 != null && TShapeOf(vertex1) != null && TShapeOf(vertex2) != null)
        {
            System.Buffer.MemoryCopy(vertex1, v1, 12, 12);
            System.Buffer.MemoryCopy(vertex2, v2, 12, 12);
        }
        else
        {
            NewVertex((global::TopoDS_Shape*)v1, p1.X, p1.Y, p1.Z);
            if (p1.Distance(p2) <= 1e-7)
                System.Buffer.MemoryCopy(v1, v2, 12, 12);
            else
                NewVertex((global::TopoDS_Shape*)v2, p2.X, p2.Y, p2.Z);
        }
        var edge = stackalloc byte[12];
        new System.Span<byte>(edge, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)edge, TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);
        *(int*)(v1 + 8) = 0;
        *(int*)(v2 + 8) = 1;
        TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)v1);
        TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)v2);
        Edge_SetCurve((global::TopoDS_Shape*)edge, curve, u1, u2);
        MakeShape_Done(builder, (global::TopoDS_Shape*)edge);
    }

    /// <summary>
    /// The parameter of a point on a line or conic (plain math); 0 for other curves.
    /// </summary>
    internal static double Curve_Parameter(void* curve, Pnt p)
    {
        var d = Curve_Data(curve);
        byte* proj = (byte*)Project_Ctor(p, new CurveData { Type = d.Kind.Type, Trimmed = true, Basis = d.Kind, First = double.NegativeInfinity, Last = double.PositiveInfinity });
        double u = *(int*)proj != 0 ? *(double*)(proj + 8) : 0;
        OcctKernel.Free(proj);
        return u;
    }

    /// <summary>
    /// The 3D curve of a 2D curve drawn on a plane the stand-in made; null on other surfaces.
    /// </summary>
    internal static void* Curve_OnSurface(void* curve2d, void* surface)
    {
        if (Surface_Type(surface) != SurfaceKind.Plane) return null;
        var f = Surface_Frame(surface);
        return Curve_ToPlane(curve2d, f.Location, f.XDirection, f.YDirection, true);
    }

    // NCollection_Array2 of points (the wrapper's reads): +20 lower row, +24 row count, +28 lower
    // column, +32 column count; the stand-in keeps +40 the points (pointer), row by row.
    internal static void* PntArray2_Ctor(int rowLower, int rowUpper, int colLower, int colUpper)
    {
        byte* array = (byte*)OcctKernel.Allocate(48);
        int rows = System.Math.Max(0, rowUpper - rowLower + 1), cols = System.Math.Max(0, colUpper - colLower + 1);
        *(int*)(array + 20) = rowLower;
        *(int*)(array + 24) = rows;
        *(int*)(array + 28) = colLower;
        *(int*)(array + 32) = cols;
        *(void**)(array + 40) = OcctKernel.Allocate((nuint)System.Math.Max(1, rows * cols * sizeof(Pnt)));
        return array;
    }

    internal static Pnt* PntArray2_Element(void* array, int row, int col)
    {
        byte* a = (byte*)array;
        int r = row - *(int*)(a + 20), c = col - *(int*)(a + 28);
        if (r < 0 || r >= *(int*)(a + 24) || c < 0 || c >= *(int*)(a + 32))
            throw new System.IndexOutOfRangeException("Standard_OutOfRange: NCollection_Array2 index");
        return *(Pnt**)(a + 40) + r * *(int*)(a + 32) + c;
    }

    // B-spline surfaces keep their poles (row U, column V) and degrees by address; evaluating or
    // cutting them is kernel work the stand-in does not do.
    private static readonly Dictionary<nint, (Pnt[,] Poles, int UDegree, int VDegree)> PoleSurfaces = new();

    internal static void* BSplineSurface_Ctor(void* poles, int uDegree, int vDegree)
    {
        byte* a = (byte*)poles;
        int rows = *(int*)(a + 24), cols = *(int*)(a + 32);
        var kept = new Pnt[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                kept[r, c] = (*(Pnt**)(a + 40))[r * cols + c];
        var frame = Ax3.XOY;
        void* surface = Surface_Ctor(&frame, 0, 0, SurfaceKind.BSplineSurface);
        lock (PoleSurfaces) PoleSurfaces[(nint)surface] = (kept, uDegree, vDegree);
        return surface;
    }

    private static (Pnt[,] Poles, int UDegree, int VDegree) PoleSurface(void* surface)
    {
        lock (PoleSurfaces) return PoleSurfaces.TryGetValue((nint)surface, out var kept) ? kept : (new Pnt[0, 0], 0, 0);
    }

    internal static Pnt Surface_Pole(void* surface, int u, int v)
    {
        var poles = PoleSurface(surface).Poles;
        if (u < 1 || v < 1 || u > poles.GetLength(0) || v > poles.GetLength(1))
            throw new System.IndexOutOfRangeException("Standard_OutOfRange: pole index");
        return poles[u - 1, v - 1];
    }

    internal static int ancr(global::Geom_BSplineSurface* p0) => PoleSurface(p0).Poles.GetLength(0);
    internal static int ancp(global::Geom_BSplineSurface* p0) => PoleSurface(p0).Poles.GetLength(1);
    internal static int ancm(global::Geom_BSplineSurface* p0) => PoleSurface(p0).UDegree;
    internal static int ancf(global::Geom_BSplineSurface* p0) => PoleSurface(p0).VDegree;

    /// <summary>
    /// The 2D curve of a 3D curve in the frame of a plane the stand-in made; null otherwise.
    /// </summary>
    internal static void* Curve_InPlane(void* curve, void* surface)
    {
        if (curve == null || Surface_Type(surface) != SurfaceKind.Plane) return null;
        var f = Surface_Frame(surface);
        return Curve_ToPlane(curve, f.Location, f.XDirection, f.YDirection, false);
    }

    // Point-on-surface projections: +0 the number of results, +8 u, +16 v, +24 the distance. The
    // parameters of a point on an elementary surface are the inverse of its gp formulas (ElSLib's):
    // the point is projected on the plane, on the cylinder's or sphere's radial direction, on the
    // cone's generator; tori and other surfaces are kernel work and give no result.

    internal static void* SurfaceProject_Ctor(Pnt p, void* surface, double u1, double u2, double v1, double v2)
    {
        byte* proj = (byte*)OcctKernel.Allocate(32);
        if (surface == null) return proj;
        var f = Surface_Frame(surface);
        var d = new Vec(f.Location, p);
        double x = d.Dot(f.XDirection.ToVec()), y = d.Dot(f.YDirection.ToVec()), z = d.Dot(f.Direction.ToVec());
        double angle = System.Math.Atan2(y, x);
        if (angle < 0) angle += 2 * System.Math.PI;
        double u, v;
        switch (Surface_Type(surface))
        {
        case SurfaceKind.Plane:
            u = x; v = y;
            break;
        case SurfaceKind.Cylinder:
            u = angle; v = z;
            break;
        case SurfaceKind.Sphere:
            u = angle; v = System.Math.Atan2(z, System.Math.Sqrt(x * x + y * y));
            break;
        case SurfaceKind.Cone:
            double a = Surface_R2(surface), r = Surface_R1(surface);
            u = angle;
            v = (System.Math.Sqrt(x * x + y * y) - r) * System.Math.Sin(a) + z * System.Math.Cos(a);
            break;
        default:
            return proj;
        }
        if (u < u1 && Surface_IsUPeriodic(surface)) u += 2 * System.Math.PI;
        if (u < u1 || u > u2 || v < v1 || v > v2) return proj;
        var on = Surface_D1(surface, u, v, out _, out _);
        *(int*)proj = 1;
        *(double*)(proj + 8) = u;
        *(double*)(proj + 16) = v;
        *(double*)(proj + 24) = on.Distance(p);
        return proj;
    }

    internal static void SurfaceProject_Parameters(void* proj, out double u, out double v)
    {
        if (*(int*)proj == 0) throw new System.InvalidOperationException("StdFail_NotDone: no projection");
        u = *(double*)((byte*)proj + 8);
        v = *(double*)((byte*)proj + 16);
    }

    internal static bool anvp(global::GeomAPI_ProjectPointOnSurf* p0) => true;
    internal static int anvo(global::GeomAPI_ProjectPointOnSurf* p0) => *(int*)p0;
    internal static double anvl(global::GeomAPI_ProjectPointOnSurf* p0, int p1) => ProjectResult(p0, p1, 24);
    internal static double anvi(global::GeomAPI_ProjectPointOnSurf* p0) => ProjectLower(p0, 24);

    internal static TELVIBEX.Occt.Pln Surface_Plane(void* surface) => new TELVIBEX.Occt.Pln(Surface_Frame(surface));

    /// <summary>
    /// A surface adaptor over the surface's natural range.
    /// </summary>
    internal static void* SurfaceAdaptor_Ctor(void* surface)
    {
        byte* a = (byte*)SurfaceAdaptor_Ctor();
        *(int*)a = (int)(nint)surface;
        Surface_Bounds(surface, out double u1, out double u2, out double v1, out double v2);
        *(double*)(a + 8) = u1;
        *(double*)(a + 16) = u2;
        *(double*)(a + 24) = v1;
        *(double*)(a + 32) = v2;
        return a;
    }
}

// Stand-in for the OpenCascade kernel (continued): entries behind the wrapper API of edge ranges,
// global properties, the face intersector, gp_GTrsf2d, boxes and named colours. Like
// the rest of the stand-in it keeps what is stored into a native object and gives it back. The
// little it measures is plain math on what it keeps: edge lengths along lines and conics (their gp
// formulas, sampled), areas of planar faces from their vertex polygons, a line's hit on a planar
// face. Curved faces, free-form curves and everything else are kernel work it does not do.
#pragma warning disable CS8500

using System;
using System.Collections.Generic;
using TELVIBEX.Occt;
using CurveKind = TELVIBEX.Occt.GeomAbs_CurveType;
using SurfaceKind = TELVIBEX.Occt.GeomAbs_SurfaceType;

internal static unsafe partial class Module1
{
    // BRep_Builder::Range: the edge's curve keeps the new range.

    internal static void qfa(global::BRep_Builder* p0, global::TopoDS_Edge* p1, double p2, double p3, bool p4)
    {
        void* curve = Edge_Curve((global::TopoDS_Shape*)p1, out _, out _);
        if (curve != null) Edge_SetCurve((global::TopoDS_Shape*)p1, curve, p2, p3);
    }

    // Global properties (stand-in blocks): +0 mass, +8/+16/+24 the mass-weighted sums of the
    // centres (the centre of mass is their quotient by the mass).

    internal static global::GProp_GProps* GProp_GProps_New() => (global::GProp_GProps*)OcctKernel.Allocate(64);

    internal static double ffihost_Occt_GProp_GProps_Mass(global::GProp_GProps* p0) => p0 == null ? 0 : *(double*)p0;

    internal static void ffihost_Occt_GProp_GProps_Add(global::GProp_GProps* p0, global::GProp_GProps* p1, double p2)
    {
        double* a = (double*)p0, b = (double*)p1;
        for (int i = 0; i < 4; i++) a[i] += b[i] * p2;
    }

    internal static Pnt GProp_GProps_CentreOfMass(global::GProp_GProps* props)
    {
        double* a = (double*)props;
        return a[0] == 0 ? new Pnt() : new Pnt(a[1] / a[0], a[2] / a[0], a[3] / a[0]);
    }

    private static void GProps_Add(global::GProp_GProps* props, double mass, Pnt centre)
    {
        double* a = (double*)props;
        a[0] += mass;
        a[1] += mass * centre.X;
        a[2] += mass * centre.Y;
        a[3] += mass * centre.Z;
    }

    /// <summary>
    /// Lengths of the shape's edges: lines and conics sampled along their curve, other edges by
    /// the chord between their end vertices. Placed by the shapes' locations.
    /// </summary>
    internal static void ffihost_Occt_BRepGProp_LinearProperties(global::TopoDS_Shape* p0, global::GProp_GProps* p1, bool p2, bool p3)
    {
        var seen = p2 ? new HashSet<nint>() : null;
        WalkPlaced(p0, Identity(), global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE, seen, (edge, m) =>
        {
            var points = EdgePoints(edge);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                Pnt a = Place(m, points[i]), b = Place(m, points[i + 1]);
                double length = a.Distance(b);
                GProps_Add(p1, length, new Pnt((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2));
            }
        });
    }

    /// <summary>
    /// Areas of the shape's planar faces from the polygons of their wires (the outer wire less the
    /// holes); faces on other surfaces add nothing. Returns the error estimate (0 here).
    /// </summary>
    internal static double ffihost_Occt_BRepGProp_SurfaceProperties(global::TopoDS_Shape* p0, global::GProp_GProps* p1, bool p2, bool p3)
    {
        var seen = p2 ? new HashSet<nint>() : null;
        WalkPlaced(p0, Identity(), global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE, seen, (face, m) =>
        {
            if (Surface_Type(Face_Surface(face)) != SurfaceKind.Plane) return;
            var wires = FaceWirePolygons(face);
            int outer = -1;
            double outerArea = 0;
            var areas = new List<(double Area, Pnt Centre)>();
            foreach (var polygon in wires)
            {
                var placed = polygon.ConvertAll(p => Place(m, p));
                var (area, centre) = PolygonArea(placed);
                areas.Add((area, centre));
                if (area > outerArea) { outerArea = area; outer = areas.Count - 1; }
            }
            for (int i = 0; i < areas.Count; i++)
                GProps_Add(p1, i == outer ? areas[i].Area : -areas[i].Area, areas[i].Centre);
        });
        return 0;
    }

    internal static double ffihost_Occt_BRepGProp_SurfaceProperties(global::TopoDS_Shape* p0, global::GProp_GProps* p1, double p2, bool p3) =>
        ffihost_Occt_BRepGProp_SurfaceProperties(p0, p1, p3, false);

    private delegate void PlacedVisitor(global::TopoDS_Shape* shape, double[] placement);

    private static double[] Identity() => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0];

    private static Pnt Place(double[] m, Pnt p) => new Pnt(
        m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
        m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
        m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);

    /// <summary>
    /// Calls visit for each sub-shape of the type under the shape, with the composed placement
    /// (3x4 matrix) of the locations on the way down; with seen, each TShape once.
    /// </summary>
    private static void WalkPlaced(global::TopoDS_Shape* shape, double[] outer, global::TELVIBEX.Occt.TopAbs_ShapeEnum type,
        HashSet<nint> seen, PlacedVisitor visit)
    {
        byte* tshape = TShapeOf(shape);
        if (tshape == null) return;
        var m = outer;
        double* own = stackalloc double[12];
        if (TopLoc_Location_Matrix((global::TopLoc_Location*)((byte*)shape + 4), own))
        {
            m = new double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    m[r * 4 + c] = outer[r * 4] * own[c] + outer[r * 4 + 1] * own[4 + c] + outer[r * 4 + 2] * own[8 + c] + (c == 3 ? outer[r * 4 + 3] : 0);
        }
        if (*(int*)(tshape + 32) == (int)type)
        {
            if (seen == null || seen.Add((nint)tshape)) visit(shape, m);
            return;
        }
        int count = *(int*)(tshape + 36);
        byte* subShapes = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0; i < count && subShapes != null; i++)
            WalkPlaced((global::TopoDS_Shape*)(subShapes + 12 * i), m, type, seen, visit);
    }

    /// <summary>
    /// Points along the edge in its own frame: 64 steps on a line or conic, else its end vertices.
    /// </summary>
    private static List<Pnt> EdgePoints(global::TopoDS_Shape* edge)
    {
        var points = new List<Pnt>();
        void* curve = Edge_Curve(edge, out double first, out double last);
        if (curve != null && !double.IsInfinity(first) && !double.IsInfinity(last))
        {
            var d = Curve_Data(curve);
            if (d.Type == CurveKind.Line || d.Type == CurveKind.Circle || d.Type == CurveKind.Ellipse)
            {
                int steps = d.Type == CurveKind.Line ? 1 : 64;
                for (int i = 0; i <= steps; i++) points.Add(Curve_Value(d, first + (last - first) * i / steps));
                return points;
            }
        }
        VertexPoints(TShapeOf(edge), points);
        return points;
    }

    /// <summary>
    /// The vertex polygon of each wire of the face, in the face's frame.
    /// </summary>
    private static List<List<Pnt>> FaceWirePolygons(global::TopoDS_Shape* face)
    {
        var wires = new List<List<Pnt>>();
        byte* tshape = TShapeOf(face);
        int count = *(int*)(tshape + 36);
        byte* subShapes = (byte*)(nint)(*(int*)(tshape + 40));
        for (int i = 0; i < count && subShapes != null; i++)
        {
            byte* wire = (byte*)(nint)(*(int*)(subShapes + 12 * i));
            if (wire == null) continue;
            var points = WirePoints(wire);
            if (points.Count > 1 && points[0].Distance(points[^1]) <= 1e-9) points.RemoveAt(points.Count - 1);
            if (points.Count > 2) wires.Add(points);
        }
        return wires;
    }

    /// <summary>
    /// The start points of the wire's edges in the order the wire runs (a REVERSED edge starts
    /// at its REVERSED vertex).
    /// </summary>
    private static List<Pnt> WirePoints(byte* wire)
    {
        var points = new List<Pnt>();
        int count = *(int*)(wire + 36);
        byte* edges = (byte*)(nint)(*(int*)(wire + 40));
        for (int i = 0; i < count && edges != null; i++)
        {
            byte* edge = (byte*)(nint)(*(int*)(edges + 12 * i));
            if (edge == null) continue;
            bool reversed = *(int*)(edges + 12 * i + 8) == 1;
            int vertexCount = *(int*)(edge + 36);
            byte* vertices = (byte*)(nint)(*(int*)(edge + 40));
            for (int k = 0; k < vertexCount && vertices != null; k++)
            {
                byte* vertex = (byte*)(nint)(*(int*)(vertices + 12 * k));
                int orientation = *(int*)(vertices + 12 * k + 8);
                if (vertex == null || orientation != (reversed ? 1 : 0)) continue;
                var p = *(Pnt*)(vertex + 56);
                if (points.Count == 0 || points[^1].Distance(p) > 1e-9) points.Add(p);
                break;
            }
        }
        return points;
    }

    /// <summary>
    /// Area and centroid of a planar polygon (fan of triangles from its first point).
    /// </summary>
    private static (double Area, Pnt Centre) PolygonArea(List<Pnt> polygon)
    {
        var normal = new XYZ();
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i].Coord;
            var q = polygon[(i + 1) % polygon.Count].Coord;
            normal = normal + p.Crossed(q);
        }
        double twiceArea = normal.Modulus();
        if (twiceArea <= 1e-15) return (0, polygon[0]);
        var n = normal * (1 / twiceArea);
        double sum = 0, cx = 0, cy = 0, cz = 0;
        var o = polygon[0].Coord;
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            var a = polygon[i].Coord;
            var b = polygon[i + 1].Coord;
            double t = (a - o).Crossed(b - o).Dot(n) / 2;
            sum += t;
            cx += t * (o.X + a.X + b.X) / 3;
            cy += t * (o.Y + a.Y + b.Y) / 3;
            cz += t * (o.Z + a.Z + b.Z) / 3;
        }
        return sum == 0 ? (0, polygon[0]) : (Math.Abs(sum), new Pnt(cx / sum, cy / sum, cz / sum));
    }

    // IntCurvesFace_Intersector (stand-in blocks, offsets as the wrapper reads them): +24 the
    // hits (32-bit pointer to 48-byte records: point, U, V, W), +80 done flag, +84 hit count,
    // +88 the face (32-bit pointer to a native shape), +96 tolerance, +109 parallel flag.

    internal static global::IntCurvesFace_Intersector* IntCurvesFace_Intersector_Ctor(global::TopoDS_Shape* face, double tolerance)
    {
        byte* block = (byte*)OcctKernel.Allocate(128);
        *(int*)(block + 4) = 1;
        *(int*)(block + 88) = (int)(nint)TopoDS_Shape_Copy(face);
        *(double*)(block + 96) = tolerance;
        return (global::IntCurvesFace_Intersector*)block;
    }

    internal static global::TopoDS_Shape* IntCurvesFace_Intersector_Face(global::IntCurvesFace_Intersector* self) =>
        TopoDS_Shape_Copy((global::TopoDS_Shape*)(nint)(*(int*)((byte*)self + 88)));

    internal static global::TELVIBEX.Occt.GeomAbs_SurfaceType apby(global::IntCurvesFace_Intersector* p0) =>
        Surface_Type(Face_Surface(IntCurvesFace_Intersector_Face(p0)));

    internal static nint apbx(global::NativeIntersectionPoints* p0, int p1) => (nint)(*(int*)p0) + 48 * (p1 - 1);

    /// <summary>
    /// The hit of the line (parameter range PInf..PSup) on a planar face: the point where it
    /// crosses the plane, kept when it lies inside the face's outer wire and outside its holes
    /// (even-odd over the wires' polygons, with the tolerance on the border). Faces on other
    /// surfaces are not done.
    /// </summary>
    internal static void apbz(global::IntCurvesFace_Intersector* p0, global::gp_Lin* p1, double p2, double p3)
    {
        byte* block = (byte*)p0;
        *(byte*)(block + 80) = 0;
        *(int*)(block + 84) = 0;
        *(byte*)(block + 109) = 0;
        var face = (global::TopoDS_Shape*)(nint)(*(int*)(block + 88));
        void* surface = Face_Surface(face);
        if (Surface_Type(surface) != SurfaceKind.Plane) return;
        *(byte*)(block + 80) = 1;
        var frame = Surface_Frame(surface);
        double* line = (double*)p1;
        var origin = new Pnt(line[0], line[1], line[2]);
        var direction = new Vec(line[3], line[4], line[5]);
        var normal = frame.Direction.ToVec();
        double along = direction.Dot(normal);
        if (Math.Abs(along) < 1e-12) { *(byte*)(block + 109) = 1; return; }
        double w = new Vec(origin, frame.Location).Dot(normal) / along;
        if (w < p2 || w > p3) return;
        var hit = new Pnt(origin.X + w * direction.X, origin.Y + w * direction.Y, origin.Z + w * direction.Z);
        var x = frame.XDirection.ToVec();
        var y = frame.YDirection.ToVec();
        double u = new Vec(frame.Location, hit).Dot(x), v = new Vec(frame.Location, hit).Dot(y);
        var (inside, onBorder) = PlanarFaceUvState(face, frame, u, v, *(double*)(block + 96));
        if (!inside && !onBorder) return;
        byte* records = (byte*)OcctKernel.Allocate(48);
        *(Pnt*)records = hit;
        *(double*)(records + 24) = u;
        *(double*)(records + 32) = v;
        *(double*)(records + 40) = w;
        *(int*)(block + 24) = (int)(nint)records;
        *(int*)(block + 84) = 1;
    }

    /// <summary>
    /// Where the point (u, v) of a planar face's frame lies: inside the outer wire and outside its
    /// holes (even-odd over the wires' polygons), and whether it is within the tolerance of a wire.
    /// </summary>
    private static (bool Inside, bool OnBorder) PlanarFaceUvState(global::TopoDS_Shape* face, Ax3 frame, double u, double v, double tolerance)
    {
        var x = frame.XDirection.ToVec();
        var y = frame.YDirection.ToVec();
        bool inside = false, onBorder = false;
        foreach (var polygon in FaceWirePolygons(face))
        {
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                double ui = new Vec(frame.Location, polygon[i]).Dot(x), vi = new Vec(frame.Location, polygon[i]).Dot(y);
                double uj = new Vec(frame.Location, polygon[j]).Dot(x), vj = new Vec(frame.Location, polygon[j]).Dot(y);
                if ((vi > v) != (vj > v) && u < (uj - ui) * (v - vi) / (vj - vi) + ui) inside = !inside;
                if (SegmentDistance(u, v, ui, vi, uj, vj) <= tolerance) onBorder = true;
            }
        }
        return (inside, onBorder);
    }

    /// <summary>
    /// The state of the point (u, v) on the intersector's face: ON within its tolerance of a wire,
    /// IN inside the face, OUT outside it. Faces on other surfaces than planes are UNKNOWN.
    /// </summary>
    internal static global::TELVIBEX.Occt.TopAbs_State IntCurvesFace_Intersector_ClassifyUVPoint(global::IntCurvesFace_Intersector* self, double u, double v)
    {
        byte* block = (byte*)self;
        var face = (global::TopoDS_Shape*)(nint)(*(int*)(block + 88));
        void* surface = Face_Surface(face);
        if (Surface_Type(surface) != SurfaceKind.Plane) return global::TELVIBEX.Occt.TopAbs_State.UNKNOWN;
        var (inside, onBorder) = PlanarFaceUvState(face, Surface_Frame(surface), u, v, *(double*)(block + 96));
        return onBorder ? global::TELVIBEX.Occt.TopAbs_State.ON
            : inside ? global::TELVIBEX.Occt.TopAbs_State.INSIDE
            : global::TELVIBEX.Occt.TopAbs_State.OUTSIDE;
    }

    private static double SegmentDistance(double u, double v, double u1, double v1, double u2, double v2)
    {
        double du = u2 - u1, dv = v2 - v1, length2 = du * du + dv * dv;
        double t = length2 == 0 ? 0 : Math.Clamp(((u - u1) * du + (v - v1) * dv) / length2, 0, 1);
        double eu = u1 + t * du - u, ev = v1 + t * dv - v;
        return Math.Sqrt(eu * eu + ev * ev);
    }

    // gp_GTrsf2d (native layout): +0 the 2x2 matrix row by row, +32/+40 the translation, +48 form.

    internal static double aock(global::gp_GTrsf2d* p0, int p1, int p2)
    {
        if (p1 < 1 || p1 > 2 || p2 < 1 || p2 > 3) throw new IndexOutOfRangeException("Standard_OutOfRange: gp_GTrsf2d::Value");
        double* g = (double*)p0;
        return p2 == 3 ? g[4 + p1 - 1] : g[(p1 - 1) * 2 + p2 - 1];
    }

    internal static void aocm(global::gp_GTrsf2d* p0, int p1, int p2, double p3)
    {
        if (p1 < 1 || p1 > 2 || p2 < 1 || p2 > 3) throw new IndexOutOfRangeException("Standard_OutOfRange: gp_GTrsf2d::SetValue");
        double* g = (double*)p0;
        if (p2 == 3) g[4 + p1 - 1] = p3;
        else g[(p1 - 1) * 2 + p2 - 1] = p3;
        *(int*)((byte*)p0 + 48) = 6;
    }

    /// <summary>
    /// A box from the origin to (dx, dy, dz): a solid with one shell of six planar faces, each
    /// bounded by a wire of four edges on the box's corner vertices.
    /// </summary>
    internal static void MakeBox_Build(void* builder, double dx, double dy, double dz)
    {
        if (!(dx > 0) || !(dy > 0) || !(dz > 0)) return;
        var corners = new Pnt[8];
        for (int i = 0; i < 8; i++) corners[i] = new Pnt((i & 1) * dx, ((i >> 1) & 1) * dy, ((i >> 2) & 1) * dz);
        // Corner indices of each face, counter-clockwise seen from outside.
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        byte* solid = stackalloc byte[12];
        byte* shell = stackalloc byte[12];
        new Span<byte>(solid, 12).Clear();
        new Span<byte>(shell, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)solid, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
        TopoDS_TShape_Make((global::TopoDS_Shape*)shell, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHELL);
        var vertices = new byte[8 * 12];
        var boxEdges = new byte[64 * 12];
        fixed (byte* v = vertices)
        {
            for (int i = 0; i < 8; i++) NewVertex((global::TopoDS_Shape*)(v + 12 * i), corners[i].X, corners[i].Y, corners[i].Z);
            foreach (var f in faces)
            {
                byte* face = stackalloc byte[12];
                byte* wire = stackalloc byte[12];
                new Span<byte>(face, 12).Clear();
                new Span<byte>(wire, 12).Clear();
                TopoDS_TShape_Make((global::TopoDS_Shape*)face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);
                TopoDS_TShape_Make((global::TopoDS_Shape*)wire, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
                for (int k = 0; k < 4; k++)
                {
                    // Each edge is made once, from its lower to its higher corner, and shared
                    // (reversed where the face runs the other way).
                    int i0 = f[k], i1 = f[(k + 1) % 4];
                    int key = Math.Min(i0, i1) * 8 + Math.Max(i0, i1);
                    fixed (byte* edges = boxEdges)
                    {
                        byte* edge = edges + 12 * key;
                        if (TShapeOf((global::TopoDS_Shape*)edge) == null)
                        {
                            byte* first = stackalloc byte[12];
                            byte* last = stackalloc byte[12];
                            TopoDS_TShape_Make((global::TopoDS_Shape*)edge, global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);
                            Buffer.MemoryCopy(v + 12 * Math.Min(i0, i1), first, 12, 12);
                            Buffer.MemoryCopy(v + 12 * Math.Max(i0, i1), last, 12, 12);
                            *(int*)(first + 8) = 0;
                            *(int*)(last + 8) = 1;
                            TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)first);
                            TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)last);
                        }
                        byte* used = stackalloc byte[12];
                        Buffer.MemoryCopy(edge, used, 12, 12);
                        *(int*)(used + 8) = i0 < i1 ? 0 : 1;
                        TopoDS_TShape_Add((global::TopoDS_Shape*)wire, (global::TopoDS_Shape*)used);
                    }
                }
                *(int*)(TShapeOf((global::TopoDS_Shape*)wire) + 28) |= 1 << 4;
                TopoDS_TShape_Add((global::TopoDS_Shape*)face, (global::TopoDS_Shape*)wire);
                Pnt a = corners[f[0]], b = corners[f[1]], d = corners[f[3]];
                var frame = new Ax3(a, new Dir(new Vec(a, b).Crossed(new Vec(a, d))), new Dir(new Vec(a, b)));
                Face_SetSurface((global::TopoDS_Shape*)face, Surface_Ctor(&frame, 0, 0, SurfaceKind.Plane));
                TopoDS_TShape_Add((global::TopoDS_Shape*)shell, (global::TopoDS_Shape*)face);
            }
        }
        *(int*)(TShapeOf((global::TopoDS_Shape*)shell) + 28) |= 1 << 4;
        TopoDS_TShape_Add((global::TopoDS_Shape*)solid, (global::TopoDS_Shape*)shell);
        MakeShape_Done(builder, (global::TopoDS_Shape*)solid);
    }

    // Named colours: the stand-in keeps the name a colour was made from (the kernel's table of
    // named RGB values is not reproduced; such a colour's components stay 0).

    private static readonly Dictionary<nint, global::TELVIBEX.Occt.Quantity_NameOfColor> ColorNames = new();

    internal static void Quantity_Color_SetName(global::Quantity_Color* color, global::TELVIBEX.Occt.Quantity_NameOfColor name)
    {
        lock (ColorNames) ColorNames[(nint)color] = name;
    }

    internal static global::TELVIBEX.Occt.Quantity_NameOfColor Quantity_Color_Name(global::Quantity_Color* p0)
    {
        lock (ColorNames) return ColorNames.TryGetValue((nint)p0, out var name) ? name : default;
    }

    // Solids, shell checks, faces on surfaces.

    /// <summary>
    /// Adds a shell to the solid builder's solid (made by the first Add; the builder is done from
    /// then on).
    /// </summary>
    internal static void BRepBuilderAPI_MakeSolid_Add_0(global::TELVIBEX.Occt.BRepBuilderAPI_MakeSolid.BRepBuilderAPI_MakeSolid_* p0, global::TopoDS_Shell* p1)
    {
        byte* builder = (byte*)p0;
        if (*(int*)(builder + 4) == 0)
        {
            TopoDS_TShape_Make((global::TopoDS_Shape*)(builder + 8), global::TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
            *(int*)(builder + 4) = 1;
        }
        TopoDS_TShape_Add((global::TopoDS_Shape*)(builder + 8), (global::TopoDS_Shape*)p1);
    }

    // BRepCheck_Shell (stand-in blocks): +40 the shell (12 bytes).

    internal static global::BRepCheck_Shell* BRepCheck_Shell_Ctor(global::TopoDS_Shape* shell)
    {
        byte* block = (byte*)OcctKernel.Allocate(64);
        *(int*)(block + 4) = 1;
        Buffer.MemoryCopy(shell, block + 40, 12, 12);
        return (global::BRepCheck_Shell*)block;
    }

    /// <summary>
    /// Closure of the shell: every edge is used twice by its faces (the shared edges of a closed
    /// surface), else BRepCheck_NotClosed; an empty shell is BRepCheck_EmptyShell.
    /// </summary>
    internal static global::TELVIBEX.Occt.BRepCheck_Status akts(global::BRepCheck_Shell* p0, bool p1)
    {
        var shell = (global::TopoDS_Shape*)((byte*)p0 + 40);
        var uses = new Dictionary<nint, int>();
        int faces = 0;
        WalkPlaced(shell, Identity(), global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE, null, (face, m) => faces++);
        if (faces == 0) return global::TELVIBEX.Occt.BRepCheck_Status.BRepCheck_EmptyShell;
        WalkPlaced(shell, Identity(), global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE, null, (edge, m) =>
        {
            var key = (nint)TShapeOf(edge);
            uses[key] = uses.TryGetValue(key, out int n) ? n + 1 : 1;
        });
        foreach (var count in uses.Values)
            if (count != 2) return global::TELVIBEX.Occt.BRepCheck_Status.BRepCheck_NotClosed;
        return global::TELVIBEX.Occt.BRepCheck_Status.BRepCheck_NoError;
    }

    // BRepLib_CheckCurveOnSurface: +4 status, +8 maximal distance, +16 its parameter. Measuring
    // the distance needs the curve on the surface, which the stand-in does not keep: Perform
    // reports status 1 (not done).

    internal static void* CheckCurveOnSurface_New() => OcctKernel.Allocate(64);

    internal static void alig(global::BRepLib_CheckCurveOnSurface* p0) => *(int*)((byte*)p0 + 4) = 1;

    /// <summary>
    /// A face on the surface over the parameter rectangle: the surface is kept, and the face is
    /// bounded by one wire through the rectangle's distinct corner points (edges as straight
    /// segments: the stand-in keeps no iso-curves). Infinite ranges leave the builder not done.
    /// </summary>
    internal static void MakeFace_OnSurface(void* builder, void* surface, double u1, double u2, double v1, double v2)
    {
        if (surface == null || !double.IsFinite(u1) || !double.IsFinite(u2) || !double.IsFinite(v1) || !double.IsFinite(v2)) return;
        var corners = new List<Pnt>();
        foreach (var (u, v) in new[] { (u1, v1), (u2, v1), (u2, v2), (u1, v2) })
        {
            var p = Surface_D1(surface, u, v, out _, out _);
            if (!corners.Exists(q => q.Distance(p) <= 1e-9)) corners.Add(p);
        }
        byte* face = stackalloc byte[12];
        new Span<byte>(face, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);
        if (corners.Count > 1)
        {
            byte* wire = stackalloc byte[12];
            new Span<byte>(wire, 12).Clear();
            TopoDS_TShape_Make((global::TopoDS_Shape*)wire, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
            var vertices = new byte[corners.Count * 12];
            fixed (byte* v = vertices)
            {
                for (int i = 0; i < corners.Count; i++) NewVertex((global::TopoDS_Shape*)(v + 12 * i), corners[i].X, corners[i].Y, corners[i].Z);
                int edges = corners.Count == 2 ? 1 : corners.Count;
                for (int i = 0; i < edges; i++)
                {
                    byte* edge = stackalloc byte[12];
                    byte* first = stackalloc byte[12];
                    byte* last = stackalloc byte[12];
                    new Span<byte>(edge, 12).Clear();
                    TopoDS_TShape_Make((global::TopoDS_Shape*)edge, global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);
                    Buffer.MemoryCopy(v + 12 * i, first, 12, 12);
                    Buffer.MemoryCopy(v + 12 * ((i + 1) % corners.Count), last, 12, 12);
                    *(int*)(first + 8) = 0;
                    *(int*)(last + 8) = 1;
                    TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)first);
                    TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)last);
                    TopoDS_TShape_Add((global::TopoDS_Shape*)wire, (global::TopoDS_Shape*)edge);
                }
            }
            if (corners.Count > 2) *(int*)(TShapeOf((global::TopoDS_Shape*)wire) + 28) |= 1 << 4;
            TopoDS_TShape_Add((global::TopoDS_Shape*)face, (global::TopoDS_Shape*)wire);
        }
        Face_SetSurface((global::TopoDS_Shape*)face, surface);
        MakeShape_Done(builder, (global::TopoDS_Shape*)face);
    }

    // Curve reversal: the curve keeps its points and runs the other way.

    /// <summary>
    /// The parameter on the reversed curve of the point at u: -u on lines and conics (their
    /// frame's Y is reversed, so P'(u) = P(-u)), first + last - u on Bezier and B-spline curves.
    /// </summary>
    internal static double Curve_ReversedParameter(CurveData d, double u)
    {
        var k = d.Trimmed && d.Basis != null ? d.Basis : d;
        return k.Type == CurveKind.BezierCurve || k.Type == CurveKind.BSplineCurve ? k.First + k.Last - u : -u;
    }

    internal static void Curve_Reverse(void* curve) => Curve_Reverse(Curve_Data(curve));

    private static void Curve_Reverse(CurveData d)
    {
        if (d.Trimmed && d.Basis != null)
        {
            double first = Curve_ReversedParameter(d, d.Last), last = Curve_ReversedParameter(d, d.First);
            Curve_Reverse(d.Basis);
            d.First = first;
            d.Last = last;
            return;
        }
        var f = d.Frame;
        switch (d.Type)
        {
        case CurveKind.Line:
            d.Frame = new Ax2(f.Location, f.Direction, f.XDirection.Reversed());
            break;
        case CurveKind.Circle:
        case CurveKind.Ellipse:
            d.Frame = new Ax2(f.Location, f.Direction.Reversed(), f.XDirection);
            break;
        case CurveKind.BezierCurve:
        case CurveKind.BSplineCurve:
            Array.Reverse(d.Poles);
            if (d.Weights != null) Array.Reverse(d.Weights);
            var knots = new double[d.Knots.Length];
            for (int i = 0; i < knots.Length; i++) knots[i] = d.First + d.Last - d.Knots[knots.Length - 1 - i];
            d.Knots = knots;
            Array.Reverse(d.Mults);
            break;
        }
    }

    // Drawers (stand-in blocks of 256 bytes; aspects and the link are 32-bit pointers at the int
    // indices the wrapper's HasOwn* read); each presentable object keeps its drawer in its state.

    internal static global::Prs3d_Drawer* Prs3d_Drawer_New()
    {
        byte* drawer = (byte*)OcctKernel.Allocate(256);
        *(int*)(drawer + 4) = 1;
        return (global::Prs3d_Drawer*)drawer;
    }

    internal static global::Prs3d_Drawer* Presentable_Drawer(void* presentable)
    {
        var state = StateOf(presentable);
        lock (state)
        {
            if (state.Drawer == 0) state.Drawer = (nint)Prs3d_Drawer_New();
            return (global::Prs3d_Drawer*)state.Drawer;
        }
    }

    internal static void Presentable_SetDrawer(void* presentable, global::Prs3d_Drawer* drawer)
    {
        var state = StateOf(presentable);
        lock (state) state.Drawer = (nint)drawer;
    }

    /// <summary>
    /// An interactive object on one or two geometric points (AIS_Point, AIS_Line), kept at +288
    /// and +292 as 32-bit pointers.
    /// </summary>
    internal static void* AIS_Geometry_Ctor(void* first, void* second)
    {
        byte* ais = (byte*)OcctKernel.Allocate(512);
        *(int*)(ais + 4) = 1;
        *(int*)(ais + 288) = (int)(nint)first;
        *(int*)(ais + 292) = (int)(nint)second;
        return ais;
    }

    /// <summary>
    /// Replaces point 0 (+288) or 1 (+292) of an AIS_Point or AIS_Line.
    /// </summary>
    internal static void AIS_Geometry_SetPoint(void* ais, int index, void* point)
    {
        *(int*)((byte*)ais + 288 + 4 * index) = (int)(nint)point;
    }

    /// <summary>
    /// A location datum holding the 3x4 matrix (the layout locations point to).
    /// </summary>
    internal static global::TopLoc_Datum3D* TopLoc_Datum3D_Ctor(double* matrix) => (global::TopLoc_Datum3D*)LocationDatum(matrix);

    // Bnd_Box::IsOut(Bnd_Box): true when either box is void or they are apart on some axis (each
    // widened by its gap; an open side reaches to infinity).

    internal static bool airn(global::Bnd_Box* p0, global::Bnd_Box* p1)
    {
        double* a = (double*)p0, b = (double*)p1;
        int fa = *(int*)((byte*)p0 + 56), fb = *(int*)((byte*)p1 + 56);
        if ((fa & 1) != 0 || (fb & 1) != 0) return true;
        for (int axis = 0; axis < 3; axis++)
        {
            double aMin = (fa & (2 << (2 * axis))) != 0 ? double.NegativeInfinity : a[2 * axis] - a[6];
            double aMax = (fa & (4 << (2 * axis))) != 0 ? double.PositiveInfinity : a[2 * axis + 1] + a[6];
            double bMin = (fb & (2 << (2 * axis))) != 0 ? double.NegativeInfinity : b[2 * axis] - b[6];
            double bMax = (fb & (4 << (2 * axis))) != 0 ? double.PositiveInfinity : b[2 * axis + 1] + b[6];
            if (aMax < bMin || bMax < aMin) return true;
        }
        return false;
    }

    // Bnd_HArray1OfBox (stand-in blocks): +0 Lower, +4 Length, +12 the boxes (32-bit pointer to
    // Length 64-byte native boxes), the Standard_Transient part from +20 (its count at +24).

    private static readonly HashSet<nint> BoxArrays = new();

    internal static global::Bnd_HArray1OfBox* Bnd_HArray1OfBox_New(int lower, int upper)
    {
        int length = Math.Max(0, upper - lower + 1);
        byte* array = (byte*)OcctKernel.Allocate(32);
        *(int*)array = lower;
        *(int*)(array + 4) = length;
        byte* boxes = (byte*)OcctKernel.Allocate((nuint)(Math.Max(1, length) * 64));
        for (int i = 0; i < length; i++) pwa((global::Bnd_Box*)(boxes + 64 * i));
        *(int*)(array + 12) = (int)(nint)boxes;
        *(int*)(array + 24) = 1;
        lock (BoxArrays) BoxArrays.Add((nint)array);
        return (global::Bnd_HArray1OfBox*)array;
    }

    /// <summary>
    /// Copies the box into slot index of a box array made above; other arrays are left alone.
    /// </summary>
    internal static void SetValue(void* p0, int p1, void* p2)
    {
        lock (BoxArrays) if (!BoxArrays.Contains((nint)p0)) return;
        byte* array = (byte*)p0;
        int slot = p1 - *(int*)array;
        if (slot < 0 || slot >= *(int*)(array + 4)) throw new IndexOutOfRangeException("Standard_OutOfRange: Bnd_HArray1OfBox::SetValue");
        Buffer.MemoryCopy(p2, (byte*)(nint)(*(int*)(array + 12)) + 64 * slot, 64, 64);
    }

    // Bnd_BoundSortBox (stand-in blocks): +0 the box array (32-bit pointer). Compare tests the
    // box against each kept box in turn.

    internal static global::Bnd_BoundSortBox* Bnd_BoundSortBox_New() => (global::Bnd_BoundSortBox*)OcctKernel.Allocate(32);

    internal static void BoundSortBox_Initialize(global::Bnd_BoundSortBox* sort, global::Bnd_HArray1OfBox* boxes) =>
        *(int*)sort = (int)(nint)boxes;

    /// <summary>
    /// A native list (+8 its first node; nodes of +0 next, +4 value) of the indices of the kept
    /// boxes the box meets, in index order.
    /// </summary>
    internal static global::TColStd_ListOfInteger* BoundSortBox_Compare(global::Bnd_BoundSortBox* sort, global::Bnd_Box* box)
    {
        byte* list = (byte*)OcctKernel.Allocate(24);
        byte* array = (byte*)(nint)(*(int*)sort);
        if (array == null) return (global::TColStd_ListOfInteger*)list;
        int lower = *(int*)array, length = *(int*)(array + 4);
        byte* boxes = (byte*)(nint)(*(int*)(array + 12));
        int* link = (int*)(list + 8);
        int count = 0;
        for (int i = 0; i < length; i++)
        {
            if (airn((global::Bnd_Box*)(boxes + 64 * i), box)) continue;
            byte* node = (byte*)OcctKernel.Allocate(8);
            *(int*)(node + 4) = lower + i;
            *link = (int)(nint)node;
            link = (int*)node;
            count++;
        }
        *(int*)(list + 16) = count;
        return (global::TColStd_ListOfInteger*)list;
    }

    // Shading aspects (stand-in blocks): +8 the fill-area aspect (32-bit pointer; aspects are
    // 640-byte blocks, their fields at the offsets the wrapper reads, +624 a texture slot).

    internal static global::Standard_Transient* ShadingAspect_New()
    {
        byte* aspect = (byte*)OcctKernel.Allocate(64);
        *(int*)(aspect + 4) = 1;
        return (global::Standard_Transient*)aspect;
    }

    internal static global::Graphic3d_AspectFillArea3d* ShadingAspect_Aspect(void* shading)
    {
        byte* block = (byte*)shading;
        if (*(int*)(block + 8) == 0)
        {
            byte* fill = (byte*)OcctKernel.Allocate(640);
            *(int*)(fill + 4) = 1;
            *(int*)(block + 8) = (int)(nint)fill;
        }
        return (global::Graphic3d_AspectFillArea3d*)(nint)(*(int*)(block + 8));
    }

    // BRepBndLib::AddOBB: the stand-in's oriented box is the axis-aligned box of the shape's kept
    // points (an enclosing box, not the optimal one): +0 centre, +24/+48/+72 the axes, +96..+112
    // the half sizes, +120 the axis-aligned flag. A box already set is widened to hold both.

    internal static void akov(global::TopoDS_Shape* p0, global::Bnd_OBB* p1, bool p2, bool p3, bool p4)
    {
        var box = Bnd_Box_Ctor();
        AddShapePoints(p0, box);
        double* b = (double*)box;
        if ((*(int*)((byte*)box + 56) & 1) != 0) return;
        double* o = (double*)p1;
        if (!ppx(p1))
        {
            for (int axis = 0; axis < 3; axis++)
            {
                double c = o[axis], h = o[12 + axis];
                b[2 * axis] = Math.Min(b[2 * axis], c - h);
                b[2 * axis + 1] = Math.Max(b[2 * axis + 1], c + h);
            }
        }
        for (int axis = 0; axis < 3; axis++)
        {
            o[axis] = (b[2 * axis] + b[2 * axis + 1]) / 2;
            o[12 + axis] = (b[2 * axis + 1] - b[2 * axis]) / 2;
            for (int k = 0; k < 3; k++) o[3 + 3 * axis + k] = axis == k ? 1.0 : 0.0;
        }
        *((byte*)p1 + 120) = 1;
    }

    // Marker images (stand-in blocks): +8 the pixel map (32-bit pointer). Byte arrays (the
    // TColStd_HArray1OfByte layout): +0 data (32-bit pointer), +4 lower, +8 length, the
    // Standard_Transient part from +20 (its count at +24).

    internal static global::Graphic3d_MarkerImage* MarkerImage_Ctor(global::Image_PixMap* pixMap)
    {
        byte* marker = (byte*)OcctKernel.Allocate(32);
        *(int*)(marker + 4) = 1;
        *(int*)(marker + 8) = (int)(nint)pixMap;
        return (global::Graphic3d_MarkerImage*)marker;
    }

    internal static global::TColStd_HArray1OfByte* MarkerImage_BitMap(global::Graphic3d_MarkerImage* marker, double alpha, bool topDown)
    {
        var pixMap = (global::Image_PixMap*)(nint)(*(int*)((byte*)marker + 8));
        uint width = Image_PixMap_Width(pixMap), height = Image_PixMap_Height(pixMap);
        uint rowBytes = Image_PixMap_SizeRowBytes(pixMap), pixel = Image_PixMap_SizePixelBytes(pixMap);
        byte* data = (byte*)(nint)(*(int*)((byte*)pixMap + 12));
        int bitRow = (int)((width + 7) / 8);
        int length = bitRow * (int)height;
        byte* bits = (byte*)OcctKernel.Allocate((nuint)Math.Max(1, length));
        bool flip = Image_PixMap_IsTopDown(pixMap) != topDown;
        for (uint y = 0; y < height && data != null; y++)
        {
            byte* row = data + rowBytes * (flip ? height - 1 - y : y);
            for (uint x = 0; x < width; x++)
            {
                byte* p = row + pixel * x;
                byte value = pixel >= 4 ? p[3] : pixel == 3 ? Math.Max(p[0], Math.Max(p[1], p[2])) : p[0];
                if (value / 255.0 >= alpha) bits[bitRow * y + x / 8] |= (byte)(0x80 >> (int)(x % 8));
            }
        }
        byte* array = (byte*)OcctKernel.Allocate(32);
        *(int*)array = (int)(nint)bits;
        *(int*)(array + 4) = 1;
        *(int*)(array + 8) = length;
        *(int*)(array + 24) = 1;
        return (global::TColStd_HArray1OfByte*)array;
    }

    internal static byte* ByteArrayValue(global::NativeByteArray* p0, int p1) => ByteArrayChangeValue(p0, p1);

    internal static byte* ByteArrayChangeValue(global::NativeByteArray* p0, int p1)
    {
        byte* array = (byte*)p0;
        int index = p1 - *(int*)(array + 4);
        if (index < 0 || index >= *(int*)(array + 8)) throw new IndexOutOfRangeException("Standard_OutOfRange: TColStd_HArray1OfByte::Value");
        return (byte*)(nint)(*(int*)array) + index;
    }

    /// <summary>
    /// Keeps a user-defined marker's bitmap (+40, 32-bit pointer) and size (+44, +48) on the aspect.
    /// </summary>
    internal static void PointAspect_SetBitmap(global::Prs3d_PointAspect* aspect, int width, int height, global::TColStd_HArray1OfByte* bitmap)
    {
        byte* a = (byte*)aspect;
        *(int*)(a + 40) = (int)(nint)bitmap;
        *(int*)(a + 44) = width;
        *(int*)(a + 48) = height;
    }

    /// <summary>
    /// A signature filter (+12 the kind, +16 the signature).
    /// </summary>
    internal static global::AIS_SignatureFilter* SignatureFilter_Ctor(int kind, int signature)
    {
        byte* filter = (byte*)OcctKernel.Allocate(32);
        *(int*)(filter + 4) = 1;
        *(int*)(filter + 12) = kind;
        *(int*)(filter + 16) = signature;
        return (global::AIS_SignatureFilter*)filter;
    }

    // BRepOffsetAPI_ThruSections (stand-in: the MakeShape block, +4 done, +8 the result; the
    // settings and wires are kept beside it). A ruled loft is made of plane quads between the
    // wires' matching vertices (caps of the end wires for a solid); smooth lofts are kernel work.

    private sealed class LoftData
    {
        public bool Solid, Ruled;
        public readonly List<List<Pnt>> Wires = new();
        public readonly List<bool> Closed = new();
    }

    private static readonly Dictionary<nint, LoftData> Lofts = new();

    private static LoftData LoftOf(void* builder)
    {
        lock (Lofts)
        {
            if (!Lofts.TryGetValue((nint)builder, out var loft)) Lofts[(nint)builder] = loft = new LoftData();
            return loft;
        }
    }

    internal static void almm(global::BRepOffsetAPI_ThruSections* p0, bool p1, bool p2, double p3)
    {
        var loft = LoftOf(p0);
        loft.Solid = p1;
        loft.Ruled = p2;
        loft.Wires.Clear();
        loft.Closed.Clear();
    }

    internal static void alml(global::BRepOffsetAPI_ThruSections* p0, global::TopoDS_Wire* p1)
    {
        byte* wire = TShapeOf((global::TopoDS_Shape*)p1);
        if (wire == null) return;
        var points = WirePoints(wire);
        bool closed = (*(int*)(wire + 28) & (1 << 4)) != 0 || (points.Count > 2 && points[0].Distance(points[^1]) <= 1e-9);
        if (points.Count > 1 && points[0].Distance(points[^1]) <= 1e-9) points.RemoveAt(points.Count - 1);
        else if (closed == false && *(int*)(wire + 36) > 0)
        {
            // An open wire also ends at its last edge's end vertex.
            byte* edges = (byte*)(nint)(*(int*)(wire + 40));
            int n = *(int*)(wire + 36);
            byte* edge = (byte*)(nint)(*(int*)(edges + 12 * (n - 1)));
            bool reversed = *(int*)(edges + 12 * (n - 1) + 8) == 1;
            byte* vertices = (byte*)(nint)(*(int*)(edge + 40));
            for (int k = 0; k < *(int*)(edge + 36); k++)
                if (*(int*)(vertices + 12 * k + 8) == (reversed ? 0 : 1))
                    points.Add(*(Pnt*)((byte*)(nint)(*(int*)(vertices + 12 * k)) + 56));
        }
        var loft = LoftOf(p0);
        loft.Wires.Add(points);
        loft.Closed.Add(closed);
    }

    internal static void ThruSections_Build(void* builder)
    {
        var loft = LoftOf(builder);
        if (!loft.Ruled || loft.Wires.Count < 2) return;
        int count = loft.Wires[0].Count;
        bool closed = loft.Closed[0];
        for (int k = 1; k < loft.Wires.Count; k++)
            if (loft.Wires[k].Count != count || loft.Closed[k] != closed) return;
        if (count < 2) return;
        byte* shell = stackalloc byte[12];
        new Span<byte>(shell, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)shell, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SHELL);
        int sides = closed ? count : count - 1;
        for (int k = 0; k + 1 < loft.Wires.Count; k++)
        {
            var a = loft.Wires[k];
            var b = loft.Wires[k + 1];
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % count;
                AddPolygonFace(shell, [a[i], a[j], b[j], b[i]]);
            }
        }
        if (loft.Solid && closed)
        {
            var bottom = new List<Pnt>(loft.Wires[0]);
            bottom.Reverse();
            AddPolygonFace(shell, bottom);
            AddPolygonFace(shell, loft.Wires[^1]);
        }
        if (loft.Solid && closed)
        {
            *(int*)(TShapeOf((global::TopoDS_Shape*)shell) + 28) |= 1 << 4;
            byte* solid = stackalloc byte[12];
            new Span<byte>(solid, 12).Clear();
            TopoDS_TShape_Make((global::TopoDS_Shape*)solid, global::TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
            TopoDS_TShape_Add((global::TopoDS_Shape*)solid, (global::TopoDS_Shape*)shell);
            MakeShape_Done(builder, (global::TopoDS_Shape*)solid);
        }
        else
        {
            MakeShape_Done(builder, (global::TopoDS_Shape*)shell);
        }
    }

    /// <summary>
    /// Adds to the shell a face bounded by the polygon through the points (coincident neighbours
    /// merged; fewer than three distinct points add nothing). Its plane comes from its vertices.
    /// </summary>
    private static void AddPolygonFace(byte* shell, List<Pnt> points)
    {
        var distinct = new List<Pnt>();
        foreach (var p in points)
            if (distinct.Count == 0 || distinct[^1].Distance(p) > 1e-9) distinct.Add(p);
        if (distinct.Count > 1 && distinct[0].Distance(distinct[^1]) <= 1e-9) distinct.RemoveAt(distinct.Count - 1);
        if (distinct.Count < 3) return;
        byte* face = stackalloc byte[12];
        byte* wire = stackalloc byte[12];
        new Span<byte>(face, 12).Clear();
        new Span<byte>(wire, 12).Clear();
        TopoDS_TShape_Make((global::TopoDS_Shape*)face, global::TELVIBEX.Occt.TopAbs_ShapeEnum.FACE);
        TopoDS_TShape_Make((global::TopoDS_Shape*)wire, global::TELVIBEX.Occt.TopAbs_ShapeEnum.WIRE);
        var vertices = new byte[distinct.Count * 12];
        fixed (byte* v = vertices)
        {
            for (int i = 0; i < distinct.Count; i++) NewVertex((global::TopoDS_Shape*)(v + 12 * i), distinct[i].X, distinct[i].Y, distinct[i].Z);
            for (int i = 0; i < distinct.Count; i++)
            {
                byte* edge = stackalloc byte[12];
                byte* first = stackalloc byte[12];
                byte* last = stackalloc byte[12];
                new Span<byte>(edge, 12).Clear();
                TopoDS_TShape_Make((global::TopoDS_Shape*)edge, global::TELVIBEX.Occt.TopAbs_ShapeEnum.EDGE);
                Buffer.MemoryCopy(v + 12 * i, first, 12, 12);
                Buffer.MemoryCopy(v + 12 * ((i + 1) % distinct.Count), last, 12, 12);
                *(int*)(first + 8) = 0;
                *(int*)(last + 8) = 1;
                TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)first);
                TopoDS_TShape_Add((global::TopoDS_Shape*)edge, (global::TopoDS_Shape*)last);
                TopoDS_TShape_Add((global::TopoDS_Shape*)wire, (global::TopoDS_Shape*)edge);
            }
        }
        *(int*)(TShapeOf((global::TopoDS_Shape*)wire) + 28) |= 1 << 4;
        TopoDS_TShape_Add((global::TopoDS_Shape*)face, (global::TopoDS_Shape*)wire);
        TopoDS_TShape_Add((global::TopoDS_Shape*)shell, (global::TopoDS_Shape*)face);
    }
}

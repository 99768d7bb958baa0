// Stand-in for the OpenCascade kernel (continued): the entries behind the 2D point arrays, the 2D
// interpolation and approximation wrappers and the IGES and mesh-format readers that
// TELVIBEX.Exchange uses. Like the rest of the stand-in it keeps what is stored into a native
// object and gives it back: an interpolation answers the curve of degree 1 through the points it
// keeps (no smoothing, no tangents); approximation and the file readers are kernel work it does not
// do, so they report failure.
#pragma warning disable CS8500

using TELVIBEX.Occt;

internal static unsafe partial class Module1
{
    // TColgp_HArray1OfPnt2d: +4 lower, +8 length, +12 the items (32-bit address), +16 deletable
    // flag, +20 the Standard_Transient part the wrapper points at.

    internal static global::TColgp_HArray1OfPnt2d* TColgp_HArray1OfPnt2d_New(int lower, int upper)
    {
        int length = System.Math.Max(0, upper - lower + 1);
        byte* array = (byte*)OcctKernel.Allocate(48);
        *(int*)(array + 4) = lower;
        *(int*)(array + 8) = length;
        byte* items = (byte*)OcctKernel.Allocate((nuint)(System.Math.Max(1, length) * sizeof(Pnt2d)));
        *(int*)(array + 12) = (int)(nint)items;
        return (global::TColgp_HArray1OfPnt2d*)array;
    }

    // Geom2dAPI_PointsToBSpline: +4 the curve handle (none here: the fit is not made).

    internal static global::Geom2dAPI_PointsToBSpline* Geom2dAPI_PointsToBSpline_New()
        => (global::Geom2dAPI_PointsToBSpline*)OcctKernel.Allocate(16);

    internal static void* Geom2dAPI_PointsToBSpline_Curve(global::Geom2dAPI_PointsToBSpline* self)
        => self == null ? null : (void*)(nint)(*(int*)((byte*)self + 4));

    // Geom2dAPI_Interpolate: +0 the points array, +4 periodic, +8 tolerance, +16 done, +20 the
    // curve (32-bit addresses).

    internal static void* Geom2dAPI_Interpolate_New(global::TColgp_HArray1OfPnt2d* points, bool periodic, double tolerance)
    {
        byte* self = (byte*)OcctKernel.Allocate(32);
        *(int*)self = (int)(nint)points;
        *(int*)(self + 4) = periodic ? 1 : 0;
        *(double*)(self + 8) = tolerance;
        return self;
    }

    internal static void Geom2dAPI_Interpolate_Load(void* self, Vec2d initialTangent, Vec2d finalTangent, bool scale) { }

    /// <summary>
    /// The curve of degree 1 through the kept points (closed again at the first point when
    /// periodic), its knots at the accumulated distances. Fails for fewer than two points or
    /// neighbours closer than the tolerance.
    /// </summary>
    internal static void Geom2dAPI_Interpolate_Perform(void* self)
    {
        byte* header = (byte*)(nint)(*(int*)self);
        *(int*)((byte*)self + 16) = 0;
        if (header == null) return;
        int length = *(int*)(header + 8);
        Pnt2d* items = (Pnt2d*)(nint)(*(int*)(header + 12));
        bool periodic = *(int*)((byte*)self + 4) != 0;
        double tolerance = *(double*)((byte*)self + 8);
        if (length < 2) return;
        var poles = new System.Collections.Generic.List<Pnt>();
        for (int i = 0; i < length; i++) poles.Add(new Pnt(items[i].X, items[i].Y, 0));
        if (periodic) poles.Add(poles[0]);
        var knots = new double[poles.Count];
        for (int i = 1; i < poles.Count; i++)
        {
            double step = poles[i].Distance(poles[i - 1]);
            if (step <= tolerance) return;
            knots[i] = knots[i - 1] + step;
        }
        var mults = new int[poles.Count];
        for (int i = 0; i < mults.Length; i++) mults[i] = 1;
        mults[0] = mults[^1] = 2;
        var curve = Curve_New<global::Geom2d_BSplineCurve>(BSpline(poles.ToArray(), null, knots, mults, 1, false, true));
        *(int*)((byte*)self + 20) = (int)(nint)curve;
        *(int*)((byte*)self + 16) = 1;
    }

    internal static bool Geom2dAPI_Interpolate_IsDone(void* self) => self != null && *(int*)((byte*)self + 16) != 0;

    internal static void* Geom2dAPI_Interpolate_Curve(void* self)
        => self == null ? null : (void*)(nint)(*(int*)((byte*)self + 20));

    internal static void Geom2dAPI_Interpolate_Delete(void* self) => OcctKernel.Free(self);

    // IGESControl_Reader and the mesh-format readers: nothing is read.

    internal static void* IgesReader_New() => OcctKernel.Allocate(16);

    internal static bool IgesReader_ReadFile(void* reader, sbyte* path) => false;

    internal static global::TopoDS_Shape* IgesReader_TransferRoots(void* reader) => null;

    internal static void IgesReader_Delete(void* reader) => OcctKernel.Free(reader);

    internal static bool DataExchange_IsFormatAvailable(int format) => false;

    internal static void* DataExchange_New(int format) => OcctKernel.Allocate(16);

    internal static bool DataExchange_ReadFile(void* reader, sbyte* path) => false;

    internal static global::TopoDS_Shape* DataExchange_RootShape(void* reader) => null;

    internal static void DataExchange_Delete(void* reader) => OcctKernel.Free(reader);
}

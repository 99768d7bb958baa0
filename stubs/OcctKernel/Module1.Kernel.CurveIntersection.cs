// Stand-in for the OpenCascade kernel (continued): the 2D curve-curve intersector. Its block holds
// +0 the number of points found and +8 their coordinates. Intersecting curves is kernel work the
// stand-in does not do, so it finds none.

internal static unsafe partial class Module1
{
    internal static void* Geom2dAPI_InterCurveCurve_New(global::Geom2d_Curve* c1, global::Geom2d_Curve* c2, double tolerance) =>
        OcctKernel.Allocate(64);

    internal static int Geom2dAPI_InterCurveCurve_NbPoints(void* self) => self == null ? 0 : *(int*)self;

    internal static void Geom2dAPI_InterCurveCurve_Point(void* self, int index, double* xy)
    {
        double* points = (double*)((byte*)self + 8);
        xy[0] = points[2 * (index - 1)];
        xy[1] = points[2 * (index - 1) + 1];
    }

    internal static void Geom2dAPI_InterCurveCurve_Delete(void* self) => OcctKernel.Free(self);
}

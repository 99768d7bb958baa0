namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Interpolates a set of 2D points by a BSpline curve passing through them, optionally with tangents imposed at the ends. </para>
    /// </summary>
    public sealed unsafe class Geom2dAPI_Interpolate : System.IDisposable
    {
        private void* _NativeInstance;

        /// <summary>
        /// <para>Prepares the interpolation of the points <paramref name="Points"/>; the curve is closed when <paramref name="PeriodicFlag"/> is true. Points closer than <paramref name="Tolerance"/> are confused and make the interpolation fail. </para>
        /// </summary>
        public Geom2dAPI_Interpolate(TColgp_HArray1OfPnt2d Points, bool PeriodicFlag, double Tolerance)
        {
            _NativeInstance = Module1.Geom2dAPI_Interpolate_New(Points.NativeInstance, PeriodicFlag, Tolerance);
            System.GC.KeepAlive(Points);
        }

        /// <summary>
        /// <para>Imposes the tangents at the first and last points; with <paramref name="Scale"/> they are scaled to the curve's parameterization. </para>
        /// </summary>
        public void Load(Vec2d InitialTangent, Vec2d FinalTangent, bool Scale = true)
        {
            Module1.Geom2dAPI_Interpolate_Load(_NativeInstance, InitialTangent, FinalTangent, Scale);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Computes the curve. </para>
        /// </summary>
        public void Perform()
        {
            Module1.Geom2dAPI_Interpolate_Perform(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsDone()
        {
            bool __ret = Module1.Geom2dAPI_Interpolate_IsDone(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// <para>Returns the computed BSpline curve; null when Perform did not succeed. </para>
        /// </summary>
        public Geom2d_BSplineCurve Curve()
        {
            void* __curve = Module1.Geom2dAPI_Interpolate_Curve(_NativeInstance);
            System.GC.KeepAlive(this);
            return Geom2d_Curve.Wrap(__curve) as Geom2d_BSplineCurve;
        }

        ~Geom2dAPI_Interpolate()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_NativeInstance != null)
            {
                Module1.Geom2dAPI_Interpolate_Delete(_NativeInstance);
                _NativeInstance = null;
            }
        }
    }
}

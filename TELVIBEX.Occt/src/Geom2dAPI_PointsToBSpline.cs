namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>An algorithm to approximate a BSpline curve passing  through an array of points in 2D.</para>
    /// </summary>
    public sealed unsafe class Geom2dAPI_PointsToBSpline : global::TELVIBEX.Occt.PointsToBSplineHandle
    {
        /// <summary>
        /// Borrows the native object: this overload passes false for delete-on-finalize, so neither
        /// Dispose nor the finalizer ever frees it.
        /// </summary>
        internal Geom2dAPI_PointsToBSpline(global::Geom2dAPI_PointsToBSpline* nativeInstance):base((global::Geom2dAPI_PointsToBSpline*)nativeInstance, false)
        {
        }
        
        /// <summary>
        /// Takes ownership. The bool's value is ignored; only its presence picks this overload,
        /// which passes true so the native object is freed on Dispose or finalization.
        /// </summary>
        internal Geom2dAPI_PointsToBSpline(global::Geom2dAPI_PointsToBSpline* nativeInstance, bool ignored):base((global::Geom2dAPI_PointsToBSpline*)nativeInstance, true)
        {
        }
        /// <summary>
        /// Raw pointer to the wrapped native object. It reads as null once the handle has been
        /// disposed, whether or not the handle owned it.
        /// </summary>
        internal  global::Geom2dAPI_PointsToBSpline* NativeInstance
        {
            get
            {
                return (global::Geom2dAPI_PointsToBSpline*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// <para>Approximates a BSpline  curve passing through the points <paramref name="Points"/>  with a constraint of tangency  at the end points. The tangents are  <paramref name="Weight1"/> * (P1 - P0), <paramref name="Weight2"/> * (P3 - P2) and  <paramref name="Weight3"/> * (P6 - P5). The points P2 and P3 are the first and the last points  in the array <paramref name="Points"/>. </para>
        /// <para>if  <paramref name="Weight1"/> = <paramref name="Weight2"/> = <paramref name="Weight3"/> = 0, approximating a BSpline  curve without tangency constraints  </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, double Weight1, double Weight2, double Weight3)
        {
            // Weighted tangency form. Omitted arguments default to DegMax 8, continuity C2 and
            // tolerance 0.001. With all three weights 0 the fit has no end tangency constraint.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
            
            // Keeps this wrapper reachable until the native call returns. Without it the finalizer
            // could free the native object while the call is still using it. Every method below
            // ends the same way for the same reason.
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline  curve passing through the points <paramref name="Points"/>  with a constraint of tangency  at the end points. The tangents are  <paramref name="Weight1"/> * (P1 - P0), <paramref name="Weight2"/> * (P3 - P2) and  <paramref name="Weight3"/> * (P6 - P5). The points P2 and P3 are the first and the last points  in the array <paramref name="Points"/>. </para>
        /// <para>if  <paramref name="Weight1"/> = <paramref name="Weight2"/> = <paramref name="Weight3"/> = 0, approximating a BSpline  curve without tangency constraints  </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, double Weight1, double Weight2, double Weight3, int DegMax)
        {
            // DegMax is supplied here. Continuity stays C2 and the tolerance stays 0.001.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline  curve passing through the points <paramref name="Points"/>  with a constraint of tangency  at the end points. The tangents are  <paramref name="Weight1"/> * (P1 - P0), <paramref name="Weight2"/> * (P3 - P2) and  <paramref name="Weight3"/> * (P6 - P5). The points P2 and P3 are the first and the last points  in the array <paramref name="Points"/>. </para>
        /// <para>if  <paramref name="Weight1"/> = <paramref name="Weight2"/> = <paramref name="Weight3"/> = 0, approximating a BSpline  curve without tangency constraints  </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, double Weight1, double Weight2, double Weight3, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            // Continuity is cast directly to the native enum, so the managed enum values must stay
            // numerically in step with the native ones.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline  curve passing through the points <paramref name="Points"/>  with a constraint of tangency  at the end points. The tangents are  <paramref name="Weight1"/> * (P1 - P0), <paramref name="Weight2"/> * (P3 - P2) and  <paramref name="Weight3"/> * (P6 - P5). The points P2 and P3 are the first and the last points  in the array <paramref name="Points"/>. </para>
        /// <para>if  <paramref name="Weight1"/> = <paramref name="Weight2"/> = <paramref name="Weight3"/> = 0, approximating a BSpline  curve without tangency constraints  </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, double Weight1, double Weight2, double Weight3, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity, double Tol2D)
        {
            // Every argument is supplied by the caller, so no defaults apply.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, Tol2D);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through the points <paramref name="Points"/>. The parameters to the knots are given by the values <paramref name="Parameters"/>. This methods should only be used for transformation.  If used for approximation the results will be  different from this of a 3D curve. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, TColStd_Array1OfReal Parameters)
        {
            // Explicit-parameter form: Parameters gives the knot parameters for the points.
            // Defaults are DegMin 3, DegMax 8, C2 and tolerance 0.001.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Parameters.NativeInstance, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through the points <paramref name="Points"/>. The parameters to the knots are given by the values <paramref name="Parameters"/>. This methods should only be used for transformation.  If used for approximation the results will be  different from this of a 3D curve. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, TColStd_Array1OfReal Parameters, int DegMin)
        {
            // DegMin is supplied. DegMax 8, C2 and tolerance 0.001 still default.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through the points <paramref name="Points"/>. The parameters to the knots are given by the values <paramref name="Parameters"/>. This methods should only be used for transformation.  If used for approximation the results will be  different from this of a 3D curve. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax)
        {
            // DegMin and DegMax are supplied. C2 and tolerance 0.001 still default.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through the points <paramref name="Points"/>. The parameters to the knots are given by the values <paramref name="Parameters"/>. This methods should only be used for transformation.  If used for approximation the results will be  different from this of a 3D curve. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            // Only the tolerance still defaults, to 0.001. Continuity is cast directly to the
            // native enum.
            Module1.ansy(_NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through the points <paramref name="Points"/>. The parameters to the knots are given by the values <paramref name="Parameters"/>. This methods should only be used for transformation.  If used for approximation the results will be  different from this of a 3D curve. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity, double Tol2D)
        {
            Module1.ansy(_NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol2D);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve interpolating points with parameters. The parameter values for the points are 0, 1, ..n with n equal to the number of points minus 1. </para>
        /// </summary>
        public void Init(TColStd_Array1OfReal YValues, double X0, double DX)
        {
            // Y-values form. Defaults are DegMin 3, DegMax 8, C2 and tolerance 1e-06, a tighter
            // default than the weighted and explicit-parameter forms (0.001). Per the summary, 5
            // values get the parameters 0, 1, 2, 3, 4.
            Module1.ansy(_NativeInstance, YValues.NativeInstance, X0, DX, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve interpolating points with parameters. The parameter values for the points are 0, 1, ..n with n equal to the number of points minus 1. </para>
        /// </summary>
        public void Init(TColStd_Array1OfReal YValues, double X0, double DX, int DegMin)
        {
            // DegMin is supplied. DegMax 8, C2 and tolerance 1e-06 still default.
            Module1.ansy(_NativeInstance, YValues.NativeInstance, X0, DX, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve interpolating points with parameters. The parameter values for the points are 0, 1, ..n with n equal to the number of points minus 1. </para>
        /// </summary>
        public void Init(TColStd_Array1OfReal YValues, double X0, double DX, int DegMin, int DegMax)
        {
            Module1.ansy(_NativeInstance, YValues.NativeInstance, X0, DX, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve interpolating points with parameters. The parameter values for the points are 0, 1, ..n with n equal to the number of points minus 1. </para>
        /// </summary>
        public void Init(TColStd_Array1OfReal YValues, double X0, double DX, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            Module1.ansy(_NativeInstance, YValues.NativeInstance, X0, DX, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve interpolating points with parameters. The parameter values for the points are 0, 1, ..n with n equal to the number of points minus 1. </para>
        /// </summary>
        public void Init(TColStd_Array1OfReal YValues, double X0, double DX, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity, double Tol2D)
        {
            // Every argument is supplied, so the 1e-06 default does not apply.
            Module1.ansy(_NativeInstance, YValues.NativeInstance, X0, DX, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol2D);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points. The parameters at the knots are 0, 1, ..., n with n taken from the array of points. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points)
        {
            // Points-only form. Defaults are DegMin 3, DegMax 8, C2 and tolerance 1e-06. Per the
            // summary, 4 points get the parameters 0, 1, 2, 3.
            Module1.ansy(_NativeInstance, Points.NativeInstance, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points. The parameters at the knots are 0, 1, ..., n with n taken from the array of points. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, int DegMin)
        {
            // DegMin is supplied. DegMax 8, C2 and tolerance 1e-06 still default.
            Module1.ansy(_NativeInstance, Points.NativeInstance, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points. The parameters at the knots are 0, 1, ..., n with n taken from the array of points. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, int DegMin, int DegMax)
        {
            Module1.ansy(_NativeInstance, Points.NativeInstance, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points. The parameters at the knots are 0, 1, ..., n with n taken from the array of points. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            // Only the tolerance still defaults, to 1e-06.
            Module1.ansy(_NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 1e-06);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points. The parameters at the knots are 0, 1, ..., n with n taken from the array of points. </para>
        /// </summary>
        public void Init(TColgp_Array1OfPnt2d Points, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity, double Tol2D)
        {
            Module1.ansy(_NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol2D);
            
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>Returns True if construction succeeded. </para>
        /// </summary>
        [return:  global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsDone()
        {
            // Init returns nothing and checks nothing, so this is the only success signal this
            // wrapper gives.
            bool __ret = Module1.answ(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// <para>Approximates a BSpline curve passing through an array of 2D points, of degree DegMin to DegMax with the continuity and within Tol2D (see Init). </para>
        /// </summary>
        public Geom2dAPI_PointsToBSpline(TColgp_Array1OfPnt2d Points, int DegMin, int DegMax, TELVIBEX.Occt.GeomAbs_Shape Continuity, double Tol2D)
            : this(Module1.Geom2dAPI_PointsToBSpline_New(), true)
        {
            Init(Points, DegMin, DegMax, Continuity, Tol2D);
        }

        /// <summary>
        /// <para>Returns the computed BSpline curve; null when the approximation was not done. </para>
        /// </summary>
        public Geom2d_BSplineCurve Curve()
        {
            void* __curve = Module1.Geom2dAPI_PointsToBSpline_Curve(NativeInstance);
            System.GC.KeepAlive(this);
            return Geom2d_Curve.Wrap(__curve) as Geom2d_BSplineCurve;
        }
        
    }
}

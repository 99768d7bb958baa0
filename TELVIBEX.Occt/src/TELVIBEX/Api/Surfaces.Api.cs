using System;

namespace TELVIBEX.Occt
{
    // The elementary surfaces keep their frame and radii as the kernel lays them out after the
    // transient's header: +8 the frame (gp_Ax3, 96 bytes), +104 the first radius (or the plane's
    // nothing), +112 the second radius or the cone's semi-angle.

    public unsafe partial class Geom_Plane
    {
        /// <summary>
        /// The plane through the frame's location, normal to its main direction.
        /// </summary>
        public Geom_Plane(Ax3 A3) : this((global::Geom_Plane*)Module1.Surface_Ctor(&A3, 0, 0, GeomAbs_SurfaceType.Plane))
        {
        }
    }

    public unsafe partial class Geom_CylindricalSurface
    {
        public Geom_CylindricalSurface(Ax3 A3, double Radius) : this((global::Geom_CylindricalSurface*)Module1.Surface_Ctor(&A3, Radius, 0, GeomAbs_SurfaceType.Cylinder))
        {
            if (Radius < 0.0) throw new ArgumentException("Standard_ConstructionError: Geom_CylindricalSurface radius is negative");
        }
    }

    public unsafe partial class Geom_ConicalSurface
    {
        /// <summary>
        /// The cone of the frame: radius Radius in the frame's plane, half-angle Ang.
        /// </summary>
        public Geom_ConicalSurface(Ax3 A3, double Ang, double Radius) : this((global::Geom_ConicalSurface*)Module1.Surface_Ctor(&A3, Radius, Ang, GeomAbs_SurfaceType.Cone))
        {
            if (Radius < 0.0 || Math.Abs(Ang) < 1e-12 || Math.Abs(Ang) > Math.PI / 2 - 1e-12)
                throw new ArgumentException("Standard_ConstructionError: Geom_ConicalSurface radius or angle");
        }
    }

    public unsafe partial class Geom_SphericalSurface
    {
        public Geom_SphericalSurface(Ax3 A3, double Radius) : this((global::Geom_SphericalSurface*)Module1.Surface_Ctor(&A3, Radius, 0, GeomAbs_SurfaceType.Sphere))
        {
            if (Radius < 0.0) throw new ArgumentException("Standard_ConstructionError: Geom_SphericalSurface radius is negative");
        }
    }

    public unsafe partial class Geom_ToroidalSurface
    {
        public Geom_ToroidalSurface(Ax3 A3, double MajorRadius, double MinorRadius)
            : this((global::Geom_ToroidalSurface*)Module1.Surface_Ctor(&A3, MajorRadius, MinorRadius, GeomAbs_SurfaceType.Torus))
        {
            if (MinorRadius < 0.0 || MajorRadius < 0.0)
                throw new ArgumentException("Standard_ConstructionError: Geom_ToroidalSurface radii");
        }
    }

    public unsafe partial class Geom_CartesianPoint
    {
        /// <summary>
        /// The point P (kept at +8, after the transient's header).
        /// </summary>
        public Geom_CartesianPoint(Pnt P) : this(OcctKernel.New<global::Geom_CartesianPoint>())
        {
            SetCoord(P.X, P.Y, P.Z);
        }
    }

    public unsafe partial class Geom_Surface
    {
        /// <summary>
        /// The wrapper of the kind the stand-in surface keeps (its IsKind answers no kind).
        /// </summary>
        internal static Geom_Surface Wrap(void* surface)
        {
            if (surface == null) return null;
            switch (Module1.Surface_Type(surface))
            {
            case GeomAbs_SurfaceType.Plane: return new Geom_Plane((global::Geom_Plane*)surface);
            case GeomAbs_SurfaceType.Cylinder: return new Geom_CylindricalSurface((global::Geom_CylindricalSurface*)surface);
            case GeomAbs_SurfaceType.Cone: return new Geom_ConicalSurface((global::Geom_ConicalSurface*)surface);
            case GeomAbs_SurfaceType.Sphere: return new Geom_SphericalSurface((global::Geom_SphericalSurface*)surface);
            case GeomAbs_SurfaceType.Torus: return new Geom_ToroidalSurface((global::Geom_ToroidalSurface*)surface);
            case GeomAbs_SurfaceType.BSplineSurface: return new Geom_BSplineSurface((global::Geom_BSplineSurface*)surface);
            default: return new Geom_Surface((global::Geom_Surface*)surface);
            }
        }

        public bool IsUPeriodic()
        {
            bool result = Module1.Surface_IsUPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsVPeriodic()
        {
            bool result = Module1.Surface_IsVPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The parametric bounds; an infinite direction gives infinite bounds.
        /// </summary>
        public void Bounds(ref double U1, ref double U2, ref double V1, ref double V2)
        {
            Module1.Surface_Bounds(_NativeInstance, out U1, out U2, out V1, out V2);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class BRepAdaptor_Surface
    {
        /// <summary>
        /// The surface of the face F, restricted to the face's range when Restriction is true.
        /// </summary>
        public BRepAdaptor_Surface(TopoDS_Face F, bool Restriction = true) : this((global::BRepAdaptor_Surface*)Module1.SurfaceAdaptor_Ctor())
        {
            Initialize(F, Restriction);
        }

        public GeomAbs_SurfaceType GetSurfaceType()
        {
            GeomAbs_SurfaceType result = Module1.Surface_Type(Module1.SurfaceAdaptor_Surface(_NativeInstance));
            GC.KeepAlive(this);
            return result;
        }

        public double FirstUParameter() => Bound(0);

        public double LastUParameter() => Bound(1);

        public double FirstVParameter() => Bound(2);

        public double LastVParameter() => Bound(3);

        private double Bound(int index)
        {
            double result = Module1.SurfaceAdaptor_Bound(_NativeInstance, index);
            GC.KeepAlive(this);
            return result;
        }

        public double UResolution(double R3d)
        {
            double result = Module1.SurfaceAdaptor_Resolution(_NativeInstance, R3d, true);
            GC.KeepAlive(this);
            return result;
        }

        public double VResolution(double R3d)
        {
            double result = Module1.SurfaceAdaptor_Resolution(_NativeInstance, R3d, false);
            GC.KeepAlive(this);
            return result;
        }

        public Pnt Value(double U, double V)
        {
            Pnt result = Module1.Surface_D1(Module1.SurfaceAdaptor_Surface(_NativeInstance), U, V, out _, out _);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The point P and the first derivatives D1U, D1V at (U, V).
        /// </summary>
        public void D1(double U, double V, ref Pnt P, ref Vec D1U, ref Vec D1V)
        {
            P = Module1.Surface_D1(Module1.SurfaceAdaptor_Surface(_NativeInstance), U, V, out D1U, out D1V);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class BRep_Tool
    {
        /// <summary>
        /// The surface of the face F.
        /// </summary>
        public static Geom_Surface Surface(TopoDS_Face F)
        {
            void* surface = Module1.Face_Surface((global::TopoDS_Shape*)F.NativeInstance);
            GC.KeepAlive(F);
            return Geom_Surface.Wrap(surface);
        }

        /// <summary>
        /// The surface of the face F; L is left as given (the stand-in keeps faces' surfaces in
        /// place, with no separate location).
        /// </summary>
        public static Geom_Surface Surface(TopoDS_Face F, TopLoc_Location L) => Surface(F);
    }

    public unsafe partial class BRepAdaptor_Surface
    {
        public Pln Plane()
        {
            Kind(GeomAbs_SurfaceType.Plane);
            return new Pln(*(Ax3*)Module1.SurfaceAdaptor_Quadric(_NativeInstance, 96));
        }

        public gp_Cylinder Cylinder()
        {
            Kind(GeomAbs_SurfaceType.Cylinder);
            return new gp_Cylinder((global::gp_Cylinder*)Module1.SurfaceAdaptor_Quadric(_NativeInstance, 104));
        }

        public gp_Cone Cone()
        {
            Kind(GeomAbs_SurfaceType.Cone);
            return new gp_Cone((global::gp_Cone*)Module1.SurfaceAdaptor_Quadric(_NativeInstance, 112));
        }

        public gp_Sphere Sphere()
        {
            Kind(GeomAbs_SurfaceType.Sphere);
            return new gp_Sphere((global::gp_Sphere*)Module1.SurfaceAdaptor_Quadric(_NativeInstance, 104));
        }

        /// <summary>
        /// Asking for another kind than the surface is throws, as the kernel's Standard_NoSuchObject.
        /// </summary>
        private void Kind(GeomAbs_SurfaceType type)
        {
            var own = GetSurfaceType();
            if (own != type)
                throw new InvalidOperationException("Standard_NoSuchObject: the surface is a " + own + ", not a " + type);
        }
    }

    // The gp quadrics keep the kernel's layout: the frame (gp_Ax3, 96 bytes), the radius, and the
    // cone's semi-angle.
    public unsafe partial class gp_Sphere
    {
        public Pnt Location()
        {
            Pnt result = *(Pnt*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class Geom_BezierSurface
    {
        /// <summary>
        /// The pole (UIndex, VIndex), both counted from 1.
        /// </summary>
        public Pnt Pole(int UIndex, int VIndex)
        {
            Pnt result = Module1.Surface_Pole(_NativeInstance, UIndex, VIndex);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class Geom_BSplineSurface
    {
        /// <summary>
        /// The pole (UIndex, VIndex), both counted from 1.
        /// </summary>
        public Pnt Pole(int UIndex, int VIndex)
        {
            Pnt result = Module1.Surface_Pole(NativeInstance, UIndex, VIndex);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class GeomConvert_BSplineSurfaceToBezierSurface
    {
        /// <summary>
        /// The Bezier patches of BasisSurface. Cutting a surface into patches is kernel work the
        /// stand-in does not do: it gives no patches.
        /// </summary>
        public GeomConvert_BSplineSurfaceToBezierSurface(Geom_BSplineSurface BasisSurface)
            : this((global::GeomConvert_BSplineSurfaceToBezierSurface*)OcctKernel.Allocate(64))
        {
            GC.KeepAlive(BasisSurface);
        }

        /// <summary>
        /// The patch (UIndex, VIndex), 1 to NbUPatches and 1 to NbVPatches.
        /// </summary>
        public Geom_BezierSurface Patch(int UIndex, int VIndex)
        {
            if (UIndex < 1 || UIndex > NbUPatches() || VIndex < 1 || VIndex > NbVPatches())
                throw new IndexOutOfRangeException("Standard_OutOfRange: patch index");
            throw new InvalidOperationException("StdFail_NotDone: the stand-in cuts no patches");
        }
    }

    public unsafe partial class GeomAPI_ProjectPointOnSurf
    {
        /// <summary>
        /// The point of Surface nearest to P.
        /// </summary>
        public GeomAPI_ProjectPointOnSurf(Pnt P, Geom_Surface Surface)
            : this((global::GeomAPI_ProjectPointOnSurf*)Module1.SurfaceProject_Ctor(P, Surface.NativeInstance,
                double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity), true)
        {
            GC.KeepAlive(Surface);
        }

        /// <summary>
        /// The point of Surface nearest to P within the parameters Umin..Usup, Vmin..Vsup.
        /// </summary>
        public GeomAPI_ProjectPointOnSurf(Pnt P, Geom_Surface Surface, double Umin, double Usup, double Vmin, double Vsup, double Tolerance)
            : this((global::GeomAPI_ProjectPointOnSurf*)Module1.SurfaceProject_Ctor(P, Surface.NativeInstance, Umin - Tolerance, Usup + Tolerance, Vmin - Tolerance, Vsup + Tolerance), true)
        {
            GC.KeepAlive(Surface);
        }

        /// <summary>
        /// The parameters (U, V) of the nearest point.
        /// </summary>
        public void LowerDistanceParameters(ref double U, ref double V)
        {
            Module1.SurfaceProject_Parameters(NativeInstance, out U, out V);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class BRep_Tool
    {
        /// <summary>
        /// The 2D curve of the edge E on the face F, with its range; null when it has none (the
        /// stand-in gives the edge's curve in the frame of a plane face).
        /// </summary>
        public static Geom2d_Curve CurveOnSurface(TopoDS_Edge E, TopoDS_Face F, ref double First, ref double Last)
        {
            void* surface = Module1.Face_Surface((global::TopoDS_Shape*)F.NativeInstance);
            void* curve = Module1.Edge_Curve((global::TopoDS_Shape*)E.NativeInstance, out First, out Last);
            void* pcurve = Module1.Curve_InPlane(curve, surface);
            GC.KeepAlive(E);
            GC.KeepAlive(F);
            return Geom2d_Curve.Wrap(pcurve);
        }
    }

    public unsafe partial class TColgp_Array2OfPnt
    {
        /// <summary>
        /// An array of rows theRowLower..theRowUpper and columns theColLower..theColUpper.
        /// </summary>
        public TColgp_Array2OfPnt(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
            : this((PntArrayNative2*)Module1.PntArray2_Ctor(theRowLower, theRowUpper, theColLower, theColUpper))
        {
        }

        public void SetValue(int theRow, int theCol, Pnt theItem)
        {
            *Module1.PntArray2_Element(_NativeInstance, theRow, theCol) = theItem;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Geom_BSplineSurface
    {
        public Geom_BSplineSurface(TColgp_Array2OfPnt Poles, TColStd_Array1OfReal UKnots, TColStd_Array1OfReal VKnots,
            TColStd_Array1OfInteger UMults, TColStd_Array1OfInteger VMults, int UDegree, int VDegree)
            : this(Poles, null, UKnots, VKnots, UMults, VMults, UDegree, VDegree)
        {
        }

        /// <summary>
        /// The B-spline surface of the poles (rows along U, columns along V), weights, knots and
        /// multiplicities in U and V, and degrees.
        /// </summary>
        public Geom_BSplineSurface(TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColStd_Array1OfReal UKnots, TColStd_Array1OfReal VKnots,
            TColStd_Array1OfInteger UMults, TColStd_Array1OfInteger VMults, int UDegree, int VDegree)
            : this((global::Geom_BSplineSurface*)Module1.BSplineSurface_Ctor(Poles.NativeInstance, UDegree, VDegree))
        {
            GC.KeepAlive(Poles);
            GC.KeepAlive(Weights);
            GC.KeepAlive(UKnots);
            GC.KeepAlive(VKnots);
            GC.KeepAlive(UMults);
            GC.KeepAlive(VMults);
        }
    }

    public unsafe partial class Geom_Plane
    {
        public Pln Pln()
        {
            Pln result = Module1.Surface_Plane(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class GeomAdaptor_Surface
    {
        /// <summary>
        /// The surface S over its natural range.
        /// </summary>
        public GeomAdaptor_Surface(Geom_Surface S) : this((global::GeomAdaptor_Surface*)Module1.SurfaceAdaptor_Ctor(S.NativeInstance))
        {
            GC.KeepAlive(S);
        }

        public double UResolution(double R3d)
        {
            double result = Module1.SurfaceAdaptor_Resolution(_NativeInstance, R3d, true);
            GC.KeepAlive(this);
            return result;
        }

        public double VResolution(double R3d)
        {
            double result = Module1.SurfaceAdaptor_Resolution(_NativeInstance, R3d, false);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class GeomProjLib
    {
        /// <summary>
        /// The 2D curve of Curve between First and Last on Surface; null when it cannot be had (the
        /// stand-in projects onto planes only). Tolerance is left as given.
        /// </summary>
        public static Geom2d_Curve Curve2d(Geom_Curve Curve, double First, double Last, Geom_Surface Surface, ref double Tolerance)
        {
            void* pcurve = Module1.Curve_InPlane(Curve.NativeInstance, Surface.NativeInstance);
            GC.KeepAlive(Curve);
            GC.KeepAlive(Surface);
            if (pcurve == null) return null;
            var whole = Geom2d_Curve.Wrap(pcurve);
            return First <= whole.FirstParameter() && Last >= whole.LastParameter() ? whole : new Geom2d_TrimmedCurve(whole, First, Last);
        }
    }
}

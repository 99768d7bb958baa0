using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class GeomAPI
    {
        /// <summary>
        /// The 3D curve of the 2D curve C drawn on the plane P (its X and Y directions carry the
        /// curve's X and Y).
        /// </summary>
        public static Geom_Curve To3d(Geom2d_Curve C, Pln P)
        {
            void* curve = Module1.Curve_ToPlane(C.NativeInstance, P.Position.Location, P.Position.XDirection, P.Position.YDirection, true);
            GC.KeepAlive(C);
            return Geom_Curve.Wrap(curve);
        }

        /// <summary>
        /// The 2D curve of the 3D curve C in the frame of the plane P (the curve is taken as lying
        /// on the plane).
        /// </summary>
        public static Geom2d_Curve To2d(Geom_Curve C, Pln P)
        {
            void* curve = Module1.Curve_ToPlane(C.NativeInstance, P.Position.Location, P.Position.XDirection, P.Position.YDirection, false);
            GC.KeepAlive(C);
            return Geom2d_Curve.Wrap(curve);
        }
    }

    public unsafe partial class GeomAPI_ProjectPointOnCurve
    {
        /// <summary>
        /// The points of Curve nearest to P.
        /// </summary>
        public GeomAPI_ProjectPointOnCurve(Pnt P, Geom_Curve Curve)
            : this((global::GeomAPI_ProjectPointOnCurve*)Module1.Project_Ctor(P, Curve.NativeInstance), true)
        {
            GC.KeepAlive(Curve);
        }
    }

    public unsafe partial class Geom2dAPI_ProjectPointOnCurve
    {
        /// <summary>
        /// The points of Curve nearest to P.
        /// </summary>
        public Geom2dAPI_ProjectPointOnCurve(Pnt2d P, Geom2d_Curve Curve)
            : this((global::Geom2dAPI_ProjectPointOnCurve*)Module1.Project_Ctor(new Pnt(P.X, P.Y, 0), Curve.NativeInstance), true)
        {
            GC.KeepAlive(Curve);
        }
    }

    public unsafe partial class BndLib_Add2dCurve
    {
        /// <summary>
        /// Adds to B the part of C between U1 and U2, enlarged by Tol.
        /// </summary>
        public static void Add(Geom2d_Curve C, double U1, double U2, double Tol, Bnd_Box2d B)
        {
            foreach (var p in Module1.Curve_Hull(C.NativeInstance, U1, U2))
                B.Add(new Pnt2d(p.X, p.Y));
            if (Tol > 0) B.Enlarge(Tol);
            GC.KeepAlive(C);
        }

        /// <summary>
        /// As Add; the kernel makes the box tight, the stand-in's box is the same.
        /// </summary>
        public static void AddOptimal(Geom2d_Curve C, double U1, double U2, double Tol, Bnd_Box2d B) => Add(C, U1, U2, Tol, B);
    }

    public unsafe partial class Geom2dConvert_CompCurveToBSplineCurve
    {
        /// <summary>
        /// Starts the chain with BasisCurve.
        /// </summary>
        public Geom2dConvert_CompCurveToBSplineCurve(Geom2d_BoundedCurve BasisCurve)
            : this((global::Geom2dConvert_CompCurveToBSplineCurve*)Module1.Join_Ctor(BasisCurve.NativeInstance), true)
        {
            GC.KeepAlive(BasisCurve);
        }

        /// <summary>
        /// Appends NewCurve after the chain (before it when After is false) when their ends meet
        /// within Tolerance; false when they do not.
        /// </summary>
        public bool Add(Geom2d_BoundedCurve NewCurve, double Tolerance, bool After = false)
        {
            bool result = Module1.Join_Add(_NativeInstance, NewCurve.NativeInstance, Tolerance, After);
            GC.KeepAlive(this);
            GC.KeepAlive(NewCurve);
            return result;
        }

        public Geom2d_BSplineCurve BSplineCurve()
        {
            void* curve = Module1.Join_Result(_NativeInstance);
            GC.KeepAlive(this);
            return curve == null ? null : new Geom2d_BSplineCurve((global::Geom2d_BSplineCurve*)curve);
        }
    }

    public unsafe partial class Geom2dConvert_BSplineCurveToBezierCurve
    {
        /// <summary>
        /// The Bezier arcs of BasisCurve between U1 and U2.
        /// </summary>
        public Geom2dConvert_BSplineCurveToBezierCurve(Geom2d_BSplineCurve BasisCurve, double U1, double U2, double ParametricTolerance)
            : this((global::Geom2dConvert_BSplineCurveToBezierCurve*)Module1.Arcs_Ctor(BasisCurve.NativeInstance, U1, U2), true)
        {
            GC.KeepAlive(BasisCurve);
        }

        /// <summary>
        /// The arc of Index, 1 to NbArcs.
        /// </summary>
        public Geom2d_BezierCurve Arc(int Index)
        {
            void* arc = Module1.Arcs_Arc(_NativeInstance, Index);
            GC.KeepAlive(this);
            return new Geom2d_BezierCurve((global::Geom2d_BezierCurve*)arc);
        }
    }
}

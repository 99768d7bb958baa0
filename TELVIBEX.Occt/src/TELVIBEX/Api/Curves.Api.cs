/*
 * Managed wrappers for 3D and 2D curves, each forwarding its construction or query to a Module1
 * call on the wrapped native pointer. The 2D classes reuse the same native calls as the 3D ones:
 * 2D points and directions go in with Z set to 0 and come back with Z dropped, and the builders
 * take a trailing bool that is true for 2D and false for 3D. Wrap reads a curve's native data
 * record to pick the most specific wrapper class, and Copy and BasisCurve send their native
 * results through it. After each native call, GC.KeepAlive is called on every wrapper whose
 * pointer was passed, so that wrapper stays reachable until the call has returned.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class Geom_Geometry
    {
        /// <summary>
        /// A copy of this geometry, as the most specific wrapper the copied curve has.
        /// </summary>
        public Geom_Geometry Copy()
        {
            void* copy = Module1.Curve_Copy(_NativeInstance);
            GC.KeepAlive(this);
            // Wrap would also return null for a null pointer, so this check only skips the call
            // and gives the same result.
            return copy == null ? null : Geom_Curve.Wrap(copy);
        }
    }

    public unsafe partial class Geom_Curve
    {
        /// <summary>
        /// The wrapper of the kind the stand-in curve keeps (its IsKind answers no kind).
        /// </summary>
        internal static Geom_Curve Wrap(void* curve)
        {
            // A null pointer gives a null wrapper rather than a wrapper around nothing, which lets
            // Copy and BasisCurve pass native results straight through.
            if (curve == null) return null;
            var data = Module1.Curve_Data(curve);
            // The trimmed flag is tested before the curve type, so a trimmed circle comes back as
            // Geom_TrimmedCurve, not Geom_Circle; swapping these steps would hide every trimmed
            // curve behind its basis kind.
            if (data.Trimmed) return new Geom_TrimmedCurve((global::Geom_TrimmedCurve*)curve);
            switch (data.Type)
            {
            case GeomAbs_CurveType.Line: return new Geom_Line((global::Geom_Line*)curve);
            case GeomAbs_CurveType.Circle: return new Geom_Circle((global::Geom_Circle*)curve);
            case GeomAbs_CurveType.Ellipse: return new Geom_Ellipse((global::Geom_Ellipse*)curve);
            case GeomAbs_CurveType.BezierCurve: return new Geom_BezierCurve((global::Geom_BezierCurve*)curve);
            case GeomAbs_CurveType.BSplineCurve: return new Geom_BSplineCurve((global::Geom_BSplineCurve*)curve);
            // Any type not listed above gets the base Geom_Curve wrapper, so a caller casting the
            // result to a specific class must check it first.
            default: return new Geom_Curve((global::Geom_Curve*)curve);
            }
        }

        public double FirstParameter()
        {
            double result = Module1.Curve_FirstParameter(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public double LastParameter()
        {
            double result = Module1.Curve_LastParameter(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsClosed()
        {
            bool result = Module1.Curve_IsClosed(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsPeriodic()
        {
            bool result = Module1.Curve_IsPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public Pnt Value(double U)
        {
            Pnt result = Module1.Curve_Value(_NativeInstance, U);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The point P and first derivative V1 at U.
        /// </summary>
        public void D1(double U, ref Pnt P, ref Vec V1)
        {
            // Point and derivative come from two separate native calls at the same U; the
            // KeepAlive after both keeps this wrapper reachable through each of them.
            P = Module1.Curve_Value(_NativeInstance, U);
            V1 = Module1.Curve_D1(_NativeInstance, U);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Geom_BoundedCurve
    {
        public Pnt StartPoint()
        {
            Pnt result = Module1.Curve_StartPoint(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public Pnt EndPoint()
        {
            Pnt result = Module1.Curve_EndPoint(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class Geom_Line
    {
        /// <summary>
        /// The infinite line through P along V; its parameter is the signed distance from P.
        /// </summary>
        public Geom_Line(Pnt P, Dir V) : this(Module1.Curve_New<global::Geom_Line>(Module1.Line(P, V, false)))
        {
        }

        /// <summary>
        /// Delegates to the point-and-direction constructor, using the axis location as P and its
        /// direction as V.
        /// </summary>
        public Geom_Line(Ax1 A1) : this(A1.Location, A1.Direction)
        {
        }
    }

    public unsafe partial class Geom_Circle
    {
        /// <summary>
        /// The circle of radius R in the plane of A2, centred on its location.
        /// </summary>
        public Geom_Circle(Ax2 A2, double R) : this(Module1.Curve_New<global::Geom_Circle>(Module1.Conic(GeomAbs_CurveType.Circle, A2, R, R, false)))
        {
            // This check runs after the base initializer has already built the native circle, so a
            // negative R throws only once that object exists. A radius of exactly 0 passes. Conic
            // receives R as both of its radii.
            if (R < 0.0) throw new ArgumentException("Standard_ConstructionError: Geom_Circle radius is negative");
        }

        /// <summary>
        /// Takes the axis placement and radius from the gp_Circ and goes through the checked
        /// constructor above.
        /// </summary>
        public Geom_Circle(gp_Circ C) : this(C.Position(), C.Radius())
        {
        }
    }

    public unsafe partial class Geom_Ellipse
    {
        /// <summary>
        /// The ellipse on A2 with its major axis along the X direction.
        /// </summary>
        public Geom_Ellipse(Ax2 A2, double MajorRadius, double MinorRadius)
            : this(Module1.Curve_New<global::Geom_Ellipse>(Module1.Conic(GeomAbs_CurveType.Ellipse, A2, MajorRadius, MinorRadius, false)))
        {
            // The radii are accepted when 0 ≤ MinorRadius ≤ MajorRadius, so equal radii such as 5
            // and 5 pass, while a major radius of 3 with a minor radius of 4 throws. As with the
            // circle, the native ellipse is built before this test runs.
            if (MinorRadius < 0.0 || MajorRadius < MinorRadius)
                throw new ArgumentException("Standard_ConstructionError: Geom_Ellipse radii");
        }

        /// <summary>
        /// Reads the position and both radii from the gp_Elips, so the same radius check applies.
        /// </summary>
        public Geom_Ellipse(gp_Elips E) : this(E.Position(), E.MajorRadius(), E.MinorRadius())
        {
        }
    }

    public unsafe partial class Geom_TrimmedCurve
    {
        /// <summary>
        /// The part of C between U1 and U2.
        /// </summary>
        public Geom_TrimmedCurve(Geom_Curve C, double U1, double U2)
            : this(Module1.Curve_New<global::Geom_TrimmedCurve>(Module1.Trim(C.NativeInstance, U1, U2)))
        {
            // Trim was given only C's native pointer, so C is kept reachable until the trimmed
            // curve has been made.
            GC.KeepAlive(C);
        }

        public Geom_Curve BasisCurve()
        {
            void* basis = Module1.Curve_Basis(_NativeInstance);
            GC.KeepAlive(this);
            // The basis wrapper is chosen by Wrap from the basis curve's own data, so it may be a
            // circle, a line or another trimmed curve. A null basis gives null.
            return Geom_Curve.Wrap(basis);
        }
    }

    public unsafe partial class Geom_BezierCurve
    {
        /// <summary>
        /// With no weights, null is passed in place of the weight array, and false marks a 3D
        /// curve.
        /// </summary>
        public Geom_BezierCurve(TColgp_Array1OfPnt CurvePoles)
            : this(Module1.Curve_New<global::Geom_BezierCurve>(Module1.Bezier(Module1.Poles3d(CurvePoles.NativeInstance), null, false)))
        {
            GC.KeepAlive(CurvePoles);
        }

        /// <summary>
        /// Same path as the unweighted constructor, except the weights are converted by Reals and
        /// passed in place of null.
        /// </summary>
        public Geom_BezierCurve(TColgp_Array1OfPnt CurvePoles, TColStd_Array1OfReal PoleWeights)
            : this(Module1.Curve_New<global::Geom_BezierCurve>(Module1.Bezier(Module1.Poles3d(CurvePoles.NativeInstance), Module1.Reals(PoleWeights.NativeInstance), false)))
        {
            GC.KeepAlive(CurvePoles);
            GC.KeepAlive(PoleWeights);
        }

        public Pnt Pole(int Index)
        {
            // Index goes to the native side unchanged; nothing here checks its range.
            Pnt result = Module1.Curve_Pole(_NativeInstance, Index);
            GC.KeepAlive(this);
            return result;
        }

        public void SetPole(int Index, Pnt P)
        {
            // This overload passes weight 0 with the flag false, while the weighted overload
            // passes its Weight with the flag true. The flag is what tells the two calls apart.
            Module1.Curve_SetPole(_NativeInstance, Index, P, 0, false);
            GC.KeepAlive(this);
        }

        public void SetPole(int Index, Pnt P, double Weight)
        {
            Module1.Curve_SetPole(_NativeInstance, Index, P, Weight, true);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Geom_BSplineCurve
    {
        /// <summary>
        /// Periodic defaults to false. The unweighted form passes null for the weights, and the
        /// final false marks the curve as 3D.
        /// </summary>
        public Geom_BSplineCurve(TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Multiplicities, int Degree, bool Periodic = false)
            : this(Module1.Curve_New<global::Geom_BSplineCurve>(Module1.BSpline(Module1.Poles3d(Poles.NativeInstance), null,
                Module1.Reals(Knots.NativeInstance), Module1.Integers(Multiplicities.NativeInstance), Degree, Periodic, false)))
        {
            GC.KeepAlive(Poles);
            GC.KeepAlive(Knots);
            GC.KeepAlive(Multiplicities);
        }

        /// <summary>
        /// Poles, weights, knots and multiplicities are each converted from their array wrappers
        /// before the native call, and all four wrappers are kept alive afterward.
        /// </summary>
        public Geom_BSplineCurve(TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Multiplicities, int Degree, bool Periodic = false)
            : this(Module1.Curve_New<global::Geom_BSplineCurve>(Module1.BSpline(Module1.Poles3d(Poles.NativeInstance), Module1.Reals(Weights.NativeInstance),
                Module1.Reals(Knots.NativeInstance), Module1.Integers(Multiplicities.NativeInstance), Degree, Periodic, false)))
        {
            GC.KeepAlive(Poles);
            GC.KeepAlive(Weights);
            GC.KeepAlive(Knots);
            GC.KeepAlive(Multiplicities);
        }

        public Pnt Pole(int Index)
        {
            Pnt result = Module1.Curve_Pole(NativeInstance, Index);
            GC.KeepAlive(this);
            return result;
        }

        public void SetPole(int Index, Pnt P)
        {
            Module1.Curve_SetPole(NativeInstance, Index, P, 0, false);
            GC.KeepAlive(this);
        }

        public void SetPole(int Index, Pnt P, double Weight)
        {
            Module1.Curve_SetPole(NativeInstance, Index, P, Weight, true);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Geom2d_Geometry
    {
        /// <summary>
        /// A copy of this geometry, as the most specific wrapper the copied curve has.
        /// </summary>
        public Geom2d_Geometry Copy()
        {
            // Same as the 3D Copy, but the result goes through the 2D Wrap, so the returned object
            // is a Geom2d_* class.
            void* copy = Module1.Curve_Copy(_NativeInstance);
            GC.KeepAlive(this);
            return copy == null ? null : Geom2d_Curve.Wrap(copy);
        }
    }

    public unsafe partial class Geom2d_Curve
    {
        /// <summary>
        /// The wrapper of the kind the stand-in curve keeps (its IsKind answers no kind).
        /// </summary>
        internal static Geom2d_Curve Wrap(void* curve)
        {
            if (curve == null) return null;
            var data = Module1.Curve_Data(curve);
            // As in the 3D Wrap, the trimmed flag wins over the type, so a trimmed 2D ellipse
            // comes back as Geom2d_TrimmedCurve.
            if (data.Trimmed) return new Geom2d_TrimmedCurve((global::Geom2d_TrimmedCurve*)curve);
            switch (data.Type)
            {
            case GeomAbs_CurveType.Line: return new Geom2d_Line((global::Geom2d_Line*)curve);
            case GeomAbs_CurveType.Circle: return new Geom2d_Circle((global::Geom2d_Circle*)curve);
            case GeomAbs_CurveType.Ellipse: return new Geom2d_Ellipse((global::Geom2d_Ellipse*)curve);
            case GeomAbs_CurveType.BezierCurve: return new Geom2d_BezierCurve((global::Geom2d_BezierCurve*)curve);
            case GeomAbs_CurveType.BSplineCurve: return new Geom2d_BSplineCurve((global::Geom2d_BSplineCurve*)curve);
            // Unlisted types fall back to the base Geom2d_Curve wrapper.
            default: return new Geom2d_Curve((global::Geom2d_Curve*)curve);
            }
        }

        public double FirstParameter()
        {
            double result = Module1.Curve_FirstParameter(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public double LastParameter()
        {
            double result = Module1.Curve_LastParameter(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsClosed()
        {
            bool result = Module1.Curve_IsClosed(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public bool IsPeriodic()
        {
            bool result = Module1.Curve_IsPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public Pnt2d Value(double U)
        {
            // The native value is a 3D point; the 2D result keeps X and Y and drops Z.
            Pnt p = Module1.Curve_Value(_NativeInstance, U);
            GC.KeepAlive(this);
            return new Pnt2d(p.X, p.Y);
        }

        /// <summary>
        /// The point P and first derivative V1 at U.
        /// </summary>
        public void D1(double U, ref Pnt2d P, ref Vec2d V1)
        {
            // Both native calls run before the results are narrowed to 2D, so P and V1 are
            // assigned only after both calls have returned.
            Pnt p = Module1.Curve_Value(_NativeInstance, U);
            Vec v = Module1.Curve_D1(_NativeInstance, U);
            GC.KeepAlive(this);
            P = new Pnt2d(p.X, p.Y);
            V1 = new Vec2d(v.X, v.Y);
        }
    }

    public unsafe partial class Geom2d_BoundedCurve
    {
        public Pnt2d StartPoint()
        {
            // The 3D start point is narrowed to 2D by dropping Z, the same way EndPoint narrows
            // its result.
            Pnt p = Module1.Curve_StartPoint(_NativeInstance);
            GC.KeepAlive(this);
            return new Pnt2d(p.X, p.Y);
        }

        public Pnt2d EndPoint()
        {
            Pnt p = Module1.Curve_EndPoint(_NativeInstance);
            GC.KeepAlive(this);
            return new Pnt2d(p.X, p.Y);
        }
    }

    public unsafe partial class Geom2d_Line
    {
        /// <summary>
        /// The infinite line through P along V; its parameter is the signed distance from P.
        /// </summary>
        public Geom2d_Line(Pnt2d P, Dir2d V)
            : this(Module1.Curve_New<global::Geom2d_Line>(Module1.Line(new Pnt(P.X, P.Y, 0), new Dir(V.X, V.Y, 0), true)))
        {
        }
    }

    public unsafe partial class Geom2d_Circle
    {
        /// <summary>
        /// A circle is sent as a conic with its radius given twice, along with the circle's
        /// location and its X and Y directions.
        /// </summary>
        public Geom2d_Circle(gp_Circ2d C)
            : this(Module1.Curve_New<global::Geom2d_Circle>(Module1.Conic2d(GeomAbs_CurveType.Circle, C.Location(), C.XDirection(), C.YDirection(), C.Radius(), C.Radius())))
        {
            GC.KeepAlive(C);
        }

        /// <summary>
        /// Builds a gp_Circ2d first, so Sense reaches the native circle only through the X and Y
        /// directions that gp_Circ2d reports.
        /// </summary>
        public Geom2d_Circle(Ax2d A, double Radius, bool Sense = true) : this(new gp_Circ2d(A, Radius, Sense))
        {
        }
    }

    public unsafe partial class Geom2d_Ellipse
    {
        /// <summary>
        /// The ellipse's location, axes and both radii are read from E and sent as a 2D conic. No
        /// radius check is made here, unlike the 3D ellipse constructor.
        /// </summary>
        public Geom2d_Ellipse(gp_Elips2d E)
            : this(Module1.Curve_New<global::Geom2d_Ellipse>(Module1.Conic2d(GeomAbs_CurveType.Ellipse, E.Location(), E.XDirection(), E.YDirection(), E.MajorRadius(), E.MinorRadius())))
        {
            GC.KeepAlive(E);
        }

        /// <summary>
        /// Builds a gp_Elips2d from the axis and radii, then uses the gp_Elips2d constructor above.
        /// </summary>
        public Geom2d_Ellipse(Ax2d MajorAxis, double MajorRadius, double MinorRadius, bool Sense = true)
            : this(new gp_Elips2d(MajorAxis, MajorRadius, MinorRadius, Sense))
        {
        }
    }

    public unsafe partial class Geom2d_TrimmedCurve
    {
        /// <summary>
        /// The part of C between U1 and U2.
        /// </summary>
        public Geom2d_TrimmedCurve(Geom2d_Curve C, double U1, double U2)
            : this(Module1.Curve_New<global::Geom2d_TrimmedCurve>(Module1.Trim(C.NativeInstance, U1, U2)))
        {
            // Trim was given only C's native pointer, so C is kept reachable until the 2D trimmed
            // curve exists.
            GC.KeepAlive(C);
        }

        public Geom2d_Curve BasisCurve()
        {
            void* basis = Module1.Curve_Basis(_NativeInstance);
            GC.KeepAlive(this);
            // Uses the 2D Wrap, so the basis comes back as a Geom2d_* wrapper, or null when there
            // is none.
            return Geom2d_Curve.Wrap(basis);
        }
    }

    public unsafe partial class Geom2d_BezierCurve
    {
        /// <summary>
        /// The 2D poles go through Poles2d. Null is passed for the weights and true marks the curve
        /// as 2D.
        /// </summary>
        public Geom2d_BezierCurve(TColgp_Array1OfPnt2d CurvePoles)
            : this(Module1.Curve_New<global::Geom2d_BezierCurve>(Module1.Bezier(Module1.Poles2d(CurvePoles.NativeInstance), null, true)))
        {
            GC.KeepAlive(CurvePoles);
        }

        public Pnt2d Pole(int Index)
        {
            // As in the 3D Pole, Index is passed through unchecked, and the Z of the native pole
            // is dropped.
            Pnt p = Module1.Curve_Pole(_NativeInstance, Index);
            GC.KeepAlive(this);
            return new Pnt2d(p.X, p.Y);
        }
    }

    public unsafe partial class Geom2d_BSplineCurve
    {
        /// <summary>
        /// This mirrors the 3D B-spline constructor, with poles from Poles2d and the final flag set
        /// to true.
        /// </summary>
        public Geom2d_BSplineCurve(TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Multiplicities, int Degree, bool Periodic = false)
            : this(Module1.Curve_New<global::Geom2d_BSplineCurve>(Module1.BSpline(Module1.Poles2d(Poles.NativeInstance), null,
                Module1.Reals(Knots.NativeInstance), Module1.Integers(Multiplicities.NativeInstance), Degree, Periodic, true)))
        {
            GC.KeepAlive(Poles);
            GC.KeepAlive(Knots);
            GC.KeepAlive(Multiplicities);
        }

        /// <summary>
        /// Same as the unweighted 2D form, with the weights converted by Reals and passed in place
        /// of null.
        /// </summary>
        public Geom2d_BSplineCurve(TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Multiplicities, int Degree, bool Periodic = false)
            : this(Module1.Curve_New<global::Geom2d_BSplineCurve>(Module1.BSpline(Module1.Poles2d(Poles.NativeInstance), Module1.Reals(Weights.NativeInstance),
                Module1.Reals(Knots.NativeInstance), Module1.Integers(Multiplicities.NativeInstance), Degree, Periodic, true)))
        {
            GC.KeepAlive(Poles);
            GC.KeepAlive(Weights);
            GC.KeepAlive(Knots);
            GC.KeepAlive(Multiplicities);
        }

        public Pnt2d Pole(int Index)
        {
            Pnt p = Module1.Curve_Pole(_NativeInstance, Index);
            GC.KeepAlive(this);
            return new Pnt2d(p.X, p.Y);
        }

        public void SetPole(int Index, Pnt2d P)
        {
            // The 2D pole is lifted to Z = 0 and sent with weight 0 and the flag false, the same
            // way as the unweighted 3D SetPole.
            Module1.Curve_SetPole(_NativeInstance, Index, new Pnt(P.X, P.Y, 0), 0, false);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Moves the poles Index1..Index2 so that the curve passes through P at U; FirstIndex and
        /// LastIndex give the poles moved (0 when none).
        /// </summary>
        public void MovePoint(double U, Pnt2d P, int Index1, int Index2, ref int FirstIndex, ref int LastIndex)
        {
            // The ref parameters are bound to the native call's out arguments, so whatever
            // FirstIndex and LastIndex held on entry is always overwritten. P is lifted to Z = 0
            // before the call.
            Module1.Curve_MovePoint(_NativeInstance, U, new Pnt(P.X, P.Y, 0), Index1, Index2, out FirstIndex, out LastIndex);
            GC.KeepAlive(this);
        }
    }
}

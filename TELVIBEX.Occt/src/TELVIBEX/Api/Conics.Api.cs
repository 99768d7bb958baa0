using System;

namespace TELVIBEX.Occt
{
    // The gp conics keep the kernel's layout: a 3D frame (gp_Ax2: location, main direction, Y
    // direction, X direction; 96 bytes) or a 2D frame (gp_Ax22d: location, Y direction, X
    // direction; 48 bytes), then the radius, or the major and minor radii.

    public unsafe partial class gp_Circ
    {
        /// <summary>
        /// The main axis: through the centre, normal to the plane.
        /// </summary>
        public Ax1 Axis() => Position().Axis;

        /// <summary>
        /// The X axis: through the centre, towards the parameter's origin.
        /// </summary>
        public Ax1 XAxis()
        {
            var a = Position();
            return new Ax1(a.Location, a.XDirection);
        }

        /// <summary>
        /// The circle of radius theRadius in the plane of theA2, centred on its location; the
        /// parameter runs from its X direction towards its Y direction.
        /// </summary>
        public gp_Circ(Ax2 theA2, double theRadius) : base((global::gp_Circ*)Module1.gp_Conic_Ctor(&theA2, theRadius, theRadius), true)
        {
        }

        public Ax2 Position()
        {
            Ax2 result = *(Ax2*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        public Pnt Location()
        {
            Pnt result = *(Pnt*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class gp_Elips
    {
        /// <summary>
        /// The main axis: through the centre, normal to the plane.
        /// </summary>
        public Ax1 Axis() => Position().Axis;

        /// <summary>
        /// The X axis: through the centre, towards the parameter's origin.
        /// </summary>
        public Ax1 XAxis()
        {
            var a = Position();
            return new Ax1(a.Location, a.XDirection);
        }

        /// <summary>
        /// An ellipse with both radii at the largest real, on the global frame.
        /// </summary>
        public gp_Elips() : this(new Ax2(), double.MaxValue, double.MaxValue)
        {
        }

        /// <summary>
        /// The ellipse on theA2 with its major axis along the X direction. Major must be at least
        /// minor and minor at least 0.
        /// </summary>
        public gp_Elips(Ax2 theA2, double theMajorRadius, double theMinorRadius)
            : base((global::gp_Elips*)Module1.gp_Conic_Ctor(&theA2, theMajorRadius, theMinorRadius), true)
        {
            if (theMinorRadius < 0.0 || theMajorRadius < theMinorRadius)
                throw new ArgumentException("Standard_ConstructionError: gp_Elips() - invalid construction parameters");
        }

        public Ax2 Position()
        {
            Ax2 result = *(Ax2*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        public Pnt Location()
        {
            Pnt result = *(Pnt*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class gp_Circ2d
    {
        /// <summary>
        /// The circle centred on the axis' location, its parameter starting along the axis and
        /// running counter-clockwise when theSense is true, clockwise otherwise.
        /// </summary>
        public gp_Circ2d(Ax2d theXAxis, double theRadius, bool theSense = true)
            : base((global::gp_Circ2d*)Module1.gp_Conic2d_Ctor(theXAxis, theSense, theRadius, theRadius), true)
        {
            if (theRadius < 0.0)
                throw new ArgumentException("Standard_ConstructionError: gp_Circ2d() - radius should be positive number");
        }

        public Pnt2d Location()
        {
            Pnt2d result = *(Pnt2d*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        internal Dir2d XDirection() => *(Dir2d*)((byte*)_NativeInstance + 32);

        internal Dir2d YDirection() => *(Dir2d*)((byte*)_NativeInstance + 16);
    }

    public unsafe partial class gp_Elips2d
    {
        /// <summary>
        /// An ellipse with both radii at the largest real, on the global 2D frame.
        /// </summary>
        public gp_Elips2d() : this(Ax2d.OX, double.MaxValue, double.MaxValue)
        {
        }

        /// <summary>
        /// The ellipse with its major axis along theMajorAxis, its parameter running
        /// counter-clockwise when theIsSense is true, clockwise otherwise.
        /// </summary>
        public gp_Elips2d(Ax2d theMajorAxis, double theMajorRadius, double theMinorRadius, bool theIsSense = true)
            : base((global::gp_Elips2d*)Module1.gp_Conic2d_Ctor(theMajorAxis, theIsSense, theMajorRadius, theMinorRadius), true)
        {
            if (theMinorRadius < 0.0 || theMajorRadius < theMinorRadius)
                throw new ArgumentException("Standard_ConstructionError: gp_Elips2d() - invalid construction parameters");
        }

        public Pnt2d Location()
        {
            Pnt2d result = *(Pnt2d*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        internal Dir2d XDirection() => *(Dir2d*)((byte*)_NativeInstance + 32);

        internal Dir2d YDirection() => *(Dir2d*)((byte*)_NativeInstance + 16);
    }

    /// <summary>
    /// Points and parameters on the elementary curves: U is the angle from the X direction,
    /// P(U) = Location + Major·cos(U)·XDirection + Minor·sin(U)·YDirection, and Parameter gives
    /// back U in [0, 2π) for a point on (or projected onto) the curve.
    /// </summary>
    public unsafe partial class ElCLib
    {
        public static Pnt Value(double U, gp_Circ C) => Value(U, C.Position(), C.Radius(), C.Radius());

        public static Pnt Value(double U, gp_Elips E) => Value(U, E.Position(), E.MajorRadius(), E.MinorRadius());

        public static Pnt2d Value(double U, gp_Circ2d C) => Value(U, C.Location(), C.XDirection(), C.YDirection(), C.Radius(), C.Radius());

        public static Pnt2d Value(double U, gp_Elips2d E) => Value(U, E.Location(), E.XDirection(), E.YDirection(), E.MajorRadius(), E.MinorRadius());

        public static double Parameter(gp_Circ C, Pnt P) => Parameter(C.Position(), P);

        public static double Parameter(gp_Elips E, Pnt P)
        {
            var a = E.Position();
            var v = new Vec(a.Location, P);
            return InZeroTwoPi(Math.Atan2(v.Dot(a.YDirection.ToVec()) * E.MajorRadius(), v.Dot(a.XDirection.ToVec()) * E.MinorRadius()));
        }

        public static double Parameter(gp_Circ2d C, Pnt2d P) => Parameter(C.Location(), C.XDirection(), C.YDirection(), 1.0, 1.0, P);

        public static double Parameter(gp_Elips2d E, Pnt2d P) => Parameter(E.Location(), E.XDirection(), E.YDirection(), E.MajorRadius(), E.MinorRadius(), P);

        internal static Pnt Value(double U, Ax2 a, double major, double minor)
        {
            double c = major * Math.Cos(U), s = minor * Math.Sin(U);
            var l = a.Location;
            var x = a.XDirection;
            var y = a.YDirection;
            return new Pnt(l.X + c * x.X + s * y.X, l.Y + c * x.Y + s * y.Y, l.Z + c * x.Z + s * y.Z);
        }

        internal static double Parameter(Ax2 a, Pnt P)
        {
            var v = new Vec(a.Location, P);
            return InZeroTwoPi(Math.Atan2(v.Dot(a.YDirection.ToVec()), v.Dot(a.XDirection.ToVec())));
        }

        private static Pnt2d Value(double U, Pnt2d l, Dir2d x, Dir2d y, double major, double minor)
        {
            double c = major * Math.Cos(U), s = minor * Math.Sin(U);
            return new Pnt2d(l.X + c * x.X + s * y.X, l.Y + c * x.Y + s * y.Y);
        }

        private static double Parameter(Pnt2d l, Dir2d x, Dir2d y, double major, double minor, Pnt2d P)
        {
            double dx = P.X - l.X, dy = P.Y - l.Y;
            return InZeroTwoPi(Math.Atan2((dx * y.X + dy * y.Y) * major, (dx * x.X + dy * x.Y) * minor));
        }

        private static double InZeroTwoPi(double angle) => angle < 0 ? angle + 2 * Math.PI : angle;
    }

    public unsafe partial class gce_MakeCirc2d
    {
        /// <summary>
        /// The circle through three points, its parameter running from P1 through P2 to P3.
        /// Status is ConfusedPoints when two points coincide and ColinearPoints when the three lie
        /// on one line.
        /// </summary>
        public gce_MakeCirc2d(Pnt2d P1, Pnt2d P2, Pnt2d P3)
        {
            _NativeInstance = (global::gce_Root*)Module1.gce_MakeCirc2d_Ctor(P1, P2, P3);
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// The circle built; throws StdFail_NotDone when the construction failed.
        /// </summary>
        public gp_Circ2d Value()
        {
            if (!IsDone())
                throw new InvalidOperationException("StdFail_NotDone: gce_MakeCirc2d::Value() - no result");
            var circle = (byte*)OcctKernel.Allocate(56);
            Buffer.MemoryCopy((byte*)_NativeInstance + 8, circle, 56, 56);
            GC.KeepAlive(this);
            return new gp_Circ2d((global::gp_Circ2d*)circle);
        }
    }
}

/*
 * Represents an elliptical arc in a 2D sketch, stored as a center, a rotation, two radii, start
 * and end angles in degrees, and two skew angles. Each property setter records undo, invalidates
 * the shape and raises change notifications, including for the derived StartPoint and EndPoint.
 * SetFromPoints fits a circle through three points and writes the fields directly. Geometry is
 * built in two ways: CreateOcctEllipse feeds CalculatePoint and the exact wire that MakeInternal
 * hatches into BRep, while _GetPolylines samples the parametric ellipse itself for display,
 * boolean and path output. In every path the skew is applied last, as a shear using the tangents
 * of the stored skew values.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class ArcCurve : Shape2D, IEngravable
            , IDisplay2DProvider
    {      
        /// <summary>
        /// If the three points cannot be fitted, SetFromPoints changes nothing and the defaults
        /// remain: a 10 by 5 ellipse running from 0 to 90 degrees.
        /// </summary>
        public static ArcCurve Create(Pnt2d start, Pnt2d rim, Pnt2d end)
        {
            var arc = new ArcCurve();
            arc.SetFromPoints(start, rim, end);
            return arc;
        }

        /// <summary>
        /// Rotation, start and end angles are held in degrees and converted with ToRad where used;
        /// the skew fields are passed straight to Math.Tan.
        /// </summary>
        private Pnt2d _Center = Pnt2d.Origin;
        private double _Rotation = 0.0;
        private double _RadiusX = 10.0;
        private double _RadiusY = 5.0;
        private double _StartAngle = 0.0;
        private double _EndAngle = 90.0;
        private double _SkewAngle = 0.0;
        private double _SkewAngleY = 0.0;

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_ArcCenter")]
        [LocalizedDisplayName("Attr_Coordinates")]
        public Pnt2d Center
        {
            get => _Center;
            set
            {
                // The 1e-5 tolerance keeps no-op writes from creating undo entries or
                // notifications.
                if (!_Center.IsEqual(value, 1e-5))
                {
                    SaveUndo(nameof(Center));
                    _Center = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Center));
                    // CenterX and CenterY are views of the same point, and StartPoint and EndPoint
                    // move with the center, so all of them are notified.
                    RaisePropertyChanged(nameof(CenterX));
                    RaisePropertyChanged(nameof(CenterY));
                    RaiseDerivedPropertyChanged();
                }
            }
        }

        public double CenterX
        {
            get => _Center.X;
            // Writes are routed through Center so undo and notification happen in one place.
            set { if (Math.Abs(_Center.X - value) > 1e-5) Center = new Pnt2d(value, _Center.Y); }
        }

        public double CenterY
        {
            get => _Center.Y;
            set { if (Math.Abs(_Center.Y - value) > 1e-5) Center = new Pnt2d(_Center.X, value); }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_ArcCenter")]
        [LocalizedDisplayName("Attr_RotationAngle")]
        public double Rotation
        {
            get => _Rotation;
            set
            {
                if (Math.Abs(_Rotation - value) > 1e-5)
                {
                    SaveUndo(nameof(Rotation));
                    _Rotation = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Rotation));
                    RaiseDerivedPropertyChanged();
                }
            }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_Size")]
        [LocalizedDisplayName("Attr_XAxisRadius")]
        public double RadiusX
        {
            get => _RadiusX;
            set
            {
                // Values below 0.0001 are ignored silently, with no undo entry or notification,
                // which keeps the radius positive.
                if (value < 0.0001) return;
                if (Math.Abs(_RadiusX - value) > 1e-5)
                {
                    SaveUndo(nameof(RadiusX));
                    _RadiusX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(RadiusX));
                    RaiseDerivedPropertyChanged();
                }
            }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_Size")]
        [LocalizedDisplayName("Attr_YAxisRadius")]
        public double RadiusY
        {
            get => _RadiusY;
            set
            {
                if (value < 0.0001) return;
                if (Math.Abs(_RadiusY - value) > 1e-5)
                {
                    SaveUndo(nameof(RadiusY));
                    _RadiusY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(RadiusY));
                    RaiseDerivedPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The getter returns the mean of the two radii, so 10 and 5 read as 7.5; the setter
        /// assigns both radii through their own setters.
        /// </summary>
        public double Radius
        {
            get => (_RadiusX + _RadiusY) / 2.0;
            set
            {
                RadiusX = value;
                RadiusY = value;
            }
        }

        [LocalizedCategory("Attr_Cat_StartPoint")]
        [LocalizedDisplayName("Attr_Coordinates")]
        [ReadOnly(true)]
        public Pnt2d StartPoint
        {
            get => CalculatePoint(_StartAngle);
            // The value is always computed from the angle, so assignments have no effect.
            set { }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_StartPoint")]
        [LocalizedDisplayName("Attr_StartAngle")]
        public double StartAngle
        {
            get => _StartAngle;
            set
            {
                if (Math.Abs(_StartAngle - value) > 1e-5)
                {
                    SaveUndo(nameof(StartAngle));
                    _StartAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(StartAngle));
                    // Only the start point depends on this angle, so only that derived property is
                    // raised.
                    RaisePropertyChanged(nameof(StartPoint));
                }
            }
        }

        [LocalizedCategory("Attr_Cat_EndPoint")]
        [LocalizedDisplayName("Attr_Coordinates")]
        [ReadOnly(true)]
        public Pnt2d EndPoint
        {
            get => CalculatePoint(_EndAngle);
            set { }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_EndPoint")]
        [LocalizedDisplayName("Attr_EndAngle")]
        public double EndAngle
        {
            get => _EndAngle;
            set
            {
                if (Math.Abs(_EndAngle - value) > 1e-5)
                {
                    SaveUndo(nameof(EndAngle));
                    _EndAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(EndAngle));
                    RaisePropertyChanged(nameof(EndPoint));
                }
            }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_Skew")]
        [LocalizedDisplayName("Attr_XSkewAngle")]
        public double SkewAngle
        {
            get => _SkewAngle;
            set
            {
                // The skew angles use a tighter 1e-7 change threshold than the other properties.
                if (Math.Abs(_SkewAngle - value) > 1e-7)
                {
                    SaveUndo(nameof(SkewAngle));
                    _SkewAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngle));
                }
            }
        }

        [SerializeMember]
        [LocalizedCategory("Attr_Cat_Skew")]
        [LocalizedDisplayName("Attr_YSkewAngle")]
        public double SkewAngleY
        {
            get => _SkewAngleY;
            set
            {
                if (Math.Abs(_SkewAngleY - value) > 1e-7)
                {
                    SaveUndo(nameof(SkewAngleY));
                    _SkewAngleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngleY));
                }
            }
        }

        public void SetFromPoints(Pnt2d start, Pnt2d rim, Pnt2d end)
        {
            // If the fit fails, the method returns before touching any field.
            var computor = new gce_MakeCirc2d(start, rim, end);
            if (!computor.IsDone()) return;
            var circ2d = computor.Value();
            _Center = circ2d.Location();
            _RadiusX = circ2d.Radius();
            _RadiusY = circ2d.Radius();
            // The fitted shape is a circle, so the rotation is reset and the angles are measured
            // from the global X axis.
            _Rotation = 0.0;
            // ElCLib.Parameter gives each point's angle on the circle in radians; start is lifted
            // below, and end and rim are lifted into [p1, p1+2π).
            double p1 = ElCLib.Parameter(circ2d, start);
            double p2 = ElCLib.Parameter(circ2d, rim);
            double p3 = ElCLib.Parameter(circ2d, end);
            while (p2 < p1) p2 += Math.PI * 2.0;
            while (p3 < p1) p3 += Math.PI * 2.0;
            // If end comes before rim, the rim lies on the other side, so the arc is reversed. For
            // example, with start at 0, rim at 3π/2 and end at π/2, the result is 90° to 360°,
            // which contains the rim.
            if (p3 < p2) { double t = p1; p1 = p3; p3 = t + Math.PI * 2.0; }
            _StartAngle = p1.ToDeg();
            _EndAngle = p3.ToDeg();
            // Fields were set directly, bypassing the setters, so no undo entry is saved; every
            // affected property is notified here instead.
            Invalidate();
            RaisePropertyChanged(nameof(Center));
            RaisePropertyChanged(nameof(RadiusX));
            RaisePropertyChanged(nameof(RadiusY));
            RaisePropertyChanged(nameof(Rotation));
            RaisePropertyChanged(nameof(StartAngle));
            RaisePropertyChanged(nameof(EndAngle));
            RaiseDerivedPropertyChanged();
        }

        private void RaiseDerivedPropertyChanged()
        {
            RaisePropertyChanged(nameof(StartPoint));
            RaisePropertyChanged(nameof(EndPoint));
        }

        /// <summary>
        /// Returns Origin if the ellipse cannot be built. The shear uses absolute coordinates, so
        /// it pivots about the coordinate origin rather than Center, the same as the other geometry
        /// paths.
        /// </summary>
        private Pnt2d CalculatePoint(double angleDeg)
        {
            if (!CreateOcctEllipse(out gp_Elips2d elips, out double parameterOffset))
                return Pnt2d.Origin;
            var p = ElCLib.Value(angleDeg.ToRad() + parameterOffset, elips);
            if (Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5)
                p = new Pnt2d(p.X + Math.Tan(_SkewAngle) * p.Y, Math.Tan(_SkewAngleY) * p.X + p.Y);
            return p;
        }

        /// <summary>
        /// gp_Elips2d needs major ≥ minor. When RadiusY is larger, the axis is turned 90° and
        /// offset by -π/2 so that angle 0 still lies along the RadiusX direction. For example, with
        /// RadiusX 5, RadiusY 10 and rotation 0, the axis is +Y, and u = -π/2 gives center + (5,
        /// 0).
        /// </summary>
        private bool CreateOcctEllipse(out gp_Elips2d elips, out double parameterOffset)
        {
            elips = new gp_Elips2d();
            parameterOffset = 0.0;
            // Radii are clamped to 0.001. Any construction exception is caught, and the method
            // reports false.
            double safeRadiusX = Math.Max(0.001, _RadiusX);
            double safeRadiusY = Math.Max(0.001, _RadiusY);

            try
            {
                bool rotateMajor = safeRadiusY > safeRadiusX;
                double majorRadius = rotateMajor ? safeRadiusY : safeRadiusX;
                double minorRadius = rotateMajor ? safeRadiusX : safeRadiusY;
                double rot = _Rotation.ToRad();
                if (rotateMajor)
                {
                    rot += Math.PI / 2.0;
                    parameterOffset = -Math.PI / 2.0;
                }

                var dir = new Dir2d(new Vec2d(Math.Cos(rot), Math.Sin(rot)));
                var ax = new Ax2d(_Center, dir);
                elips = new gp_Elips2d(ax, majorRadius, minorRadius);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override ShapeType ShapeType => ShapeType.Sketch;

        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        public ArcCurve()
        {
        }

        /// <summary>
        /// Builds a trimmed OCCT ellipse edge on the XOY plane, wraps it in a wire and applies the
        /// skew as a general transform. It returns null on any failure.
        /// </summary>
        internal TopoDS_Wire CreateExactOutlineForDirectMarking()
        {
            if (!CreateOcctEllipse(out gp_Elips2d elips, out double parameterOffset)) return null;
            try
            {
                var conic = new Geom2d_Ellipse(elips);
                double sa = _StartAngle.ToRad() + parameterOffset;
                double ea = _EndAngle.ToRad() + parameterOffset;
                // Equal angles mean a full ellipse. An end below the start is lifted by 2π so the
                // curve runs counterclockwise; for example, 350° to 10° becomes 350° to 370°.
                if (Math.Abs(ea - sa) < 1e-5)
                    ea += Math.PI * 2.0;
                else if (ea < sa) ea += Math.PI * 2.0;

                var trimmed = new Geom2d_TrimmedCurve(conic, sa, ea);
                var plane = new Geom_Plane(Ax3.XOY);
                var edgeMaker = new BRepBuilderAPI_MakeEdge(trimmed, plane);
                // Throwing here routes a failed edge to the catch block, which returns null.
                if (!edgeMaker.IsDone()) throw new Exception("Edge failed");
                
                TopoDS_Wire wire = new BRepBuilderAPI_MakeWire(edgeMaker.Edge()).Wire();

                if (Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5)
                {
                    // The matrix gives x' = x + tan(skewX)·y, y' = tan(skewY)·x + y, with z and
                    // translation unchanged. This matches the shear in CalculatePoint; if the
                    // transform fails, the unskewed wire is kept.
                    var skewTrsf = new gp_GTrsf();
                    skewTrsf.SetValue(1, 1, 1.0);
                    skewTrsf.SetValue(1, 2, Math.Tan(_SkewAngle));
                    skewTrsf.SetValue(1, 3, 0.0);
                    skewTrsf.SetValue(1, 4, 0.0);
                    skewTrsf.SetValue(2, 1, Math.Tan(_SkewAngleY));
                    skewTrsf.SetValue(2, 2, 1.0);
                    skewTrsf.SetValue(2, 3, 0.0);
                    skewTrsf.SetValue(2, 4, 0.0);
                    skewTrsf.SetValue(3, 1, 0.0);
                    skewTrsf.SetValue(3, 2, 0.0);
                    skewTrsf.SetValue(3, 3, 1.0);
                    skewTrsf.SetValue(3, 4, 0.0);
                    var skewMaker = new BRepBuilderAPI_GTransform(wire, skewTrsf, true);
                    if (skewMaker.IsDone())
                        wire = TopoDS.Wire(skewMaker.Shape());
                }

                return wire;
            }
            catch { return null; }
        }

            /// <summary>
            /// Hatches the exact wire according to Engraving and stores Item1 as BRep. Any failure
            /// clears BRep and returns false, so no stale geometry survives.
            /// </summary>
            protected override bool MakeInternal(MakeFlags flags)
        {
            try
            {
                var wire = CreateExactOutlineForDirectMarking();
                if (wire == null || wire.IsNull()) { BRep = null; return false; }
                
                var hatchResult = HatchBuilder.CreateHatchedShapeStructured(wire, Engraving, true);
                BRep = hatchResult.Item1;
                
                return base.MakeInternal(flags);
            }
            catch (Exception)
            {
                BRep = null;
                return false;
            }
        }

        // ==================== IDisplay2DProvider ====================
        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
            => _GetPolylines(0.01, 4000);

        /// <summary>
        /// Boolean and path output use the caller's tolerance with a cap of 2,000,000 segments,
        /// while display uses a fixed 0.01 and 4000.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
            => _GetPolylines(localTolerance, 2000000);

        public IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance)
            => _GetPolylines(localTolerance, 2000000);

        /// <summary>
        /// Samples center + rotation·(RadiusX cos u, RadiusY sin u), then shears the result. It
        /// returns one polyline of segs+1 points, or an empty list when the segment cap is
        /// exceeded.
        /// </summary>
        private IReadOnlyList<Pnt2d[]> _GetPolylines(double requestedTolerance, int maxSegments)
        {
            var pts = new List<Pnt2d>();
            double rotRad = _Rotation * Math.PI / 180.0;
            double startRad = _StartAngle * Math.PI / 180.0;
            double endRad = _EndAngle * Math.PI / 180.0;
            
            // The wrap order matters. First an end below the start is lifted; then equal angles
            // become a full 2π sweep, so 90° to 90° yields a complete ellipse.
            if (endRad < startRad) endRad += Math.PI * 2;
            if (Math.Abs(endRad - startRad) < 1e-5) endRad += Math.PI * 2;
            double sweep = Math.Abs(endRad - startRad);

            double skewX = Math.Tan(_SkewAngle);
            double skewY = Math.Tan(_SkewAngleY);
            double localTolerance = ManagedCurveTessellator.GetLocalTolerance(1.0, skewX, skewY, 1.0, requestedTolerance);
            // The larger radius is used because it gives the bigger chord error at a given step.
            int peripheralSegments = DisplayArcSegments(
                Math.Max(Math.Abs(_RadiusX), Math.Abs(_RadiusY)),
                sweep,
                localTolerance,
                maxSegments);
            // Zero signals a non-finite or over-cap count, and the caller gets no polylines.
            if (peripheralSegments <= 0) return Array.Empty<Pnt2d[]>();
            int segs = peripheralSegments;

            double cosR = Math.Cos(rotRad);
            double sinR = Math.Sin(rotRad);

            // The loop is inclusive, so both endpoints are emitted exactly.
            for (int k = 0; k <= segs; k++)
            {
                double u = startRad + (endRad - startRad) * k / segs;
                double x = _RadiusX * Math.Cos(u);
                double y = _RadiusY * Math.Sin(u);
                pts.Add(new Pnt2d(_Center.X + x * cosR - y * sinR, _Center.Y + x * sinR + y * cosR));
            }

            if (Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    pts[i] = new Pnt2d(p.X + skewX * p.Y, skewY * p.X + p.Y);
                }
            }
            return new[] { pts.ToArray() };
        }

        /// <summary>
        /// A chord of angle θ on radius r deviates by r(1−cos(θ/2)), so θ = 2·acos(1−tol/r), and
        /// steps are also capped at 6°. For example, with r 10, tol 0.01 and a sweep of π/2, θ is
        /// about 0.0894 and the sweep needs 18 segments, against 15 from the 6° cap, so 18 are
        /// used.
        /// </summary>
        private static int DisplayArcSegments(double radius, double sweep, double tolerance, int maxSegments)
        {
            double maxAngle = radius > tolerance
                ? 2.0 * Math.Acos(Math.Clamp(1.0 - tolerance / radius, -1.0, 1.0))
                : Math.PI / 30.0;
            // Guards against NaN or a near-zero step angle before dividing.
            if (double.IsFinite(maxAngle) == false || maxAngle <= 1e-9)
                maxAngle = Math.PI / 180.0;
            double count = Math.Ceiling(Math.Max(
                sweep / maxAngle,
                sweep / (Math.PI / 30.0)));
            // A count over the cap returns 0 rather than being clamped; otherwise at least 2
            // segments are used.
            if (double.IsFinite(count) == false || count > maxSegments) return 0;
            return Math.Clamp((int)count, 2, maxSegments);
        }

        // ==================== IDisplay2DProvider 实现 ====================
        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

        /// <summary>
        /// Hatch lines come from DirectHatchHelper, using this arc's Engraving settings.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayHatches() => DirectHatchHelper.Hatches(this, Engraving);
    }
}

/*
 * Models a 2D ellipse or elliptic sector through a center point and two rim points. Start and end
 * angles are in degrees, and a direction flag and a seam offset control where the curve starts and
 * which way it runs. Property setters record undo before they write a field, then invalidate the
 * shape and raise change notifications. When the shape belongs to a Model and has no
 * topology-transfer owner, geometry properties go through geometry-specific undo and notification.
 * MakeInternal builds an exact OCCT wire, or a rebuild of TransientCurvePaths, and passes it to
 * the hatch builder, optionally projecting it onto a 3D model. Display polylines are sampled
 * straight from the parametric equation, and drawing transforms map the whole geometry record at
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Geom;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>椭圆对象（Sketch 曲线）</summary>
    [SerializeType]
    public sealed class Ellipse : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, INodeEditable, ICreationPreview
    {
        #region 属性

        /// <summary>
        /// Hatch and 3D settings passed to HatchBuilder and ProjectionHelper in MakeInternal and to
        /// DirectHatchHelper for direct hatches.
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        #region 命令预览
        /// <summary>
        /// Set only by CreatePreview and cleared through ICreationPreview.EndPreview.
        /// </summary>
        public bool IsCreationPreview { get; private set; }
        /// <summary>
        /// Writes the rim fields directly, so no undo or notification is raised. The center keeps
        /// its origin default, RimPoint1 lies on +X and RimPoint2 on +Y, so Rotation starts at 0.
        /// </summary>
        internal static Ellipse CreatePreview(double radiusX, double radiusY) => new Ellipse { IsCreationPreview = true, _RimPoint1 = new Pnt2d(radiusX, 0), _RimPoint2 = new Pnt2d(0, radiusY) };
        void ICreationPreview.EndPreview() => IsCreationPreview = false;
        internal Body CompletePreview(Model owner) => CreationPreview.Complete(this, owner);
        /// <summary>
        /// A detached preview records no undo at all.
        /// </summary>
        protected override void SaveUndo([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "", object value = null)
        {
            if (CreationPreview.IsDetached(this))
                return;
            // Only the four stored geometry names are routed to SaveGeometryUndo. Derived names
            // such as RadiusX never reach here, because their setters pass RimPoint1 or RimPoint2
            // explicitly.
            if (TopologyTransferOwner == null && OwnerDocument is Model &&
                propertyName.Is("CenterPoint", "RimPoint1", "RimPoint2", "EqualRadius"))
                SaveGeometryUndo(propertyName);
            else
                base.SaveUndo(propertyName, value);
        }
        protected override void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // A detached preview still raises the runtime notification so the preview display can
            // refresh, but it skips the geometry and base paths.
            if (CreationPreview.IsDetached(this)) { RaiseRuntimePropertyChanged(propertyName); return; }
            // This list is wider than the one in SaveUndo because derived values such as RadiusX,
            // Rotation and KeepAspectRatio are notified as well.
            if (TopologyTransferOwner == null && OwnerDocument is Model &&
                propertyName.Is("CenterPoint", "EqualRadius", "RimPoint1", "RimPoint2", "CenterX", "CenterY", "RadiusX", "RadiusY", "Rotation", "KeepAspectRatio"))
                RaiseGeometryPropertyChanged(propertyName);
            else
                base.RaisePropertyChanged(propertyName);
        }
        #endregion

        /// <summary>
        /// True while deserializing or while the owning Model's undo handler restores state. The
        /// point setters then compare exact coordinates instead of using the 1e-7 distance
        /// tolerance, so restored values are always written back.
        /// </summary>
        private bool _IsRestoringSize => IsDeserializing || (OwnerDocument as Model)?.UndoHandler.IsRestoring == true;

        [SerializeMember]
        public Pnt2d CenterPoint
        {
            get => _CenterPoint;
            set
            {
                // During a normal edit, moving the center by 5e-8 is ignored as no change. During
                // a restore, any coordinate difference is applied.
                bool changed = _IsRestoringSize
                    ? _CenterPoint.X != value.X || _CenterPoint.Y != value.Y
                    : _CenterPoint.Distance(value) > 1e-7;
                if (changed)
                {
                    // Runs while the field still holds the old value, before the assignment.
                    SaveUndo();
                    _CenterPoint = value;
                    Invalidate();
                    RaisePropertyChanged();
                    // Only the center moves, not the rim points. RadiusX, RadiusY and Rotation are
                    // all measured from the center, so all three change as well.
                    RaisePropertyChanged(nameof(RadiusX));
                    RaisePropertyChanged(nameof(RadiusY));
                    RaisePropertyChanged(nameof(Rotation));
                    RaisePropertyChanged(nameof(CenterX));
                    RaisePropertyChanged(nameof(CenterY));
                }
            }
        }

        public double CenterX
        {
            get => _CenterPoint.X;
            // Changes under 1e-7 are dropped here. Real changes go through CenterPoint so undo and
            // notification happen in one place.
            set { if (Math.Abs(_CenterPoint.X - value) > 1e-7) CenterPoint = new Pnt2d(value, _CenterPoint.Y); }
        }

        public double CenterY
        {
            get => _CenterPoint.Y;
            set { if (Math.Abs(_CenterPoint.Y - value) > 1e-7) CenterPoint = new Pnt2d(_CenterPoint.X, value); }
        }

        /// <summary>
        /// When true, the radius setters keep RadiusX and RadiusY equal, and SetDimensions forces
        /// both rims to the same length.
        /// </summary>
        private bool _EqualRadius = false;
        [SerializeMember]
        public bool EqualRadius
        {
            get => _EqualRadius;
            set
            {
                if (_EqualRadius != value)
                {
                    SaveUndo();
                    _EqualRadius = value;
                    // Switching on snaps RadiusY to RadiusX, except during a restore, where the
                    // stored rim points are already final. Example: radii 10 and 5 become 10 and
                    // 10, with RimPoint2 moved along its own direction.
                    if (_EqualRadius && !_IsRestoringSize && Math.Abs(RadiusX - RadiusY) > 1e-5) { RadiusY = RadiusX; RaisePropertyChanged(nameof(RadiusY)); }
                    Invalidate();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(KeepAspectRatio));
                }
            }
        }

        /// <summary>是否等比例（椭圆模型中与 EqualRadius 等价，供 UI 绑定）。</summary>
        public bool KeepAspectRatio => _EqualRadius;

        /// <summary>
        /// Its distance from the center is RadiusX and its direction is Rotation. Nothing here
        /// keeps it perpendicular to RimPoint2.
        /// </summary>
        [SerializeMember]
        public Pnt2d RimPoint1
        {
            get => _RimPoint1;
            set
            {
                bool changed = _IsRestoringSize
                    ? _RimPoint1.X != value.X || _RimPoint1.Y != value.Y
                    : _RimPoint1.Distance(value) > 1e-7;
                if (changed)
                {
                    SaveUndo();
                    _RimPoint1 = value;
                    Invalidate();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(RadiusX));
                    RaisePropertyChanged(nameof(RadiusY));
                    RaisePropertyChanged(nameof(RimPoint2));
                    RaisePropertyChanged(nameof(Rotation));
                }
            }
        }

        [SerializeMember]
        public Pnt2d RimPoint2
        {
            get => _RimPoint2;
            set
            {
                bool changed = _IsRestoringSize
                    ? _RimPoint2.X != value.X || _RimPoint2.Y != value.Y
                    : _RimPoint2.Distance(value) > 1e-7;
                if (changed)
                {
                    SaveUndo();
                    _RimPoint2 = value;
                    Invalidate();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(RadiusX));
                    RaisePropertyChanged(nameof(RadiusY));
                    RaisePropertyChanged(nameof(RimPoint1));
                    RaisePropertyChanged(nameof(Rotation));
                }
            }
        }

        /// <summary>
        /// Start of a partial ellipse, in degrees from the +X direction. Changes within 1e-5 are
        /// ignored, and there is no exact-compare restore path like the points have.
        /// </summary>
        private double _StartAngle = 0;
        [SerializeMember]
        public double StartAngle
        {
            get => _StartAngle;
            set
            {
                if (Math.Abs(_StartAngle - value) > 1e-5)
                {
                    SaveUndo();
                    _StartAngle = value;
                    Invalidate();
                    RaisePropertyChanged();
                    // IsFullEllipse depends on both angles, so it is notified from either setter.
                    RaisePropertyChanged(nameof(IsFullEllipse));
                }
            }
        }

        /// <summary>
        /// The defaults, start 0 and end 360, make a full ellipse.
        /// </summary>
        private double _EndAngle = 360;
        [SerializeMember]
        public double EndAngle
        {
            get => _EndAngle;
            set
            {
                if (Math.Abs(_EndAngle - value) > 1e-5)
                {
                    SaveUndo();
                    _EndAngle = value;
                    Invalidate();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(IsFullEllipse));
                }
            }
        }

        /// <summary>
        /// Reverses the built edge in CreateExactOutlineForDirectMarking and flips the sampling
        /// direction in BuildManagedPolylines.
        /// </summary>
        private bool _IsClockwise = false;
        [SerializeMember]
        public bool IsClockwise
        {
            get => _IsClockwise;
            set
            {
                if (_IsClockwise != value)
                {
                    SaveUndo();
                    _IsClockwise = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Used only when the ellipse is full. It shifts the start of the closed edge and of the
        /// sampled polyline.
        /// </summary>
        private double _DrawingSeam;
        /// <summary>绘图起点相对参数方程的偏移角（弧度）</summary>
        [SerializeMember]
        public double DrawingSeam
        {
            get => _DrawingSeam;
            set
            {
                // Uses an exact equality check. A NaN value never equals the stored value, so it
                // reaches the finiteness check and throws.
                if (_DrawingSeam == value) return;
                if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
                SaveUndo();
                _DrawingSeam = value;
                Invalidate();
            }
        }

        /// <summary>是否为整圆椭圆（起始角 0，终止角 360）。</summary>
        public bool IsFullEllipse => Math.Abs(_StartAngle) < 1e-5 && Math.Abs(_EndAngle - 360.0) < 1e-5;

        /// <summary>
        /// Derived as the distance from the center to RimPoint1. Setting it moves RimPoint1 along
        /// its current direction and leaves the center fixed.
        /// </summary>
        public double RadiusX
        {
            get => _CenterPoint.Distance(_RimPoint1);
            set
            {
                if (Math.Abs(RadiusX - value) < 1e-7) return;
                // Undo is recorded under RimPoint1 because that is the stored field that changes.
                SaveUndo(nameof(RimPoint1));
                Vec2d dir = new Vec2d(_CenterPoint, _RimPoint1);
                // If RimPoint1 coincides with the center, the direction falls back to +X so the
                // new point is still defined.
                if (dir.SquareMagnitude() < 1e-14) dir = new Vec2d(1, 0);
                // Example: center (0,0), RimPoint1 (3,4) and value 10 give direction (0.6,0.8), so
                // RimPoint1 becomes (6,8).
                _RimPoint1 = _CenterPoint.Translated(dir.Normalized().Multiplied(value));
                // The nested RadiusY setter calls RadiusX = value again, but returns at its
                // tolerance check because the radius already matches, so the recursion stops after
                // one step.
                if (_EqualRadius) { RadiusY = value; RaisePropertyChanged(nameof(RadiusY)); }
                Invalidate();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(RimPoint1));
                RaisePropertyChanged(nameof(RadiusY));
                RaisePropertyChanged(nameof(RimPoint2));
            }
        }

        /// <summary>
        /// Mirror of RadiusX for RimPoint2, falling back to +Y when RimPoint2 coincides with the
        /// center.
        /// </summary>
        public double RadiusY
        {
            get => _CenterPoint.Distance(_RimPoint2);
            set
            {
                if (Math.Abs(RadiusY - value) < 1e-7) return;
                SaveUndo(nameof(RimPoint2));
                Vec2d dir = new Vec2d(_CenterPoint, _RimPoint2);
                if (dir.SquareMagnitude() < 1e-14) dir = new Vec2d(0, 1);
                _RimPoint2 = _CenterPoint.Translated(dir.Normalized().Multiplied(value));
                if (_EqualRadius) { RadiusX = value; RaisePropertyChanged(nameof(RadiusX)); }
                Invalidate();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(RimPoint2));
                RaisePropertyChanged(nameof(RadiusX));
                RaisePropertyChanged(nameof(RimPoint1));
            }
        }

        /// <summary>
        /// Angle in radians from +X to the center→RimPoint1 direction, as returned by
        /// gp_Dir2d.Angle (signed, within ±π).
        /// </summary>
        public double Rotation
        {
            get
            {
                var v = new Vec2d(_CenterPoint, _RimPoint1);
                // A degenerate RimPoint1 reports a rotation of 0.
                if (v.SquareMagnitude() < 1e-14) return 0;
                return new Dir2d(1, 0).Angle(v.ToDir());
            }
            set
            {
                // Rotates both rim points about the center by the difference, which keeps their
                // angle to each other. Example: from 0 to π/2, rim (10,0) becomes (0,10) and rim
                // (0,5) becomes (-5,0).
                double cur = Rotation;
                if (Math.Abs(cur - value) < 1e-7) return;
                SaveUndo(nameof(RimPoint1));
                SaveUndo(nameof(RimPoint2));
                double delta = value - cur;
                _RimPoint1 = _RimPoint1.Rotated(_CenterPoint, delta);
                _RimPoint2 = _RimPoint2.Rotated(_CenterPoint, delta);
                Invalidate();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(RimPoint1));
                RaisePropertyChanged(nameof(RimPoint2));
            }
        }
        /// <summary>
        /// Reports the shape as a Sketch curve.
        /// </summary>
        public override ShapeType ShapeType => ShapeType.Sketch;
        #endregion

        #region 构造方法

        /// <summary>
        /// The default field values give an axis-aligned ellipse at the origin with radii 10 and 5.
        /// </summary>
        private Pnt2d _CenterPoint = Pnt2d.Origin;
        private Pnt2d _RimPoint1 = new Pnt2d(10, 0);
        private Pnt2d _RimPoint2 = new Pnt2d(0, 5);
        /// <summary>
        /// Object initializers write the fields directly, bypassing undo and notification. The
        /// result is always axis-aligned at the origin.
        /// </summary>
        public static Ellipse Create(double rx, double ry) => new Ellipse
        {
            _CenterPoint = Pnt2d.Origin,
            _RimPoint1 = new Pnt2d(rx, 0),
            _RimPoint2 = new Pnt2d(0, ry)
        };
        /// <summary>
        /// The angles are in degrees, matching StartAngle and EndAngle.
        /// </summary>
        public static Ellipse Create(double rx, double ry, double startAngleDeg, double endAngleDeg) => new Ellipse
        {
            _CenterPoint = Pnt2d.Origin,
            _RimPoint1 = new Pnt2d(rx, 0),
            _RimPoint2 = new Pnt2d(0, ry),
            _StartAngle = startAngleDeg,
            _EndAngle = endAngleDeg
        };

        #endregion


        #region 公共方法

        /// <summary>获取椭圆包围盒尺寸。</summary>
        public void GetDimensions(out double width, out double height)
        {
            // 1.0 is returned when no usable shape can be built.
            width = 1.0;
            height = 1.0;
            // The BRep is built lazily by calling Make only when none exists yet.
            if (GetBRep() == null) Make();
            var shape = GetBRep();
            if (shape == null || shape.IsNull()) return;
            var bbox = new Bnd_Box();
            // This measures whatever BRep MakeInternal produced, which is the hatch builder's
            // inner shape or a compound with the 3D model, not just the outline. If BRepBndLib
            // throws, the shape's own BoundingBox is used.
            try
            {
                BRepBndLib.Add(shape, bbox);
            }
            catch { bbox = shape.BoundingBox(); }
            if (bbox.IsVoid()) return;
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            // Clamping to 0.001 keeps SetDimensions from dividing by zero for a flat box.
            width = Math.Max(maxX - minX, 0.001);
            height = Math.Max(maxY - minY, 0.001);
        }

        /// <summary>按包围盒缩放椭圆（保持中心点，按比例缩放主轴）。</summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            // Scaling perpendicular semi-axes by separate X and Y factors gives conjugate
            // semi-diameters that are generally not perpendicular. The helper's major and minor
            // outputs become the new rim offsets.
            void ApplyScaleToRim(double sx, double sy)
            {
                var v1 = new Vec2d(_CenterPoint, _RimPoint1);
                var v2 = new Vec2d(_CenterPoint, _RimPoint2);
                v1 = new Vec2d(v1.X * sx, v1.Y * sy);
                v2 = new Vec2d(v2.X * sx, v2.Y * sy);
                Geom2dUtils.OrthogonalizeConjugateDiameters(v1, v2, out var major, out var minor);
                _RimPoint1 = _CenterPoint.Translated(major);
                _RimPoint2 = _CenterPoint.Translated(minor);
                // With EqualRadius, both rims get the average length, at least 0.001. A degenerate
                // second direction becomes the first direction turned +90°.
                if (_EqualRadius)
                {
                    double r = (_CenterPoint.Distance(_RimPoint1) + _CenterPoint.Distance(_RimPoint2)) * 0.5;
                    if (r < 0.001) r = 0.001;
                    Vec2d dir1 = new Vec2d(_CenterPoint, _RimPoint1);
                    if (dir1.SquareMagnitude() < 1e-14) dir1 = new Vec2d(1, 0);
                    _RimPoint1 = _CenterPoint.Translated(dir1.Normalized().Multiplied(r));
                    Vec2d dir2 = new Vec2d(_CenterPoint, _RimPoint2);
                    if (dir2.SquareMagnitude() < 1e-14) dir2 = new Vec2d(-dir1.Y, dir1.X);
                    _RimPoint2 = _CenterPoint.Translated(dir2.Normalized().Multiplied(r));
                }
            }

            // Negative sizes are treated as positive, and tiny ones are raised to 0.001.
            newWidth = Math.Abs(newWidth);
            newHeight = Math.Abs(newHeight);
            if (newWidth < 0.001) newWidth = 0.001;
            if (newHeight < 0.001) newHeight = 0.001;
            GetDimensions(out double currentWidth, out double currentHeight);
            // A degenerate current box leaves the shape unchanged.
            if (currentWidth < 0.001 || currentHeight < 0.001) return;
            double scaleX = newWidth / currentWidth;
            double scaleY = newHeight / currentHeight;
            // Using the smaller factor on both axes keeps a circle inside the requested box.
            // Example: current 20×10, request 40×15, factors 2 and 1.5 give 1.5 on both, so the
            // result is 30×15.
            if (_EqualRadius) scaleY = scaleX = Math.Min(scaleX, scaleY);
            // Factors within 0.0001 of 1 are treated as no change, and no undo is recorded.
            if (Math.Abs(scaleX - 1) < 0.0001 && Math.Abs(scaleY - 1) < 0.0001) return;
            // Undo is recorded under both rim names before ApplyScaleToRim overwrites the fields.
            SaveUndo(nameof(RimPoint1));
            SaveUndo(nameof(RimPoint2));
            ApplyScaleToRim(scaleX, scaleY);
            Invalidate();
            // The box is measured again. At most one correction pass runs, and only when either
            // axis is off by more than 0.2%.
            GetDimensions(out double afterWidth, out double afterHeight);
            if (afterWidth > 0.001 && afterHeight > 0.001)
            {
                double correctionX = newWidth / afterWidth;
                double correctionY = newHeight / afterHeight;
                if (_EqualRadius) correctionY = correctionX = Math.Min(correctionX, correctionY);
                if (Math.Abs(correctionX - 1) > 0.002 || Math.Abs(correctionY - 1) > 0.002)
                {
                    ApplyScaleToRim(correctionX, correctionY);
                    Invalidate();
                }
            }
            // The fields were written directly, so notifications are raised here rather than by
            // the setters.
            RaisePropertyChanged(nameof(CenterPoint));
            RaisePropertyChanged(nameof(RimPoint1));
            RaisePropertyChanged(nameof(RimPoint2));
            RaisePropertyChanged(nameof(RadiusX));
            RaisePropertyChanged(nameof(RadiusY));
            RaisePropertyChanged(nameof(Rotation));
        }


        /// <summary>
        /// 获取对象包围盒最小值
        /// </summary>
        /// <param name="minX">最小X坐标</param>
        /// <param name="minY">最小Y坐标</param>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            // (0,0) is returned when no usable shape exists.
            minX = 0.0;
            minY = 0.0;

            // 确保已生成 BRep
            if (GetBRep() == null) Make();

            var shape = GetBRep();
            if (shape == null || shape.IsNull()) return;

            Bnd_Box bbox = new Bnd_Box();
            try
            {
                BRepBndLib.Add(shape, bbox);
            }
            catch
            {
                bbox = shape.BoundingBox();
            }

            if (bbox.IsVoid()) return;

            double minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            // Only minX and minY reach the caller. The other extents are discarded.
            bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        }

        // --- 几何辅助方法 ---
        /// <summary>判断是否为圆（lx==ly 且 点积≈0 判据），并给出圆定义</summary>
        private bool _TryGetCircleDefinition(out Pnt center3d, out Ax2 axis, out double radius, out double axisRotation)
        {
            // The axis outputs get defaults even when the method returns false.
            center3d = new Pnt(_CenterPoint.X, _CenterPoint.Y, 0.0);
            axis = new Ax2(center3d, Dir.DZ, Dir.DX);
            radius = 0.0; axisRotation = 0.0;

            var v1 = new Vec2d(_CenterPoint, _RimPoint1);
            var v2 = new Vec2d(_CenterPoint, _RimPoint2);

            double d1 = v1.Magnitude();
            double d2 = v2.Magnitude();
            // A rim point at the center means there is no circle.
            if (d1 < 1e-9 || d2 < 1e-9) return false;

            // The tolerances are relative: 1e-7 of the longer length, and 1e-7 of the product of
            // the lengths for the dot product. Example: lengths 10 and 10.0000005 differ by 5e-7,
            // which is below 1e-6, so this is a circle.
            double radiusEps = Math.Max(d1, d2) * 1e-7;
            double crossEps = d1 * d2 * 1e-7;
            if (Math.Abs(d1 - d2) > radiusEps || Math.Abs(v1.Dot(v2)) > crossEps) return false;

            radius = (d1 + d2) * 0.5;

            var xAxis = v1.ToDir();
            // Circle parameter 0 lies on RimPoint1. axisRotation converts the +X-based angles into
            // circle parameters.
            axisRotation = Math.Atan2(xAxis.Y, xAxis.X);
            axis = new Ax2(center3d, Dir.DZ, new Dir(xAxis.X, xAxis.Y, 0));
            return true;
        }

        /// <summary>
        /// 生成精确的参数几何（Wire），用于直接打标：
        /// - 圆（lx==ly 且 两轴正交）：用 gp_Circ；
        /// - 一般椭圆：用 Geom2dUtils.MakeEllipse → gp_Elips2d → Geom_Ellipse；
        /// - 整椭圆输出单条闭合边（起点按 DrawingSeam 偏移），部分椭圆用两条过圆心的直线闭合成扇形。
        /// </summary>
        internal TopoDS_Wire CreateExactOutlineForDirectMarking()
        {
            // Any OCCT exception gives null, which MakeInternal treats as a failed build.
            try
            {
                TopoDS_Wire w;
                if (_TryGetCircleDefinition(out var center3d, out var axis, out var radius, out var axisRotation))
                {
                    var circle = new gp_Circ(axis, radius);
                    if (IsFullEllipse)
                    {
                        // With no seam, the circle's own full range is used. Otherwise the edge
                        // runs from the seam to seam+2π, so the closed edge starts at the seam.
                        var edgeMaker = _DrawingSeam == 0
                            ? new BRepBuilderAPI_MakeEdge(circle)
                            : new BRepBuilderAPI_MakeEdge(circle, _DrawingSeam, _DrawingSeam + Math.PI * 2);
                        if (!edgeMaker.IsDone()) return null;
                        var circleEdge = edgeMaker.Edge();
                        // Reversing the edge makes the wire run clockwise.
                        if (_IsClockwise)
                            circleEdge.Reverse();
                        w = new BRepBuilderAPI_MakeWire(circleEdge).Wire();
                    }
                    else
                    {
                        // Example: start 90°, end 0° and axisRotation 0 give p0=π/2 and p1=0.
                        // Because p1<p0, p1 becomes 2π, a 270° sweep.
                        double p0 = _StartAngle.ToRad() - axisRotation;
                        double p1 = _EndAngle.ToRad() - axisRotation;
                        if (p1 < p0) p1 += Math.PI * 2.0;
                        // Equal start and end angles, such as 30° and 30°, produce a full 2π sweep
                        // instead of an empty arc.
                        if (Math.Abs(p1 - p0) < 1e-5) p1 += Math.PI * 2.0;

                        // Clockwise builds the complementary range p1..p0+2π and then reverses it.
                        // Example: start 0°, end 90° builds π/2..2π, which reversed runs clockwise
                        // from 0° to 90°.
                        double fp = _IsClockwise ? p1 : p0;
                        double lp = _IsClockwise ? (p0 + Math.PI * 2.0) : p1;
                        var arcMaker = new BRepBuilderAPI_MakeEdge(circle, fp, lp);
                        if (!arcMaker.IsDone()) return null;
                        var arcEdge = arcMaker.Edge();
                        if (_IsClockwise)
                            arcEdge.Reverse();
                        // The sector is closed as center→start point, then the arc, then end
                        // point→center. The arc's first vertex is at p0 for either direction.
                        var pStart = ElCLib.Value(p0, circle);
                        var pEnd = ElCLib.Value(p1, circle);
                        var sl1 = new BRepBuilderAPI_MakeEdge(center3d, pStart);
                        var sl2 = new BRepBuilderAPI_MakeEdge(pEnd, center3d);
                        var closeWire = new BRepBuilderAPI_MakeWire();
                        closeWire.Add(sl1.Edge());
                        closeWire.Add(arcEdge);
                        closeWire.Add(sl2.Edge());
                        if (!closeWire.IsDone()) return null;
                        w = closeWire.Wire();
                    }
                }
                else
                {
                    // The general ellipse comes from the three points. A null result aborts the
                    // outline.
                    var ellipse2d = Geom2dUtils.MakeEllipse(_CenterPoint, _RimPoint1, _RimPoint2);
                    if (ellipse2d is null) return null;

                    // The major axis reported by the 2D ellipse sets the X direction of the 3D
                    // ellipse and locX below, rather than RimPoint1's direction.
                    var center2 = ellipse2d.Location();
                    var xAxis2 = ellipse2d.XAxis().Direction;
                    double major = ellipse2d.MajorRadius();
                    double minor = ellipse2d.MinorRadius();

                    var center3 = new Pnt(center2.X, center2.Y, 0.0);
                    var axisDir = new Dir(xAxis2.X, xAxis2.Y, 0.0);
                    var zAxisDir = Dir.DZ;
                    var geomEllipse = new Geom_Ellipse(new Ax2(center3, zAxisDir, axisDir), major, minor);

                    if (IsFullEllipse)
                    {
                        var edgeMaker = _DrawingSeam == 0
                            ? new BRepBuilderAPI_MakeEdge(geomEllipse)
                            : new BRepBuilderAPI_MakeEdge(geomEllipse, _DrawingSeam, _DrawingSeam + Math.PI * 2);
                        if (!edgeMaker.IsDone()) return null;
                        var ellipseEdge = edgeMaker.Edge();
                        if (_IsClockwise)
                            ellipseEdge.Reverse();
                        w = new BRepBuilderAPI_MakeWire(ellipseEdge).Wire();
                    }
                    else
                    {
                        double locX = 0.0;
                        locX = System.Math.Atan2(xAxis2.Y, xAxis2.X);
                        // For a non-circular ellipse, the degrees become the ellipse's parametric
                        // angle after removing the axis direction. The point at p0 is therefore
                        // generally not on the ray at StartAngle from the center.
                        double p0 = _StartAngle.ToRad() - locX;
                        double p1 = _EndAngle.ToRad() - locX;
                        if (p1 < p0) p1 += Math.PI * 2.0;
                        if (Math.Abs(p1 - p0) < 1e-5) p1 += Math.PI * 2.0;

                        double fp = _IsClockwise ? p1 : p0;
                        double lp = _IsClockwise ? (p0 + Math.PI * 2.0) : p1;
                        // Same clockwise trimming as the circle branch, applied to a trimmed Geom
                        // curve.
                        var trimmed = new Geom_TrimmedCurve(geomEllipse, fp, lp);
                        var arcMaker = new BRepBuilderAPI_MakeEdge((Geom_Curve)trimmed);
                        if (!arcMaker.IsDone()) return null;
                        var arcEdge = arcMaker.Edge();
                        if (_IsClockwise)
                            arcEdge.Reverse();

                        var pStart = geomEllipse.Value(p0);
                        var pEnd = geomEllipse.Value(p1);
                        var sl1 = new BRepBuilderAPI_MakeEdge(center3, pStart);
                        var sl2 = new BRepBuilderAPI_MakeEdge(pEnd, center3);
                        var closeWire = new BRepBuilderAPI_MakeWire();
                        closeWire.Add(sl1.Edge());
                        closeWire.Add(arcEdge);
                        closeWire.Add(sl2.Edge());
                        if (!closeWire.IsDone()) return null;
                        w = closeWire.Wire();
                    }
                }
                return w;
            }
            catch { return null; }
        }

        #endregion

        #region 布尔运算
        /// <summary>
        /// 构建輪廓形狀
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            try
            {
                TopoDS_Shape w;
                // Non-empty transient paths from boolean editing replace the exact outline.
                if (TransientCurvePaths?.Count > 0)
                {
                    w = Boolean2DTool.RebuildAsWires(TransientCurvePaths, false);
                }
                else
                {
                    w = CreateExactOutlineForDirectMarking();
                }
                if (w == null || w.IsNull())
                {
                    BRep = null;
                    return false;
                }

                // Of the three structured shapes, only the inner one is kept as BRep.
                var (inner, basic, outer) = HatchBuilder.CreateHatchedShapeStructured(w, Engraving);
                BRep = inner;

                // 如果启用3D模式且模型不是斜面/柱面，需要构建3D浮雕光栅
                if (Engraving.Enable3D && Engraving.Model3D != null && Engraving.Model3D is not SlopeModel && Engraving.Model3D is not CylinderModel)
                {
                    var bbox = new Bnd_Box();
                    BRepBndLib.Add(BRep, bbox);
                    if (!bbox.IsVoid())
                    {
                        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                        bbox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                        // The model is centered on the flat BRep's box at z=0 and is 4 larger in
                        // each direction.
                        var center = new Pnt((xmin + xmax) / 2, (ymin + ymax) / 2, 0);

                        var trsf = Body?.GetTransformation() ?? Trsf.Identity;
                        var model3D = Engraving.Model3D.MakeShape(xmax - xmin + 4, ymax - ymin + 4, center, trsf);

                        if (model3D != null)
                        {
                            // 计算3D贴合刀路：基于实体3D网格 + 2D Hatch刀路方向
                            var projectedHatch = ProjectionHelper.ProjectForEngraving(model3D, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);

                            // 创建包含贴合刀路和3D模型的组合形状
                            var builder = new BRep_Builder();
                            var compound = new TopoDS_Compound();
                            builder.MakeCompound(compound);

                            // 添加贴合刀路
                            builder.Add(compound, projectedHatch ?? BRep);

                            // 需要渲染时也输出模型显示网格
                            if (Engraving.Model3D.ShouldRender)
                                builder.Add(compound, model3D);

                            // 更新BRep为组合形状
                            BRep = compound;
                        }
                    }
                }

                // The base build runs last, with BRep already set.
                return base.MakeInternal(flags);
            }
            catch (System.Exception)
            {
                // Any exception leaves no BRep and reports failure.
                BRep = null;
                return false;
            }
        }
        #endregion

        #region 预览
        /// <summary>按「曲线采样 + 折线可见性」输出主显示 2D 线。</summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        {
            // Uses a 0.01 chord tolerance. If more than 4000 segments would be needed, nothing is
            // drawn.
            return BuildManagedPolylines(chordTolerance: 0.01, maxSegments: 4000);
        }

        /// <summary>布尔求值：local 单位采样，容差由布尔链统一提供。</summary>
        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
            => BuildManagedPolylines(localTolerance, maxSegments: 2_000_000);

        /// <summary>按参数方程直接采样折线，不经过 BRep 构造。</summary>
        private IReadOnlyList<Pnt2d[]> BuildManagedPolylines(double chordTolerance, int maxSegments)
        {
            // Transient boolean paths take priority here, as they do in MakeInternal.
            if (TransientCurvePaths?.Count is > 0)
                return Boolean2DTool.BuildDisplayPolylines(TransientCurvePaths);

            // RimPoint2's distance is used as the semi-axis perpendicular to RimPoint1, whatever
            // RimPoint2's actual direction. Radii are floored at 1e-9.
            double rx = Math.Max(RadiusX, 1e-9), ry = Math.Max(RadiusY, 1e-9);
            double rotation = Rotation;
            double cosRot = Math.Cos(rotation), sinRot = Math.Sin(rotation);
            double cx = _CenterPoint.X, cy = _CenterPoint.Y;
            Pnt2d OnEllipse(double t)
            {
                double x = rx * Math.Cos(t), y = ry * Math.Sin(t);
                return new Pnt2d(cx + x * cosRot - y * sinRot, cy + x * sinRot + y * cosRot);
            }
            if (IsFullEllipse)
            {
                int n = EllipseSegments(rx, ry, 2 * Math.PI, chordTolerance, maxSegments);
                if (n == 0) return Array.Empty<Pnt2d[]>();
                // When the X radius is shorter, sampling starts at RimPoint2's angle relative to
                // the rotation, so the first point lies on the longer axis.
                double zero = rx < ry
                    ? Math.Atan2(_RimPoint2.Y - cy, _RimPoint2.X - cx) - rotation
                    : 0;
                var points = new Pnt2d[n + 1];
                for (int i = 0; i < n; i++)
                    points[i] = OnEllipse(zero + _DrawingSeam + (_IsClockwise ? -1 : 1) * 2 * Math.PI * i / n);
                // The first point is repeated to close the polyline.
                points[n] = points[0];
                return new[] { points };
            }
            // Same degree-to-parameter conversion and wrap rules as the exact outline.
            double p0 = _StartAngle.ToRad() - rotation, p1 = _EndAngle.ToRad() - rotation;
            if (p1 < p0) p1 += Math.PI * 2;
            if (Math.Abs(p1 - p0) < 1e-5) p1 += Math.PI * 2;
            double fp = _IsClockwise ? p1 : p0, lp = _IsClockwise ? p0 + Math.PI * 2 : p1;
            int count = EllipseSegments(rx, ry, lp - fp, chordTolerance, maxSegments);
            if (count == 0) return Array.Empty<Pnt2d[]>();
            var center = new Pnt2d(cx, cy);
            // The sector polyline starts and ends at the center. The capacity is the count+1 arc
            // points plus the two center points.
            var arc = new List<Pnt2d>(count + 3) { center };
            for (int i = 0; i <= count; i++)
            {
                // lp is p0+2π, so clockwise sampling starts at the start angle and decreases
                // toward fp.
                double t = _IsClockwise ? lp - (lp - fp) * i / count : fp + (lp - fp) * i / count;
                arc.Add(OnEllipse(t));
            }
            arc.Add(center);
            return new[] { arc.ToArray() };
        }

        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);
        public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
            => DirectHatchHelper.Hatches(this, Engraving);

        /// <summary>
        /// The result is the larger of two counts: 72 per full turn scaled by the sweep, and the
        /// count that keeps the sagitta within tolerance, using the larger radius with a step of
        /// 2·acos(1−tol/r). Example: r=10, tol=0.01 gives 71 per turn, so 72 is used. r=100 gives
        /// 223.
        /// </summary>
        private static int EllipseSegments(double rx, double ry, double sweepRad, double chordTolerance, int maxSegments)
        {
            int minI = (int)Math.Ceiling(72 * sweepRad / (2 * Math.PI));
            double r = Math.Max(rx, ry);
            // A non-finite or non-positive tolerance falls back to 0.01.
            double tol = double.IsFinite(chordTolerance) && chordTolerance > 0 ? Math.Max(chordTolerance, 1e-12) : 0.01;
            // If the radius is no larger than the tolerance, only the angular minimum applies.
            double eleByTol = r > tol ? Math.Ceiling(sweepRad / (2 * Math.Acos(1 - tol / r))) : minI;
            double raw = Math.Max(minI, eleByTol);
            // Returning 0 makes the callers return an empty list.
            if (!double.IsFinite(raw) || raw > maxSegments)
                return 0;  // 采样太多就让它不显示
            // A sweep never gets fewer than 12 segments.
            return Math.Max(12, (int)raw);
        }
        #endregion

        #region 布尔运算/曲线编辑 (统一使用 Boolean2DTool)
        /// <summary>
        /// When non-empty, these paths override both the built wire and the display polylines.
        /// </summary>
        public List<Boolean2DTool.CurvePath> TransientCurvePaths { get; set; } = null;
        public List<Boolean2DTool.CurvePath> GetCurvePaths()
        {
            var res = new List<Boolean2DTool.CurvePath>();
            Geom2d_Curve tc;
            // The circle's axis follows RimPoint1, so the converted curve starts at RimPoint1.
            if (_TryGetCircleDefinition(out _, out _, out double radius, out _))
            {
                var v1 = new Vec2d(_CenterPoint, _RimPoint1);
                tc = new Geom2d_Circle(new Ax2d(CenterPoint, v1.ToDir()), radius);
            }
            else
            {
                // 先建 Geom2d_Ellipse，再 ShapeConstruct.ConvertCurveToBSpline 转 B 样条（0..2π，tol 0.001，max 100，3 段）。
                using var ellipseCurve2d = Geom2dUtils.MakeEllipse(_CenterPoint, _RimPoint1, _RimPoint2);
                if (ellipseCurve2d is null) return res;
                tc = new Geom2d_Ellipse(ellipseCurve2d);
            }
            // The range 0..2π always covers the whole closed curve, so StartAngle and EndAngle do
            // not affect the path. It is always marked closed.
            var spline = ShapeConstruct.ConvertCurveToBSpline(tc,
                0.0, Math.PI * 2, 0.001, GeomAbs_Shape.GeomAbs_C1, 100, 3);
            if (spline is null) return res;
            // Splits the B-spline into Bezier arcs, each mapped to one path segment.
            var toBezier = new Geom2dConvert_BSplineCurveToBezierCurve(spline, spline.FirstParameter(), spline.LastParameter(), 0.001);
            var p = new Boolean2DTool.CurvePath { IsClosed = true, OperandIndex = 0 };
            for (int i = 1; i <= toBezier.NbArcs(); i++)
            {
                var arc = toBezier.Arc(i);
                // Arcs of degree above 3 are dropped.
                if (arc.Degree() > 3) continue; // Bezier3Segment patchable up to degree 3
                var p0 = arc.StartPoint();
                var p3 = arc.EndPoint();
                if (arc.Degree() == 1) p.Segments.Add(new Boolean2DTool.LineSegment(p0, p3));
                else if (arc.Degree() == 2)
                {
                    var pmid = arc.Pole(2);
                    // Raises a quadratic to a cubic: P1=P0+⅔(Q−P0) and P2=P3+⅔(Q−P3). Example: P0
                    // (0,0), Q (3,3), P3 (6,0) give (2,2) and (4,2).
                    var x3 = p0.X + (2.0/3.0)*(pmid.X - p0.X); var x2 = p3.X + (2.0/3.0)*(pmid.X - p3.X);
                    var y3 = p0.Y + (2.0/3.0)*(pmid.Y - p0.Y); var y2 = p3.Y + (2.0/3.0)*(pmid.Y - p3.Y);
                    p.Segments.Add(new Boolean2DTool.Bezier3Segment(p0, new Pnt2d(x3, y3), new Pnt2d(x2, y2), p3));
                }
                else // degree == 3: native Bezier3 control polygon
                {
                    p.Segments.Add(new Boolean2DTool.Bezier3Segment(p0, arc.Pole(2), arc.Pole(3), p3));
                }
            }
            res.Add(p);
            return res;
        }
        public void SetCurvePaths(List<Boolean2DTool.CurvePath> paths) { }
        #endregion
        #region IDisplay2DProvider 成员

        /// <summary>
        /// The display reports no scale or skew of its own.
        /// </summary>
        public double ScaleX => 1.0;
        public double ScaleY => 1.0;
        public double SkewAngle => 0.0;
        public double SkewAngleY => 0.0;

        #endregion
        /// <summary>
        /// Scaling is done on the body's pose through DimensionDrawingTransform, not on the rim
        /// points.
        /// </summary>
        public void ScaleAboutDrawingPoint(Pnt anchor, double sx, double sy)
            => DimensionDrawingTransform.TryApply(Body, anchor, Affine2D.Scale(sx, sy));

        /// <summary>
        /// Reads the current geometry record and records undo only for fields that differ, before
        /// InstallRoundGeometry overwrites them. Then it invalidates and queues notifications.
        /// </summary>
        internal void InstallDrawingTransform(PlanarDrawingTransform change, RoundPrimitiveGeometry next)
        {
            var old=RoundPrimitiveGeometry.Read(this);
            if(next!=old)
            {
                if(!next.Center.Equals(old.Center))SaveUndo(nameof(CenterPoint));
                if(!next.First.Equals(old.First))SaveUndo(nameof(RimPoint1));
                if(!next.Second.Equals(old.Second))SaveUndo(nameof(RimPoint2));
                if(next.Equal!=old.Equal)SaveUndo(nameof(EqualRadius));
                if(next.StartAngle!=old.StartAngle)SaveUndo(nameof(StartAngle));
                if(next.EndAngle!=old.EndAngle)SaveUndo(nameof(EndAngle));
                if(next.Clockwise!=old.Clockwise)SaveUndo(nameof(IsClockwise));
                if(next.Seam!=old.Seam)SaveUndo(nameof(DrawingSeam));
                InstallRoundGeometry(next);Invalidate();NotifyRoundGeometry();
            }
            // The pose is applied even when the geometry record is unchanged.
            change.SetPose(Body);
        }

        internal RoundPrimitiveGeometry MapDrawingGeometry(Affine2D map, RoundPrimitiveGeometry before, bool horizontalFrame, out double turn)
        {
            double angle;
            double hintA, hintB;
            // A circle uses RimPoint1's angle and the same radius for both axis hints.
            if(_TryGetCircleDefinition(out _,out var axis,out var circleRadius,out angle)){ hintA=circleRadius;hintB=circleRadius; }
            else
            {
                using var original=Geom2dUtils.MakeEllipse(_CenterPoint,_RimPoint1,_RimPoint2);
                if(original is null)throw new InvalidOperationException("The ellipse has no finite axes.");
                // A non-circular ellipse takes its axis angle and radii from the 2D ellipse. If
                // none can be built, the method throws.
                var xAxis=original.XAxis().Direction;angle=Math.Atan2(xAxis.Y,xAxis.X);
                hintA=original.MajorRadius();hintB=original.MinorRadius();
            }
            double ca=Math.Cos(angle),sa=Math.Sin(angle);
            // vA is the major semi-axis and vB the minor one turned +90°, both mapped through the
            // affine map.
            var vA=map.TransformVector(hintA*ca,hintA*sa);
            var vB=map.TransformVector(-hintB*sa,hintB*ca);
            // Dividing by the largest component before taking the cross product avoids overflow
            // and underflow. A zero or non-finite result means the map flattened the curve into a
            // line.
            double scale=Math.Max(Math.Max(Math.Abs(vA.X),Math.Abs(vA.Y)),Math.Max(Math.Abs(vB.X),Math.Abs(vB.Y)));
            double stableCross=vA.X/scale*(vB.Y/scale)-vA.Y/scale*(vB.X/scale);
            if(stableCross==0 || !double.IsFinite(stableCross))throw new ArgumentException("变换后的圆或椭圆退化为直线，无法保留闭合曲线。");
            PlanarEllipseAxes ellipseAxes = PlanarEllipseAxes.From(new Vec2d(vA.X, vA.Y), new Vec2d(vB.X, vB.Y));
            double radiusA = ellipseAxes.Major.Magnitude(), radiusB = ellipseAxes.Minor.Magnitude();
            if(!(radiusA > 0) || !(radiusB > 0) || !double.IsFinite(radiusA + radiusB))
                throw new ArgumentException("The transformed conic has a zero or invalid radius.");
            double rotation=Math.Atan2(ellipseAxes.Major.Y,ellipseAxes.Major.X);
            // In a horizontal frame, turn is the rotation's remainder against π/2, within ±π/4.
            // Example: rotation 100° gives turn 10° and relativeAngle 90°.
            turn=horizontalFrame?Math.IEEERemainder(rotation,Math.PI/2):0;
            double relativeAngle=rotation-turn;
            // Chooses which radius runs along the frame's X axis. With relativeAngle 90°, sin
            // dominates, so the minor radius goes on X.
            bool useHint=Math.Abs(Math.Cos(relativeAngle))>=Math.Abs(Math.Sin(relativeAngle));
            double centralized=useHint?radiusA:radiusB, companion=useHint?radiusB:radiusA;
            // Equal survives only if it was set before and the mapped radii agree within 1e-12
            // relative.
            bool equal=before.Equal && Math.Abs(radiusA-radiusB)<=radiusA*1e-12;
            if(equal)centralized=companion=(radiusA+radiusB)/2;
            var center=ArrayAffineMath.Point(map,before.Center.X,before.Center.Y);
            // In a horizontal frame, the center is rotated by −turn about the origin to match axes
            // placed along X and Y.
            if(horizontalFrame && turn!=0)center=center.Rotated(Pnt2d.Origin,-turn);
            var first = horizontalFrame ? new Pnt2d(center.X + centralized, center.Y) : center.Translated(ellipseAxes.Major);
            var second = horizontalFrame ? new Pnt2d(center.X, center.Y + companion) : center.Translated(ellipseAxes.Minor);
            // Stored angle is 0 when the X axis is the longer one, π/2 otherwise, or the true
            // rotation outside a horizontal frame.
            double storedAngle=horizontalFrame ? (centralized>=companion?0:Math.PI/2) : rotation;
            double sign=ellipseAxes.Reversed ? -1 : 1;
            // Maps an old parameter to a new one: subtract the axes' phase, flip the sign if the
            // orientation reversed, then add relativeAngle minus storedAngle.
            double Parameter(double old)=>relativeAngle-storedAngle+sign*(old-ellipseAxes.Phase);
            // Converts the old degrees into a parameter against the old axis angle, maps it, adds
            // storedAngle, and wraps the result into [0,360). Adding 360 before the second %
            // handles negative remainders.
            double Degrees(double old)=>(360+(storedAngle+Parameter(old*Math.PI/180-angle))*180/Math.PI%360)%360;
            // Copies the record and overrides the geometry. Full ellipses keep their angles and
            // remap the seam, wrapped to ±π. Clockwise flips whenever the axes reversed.
            return before with {
                Center=center,First=first,Second=second,Equal=equal,
                CircleX=horizontalFrame?centralized:null, CircleY=horizontalFrame?companion:null,
                StartAngle=IsFullEllipse?before.StartAngle:Degrees(before.StartAngle),
                EndAngle=IsFullEllipse?before.EndAngle:Degrees(before.EndAngle),
                Clockwise=ellipseAxes.Reversed!=before.Clockwise,
                Seam=IsFullEllipse?Math.IEEERemainder(Parameter(before.Seam),Math.PI*2):before.Seam
            };
        }

        internal void InstallRoundGeometry(RoundPrimitiveGeometry data)
        {
            // Writes every field directly with no undo or notification. CircleX and CircleY are
            // not stored, and callers must invalidate and notify, as InstallDrawingTransform does.
            _CenterPoint=data.Center;_RimPoint1=data.First;_RimPoint2=data.Second;_EqualRadius=data.Equal;
            _StartAngle=data.StartAngle;_EndAngle=data.EndAngle;_IsClockwise=data.Clockwise;_DrawingSeam=data.Seam;
        }

        internal void NotifyRoundGeometry()
        {
            // Runtime invalidation and the per-property geometry notifications are queued through
            // ObjectEditTransaction.
            ObjectEditTransaction.Notify(InvalidateRuntime);
            // Each iteration has its own field variable, so each queued lambda raises its own
            // property name.
            foreach (string field in new[]
            {
                nameof(CenterPoint), nameof(CenterX), nameof(CenterY), nameof(RimPoint1), nameof(RimPoint2),
                nameof(RadiusX), nameof(RadiusY), nameof(Rotation), nameof(EqualRadius), nameof(KeepAspectRatio),
                nameof(StartAngle), nameof(EndAngle), nameof(IsFullEllipse), nameof(IsClockwise)
            })
                ObjectEditTransaction.Notify(() => RaiseGeometryPropertyChanged(field));
        }
    }
}

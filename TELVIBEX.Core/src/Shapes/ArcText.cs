/*
 * Lays text out around a circle centred on the origin and turns that circular layout into an
 * elliptical, scaled, skewed or mirrored shape. MakeInternal builds the circle edge and lets the
 * base Text class place glyphs on it with the base's own scale and skew forced to identity. It
 * keeps that untransformed result in _BaseCompound, then passes text and path through
 * _ApplyShapeTransform, which pivots on the minimum corner of _BaseCompound. The ellipse comes
 * only from that transform: Y is scaled by RadiusY/RadiusX on top of ScaleY. The 2D polyline
 * methods apply the same scale and skew to sampled points, and the property setters record undo,
 * call Invalidate and raise change notifications, while the interactive variants skip undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxMilia.Shx;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 弧形文字
    /// </summary>
    [SerializeType]
    public class ArcText : Text, IEngravable, IResizableShape
    {
        bool _ReverseOrder = false;
        /// <summary>
        /// Public field that the base class reads through GetDistanceFromPath; writing it directly
        /// bypasses the undo record, Invalidate and notification that the DistanceFromPath setter
        /// performs.
        /// </summary>
        public double _DistanceFromPath;
        /// <summary>
        /// Smallest magnitude any scale factor may take; setters replace smaller values with +0.001
        /// or -0.001, keeping the sign, so zero becomes +0.001 rather than 0.
        /// </summary>
        const double MinScale = 0.001;
        /// <summary>
        /// Skew angles are stored in degrees and converted with ToRad where the transform is built;
        /// _SkewAngleY goes into the matrix cell that shears Y by X.
        /// </summary>
        double _SkewAngle = 0;
        /// <summary>绕文字中心Y轴的旋转角度倾斜</summary>
        double _SkewAngleY = 0;
        /// <summary>
        /// Holds the untransformed text, plus the path circle when shown, captured in MakeInternal
        /// before scaling and skewing. Its bounding-box minimum is the pivot for
        /// _ApplyShapeTransform and the DotMatrix path preview. It stays null on a new object until
        /// MakeInternal runs.
        /// </summary>
        [NonSerialized]
        TopoDS_Shape _BaseCompound;
        /// <summary>
        /// When false, CalculateStartPathLength centres the run on StartAngle through the path
        /// metric; when true it uses CalculateLayoutStart and honours Justification.
        /// </summary>
        bool _UseReferenceLayout = false;
        ArcTextSpacingMode _CurveSpacingMode;
        PathTextBaseline _Baseline;
        bool _UseCharacterAngle;
        double _CharacterAngle;

        /// <summary>
        /// Unscaled radius of the layout circle; values below 1, or equal to the current one, are
        /// ignored. With EqualRadius on and no undo restore in progress, RadiusY follows, and its
        /// old value is saved for undo before either field changes so both old values are on
        /// record.
        /// </summary>
        [SerializeMember] public double RadiusX
        {
            get => _RadiusX;
            set
            {
                if (_RadiusX != value && value >= 1)
                {
                    SaveUndo(nameof(RadiusX));
                    if (_EqualRadius && !_IsRestoringGeometry && _RadiusY != value)
                        SaveUndo(nameof(RadiusY));
                    _RadiusX = value;
                    if (_EqualRadius && !_IsRestoringGeometry && _RadiusY != value)
                    {
                        _RadiusY = value;
                        RaisePropertyChanged(nameof(RadiusY));
                        RaisePropertyChanged(nameof(ActualRadiusY));
                    }
                    Invalidate();
                    RaisePropertyChanged(nameof(RadiusX));
                    RaisePropertyChanged(nameof(ActualRadiusX));
                }
            }
        }

        /// <summary>
        /// With EqualRadius on, outside an undo restore, the incoming value is ignored and RadiusY
        /// is snapped to RadiusX; otherwise values below 1 are rejected. During a restore the
        /// coupling is skipped, so the saved RadiusY comes back even if it differs from RadiusX.
        /// </summary>
        [SerializeMember] public double RadiusY
        {
            get => _RadiusY;
            set
            {
                if (_EqualRadius && !_IsRestoringGeometry)
                {
                    if (_RadiusY != _RadiusX)
                    {
                        SaveUndo(nameof(RadiusY));
                        _RadiusY = _RadiusX;
                        Invalidate();
                        RaisePropertyChanged(nameof(RadiusY));
                        RaisePropertyChanged(nameof(ActualRadiusY));
                    }
                    return;
                }
                if (_RadiusY != value && value >= 1)
                {
                    SaveUndo(nameof(RadiusY));
                    _RadiusY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(RadiusY));
                    RaisePropertyChanged(nameof(ActualRadiusY));
                }
            }
        }

        /// <summary>
        /// Turning this on copies RadiusX into RadiusY and gives ScaleY the magnitude of ScaleX
        /// while keeping ScaleY's sign, e.g. ScaleX 2 with ScaleY -0.5 gives ScaleY -2. Undo
        /// entries are saved only for values that will change. Turning it off leaves radii and
        /// scales as they are.
        /// </summary>
        [SerializeMember] public bool EqualRadius
        {
            get => _EqualRadius;
            set
            {
                if (_EqualRadius != value)
                {
                    SaveUndo(nameof(EqualRadius));
                    if (value && !_IsRestoringGeometry)
                    {
                        if (_RadiusY != _RadiusX)
                            SaveUndo(nameof(RadiusY));
                        double sy = _ScaleY < 0 ? -Math.Abs(_ScaleX) : Math.Abs(_ScaleX);
                        if (_ScaleY != sy)
                            SaveUndo(nameof(ScaleY));
                    }
                    _EqualRadius = value;
                    if (_EqualRadius && !_IsRestoringGeometry)
                    {
                        _RadiusY = _RadiusX;
                        _ScaleY = _ScaleY < 0 ? -Math.Abs(_ScaleX) : Math.Abs(_ScaleX);
                        RaisePropertyChanged(nameof(RadiusY));
                        RaisePropertyChanged(nameof(ScaleY));
                        RaisePropertyChanged(nameof(ActualRadiusY));
                        RaisePropertyChanged(nameof(ActualHeight));
                    }
                    Invalidate();
                    RaisePropertyChanged(nameof(EqualRadius));
                }
            }
        }

        /// <summary>
        /// True only while the current context reports an undo restore; with no context or handler
        /// it is false. Setters check it to skip radius and scale coupling so restored values are
        /// applied exactly as saved.
        /// </summary>
        bool _IsRestoringGeometry => CoreContext.Current?.UndoHandler?.IsRestoring ?? false;

        /// <summary>
        /// Moves the shape by editing Body's position; with no Body it reads 0 and writes are
        /// dropped. Changes under 1e-6 are ignored, and unlike the radii it carries no
        /// SerializeMember attribute.
        /// </summary>
        public double CenterX
        {
            get => Body?.Position.X ?? 0;
            set
            {
                if (Body != null && Math.Abs(Body.Position.X - value) > 1e-6)
                {
                    SaveUndo(nameof(CenterX));
                    Body.Position = new Pnt(value, Body.Position.Y, Body.Position.Z);
                    RaisePropertyChanged(nameof(CenterX));
                }
            }
        }

        public double CenterY
        {
            get => Body?.Position.Y ?? 0;
            set
            {
                if (Body != null && Math.Abs(Body.Position.Y - value) > 1e-6)
                {
                    SaveUndo(nameof(CenterY));
                    Body.Position = new Pnt(Body.Position.X, value, Body.Position.Z);
                    RaisePropertyChanged(nameof(CenterY));
                }
            }
        }

        /// <summary>
        /// Degrees. The circle's parameter starts on +X and runs counterclockwise about +Z, so the
        /// default 90 puts the run's anchor at the top of the circle.
        /// </summary>
        double _StartAngle = 90.0;
        double _ScaleX = 1.0;
        double _ScaleY = 1.0;

        /// <summary>
        /// Controls whether the circle is added to BRep, to the display polylines and to
        /// TextDecorationCount.
        /// </summary>
        bool _ShowPath = true;
        /// <summary>显示路径</summary>
        [SerializeMember] public bool ShowPath
        {
            get => _ShowPath;
            set
            {
                if (_ShowPath != value)
                {
                    SaveUndo(nameof(ShowPath));
                    _ShowPath = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ShowPath));
                }
            }
        }

        /// <summary>文字排列方向反转</summary>
        [SerializeMember] public bool ReverseOrder
        {
            get => _ReverseOrder;
            set
            {
                if (_ReverseOrder != value)
                {
                    SaveUndo(nameof(ReverseOrder));
                    _ReverseOrder = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ReverseOrder));
                }
            }
        }

        [SerializeMember] public double StartAngle
        {
            get => _StartAngle;
            set
            {
                if (Math.Abs(_StartAngle - value) > 1e-6)
                {
                    SaveUndo(nameof(StartAngle));
                    _StartAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(StartAngle));
                }
            }
        }

        [SerializeMember] public double DistanceFromPath
        {
            get => _DistanceFromPath;
            set
            {
                if (Math.Abs(_DistanceFromPath - value) > 1e-6)
                {
                    SaveUndo(nameof(DistanceFromPath));
                    _DistanceFromPath = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(DistanceFromPath));
                }
            }
        }

        /// <summary>
        /// Hands the offset between the circle and the text to the base class layout.
        /// </summary>
        protected override double GetDistanceFromPath() => _DistanceFromPath;


        /// <summary>
        /// Horizontal scale applied after layout; a negative value mirrors across the vertical line
        /// through the pivot. While restoring, any exact difference counts as a change so a saved
        /// value is reapplied bit for bit; otherwise differences up to 1e-12 are ignored.
        /// </summary>
        [SerializeMember] public double ScaleX
        {
            get => _ScaleX;
            set
            {
                if (Math.Abs(value) < MinScale) value = (value < 0) ? -0.001 : MinScale;
                bool changed = _IsRestoringGeometry ? _ScaleX != value : Math.Abs(_ScaleX - value) > 1e-12;
                if (changed)
                {
                    SaveUndo(nameof(ScaleX));
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                    RaisePropertyChanged(nameof(IsMirrored));
                    RaisePropertyChanged(nameof(ActualWidth));
                    RaisePropertyChanged(nameof(ActualRadiusX));
                }
            }
        }
        /// <summary>
        /// Vertical counterpart of ScaleX. The Y factor actually used is ScaleY times
        /// RadiusY/RadiusX, and a negative value flips the shape across the horizontal line through
        /// the pivot.
        /// </summary>
        [SerializeMember] public double ScaleY
        {
            get => _ScaleY;
            set
            {
                if (Math.Abs(value) < MinScale) value = (value < 0) ? -0.001 : MinScale;
                bool changed = _IsRestoringGeometry ? _ScaleY != value : Math.Abs(_ScaleY - value) > 1e-12;
                if (changed)
                {
                    SaveUndo(nameof(ScaleY));
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                    RaisePropertyChanged(nameof(IsFlippedY));
                    RaisePropertyChanged(nameof(ActualHeight));
                    RaisePropertyChanged(nameof(ActualRadiusY));
                }
            }
        }

        /// <summary>
        /// SkewAngle becomes tan(angle) in the matrix cell that shears X by Y, so 45 degrees moves
        /// each point right by its height above the pivot.
        /// </summary>
        [SerializeMember]
        public double SkewAngle
        {
            get => _SkewAngle;
            set
            {
                if (Math.Abs(_SkewAngle - value) > 1e-12)
                {
                    SaveUndo(nameof(SkewAngle));
                    _SkewAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngle));
                }
            }
        }

        [SerializeMember]
        public double SkewAngleY
        {
            get => _SkewAngleY;
            set
            {
                if (Math.Abs(_SkewAngleY - value) > 1e-12)
                {
                    SaveUndo(nameof(SkewAngleY));
                    _SkewAngleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngleY));
                }
            }
        }

        /// <summary>
        /// Same clamping and notifications as the ScaleX setter, but without SaveUndo and without
        /// the exact comparison used during a restore.
        /// </summary>
        public void SetScaleXInteractive(double value)
        {
            if (Math.Abs(value) < MinScale) value = (value < 0) ? -0.001 : MinScale;
            if (Math.Abs(_ScaleX - value) > 1e-12)
            {
                _ScaleX = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX));
                RaisePropertyChanged(nameof(IsMirrored));
                RaisePropertyChanged(nameof(ActualWidth));
                RaisePropertyChanged(nameof(ActualRadiusX));
            }
        }
        public void SetScaleYInteractive(double value)
        {
            if (Math.Abs(value) < MinScale) value = (value < 0) ? -0.001 : MinScale;
            if (Math.Abs(_ScaleY - value) > 1e-12)
            {
                _ScaleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleY));
                RaisePropertyChanged(nameof(IsFlippedY));
                RaisePropertyChanged(nameof(ActualHeight));
                RaisePropertyChanged(nameof(ActualRadiusY));
            }
        }

        /// <summary>
        /// Skew setters with no undo record; their 1e-12 threshold matches the undoable setters.
        /// </summary>
        public void SetSkewAngleInteractive(double value)
        {
            if (Math.Abs(_SkewAngle - value) > 1e-12)
            {
                _SkewAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngle));
            }
        }

        public void SetSkewAngleYInteractive(double value)
        {
            if (Math.Abs(_SkewAngleY - value) > 1e-12)
            {
                _SkewAngleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngleY));
            }
        }

        /// <summary>
        /// Scaled diameters, e.g. RadiusX 10 with ScaleX -1.5 gives 30. The sign of the scale is
        /// dropped, so mirroring never makes these negative.
        /// </summary>
        public double ActualWidth => _RadiusX * 2 * Math.Abs(_ScaleX);
        public double ActualHeight => _RadiusY * 2 * Math.Abs(_ScaleY);

        /// <summary>
        /// Scaled radius. Setting it rewrites ScaleX rather than RadiusX, clamping the target to at
        /// least 0.5 and keeping the scale's sign. Example: RadiusX 10, ScaleX -1, target 25 gives
        /// ScaleX -2.5. With EqualRadius, ScaleY is recomputed from RadiusY in the same way.
        /// </summary>
        [SerializeMember]
        public double ActualRadiusX
        {
            get => _RadiusX * Math.Abs(_ScaleX);
            set
            {
                if (value < 0.5) value = 0.5;
                if (Math.Abs(ActualRadiusX - value) > 1e-6)
                {
                    SaveUndo(nameof(ScaleX));
                    if (_EqualRadius)
                        SaveUndo(nameof(ScaleY));
                    // Both radii are written only through checks that keep them at 1 or above, so
                    // these divisions are by at least 1.
                    double newAbsScale = value / _RadiusX;
                    _ScaleX = _ScaleX < 0 ? -newAbsScale : newAbsScale;
                    if (_EqualRadius)
                    {
                        double newAbsScaleY = value / _RadiusY;
                        _ScaleY = _ScaleY < 0 ? -newAbsScaleY : newAbsScaleY;
                    }
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                    RaisePropertyChanged(nameof(IsMirrored));
                    RaisePropertyChanged(nameof(ActualWidth));
                    RaisePropertyChanged(nameof(ActualRadiusX));
                    if (_EqualRadius)
                    {
                        RaisePropertyChanged(nameof(ScaleY));
                        RaisePropertyChanged(nameof(IsFlippedY));
                        RaisePropertyChanged(nameof(ActualHeight));
                        RaisePropertyChanged(nameof(ActualRadiusY));
                    }
                }
            }
        }

        /// <summary>
        /// With EqualRadius the getter returns ActualRadiusX and the setter forwards to it, so both
        /// axes change together. Otherwise only ScaleY is rewritten, using the same 0.5 floor and
        /// sign rule.
        /// </summary>
        [SerializeMember]
        public double ActualRadiusY
        {
            get => _EqualRadius ? ActualRadiusX : _RadiusY * Math.Abs(_ScaleY);
            set
            {
                if (_EqualRadius)
                {
                    ActualRadiusX = value;
                    return;
                }
                if (value < 0.5) value = 0.5;
                if (Math.Abs(ActualRadiusY - value) > 1e-6)
                {
                    SaveUndo(nameof(ScaleY));
                    double newAbsScale = value / _RadiusY;
                    _ScaleY = _ScaleY < 0 ? -newAbsScale : newAbsScale;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                    RaisePropertyChanged(nameof(IsFlippedY));
                    RaisePropertyChanged(nameof(ActualHeight));
                    RaisePropertyChanged(nameof(ActualRadiusY));
                }
            }
        }

        /// <summary>
        /// Undo-free form of the ActualRadiusX setter. It changes only ScaleX, even when
        /// EqualRadius is on.
        /// </summary>
        public void SetActualRadiusXInteractive(double value)
        {
            if (value < 0.5) value = 0.5;
            if (Math.Abs(ActualRadiusX - value) > 1e-6)
            {
                double newAbsScale = value / _RadiusX;
                _ScaleX = _ScaleX < 0 ? -newAbsScale : newAbsScale;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX));
                RaisePropertyChanged(nameof(IsMirrored));
                RaisePropertyChanged(nameof(ActualWidth));
                RaisePropertyChanged(nameof(ActualRadiusX));
            }
        }
        public void SetActualRadiusYInteractive(double value)
        {
            if (value < 0.5) value = 0.5;
            // Compares against RadiusY times |ScaleY| directly rather than ActualRadiusY, so it
            // changes ScaleY on its own without following ActualRadiusX when EqualRadius is on.
            if (Math.Abs(_RadiusY * Math.Abs(_ScaleY) - value) > 1e-6)
            {
                double newAbsScale = value / _RadiusY;
                _ScaleY = _ScaleY < 0 ? -newAbsScale : newAbsScale;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleY));
                RaisePropertyChanged(nameof(IsFlippedY));
                RaisePropertyChanged(nameof(ActualHeight));
                RaisePropertyChanged(nameof(ActualRadiusY));
            }
        }

        /// <summary>
        /// Raises notifications for all four derived sizes after a change that may touch both
        /// scales.
        /// </summary>
        void RaisePropertyChangedActualDimensions()
        {
            RaisePropertyChanged(nameof(ActualWidth));
            RaisePropertyChanged(nameof(ActualHeight));
            RaisePropertyChanged(nameof(ActualRadiusX));
            RaisePropertyChanged(nameof(ActualRadiusY));
        }

        /// <summary>
        /// Default 10 by 10 circle with coupled radii; these values feed every size, transform and
        /// 3D model computation in this class.
        /// </summary>
        double _RadiusX = 10;
        double _RadiusY = 10;
        bool _EqualRadius = true;

        //--------------------------------------
        //      Constructor
        //--------------------------------------

        public ArcText()
        {
            // Engraving is filled in if still null because MakeInternal reads Engraving.Enable3D
            // without a null check.
            Name = "ArcText";
            Engraving ??= new EngravingConfig();
        }

        /// <summary>
        /// Initializer order matters. EqualRadius is set before the radii, so for equal inputs
        /// RadiusX also sets RadiusY, and for unequal ones the default coupling is switched off
        /// first so RadiusY can differ. Radii below 1 are rejected by the setters, so Create(0.5,
        /// 0.5, s) keeps the default radius 10.
        /// </summary>
        public static ArcText Create(double rX, double rY, string content) => new ArcText
        {
            UseReferenceLayout = true,
            Justification = TextJustification.Center,
            EqualRadius = Math.Abs(rX - rY) < 1e-9,
            RadiusX = rX,
            RadiusY = rY,
            TextContent = content,
            FontType = TextFontType.DoubleLine_TTF,
        };

        /// <summary>
        /// Degrees, default 180.
        /// </summary>
        double _DistributionAngle = 180;

        /// <summary>
        /// Resizing keeps the aspect ratio exactly when the radii are coupled.
        /// </summary>
        bool IResizableShape.KeepAspectRatio => _EqualRadius;

        /// <summary>
        /// Starts from the nominal scaled diameters and, when a shape can be built, replaces them
        /// with the X and Y extent of its bounding box, which covers text and path alike. Any
        /// exception from the triangulation-based bound falls back to shape.BoundingBox(), and both
        /// results are floored at MinScale.
        /// </summary>
        void IResizableShape.GetDimensions(out double width, out double height)
        {
            width = Math.Max(ActualWidth, MinScale);
            height = Math.Max(ActualHeight, MinScale);
            if (GetBRep() == null) Make();
            var shape = GetBRep();
            if (shape == null || shape.IsNull()) return;
            var box = new Bnd_Box();
            try
            {
                BRepBndLib.Add(shape, box, true);
            }
            catch
            {
                box = shape.BoundingBox();
            }
            if (box.IsVoid()) return;
            double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            box.Get(ref x1, ref y1, ref z1, ref x2, ref y2, ref z2);
            width = Math.Max(x2 - x1, MinScale);
            height = Math.Max(y2 - y1, MinScale);
        }

        /// <summary>
        /// Scales to a requested bounding size by multiplying ScaleX and ScaleY by the ratio of
        /// target to measured size. It then measures again and makes one corrective pass when the
        /// result is off by more than 0.2 percent, because with skew the box does not grow in
        /// proportion to the scale factors.
        /// </summary>
        void IResizableShape.SetDimensions(double newWidth, double newHeight)
        {
            // Multiplies both stored scales, clamps tiny results to ±MinScale, and reports whether
            // either moved by more than 1e-6. It writes the fields directly, so the caller handles
            // Invalidate and notifications.
            bool ApplyScale(double sx, double sy)
            {
                bool applied = false;
                double candidateX = _ScaleX * sx;
                if (Math.Abs(candidateX) < MinScale) candidateX = candidateX < 0 ? -0.001 : MinScale;
                if (Math.Abs(_ScaleX - candidateX) > 1e-6) { _ScaleX = candidateX; applied = true; }
                double candidateY = _ScaleY * sy;
                if (Math.Abs(candidateY) < MinScale) candidateY = candidateY < 0 ? -0.001 : MinScale;
                if (Math.Abs(_ScaleY - candidateY) > 1e-6) { _ScaleY = candidateY; applied = true; }
                return applied;
            }

            // Signs are discarded, so a negative request cannot mirror the shape; mirroring stays
            // with the signed scales.
            newWidth = Math.Abs(newWidth);
            newHeight = Math.Abs(newHeight);
            if (newWidth < MinScale) newWidth = MinScale;
            if (newHeight < MinScale) newHeight = MinScale;

            ((IResizableShape)this).GetDimensions(out double curW, out double curH);
            curW = Math.Max(curW, MinScale);
            curH = Math.Max(curH, MinScale);

            // Example: measured width 40 and requested 60 give sx 1.5; with EqualRadius and sy
            // 1.2, both become 1.2 so the shape fits inside the request without distortion.
            double sx = newWidth / curW;
            double sy = newHeight / curH;
            if (_EqualRadius)
            {
                double uniform = Math.Min(sx, sy);
                sx = sy = uniform;
            }

            // Requests within 0.01 percent of the current size do nothing and record no undo.
            if (Math.Abs(sx - 1.0) < 0.0001 && Math.Abs(sy - 1.0) < 0.0001) return;

            SaveUndo(nameof(IResizableShape.SetDimensions));
            bool applied = ApplyScale(sx, sy);
            if (applied)
            {
                Invalidate();

                ((IResizableShape)this).GetDimensions(out double actualW, out double actualH);
                if (actualW > MinScale && actualH > MinScale)
                {
                    // Residual ratios: if the rebuilt width is 59 for a target of 60, residualX is
                    // about 1.017, past the 0.2 percent tolerance, so a second ApplyScale pass
                    // runs. With EqualRadius, the smaller residual is used for both axes.
                    double residualX = newWidth / actualW;
                    double residualY = newHeight / actualH;
                    if (_EqualRadius)
                        residualX = residualY = Math.Min(residualX, residualY);
                    if (Math.Abs(residualX - 1.0) > 0.002 || Math.Abs(residualY - 1.0) > 0.002)
                        applied |= ApplyScale(residualX, residualY);
                }
            }
            if (applied)
            {
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX)); RaisePropertyChanged(nameof(ScaleY));
                RaisePropertyChanged(nameof(IsMirrored)); RaisePropertyChanged(nameof(IsFlippedY));
                RaisePropertyChangedActualDimensions();
            }
        }

        /// <summary>
        /// Returns the lower-left corner of the built shape's bounding box, building the shape
        /// first if GetBRep is null. With no shape or an empty box it reports (0, 0).
        /// </summary>
        void IResizableShape.GetBoundingBoxMin(out double minX, out double minY)
        {
            minX = 0;
            minY = 0;
            if (GetBRep() == null) Make();
            var shape = GetBRep();
            if (shape == null) return;
            var box = new Bnd_Box();
            try
            {
                BRepBndLib.Add(shape, box, true);
            }
            catch
            {
                box = shape.BoundingBox();
            }
            if (box.IsVoid()) return;
            double z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            box.Get(ref minX, ref minY, ref z1, ref x2, ref y2, ref z2);
        }

        /// <summary>
        /// Bounding box of the untransformed layout from the last build. Before any build it is a
        /// new, void box, which callers test with IsVoid.
        /// </summary>
        public Bnd_Box GetBaseBoundingBox()
        {
            if (_BaseCompound != null)
            {
                var b = new Bnd_Box();
                BRepBndLib.AddOptimal(_BaseCompound, b);
                return b;
            }
            return new Bnd_Box();
        }

        // [说明] 覆盖父类路径定位方法；把当前配置交给 Text 的统一预计算逻辑。
        protected override double CalculateStartPathLength(CurveMetric metric, double totalTextWidth)
        {
            // Reference layout works on arc length with Justification. Otherwise StartAngle in
            // degrees becomes the circle parameter in radians, and half the text width is
            // subtracted so the run is centred on that angle.
            if (UseReferenceLayout)
                return CalculateLayoutStart(metric.TotalLength, totalTextWidth);
            double startP_Theta = _StartAngle * Math.PI / 180;
            return metric.GetLengthAtParameter(startP_Theta) - totalTextWidth / 2;
        }

        /// <summary>
        /// Builds the circle path, asks the base class for untransformed glyph geometry and records
        /// it as _BaseCompound. It then applies the elliptical scale, skew and mirror to text and
        /// path and hatches the text. When 3D engraving is enabled with a supported model, it
        /// projects the result onto that model.
        /// </summary>
        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            // Set only around the base call; the base scale and skew are also zeroed so the glyphs
            // come back untransformed and _ApplyShapeTransform applies this class's scales once.
            SkipInternalTransformation = true;
            var me = new BRepBuilderAPI_MakeEdge(
                    new Geom_Circle(
                        new Ax2(
                        new Pnt(0, 0, 0),
                        new Dir(0, 0, 1),
                        new Dir(1, 0, 0)
                    ), _RadiusX
                ));
            // A failed edge leaves PathEdge null, which keeps the path out of the compounds below.
            if (me.IsDone()) PathEdge = me.Edge();
            else PathEdge = null;
            // Saved and restored around the base build whatever its boolean result, so the base
            // properties keep their values after this method.
            double oldScaleX = base.ScaleX;
            double oldScaleY = base.ScaleY;
            double oldSkewAngle = base.SkewAngle;
            double oldSkewAngleY = base.SkewAngleY;
            base.ScaleX = 1.0;
            base.ScaleY = 1.0;
            base.SkewAngle = 0;
            base.SkewAngleY = 0;
            bool result = base.MakeInternal(flags);
            base.ScaleX = oldScaleX;
            base.ScaleY = oldScaleY;
            base.SkewAngle = oldSkewAngle;
            base.SkewAngleY = oldSkewAngleY;

            SkipInternalTransformation = false;
            if (!result) return false;

            // At this point BRep holds the base's untransformed text, which is also what the
            // fallback pivot in _ApplyShapeTransform reads.
            var baseShape = this.BRep;

            var builder0 = new BRep_Builder();
            var baseCompound = new TopoDS_Compound();
            builder0.MakeCompound(baseCompound);
            if (baseShape != null)
                builder0.Add(baseCompound, baseShape);
            if (_ShowPath && PathEdge != null)
                builder0.Add(baseCompound, PathEdge);
            // Stored before transforming so _ApplyShapeTransform pivots on the untransformed box.
            // When the path is shown the pivot includes the circle, so for radius 10 it is at most
            // (-10, -10).
            _BaseCompound = baseCompound;

            var sizedText = _ApplyShapeTransform(baseShape);
            // Only the text goes through hatching; the path circle is added afterwards and stays a
            // bare edge.
            var fillableTextBRep = HatchOutlineIfFillEnabled(sizedText);

            if (_ShowPath && PathEdge != null)
            {
                var builder = new BRep_Builder();
                var comp = new TopoDS_Compound();
                builder.MakeCompound(comp);
                if (fillableTextBRep != null)
                    builder.Add(comp, fillableTextBRep);
                // The path gets the same transform as the text, so a RadiusY/RadiusX ratio below 1
                // draws it as the same ellipse the text follows.
                builder.Add(comp, _ApplyShapeTransform(PathEdge));
                this.BRep = comp;
            }
            else
            {
                this.BRep = fillableTextBRep;
            }

            // 计算3D投影模型用于雕刻
            if (this.BRep != null && Engraving.Enable3D)
            {
                var model = Engraving.Model3D;
                // Slope and cylinder models are excluded here. Other models are built at the
                // unscaled diameters 2*RadiusX by 2*RadiusY around the origin and placed with
                // Body's transformation.
                if (model != null && !(model is SlopeModel) && !(model is CylinderModel))
                {
                    var center = new Pnt(0, 0, 0);
                    double w = RadiusX * 2;
                    double h = RadiusY * 2;
                    var placement = Body?.GetTransformation() ?? Trsf.Identity;
                    var topo = model.MakeShape(w, h, center, placement);
                    if (topo != null)
                    {
                        var refBRep = BRep;
                        var projected = ProjectionHelper.ProjectForEngraving(topo, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                        // If projection yields no children, the flat text is kept; the model
                        // itself is added only when ShouldRender is set.
                        if (projected != null && projected.NbChildren() > 0)
                            refBRep = projected;
                        var builder3D = new BRep_Builder();
                        var comp3D = new TopoDS_Compound();
                        builder3D.MakeCompound(comp3D);
                        if (model.ShouldRender)
                            builder3D.Add(comp3D, topo);
                        builder3D.Add(comp3D, refBRep);
                        this.BRep = comp3D;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the circular layout into the final shape. The Y factor is ScaleY times
        /// RadiusY/RadiusX, negative factors are handled first as mirrors, and the rest is a 2x2
        /// scale-and-shear matrix applied about the minimum corner of the untransformed box.
        /// </summary>
        TopoDS_Shape _ApplyShapeTransform(TopoDS_Shape input)
        {
            if (input == null) return input;
            // Example: RadiusX 10, RadiusY 5, ScaleX 1 and ScaleY 1 give a Y factor of 0.5,
            // squashing the circle of diameter 20 into a 20 by 10 ellipse.
            double a = _RadiusY / _RadiusX;
            double scaleX = _ScaleX;
            double scaleY = _ScaleY * a;
            var skewRad = SkewAngle.ToRad();
            var skewRadY = SkewAngleY.ToRad();
            // With unit factors and no skew the input is returned as is, before any bounding box
            // is computed.
            if (Math.Abs(scaleX - 1) < 1e-12 && Math.Abs(scaleY - 1) < 1e-12 &&
                Math.Abs(skewRad) < 1e-12 && Math.Abs(skewRadY) < 1e-12) return input;

            // 几何变换基准必须是未变换的基础文字块 (此时 BRep = _ApplyShapeTransform(base) 还在赋值过程中)
            var b = new Bnd_Box();
            BRepBndLib.AddOptimal(_BaseCompound ?? BRep, b);
            // An empty reference box leaves the input untransformed.
            if (b.IsVoid()) return input;

            var minP = b.CornerMin();
            double pivotX = minP.X, pivotY = minP.Y;

            var currentShape = input;
            // A negative X factor is done as a mirror across the vertical line through the pivot
            // and then treated as positive. The Y skew is negated so the mirror plus the matrix
            // still equals the original signed matrix. If the mirror fails, the signed factor goes
            // into the matrix unchanged.
            if (scaleX < -1e-9)
            {
                var mirX = new Trsf();
                mirX.SetMirror(new Ax2(new Pnt(pivotX, 0, 0), new Dir(1, 0, 0)));
                var t = new BRepBuilderAPI_Transform(currentShape, mirX, true);
                if (t.IsDone()) { currentShape = t.Shape(); scaleX = -scaleX; skewRadY = -skewRadY; }
            }
            // Same for Y: the shape is mirrored across the horizontal line through the pivot, and
            // the X skew, which sits in the column the mirror flips, is negated.
            if (scaleY < -1e-9)
            {
                var mirY = new Trsf();
                mirY.SetMirror(new Ax2(new Pnt(0, pivotY, 0), new Dir(0, 1, 0)));
                var t = new BRepBuilderAPI_Transform(currentShape, mirY, true);
                if (t.IsDone()) { currentShape = t.Shape(); scaleY = -scaleY; skewRad = -skewRad; }
            }
            if (Math.Abs(scaleX - 1) > 1e-12 || Math.Abs(scaleY - 1) > 1e-12 || Math.Abs(skewRad) > 1e-12 || Math.Abs(skewRadY) > 1e-12)
            {
                // Row-major 2D part: x' = scaleX*x + tan(skew)*y and y' = tan(skewY)*x + scaleY*y,
                // with Z left unchanged.
                var m_skew = new gp_GTrsf();
                m_skew.SetValue(1, 1, scaleX);
                m_skew.SetValue(1, 2, Math.Tan(skewRad));
                m_skew.SetValue(2, 1, Math.Tan(skewRadY));
                m_skew.SetValue(2, 2, scaleY);
                m_skew.SetValue(3, 3, 1);

                // The matrix is applied about the pivot: shift the pivot to the origin, transform,
                // shift back. Example: pivot X -12, scaleX 2, point X -2 ends at (-2 + 12) * 2 -
                // 12 = 8.
                var t1 = new Trsf(); t1.SetTranslation(new Vec(-pivotX, -pivotY, 0));
                var t0 = new Trsf(); t0.SetTranslation(new Vec(pivotX, pivotY, 0));
                var combined = new gp_GTrsf(t0); combined.Multiply(m_skew); combined.Multiply(new gp_GTrsf(t1));

                var bt = new BRepBuilderAPI_GTransform(currentShape, combined, true);
                if (bt.IsDone()) currentShape = bt.Shape();
            }
            return currentShape;
        }

        // [说明] “显示路径”只叠加原点圆。
        protected override int TextDecorationCount => ShowPath ? 1 : 0;

        /// <summary>
        /// Preview outlines are laid out on the plain circle and then get the same ellipse factor,
        /// scale and skew in 2D. DotMatrix text contributes only the path circle, transformed about
        /// the base box's minimum corner, and nothing at all when ShowPath is off. Other fonts
        /// sample glyphs along a circle edge of radius RadiusX.
        /// </summary>
        protected internal override IReadOnlyList<Pnt2d[]> GetUngappedDisplayPolylines()
        {
            if (FontType == TextFontType.DotMatrix)
            {
                if (!ShowPath) return Array.Empty<Pnt2d[]>();
                GetBRep();
                var baseBoundingBox = GetBaseBoundingBox();
                if (baseBoundingBox.IsVoid()) return Array.Empty<Pnt2d[]>();
                var baseMin = baseBoundingBox.CornerMin();
                return ApplyPost2DTransformAroundAnchor(
                    new[] { SampleCircle(0, 0, RadiusX, 72) },
                    ScaleX, ScaleY * RadiusY / RadiusX,
                    SkewAngle.ToRad(), SkewAngleY.ToRad(), baseMin.X, baseMin.Y);
            }

            // Same circle as MakeInternal: centred at the origin, axis +Z, parameter 0 on +X.
            var rx = RadiusX;
            var curveAdaptor = new BRepAdaptor_Curve(
                new BRepBuilderAPI_MakeEdge(
                    new Geom_Circle(
                        new Ax2(new Pnt(0, 0, 0), new Dir(0, 0, 1), new Dir(1, 0, 0)),
                        rx)).Edge());

            IReadOnlyList<Pnt2d[]> raw;
            // SHX fonts use the single-line builder and other fonts need prepared font data; a
            // failure in either gives an empty list rather than partial output.
            if (FontType == TextFontType.SingleLine_SHX)
            {
                if (!TryBuildSingleLineDisplayPolylines(out raw, curveAdaptor)) return Array.Empty<Pnt2d[]>();
            }
            else
            {
                if (!_TryPrepareDisplay(out var c)) return Array.Empty<Pnt2d[]>();
                raw = BuildCurvePolylines(c.Text, c.FacePtr, c.UnitScale, c.WidthScale,
                    c.ShearFactor, curveAdaptor);
            }
            // Capacity leaves room for the path circle: 72 segments, so 73 points 5 degrees apart,
            // when ShowPath is on.
            var polylines = new List<Pnt2d[]>(raw.Count + (ShowPath ? 1 : 0));
            polylines.AddRange(raw);
            if (ShowPath) polylines.Add(SampleCircle(0, 0, RadiusX, 72));

            var vs = RadiusY / RadiusX;
            return ApplyPost2DTransform(polylines, ScaleX, ScaleY * vs, SkewAngle.ToRad(), SkewAngleY.ToRad());
        }

        /// <summary>
        /// Outlines for boolean operations, sampled finely enough for the given tolerance after
        /// scale and skew. DotMatrix text and unprepared fonts yield an empty list, and the path
        /// circle serves only as the layout curve and is not returned.
        /// </summary>
        public override IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            if (FontType == TextFontType.DotMatrix) return Array.Empty<Pnt2d[]>();
            if (!_TryPrepareDisplay(out var c)) return Array.Empty<Pnt2d[]>();

            // The radius is floored at 1e-6 so the Y ratio never divides by zero.
            var coordinateRadius = Math.Max(Math.Abs(RadiusX), 1e-6);
            var ratioY = RadiusY / coordinateRadius;
            var finalScaleX = ScaleX;
            var finalScaleY = ScaleY * ratioY;
            var skewDegrees = SkewAngle.ToRad();
            var skewDegreesY = SkewAngleY.ToRad();
            // The tolerance passed on depends on the magnitudes of the final scale and shear
            // factors as well as on the caller's tolerance.
            var manufacturingTolerance = ManagedCurveTessellator.GetLocalTolerance(
                Math.Abs(finalScaleX), Math.Abs(Math.Tan(skewDegrees)),
                Math.Abs(Math.Tan(skewDegreesY)), Math.Abs(finalScaleY), localTolerance);
            // Zero segments means the count would exceed 2,000,000, in which case no outlines are
            // produced.
            var circleSegments = CircleSegments(coordinateRadius, manufacturingTolerance);
            if (circleSegments == 0) return Array.Empty<Pnt2d[]>();
            var basePath = SampleCircle(0, 0, coordinateRadius, circleSegments);
            var glyphTolerance = GetRawGlyphTolerance(localTolerance, c.UnitScale, c.WidthScale,
                c.ShearFactor, finalScaleX, finalScaleY, skewDegrees, skewDegreesY);

            var raw = BuildCurvePolylinesManaged(c.Text, c.FacePtr, c.UnitScale, c.WidthScale,
                c.ShearFactor, basePath, true, this, glyphTolerance);
            return JumpTextContours(ApplyPost2DTransform(raw, finalScaleX, finalScaleY,
                skewDegrees, skewDegreesY));
        }

        /// <summary>
        /// Segment count so that each chord strays at most tolerance from the arc: a chord spanning
        /// angle t has sagitta r(1 - cos(t/2)), giving t = 2*acos(1 - tol/r). Example: r 10 and tol
        /// 0.005 give t of about 0.0632 and ceil(2*pi/t) = 100. Invalid tolerances become 0.005,
        /// radii not above the tolerance get 12, and counts above 2,000,000 return 0.
        /// </summary>
        static int CircleSegments(double radius, double tolerance)
        {
            tolerance = double.IsFinite(tolerance) && tolerance > 0
                ? Math.Max(tolerance, 1e-12)
                : 0.005;
            if (radius <= tolerance) return 12;
            double angle = 2.0 * Math.Acos(1.0 - tolerance / radius);
            double value = Math.Ceiling(2.0 * Math.PI / angle);
            if (!double.IsFinite(value) || value > 2000000) return 0;
            return Math.Clamp((int)value, 12, 2000000);
        }

        /// <summary>
        /// Closed polyline of segments + 1 points whose last point repeats the first at angle 2*pi;
        /// fewer than 4 segments are raised to 4.
        /// </summary>
        static Pnt2d[] SampleCircle(double cx, double cy, double r, int segments)
        {
            if (segments < 4) segments = 4;
            var p = new Pnt2d[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                double theta = i * 2.0 * Math.PI / segments;
                p[i] = new Pnt2d(cx + r * Math.Cos(theta), cy + r * Math.Sin(theta));
            }
            return p;
        }

        [SerializeMember]
        public bool UseReferenceLayout
        {
            get => _UseReferenceLayout;
            set
            {
                if (_UseReferenceLayout == value) return;
                SaveUndo(nameof(UseReferenceLayout));
                _UseReferenceLayout = value;
                Invalidate();
                RaisePropertyChanged(nameof(UseReferenceLayout));
            }
        }

        /// <summary>
        ///     interactive text/font controls use this as their single explicit opt-in. keep
        ///     conversion and compatibility values unchanged so imports cannot mutate output.
        /// </summary>
        public void EnableReferenceLayout()
        {
            // When reference layout is already on, Justification and spacing are left untouched,
            // so a repeated call cannot reset them. Each assignment below goes through its
            // property setter.
            if (UseReferenceLayout) return;
            UseReferenceLayout = true;
            Justification = TextJustification.Center;
            if (FontType == TextFontType.SingleLine_SHX) CharSpacing = TextSpacing;
        }

        /// <summary>
        /// CurveSpacingMode, Baseline and UseCharacterAngle share one pattern: exact-equality
        /// no-op, undo record, Invalidate, notification. They take effect when layout reads them,
        /// e.g. Baseline in ResolveBaselineShift.
        /// </summary>
        [SerializeMember]
        public ArcTextSpacingMode CurveSpacingMode
        {
            get => _CurveSpacingMode;
            set
            {
                if (_CurveSpacingMode == value) return;
                SaveUndo(nameof(CurveSpacingMode));
                _CurveSpacingMode = value;
                Invalidate();
                RaisePropertyChanged(nameof(CurveSpacingMode));
            }
        }

        /// <summary>
        /// Throws for negative, NaN or infinite values before any undo is recorded; an equal value
        /// is a no-op.
        /// </summary>
        [SerializeMember]
        public double DistributionAngle
        {
            get => _DistributionAngle;
            set
            {
                if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                if (_DistributionAngle == value) return;
                SaveUndo(nameof(DistributionAngle));
                _DistributionAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(DistributionAngle));
            }
        }

        [SerializeMember]
        public PathTextBaseline Baseline
        {
            get => _Baseline;
            set
            {
                if (_Baseline == value) return;
                SaveUndo(nameof(Baseline));
                _Baseline = value;
                Invalidate();
                RaisePropertyChanged(nameof(Baseline));
            }
        }

        [SerializeMember]
        public bool UseCharacterAngle
        {
            get => _UseCharacterAngle;
            set
            {
                if (_UseCharacterAngle == value) return;
                SaveUndo(nameof(UseCharacterAngle));
                _UseCharacterAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(UseCharacterAngle));
            }
        }

        /// <summary>
        /// Any finite angle is accepted, including values beyond 360, since
        /// TryGetFixedCharacterAxis reduces it modulo 360.
        /// </summary>
        [SerializeMember]
        public double CharacterAngle
        {
            get => _CharacterAngle;
            set
            {
                if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
                if (_CharacterAngle == value) return;
                SaveUndo(nameof(CharacterAngle));
                _CharacterAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(CharacterAngle));
            }
        }

        /// <summary>
        /// True for the three Outline variants, whose shifts come from the caller's measured
        /// extents rather than a font height.
        /// </summary>
        internal bool UsesOutlineBaseline => Baseline is PathTextBaseline.OutlineTop
            or PathTextBaseline.OutlineMidline or PathTextBaseline.OutlineBottom;

        // single-line fonts expose one font-height cap in millimetres. DoubleLine text uses the
        // publicly defined Height. the two branches intentionally differ with the active text type.
        internal double ResolveBaselineShift(double minimum, double maximum)
        {
            // minimum and maximum are the caller's outline extents. Examples: SingleHeight 4 with
            // FontMidline gives 2, and OutlineMidline with extents -1 and 5 gives 2. Any other
            // Baseline yields 0.
            double fontHeight = FontType == TextFontType.DoubleLine_TTF ? Height : SingleHeight;
            return Baseline switch
            {
                PathTextBaseline.FontTop => fontHeight,
                PathTextBaseline.FontMidline => fontHeight * .5,
                PathTextBaseline.OutlineTop => maximum,
                PathTextBaseline.OutlineBottom => minimum,
                PathTextBaseline.OutlineMidline => (minimum + maximum) * .5,
                _ => 0d,
            };
        }

        /// <summary>
        /// Unit vector of CharacterAngle, e.g. 90 gives roughly (0, 1). The vector is computed even
        /// when UseCharacterAngle is false, and the return value says whether to use it.
        /// </summary>
        internal bool TryGetFixedCharacterAxis(out double x, out double y)
        {
            var radians = (CharacterAngle % 360.0) * Math.PI / 180.0;
            x = Math.Cos(radians); y = Math.Sin(radians);
            return UseCharacterAngle;
        }

        /// <summary>
        /// Arc-length start of the run. StartAngle is wrapped into [0, 360), so -90 becomes 270,
        /// and turned into a share of the path length; the run is then shifted back by 0, half or
        /// all of its width for Left, Center or Right. Example: path 62.83 (radius 10), angle 90,
        /// width 20 and Center give 15.71 - 10 = 5.71. Without reference layout the factor is 0.5.
        /// </summary>
        internal double CalculateLayoutStart(double pathLength, double runWidth)
        {
            var theta = ((StartAngle % 360.0) + 360.0) % 360.0;
            double factor = UseReferenceLayout
                ? Justification switch { TextJustification.Left => 0, TextJustification.Right => 1, _ => .5 }
                : .5;
            return pathLength * theta / 360.0 - factor * runWidth;
        }
    }
}

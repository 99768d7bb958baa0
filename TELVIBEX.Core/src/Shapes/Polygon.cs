/*
 * Models a star-like polygon drawn inside a parallelogram frame. Point0, Point1 and Point3 span
 * the frame, and Point2 is its fourth corner. N outer vertices alternate with N inner vertices in
 * the frame's local UV space, and inner ratios and phase offsets can be set for all vertices or
 * for each one. CreatePlanarOutline turns these vertices into an OCCT wire, with Bezier-rounded
 * corners when needed, and MakeInternal hatches that wire and can project it onto a 3D backing
 * model. The visible-size methods take a snapshot, solve against it, and write the frame only if
 * the snapshot still matches the live object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed partial class Polygon : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider
    {
        /// <summary>
        /// Corner radii act as percentages. CreatePlanarOutline applies the largest of the four to
        /// every outline vertex, and _CreateRoundedTangents scales it by half the smaller frame
        /// dimension. Example: a value of 20 on a 10 by 6 frame gives a fillet radius of 0.2 * 3 =
        /// 0.6 before the overlap clamping.
        /// </summary>
        private double _CornerRadius0;
        private double _CornerRadius1;
        private double _CornerRadius2;
        private double _CornerRadius3;
        /// <summary>
        /// Rotation in radians, added to the angle of every outer and inner vertex. The setter
        /// neither wraps nor clamps it.
        /// </summary>
        private double _RotationAngle;
        /// <summary>
        /// Per-vertex overrides, indexed by outer vertex. Null means no overrides. A NaN entry
        /// falls back to the global offset or its default.
        /// </summary>
        private double[] _InnerRotationOffsets;
        /// <summary>
        /// Per-vertex inner radius ratios. Entries of 1e-9 or less, including 0 and negatives, fall
        /// back to EffectiveInnerRadiusRatio.
        /// </summary>
        private double[] _InnerRadiusRatios;
        /// <summary>
        /// Lower bound on the samples used per quarter arc. It is also the count returned when the
        /// radius is at or below the chord tolerance.
        /// </summary>
        private const int _ArcSamples = 12;
        /// <summary>
        /// Caps the solver in TryPrepareVisibleDimensions: at most 24 Newton iterations and 160
        /// contour evaluations in total.
        /// </summary>
        private const int _VisibleSizeIterations = 24;
        private const int _VisibleSizeEvaluations = 160;

        // 多边形的角点
        private TELVIBEX.Occt.Pnt2d _Point0 = TELVIBEX.Occt.Pnt2d.Origin;
        /// <summary>
        /// The default frame is an axis-aligned 10 by 10 square with Point0 at the origin.
        /// </summary>
        private TELVIBEX.Occt.Pnt2d _Point1 = new TELVIBEX.Occt.Pnt2d(10.0, 0.0);
        private TELVIBEX.Occt.Pnt2d _Point2 = new TELVIBEX.Occt.Pnt2d(10.0, 10.0);
        private TELVIBEX.Occt.Pnt2d _Point3 = new TELVIBEX.Occt.Pnt2d(0.0, 10.0);
        /// <summary>
        /// True while deserializing or while the Model's undo handler restores state. The setters
        /// then compare coordinates exactly, so restored values are written as stored instead of
        /// being filtered by the 1e-7 distance tolerance.
        /// </summary>
        private bool _IsRestoringGeometry => IsDeserializing ||
            (OwnerDocument as Model)?.UndoHandler.IsRestoring == true;

        /// <summary>
        /// CallerMemberName supplies the property name when none is passed. No undo is recorded
        /// during deserialization. Model owners get geometry-specific undo, and other owners get
        /// plain undo.
        /// </summary>
        private void _SaveGeometryPropertyUndo([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (IsDeserializing)
                return;
            if (OwnerDocument is Model)
                SaveGeometryUndo(propertyName);
            else
                SaveUndo(propertyName);
        }

        /// <summary>
        /// Routes change notification the same way the undo call is routed: geometry notifications
        /// for a Model owner and plain ones otherwise.
        /// </summary>
        private void _RaiseGeometryPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (OwnerDocument is Model)
                RaiseGeometryPropertyChanged(propertyName);
            else
                RaisePropertyChanged(propertyName);
        }

        [SerializeMember]
        public TELVIBEX.Occt.Pnt2d Point0
        {
            get => _Point0;
            // Outside a restore, a move shorter than 1e-7 is ignored. The corners are stored
            // independently, so this setter moves no other corner. DimensionX and DimensionY are
            // re-raised because both are derived from the frame points.
            set { if (_IsRestoringGeometry ? _Point0.X != value.X || _Point0.Y != value.Y : _Point0.Distance(value) > 1e-07) { _SaveGeometryPropertyUndo(nameof(Point0)); _Point0 = value; Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point0)); _RaiseGeometryPropertyChanged(nameof(DimensionX)); _RaiseGeometryPropertyChanged(nameof(DimensionY)); } }
        }
        [SerializeMember]
        public TELVIBEX.Occt.Pnt2d Point1
        {
            get => _Point1;
            set { if (_IsRestoringGeometry ? _Point1.X != value.X || _Point1.Y != value.Y : _Point1.Distance(value) > 1e-07) { _SaveGeometryPropertyUndo(nameof(Point1)); _Point1 = value; Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point1)); _RaiseGeometryPropertyChanged(nameof(DimensionX)); _RaiseGeometryPropertyChanged(nameof(DimensionY)); } }
        }
        [SerializeMember]
        public TELVIBEX.Occt.Pnt2d Point2
        {
            get => _Point2;
            set { if (_IsRestoringGeometry ? _Point2.X != value.X || _Point2.Y != value.Y : _Point2.Distance(value) > 1e-07) { _SaveGeometryPropertyUndo(nameof(Point2)); _Point2 = value; Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point2)); _RaiseGeometryPropertyChanged(nameof(DimensionX)); _RaiseGeometryPropertyChanged(nameof(DimensionY)); } }
        }
        [SerializeMember]
        public TELVIBEX.Occt.Pnt2d Point3
        {
            get => _Point3;
            set { if (_IsRestoringGeometry ? _Point3.X != value.X || _Point3.Y != value.Y : _Point3.Distance(value) > 1e-07) { _SaveGeometryPropertyUndo(nameof(Point3)); _Point3 = value; Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point3)); _RaiseGeometryPropertyChanged(nameof(DimensionX)); _RaiseGeometryPropertyChanged(nameof(DimensionY)); } }
        }

        [SerializeMember] public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        public double DimensionX
        {
            get
            {
                // Width is the length of the Point0-to-Point1 edge. An edge shorter than 1e-7
                // reports 0.001, the same floor the setter enforces.
                TELVIBEX.Occt.Vec2d edgeU = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
                double uSquareMag = edgeU.SquareMagnitude();
                if (uSquareMag < 1e-14) return 0.001;
                return Math.Sqrt(uSquareMag);
            }
            set
            {
                // Keeps Point0 and the Point0-to-Point3 edge. It resizes the u edge along its
                // current direction, or along +X if that edge is degenerate, and rebuilds Point2
                // as Point3 plus the new u edge. Example: Point0 (0,0), Point1 (10,0), Point3
                // (2,5) and a value of 4 give Point1 (4,0) and Point2 (6,5).
                double newW = Math.Abs(value); if (newW < 0.001) newW = 0.001;
                TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
                double uSquareMag = uVec.SquareMagnitude();
                TELVIBEX.Occt.Vec2d uDir, vVec;
                if (uSquareMag < 1e-14)
                {
                    uDir = new TELVIBEX.Occt.Vec2d(1.0, 0.0);
                }
                else
                {
                    double invLenU = 1.0 / Math.Sqrt(uSquareMag);
                    uDir = new TELVIBEX.Occt.Vec2d(uVec.X * invLenU, uVec.Y * invLenU);
                }

                vVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);

                TELVIBEX.Occt.Vec2d uVecNew = new TELVIBEX.Occt.Vec2d(uDir.X * newW, uDir.Y * newW);
                TELVIBEX.Occt.Pnt2d newP1 = _Point0.Translated(uVecNew);
                TELVIBEX.Occt.Pnt2d newP3 = _Point0.Translated(vVec);
                TELVIBEX.Occt.Pnt2d newP2 = newP3.Translated(uVecNew);
                // Point3 is recomputed from itself, so only Point1 and Point2 decide whether
                // anything changed. Point3 is still recorded and re-raised together with them.
                if (_Point1.Distance(newP1) < 1e-07 && _Point2.Distance(newP2) < 1e-07) return;
                _SaveGeometryPropertyUndo(nameof(Point1)); _SaveGeometryPropertyUndo(nameof(Point2));
                _SaveGeometryPropertyUndo(nameof(Point3));
                _Point1 = newP1; _Point3 = newP3; _Point2 = newP2;
                Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point1)); _RaiseGeometryPropertyChanged(nameof(Point2));
                _RaiseGeometryPropertyChanged(nameof(Point3));
                _RaiseGeometryPropertyChanged(nameof(DimensionX)); _RaiseGeometryPropertyChanged(nameof(DimensionY));
            }
        }

        /// <summary>
        /// Height is the absolute component of the Point0-to-Point3 edge perpendicular to the u
        /// edge. The shear along u does not count. Example: u = (10,0) and v = (2,5) give a height
        /// of 5, floored at 0.001.
        /// </summary>
        public double DimensionY
        {
            get
            {
                TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
                double uSquareMag = uVec.SquareMagnitude();
                if (uSquareMag < 1e-14) return 0.001;
                double invLenU = 1.0 / Math.Sqrt(uSquareMag);
                TELVIBEX.Occt.Vec2d uDir = new TELVIBEX.Occt.Vec2d(uVec.X * invLenU, uVec.Y * invLenU);
                TELVIBEX.Occt.Vec2d vDir = new TELVIBEX.Occt.Vec2d(-uDir.Y, uDir.X);

                TELVIBEX.Occt.Vec2d vVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);
                double dotV = vVec.X * vDir.X + vVec.Y * vDir.Y;
                dotV = Math.Abs(dotV);
                if (dotV < 0.001) dotV = 0.001;
                return dotV;
            }
            set
            {
                // Keeps the v edge's component along u (the shear) and the side of u it lies on,
                // and sets only its perpendicular part to the new height. Point2 becomes Point1
                // plus the new v edge. Example: u = (10,0), v = (2,5) and a value of 8 give Point3
                // (2,8) and Point2 (12,8).
                double newH = Math.Abs(value); if (newH < 0.001) newH = 0.001;
                TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
                double uSquareMag = uVec.SquareMagnitude();
                TELVIBEX.Occt.Vec2d uDir;
                if (uSquareMag < 1e-14)
                {
                    uDir = new TELVIBEX.Occt.Vec2d(1.0, 0.0);
                }
                else
                {
                    double invLenU = 1.0 / Math.Sqrt(uSquareMag);
                    uDir = new TELVIBEX.Occt.Vec2d(uVec.X * invLenU, uVec.Y * invLenU);
                }
                TELVIBEX.Occt.Vec2d vDir = new TELVIBEX.Occt.Vec2d(-uDir.Y, uDir.X);
                TELVIBEX.Occt.Vec2d vVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);
                double dotU = vVec.X * uDir.X + vVec.Y * uDir.Y;
                // The sign keeps a mirrored frame mirrored. If v lies clockwise of u, the new v
                // edge is built on that same side.
                double sign = (vVec.X * vDir.X + vVec.Y * vDir.Y) < 0.0 ? -1.0 : 1.0;

                TELVIBEX.Occt.Vec2d vVecNew = new TELVIBEX.Occt.Vec2d(uDir.X * dotU + vDir.X * (newH * sign), uDir.Y * dotU + vDir.Y * (newH * sign));
                TELVIBEX.Occt.Pnt2d newP3 = _Point0.Translated(vVecNew);
                TELVIBEX.Occt.Pnt2d newP2 = _Point1.Translated(vVecNew);

                if (_Point3.Distance(newP3) < 1e-07 && _Point2.Distance(newP2) < 1e-07) return;
                _SaveGeometryPropertyUndo(nameof(Point2)); _SaveGeometryPropertyUndo(nameof(Point3));
                _Point3 = newP3; _Point2 = newP2;
                Invalidate(); _RaiseGeometryPropertyChanged(nameof(Point2)); _RaiseGeometryPropertyChanged(nameof(Point3));
                _RaiseGeometryPropertyChanged(nameof(DimensionX));
                _RaiseGeometryPropertyChanged(nameof(DimensionY));
            }
        }

        [SerializeMember]
        public bool UnifiedCornerRadius
        {
            get => _UnifiedCornerRadius;
            // Turning unified mode on outside a restore copies CornerRadius0 to all four corners.
            // Turning it off, or any change during a restore, leaves the individual radii as they
            // are, so undo brings back the stored per-corner values.
            set
            {
                if (_UnifiedCornerRadius == value) return;
                bool copyRadius = value && !_IsRestoringGeometry;
                _SetCornerState(
                    value,
                    _CornerRadius0,
                    copyRadius ? _CornerRadius0 : _CornerRadius1,
                    copyRadius ? _CornerRadius0 : _CornerRadius2,
                    copyRadius ? _CornerRadius0 : _CornerRadius3);
            }
        }
        private bool _UnifiedCornerRadius = true;

        [SerializeMember] public double CornerRadius0 { get => _CornerRadius0; set => _SetCornerRadius(0, value); }
        [SerializeMember] public double CornerRadius1 { get => _CornerRadius1; set => _SetCornerRadius(1, value); }
        [SerializeMember] public double CornerRadius2 { get => _CornerRadius2; set => _SetCornerRadius(2, value); }
        [SerializeMember] public double CornerRadius3 { get => _CornerRadius3; set => _SetCornerRadius(3, value); }

        /// <summary>
        /// Any index other than 0, 1 or 2 addresses corner 3. In unified mode, outside a restore,
        /// the new value goes to all four corners; otherwise only the addressed corner changes.
        /// </summary>
        private void _SetCornerRadius(int corner, double value)
        {
            double current = corner switch
            {
                0 => _CornerRadius0,
                1 => _CornerRadius1,
                2 => _CornerRadius2,
                _ => _CornerRadius3
            };
            if (current == value) return;
            bool copyRadius = _UnifiedCornerRadius && !_IsRestoringGeometry;
            _SetCornerState(
                _UnifiedCornerRadius,
                (corner == 0 || copyRadius) ? value : _CornerRadius0,
                (corner == 1 || copyRadius) ? value : _CornerRadius1,
                (corner == 2 || copyRadius) ? value : _CornerRadius2,
                (corner == 3 || copyRadius) ? value : _CornerRadius3);
        }

        /// <summary>
        /// Compares every field first, returns if nothing differs, and records undo for each
        /// changed field while the old values are still in place. It then assigns all fields,
        /// invalidates once, and notifies last, so listeners only ever see the finished state.
        /// </summary>
        private void _SetCornerState(bool unified, double radius0, double radius1, double radius2, double radius3)
        {
            bool unifiedChanged = _UnifiedCornerRadius != unified;
            bool changed0 = _CornerRadius0 != radius0;
            bool changed1 = _CornerRadius1 != radius1;
            bool changed2 = _CornerRadius2 != radius2;
            bool changed3 = _CornerRadius3 != radius3;
            if (!unifiedChanged && !changed0 && !changed1 && !changed2 && !changed3)
                return;

            if (unifiedChanged)
                _SaveGeometryPropertyUndo(nameof(UnifiedCornerRadius));
            if (changed0)
                _SaveGeometryPropertyUndo(nameof(CornerRadius0));
            if (changed1)
                _SaveGeometryPropertyUndo(nameof(CornerRadius1));
            if (changed2)
                _SaveGeometryPropertyUndo(nameof(CornerRadius2));
            if (changed3)
                _SaveGeometryPropertyUndo(nameof(CornerRadius3));

            _UnifiedCornerRadius = unified;
            _CornerRadius0 = radius0;
            _CornerRadius1 = radius1;
            _CornerRadius2 = radius2;
            _CornerRadius3 = radius3;
            Invalidate();

            if (unifiedChanged)
                _RaiseGeometryPropertyChanged(nameof(UnifiedCornerRadius));
            if (changed0)
                _RaiseGeometryPropertyChanged(nameof(CornerRadius0));
            if (changed1)
                _RaiseGeometryPropertyChanged(nameof(CornerRadius1));
            if (changed2)
                _RaiseGeometryPropertyChanged(nameof(CornerRadius2));
            if (changed3)
                _RaiseGeometryPropertyChanged(nameof(CornerRadius3));
        }

        /// <summary>
        /// The default of six sides gives a hexagon.
        /// </summary>
        private int _Sides = 6;

        [SerializeMember]
        public int Sides
        {
            get => _Sides;
            // Values below 3, and the current value, are ignored without any error. The per-vertex
            // arrays are resampled while _Sides still holds the old count, because
            // _ResampleByAngle needs both counts. DefaultInnerRadiusRatio is raised because it
            // depends on the side count.
            set
            {
                if (_Sides != value && value >= 3)
                {
                    SaveUndo(nameof(Sides));
                    int oldN = _Sides;
                    _InnerRotationOffsets = _ResampleByAngle(_InnerRotationOffsets, oldN, value, true);
                    _InnerRadiusRatios = _ResampleByAngle(_InnerRadiusRatios, oldN, value, false);
                    _Sides = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Sides));
                    RaisePropertyChanged(nameof(DefaultInnerRadiusRatio));
                    RaisePropertyChanged(nameof(InnerRotationOffsets));
                    RaisePropertyChanged(nameof(InnerRadiusRatios));
                }
            }
        }

        /// <summary>
        /// A negative value is a sentinel meaning "use DefaultInnerRadiusRatio".
        /// </summary>
        private double _InnerRadiusRatio = -1.0;

        [SerializeMember]
        public double InnerRadiusRatio
        {
            get => _InnerRadiusRatio;
            set
            {
                // Only non-negative values are clamped to the range 0.01 to 10. A negative value
                // is stored as given, which switches back to the default ratio. Changes of 1e-9 or
                // less are ignored.
                double clampedValue = value;
                if (clampedValue >= 0.0)
                {
                    if (clampedValue < 0.01) clampedValue = 0.01;
                    if (clampedValue > 10.0) clampedValue = 10.0;
                }

                if (Math.Abs(_InnerRadiusRatio - clampedValue) > 1e-9)
                {
                    SaveUndo(nameof(InnerRadiusRatio));
                    _InnerRadiusRatio = clampedValue;
                    Invalidate();
                    RaisePropertyChanged(nameof(InnerRadiusRatio));
                }
            }
        }

        /// <summary>
        /// cos(pi/N) is the distance from centre to edge of a regular N-gon with unit circumradius.
        /// Combined with the default offset of pi/N, it puts each inner vertex on the midpoint of
        /// an outer edge, so the default outline is the plain regular polygon. Example: N = 6 gives
        /// about 0.866.
        /// </summary>
        public double DefaultInnerRadiusRatio => Math.Cos(Math.PI / Math.Max(3, _Sides));

        public double EffectiveInnerRadiusRatio => _InnerRadiusRatio < 0.0
            ? DefaultInnerRadiusRatio
            : _InnerRadiusRatio;

        /// <summary>
        /// A ratio of 1 puts the outer vertices half a frame edge from the centre in UV terms, so
        /// they touch the frame. The setter clamps the value to the range 0.01 to 10.
        /// </summary>
        private double _OuterRadiusRatio = 1.0;

        [SerializeMember]
        public double OuterRadiusRatio
        {
            get => _OuterRadiusRatio;
            set
            {
                double clampedValue = value;
                if (clampedValue < 0.01) clampedValue = 0.01;
                if (clampedValue > 10.0) clampedValue = 10.0;

                if (Math.Abs(_OuterRadiusRatio - clampedValue) > 1e-9)
                {
                    SaveUndo(nameof(OuterRadiusRatio));
                    _OuterRadiusRatio = clampedValue;
                    Invalidate();
                    RaisePropertyChanged(nameof(OuterRadiusRatio));
                }
            }
        }


        [SerializeMember]
        public double RotationAngle
        {
            get => _RotationAngle;
            set
            {
                // The 1e-9 threshold ignores changes too small to move any vertex noticeably. The
                // value is taken in radians as given.
                if (Math.Abs(_RotationAngle - value) > 1e-9)
                {
                    SaveUndo(nameof(RotationAngle));
                    _RotationAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(RotationAngle));
                }
            }
        }

        // 内顶点相对外顶点的偏移角 (NaN = 默认值 PI/N，0=平齐，PI/N=错开一半)
        private double _InnerRotationOffset = double.NaN;

        [SerializeMember]
        public double InnerRotationOffset
        {
            get => _InnerRotationOffset;
            set
            {
                // Any comparison with NaN is false. The explicit NaN test therefore makes an
                // assignment from the default state record undo and apply.
                if (double.IsNaN(_InnerRotationOffset) || Math.Abs(_InnerRotationOffset - value) > 1e-9)
                {
                    SaveUndo(nameof(InnerRotationOffset));
                    _InnerRotationOffset = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(InnerRotationOffset));
                }
            }
        }

        /// <summary>
        /// pi/N is half the angular step between outer vertices, so each inner vertex sits midway
        /// between its two outer neighbours.
        /// </summary>
        public double DefaultInnerRotationOffset => Math.PI / Math.Max(3, _Sides);

        public double EffectiveInnerRotationOffset => double.IsNaN(_InnerRotationOffset)
            ? DefaultInnerRotationOffset
            : _InnerRotationOffset;

        [SerializeMember]
        public double[] InnerRotationOffsets
        {
            get => _InnerRotationOffsets;
            // Stores a copy, so later edits to the caller's array do not reach the shape. The
            // getter, however, returns the internal array itself. Equality uses a 1e-12 tolerance
            // per element.
            set
            {
                if (!_DoubleArraysEqual(_InnerRotationOffsets, value))
                {
                    SaveUndo(nameof(InnerRotationOffsets));
                    _InnerRotationOffsets = value == null ? null : (double[])value.Clone();
                    Invalidate();
                    RaisePropertyChanged(nameof(InnerRotationOffsets));
                }
            }
        }

        [SerializeMember]
        public double[] InnerRadiusRatios
        {
            get => _InnerRadiusRatios;
            set
            {
                if (!_DoubleArraysEqual(_InnerRadiusRatios, value))
                {
                    SaveUndo(nameof(InnerRadiusRatios));
                    _InnerRadiusRatios = value == null ? null : (double[])value.Clone();
                    Invalidate();
                    RaisePropertyChanged(nameof(InnerRadiusRatios));
                }
            }
        }

        /// <summary>
        /// The per-vertex value wins only when the array exists, the index is in range and the
        /// entry is not NaN. Otherwise the global offset, or pi/N, applies.
        /// </summary>
        public double GetEffectiveInnerOffset(int i)
        {
            if (_InnerRotationOffsets != null && i >= 0 && i < _InnerRotationOffsets.Length && !double.IsNaN(_InnerRotationOffsets[i]))
                return _InnerRotationOffsets[i];
            return EffectiveInnerRotationOffset;
        }

        /// <summary>
        /// Same rule as the offset lookup, except that an entry counts only when it is above 1e-9.
        /// </summary>
        public double GetEffectiveInnerRatio(int i)
        {
            if (_InnerRadiusRatios != null && i >= 0 && i < _InnerRadiusRatios.Length && _InnerRadiusRatios[i] > 1e-9)
                return _InnerRadiusRatios[i];
            return EffectiveInnerRadiusRatio;
        }

        /// <summary>
        /// Two nulls, or the same reference, are equal. A single null, or a length mismatch, is
        /// not.
        /// </summary>
        private static bool _DoubleArraysEqual(double[] a, double[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (Math.Abs(a[i] - b[i]) > 1e-12)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Maps new index i to the fractional old index i * oldN / newN and interpolates linearly
        /// between its two neighbours, wrapping the last vertex to the first. Example: oldN 4 and
        /// newN 6 at i = 1 give an old index of 0.667, so the result lies two thirds of the way
        /// from entry 0 to entry 1. A null source, or one whose length is not oldN, yields null,
        /// and every vertex then falls back to the global value.
        /// </summary>
        private static double[] _ResampleByAngle(double[] src, int oldN, int newN, bool isAngle)
        {
            if (src == null || oldN <= 0 || newN <= 0) return null;
            if (src.Length != oldN) return null;
            if (newN == oldN) return (double[])src.Clone();
            var r = new double[newN];
            for (int i = 0; i < newN; i++)
            {
                double u = (double)i / newN * oldN;
                int i0 = (int)Math.Floor(u);
                int i1 = (i0 + 1) % oldN;
                double t = u - i0;
                i0 = ((i0 % oldN) + oldN) % oldN;
                double v0 = src[i0], v1 = src[i1];
                if (isAngle)
                {
                    // Angles are blended the short way round. Wrapping the difference into the
                    // range -pi to pi keeps, for example, 3.0 and -3.0 from interpolating through
                    // zero.
                    double d = v1 - v0;
                    while (d > Math.PI) d -= 2 * Math.PI;
                    while (d < -Math.PI) d += 2 * Math.PI;
                    r[i] = v0 + d * t;
                }
                else
                {
                    r[i] = v0 + (v1 - v0) * t;
                }
            }
            return r;
        }

        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// The four corners of the UV extents box are mapped through the frame. Adding 0.5 turns
        /// the centre-based UV coordinates into fractions of the edges measured from Point0. The
        /// result is the axis-aligned size of that mapped box, floored at 0.001; it covers vertices
        /// only, not the rounded arcs. Example: the default hexagon in a 10 by 10 square gives 8.66
        /// by 10.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            _GetPolygonUVExtents(out double uMin, out double uMax, out double vMin, out double vMax);
            TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
            TELVIBEX.Occt.Vec2d vVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;

            ReadOnlySpan<(double u, double v)> corners = [
                (uMin, vMin), (uMax, vMin), (uMax, vMax), (uMin, vMax)
            ];
            foreach (var c in corners)
            {
                TELVIBEX.Occt.Pnt2d p = _Point0
                    .Translated(uVec.Multiplied(0.5 + c.u))
                    .Translated(vVec.Multiplied(0.5 + c.v));
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }

            width = Math.Max(maxX - minX, 0.001);
            height = Math.Max(maxY - minY, 0.001);
        }

        /// <summary>
        /// Sizes are measured along the frame's own axes: the u edge gets length newW / uRange, and
        /// the height across u becomes newH / vRange. The shear of the v edge along u is kept.
        /// Example: the default hexagon, with uRange 0.866, and a newW of 17.32 make the u edge 20
        /// long.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            double newW = Math.Abs(newWidth);
            double newH = Math.Abs(newHeight);
            if (newW < 0.001) newW = 0.001;
            if (newH < 0.001) newH = 0.001;

            _GetPolygonUVExtents(out double uMin, out double uMax, out double vMin, out double vMax);
            double uRange = uMax - uMin;
            double vRange = vMax - vMin;
            // A vanishing vertex range would divide by zero. Using a range of 1 makes the
            // requested size the edge length itself.
            if (uRange < 1e-10) uRange = 1.0;
            if (vRange < 1e-10) vRange = 1.0;

            double scaleU = newW / uRange;
            double scaleV = newH / vRange;

            TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
            double uSquareMag = uVec.SquareMagnitude();
            TELVIBEX.Occt.Vec2d uDir, vDir, vPerp;
            if (uSquareMag < 1e-14)
            {
                uDir = new TELVIBEX.Occt.Vec2d(1.0, 0.0);
            }
            else
            {
                double inv = 1.0 / Math.Sqrt(uSquareMag);
                uDir = new TELVIBEX.Occt.Vec2d(uVec.X * inv, uVec.Y * inv);
            }
            vDir = new TELVIBEX.Occt.Vec2d(-uDir.Y, uDir.X);
            vPerp = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);
            double dotU = vPerp.X * uDir.X + vPerp.Y * uDir.Y;
            double sign = (vPerp.X * vDir.X + vPerp.Y * vDir.Y) < 0 ? -1.0 : 1.0;

            TELVIBEX.Occt.Vec2d newUVec = new TELVIBEX.Occt.Vec2d(uDir.X * scaleU, uDir.Y * scaleU);
            TELVIBEX.Occt.Vec2d newVVec = new TELVIBEX.Occt.Vec2d(
                uDir.X * dotU + vDir.X * (scaleV * sign),
                uDir.Y * dotU + vDir.Y * (scaleV * sign));

            TELVIBEX.Occt.Pnt2d newP1 = _Point0.Translated(newUVec);
            TELVIBEX.Occt.Pnt2d newP3 = _Point0.Translated(newVVec);
            TELVIBEX.Occt.Pnt2d newP2 = newP3.Translated(newUVec);

            // Returns before any undo is recorded when all three corners land within 1e-7 of where
            // they are.
            if (_Point1.Distance(newP1) < 1e-07 && _Point2.Distance(newP2) < 1e-07 && _Point3.Distance(newP3) < 1e-07) return;
            _SaveGeometryPropertyUndo(nameof(Point1));
            _SaveGeometryPropertyUndo(nameof(Point2));
            _SaveGeometryPropertyUndo(nameof(Point3));
            _Point1 = newP1;
            _Point2 = newP2;
            _Point3 = newP3;
            Invalidate();
            _RaiseGeometryPropertyChanged(nameof(Point1));
            _RaiseGeometryPropertyChanged(nameof(Point2));
            _RaiseGeometryPropertyChanged(nameof(Point3));
            _RaiseGeometryPropertyChanged(nameof(DimensionX));
            _RaiseGeometryPropertyChanged(nameof(DimensionY));
        }

        public bool KeepAspectRatio => false;

        /// <summary>
        /// Uses the same corner mapping as GetDimensions, but keeps only the minima.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            _GetPolygonUVExtents(out double uMin, out double uMax, out double vMin, out double vMax);

            TELVIBEX.Occt.Vec2d uVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
            TELVIBEX.Occt.Vec2d vVec = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);

            minX = double.MaxValue;
            minY = double.MaxValue;

            // 评估 AABB 的 4 个角点坐标，求得主坐标的最小值
            ReadOnlySpan<(double u, double v)> corners = [
                (uMin, vMin), (uMax, vMin), (uMax, vMax), (uMin, vMax)
            ];
            foreach (var c in corners)
            {
                TELVIBEX.Occt.Pnt2d p = _Point0
                    .Translated(uVec.Multiplied(0.5 + c.u))
                    .Translated(vVec.Multiplied(0.5 + c.v));
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }
        }

        /// <summary>
        /// 按照外/内半径比、偏移角和旋转角度计算当前多边形所有顶点在 UV 局部坐标空间中的范围。
        /// </summary>
        private void _GetPolygonUVExtents(out double uMin, out double uMax, out double vMin, out double vMax)
        {
            // N is floored at 3 here and in CreatePlanarOutline, so any stored side count yields
            // at least a triangle. Vertex 0 starts at +90 degrees, the top of the UV space, before
            // rotation.
            int N = Math.Max(_Sides, 3);
            double outerRatio = _OuterRadiusRatio;
            double rotAngle = _RotationAngle;

            uMin = double.MaxValue; uMax = double.MinValue;
            vMin = double.MaxValue; vMax = double.MinValue;

            for (int i = 0; i < N; ++i)
            {
                double phaseOffset = GetEffectiveInnerOffset(i);
                double ri = GetEffectiveInnerRatio(i);
                double angleOuter = Math.PI / 2.0 + rotAngle + i * 2.0 * Math.PI / N;
                double angleInner = Math.PI / 2.0 + rotAngle + phaseOffset + i * 2.0 * Math.PI / N;

                // The factor 0.5 scales the ratios so that a ratio of 1 reaches half the edge from
                // the centre, which is the frame boundary.
                double uo = 0.5 * outerRatio * Math.Cos(angleOuter);
                double vo = 0.5 * outerRatio * Math.Sin(angleOuter);
                double ui = 0.5 * ri * Math.Cos(angleInner);
                double vi = 0.5 * ri * Math.Sin(angleInner);

                if (uo < uMin) uMin = uo; if (uo > uMax) uMax = uo;
                if (vo < vMin) vMin = vo; if (vo > vMax) vMax = vo;
                if (ui < uMin) uMin = ui; if (ui > uMax) uMax = ui;
                if (vi < vMin) vMin = vi; if (vi > vMax) vMax = vi;

            }
        }

        /// <summary>
        /// Assigns the fields directly, so nothing is validated, no undo is recorded and no
        /// notifications are raised. The frame is axis-aligned with Point0 at the origin.
        /// MakeInternal later raises a side count below 3 to 3.
        /// </summary>
        public static Polygon Create(int sides, double dimX, double dimY)
        {
            var poly = new Polygon
            {
                _Sides = sides,
                _Point0 = TELVIBEX.Occt.Pnt2d.Origin,
                _Point1 = new TELVIBEX.Occt.Pnt2d(dimX, 0),
                _Point2 = new TELVIBEX.Occt.Pnt2d(dimX, dimY),
                _Point3 = new TELVIBEX.Occt.Pnt2d(0, dimY)
            };
            return poly;
        }

        public Polygon()
        {
            if (Engraving == null) Engraving = new EngravingConfig();
        }

        /// <summary>
        /// Builds 2N points in the order outer 0, inner 0, outer 1, inner 1 and so on, all at z =
        /// 0. Each point is the frame centre plus the UV offsets multiplied by the u and v edges,
        /// so a skewed frame shears the outline.
        /// </summary>
        internal TELVIBEX.Occt.TopoDS_Wire CreatePlanarOutline()
        {
            TELVIBEX.Occt.Vec2d edgeU = new TELVIBEX.Occt.Vec2d(_Point0, _Point1);
            TELVIBEX.Occt.Vec2d edgeV = new TELVIBEX.Occt.Vec2d(_Point0, _Point3);
            TELVIBEX.Occt.Pnt2d center = _Point0.Translated(edgeU.Multiplied(0.5)).Translated(edgeV.Multiplied(0.5));

            int N = Math.Max(3, _Sides);
            double outerRatio = _OuterRadiusRatio;
            double rotAngle = _RotationAngle;

            TELVIBEX.Occt.Pnt[] sharedPoints = new TELVIBEX.Occt.Pnt[N * 2];

            for (int i = 0; i < N; ++i)
            {
                double phaseOffset = GetEffectiveInnerOffset(i);
                double ri = GetEffectiveInnerRatio(i);
                double angleOuter = Math.PI / 2.0 + rotAngle + i * 2.0 * Math.PI / N;
                double angleInner = Math.PI / 2.0 + rotAngle + phaseOffset + i * 2.0 * Math.PI / N;

                double u_out = 0.5 * outerRatio * Math.Cos(angleOuter);
                double v_out = 0.5 * outerRatio * Math.Sin(angleOuter);
                double u_in = 0.5 * ri * Math.Cos(angleInner);
                double v_in = 0.5 * ri * Math.Sin(angleInner);

                TELVIBEX.Occt.Pnt2d pOut = center.Translated(edgeU.Multiplied(u_out)).Translated(edgeV.Multiplied(v_out));
                TELVIBEX.Occt.Pnt2d pIn = center.Translated(edgeU.Multiplied(u_in)).Translated(edgeV.Multiplied(v_in));

                sharedPoints[i * 2] = new TELVIBEX.Occt.Pnt(pOut.X, pOut.Y, 0.0);
                sharedPoints[i * 2 + 1] = new TELVIBEX.Occt.Pnt(pIn.X, pIn.Y, 0.0);
            }

            TELVIBEX.Occt.TopoDS_Wire sharedWire;
            // Any positive corner radius switches on rounding. Only the largest radius is used,
            // and it is applied to all 2N vertices, inner ones included, so the four separate
            // corner values do not produce different fillets here.
            if (CornerRadius0 > 0 || CornerRadius1 > 0 || CornerRadius2 > 0 || CornerRadius3 > 0)
            {
                double maxRadius = Math.Max(Math.Max(CornerRadius0, CornerRadius1), Math.Max(CornerRadius2, CornerRadius3));
                double[] radii = new double[sharedPoints.Length];
                for (int i = 0; i < sharedPoints.Length; ++i) radii[i] = maxRadius;
                sharedWire = CreateRoundedWire(sharedPoints, radii);
            }
            else
            {
                // The sharp outline is a closed polyline through the interleaved outer and inner
                // points.
                TELVIBEX.Occt.BRepBuilderAPI_MakePolygon mc = new TELVIBEX.Occt.BRepBuilderAPI_MakePolygon();
                foreach (var p in sharedPoints) mc.Add(p);
                mc.Close();
                sharedWire = mc.Wire();
            }

            return sharedWire;
        }

        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            try
            {
                // Raises an invalid side count in place, without undo or notification, before the
                // outline is built.
                if (_Sides < 3) _Sides = 3;
                var sharedWire = CreatePlanarOutline();
                (BRep, _, _) = HatchBuilder.CreateHatchedShapeStructured(sharedWire, Engraving, true);

                // --- 3D 浮雕构建逻辑 ---
                if (Engraving.Enable3D)
                {
                    // Slope and cylinder models are handled elsewhere. Any other 3D model acts as
                    // a backing body that the engraving is projected onto.
                    var backingModel = Engraving.Model3D;
                    // 判断是否需要作为 3D 背衬 (非 Slope/Cylinder 预设)
                    if (backingModel != null && !(backingModel is SlopeModel) && !(backingModel is CylinderModel))
                    {
                        TELVIBEX.Occt.Bnd_Box b = new TELVIBEX.Occt.Bnd_Box();
                        TELVIBEX.Occt.BRepBndLib.Add(BRep, b);
                        // An empty bounding box leaves the flat hatched shape as the result.
                        if (!b.IsVoid())
                        {
                            double xmin = 0.0, ymin = 0.0, zmin = 0.0, xmax = 0.0, ymax = 0.0, zmax = 0.0;
                            b.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                            TELVIBEX.Occt.Pnt center2d = new TELVIBEX.Occt.Pnt((xmin + xmax) / 2.0, (ymin + ymax) / 2.0, 0);

                            TELVIBEX.Occt.Trsf T = Body?.GetTransformation() ?? TELVIBEX.Occt.Trsf.Identity;
                            // The backing body is sized to the hatched shape's bounds plus 4 in
                            // each direction, a margin of 2 on every side, and is centred on the
                            // box centre at z = 0 under the body's transform.
                            TELVIBEX.Occt.TopoDS_Shape bodyModel = Engraving.Model3D.MakeShape(xmax - xmin + 4.0, ymax - ymin + 4.0, center2d, T);

                            if (bodyModel != null)
                            {
                                var projected = ProjectionHelper.ProjectForEngraving(bodyModel, BRep, Engraving, Body?.GetTransformation() ?? TELVIBEX.Occt.Trsf.Identity);
                                var builder = new TELVIBEX.Occt.BRep_Builder();
                                var comp = new TELVIBEX.Occt.TopoDS_Compound();
                                builder.MakeCompound(comp);
                                // If projection returns null, the unprojected hatched shape goes
                                // into the compound instead. The backing body is added only when
                                // its model asks to be rendered.
                                builder.Add(comp, projected ?? BRep);
                                if (Engraving.Model3D.ShouldRender) builder.Add(comp, bodyModel);
                                BRep = comp;
                            }
                        }
                    }
                }

                return base.MakeInternal(flags);
            }
            catch (Exception)
            {
                // Any exception clears BRep and reports failure instead of propagating.
                BRep = null;
                return false;
            }
        }

        /// <summary>
        /// For each edge from point i to point i+1, adds a straight segment shortened by the
        /// tangent lengths at both ends, then a cubic Bezier fillet around the end vertex. The
        /// fillet of vertex 0 is added on the last edge. Each segment's start point is computed
        /// with the same formula as the previous fillet's end point, so the edges join and the wire
        /// closes.
        /// </summary>
        private TELVIBEX.Occt.TopoDS_Wire CreateRoundedWire(TELVIBEX.Occt.Pnt[] points, double[] radiusPercents)
        {
            TELVIBEX.Occt.BRepBuilderAPI_MakeWire makeWire = new TELVIBEX.Occt.BRepBuilderAPI_MakeWire();
            // This base equals half the smaller frame dimension, the same quantity
            // _ManagedContourBaseRadius computes for the display contour.
            double baseMaxR = Math.Min(Math.Abs(DimensionX), Math.Abs(DimensionY)) / 2.0;
            int N = points.Length;
            TELVIBEX.Occt.Pnt2d[] pts = new TELVIBEX.Occt.Pnt2d[N];
            for (int i = 0; i < N; ++i) pts[i] = new TELVIBEX.Occt.Pnt2d(points[i].X, points[i].Y);

            double[] tangents = _CreateRoundedTangents(pts, radiusPercents, baseMaxR, out double[] halfAngles);

            for (int i = 0; i < N; ++i)
            {
                int nextI = (i + 1) % N;
                TELVIBEX.Occt.Pnt p0 = points[i];
                TELVIBEX.Occt.Pnt p1 = points[nextI];

                TELVIBEX.Occt.Pnt tanStart = p0;
                if (tangents[i] > 1e-6)
                {
                    TELVIBEX.Occt.Vec vec = new TELVIBEX.Occt.Vec(p0, p1);
                    if (vec.Magnitude() > 1e-6)
                        tanStart = p0.Translated(vec.Normalized().Multiplied(tangents[i]));
                }

                TELVIBEX.Occt.Pnt tanEnd = p1;
                if (tangents[nextI] > 1e-6)
                {
                    TELVIBEX.Occt.Vec vec = new TELVIBEX.Occt.Vec(p1, p0);
                    if (vec.Magnitude() > 1e-6)
                        tanEnd = p1.Translated(vec.Normalized().Multiplied(tangents[nextI]));
                }

                if (tanStart.Distance(tanEnd) > 1e-6)
                {
                    makeWire.Add(new TELVIBEX.Occt.BRepBuilderAPI_MakeEdge(tanStart, tanEnd).Edge());
                }

                if (tangents[nextI] > 1e-6)
                {
                    int nNextI = (nextI + 1) % N;
                    TELVIBEX.Occt.Pnt n1 = points[nNextI];
                    TELVIBEX.Occt.Pnt tanNext = p1;
                    TELVIBEX.Occt.Vec vecNext = new TELVIBEX.Occt.Vec(p1, n1);
                    if (vecNext.Magnitude() > 1e-6)
                        tanNext = p1.Translated(vecNext.Normalized().Multiplied(tangents[nextI]));

                    TELVIBEX.Occt.Vec v_in = new TELVIBEX.Occt.Vec(p1, p0);
                    TELVIBEX.Occt.Vec v_out = new TELVIBEX.Occt.Vec(p1, n1);
                    // Skips the fillet when the two edges at the vertex point exactly opposite
                    // ways from it. That can only leave a straight pass-through, which needs no
                    // arc.
                    if (v_in.Normalized().Added(v_out.Normalized()).Magnitude() > 1e-6)
                    {
                        double alpha2 = halfAngles[nextI];
                        // Multiplying the tangent length by tan of half the corner angle recovers
                        // the fillet radius. Because the tangent was clamped, this is the shrunken
                        // radius.
                        double offset = tangents[nextI] * Math.Tan(alpha2);

                        TELVIBEX.Occt.Vec dirIn = new TELVIBEX.Occt.Vec(p0, p1).Normalized();
                        TELVIBEX.Occt.Vec dirOut = new TELVIBEX.Occt.Vec(p1, n1).Normalized();
                        double beta = dirIn.Angle(dirOut);
                        // beta is the turning angle swept by the fillet, and (4/3) tan(beta/4) is
                        // the usual handle ratio for approximating a circular arc with a cubic.
                        // Example: a 90-degree turn with radius 1 gives handles about 0.552 long.
                        double bulgeLen = (4.0 / 3.0) * Math.Tan(beta / 4.0) * offset;

                        TELVIBEX.Occt.Pnt bulgeP1 = tanEnd.Translated(dirIn.Multiplied(bulgeLen));
                        TELVIBEX.Occt.Pnt bulgeP3 = tanNext.Translated(dirOut.Multiplied(-bulgeLen));

                        TELVIBEX.Occt.TColgp_Array1OfPnt poles = new TELVIBEX.Occt.TColgp_Array1OfPnt(1, 4);
                        poles.SetValue(1, tanEnd);
                        poles.SetValue(2, bulgeP1);
                        poles.SetValue(3, bulgeP3);
                        poles.SetValue(4, tanNext);

                        TELVIBEX.Occt.Geom_BezierCurve bezier = new TELVIBEX.Occt.Geom_BezierCurve(poles);
                        TELVIBEX.Occt.TopoDS_Vertex v1_occ = new TELVIBEX.Occt.BRepBuilderAPI_MakeVertex(tanEnd).Vertex();
                        TELVIBEX.Occt.TopoDS_Vertex v2_occ = new TELVIBEX.Occt.BRepBuilderAPI_MakeVertex(tanNext).Vertex();
                        makeWire.Add(new TELVIBEX.Occt.BRepBuilderAPI_MakeEdge(bezier, v1_occ, v2_occ).Edge());
                    }
                }
            }
            return makeWire.Wire();
        }

        /// <summary>
        /// For each vertex, the interior angle comes from atan2(|cross|, dot) and lies between 0
        /// and pi. The tangent length r / tan(angle / 2) places a circle of radius r so that it
        /// touches both edges. Vertices that are too close to a neighbour, or whose edges nearly
        /// fold back or nearly line up, keep a tangent of 0 and stay sharp.
        /// </summary>
        private static double[] _CreateRoundedTangents(TELVIBEX.Occt.Pnt2d[] points, double[] radiusPercents, double baseMaxR, out double[] halfAngles)
        {
            int N = points.Length;
            double[] tangents = new double[N];
            halfAngles = new double[N];

            for (int i = 0; i < N; ++i)
            {
                double maxR = radiusPercents[i] * 0.01 * baseMaxR;
                if (maxR <= 1e-6) continue;
                TELVIBEX.Occt.Pnt2d v = points[i];
                TELVIBEX.Occt.Pnt2d prev = points[(i + N - 1) % N];
                TELVIBEX.Occt.Pnt2d next = points[(i + 1) % N];

                double dx1 = prev.X - v.X;
                double dy1 = prev.Y - v.Y;
                double dx2 = next.X - v.X;
                double dy2 = next.Y - v.Y;

                if (dx1 * dx1 + dy1 * dy1 < 1e-24 || dx2 * dx2 + dy2 * dy2 < 1e-24) continue;

                double angle = Math.Atan2(Math.Abs(dx1 * dy2 - dy1 * dx2), dx1 * dx2 + dy1 * dy2);
                halfAngles[i] = angle * 0.5;
                if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001) continue;
                tangents[i] = maxR / Math.Tan(halfAngles[i]);
            }

            // 防止相邻圆角相互重叠，按边归一化并缩小切线长度
            double[] scaleFactors = new double[N];
            Array.Fill(scaleFactors, 1.0);

            for (int i = 0; i < N; ++i)
            {
                int next = (i + 1) % N;
                double sum = tangents[i] + tangents[next];
                if (sum <= 0.0) continue;
                double edgeLen = points[i].Distance(points[next]);
                // Two tangents may use at most 99 percent of their shared edge, and each vertex
                // takes the smaller factor of its two edges. Example: an edge of length 2 with
                // tangents 1.5 and 1.0 gives 0.99 * 2 / 2.5 = 0.792, so they shrink to 1.188 and
                // 0.792.
                double sFactor = Math.Min(1.0, 0.99 * edgeLen / sum);
                scaleFactors[i] = Math.Min(scaleFactors[i], sFactor);
                scaleFactors[next] = Math.Min(scaleFactors[next], sFactor);
            }

            for (int i = 0; i < N; ++i) tangents[i] *= scaleFactors[i];

            return tangents;
        }


        // 返回多边形（含可变圆角）的有界采样轮廓
        public IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetDisplayPolylines()
        {
            // A chord tolerance of 0.01 and at most 4096 samples per arc, enough for display.
            return BuildManagedPolylines(0.01, 4096);
        }

        /// <summary>
        /// Uses the caller's tolerance and a sample cap of 2,000,000, and leaves out the
        /// axis-extrema points the display path includes.
        /// </summary>
        public IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            return BuildManagedPolylines(
                localTolerance,
                2000000,
                includeAxisExtrema: false);
        }

        private IReadOnlyList<Pnt2d[]> BuildManagedPolylines(
            double chordTolerance,
            int maxArcSamples,
            bool includeAxisExtrema = true)
        {
            // Reads the live parameters without copying the arrays, and discards the bounds.
            return BuildManagedPolylines(
                new ManagedContourParameters(this, false),
                _Point0,
                _Point1,
                _Point3,
                chordTolerance,
                maxArcSamples,
                requireFiniteResult: false,
                out _,
                includeAxisExtrema);
        }

        /// <summary>
        /// Uses the same tolerance and cap as the display polylines, but requires a finite result
        /// and keeps only the bounds.
        /// </summary>
        public DisplayBounds2D GetDisplayBounds()
        {
            BuildManagedPolylines(
                new ManagedContourParameters(this, false),
                _Point0,
                _Point1,
                _Point3,
                1e-2,
                4096,
                requireFiniteResult: true,
                out DisplayBounds2D bounds);
            return bounds;
        }

        /// <summary>
        /// A chord spanning angle phi on a circle of radius r strays r(1 - cos(phi/2)) from the
        /// arc, so the largest angle within tolerance is 2 acos(1 - tol/r). The quarter arc needs
        /// ceil((pi/2) / phi) chords. Example: r = 10 and tol = 0.01 give phi of about 0.0894 and
        /// 18 samples. An invalid tolerance becomes 0.01, the result is never below 12, and 0 is
        /// returned when more than maxArcSamples would be needed.
        /// </summary>
        private static int GetManagedArcSamples(double radius, double chordTolerance, int maxArcSamples)
        {
            double tolerance = double.IsFinite(chordTolerance) && chordTolerance > 0.0
                ? Math.Max(chordTolerance, 1e-12)
                : 0.01;
            if (radius <= tolerance)
                return _ArcSamples;

            double chordAngle = 2.0 * Math.Acos(Math.Clamp(1.0 - tolerance / radius, -1.0, 1.0));
            double samples = double.IsFinite(chordAngle) && chordAngle > 1e-15
                ? Math.Ceiling((Math.PI * 0.5) / chordAngle)
                : _ArcSamples;
            if (!double.IsFinite(samples) || samples > maxArcSamples)
                return 0;
            return Math.Clamp((int)samples, _ArcSamples, maxArcSamples);
        }

        /// <summary>
        /// The count comes from the largest second difference of the control points. With M that
        /// difference, n = ceil(sqrt(3M / (4 tol))) chords keep the polyline within tolerance of
        /// the cubic. Example: M = 1 and tol = 0.01 give 9. The result is at least 1, and 0 means
        /// the cap would be exceeded.
        /// </summary>
        private static int GetManagedCubicSamples(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, double chordTolerance, int maxSamples)
        {
            double tolerance = double.IsFinite(chordTolerance) && chordTolerance > 0.0
                ? Math.Max(chordTolerance, 1e-12)
                : 0.01;
            double ax = p2.X - 2.0 * p1.X + p0.X;
            double ay = p2.Y - 2.0 * p1.Y + p0.Y;
            double bx = p3.X - 2.0 * p2.X + p1.X;
            double by = p3.Y - 2.0 * p2.Y + p1.Y;
            double curvature = Math.Max(Math.Sqrt(ax * ax + ay * ay), Math.Sqrt(bx * bx + by * by));
            double samples = Math.Ceiling(Math.Sqrt((6.0 * curvature) / (8.0 * tolerance)));
            if (!double.IsFinite(samples) || samples > maxSamples)
                return 0;
            return Math.Clamp((int)samples, 1, maxSamples);
        }

        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

        public IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetDisplayHatches()
        {
            return DirectHatchHelper.Hatches(this, Engraving);
        }

        /// <summary>
        /// An immutable copy of every field that shapes the contour, so that evaluations do not
        /// read the live polygon. With copyArrays true the per-vertex arrays are cloned, as a
        /// snapshot needs; with false they are shared with the polygon.
        /// </summary>
        private sealed class ManagedContourParameters
        {
            internal readonly int Sides;
            internal readonly double OuterRadiusRatio;
            internal readonly double RotationAngle;
            internal readonly double InnerRadiusRatio;
            internal readonly double InnerRotationOffset;
            internal readonly double Radius0;
            internal readonly double Radius1;
            internal readonly double Radius2;
            internal readonly double Radius3;
            internal readonly bool Unified;
            private readonly double[] _Ratios;
            private readonly double[] _Offsets;

            internal ManagedContourParameters(Polygon source, bool copyArrays)
            {
                Sides = source._Sides;
                OuterRadiusRatio = source._OuterRadiusRatio;
                RotationAngle = source._RotationAngle;
                InnerRadiusRatio = source._InnerRadiusRatio;
                InnerRotationOffset = source._InnerRotationOffset;
                Radius0 = source._CornerRadius0;
                Radius1 = source._CornerRadius1;
                Radius2 = source._CornerRadius2;
                Radius3 = source._CornerRadius3;
                Unified = source._UnifiedCornerRadius;
                _Ratios = copyArrays ? (double[])source._InnerRadiusRatios?.Clone() : source._InnerRadiusRatios;
                _Offsets = copyArrays ? (double[])source._InnerRotationOffsets?.Clone() : source._InnerRotationOffsets;
            }

            /// <summary>
            /// Repeats the fallback rules of GetEffectiveInnerRatio and DefaultInnerRadiusRatio on
            /// the copied values.
            /// </summary>
            internal double EffectiveInnerRatio(int index)
            {
                return _Ratios != null && index >= 0 && index < _Ratios.Length && _Ratios[index] > 1e-9
                    ? _Ratios[index]
                    : (InnerRadiusRatio < 0.0
                        ? Math.Cos(Math.PI / Math.Max(3, Sides))
                        : InnerRadiusRatio);
            }

            /// <summary>
            /// Repeats the fallback rules of GetEffectiveInnerOffset, with pi/N as the default, on
            /// the copied values.
            /// </summary>
            internal double EffectiveInnerOffset(int index)
            {
                return _Offsets != null && index >= 0 && index < _Offsets.Length && !double.IsNaN(_Offsets[index])
                    ? _Offsets[index]
                    : (double.IsNaN(InnerRotationOffset) ? Math.PI / Math.Max(3, Sides) : InnerRotationOffset);
            }

            /// <summary>
            /// Compares bit patterns, not numeric values, so the same NaN matches itself, 0.0 and
            /// -0.0 differ, and any write that changes a single bit makes a snapshot stale.
            /// </summary>
            internal bool Matches(Polygon source)
            {
                return Sides == source._Sides &&
                       Unified == source._UnifiedCornerRadius &&
                       _SameDouble(OuterRadiusRatio, source._OuterRadiusRatio) &&
                       _SameDouble(RotationAngle, source._RotationAngle) &&
                       _SameDouble(InnerRadiusRatio, source._InnerRadiusRatio) &&
                       _SameDouble(InnerRotationOffset, source._InnerRotationOffset) &&
                       _SameDouble(Radius0, source._CornerRadius0) &&
                       _SameDouble(Radius1, source._CornerRadius1) &&
                       _SameDouble(Radius2, source._CornerRadius2) &&
                       _SameDouble(Radius3, source._CornerRadius3) &&
                       _SameArray(_Ratios, source._InnerRadiusRatios) &&
                       _SameArray(_Offsets, source._InnerRotationOffsets);
            }
        }

        /// <summary>
        /// Half the smaller of the u edge length and the height across it. A degenerate u edge
        /// gives 0.0005, half the 0.001 size floor.
        /// </summary>
        private static double _ManagedContourBaseRadius(Pnt2d point0, Pnt2d point1, Pnt2d point3)
        {
            var uVec = new Vec2d(point0, point1);
            var uSquareMag = uVec.SquareMagnitude();
            if (uSquareMag < 1e-14) return 0.0005;
            var invLenU = 1.0 / Math.Sqrt(uSquareMag);
            var uDir = new Vec2d(uVec.X * invLenU, uVec.Y * invLenU);
            var vDir = new Vec2d(-uDir.Y, uDir.X);
            var vVec = new Vec2d(point0, point3);
            var extentY = Math.Abs(vVec.X * vDir.X + vVec.Y * vDir.Y);
            if (extentY < 1e-3) extentY = 1e-3;
            return Math.Min(Math.Abs(Math.Sqrt(uSquareMag)), Math.Abs(extentY)) * 0.5;
        }

        /// <summary>
        /// Collects the parameters strictly between 0 and 1 where the cubic's x or y derivative
        /// vanishes. That is at most two per axis, so roots must hold four. They are then
        /// insertion-sorted in ascending order so the curve can be split in order.
        /// </summary>
        private static int _CubicExtremaParameters(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, Span<double> roots)
        {
            int count = 0;
            _AddAxisExtrema(p0.X, p1.X, p2.X, p3.X, roots, ref count);
            _AddAxisExtrema(p0.Y, p1.Y, p2.Y, p3.Y, roots, ref count);
            for (int i = 1; i < count; ++i)
            {
                var value = roots[i];
                int j = i;
                for (; j > 0 && roots[j - 1] > value; --j) roots[j] = roots[j - 1];
                roots[j] = value;
            }
            return count;
        }

        /// <summary>
        /// The derivative of a cubic Bezier is proportional to (a - 2b + c)t² + 2(b - a)t + a,
        /// where a, b and c are the control-point differences. Dividing them by their largest
        /// magnitude keeps the coefficients near 1. If those differences overflow, the inputs are
        /// scaled down first. Example: controls 0, 1, 1, 0 give a linear case with its root at t =
        /// 0.5.
        /// </summary>
        private static void _AddAxisExtrema(double p0, double p1, double p2, double p3, Span<double> roots, ref int count)
        {
            double a = p1 - p0;
            double b = p2 - p1;
            double c = p3 - p2;
            double scale = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
            if (!double.IsFinite(scale))
            {
                scale = Math.Max(Math.Abs(p0), Math.Max(Math.Abs(p1), Math.Max(Math.Abs(p2), Math.Abs(p3))));
                if (!double.IsFinite(scale) || scale == 0.0)
                    return;
                a = p1 / scale - p0 / scale;
                b = p2 / scale - p1 / scale;
                c = p3 / scale - p2 / scale;
                scale = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
            }
            if (!double.IsFinite(scale) || scale == 0.0)
                return;
            a /= scale; b /= scale; c /= scale;
            double A = a - 2.0 * b + c;
            double B = 2.0 * (b - a);
            double C = a;
            double magnitude = Math.Max(Math.Abs(A), Math.Max(Math.Abs(B), Math.Abs(C)));
            // A leading coefficient that is negligible next to the others is treated as zero, and
            // the single root of the linear equation is used.
            if (Math.Abs(A) <= 3.552713678800501e-15 * magnitude)
            {
                if (Math.Abs(B) > 3.552713678800501e-15 * magnitude)
                    _AddExtremum(-C / B, roots, ref count);
                return;
            }
            double disc = B * B - 4.0 * A * C;
            double discTolerance = 3.552713678800501e-15 * (B * B + Math.Abs(4.0 * A * C));
            if (disc < -discTolerance) return;
            disc = Math.Max(0.0, disc);
            // This form of the quadratic formula adds two terms of the same sign, which avoids
            // cancellation. The two roots are then q/A and C/q.
            double q = -0.5 * (B + Math.CopySign(Math.Sqrt(disc), B));
            if (q == 0.0) _AddExtremum(-B / (2.0 * A), roots, ref count);
            else
            {
                _AddExtremum(q / A, roots, ref count);
                _AddExtremum(C / q, roots, ref count);
            }
        }

        /// <summary>
        /// Keeps only finite values strictly inside (0,1), since the curve's ends are sampled
        /// anyway. Exact duplicates, such as a root shared by x and y, are stored once.
        /// </summary>
        private static void _AddExtremum(double value, Span<double> roots, ref int count)
        {
            if (!double.IsFinite(value) || value <= 0.0 || value >= 1.0) return;
            for (int i = 0; i < count; ++i) if (roots[i] == value) return;
            roots[count++] = value;
        }

        /// <summary>
        /// Evaluates the cubic Bezier at t with Bernstein weights. t = 0 and t = 1 return the end
        /// control points.
        /// </summary>
        private static Pnt2d _EvaluateManagedCubic(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, double t)
        {
            double invT = 1.0 - t;
            double b0 = invT * invT * invT;
            double b1 = 3.0 * invT * invT * t;
            double b2 = 3.0 * invT * t * t;
            double b3 = t * t * t;
            return new Pnt2d(
                b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
                b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
        }

        /// <summary>
        /// Running state for one contour pass: bounds, point count, first and last point, and an
        /// optional point list. When polyline is null, only the bounds and counts are kept.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ContourAccumulator
        {
            public double minX;
            public double minY;
            public double maxX;
            public double maxY;
            public int pointCount;
            public bool vertexBudgetExceeded;
            public Pnt2d firstPoint;
            public Pnt2d lastPoint;
            public List<Pnt2d> polyline;
        }

        private static void _IncludeBounds(Pnt2d point, ref ContourAccumulator accumulator)
        {
            accumulator.minX = Math.Min(accumulator.minX, point.X); accumulator.minY = Math.Min(accumulator.minY, point.Y);
            accumulator.maxX = Math.Max(accumulator.maxX, point.X); accumulator.maxY = Math.Max(accumulator.maxY, point.Y);
        }

        /// <summary>
        /// Stops at 2,000,000 points, the same limit TryPrepareVisibleDimensions checks. Points
        /// beyond it set the flag and are dropped, including from the bounds.
        /// </summary>
        private static void _AppendContourPoint(Pnt2d point, ref ContourAccumulator accumulator)
        {
            if (accumulator.pointCount >= 2000000)
            {
                accumulator.vertexBudgetExceeded = true;
                return;
            }
            _IncludeBounds(point, ref accumulator);
            if (accumulator.pointCount == 0) accumulator.firstPoint = point;
            accumulator.lastPoint = point;
            accumulator.pointCount++;
            accumulator.polyline?.Add(point);
        }

        /// <summary>
        /// Captures everything a visible-size edit depends on: the four frame points, cloned
        /// contour parameters, the body, owner and model references, the body's pose and whether it
        /// is inserted. Matches lets an apply step refuse an edit computed against state that has
        /// since changed.
        /// </summary>
        private sealed class VisibleSizeSnapshot
        {
            private readonly Polygon _Source;
            internal readonly Pnt2d Point0;
            internal readonly Pnt2d Point1;
            internal readonly Pnt2d Point2;
            internal readonly Pnt2d Point3;
            internal readonly ManagedContourParameters Parameters;
            private readonly Topology.Body _Body;
            private readonly IDocument _Owner;
            private readonly Model _BodyModel;
            private readonly Pnt _Position;
            private readonly Quaternion _Rotation;
            private readonly bool _Inserted;

            internal VisibleSizeSnapshot(Polygon source)
            {
                _Source = source; Point0 = source._Point0; Point1 = source._Point1;
                Point2 = source._Point2; Point3 = source._Point3;
                Parameters = new ManagedContourParameters(source, true);
                _Body = source.Body; _Owner = source.OwnerDocument; _BodyModel = _Body?.Model;
                _Position = _Body?.Position ?? Pnt.Origin;
                _Rotation = _Body?.Rotation ?? Quaternion.Identity;
                _Inserted = _IsInserted(source);
            }

            internal bool Matches(Polygon source)
            {
                return ReferenceEquals(_Source, source) &&
                    Parameters.Matches(source) &&
                    _SamePoint(Point0, source._Point0) &&
                    _SamePoint(Point1, source._Point1) &&
                    _SamePoint(Point2, source._Point2) &&
                    _SamePoint(Point3, source._Point3) &&
                    ReferenceEquals(_Body, source.Body) &&
                    ReferenceEquals(_Owner, source.OwnerDocument) &&
                    ReferenceEquals(_BodyModel, source.Body?.Model) &&
                    _Inserted == _IsInserted(source) &&
                    (_Body is null ||
                        _Position.Equals(_Body.Position) &&
                        _Rotation.Equals(_Body.Rotation));
            }

            /// <summary>
            /// Inserted means the owner is the body's model, the model contains the body, and
            /// looking up both GUIDs returns these exact instances.
            /// </summary>
            private static bool _IsInserted(Polygon source)
            {
                var body = source.Body;
                var model = body?.Model;
                return model is not null &&
                    ReferenceEquals(source.OwnerDocument, model) &&
                    model.Contains(body) &&
                    ReferenceEquals(model.FindInstance(body.Guid), body) &&
                    ReferenceEquals(model.FindInstance(source.Guid), source);
            }
        }

        /// <summary>
        /// One solver sample: log scale factors for world X and world Y, the scaled frame points,
        /// and the bounds of the resulting contour.
        /// </summary>
        private readonly record struct VisibleSizeCandidate(
            double LogX, double LogY, Pnt2d Point1, Pnt2d Point2, Pnt2d Point3,
            DisplayBounds2D Bounds);

        internal bool TryPrepareVisibleDimensions(
            double width,
            double height,
            out PolygonVisibleSizeEdit edit,
            out PolygonVisibleSizeFailure failure)
        {
            edit = null;
            // Each check sets failure before it can return, so a false result always carries the
            // reason of the check that failed.
            failure = PolygonVisibleSizeFailure.InvalidTarget;
            if (!double.IsFinite(width) || !double.IsFinite(height) ||
                width <= 0.0 || height <= 0.0)
                return false;
            failure = PolygonVisibleSizeFailure.ContourUnavailable;
            // Rejects side counts whose 2N vertices plus a closing point would exceed the contour
            // point limit.
            if (Math.Max(_Sides, 3) * 2L + 1L > 2000000L)
                return false;

            var snapshot = new VisibleSizeSnapshot(this);
            failure = PolygonVisibleSizeFailure.InvalidGeometry;
            if (!_FinitePoint(snapshot.Point0) || !_FinitePoint(snapshot.Point1) ||
                !_FinitePoint(snapshot.Point2) || !_FinitePoint(snapshot.Point3))
                return false;

            int evaluations = 0;
            failure = PolygonVisibleSizeFailure.ContourUnavailable;
            // The first evaluation, at zero log scale, measures the current visible bounds. The
            // contour must also be drawable before any solving starts.
            if (!_TryEvaluateVisibleSize(snapshot, 0.0, 0.0, ref evaluations,
                    out VisibleSizeCandidate initial))
                return false;
            if (!_HasRenderableVisibleContour(snapshot, snapshot.Point1, snapshot.Point3))
                return false;
            // An exact match produces a no-op edit that still carries the snapshot, so applying it
            // checks that nothing changed in between.
            if (initial.Bounds.Width == width && initial.Bounds.Height == height)
            {
                edit = new PolygonVisibleSizeEdit(
                    snapshot, initial.Bounds, initial.Bounds,
                    snapshot.Point1, snapshot.Point2, snapshot.Point3,
                    true, evaluations);
                failure = PolygonVisibleSizeFailure.None;
                return true;
            }

            var best = initial;
            double bestError = _VisibleSizeResidual(best.Bounds, width, height,
                out _, out _);
            // The first guess scales each axis by target / current. Example: a width of 8.66 and a
            // target of 17.32 give a log scale of ln 2, about 0.693. For an outline that scales
            // linearly this lands at once; rounding makes the response nonlinear.
            if (_TryEvaluateVisibleSize(snapshot, Math.Log(width) - Math.Log(initial.Bounds.Width),
                    Math.Log(height) - Math.Log(initial.Bounds.Height),
                    ref evaluations, out VisibleSizeCandidate first))
            {
                double firstError = _VisibleSizeResidual(first.Bounds, width, height,
                    out _, out _);
                if (firstError < bestError) { best = first; bestError = firstError; }
            }

            for (int iteration = 0; iteration < _VisibleSizeIterations; ++iteration)
            {
                if (_VisibleBoundsMatch(best.Bounds, width, height) ||
                    evaluations >= _VisibleSizeEvaluations)
                    break;
                _VisibleSizeResidual(best.Bounds, width, height, out double rx, out double ry);
                // The fallback step is the negative residual, which is exact Newton when the log
                // bounds follow the log scales one to one.
                double stepX = -rx;
                double stepY = -ry;
                bool second = false;
                if (_TryEvaluateVisibleSize(snapshot, best.LogX + 1e-4, best.LogY,
                        ref evaluations, out VisibleSizeCandidate xPlus) &&
                    _TryEvaluateVisibleSize(snapshot, best.LogX - 1e-4, best.LogY,
                        ref evaluations, out VisibleSizeCandidate xMinus) &&
                    _TryEvaluateVisibleSize(snapshot, best.LogX, best.LogY + 1e-4,
                        ref evaluations, out VisibleSizeCandidate yPlus) &&
                    _TryEvaluateVisibleSize(snapshot, best.LogX, best.LogY - 1e-4,
                        ref evaluations, out VisibleSizeCandidate yMinus))
                {
                    // Central differences with a log step of 1e-4 estimate the Jacobian of log
                    // bounds against log scales. a and b are the width's sensitivity to X and Y, c
                    // and d the height's. Each iteration spends four evaluations here.
                    double a = (Math.Log(xPlus.Bounds.Width) -
                        Math.Log(xMinus.Bounds.Width)) / 2e-4;
                    double b = (Math.Log(yPlus.Bounds.Width) -
                        Math.Log(yMinus.Bounds.Width)) / 2e-4;
                    double c = (Math.Log(xPlus.Bounds.Height) -
                        Math.Log(xMinus.Bounds.Height)) / 2e-4;
                    double d = (Math.Log(yPlus.Bounds.Height) -
                        Math.Log(yMinus.Bounds.Height)) / 2e-4;
                    double determinant = a * d - b * c;
                    double scale = Math.Max(Math.Abs(a) + Math.Abs(b),
                        Math.Abs(c) + Math.Abs(d));
                    // Solves J * step = -r with the 2x2 inverse, but only when the determinant is
                    // clearly nonzero relative to the Jacobian's magnitude. Otherwise the fallback
                    // step stays.
                    if (double.IsFinite(determinant) && scale > 0.0 &&
                        Math.Abs(determinant) > 1e-12 * scale * scale)
                    {
                        stepX = (-d * rx + b * ry) / determinant;
                        stepY = (c * rx - a * ry) / determinant;
                        second = double.IsFinite(stepX) && double.IsFinite(stepY);
                        if (!second) { stepX = -rx; stepY = -ry; }
                    }
                }

                // Tries the Newton step first, then the plain step if Newton was used. The search
                // stops as soon as neither one lowers the residual.
                if (_TryImproveVisibleSize(snapshot, best, width, height,
                        bestError, stepX, stepY, ref evaluations,
                        out VisibleSizeCandidate candidate, out double error) ||
                    (second && _TryImproveVisibleSize(snapshot, best, width, height,
                        bestError, -rx, -ry, ref evaluations,
                        out candidate, out error)))
                {
                    best = candidate; bestError = error; continue;
                }
                break;
            }

            // A result must fall within tolerance, produce a drawable contour, and come from a
            // snapshot that still matches the polygon. Otherwise no edit is returned.
            failure = PolygonVisibleSizeFailure.NotConverged;
            if (!_VisibleBoundsMatch(best.Bounds, width, height))
                return false;
            failure = PolygonVisibleSizeFailure.ContourUnavailable;
            if (!_HasRenderableVisibleContour(snapshot, best.Point1, best.Point3))
                return false;
            failure = PolygonVisibleSizeFailure.StaleSnapshot;
            if (!snapshot.Matches(this))
                return false;
            edit = new PolygonVisibleSizeEdit(
                snapshot, initial.Bounds, best.Bounds,
                best.Point1, best.Point2, best.Point3, false, evaluations);
            failure = PolygonVisibleSizeFailure.None;
            return true;
        }

        /// <summary>
        /// Applies only while the snapshot still matches, so a stale edit fails without touching
        /// anything. Point0 never moves. Undo for the three other corners is recorded before any of
        /// them is assigned.
        /// </summary>
        internal bool TryApplyVisibleDimensions(
            PolygonVisibleSizeEdit edit,
            out PolygonVisibleSizeFailure failure)
        {
            failure = PolygonVisibleSizeFailure.StaleSnapshot;
            if (!(edit?.Snapshot is VisibleSizeSnapshot snapshot) ||
                !snapshot.Matches(this))
                return false;
            if (!edit.IsNoOp)
            {
                _SaveGeometryPropertyUndo(nameof(Point1));
                _SaveGeometryPropertyUndo(nameof(Point2));
                _SaveGeometryPropertyUndo(nameof(Point3));
                _Point1 = edit.Point1;
                _Point2 = edit.Point2;
                _Point3 = edit.Point3;
                Invalidate();
                _RaiseGeometryPropertyChanged(nameof(Point1));
                _RaiseGeometryPropertyChanged(nameof(Point2));
                _RaiseGeometryPropertyChanged(nameof(Point3));
                _RaiseGeometryPropertyChanged(nameof(DimensionX));
                _RaiseGeometryPropertyChanged(nameof(DimensionY));
            }
            failure = PolygonVisibleSizeFailure.None;
            return true;
        }

        /// <summary>
        /// Prepares and applies in one call. When preparing fails, its failure reason is what the
        /// caller receives.
        /// </summary>
        internal bool TrySetVisibleDimensions(
            double width,
            double height,
            out PolygonVisibleSizeFailure failure)
        {
            return TryPrepareVisibleDimensions(width, height, out PolygonVisibleSizeEdit edit, out failure) &&
                TryApplyVisibleDimensions(edit, out failure);
        }

        private static bool _TryImproveVisibleSize(
            VisibleSizeSnapshot snapshot,
            VisibleSizeCandidate current,
            double width,
            double height,
            double error,
            double stepX,
            double stepY,
            ref int evaluations,
            out VisibleSizeCandidate next,
            out double nextError)
        {
            next = default;
            nextError = error;
            // Limits the larger step component to 2 in log space, a factor of about 7.39. Example:
            // a step of (3, -1) becomes (2, -0.667).
            double length = Math.Max(Math.Abs(stepX), Math.Abs(stepY));
            if (!double.IsFinite(length) || length <= 0.0)
                return false;
            if (length > 2.0)
            {
                stepX *= 2.0 / length;
                stepY *= 2.0 / length;
            }
            // Backtracks by halving, at most 8 tries, down to 1/128 of the step. The first
            // candidate with a strictly lower residual, or an in-tolerance match, is taken.
            for (int attempt = 0; attempt < 8; ++attempt)
            {
                double damping = Math.Pow(0.5, attempt);
                if (_TryEvaluateVisibleSize(
                        snapshot,
                        current.LogX + stepX * damping,
                        current.LogY + stepY * damping,
                        ref evaluations,
                        out VisibleSizeCandidate candidate))
                {
                    double candidateError = _VisibleSizeResidual(
                        candidate.Bounds,
                        width,
                        height,
                        out _,
                        out _);
                    if (candidateError < error ||
                        _VisibleBoundsMatch(candidate.Bounds, width, height))
                    {
                        next = candidate;
                        nextError = candidateError;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool _TryEvaluateVisibleSize(
            VisibleSizeSnapshot snapshot,
            double logX,
            double logY,
            ref int evaluations,
            out VisibleSizeCandidate candidate)
        {
            candidate = default;
            // Every call counts against the evaluation budget, including calls that fail later, so
            // the solver's total work stays bounded.
            if (evaluations >= _VisibleSizeEvaluations)
                return false;
            evaluations++;

            double sx = Math.Exp(logX);
            double sy = Math.Exp(logY);
            if (!double.IsFinite(sx) || !double.IsFinite(sy) ||
                sx <= 0.0 || sy <= 0.0)
                return false;

            var origin = snapshot.Point0;
            // Scales about Point0 along world X and Y independently. A rotated frame can therefore
            // become sheared.
            Pnt2d Scale(Pnt2d point)
            {
                return new Pnt2d(
                    origin.X + (point.X - origin.X) * sx,
                    origin.Y + (point.Y - origin.Y) * sy);
            }

            // At zero log scale the stored points are used as they are, because multiplying by
            // exp(0) and adding back could still change the last bits and spoil the exact no-op
            // comparison.
            Pnt2d point1 = logX == 0.0 && logY == 0.0
                ? snapshot.Point1
                : Scale(snapshot.Point1);
            Pnt2d point2 = logX == 0.0 && logY == 0.0
                ? snapshot.Point2
                : Scale(snapshot.Point2);
            Pnt2d point3 = logX == 0.0 && logY == 0.0
                ? snapshot.Point3
                : Scale(snapshot.Point3);
            if (!_FinitePoint(point1) || !_FinitePoint(point2) || !_FinitePoint(point3))
                return false;

            // Point2 is scaled for the edit, but the contour is built only from Point0, Point1 and
            // Point3, and its finite bounds are all that is kept.
            BuildManagedPolylines(
                snapshot.Parameters,
                origin,
                point1,
                point3,
                0.01,
                4096,
                requireFiniteResult: true,
                out DisplayBounds2D bounds);
            if (!bounds.IsValid ||
                !double.IsFinite(bounds.Width) ||
                !double.IsFinite(bounds.Height) ||
                bounds.Width <= 0.0 ||
                bounds.Height <= 0.0)
                return false;

            candidate = new VisibleSizeCandidate(
                logX,
                logY,
                point1,
                point2,
                point3,
                bounds);
            return true;
        }

        /// <summary>
        /// Builds the contour without requiring a finite result, then requires valid positive
        /// bounds, only finite points, and at least one path with two or more points.
        /// </summary>
        private static bool _HasRenderableVisibleContour(
            VisibleSizeSnapshot snapshot,
            Pnt2d point1,
            Pnt2d point3)
        {
            var polylines = BuildManagedPolylines(
                snapshot.Parameters,
                snapshot.Point0,
                point1,
                point3,
                0.01,
                4096,
                requireFiniteResult: false,
                out DisplayBounds2D bounds);
            if (!bounds.IsValid ||
                !double.IsFinite(bounds.Width) ||
                !double.IsFinite(bounds.Height) ||
                bounds.Width <= 0.0 ||
                bounds.Height <= 0.0)
                return false;

            bool hasPath = false;
            foreach (var path in polylines)
            {
                if (path is null)
                    continue;
                if (path.Length >= 2)
                    hasPath = true;
                foreach (var point in path)
                {
                    if (!_FinitePoint(point))
                        return false;
                }
            }
            return hasPath;
        }

        /// <summary>
        /// The error is the larger absolute log ratio between current and target size. Example: a
        /// width of 10 against a target of 8 gives ln 1.25, about 0.223.
        /// </summary>
        private static double _VisibleSizeResidual(
            DisplayBounds2D bounds,
            double width,
            double height,
            out double rx,
            out double ry)
        {
            rx = Math.Log(bounds.Width) - Math.Log(width);
            ry = Math.Log(bounds.Height) - Math.Log(height);
            return Math.Max(Math.Abs(rx), Math.Abs(ry));
        }

        private static bool _VisibleBoundsMatch(
            DisplayBounds2D bounds,
            double width,
            double height)
        {
            // Each axis must be within its own tolerance. The residual alone decides only which
            // candidate is better.
            return Math.Abs(bounds.Width - width) <= _VisibleSizeTolerance(width) &&
                Math.Abs(bounds.Height - height) <= _VisibleSizeTolerance(height);
        }

        /// <summary>
        /// Eight times the spacing of doubles just below the target, but never under 1e-6. Example:
        /// a target of 10 falls back to 1e-6, while 1e10 gives about 1.5e-5.
        /// </summary>
        private static double _VisibleSizeTolerance(double target)
        {
            return Math.Max(1e-6, 8.0 * (target - Math.BitDecrement(target)));
        }

        private static bool _FinitePoint(Pnt2d point)
        {
            return double.IsFinite(point.X) && double.IsFinite(point.Y);
        }

        /// <summary>
        /// Compares bit patterns, so the same NaN matches itself and 0.0 does not match -0.0.
        /// </summary>
        private static bool _SameDouble(double left, double right)
        {
            return BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);
        }

        private static bool _SamePoint(Pnt2d left, Pnt2d right)
        {
            return _SameDouble(left.X, right.X) && _SameDouble(left.Y, right.Y);
        }

        /// <summary>
        /// A null array matches only null. Otherwise arrays must match in length and bit for bit in
        /// every element.
        /// </summary>
        private static bool _SameArray(double[] left, double[] right)
        {
            if (left is null || right is null)
                return ReferenceEquals(left, right);
            if (left.Length != right.Length)
                return false;
            for (int i = 0; i < left.Length; ++i)
            {
                if (!_SameDouble(left[i], right[i]))
                    return false;
            }
            return true;
        }
    }
}

/*
 * Stores the settings for text laid out along a path: the path source, the offset along the path
 * and distance from it, glyph order and axis, baseline, and a post-layout scale and skew. Nearly
 * every persisted setter follows the same steps: compare, record undo, store, call Invalidate,
 * then raise change notifications, including derived properties such as PathTypeText, IsMirrored
 * and IsFlippedY. The Set…Interactive methods do the same work but skip undo. MarkAsDetached and
 * CreateDetachedPath turn the attached path into baked curve data. The non-serialized fields cache
 * display output that GetUngappedDisplayPolylines and MakeInternal fill in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Common.Serialization;
using Boolean2DTool = TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Represents text distributed along a path.
    /// </summary>
    [SerializeType]
    public partial class PathText : Text, IResizableShape
    {
        /// <summary>
        /// Smallest magnitude the scale setters accept. A value of 0.0004 becomes 0.001 and -0.0004
        /// becomes -0.001, so a mirror keeps its sign; exactly 0 becomes +0.001. The same constant
        /// is the floor for reported resize dimensions.
        /// </summary>
        const Double MinScale = 1e-3;
        /// <summary>
        /// Live reference to a path shape inside a body. While it is set, this PathText is
        /// registered as a dependent of that operand.
        /// </summary>
        private BodyShapeOperand _PathOperand;
        /// <summary>
        /// Serialized curve used as the path when PathOperand is null. Its presence alone also
        /// turns on the baked transform anchor.
        /// </summary>
        private PathCurve _Path;
        private Boolean _IsDetached;
        /// <summary>
        /// Set once by MarkAsDetached. It keeps the baked anchor in use after AttachAndHidePath has
        /// been cleared.
        /// </summary>
        private Boolean _PreservePathTransformAnchor;
        private Double _Offset;
        private Boolean _AttachAndHidePath = true;
        private Double _ScaleX = 1.0;
        private Double _ScaleY = 1.0;
        private Double _DistanceFromPath;
        private Boolean _ReverseOrder;
        private PathTextDirection _Direction;
        private Boolean _UseCharacterAngle;
        private Double _CharacterAngle;
        private PathTextBaseline _Baseline;
        private Double _SkewAngle;
        private Double _SkewAngleY;
        /// <summary>
        /// Unscaled glyph geometry, plus the path when the baked anchor applies, built by
        /// MakeInternal. Its bounding box gives the default scale/skew anchor and the result of
        /// GetBaseBoundingBox.
        /// </summary>
        [NonSerialized]
        private TopoDS_Shape _BaseCompound;
        /// <summary>
        /// Post-transformed display polylines. They are reused only while
        /// _PathDisplayCacheSignature equals the current DisplaySignature.
        /// </summary>
        [NonSerialized]
        private IReadOnlyList<Pnt2d[]> _PathDisplayCache;
        [NonSerialized]
        private Int64 _PathDisplayCacheSignature;
        /// <summary>
        /// Count of extra, non-glyph polylines appended after the glyphs (0 or 1, the path
        /// outline). TextDecorationCount exposes it.
        /// </summary>
        [NonSerialized]
        private Int32 _PathDisplayDecorationCount;
        /// <summary>
        /// Lower-left corner of the path and glyph points that scale and skew pivot on when the
        /// baked anchor applies. It is null when that anchor does not apply.
        /// </summary>
        [NonSerialized]
        private Pnt2d? _PathDisplayTransformAnchor;
        private PathTextOpenPosition _OpenPosition = PathTextOpenPosition.Original;
        private PathTextClosedPosition _ClosedPosition = PathTextClosedPosition.Original;
        [SerializeMember]
        public BodyShapeOperand PathOperand
        {
            get => _PathOperand;
            set
            {
                if (_PathOperand != value)
                {
                    // Undo is recorded before the field changes, so an undo restores the previous
                    // operand.
                    SaveUndo(nameof(PathOperand));
                    ((IShapeOperand)_PathOperand)?.RemoveDependent(this);
                    _PathOperand = value;
                    ((IShapeOperand)_PathOperand)?.AddDependent(this);
                    Invalidate();
                    RaisePropertyChanged(nameof(PathOperand));
                    // PathTypeText reads the operand first, so it has to be re-read whenever the
                    // operand changes.
                    RaisePropertyChanged(nameof(PathTypeText));
                }
            }
        }

        public override void Remove()
        {
            ((IShapeOperand)_PathOperand)?.RemoveDependent(this);
            _PathOperand = null;
            base.Remove();
        }

#pragma warning disable CS0618
        [Obsolete("使用 PathOperand 代替")]
        [SerializeMember]
        public PathCurve Path
        {
            get => _Path;
            set
            {
                if (_Path != value)
                {
                    SaveUndo(nameof(Path));
                    _Path = value;
                    _ = _Path;
                    Invalidate();
                    RaisePropertyChanged(nameof(Path));
                    RaisePropertyChanged(nameof(PathTypeText));
                }
            }
        }
#pragma warning restore CS0618

        [SerializeMember]
        public Boolean AttachAndHidePath
        {
            get => _AttachAndHidePath;
            set
            {
                if (_AttachAndHidePath != value)
                {
                    SaveUndo(nameof(AttachAndHidePath));
                    _AttachAndHidePath = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(AttachAndHidePath));
                    // The change is also announced for IsDetached so listeners bound to that
                    // property refresh together with this one.
                    RaisePropertyChanged(nameof(IsDetached));
                }
            }
        }

        /// <summary>
        /// True when the path has been extracted from PathText.
        /// </summary>
        [SerializeMember]
        public Boolean IsDetached
        {
            get => _IsDetached;
            // Private setter. In the code here, MarkAsDetached is what sets it to true.
            private set
            {
                if (_IsDetached != value)
                {
                    SaveUndo(nameof(IsDetached));
                    _IsDetached = value;
                    RaisePropertyChanged(nameof(IsDetached));
                }
            }
        }

        [SerializeMember]
        private Boolean PreservePathTransformAnchor
        {
            get => _PreservePathTransformAnchor;
            set
            {
                // No Invalidate here. MarkAsDetached sets this to true only when AttachAndHidePath
                // was true, and the following assignment of false to AttachAndHidePath
                // invalidates.
                if (_PreservePathTransformAnchor == value) return;
                SaveUndo(nameof(PreservePathTransformAnchor));
                _PreservePathTransformAnchor = value;
            }
        }

        /// <summary>
        /// True when a serialized Path exists and the path is either still attached or was attached
        /// at detach time. It decides whether the path joins _BaseCompound and whether display
        /// scale/skew pivots on the computed anchor.
        /// </summary>
        private Boolean UsesBakedPathTransformAnchor =>
#pragma warning disable CS0618
            Path != null && (AttachAndHidePath || PreservePathTransformAnchor);
#pragma warning restore CS0618

        [SerializeMember]
        public Double Offset
        {
            get => _Offset;
            set
            {
                if (_Offset != value)
                {
                    SaveUndo(nameof(Offset));
                    _Offset = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Offset));
                }
            }
        }

        [SerializeMember]
        public Double DistanceFromPath
        {
            get => _DistanceFromPath;
            set
            {
                if (_DistanceFromPath != value)
                {
                    SaveUndo(nameof(DistanceFromPath));
                    _DistanceFromPath = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(DistanceFromPath));
                }
            }
        }

        [SerializeMember]
        public Boolean ReverseOrder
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

        /// <summary>
        /// The managed polyline's closed test, at tolerance 0.01, takes priority. Otherwise the
        /// serialized Path's closed or periodic state decides, and "Unspecified" is returned when
        /// neither source yields a path.
        /// </summary>
        public String PathTypeText
        {
            get
            {
                if (PathOperand != null && TryGetManagedPathPolyline(0.01, out _, out Boolean managedClosed))
                {
                    return managedClosed ? Tr.T("PathText_Closed") : Tr.T("PathText_Open");
                }

                if (!TryGetPathCurveForInfo(out PathCurve pathCurve))
                    return Tr.T("PathText_Unspecified");
                if (!pathCurve.IsClosed() && !pathCurve.IsPeriodic())
                    return Tr.T("PathText_Open");
                return Tr.T("PathText_Closed");
            }
        }

        /// <summary>
        /// Order matters. The anchor flag is captured while AttachAndHidePath still holds its old
        /// value; clearing that first would make UsesBakedPathTransformAnchor drop the anchor.
        /// Repeat calls return early.
        /// </summary>
        public void MarkAsDetached()
        {
            if (IsDetached)
                return;

            PreservePathTransformAnchor = Path != null && AttachAndHidePath;
            IsDetached = true;

            AttachAndHidePath = false;
        }

        /// <summary>
        /// Creates a serialized curve from the complete deformed PathText shape.
        /// This includes horizontal scaling, vertical scaling and skew from the
        /// PathText post transform.
        /// </summary>
        internal PathCurve CreateDetachedPath()
        {
#pragma warning disable CS0618
            // A serialized Path is required. With only a PathOperand, nothing is produced.
            if (Path == null)
#pragma warning restore CS0618
                return null;

            // This also rebuilds PathEdge and PathCurveAdaptor as a side effect.
            TopoDS_Shape textBRep = _PreparePathGeometry();
            if (textBRep == null || textBRep.IsNull())
                return null;

            TopoDS_Shape detachedShape = textBRep;
            if (AttachAndHidePath && HasPathPostTransform)
            {
                // The outline polylines carry the final PathText transform.
                GetUngappedDisplayPolylines();
                // The call above refreshes _PathDisplayTransformAnchor so the baked curve uses the
                // same pivot as the display. Without an anchor, a shape from GetBRep is still
                // required, because _ApplyShapeTransform then falls back to the bounding box of
                // _BaseCompound or BRep.
                if (!_PathDisplayTransformAnchor.HasValue && GetBRep() == null)
                    return null;
                detachedShape = _ApplyShapeTransform(textBRep, _PathDisplayTransformAnchor);
            }

            // Disposes detachedShape only when it is a new transformed shape. A null using
            // resource disposes nothing, so textBRep itself is left alone.
            using (ReferenceEquals(detachedShape, textBRep) ? null : detachedShape)
            {
                List<Boolean2DTool.CurvePath> paths =
                    Boolean2DTool.ConvertShapeToCurvePaths(detachedShape, 1e-3);

                // No convertible curve paths yields null instead of an empty PathCurve.
                return paths.Count == 0
                    ? null
                    : new PathCurve { BakedCurvePaths = Boolean2DTool.SerializePaths(paths) };
            }
        }

        /// <summary>
        /// Returned unscaled; SetDimensions is what multiplies the stored value by the vertical
        /// resize factor.
        /// </summary>
        protected override Double GetDistanceFromPath()
        {
            // DistanceFromPath はパスのローカルな垂直オフセット（文字の高さ方向）
            return _DistanceFromPath;
        }

        [SerializeMember]
        public PathTextDirection Direction
        {
            get => _Direction;
            set
            {
                if (_Direction != value)
                {
                    SaveUndo(nameof(Direction));
                    _Direction = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Direction));
                }
            }
        }

        /// <summary>
        /// Explicit opt-in for a fixed glyph axis.
        /// 明示的に文字角度を有効にし、毎文字同じ方向へ置く。
        /// </summary>
        [SerializeMember]
        public Boolean UseCharacterAngle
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
        /// Fixed glyph orientation in degrees.
        /// 明示的に有効化した場合に使う固定文字角度。
        /// </summary>
        [SerializeMember]
        public Double CharacterAngle
        {
            get => _CharacterAngle;
            set
            {
                // Non-finite angles raise an exception rather than being clamped, so NaN never
                // reaches the trigonometry below.
                if (!Double.IsFinite(value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_CharacterAngle == value) return;
                SaveUndo(nameof(CharacterAngle));
                _CharacterAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(CharacterAngle));
            }
        }

        /// <summary>
        /// Yields a unit glyph axis. With the angle enabled, 450 degrees gives 450 % 360 = 90, so
        /// (x, y) is about (0, 1). C# remainder keeps the sign, so -90 gives (0, -1). When
        /// disabled, the axis is (1, 0) and the result is true only for the Perpendicular
        /// direction.
        /// </summary>
        internal Boolean TryGetFixedCharacterAxis(out Double x, out Double y)
        {
            if (_UseCharacterAngle)
            {
                Double radians = (_CharacterAngle % 360.0) * Math.PI / 180.0;
                x = Math.Cos(radians);
                y = Math.Sin(radians);
                return true;
            }

            // Legacy direction values are compatibility input only. Character
            // Angle is disabled by default and remains the only output contract.
            x = 1.0;
            y = 0.0;
            return Direction == PathTextDirection.Perpendicular;
        }

        [SerializeMember]
        public PathTextBaseline Baseline
        {
            get => _Baseline;
            set
            {
                if (_Baseline != value)
                {
                    SaveUndo(nameof(Baseline));
                    _Baseline = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Baseline));
                }
            }
        }

        [SerializeMember]
        public Double ScaleX
        {
            get => _ScaleX;
            set
            {
                // Clamps near-zero input as described for MinScale, keeping the sign.
                if (Math.Abs(value) < MinScale)
                    value = value < 0.0 ? -MinScale : MinScale;
                // The 1e-12 tolerance keeps floating-point noise from creating undo entries and
                // rebuilds.
                if (Math.Abs(_ScaleX - value) > 1e-12)
                {
                    SaveUndo(nameof(ScaleX));
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                    // A negative ScaleX reads as mirrored, so a sign change must refresh
                    // IsMirrored as well.
                    RaisePropertyChanged(nameof(IsMirrored));
                }
            }
        }

        [SerializeMember]
        public Double ScaleY
        {
            get => _ScaleY;
            set
            {
                if (Math.Abs(value) < MinScale)
                    value = value < 0.0 ? -MinScale : MinScale;
                if (Math.Abs(_ScaleY - value) > 1e-12)
                {
                    SaveUndo(nameof(ScaleY));
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                    RaisePropertyChanged(nameof(IsFlippedY));
                }
            }
        }

        [SerializeMember]
        public Double SkewAngle
        {
            get => _SkewAngle;
            set
            {
                // Degrees with no range limit; _ApplyShapeTransform converts them to radians and
                // uses their tangent.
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
        public Double SkewAngleY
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
        /// Sets ScaleX without saving undo history or persisting.  Use during interactive
        /// gestures where the caller manages undo via OnTransformBeginAsync/OnTransformCommit.
        /// </summary>
        public void SetScaleXInteractive(Double value)
        {
            // Same clamp as the ScaleX setter, so interactive values match what a committed value
            // would become.
            if (Math.Abs(value) < MinScale)
                value = value < 0.0 ? -MinScale : MinScale;
            if (Math.Abs(_ScaleX - value) > 1e-12)
            {
                _ScaleX = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX));
                RaisePropertyChanged(nameof(IsMirrored));
            }
        }

        /// <summary>
        /// Sets ScaleY without saving undo history or persisting.  Use during interactive
        /// gestures where the caller manages undo via OnTransformBeginAsync/OnTransformCommit.
        /// </summary>
        public void SetScaleYInteractive(Double value)
        {
            if (Math.Abs(value) < MinScale)
                value = value < 0.0 ? -MinScale : MinScale;
            if (Math.Abs(_ScaleY - value) > 1e-12)
            {
                _ScaleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleY));
                RaisePropertyChanged(nameof(IsFlippedY));
            }
        }

        /// <summary>
        /// Sets SkewAngle without saving undo history or persisting.
        /// </summary>
        public void SetSkewAngleInteractive(Double value)
        {
            // Only the value, Invalidate and notification; the gesture owner is expected to record
            // undo.
            if (Math.Abs(_SkewAngle - value) > 1e-12)
            {
                _SkewAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngle));
            }
        }

        /// <summary>
        /// Sets SkewAngleY without saving undo history or persisting.
        /// </summary>
        public void SetSkewAngleYInteractive(Double value)
        {
            if (Math.Abs(_SkewAngleY - value) > 1e-12)
            {
                _SkewAngleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngleY));
            }
        }
    }
}

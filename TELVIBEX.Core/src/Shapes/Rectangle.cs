/*
 * Models a sketch rectangle as four stored points and four corner radii, given as percentages of
 * half the shorter side and optionally linked. Setters record undo before writing and raise
 * notifications after, and the dimension setters keep Point0 fixed and rebuild the other points
 * from the edge directions. The same trim-and-Bezier rounding is built twice: as an OCCT wire for
 * MakeInternal and as sampled polylines for display and boolean use. Inspector edits snapshot the
 * geometry into a value record, evaluate it on a detached copy, and pair before and after states
 * in an edit and a history that reverts only changed fields.
 */
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 矩形形状，支持圆角
/// </summary>
[SerializeType]
public sealed class Rectangle : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, ICreationPreview
{
    /// <summary>
    /// Corner points in outline order: the wire and polylines run 0→1→2→3→0, and the dimension math
    /// treats 0→1 as the width edge and 0→3 as the height edge. The defaults form a 10 by 10 square
    /// at the origin.
    /// </summary>
    private Pnt2d _Point0 = Pnt2d.Origin;
    private Pnt2d _Point1 = new Pnt2d(10, 0);
    private Pnt2d _Point2 = new Pnt2d(10, 10);
    private Pnt2d _Point3 = new Pnt2d(0, 10);
    /// <summary>
    /// These settings feed HatchBuilder in MakeInternal and DirectHatchHelper for hatches; the
    /// geometry edit also requires this exact instance to still be registered in the model.
    /// </summary>
    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new();
    /// <summary>
    /// Radii are percentages, not lengths: the outline builders multiply by 0.01 times half the
    /// shorter side, so 100 on a 20 by 10 rectangle gives radius 5. Each index matches a point
    /// index, so CornerRadius0 rounds the corner at Point0, and a value of zero or less leaves that
    /// corner sharp.
    /// </summary>
    private double _CornerRadius0 = 0;
    private double _CornerRadius1 = 0;
    private double _CornerRadius2 = 0;
    private double _CornerRadius3 = 0;
    /// <summary>
    /// Minimum number of sample steps per rounded corner in the managed polylines, and the fallback
    /// when the tolerance-based count cannot be computed.
    /// </summary>
    private const int _ArcSamples = 12;
    /// <summary>
    /// When true, setting any one corner radius copies the value to all four, except during
    /// deserialization or undo restore.
    /// </summary>
    private bool _UnifiedCornerRadius = true;

    public bool IsCreationPreview { get; private set; }
    /// <summary>
    /// Builds an axis-aligned dimX by dimY rectangle at the origin that is flagged as a creation
    /// preview. The object initializer writes the backing fields directly, so no undo is saved and
    /// no change is raised. InspectorCopy also uses this to get a scratch rectangle.
    /// </summary>
    public static Rectangle CreatePreview(double dimX, double dimY)
    {
        return new Rectangle
        {
            IsCreationPreview = true,
            _Point0 = Pnt2d.Origin,
            _Point1 = new Pnt2d(dimX, 0),
            _Point2 = new Pnt2d(dimX, dimY),
            _Point3 = new Pnt2d(0, dimY)
        };
    }
    public void EndPreview()
    {
        IsCreationPreview = false;
    }
    /// <summary>
    /// Hands this preview and the target model to CreationPreview.Complete and returns the body it
    /// produces.
    /// </summary>
    public Body CompletePreview(Model owner) => CreationPreview.Complete(this, owner);
    /// <summary>
    /// A detached creation preview records nothing. Point changes on a shape owned by a Model with
    /// no topology transfer owner go to the geometry undo path. All other names fall through to the
    /// base.
    /// </summary>
    protected override void SaveUndo([CallerMemberName] string propertyName = "", object value = null!)
    {
        if (CreationPreview.IsDetached(this)) return;
        if (TopologyTransferOwner is null && OwnerDocument is Model &&
            (propertyName is "Point0" or "Point1" or "Point2" or "Point3"))
        {
            SaveGeometryUndo(propertyName);
            return;
        }
        base.SaveUndo(propertyName, value);
    }

    /// <summary>
    /// Follows the same routing as SaveUndo. A detached preview raises only runtime notifications.
    /// Point and dimension names on a model-owned shape go through RaiseGeometryPropertyChanged,
    /// and every other name uses the base.
    /// </summary>
    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        if (CreationPreview.IsDetached(this)) { RaiseRuntimePropertyChanged(propertyName); return; }
        if (TopologyTransferOwner is null && OwnerDocument is Model &&
            (propertyName is "Point0" or "Point1" or "Point2" or "Point3" or "DimensionX" or "DimensionY"))
        {
            RaiseGeometryPropertyChanged(propertyName);
            return;
        }
        base.RaisePropertyChanged(propertyName);
    }

    /// <summary>
    /// True while the shape is deserializing or its model's undo handler is restoring. The point
    /// setters then compare coordinates exactly instead of using the 1e-7 distance threshold, so a
    /// restored value that differs by less than 1e-7 is still written.
    /// </summary>
    private bool _IsRestoringPoints =>
        IsDeserializing || OwnerDocument is Model { UndoHandler.IsRestoring: true };

    [SerializeMember]
    public Pnt2d Point0
    {
        get => _Point0;
        set
        {
            // Outside restore, a move shorter than 1e-7 is ignored: moving 0,0 to 5e-8,0 records
            // no undo and raises nothing.
            var changed = _IsRestoringPoints
                ? _Point0.X != value.X || _Point0.Y != value.Y
                : _Point0.Distance(value) > 1e-7;
            if (changed)
            {
                // Undo is saved before the field changes so it sees the old value. DimensionX and
                // DimensionY notifications follow because both are derived from the points.
                SaveUndo();
                _Point0 = value;
                Invalidate();
                RaisePropertyChanged(); RaisePropertyChanged(nameof(DimensionX)); RaisePropertyChanged(nameof(DimensionY));
            }
        }
    }
    [SerializeMember]
    public Pnt2d Point1
    {
        get => _Point1;
        set
        {
            // Same change rule as Point0, applied to the Point1 field.
            var changed = _IsRestoringPoints
                ? _Point1.X != value.X || _Point1.Y != value.Y
                : _Point1.Distance(value) > 1e-7;
            if (changed)
            {
                SaveUndo();
                _Point1 = value;
                Invalidate();
                RaisePropertyChanged(); RaisePropertyChanged(nameof(DimensionX)); RaisePropertyChanged(nameof(DimensionY));
            }
        }
    }
    [SerializeMember]
    public Pnt2d Point2
    {
        get => _Point2;
        set
        {
            // Same change rule as Point0, applied to the Point2 field.
            var changed = _IsRestoringPoints
                ? _Point2.X != value.X || _Point2.Y != value.Y
                : _Point2.Distance(value) > 1e-7;
            if (changed)
            {
                SaveUndo();
                _Point2 = value;
                Invalidate();
                RaisePropertyChanged(); RaisePropertyChanged(nameof(DimensionX)); RaisePropertyChanged(nameof(DimensionY));
            }
        }
    }
    [SerializeMember]
    public Pnt2d Point3
    {
        get => _Point3;
        set
        {
            // Same change rule as Point0, applied to the Point3 field.
            var changed = _IsRestoringPoints
                ? _Point3.X != value.X || _Point3.Y != value.Y
                : _Point3.Distance(value) > 1e-7;
            if (changed)
            {
                SaveUndo();
                _Point3 = value;
                Invalidate();
                RaisePropertyChanged(); RaisePropertyChanged(nameof(DimensionX)); RaisePropertyChanged(nameof(DimensionY));
            }
        }
    }


    /// <summary>
    /// Width is the length of the Point0→Point1 edge. A degenerate edge, with squared length below
    /// 1e-14, reports 0.001, the same floor the setters apply.
    /// </summary>
    public double DimensionX
    {
        get
        {
            Vec2d edgeVec = new Vec2d(_Point0, _Point1);
            double distSq = edgeVec.SquareMagnitude();
            if (distSq < 1e-14) return 0.001;
            return Math.Sqrt(distSq);
        }
        // Keeps Point0 and the Point0→Point1 direction, or +X if that edge has collapsed, and
        // places Point1 at the new width along it. The value's sign is dropped, and anything below
        // 0.001 is raised to 0.001. Example: (0,0),(10,0),(10,10),(0,10) set to width 4 gives
        // Point1 (4,0), Point2 (4,10), with Point3 staying at (0,10).
        set
        {
            double newWidth = Math.Abs(value);
            if (newWidth < 0.001) newWidth = 0.001;
            Vec2d edgeVec = new Vec2d(_Point0, _Point1);
            double edgeLenSq = edgeVec.SquareMagnitude();
            Vec2d edgeUnit;
            if (edgeLenSq < 1e-14)
                edgeUnit = new Vec2d(1, 0);
            else
            {
                double invLen = 1.0 / Math.Sqrt(edgeLenSq);
                edgeUnit = new Vec2d(edgeVec.X * invLen, edgeVec.Y * invLen);
            }
            Vec2d edgeDimVec = new Vec2d(_Point0, _Point3);
            Vec2d targetX = new Vec2d(edgeUnit.X * newWidth, edgeUnit.Y * newWidth);
            //高度不变：重算 Point1/Point2，保持与 Point3、高度方向一致
            Pnt2d newP1 = _Point0.Translated(targetX);
            // newP3 equals the current Point3. Point2 is placed at Point3 plus the width vector,
            // so the four points form a parallelogram afterwards.
            Pnt2d newP3 = _Point0.Translated(edgeDimVec);
            Pnt2d newP2 = newP3.Translated(targetX);
            // The no-op test checks only Point1 and Point2 because Point3 keeps its value.
            if (_Point1.Distance(newP1) < 1e-7 && _Point2.Distance(newP2) < 1e-7)
                return;
            // All undo entries are saved before any field is written, so undo is recorded while
            // the old values are still in place.
            SaveUndo(nameof(Point1));
            SaveUndo(nameof(Point2));
            SaveUndo(nameof(Point3));
            _Point1 = newP1;
            _Point3 = newP3;
            _Point2 = newP2;
            Invalidate();
            RaisePropertyChanged(nameof(Point1));
            RaisePropertyChanged(nameof(Point2));
            RaisePropertyChanged(nameof(Point3));
            RaisePropertyChanged(nameof(DimensionX));
            RaisePropertyChanged(nameof(DimensionY));
        }
    }


    /// <summary>
    /// Height is the perpendicular distance from Point3 to the Point0→Point1 line. The
    /// Point0→Point3 vector is projected on the edge's left normal, and the absolute value is
    /// taken. Example: Point0 (0,0), Point1 (10,0), Point3 (2,5) gives normal (0,1) and height 5.
    /// Results below 0.001, and a collapsed width edge, give 0.001.
    /// </summary>
    public double DimensionY
    {
        get
        {
            Vec2d edgeVec = new Vec2d(_Point0, _Point1);
            double distSq = edgeVec.SquareMagnitude();
            if (distSq < 1e-14) return 0.001;
            double invLen = 1.0 / Math.Sqrt(distSq);
            Vec2d edgeUnit = new Vec2d(edgeVec.X * invLen, edgeVec.Y * invLen);
            Vec2d edgeDimUnit = new Vec2d(-edgeUnit.Y, edgeUnit.X);
            Vec2d edgeDimVec = new Vec2d(_Point0, _Point3);
            double dimLenSq = edgeDimVec.X * edgeDimUnit.X + edgeDimVec.Y * edgeDimUnit.Y;
            dimLenSq = Math.Abs(dimLenSq);
            if (dimLenSq < 0.001) dimLenSq = 0.001;
            return dimLenSq;
        }
        // Keeps Point0 and Point1. It also keeps the along-edge offset of Point3 (edgeProj) and
        // the side of the edge that Point3 lies on, and replaces only the perpendicular part with
        // the new height. Point2 becomes Point1 plus the same vector. Example: Point3 (2,5) on a
        // (0,0)→(10,0) edge set to height 8 gives Point3 (2,8) and Point2 (12,8).
        set
        {
            double newHeight = Math.Abs(value);
            if (newHeight < 0.001) newHeight = 0.001;
            Vec2d edgeVec = new Vec2d(_Point0, _Point1);
            double edgeLenSq = edgeVec.SquareMagnitude();
            Vec2d edgeUnit;
            if (edgeLenSq < 1e-14)
                edgeUnit = new Vec2d(1, 0);
            else
            {
                double invLen = 1.0 / Math.Sqrt(edgeLenSq);
                edgeUnit = new Vec2d(edgeVec.X * invLen, edgeVec.Y * invLen);
            }
            Vec2d edgeDimUnit = new Vec2d(-edgeUnit.Y, edgeUnit.X);
            Vec2d edgeDimVec = new Vec2d(_Point0, _Point3);
            double edgeProj = edgeDimVec.X * edgeUnit.X + edgeDimVec.Y * edgeUnit.Y;
            double dimProj = edgeDimVec.X * edgeDimUnit.X + edgeDimVec.Y * edgeDimUnit.Y;
            //保持与 Point3 的方向一致，只更新高度
            double signedHeight = dimProj < 0 ? -1.0 : 1.0;
            double actualHeight = newHeight * signedHeight;
            Vec2d newDimVec = new Vec2d(edgeUnit.X * edgeProj + edgeDimUnit.X * actualHeight, edgeUnit.Y * edgeProj + edgeDimUnit.Y * actualHeight);
            Pnt2d newP3 = _Point0.Translated(newDimVec);
            Pnt2d newP2 = _Point1.Translated(newDimVec);
            if (_Point3.Distance(newP3) < 1e-7 && _Point2.Distance(newP2) < 1e-7)
                return;
            // Point1 is untouched, so only Point2 and Point3 get undo entries and point
            // notifications.
            SaveUndo(nameof(Point2));
            SaveUndo(nameof(Point3));
            _Point3 = newP3;
            _Point2 = newP2;
            Invalidate();
            RaisePropertyChanged(nameof(Point2));
            RaisePropertyChanged(nameof(Point3));
            RaisePropertyChanged(nameof(DimensionX));
            RaisePropertyChanged(nameof(DimensionY));
        }
    }

    /// <summary>
    /// In these states the corner setters store the given values as they are instead of
    /// broadcasting. A restored set of four unequal radii is therefore not overwritten by the
    /// linking rule.
    /// </summary>
    private bool _IsRestoringCorners =>
        IsDeserializing || OwnerDocument is Model { UndoHandler.IsRestoring: true };

    [SerializeMember]
    public bool UnifiedCornerRadius
    {
        get => _UnifiedCornerRadius;
        // Turning linking on outside restore copies CornerRadius0 to the other three corners in
        // the same state change. Turning it off keeps the current four values.
        set
        {
            if (_UnifiedCornerRadius == value)
                return;

            bool broadcast = value && !_IsRestoringCorners;
            double radius0 = _CornerRadius0;
            double radius1 = broadcast ? _CornerRadius0 : _CornerRadius1;
            double radius2 = broadcast ? _CornerRadius0 : _CornerRadius2;
            double radius3 = broadcast ? _CornerRadius0 : _CornerRadius3;
            _SetCornerState(value, radius0, radius1, radius2, radius3);
        }
    }

    [SerializeMember]
    public double CornerRadius0
    {
        get => _CornerRadius0;
        set => _SetCornerRadius(0, value);
    }

    [SerializeMember]
    public double CornerRadius1
    {
        get => _CornerRadius1;
        set => _SetCornerRadius(1, value);
    }

    [SerializeMember]
    public double CornerRadius2
    {
        get => _CornerRadius2;
        set => _SetCornerRadius(2, value);
    }

    [SerializeMember]
    public double CornerRadius3
    {
        get => _CornerRadius3;
        set => _SetCornerRadius(3, value);
    }

    /// <summary>
    /// Writes linking and all four radii in one state change with no broadcast, so unequal radii
    /// can be set even when unified is true.
    /// </summary>
    internal void ApplyCornerDefaultsExact(
        bool unified,
        double radius0,
        double radius1,
        double radius2,
        double radius3)
    {
        _SetCornerState(unified, radius0, radius1, radius2, radius3);
    }

    /// <summary>
    /// Any index other than 0 to 2 maps to corner 3. When linked and not restoring, the new value
    /// goes to all four corners; otherwise only the named one changes. Example: linked radii of 10
    /// with corner 2 set to 25 gives 25 on every corner.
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
        if (current == value)
            return;

        bool broadcast = _UnifiedCornerRadius && !_IsRestoringCorners;
        _SetCornerState(
            _UnifiedCornerRadius,
            corner == 0 || broadcast ? value : _CornerRadius0,
            corner == 1 || broadcast ? value : _CornerRadius1,
            corner == 2 || broadcast ? value : _CornerRadius2,
            corner == 3 || broadcast ? value : _CornerRadius3);
    }

    /// <summary>
    /// Nothing is recorded while deserializing. A model-owned shape uses geometry undo, and any
    /// other shape goes through the overridden SaveUndo, which passes these names on to the base.
    /// </summary>
    private void _SaveCornerUndo(string propertyName)
    {
        if (IsDeserializing) return;
        if (OwnerDocument is Model)
        {
            SaveGeometryUndo(propertyName);
            return;
        }
        SaveUndo(propertyName, null!);
    }

    /// <summary>
    /// Compares all five values first and returns with no undo or notification when none differ.
    /// Otherwise it records undo for each changed field before writing anything, writes all fields,
    /// invalidates once, and then raises notifications only for changed fields. It calls
    /// RaiseGeometryPropertyChanged directly, skipping the detached-preview check that
    /// RaisePropertyChanged makes.
    /// </summary>
    private void _SetCornerState(
        bool unified,
        double radius0,
        double radius1,
        double radius2,
        double radius3)
    {
        bool unifiedChanged = _UnifiedCornerRadius != unified;
        bool radius0Changed = _CornerRadius0 != radius0;
        bool radius1Changed = _CornerRadius1 != radius1;
        bool radius2Changed = _CornerRadius2 != radius2;
        bool radius3Changed = _CornerRadius3 != radius3;
        if (!unifiedChanged && !radius0Changed && !radius1Changed && !radius2Changed && !radius3Changed)
            return;

        if (unifiedChanged) _SaveCornerUndo(nameof(UnifiedCornerRadius));
        if (radius0Changed) _SaveCornerUndo(nameof(CornerRadius0));
        if (radius1Changed) _SaveCornerUndo(nameof(CornerRadius1));
        if (radius2Changed) _SaveCornerUndo(nameof(CornerRadius2));
        if (radius3Changed) _SaveCornerUndo(nameof(CornerRadius3));

        _UnifiedCornerRadius = unified;
        _CornerRadius0 = radius0;
        _CornerRadius1 = radius1;
        _CornerRadius2 = radius2;
        _CornerRadius3 = radius3;
        Invalidate();

        if (unifiedChanged) RaiseGeometryPropertyChanged(nameof(UnifiedCornerRadius));
        if (radius0Changed) RaiseGeometryPropertyChanged(nameof(CornerRadius0));
        if (radius1Changed) RaiseGeometryPropertyChanged(nameof(CornerRadius1));
        if (radius2Changed) RaiseGeometryPropertyChanged(nameof(CornerRadius2));
        if (radius3Changed) RaiseGeometryPropertyChanged(nameof(CornerRadius3));
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// The getters already floor at 0.001, so these checks are a second guard on the same limit.
    /// </summary>
    public void GetDimensions(out double width, out double height)
    {
        width = DimensionX;
        height = DimensionY;
        if (width < 0.001) width = 0.001;
        if (height < 0.001) height = 0.001;
    }

    /// <summary>
    /// Does the work of both dimension setters in one update. Point0 stays; the edge direction, the
    /// along-edge offset of Point3 and its side are kept; the other three points are recomputed. It
    /// makes three undo entries and one notification per property. Example:
    /// (0,0),(10,0),(10,10),(0,10) set to 6 by 3 gives (6,0),(6,3),(0,3).
    /// </summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
        double wabs = Math.Abs(newWidth);
        double habs = Math.Abs(newHeight);
        if (wabs < 0.001) wabs = 0.001;
        if (habs < 0.001) habs = 0.001;
        Vec2d edgeVec = new Vec2d(_Point0, _Point1);
        double edgeLenSq = edgeVec.SquareMagnitude();
        Vec2d edgeUnit;
        if (edgeLenSq < 1e-14)
            edgeUnit = new Vec2d(1, 0);
        else
        {
            double invLen = 1.0 / Math.Sqrt(edgeLenSq);
            edgeUnit = new Vec2d(edgeVec.X * invLen, edgeVec.Y * invLen);
        }
        Vec2d edgeDimUnit = new Vec2d(-edgeUnit.Y, edgeUnit.X);
        Vec2d edgeDimVec = new Vec2d(_Point0, _Point3);
        double edgeProj = edgeDimVec.X * edgeUnit.X + edgeDimVec.Y * edgeUnit.Y;
        double dimProj = edgeDimVec.X * edgeDimUnit.X + edgeDimVec.Y * edgeDimUnit.Y;
        double signedHeight = dimProj < 0 ? -1.0 : 1.0;
        double actualHeight = habs * signedHeight;
        Vec2d targetEdgeVec = new Vec2d(edgeUnit.X * wabs, edgeUnit.Y * wabs);
        Vec2d targetDimVec = new Vec2d(edgeUnit.X * edgeProj + edgeDimUnit.X * actualHeight, edgeUnit.Y * edgeProj + edgeDimUnit.Y * actualHeight);
        Pnt2d newP1 = _Point0.Translated(targetEdgeVec);
        Pnt2d newP3 = _Point0.Translated(targetDimVec);
        Pnt2d newP2 = newP3.Translated(targetEdgeVec);
        if (_Point1.Distance(newP1) < 1e-7 && _Point2.Distance(newP2) < 1e-7 && _Point3.Distance(newP3) < 1e-7)
            return;
        SaveUndo(nameof(Point1));
        SaveUndo(nameof(Point2));
        SaveUndo(nameof(Point3));
        _Point1 = newP1;
        _Point2 = newP2;
        _Point3 = newP3;
        Invalidate();
        RaisePropertyChanged(nameof(Point1));
        RaisePropertyChanged(nameof(Point2));
        RaisePropertyChanged(nameof(Point3));
        RaisePropertyChanged(nameof(DimensionX));
        RaisePropertyChanged(nameof(DimensionY));
    }

    /// <summary>
    /// Width and height are resized independently.
    /// </summary>
    public bool KeepAspectRatio => false;

    /// <summary>
    /// Takes the minimum over the four corner points only; corner rounding is not considered.
    /// </summary>
    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        minX = Math.Min(Math.Min(_Point0.X, _Point1.X), Math.Min(_Point2.X, _Point3.X));
        minY = Math.Min(Math.Min(_Point0.Y, _Point1.Y), Math.Min(_Point2.Y, _Point3.Y));
    }

    /// <summary>
    /// Same layout as CreatePreview but without the preview flag. Fields are set directly, so no
    /// undo or notifications occur.
    /// </summary>
    public static Rectangle Create(double dimX, double dimY)
    {
        return new Rectangle()
        {
            _Point0 = Pnt2d.Origin,
            _Point1 = new Pnt2d(dimX, 0),
            _Point2 = new Pnt2d(dimX, dimY),
            _Point3 = new Pnt2d(0, dimY),
        };
    }

    public Rectangle()
    {
        Engraving ??= new EngravingConfig();
    }

    /// <summary>
    /// Lifts the four points to z 0 and returns a closed polygon wire, or the rounded wire when any
    /// corner radius is positive.
    /// </summary>
    internal TopoDS_Wire CreatePlanarOutline()
    {
        Pnt pnt0 = new Pnt(_Point0.X, _Point0.Y, 0);
        Pnt pnt1 = new Pnt(_Point1.X, _Point1.Y, 0);
        Pnt pnt2 = new Pnt(_Point2.X, _Point2.Y, 0);
        Pnt pnt3 = new Pnt(_Point3.X, _Point3.Y, 0);
        if ((CornerRadius0 > 0) || (CornerRadius1 > 0) || (CornerRadius2 > 0) || (CornerRadius3 > 0))
        {
            return CreateRoundedWire(new[] { pnt0, pnt1, pnt2, pnt3 },
                [CornerRadius0, CornerRadius1, CornerRadius2, CornerRadius3]);
        }
        else
        {
            // Close adds the closing edge from Point3 back to Point0.
            BRepBuilderAPI_MakePolygon polyBuilder = new BRepBuilderAPI_MakePolygon(pnt0, pnt1, pnt2, pnt3);
            polyBuilder.Close();
            return polyBuilder.Wire();
        }
    }

    /// <summary>
    /// Builds the outline, passes it with the engraving settings to HatchBuilder, and stores the
    /// engraving wire as BRep. Any exception clears BRep and reports failure instead of
    /// propagating.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags)
    {
        try
        {
            var (engraveWire, ovalWire, contour) = HatchBuilder.CreateHatchedShapeStructured(CreatePlanarOutline(), Engraving);

            BRep = engraveWire;

            if (Engraving.Enable3D)
            {
                // The backing and projection step runs only for a backing model that is neither a
                // slope nor a cylinder model.
                if (Engraving.Model3D is BackingModel model && 
                    !(model is SlopeModel) &&
                    !(model is CylinderModel)) 
                {
                    // The box is taken from the engraving result stored in BRep, so the backing
                    // size follows everything HatchBuilder returned for it.
                    Bnd_Box bndBox = new Bnd_Box();
                    BRepBndLib.Add(BRep, bndBox);
                    if (!bndBox.IsVoid())
                    {
                        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                        bndBox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                        // The centre is placed at z 0. The backing is requested 4 units larger
                        // than the bounds in X and Y, so bounds from 0 to 10 give a width of 14
                        // centred at 5.
                        Pnt center = new Pnt((xmin + xmax) / 2.0, (ymin + ymax) / 2.0, 0);
                        // The body transform, or identity without a body, is passed both to
                        // MakeShape and to the projection.
                        Trsf bodyTransform = Body?.GetTransformation() ?? Trsf.Identity;
                        TopoDS_Shape modelShape = Engraving.Model3D!.MakeShape(xmax - xmin + 4, ymax - ymin + 4, center, bodyTransform);
                        if (modelShape != null)
                        {
                            TopoDS_Shape newEngrave = TELVIBEX.Core.Auxiliary.ProjectionHelper.ProjectForEngraving(modelShape, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                            var builder = new BRep_Builder();
                            var combinedCompound = new TopoDS_Compound();
                            builder.MakeCompound(combinedCompound);
                            // If projection returns null, the unprojected engraving goes into the
                            // compound; the backing shape is added only when it is set to render.
                            builder.Add(combinedCompound, newEngrave ?? BRep);
                            if (Engraving.Model3D.ShouldRender)
                                builder.Add(combinedCompound, modelShape);
                            BRep = combinedCompound;
                        }
                    }
                }
            }

            return base.MakeInternal(flags);
        }
        catch (Exception)
        {
            BRep = null;
            return false;
        }
    }

    /// <summary>
    /// Builds straight edges between trimmed corner points plus one cubic Bezier edge per rounded
    /// corner. Pass one turns each percentage into a radius, then into a trim r / tan(θ/2) along
    /// both adjacent edges, θ being the interior angle; at a right angle the trim equals the
    /// radius. Pass two shrinks trims that overrun an edge. Pass three emits each shortened edge
    /// and then the arc at its far corner.
    /// </summary>
    private TopoDS_Wire CreateRoundedWire(Pnt[] points, double[] radiusPercents)
    {
        BRepBuilderAPI_MakeWire wireBuilder = new BRepBuilderAPI_MakeWire();
        // Example: 100 percent on a 20 by 10 rectangle gives radius 5. That makes trims of 5 at
        // each end of a 10-long side, which leaves no straight part on that side.
        double actualDimX = Math.Min(Math.Abs(DimensionX), Math.Abs(DimensionY)) / 2.0;
        int count = points.Length;
        double[] trimArray = new double[count];
        double[] halfAngles = new double[count];
        for (int i = 0; i < count; i++)
        {
            double targetRadius = (radiusPercents[i] * 0.01 * actualDimX);
            if (targetRadius > 1e-6)
            {
                Pnt currentPoint = points[i];
                Pnt prevPoint = points[(i + count - 1) % count];
                Pnt nextPoint = points[(i + 1) % count];
                Vec vToPrev = new Vec(currentPoint, prevPoint);
                Vec vToNext = new Vec(currentPoint, nextPoint);
                double angle = vToPrev.Angle(vToNext);
                double halfAngle = angle / 2.0;
                halfAngles[i] = halfAngle;
                // Angles within 0.0001 rad of zero or π get no trim, since tan(θ/2) would be near
                // zero or unbounded there.
                if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001)
                {
                    trimArray[i] = 0;
                }
                else
                {
                    trimArray[i] = targetRadius / Math.Tan(halfAngle);
                }
            }
            else
            {
                trimArray[i] = 0;
            }
        }
        for (int i = 0; i < count; i++)
        {
            int next = (i + 1) % count;
            double edgeLen = points[i].Distance(points[next]);
            double trim1 = trimArray[i];
            double trim2 = trimArray[next];
            // If two trims overrun an edge, both are scaled so their sum is 99 percent of its
            // length. Example: an edge of 10 with trims 8 and 6 gives 5.657 and 4.243. One pass is
            // enough because scaling only shrinks trims, so edges already checked stay within
            // their length.
            if (trim1 + trim2 > edgeLen)
            {
                double scale = (edgeLen / (trim1 + trim2)) * 0.99;
                trimArray[i] *= scale;
                trimArray[next] *= scale;
            }
        }
        for (int i = 0; i < count; i++)
        {
            int start = (i + 1) % count;
            Pnt pStart = points[i];
            Pnt pEnd = points[start];
            Pnt actualStart = pStart;
            // The line starts trim[i] along the edge from its start corner and ends trim[start]
            // back from its end corner. A zero-length remainder adds no line edge.
            if (trimArray[i] > 1e-6)
            {
                Vec vec = new Vec(pStart, pEnd);
                if (vec.Magnitude() > 1e-6)
                    actualStart = pStart.Translated(vec.Normalized().Multiplied(trimArray[i]));
            }
            Pnt actualEnd = pEnd;
            if (trimArray[start] > 1e-6)
            {
                Vec vec = new Vec(pEnd, pStart);
                if (vec.Magnitude() > 1e-6)
                    actualEnd = pEnd.Translated(vec.Normalized().Multiplied(trimArray[start]));
            }
            if (actualStart.Distance(actualEnd) > 1e-6)
            {
                BRepBuilderAPI_MakeEdge edgeBuilder = new BRepBuilderAPI_MakeEdge(actualStart, actualEnd);
                wireBuilder.Add(edgeBuilder.Edge());
            }
            // The arc at the end corner runs from this edge's trimmed end to the point trim[start]
            // along the next edge, so each corner's arc is added once, right after the edge that
            // enters it.
            if (trimArray[start] > 1e-6)
            {
                int next = (start + 1) % count;
                Pnt nextPoint = points[next];
                Pnt actualNextStart = pEnd;
                Vec vecStartToNext = new Vec(pEnd, nextPoint);
                if (vecStartToNext.Magnitude() > 1e-6)
                    actualNextStart = pEnd.Translated(vecStartToNext.Normalized().Multiplied(trimArray[start]));
                Vec v1 = new Vec(pEnd, pStart);
                Vec v2 = new Vec(pEnd, nextPoint);
                // Skips the arc when the two directions from the corner are opposite, a straight
                // pass-through where their unit sum vanishes.
                if (v1.Normalized().Added(v2.Normalized()).Magnitude() > 1e-6)
                {
                    double halfAngle = halfAngles[start];
                    double trim = trimArray[start];
                    // Recovers the radius from the possibly scaled trim, so a shrunk trim gives a
                    // proportionally smaller radius. The arc is approximated by a cubic Bezier
                    // with handles 4/3·tan(φ/4)·r long, φ being the turning angle; for a 90° turn
                    // that is about 0.5523·r.
                    double radius = trim * Math.Tan(halfAngle);
                    Vec dirPrev = new Vec(pStart, pEnd).Normalized();
                    Vec dirNext = new Vec(pEnd, nextPoint).Normalized();
                    double totalTurnAngle = dirPrev.Angle(dirNext);
                    double bezLenFull = 1.3333333333333333 * Math.Tan(totalTurnAngle / 4.0) * radius;
                    // Both handles point toward the corner: the first runs along the incoming
                    // direction from the trimmed end, the second back along the outgoing direction
                    // from the next start.
                    Pnt bezCtrl1 = actualEnd.Translated(dirPrev.Multiplied(bezLenFull));
                    Pnt bezCtrl2 = actualNextStart.Translated(dirNext.Multiplied(-bezLenFull));
                    TColgp_Array1OfPnt poles = new TColgp_Array1OfPnt(1, 4);
                    poles.SetValue(1, actualEnd);
                    poles.SetValue(2, bezCtrl1);
                    poles.SetValue(3, bezCtrl2);
                    poles.SetValue(4, actualNextStart);
                    Geom_BezierCurve bezierCurve = new Geom_BezierCurve(poles);
                    TopoDS_Vertex v1Vtx = new BRepBuilderAPI_MakeVertex(actualEnd).Vertex();
                    TopoDS_Vertex v2Vtx = new BRepBuilderAPI_MakeVertex(actualNextStart).Vertex();
                    // Explicit vertices at the trimmed points let the arc connect to the adjacent
                    // straight edges in the wire.
                    BRepBuilderAPI_MakeEdge edgeBuilder = new BRepBuilderAPI_MakeEdge(bezierCurve, v1Vtx, v2Vtx);
                    wireBuilder.Add(edgeBuilder.Edge());
                }
            }
        }
        return wireBuilder.Wire();
    }

    /// <summary>
    /// Display sampling uses a 0.01 chord tolerance and at most 4096 steps per arc; boolean
    /// sampling uses the caller's tolerance with a far larger cap.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
    {
        return BuildManagedPolylines(0.01, 4096);
    }

    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
    {
        return BuildManagedPolylines(localTolerance, 2000000);
    }

    /// <summary>
    /// Returns one closed 2D polyline built with the same trim and Bezier construction as
    /// CreateRoundedWire, sampled so each arc stays within the chord tolerance. With no positive
    /// radius it is the four points plus Point0 again. It returns an empty list when a sample count
    /// is not finite, exceeds maxArcSamples, or would push the polyline past 2,000,000 points.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> BuildManagedPolylines(double chordTolerance, int maxArcSamples)
    {
        Pnt2d[] points = [_Point0, _Point1, _Point2, _Point3];
        if (CornerRadius0 <= 0 && CornerRadius1 <= 0 && CornerRadius2 <= 0 && CornerRadius3 <= 0)
            return [[_Point0, _Point1, _Point2, _Point3, _Point0]];

        double[] radiusPercents = [CornerRadius0, CornerRadius1, CornerRadius2, CornerRadius3];
        double actualDimX = Math.Min(Math.Abs(DimensionX), Math.Abs(DimensionY)) / 2.0;
        // The base count is estimated from the largest possible radius, half the shorter side, and
        // may be raised per corner by the Bezier flatness check.
        int arcSamples = GetManagedArcSamples(actualDimX, chordTolerance, maxArcSamples);
        if (arcSamples == 0 || (long)4 * (arcSamples + 2L) > 2000000L)
            return Array.Empty<Pnt2d[]>();
        var trimArray = new double[4];
        var halfAngles = new double[4];

        for (int i = 0; i < 4; i++)
        {
            double targetRadius = radiusPercents[i] * 0.01 * actualDimX;
            if (targetRadius <= 1e-6)
            {
                trimArray[i] = 0;
                continue;
            }

            var currentPoint = points[i];
            var prevPoint = points[(i + 4 - 1) % 4];
            var nextPoint = points[(i + 1) % 4];
            // The angle comes from a clamped acos of the normalized dot product; the clamp keeps
            // rounding from pushing the value outside acos's domain and producing NaN.
            double vPrevX = prevPoint.X - currentPoint.X;
            double vPrevY = prevPoint.Y - currentPoint.Y;
            double vNextX = nextPoint.X - currentPoint.X;
            double vNextY = nextPoint.Y - currentPoint.Y;
            double lenPrev = Math.Sqrt(vPrevX * vPrevX + vPrevY * vPrevY);
            double lenNext = Math.Sqrt(vNextX * vNextX + vNextY * vNextY);
            // A corner that coincides with a neighbour has no defined angle and is left sharp.
            if (lenPrev < 1e-12 || lenNext < 1e-12)
            {
                trimArray[i] = 0;
                continue;
            }

            double dot = (vPrevX * vNextX + vPrevY * vNextY) / (lenPrev * lenNext);
            dot = Math.Max(-1, Math.Min(1, dot));
            double angle = Math.Acos(dot);
            double halfAngle = angle / 2.0;
            halfAngles[i] = halfAngle;
            if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001)
                trimArray[i] = 0;
            else
                trimArray[i] = targetRadius / Math.Tan(halfAngle);
        }

        for (int i = 0; i < 4; i++)
        {
            int next = (i + 1) % 4;
            double edgeLen = points[i].Distance(points[next]);
            double trim1 = trimArray[i];
            double trim2 = trimArray[next];
            if (trim1 + trim2 > edgeLen)
            {
                double scale = (edgeLen / (trim1 + trim2)) * 0.99;
                trimArray[i] *= scale;
                trimArray[next] *= scale;
            }
        }

        // The capacity covers two line points plus arcSamples curve points for each of the four
        // corners.
        var local = new List<Pnt2d>(4 * (arcSamples + 2));
        for (int i = 0; i < 4; i++)
        {
            int start = (i + 1) % 4;
            var pStart = points[i];
            var pEnd = points[start];
            var actualStart = pStart;
            if (trimArray[i] > 1e-6)
            {
                double vx = pEnd.X - pStart.X;
                double vy = pEnd.Y - pStart.Y;
                double len = Math.Sqrt(vx * vx + vy * vy);
                if (len > 1e-12)
                    actualStart = new Pnt2d(pStart.X + vx / len * trimArray[i], pStart.Y + vy / len * trimArray[i]);
            }

            var actualEnd = pEnd;
            if (trimArray[start] > 1e-6)
            {
                double vx = pStart.X - pEnd.X;
                double vy = pStart.Y - pEnd.Y;
                double len = Math.Sqrt(vx * vx + vy * vy);
                if (len > 1e-12)
                    actualEnd = new Pnt2d(pEnd.X + vx / len * trimArray[start], pEnd.Y + vy / len * trimArray[start]);
            }

            // The start point is skipped when it matches the previous arc's last point within
            // 1e-9, so adjacent pieces share one vertex.
            if (local.Count == 0 || local[^1].Distance(actualStart) > 1e-9)
                local.Add(actualStart);
            if (actualStart.Distance(actualEnd) > 1e-6)
                local.Add(actualEnd);

            if (trimArray[start] <= 1e-6)
                continue;

            int next = (start + 1) % 4;
            var nextPoint = points[next];
            double sx = nextPoint.X - pEnd.X;
            double sy = nextPoint.Y - pEnd.Y;
            double sLen = Math.Sqrt(sx * sx + sy * sy);
            var actualNextStart = pEnd;
            if (sLen > 1e-12)
                actualNextStart = new Pnt2d(pEnd.X + sx / sLen * trimArray[start], pEnd.Y + sy / sLen * trimArray[start]);

            double ax = pEnd.X - pStart.X, ay = pEnd.Y - pStart.Y;
            double bx = nextPoint.X - pEnd.X, by = nextPoint.Y - pEnd.Y;
            double lenA = Math.Sqrt(ax * ax + ay * ay);
            double lenB = Math.Sqrt(bx * bx + by * by);
            // Without both edge directions no curve can be shaped, so the polyline goes straight
            // to the next start point.
            if (lenA < 1e-12 || lenB < 1e-12)
            {
                local.Add(actualNextStart);
                continue;
            }

            double ux = ax / lenA, uy = ay / lenA;
            double nx = bx / lenB, ny = by / lenB;
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, ux * nx + uy * ny)));
            double halfAngle = halfAngles[start];
            double trim = trimArray[start];
            double radius = trim * Math.Tan(halfAngle);
            double totalTurnAngle = angle;
            double bezLenFull = 1.3333333333333333 * Math.Tan(totalTurnAngle / 4.0) * radius;
            var ctrl1 = new Pnt2d(actualEnd.X + ux * bezLenFull, actualEnd.Y + uy * bezLenFull);
            var ctrl2 = new Pnt2d(actualNextStart.X - nx * bezLenFull, actualNextStart.Y - ny * bezLenFull);
            // The larger of the radius-based and flatness-based counts is used, so arcs are never
            // sampled below the arc estimate. A zero from the flatness check aborts the whole
            // polyline.
            int samples = GetManagedCubicSamples(actualEnd, ctrl1, ctrl2, actualNextStart,
                chordTolerance, maxArcSamples);
            if (samples == 0) return Array.Empty<Pnt2d[]>();
            int curveSamples = Math.Max(arcSamples, samples);
            if (curveSamples == 0 ||
                local.Count + (long)curveSamples + 1 > 2000000L)
                return Array.Empty<Pnt2d[]>();
            // Adds intermediate points only, for t from 1/n to (n−1)/n; the endpoints are added
            // separately. With n = 12, eleven Bernstein-weighted points are added and then
            // actualNextStart.
            for (int sampleIndex = 1; sampleIndex < curveSamples; sampleIndex++)
            {
                double t = sampleIndex / (double)curveSamples;
                double oneMinusT = 1 - t;
                double c0 = oneMinusT * oneMinusT * oneMinusT;
                double c1 = 3 * oneMinusT * oneMinusT * t;
                double c2 = 3 * oneMinusT * t * t;
                double c3 = t * t * t;
                double px = c0 * actualEnd.X + c1 * ctrl1.X + c2 * ctrl2.X + c3 * actualNextStart.X;
                double py = c0 * actualEnd.Y + c1 * ctrl1.Y + c2 * ctrl2.Y + c3 * actualNextStart.Y;
                local.Add(new Pnt2d(px, py));
            }
            local.Add(actualNextStart);
        }

        // Closes the ring by repeating the first point, unless the last point already coincides
        // with it.
        if (local.Count > 0)
        {
            if (local[0].Distance(local[^1]) > 1e-9)
                local.Add(local[0]);
        }

        return [local.ToArray()];
    }

    /// <summary>
    /// Uses the sagitta relation: a chord spanning angle s on radius r deviates by r(1−cos(s/2)),
    /// so s = 2·acos(1−tol/r), and a quarter circle needs ceil((π/2)/s) steps. Example: r 5 and tol
    /// 0.01 give s ≈ 0.1265 and 13 steps. A bad tolerance falls back to 0.01, and r ≤ tol gives 12.
    /// Counts above the cap return 0; others are clamped to the 12..cap range.
    /// </summary>
    private static int GetManagedArcSamples(double radius, double chordTolerance, int maxArcSamples)
    {
        double usableTolerance = double.IsFinite(chordTolerance) && chordTolerance > 0
            ? Math.Max(chordTolerance, 1e-12) : 0.01;
        if (radius <= usableTolerance) return _ArcSamples;
        double step = 2.0 * Math.Acos(Math.Clamp(1.0 - usableTolerance / radius, -1.0, 1.0));
        double steps = double.IsFinite(step) && step > 1e-15
            ? Math.Ceiling(0.5 * Math.PI / step) : _ArcSamples;
        if (!double.IsFinite(steps) || steps > maxArcSamples) return 0;
        return Math.Clamp((int)steps, _ArcSamples, maxArcSamples);
    }

    /// <summary>
    /// Applies the degree-3 flatness bound d(d−1)/8 · max|Δ²P| / n² ≤ tol, solved for n, where a
    /// and b are the second differences of the control points. A non-positive or non-finite
    /// tolerance falls back to 0.01. The result is 0 when not finite or above the cap, and at least
    /// 1 otherwise.
    /// </summary>
    private static int GetManagedCubicSamples(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3,
        double chordTolerance, int maxSamples)
    {
        double usableTolerance = double.IsFinite(chordTolerance) && chordTolerance > 0
            ? Math.Max(chordTolerance, 1e-12) : 0.01;
        double ax = p2.X - 2.0 * p1.X + p0.X;
        double ay = p2.Y - 2.0 * p1.Y + p0.Y;
        double bx = p3.X - 2.0 * p2.X + p1.X;
        double by = p3.Y - 2.0 * p2.Y + p1.Y;
        double steps = Math.Ceiling(Math.Sqrt(
            6.0 * Math.Max(Math.Sqrt(ax * ax + ay * ay), Math.Sqrt(bx * bx + by * by)) /
            (8.0 * usableTolerance)));
        if (!double.IsFinite(steps) || steps > maxSamples) return 0;
        return Math.Clamp((int)steps, 1, maxSamples);
    }

    /// <summary>
    /// Hatch support and the hatch lines come from DirectHatchHelper, based on this shape and its
    /// engraving settings.
    /// </summary>
    public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

    public IReadOnlyList<Pnt2d[]> GetDisplayHatches() => DirectHatchHelper.Hatches(this, Engraving);

    /// <summary>
    /// Snapshot of linking and the four radii in index order. InstallInspectorGeometry reads them
    /// back positionally as Linked, BottomLeft, BottomRight, TopRight and TopLeft, so the order
    /// must stay 0, 1, 2, 3.
    /// </summary>
    internal RectangleCorners InspectorCorners => new(
        _UnifiedCornerRadius,
        _CornerRadius0,
        _CornerRadius1,
        _CornerRadius2,
        _CornerRadius3);

    /// <summary>
    /// Value record of all editable geometry; its equality lets edits compare before and after
    /// states field by field, including the corner struct.
    /// </summary>
    private readonly record struct InspectorGeometry(
        Pnt2d P0,
        Pnt2d P1,
        Pnt2d P2,
        Pnt2d P3,
        RectangleCorners Corners);

    private InspectorGeometry ReadInspectorGeometry() => new(
        _Point0, _Point1, _Point2, _Point3, InspectorCorners);

    /// <summary>
    /// Writes fields directly with no undo, no invalidation and no notifications; the edit part's
    /// Publish raises those afterwards.
    /// </summary>
    private void InstallInspectorGeometry(InspectorGeometry state)
    {
        var (p0, p1, p2, p3, _) = state;
        _Point0 = p0;
        _Point1 = p1;
        _Point2 = p2;
        _Point3 = p3;
        var (linked, bottomLeft, bottomRight, topRight, topLeft) = state.Corners;
        _UnifiedCornerRadius = linked;
        _CornerRadius0 = bottomLeft;
        _CornerRadius1 = bottomRight;
        _CornerRadius2 = topRight;
        _CornerRadius3 = topLeft;
    }

    /// <summary>
    /// Builds a detached preview rectangle carrying the given state, so dimensions and polylines
    /// can be evaluated without touching the real shape.
    /// </summary>
    private static Rectangle InspectorCopy(InspectorGeometry state)
    {
        var copy = CreatePreview(1, 1);
        copy.InstallInspectorGeometry(state);
        return copy;
    }

    /// <summary>
    /// Computes bounds over the display polyline with each point mapped through the affine map. A
    /// non-finite mapped point, or resulting bounds that are not valid, throws ArgumentException.
    /// </summary>
    private static DisplayBounds2D InspectorBounds(Rectangle shape, Affine2D map)
    {
        var bounds = DisplayBounds2D.Empty;
        foreach (var polyline in shape.GetDisplayPolylines())
        {
            foreach (var point in polyline)
            {
                var mapped = map.TransformPoint(point.X, point.Y);
                if (!double.IsFinite(mapped.Item1) || !double.IsFinite(mapped.Item2))
                    throw new ArgumentException("The rectangle has no finite bounds.");
                bounds = bounds.Union(new DisplayBounds2D(
                    mapped.Item1, mapped.Item2, mapped.Item1, mapped.Item2));
            }
        }
        if (!bounds.IsValid)
            throw new ArgumentException("The rectangle has no finite bounds.");
        return bounds;
    }

    /// <summary>
    /// Prepared edit that moves the rectangle between a captured before state and a target after
    /// state. The constructor snapshots the current geometry and validates at once, so an edit can
    /// only be built against a shape still in its model with its body and engraving config.
    /// </summary>
    private sealed class RectangleGeometryEdit : PreparedObjectEditPart
    {
        private readonly Rectangle _Source;
        private readonly Body? _Body;
        private readonly EngravingConfig? _Config;
        private readonly InspectorGeometry _Before;
        private readonly InspectorGeometry _After;

        internal RectangleGeometryEdit(Model owner, Rectangle source, InspectorGeometry after)
        {
            Owner = owner;
            _Source = source;
            _Body = source.Body;
            _Config = source.Engraving;
            _Before = source.ReadInspectorGeometry();
            _After = after;
            ValidateBeforeInstall();
        }

        internal override Model Owner { get; }
        internal override string TargetKey => _Source.Guid + "/rectangle-geometry";
        /// <summary>
        /// When the target equals the captured state the edit changes nothing and reports no
        /// changed geometry shapes.
        /// </summary>
        internal override bool IsNoOp => _Before == _After;
        internal override IEnumerable<Shape> AffectedShapes
        {
            get { yield return _Source; }
        }
        internal override IEnumerable<Shape> ChangedGeometryShapes
        {
            get
            {
                if (!IsNoOp)
                    yield return _Source;
            }
        }

        /// <summary>
        /// Rejects the edit unless the body and config still belong to Owner and resolve to the
        /// same instances by Guid, and the shape still has that body and engraving. The shape's
        /// geometry must also still equal the captured before state, so any change to the shape
        /// after preparation makes the edit stale.
        /// </summary>
        internal override void ValidateBeforeInstall()
        {
            if (Owner is null || _Body is null || !ReferenceEquals(Owner, _Body.Model) ||
                !Owner.Contains(_Body) ||
                !ReferenceEquals(Owner.FindInstance(_Body.Guid), _Body) ||
                !ReferenceEquals(Owner.FindInstance(_Source.Guid), _Source) ||
                !ReferenceEquals(_Source.Body, _Body) ||
                _Config is null || !ReferenceEquals(_Config, _Source.Engraving) ||
                !ReferenceEquals(Owner.FindInstance(_Config.Guid), _Config) ||
                _Source.ReadInspectorGeometry() != _Before)
            {
                throw new InvalidOperationException(
                    "The rectangle changed before application.");
            }
        }

        /// <summary>
        /// Two edits count as the same result when they target the same shape instance with an
        /// equal after state; the before state is not compared.
        /// </summary>
        internal override bool HasSameResult(PreparedObjectEditPart other) =>
            other is RectangleGeometryEdit edit &&
            ReferenceEquals(_Source, edit._Source) &&
            _After == edit._After;

        /// <summary>
        /// Bounds come from a scratch copy carrying the after state, so the result's mapped bounds
        /// are known before anything is installed.
        /// </summary>
        internal override bool TryGetPreparedArrayBounds(
            Shape source, Affine2D map, out DisplayBounds2D bounds)
        {
            bounds = DisplayBounds2D.Empty;
            if (!ReferenceEquals(source, _Source))
                return false;
            bounds = InspectorBounds(InspectorCopy(_After), map);
            return true;
        }

        /// <summary>
        /// History keeps the source identity and the config Guid rather than object references, so
        /// RectangleHistory.Prepare can resolve them again in the model it is given.
        /// </summary>
        internal override ObjectEditState CaptureUndoState() =>
            new RectangleHistory(
                ObjectEditSourceIdentity.Capture(_Source),
                _Config!.Guid,
                _Before,
                _After);

        /// <summary>
        /// Applies the after state to the clone found under this shape's Guid; a result that is not
        /// a Rectangle is skipped.
        /// </summary>
        internal override void ProjectToClone(Func<Guid, Entity?> resolve)
        {
            if (resolve(_Source.Guid) is Rectangle cloned)
                cloned.InstallInspectorGeometry(_After);
        }

        /// <summary>
        /// Raw install and rollback write fields only; notifications come from Publish.
        /// </summary>
        internal override void InstallRaw() => _Source.InstallInspectorGeometry(_After);

        internal override void RollbackRaw() => _Source.InstallInspectorGeometry(_Before);

        /// <summary>
        /// Queues notifications through ObjectEditTransaction: a geometry invalidation, a geometry
        /// change for each point or corner field that differs, and runtime changes for both
        /// dimensions when any point moved.
        /// </summary>
        internal override void Publish()
        {
            ObjectEditTransaction.Notify(_Source.InvalidateObjectEditGeometryRuntime);
            void Changed(string name)
            {
                ObjectEditTransaction.Notify(() => _Source.RaiseGeometryPropertyChanged(name));
            }
            if (_Before.P0 != _After.P0) Changed(nameof(Point0));
            if (_Before.P1 != _After.P1) Changed(nameof(Point1));
            if (_Before.P2 != _After.P2) Changed(nameof(Point2));
            if (_Before.P3 != _After.P3) Changed(nameof(Point3));
            if (_Before.P0 != _After.P0 || _Before.P1 != _After.P1 ||
                _Before.P2 != _After.P2 || _Before.P3 != _After.P3)
            {
                ObjectEditTransaction.Notify(() => _Source.RaiseRuntimePropertyChanged(nameof(DimensionX)));
                ObjectEditTransaction.Notify(() => _Source.RaiseRuntimePropertyChanged(nameof(DimensionY)));
            }
            var old = _Before.Corners;
            var new_ = _After.Corners;
            if (old.Linked != new_.Linked)
                Changed(nameof(UnifiedCornerRadius));
            if (old.BottomLeft != new_.BottomLeft) Changed(nameof(CornerRadius0));
            if (old.BottomRight != new_.BottomRight) Changed(nameof(CornerRadius1));
            if (old.TopRight != new_.TopRight) Changed(nameof(CornerRadius2));
            if (old.TopLeft != new_.TopLeft) Changed(nameof(CornerRadius3));
        }
    }

    /// <summary>
    /// Stored history state that turns back into a RectangleGeometryEdit when prepared against a
    /// model.
    /// </summary>
    private sealed class RectangleHistory : ObjectEditState
    {
        private ObjectEditSourceIdentity _Identity;
        private Guid _ConfigId;
        private InspectorGeometry _Previous;
        private InspectorGeometry _Installed;
        public RectangleHistory(
            ObjectEditSourceIdentity identity,
            Guid configId,
            InspectorGeometry previous,
            InspectorGeometry installed)
        {
            _Identity = identity;
            _ConfigId = configId;
            _Previous = previous;
            _Installed = installed;
        }

        /// <summary>
        /// Resolves the config by Guid and the shape through its identity, and throws if either is
        /// missing. The target takes the previous value for each field this edit changed and the
        /// current value for every other field, so later edits to other fields survive. Example: if
        /// only P1 moved, P1 is restored while P0, P2, P3 and all corners stay as they are now.
        /// </summary>
        internal override PreparedObjectEditPart Prepare(Model owner)
        {
            if (owner.FindInstance(_ConfigId) is not EngravingConfig config ||
                _Identity.Resolve(owner, config) is not Rectangle shape)
            {
                throw new InvalidOperationException(
                    "The rectangle history target is missing.");
            }
            var current = shape.ReadInspectorGeometry();
            var previous = _Previous.Corners;
            var installed = _Installed.Corners;
            var corners = new RectangleCorners(
                previous.Linked != installed.Linked
                    ? previous.Linked : current.Corners.Linked,
                previous.BottomLeft != installed.BottomLeft
                    ? previous.BottomLeft : current.Corners.BottomLeft,
                previous.BottomRight != installed.BottomRight
                    ? previous.BottomRight : current.Corners.BottomRight,
                previous.TopRight != installed.TopRight
                    ? previous.TopRight : current.Corners.TopRight,
                previous.TopLeft != installed.TopLeft
                    ? previous.TopLeft : current.Corners.TopLeft);
            var selected = new InspectorGeometry(
                _Previous.P0 != _Installed.P0 ? _Previous.P0 : current.P0,
                _Previous.P1 != _Installed.P1 ? _Previous.P1 : current.P1,
                _Previous.P2 != _Installed.P2 ? _Previous.P2 : current.P2,
                _Previous.P3 != _Installed.P3 ? _Previous.P3 : current.P3,
                corners);
            return new RectangleGeometryEdit(owner, shape, selected);
        }
    }

    /// <summary>
    /// Validates that any given width or height is finite and positive. It applies the corners and
    /// then the dimensions to a scratch copy through SetDimensions, so the point math matches the
    /// setters. The result is wrapped in an edit against this shape and returned with before and
    /// after bounds; a no-op edit reuses the before bounds.
    /// </summary>
    internal PreparedCurveGeometry PrepareInspectorGeometry(
        Model owner, double? width, double? height, RectangleCorners? corners)
    {
        if ((width.HasValue && (!double.IsFinite(width.Value) || width.Value <= 0)) ||
            (height.HasValue && (!double.IsFinite(height.Value) || height.Value <= 0)))
        {
            throw new ArgumentException(
                "The rectangle dimensions must be finite and positive.");
        }

        var current = ReadInspectorGeometry();
        // Corners are validated through ToDefaults only when they differ from the current ones, so
        // unchanged corners skip validation.
        if (corners.HasValue && corners.Value != current.Corners)
            corners.Value.ToDefaults().Validate();
        var geometry = current with { Corners = corners ?? current.Corners };

        var preview = InspectorCopy(geometry);
        // A missing width or height keeps this shape's current value; for example, giving only a
        // height leaves a width of 10 at 10.
        if (width.HasValue || height.HasValue)
            preview.SetDimensions(width ?? DimensionX, height ?? DimensionY);

        var edit = new RectangleGeometryEdit(owner, this, preview.ReadInspectorGeometry());
        // The before bounds come from the real shape's display polyline with no mapping applied.
        var before = InspectorBounds(this, Affine2D.Identity);
        return new PreparedCurveGeometry(
            edit, before,
            edit.IsNoOp ? before : InspectorBounds(preview, Affine2D.Identity));
    }
}

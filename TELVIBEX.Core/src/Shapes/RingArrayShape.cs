/*
 * Builds a circular array of one 2D source shape. The source first gets an optional per-unit
 * rotation, skew, mirror, offset and UnitAdjustment, and is then repeated at the angles from
 * EnumerateCopyAngles around a circle whose centre lies Radius to the left of the unit centre, so
 * the copy at angle 0 sits on the unit itself. Each copy is either translated along the circle or,
 * with RotateObjects, turned about the circle centre, and ResidualTransform is applied last. The
 * same placement math is repeated in the OCCT path (MakeInternal), in the per-copy matrix paths
 * (GetCopyTransforms, VisitDisplayCopies) and in the polyline, hatch and boolean paths. Paths that
 * read the source per copy apply an auto-text serial state by copy index and restore it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 环形阵列：绕 (circleCenter + Radius) 复制 TotalCount 个；
/// RotateObjects 自转；Start/ObjectAngle 起始与步进；EvenDistribution 时步进为 360/TotalCount；
/// CounterClockwise 方向。
/// </summary>
[SerializeType]
public sealed class RingArrayShape : ModifierBase2D, IEngravable, IUnitArrayShape, IDisplay2DProvider
{
    /// <summary>
    /// True only while the constructor assigns Name. SaveUndo and RaisePropertyChanged check it, so
    /// the default name records no undo step and goes out only as a runtime property change.
    /// </summary>
    private bool _InitializingName;

    /// <summary>
    /// Upper bound used by the TotalCount setter, which clamps to 1..10000: 0 becomes 1 and 20000
    /// becomes 10000.
    /// </summary>
    public const int MaxArrayInstances = 10000;

    /// <summary>
    /// Final affine applied once to the whole placed array, in the BRep, matrix and polyline paths
    /// alike.
    /// </summary>
    private ArrayAffine2D _ResidualTransform = ArrayAffine2D.Identity;
    /// <summary>
    /// Affine applied to the unit after its rotation, skew, mirror and offset, and before any ring
    /// placement.
    /// </summary>
    private ArrayAffine2D _UnitAdjustment = ArrayAffine2D.Identity;
    /// <summary>
    /// The circle centre is placed this far in -X from the unit centre, so the copy at angle 0
    /// coincides with the unit.
    /// </summary>
    private double _Radius = 10.0;
    private int _TotalCount = 1;
    /// <summary>
    /// Angle in degrees of the first copy; 0 puts it at the unit's own position.
    /// </summary>
    private double _StartAngle;
    /// <summary>
    /// Step in degrees between copies, read only when _EvenDistribution is false.
    /// </summary>
    private double _ObjectAngle = 30.0;
    /// <summary>
    /// When true the step is 360 / TotalCount (6 copies are 60 degrees apart) and _ObjectAngle is
    /// ignored.
    /// </summary>
    private bool _EvenDistribution = true;
    /// <summary>
    /// True turns each copy about the circle centre by its array angle; false only translates
    /// copies, so they keep the unit's orientation.
    /// </summary>
    private bool _RotateObjects;
    /// <summary>
    /// Sign of the angle step: +1 when true, -1 otherwise.
    /// </summary>
    private bool _CounterClockwise = true;
    /// <summary>
    /// Offset in model units. Rotation is in radians, since the value goes straight into Math.Cos
    /// and Trsf.SetRotation.
    /// </summary>
    private double _UnitOffsetX, _UnitOffsetY, _UnitRotation;
    /// <summary>
    /// Skew angles in radians. The shear factor is their tangent, so values near ±π/2 give very
    /// large factors.
    /// </summary>
    private double _UnitSkewX, _UnitSkewY;
    private bool _UnitMirrorX, _UnitMirrorY;
    /// <summary>
    /// Passed to AutoTextShapeTraversal.CreateArraySerialState everywhere copies are built.
    /// </summary>
    private bool _ProtectSerialText = true;
    /// <summary>
    /// Holds the centre last computed by _SourcePlacementCenter. _BuildUnitBRep resets it to the
    /// origin first, so it stays at the origin when the unit needs no rotation, skew or mirror.
    /// MakeInternal feeds it to ArrayAffineMath.Unit for the display capture.
    /// </summary>
    private Pnt _OutlineDisplayUnitCenter;

    /// <summary>
    /// Writes ring values from value, and the unit parts and both affines from unit, straight into
    /// the fields. Because the setters are bypassed, nothing here records undo, clamps TotalCount,
    /// calls Validate, invalidates or notifies. PublishPreparedArrayValues raises the notifications
    /// afterwards.
    /// </summary>
    internal void InstallPreparedArrayValues(
        ObjectArrayValues value,
        PreparedArrayUnit unit)
    {
        _Radius = value.RingRadius;
        _TotalCount = value.RingTotalCount;
        _StartAngle = value.RingStartAngle;
        _ObjectAngle = value.RingObjectAngle;
        _EvenDistribution = value.RingEvenDistribution;
        _RotateObjects = value.RingRotateObjects;
        _CounterClockwise = value.RingCounterClockwise;
        _ProtectSerialText = value.RingProtectSerialText;
        _UnitOffsetX = unit.X;
        _UnitOffsetY = unit.Y;
        _UnitRotation = unit.Rotation;
        _UnitSkewX = unit.SkewX;
        _UnitSkewY = unit.SkewY;
        _UnitMirrorX = unit.MirrorX;
        _UnitMirrorY = unit.MirrorY;
        _ResidualTransform = unit.Residual;
        _UnitAdjustment = unit.Adjustment;
    }

    /// <summary>
    /// Raises geometry change notifications for the ring properties written by
    /// InstallPreparedArrayValues, each deferred through ObjectEditTransaction.Notify. It then
    /// queues invalidation of the auto-text runtime state. Unit properties and the two affines are
    /// not in this list.
    /// </summary>
    internal void PublishPreparedArrayValues()
    {
        foreach (var name in new[]
        {
            nameof(Radius), nameof(TotalCount), nameof(StartAngle), nameof(ObjectAngle),
            nameof(EvenDistribution), nameof(RotateObjects), nameof(CounterClockwise),
            nameof(ProtectSerialText)
        })
        {
            // The lambda captures the foreach variable, which C# makes fresh per iteration, so
            // each deferred call raises its own property name.
            ObjectEditTransaction.Notify(() => RaiseGeometryPropertyChanged(name));
        }
        ObjectEditTransaction.Notify(InvalidateAutoTextRuntimeState);
    }

    protected override void SaveUndo(
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "",
        object? value = null)
    {
        // Skips the undo record while the constructor assigns the default name.
        if (!_InitializingName)
            base.SaveUndo(propertyName, value);
    }

    protected override void RaisePropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // During construction the change is reported only as a runtime change.
        if (_InitializingName)
        {
            RaiseRuntimePropertyChanged(propertyName);
            return;
        }
        base.RaisePropertyChanged(propertyName);
    }

    [SerializeMember]
    public ArrayAffine2D ResidualTransform
    {
        get => _ResidualTransform;
        set
        {
            // Validate is called before anything is compared, recorded or stored.
            value.Validate();
            // An equal value returns without an undo entry, rebuild or notification.
            if (_ResidualTransform.Equals(value)) return;
            SaveGeometryUndo();
            _ResidualTransform = value;
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(ResidualTransform));
        }
    }

    [SerializeMember]
    public ArrayAffine2D UnitAdjustment
    {
        get => _UnitAdjustment;
        set
        {
            value.Validate();
            if (_UnitAdjustment.Equals(value)) return;
            SaveGeometryUndo();
            _UnitAdjustment = value;
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(UnitAdjustment));
        }
    }

    /// <summary>
    /// Ring properties compare doubles with a 1e-9 tolerance, so a smaller change is ignored. A
    /// real change records undo under the property name, then invalidates and notifies.
    /// </summary>
    [SerializeMember] public double Radius { get => _Radius; set { if (Math.Abs(value - _Radius) > 1e-9) { SaveUndo(nameof(Radius)); _Radius = value; Invalidate(); RaisePropertyChanged(nameof(Radius)); } } }
    /// <summary>
    /// The clamped value is what gets compared and stored, so setting 0 when the count is already 1
    /// does nothing.
    /// </summary>
    [SerializeMember] public int TotalCount { get => _TotalCount; set { var c = Math.Clamp(value, 1, MaxArrayInstances); if (c != _TotalCount) { SaveUndo(nameof(TotalCount)); _TotalCount = c; Invalidate(); RaisePropertyChanged(nameof(TotalCount)); } } }
    [SerializeMember] public double StartAngle { get => _StartAngle; set { if (Math.Abs(value - _StartAngle) > 1e-9) { SaveUndo(nameof(StartAngle)); _StartAngle = value; Invalidate(); RaisePropertyChanged(nameof(StartAngle)); } } }
    [SerializeMember] public double ObjectAngle { get => _ObjectAngle; set { if (Math.Abs(value - _ObjectAngle) > 1e-9) { SaveUndo(nameof(ObjectAngle)); _ObjectAngle = value; Invalidate(); RaisePropertyChanged(nameof(ObjectAngle)); } } }
    [SerializeMember] public bool EvenDistribution { get => _EvenDistribution; set { if (value != _EvenDistribution) { SaveUndo(nameof(EvenDistribution)); _EvenDistribution = value; Invalidate(); RaisePropertyChanged(nameof(EvenDistribution)); } } }
    [SerializeMember] public bool RotateObjects { get => _RotateObjects; set { if (value != _RotateObjects) { SaveUndo(nameof(RotateObjects)); _RotateObjects = value; Invalidate(); RaisePropertyChanged(nameof(RotateObjects)); } } }
    [SerializeMember] public bool CounterClockwise { get => _CounterClockwise; set { if (value != _CounterClockwise) { SaveUndo(nameof(CounterClockwise)); _CounterClockwise = value; Invalidate(); RaisePropertyChanged(nameof(CounterClockwise)); } } }

    /// <summary>
    /// Unit properties record geometry undo and raise geometry property changes, instead of the
    /// plain calls the ring properties use.
    /// </summary>
    [SerializeMember]
    public double UnitOffsetX
    {
        get => _UnitOffsetX;
        set
        {
            if (Math.Abs(value - _UnitOffsetX) > 1e-9)
            {
                SaveGeometryUndo();
                _UnitOffsetX = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitOffsetX));
            }
        }
    }

    [SerializeMember]
    public double UnitOffsetY
    {
        get => _UnitOffsetY;
        set
        {
            if (Math.Abs(value - _UnitOffsetY) > 1e-9)
            {
                SaveGeometryUndo();
                _UnitOffsetY = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitOffsetY));
            }
        }
    }

    [SerializeMember]
    public double UnitRotation
    {
        get => _UnitRotation;
        set
        {
            if (Math.Abs(value - _UnitRotation) > 1e-9)
            {
                SaveGeometryUndo();
                _UnitRotation = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitRotation));
            }
        }
    }

    [SerializeMember]
    public double UnitSkewX
    {
        get => _UnitSkewX;
        set
        {
            // A non-zero skew is refused with a warning when the source contains a vector-union
            // object; setting skew back to zero always passes. The guard tests against 1e-12,
            // which is finer than the 1e-9 change threshold below.
            if (Math.Abs(value) > 1e-12 && VectorUnionTransformGuard.ContainsVectorUnionObject(SourceShape))
            {
                VectorUnionTransformGuard.Warn(); return;
            }
            if (Math.Abs(value - _UnitSkewX) > 1e-9)
            {
                SaveGeometryUndo();
                _UnitSkewX = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitSkewX));
            }
        }
    }

    [SerializeMember]
    public double UnitSkewY
    {
        get => _UnitSkewY;
        set
        {
            // Same vector-union guard as UnitSkewX.
            if (Math.Abs(value) > 1e-12 && VectorUnionTransformGuard.ContainsVectorUnionObject(SourceShape))
            {
                VectorUnionTransformGuard.Warn(); return;
            }
            if (Math.Abs(value - _UnitSkewY) > 1e-9)
            {
                SaveGeometryUndo();
                _UnitSkewY = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitSkewY));
            }
        }
    }

    [SerializeMember]
    public bool UnitMirrorX
    {
        get => _UnitMirrorX;
        set
        {
            if (value != _UnitMirrorX)
            {
                SaveGeometryUndo();
                _UnitMirrorX = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitMirrorX));
            }
        }
    }

    [SerializeMember]
    public bool UnitMirrorY
    {
        get => _UnitMirrorY;
        set
        {
            if (value != _UnitMirrorY)
            {
                SaveGeometryUndo();
                _UnitMirrorY = value;
                Invalidate();
                RaiseGeometryPropertyChanged(nameof(UnitMirrorY));
            }
        }
    }

    /// <summary>
    /// Read by every CreateArraySerialState call in this class, so a change rebuilds the array.
    /// </summary>
    [SerializeMember] public bool ProtectSerialText { get => _ProtectSerialText; set { if (value != _ProtectSerialText) { SaveUndo(nameof(ProtectSerialText)); _ProtectSerialText = value; Invalidate(); RaisePropertyChanged(nameof(ProtectSerialText)); } } }

    public override ShapeType ShapeType => ShapeType.Sketch;

    [SerializeMember] public EngravingConfig Engraving { get; set; } = new();

    public RingArrayShape()
    {
        // Setting Name runs through SaveUndo and RaisePropertyChanged, and this flag diverts both.
        // The finally clears the flag even if the setter throws.
        _InitializingName = true;
        try { Name = "Ring Array"; }
        finally { _InitializingName = false; }
    }

    /// <summary>
    /// Rebuilds BRep. It fetches the source with serial index 0 and builds the unit, then outputs
    /// either that single unit or a compound with one transformed unit per copy angle.
    /// ResidualTransform is applied to the result before the base class runs. Returns false, with a
    /// localized error, when there is no source operand or no source BRep.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags)
    {
        // BRep and sub-shape lists are cleared first, so a failed build leaves nothing stale.
        BRep = null;
        ClearSubshapeLists();

        if (Operands == null || Operands.Count == 0 || Operands[0] == null)
        {
            // This check comes before any serial state exists, so there is nothing to restore.
            Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Core_RingArrayNoSourceShape"));
            return false;
        }

        // Null when no per-copy serial text is needed. Otherwise Apply(index) switches the source
        // to that copy's text and Restore puts it back; every exit path below restores.
        var arraySerialShapes = AutoTextShapeTraversal.CreateArraySerialState(SourceShape, _ProtectSerialText);

        // When present, the capture records each copy's affine for unmapped fill display and is
        // disposed by the using declaration. Its last argument tells it whether copies differ by
        // serial text.
        using var unmappedCapture = UnmappedFillDisplayGeometry.BeginArrayDisplayCapture(
            this, SourceShape, arraySerialShapes != null);
        // Applies serial index 0 before reading the source, so the unit built here is the first
        // copy.
        var sourceBRep = GetOperandBRepForCopy(0, arraySerialShapes);
        if (sourceBRep == null)
        {
            // No finally covers this part, so each early return restores the serial state itself.
            arraySerialShapes?.Restore();
            Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Core_RingArrayCannotGetSourceShape"));
            return false;
        }
        // An explicitly disabled empty drawing is passed through unchanged, with no unit
        // transform, residual or copies.
        if (SlopeModel.IsExplicitlyDisabledEmptyDrawing(SourceShape, sourceBRep))
        {
            BRep = sourceBRep;
            arraySerialShapes?.Restore();
            return base.MakeInternal(flags);
        }

        // _BuildUnitBRep also resets _OutlineDisplayUnitCenter, which the capture below reads.
        var unitBRep = _BuildUnitBRep(sourceBRep);

        // A single instance needs no circle: the unit only gets ResidualTransform, and the capture
        // records the residual over the unit matrix at _OutlineDisplayUnitCenter.
        if (_TotalCount <= 1)
        {
            BRep = ArrayAffineMath.Apply(unitBRep, ResidualTransform);
            unmappedCapture?.Add(SourceShape, ResidualTransform.Matrix.Multiply(
                ArrayAffineMath.Unit(this, _OutlineDisplayUnitCenter.X, _OutlineDisplayUnitCenter.Y)));
            arraySerialShapes?.Restore();
            unmappedCapture?.Complete();
            return base.MakeInternal(flags);
        }

        // Example: unit centre (50, 20) and radius 10 give circle centre (40, 20); the copy at 90
        // degrees then has its centre at (40, 30).
        var unitCenter = _UnitPlacementCenter(unitBRep);
        var srcCenterX = unitCenter.X;
        var srcCenterY = unitCenter.Y;
        var circleCenterX = srcCenterX - _Radius;
        var circleCenterY = srcCenterY;
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        try
        {
            var copyIndex = 0;
            // copyIndex follows the enumeration order, so serial index i always belongs to the
            // i-th angle, even when that copy is skipped.
            foreach (var angleDeg in EnumerateCopyAngles())
            {
                // Without serial text every copy reuses the one unit. With serial text each copy
                // re-reads the source after Apply(copyIndex) and rebuilds the unit.
                var copyShape = arraySerialShapes == null
                    ? unitBRep
                    : _BuildUnitBRep(GetOperandBRepForCopy(copyIndex, arraySerialShapes));
                var transformedShape = CreateTransformedCopy(copyShape, angleDeg,
                    circleCenterX, circleCenterY, srcCenterX, srcCenterY);
                // A null result means the copy was skipped by SkipsReferencedOriginal or its
                // transform failed. It is left out of both the compound and the capture.
                if (transformedShape != null)
                {
                    builder.Add(compound, transformedShape);
                    if (unmappedCapture != null)
                    {
                        // The capture matrix repeats CreateTransformedCopy's motion: a translation
                        // by (R(cos a - 1), R sin a), or a turn about the circle centre. It then
                        // applies ResidualTransform, all over the unit matrix at
                        // _OutlineDisplayUnitCenter. With R = 10 and a = 90 degrees the
                        // translation is (-10, 10).
                        var angle = angleDeg * Math.PI / 180.0;
                        var exact = !_RotateObjects
                            ? Affine2D.Translate(_Radius * (Math.Cos(angle) - 1.0), _Radius * Math.Sin(angle))
                            : Affine2D.Translate(circleCenterX, circleCenterY)
                                .Multiply(Affine2D.RotSkewMirror(angle, 0.0, 0.0, false, false))
                                .Multiply(Affine2D.Translate(-circleCenterX, -circleCenterY));
                        unmappedCapture.Add(SourceShape, ResidualTransform.Matrix.Multiply(exact)
                            .Multiply(ArrayAffineMath.Unit(
                                this,
                                _OutlineDisplayUnitCenter.X,
                                _OutlineDisplayUnitCenter.Y)));
                    }
                }
                copyIndex++;
            }
        }
        finally
        {
            // Restore runs even if a transform throws, so the source never keeps a copy's serial
            // text.
            arraySerialShapes?.Restore();
        }

        // The residual is applied once to the whole compound rather than to each copy.
        BRep = ArrayAffineMath.Apply(compound, ResidualTransform);
        unmappedCapture?.Complete();

        return base.MakeInternal(flags);
    }

    /// <summary>
    /// 单副本：源按 (cx1,cy1)→(cx2,cy2) 平移/旋转到目标角度。
    /// </summary>
    private TopoDS_Shape? CreateTransformedCopy(
        TopoDS_Shape unitShape, double angleDeg,
        double circleCenterX, double circleCenterY, double sourceCenterX, double sourceCenterY)
    {
        // The target centre lies on the circle at the given angle. dx and dy move the unit centre
        // there and are used only by the translate branch.
        double angleRad = angleDeg * Math.PI / 180.0;
        double targetCenterX = circleCenterX + _Radius * Math.Cos(angleRad);
        double targetCenterY = circleCenterY + _Radius * Math.Sin(angleRad);
        double dx = targetCenterX - sourceCenterX;
        double dy = targetCenterY - sourceCenterY;
        // Null input, or the copy dropped by SkipsReferencedOriginal, gives null, which callers
        // treat as no copy.
        if (unitShape == null) return null;
        if (SkipsReferencedOriginal(angleDeg))
            return null;

        var trsf = new Trsf();
        BRepBuilderAPI_Transform xf;
        // Rotating about the z axis through the circle centre moves the unit centre onto the same
        // target point and also turns the unit by the angle; the translation keeps its
        // orientation.
        if (_RotateObjects)
        {
            var rotTrsf = new Trsf();
            rotTrsf.SetRotation(new Ax1(new Pnt(circleCenterX, circleCenterY, 0), new Dir(0, 0, 1)), angleRad);
            trsf = rotTrsf;
        }
        else
        {
            trsf.SetTranslation(new Vec(dx, dy, 0));
        }

        xf = new BRepBuilderAPI_Transform(unitShape, trsf, Copy: false);
        // A failed transform drops only this copy.
        if (!xf.IsDone()) return null;
        return xf.Shape();
    }

    /// <summary>
    /// Source order: a planar BRep from ArrayCylinderSource wins. Next, a single-instance array
    /// over another body uses that body's BRep directly. Otherwise operand 0's BRep is used.
    /// </summary>
    internal TopoDS_Shape? GetArraySourceBRep()
    {
        if (ArrayCylinderSource.TryGetPlanarBRep(this, SourceShape, out var cylinderSource))
            return cylinderSource;
        if (_TotalCount <= 1 && Predecessor is BodyShapeOperand bodyOperand)
            return bodyOperand.Shape?.GetBRep();
        return GetOperandBRep(0);
    }

    /// <summary>
    /// The unit with its adjustment and then ResidualTransform, which is what the single-instance
    /// build outputs.
    /// </summary>
    public TopoDS_Shape? GetUnitBRep() =>
        ArrayAffineMath.Apply(GetUnitBRepBeforeResidual(), ResidualTransform);

    public TopoDS_Shape? GetUnitBRepBeforeResidual()
    {
        var sourceBRep = GetArraySourceBRep();
        return sourceBRep == null ? null : _BuildUnitBRep(sourceBRep);
    }

    /// <summary>
    /// Placement centre of the built unit. It prefers the pre-residual bounds from
    /// ArrayPlacement2D, then the OCCT bounding box of nativeUnit, then the origin when nativeUnit
    /// is null.
    /// </summary>
    private Pnt _UnitPlacementCenter(TopoDS_Shape nativeUnit)
    {
        if (ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(
                this, SourceShape, out var unitBounds))
        {
            return new Pnt(
                (unitBounds.XMin + unitBounds.XMax) * 0.5,
                (unitBounds.YMin + unitBounds.YMax) * 0.5,
                0);
        }
        return nativeUnit == null ? Pnt.Origin : _BBoxCenter(nativeUnit);
    }

    /// <summary>
    /// Same lookup for the untransformed source, except that every result is also stored in
    /// _OutlineDisplayUnitCenter. Calling it therefore changes what MakeInternal's capture uses.
    /// </summary>
    private Pnt _SourcePlacementCenter(TopoDS_Shape? nativeSource)
    {
        if (ArrayPlacement2D.TryGetSourceBounds(this, SourceShape, out var sourceBounds))
        {
            return _OutlineDisplayUnitCenter = new Pnt(
                (sourceBounds.XMin + sourceBounds.XMax) * 0.5,
                (sourceBounds.YMin + sourceBounds.YMax) * 0.5,
                0);
        }

        return _OutlineDisplayUnitCenter = nativeSource == null
            ? Pnt.Origin
            : _BBoxCenter(nativeSource);
    }

    private TopoDS_Shape? GetOperandBRepForCopy(
        int copyIndex,
        AutoTextArraySerialState? serialState)
    {
        // Applies the copy's serial text before reading the source; with no serial state it just
        // reads the source.
        serialState?.Apply(copyIndex);
        return GetArraySourceBRep();
    }

    public List<Affine2D> GetCopyTransforms() => GetCopyTransforms(false);

    /// <summary>
    /// Returns one matrix per copy: ResidualTransform × copy motion × ArrayAffineMath.Unit at that
    /// copy's source centre. With renderedOnly, copies dropped by SkipsReferencedOriginal are
    /// omitted. If the source BRep becomes null mid-loop, the transforms collected so far are
    /// returned.
    /// </summary>
    internal List<Affine2D> GetCopyTransforms(bool renderedOnly)
    {
        var transforms = new List<Affine2D>();
        var serialState = AutoTextShapeTraversal.CreateArraySerialState(
            SourceShape, _ProtectSerialText);
        try
        {
            serialState?.Apply(0);
            // The source is read with serial index 0 to get the first centre.
            var sourceBRep = GetArraySourceBRep();
            if (sourceBRep == null)
                return transforms;

            var srcCenter = _SourcePlacementCenter(sourceBRep);
            var moveToOrigin = ArrayAffineMath.Unit(this, srcCenter.X, srcCenter.Y);
            if (_TotalCount <= 1)
            {
                // Single instance: the residual over the unit matrix only.
                transforms.Add(ResidualTransform.Matrix.Multiply(moveToOrigin));
                return transforms;
            }

            // The circle centre is fixed once from copy 0's unit. The source centre is recomputed
            // per copy below, because serial text can change its bounds.
            var unitCenter = _UnitPlacementCenter(_BuildUnitBRep(sourceBRep));
            var circleCenterX = unitCenter.X - _Radius;
            var circleCenterY = unitCenter.Y;
            var copyIndex = 0;
            foreach (var angleDeg in EnumerateCopyAngles())
            {
                // copyIndex advances before the skip check, so later copies keep their serial
                // indices.
                serialState?.Apply(copyIndex++);
                if (renderedOnly && SkipsReferencedOriginal(angleDeg)) continue;
                sourceBRep = GetArraySourceBRep();
                if (sourceBRep == null)
                    return transforms;

                srcCenter = _SourcePlacementCenter(sourceBRep);
                moveToOrigin = ArrayAffineMath.Unit(this, srcCenter.X, srcCenter.Y);
                double angle = angleDeg * Math.PI / 180.0;
                // The translation equals target minus source centre, because the circle centre is
                // R to the left: with R = 10 at 180 degrees it is (-20, 0). The rotation branch is
                // T(c)·R(a)·T(-c), a turn about the circle centre.
                Affine2D transform = !_RotateObjects
                    ? Affine2D.Translate(_Radius * (Math.Cos(angle) - 1.0), _Radius * Math.Sin(angle))
                    : Affine2D.Translate(circleCenterX, circleCenterY)
                        .Multiply(Affine2D.RotSkewMirror(angle, 0.0, 0.0, false, false))
                        .Multiply(Affine2D.Translate(-circleCenterX, -circleCenterY));
                transforms.Add(ResidualTransform.Matrix.Multiply(transform).Multiply(moveToOrigin));
            }
            return transforms;
        }
        finally
        {
            serialState?.Restore();
        }
    }

    /// <summary>
    /// Delegates to UnmappedFillDisplayGeometry.BuildNativeArray. It passes the unit builder, a
    /// fresh serial state, the copy angles (just 0 for a single instance) and a per-copy transform.
    /// The local center is shared by the last two lambdas: the unit callback stores the unit centre
    /// and the transform lambda reads it. It starts at the origin, so each copy uses the most
    /// recently reported centre.
    /// </summary>
    internal TopoDS_Shape? CreateDisplayBRep(Func<TopoDS_Shape?> sourceFactory)
    {
        var center = Pnt.Origin;
        return UnmappedFillDisplayGeometry.BuildNativeArray(
            sourceFactory,
            _BuildUnitBRep,
            AutoTextShapeTraversal.CreateArraySerialState(SourceShape, _ProtectSerialText),
            _TotalCount > 1 ? EnumerateCopyAngles() : new[] { 0.0 },
            (unit, angle) => _TotalCount <= 1
                ? unit
                : CreateTransformedCopy(unit, angle, center.X - _Radius, center.Y, center.X, center.Y),
            ResidualTransform,
            unit =>
            {
                center = _UnitPlacementCenter(unit);
            });
    }

    /// <summary>
    /// Calls visit with the source shape and its full matrix for each displayed copy, skipping
    /// copies dropped by SkipsReferencedOriginal. Serial index 0 is applied once up front, so the
    /// loop applies only indices from 1 on. index counts skipped copies too.
    /// </summary>
    internal void VisitDisplayCopies(Action<Shape, Affine2D> visit)
    {
        var serialState = AutoTextShapeTraversal.CreateArraySerialState(
            SourceShape, _ProtectSerialText);
        try
        {
            serialState?.Apply(0);
            // The ring centre is found once for all copies, from pre-residual unit bounds or else
            // by building the unit.
            var unitCenter = ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(
                this, SourceShape, out var unitBounds)
                ? new Pnt(
                    (unitBounds.XMin + unitBounds.XMax) * 0.5,
                    (unitBounds.YMin + unitBounds.YMax) * 0.5,
                    0)
                : _UnitPlacementCenter(_BuildUnitBRep(GetArraySourceBRep())!);
            var circleCenterX = unitCenter.X - _Radius;
            var circleCenterY = unitCenter.Y;
            var index = 0;
            foreach (var angleDeg in _TotalCount > 1
                ? EnumerateCopyAngles()
                : new[] { 0.0 })
            {
                if (index > 0)
                    serialState?.Apply(index);
                index++;
                if (SkipsReferencedOriginal(angleDeg)) continue;
                // The source centre is recomputed per copy, since that copy's serial text may
                // change its bounds.
                var source = ArrayPlacement2D.TryGetSourceBounds(
                    this, SourceShape, out var sourceBounds)
                    ? new Pnt(
                        (sourceBounds.XMin + sourceBounds.XMax) * 0.5,
                        (sourceBounds.YMin + sourceBounds.YMax) * 0.5,
                        0)
                    : _SourcePlacementCenter(GetArraySourceBRep());
                var moveToOrigin = ArrayAffineMath.Unit(this, source.X, source.Y);
                double angle = angleDeg * Math.PI / 180.0;
                // A single instance gets identity motion, leaving the residual over the unit
                // matrix.
                Affine2D copyMotion = _TotalCount <= 1
                    ? Affine2D.Identity
                    : !_RotateObjects
                        ? Affine2D.Translate(
                            _Radius * (Math.Cos(angle) - 1.0), _Radius * Math.Sin(angle))
                        : Affine2D.Translate(circleCenterX, circleCenterY)
                            .Multiply(Affine2D.RotSkewMirror(
                                angle, 0.0, 0.0, false, false))
                            .Multiply(Affine2D.Translate(
                                -circleCenterX, -circleCenterY));
                visit(SourceShape,
                    ResidualTransform.Matrix.Multiply(copyMotion).Multiply(moveToOrigin));
            }
        }
        finally
        {
            serialState?.Restore();
        }
    }

    /// <summary>
    /// Yields count angles in degrees, start + i·step·direction, without wrapping into 0..360.
    /// Three uneven copies with ObjectAngle 30 and StartAngle 10, clockwise, give 10, -20, -50.
    /// Four even copies counter-clockwise from 0 give 0, 90, 180, 270.
    /// </summary>
    internal IEnumerable<double> EnumerateCopyAngles()
    {
        // Max keeps count at least 1 even when _TotalCount was written directly by
        // InstallPreparedArrayValues.
        var count = Math.Max(1, _TotalCount);
        var stepDeg = _EvenDistribution ? (360.0 / count) : _ObjectAngle;
        var direction = _CounterClockwise ? 1.0 : -1.0;
        for (int i = 0; i < count; i++)
            yield return _StartAngle + i * stepDeg * direction;
    }

    /// <summary>
    /// True only for multi-copy arrays whose predecessor is a BodyShapeOperand, and only for an
    /// angle within 1e-6 of a multiple of 360, where the copy coincides with the unit. So 720 and
    /// -360 are skipped, 359.9999995 is skipped, and 359.9 is not.
    /// </summary>
    internal bool SkipsReferencedOriginal(double angle)
    {
        if (_TotalCount <= 1 || Predecessor is not BodyShapeOperand)
            return false;
        // C# % keeps the dividend's sign, so negative angles are shifted up: -90 becomes 270.
        var normalized = angle % 360.0;
        if (normalized < 0.0) normalized += 360.0;
        return normalized < 1e-6 || normalized > 359.999999;
    }

    /// <summary>
    /// Angles of the copies actually drawn, in enumeration order. The polyline and hatch paths use
    /// it; they apply no serial text, so they need no index alignment.
    /// </summary>
    private List<double> GetDirectCopyAngles()
    {
        var angles = new List<double>(Math.Max(1, _TotalCount));
        foreach (var angle in EnumerateCopyAngles())
        {
            if (!SkipsReferencedOriginal(angle)) angles.Add(angle);
        }
        return angles;
    }

    /// <summary>
    /// Rigid part of the unit transform: rotation by _UnitRotation about the source centre, then
    /// the offset, because t.Multiplied(trsf) puts the offset after the rotation. When there is a
    /// rotation, calling it also updates _OutlineDisplayUnitCenter.
    /// </summary>
    private Trsf _UnitRigidTrsf(TopoDS_Shape sourceShape)
    {
        var trsf = new Trsf();
        if (Math.Abs(_UnitRotation) > 1e-9)
        {
            var center = _SourcePlacementCenter(sourceShape);
            var rot = new Trsf();
            rot.SetRotation(new Ax1(center, new Dir(0, 0, 1)), _UnitRotation);
            trsf = rot.Multiplied(trsf);
        }
        if (Math.Abs(_UnitOffsetX) > 1e-9 || Math.Abs(_UnitOffsetY) > 1e-9)
        {
            var t = new Trsf();
            t.SetTranslation(new Vec(_UnitOffsetX, _UnitOffsetY, 0));
            trsf = t.Multiplied(trsf);
        }
        return trsf;
    }

    /// <summary>
    /// Resets _OutlineDisplayUnitCenter, so it stays at the origin unless _BuildBaseUnitBRep
    /// measures the source centre, then applies UnitAdjustment on top of the base unit.
    /// </summary>
    private TopoDS_Shape? _BuildUnitBRep(TopoDS_Shape sourceShape)
    {
        _OutlineDisplayUnitCenter = Pnt.Origin;
        return ArrayAffineMath.Apply(_BuildBaseUnitBRep(sourceShape), UnitAdjustment);
    }

    /// <summary>
    /// Returns the source itself when every unit parameter is within 1e-9 of neutral, and returns
    /// null only for a null source.
    /// </summary>
    private TopoDS_Shape? _BuildBaseUnitBRep(TopoDS_Shape sourceShape)
    {
        if (sourceShape == null) return null;
        bool hasRot = Math.Abs(_UnitRotation) > 1e-9;
        bool hasSkew = Math.Abs(_UnitSkewX) > 1e-9 || Math.Abs(_UnitSkewY) > 1e-9;
        bool hasMirror = _UnitMirrorX || _UnitMirrorY;
        bool hasOffset = Math.Abs(_UnitOffsetX) > 1e-9 || Math.Abs(_UnitOffsetY) > 1e-9;
        if (!hasRot && !hasSkew && !hasMirror && !hasOffset)
            return sourceShape;

        // Skew/mirror need a general affine transform (BRepBuilderAPI_Transform handles rigid motions only)
        if (hasSkew || hasMirror)
        {
            // When the general affine returns null, control falls through to the rigid path below.
            var affineShape = _ApplyUnitAffine(sourceShape);
            if (affineShape != null) return affineShape;
        }

        var trsf = new Trsf();
        if (hasRot)
        {
            // The rotation is about the source's placement centre, so the unit turns in place.
            var srcCenter = _SourcePlacementCenter(sourceShape);
            trsf.SetRotation(new Ax1(srcCenter, new Dir(0, 0, 1)), _UnitRotation);
        }
        if (hasOffset)
        {
            var t = new Trsf();
            t.SetTranslation(new Vec(_UnitOffsetX, _UnitOffsetY, 0));
            // The offset is composed after the rotation: rotate first, then translate.
            trsf = t.Multiplied(trsf);
        }

        var xf = new BRepBuilderAPI_Transform(sourceShape, trsf, Copy: false);
        // A failed transform returns the source unchanged rather than null.
        if (!xf.IsDone()) return sourceShape;
        return xf.Shape();
    }

    /// <summary>
    /// Midpoint in X and Y of the optimal OCCT bounding box; Z is dropped.
    /// </summary>
    private static Pnt _BBoxCenter(TopoDS_Shape shape)
    {
        var box = new Bnd_Box();
        BRepBndLib.AddOptimal(shape, box);
        double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
        box.Get(ref x1, ref y1, ref z1, ref x2, ref y2, ref z2);
        return new Pnt((x1 + x2) / 2.0, (y1 + y2) / 2.0, 0);
    }

    /// <summary>
    /// Also updates _OutlineDisplayUnitCenter through _SourcePlacementCenter.
    /// </summary>
    public Pnt GetSourceBBoxCenter()
    {
        var bRep = GetArraySourceBRep();
        return _SourcePlacementCenter(bRep);
    }

    /// <summary>
    /// Builds P' = M(P - C) + C + offset as a gp_GTrsf. Example: a 90-degree rotation with no skew
    /// or mirror and C = (5, 0) gives M = [0, -1; 1, 0] and t = (5, 0) - (0, 5) = (5, -5), so (6,
    /// 0) maps to (5, 1), a turn about C.
    /// </summary>
    private TopoDS_Shape? _ApplyUnitAffine(TopoDS_Shape sourceShape)
    {
        var srcCenter = _SourcePlacementCenter(sourceShape);

        double kx = Math.Tan(_UnitSkewX);
        double ky = Math.Tan(_UnitSkewY);

        // MirrorX(true) = x -> -x, MirrorY = y -> -y.
        double mx = _UnitMirrorX ? -1.0 : 1.0;
        double my = _UnitMirrorY ? -1.0 : 1.0;

        // P' = M * (P - C) + C + unitOffset
        // M = Rotation * Skew * Mirror
        double c = Math.Cos(_UnitRotation);
        double s = Math.Sin(_UnitRotation);

        // Rotation = [c, -s; s, c]
        // Skew = [1, kx; ky, 1]
        // Mirror = [mx, 0; 0, my]

        double m00 = mx * (c - s * ky);
        // These entries, with m00 on the line above, are R·S·Mirror multiplied out. The mirror
        // scales columns, so mx sits in column 0 and my in column 1.
        double m01 = my * (c * kx - s);
        double m10 = mx * (s + c * ky);
        double m11 = my * (s * kx + c);

        // The translation is chosen so C maps to C + offset: t = C - M·C + offset.
        double tx = srcCenter.X - (m00 * srcCenter.X + m01 * srcCenter.Y) + _UnitOffsetX;
        double ty = srcCenter.Y - (m10 * srcCenter.X + m11 * srcCenter.Y) + _UnitOffsetY;

        // gp_GTrsf takes 1-based (row, column) indices with column 4 as the translation; the Z row
        // is left as identity.
        var xform = new gp_GTrsf();
        xform.SetValue(1, 1, m00); xform.SetValue(1, 2, m01); xform.SetValue(1, 4, tx);
        xform.SetValue(2, 1, m10); xform.SetValue(2, 2, m11); xform.SetValue(2, 4, ty);
        return ArrayAffineMath.TryTransformNative(sourceShape, xform);
    }


    /// <summary>
    /// Builds a ring array on targetBody from sourceBody's shape. Fields are set directly, so there
    /// is no undo or notification, and TotalCount is only raised to 1, not capped. Returns null
    /// when targetBody or sourceBody's shape is missing, or when AddShape refuses the new shape.
    /// </summary>
    public static RingArrayShape? Create(
        Body targetBody,
        Body sourceBody,
        double radius,
        int totalCount,
        double startAngle = 0.0,
        double objectAngle = 30.0,
        bool evenDistribution = true,
        bool rotateObjects = false,
        bool counterClockwise = true)
    {
        if (targetBody == null || sourceBody?.Shape == null) return null;

        var shape = new RingArrayShape
        {
            _Radius = radius,
            _TotalCount = Math.Max(1, totalCount),
            _StartAngle = startAngle,
            _ObjectAngle = objectAngle,
            _EvenDistribution = evenDistribution,
            _RotateObjects = rotateObjects,
            _CounterClockwise = counterClockwise,
        };

        var sourceShape = sourceBody.Shape;
        if (!targetBody.AddShape(shape, true)) return null;
        // Predecessor is set after AddShape. Across bodies the source is wrapped in a
        // BodyShapeOperand, which enables SkipsReferencedOriginal and the single-instance shortcut
        // in GetArraySourceBRep. Within one body the source shape itself is the predecessor.
        shape.Predecessor = targetBody != sourceBody
            ? new BodyShapeOperand(sourceBody, null) : sourceShape;
        return shape;
    }

    /// <summary>
    /// The source as a 2D display provider, whether operand 0 is a Shape or a BodyShapeOperand.
    /// Null when it is neither or does not implement IDisplay2DProvider.
    /// </summary>
    private IDisplay2DProvider? GetSourceProvider() =>
        (Operands is { Count: > 0 }
            ? Operands[0] as Shape ?? (Operands[0] as BodyShapeOperand)?.Shape
            : null) as IDisplay2DProvider;

    /// <summary>
    /// Same operand resolution without the interface filter; the placement and serial-state helpers
    /// take this value.
    /// </summary>
    public Shape? SourceShape =>
        Operands is { Count: > 0 }
            ? Operands[0] as Shape ?? (Operands[0] as BodyShapeOperand)?.Shape
            : null;

    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines() => GetTransformedDisplayPolylines(false);

    /// <summary>
    /// Flattens the contour sets into one polyline list.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance) =>
        GetBooleanContourSets(localTolerance).SelectMany(set => set).ToArray();

    /// <summary>
    /// Uses a default closure tolerance of 1e-7.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(double localTolerance) =>
        GetBooleanContourSets(localTolerance, 1e-7);

    /// <summary>
    /// Tessellates the source through its provider and applies the unit transform by hand. It then
    /// places each drawn copy and applies ResidualTransform, returning one contour set per source
    /// set per drawn copy. A bad source, a null or empty polyline, or more than 2,000,000 vertices
    /// in total gives an empty result rather than a partial one.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
        double localTolerance, double localClosureTolerance)
    {
        if (GetSourceProvider() is not IDisplay2DProvider provider)
            return Array.Empty<IReadOnlyList<Pnt2d[]>>();

        // Same unit matrix as _ApplyUnitAffine, named m11..m22 here.
        double c = Math.Cos(_UnitRotation), s = Math.Sin(_UnitRotation);
        double kx = Math.Tan(_UnitSkewX), ky = Math.Tan(_UnitSkewY);
        double mx = _UnitMirrorX ? -1.0 : 1.0, my = _UnitMirrorY ? -1.0 : 1.0;
        double m11 = mx * (c - s * ky), m12 = my * (c * kx - s);
        double m21 = mx * (s + c * ky), m22 = my * (s * kx + c);
        var nativeTransform = ResidualTransform.Matrix;
        var adjustment = UnitAdjustment.Matrix;

        // Moves the located source sets around the centre of their own bounds, applies the matrix
        // and offset, then UnitAdjustment. Returns null if the sets are empty, any point is
        // non-finite, or any set or polyline is null or empty.
        List<IReadOnlyList<Pnt2d[]>>? BuildUnit(IReadOnlyList<IReadOnlyList<Pnt2d[]>> sourceSets)
        {
            sourceSets = ArrayPlacement2D.LocateSourceContourSets(this, sourceSets);
            if (sourceSets == null || sourceSets.Count == 0) return null;
            if (!TryGetBooleanBounds(
                    sourceSets.SelectMany(set => set ?? Array.Empty<Pnt2d[]>()).ToArray(),
                    out double minX, out double minY, out double maxX, out double maxY))
                return null;
            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;
            var unitSets = new List<IReadOnlyList<Pnt2d[]>>(sourceSets.Count);
            foreach (var set in sourceSets)
            {
                if (set == null || set.Count == 0) return null;
                var unitSet = new List<Pnt2d[]>(set.Count);
                foreach (var sp in set)
                {
                    if (sp == null || sp.Length == 0) return null;
                    var unitPoly = new Pnt2d[sp.Length];
                    for (int i = 0; i < sp.Length; i++)
                    {
                        double lx = sp[i].X - centerX;
                        double ly = sp[i].Y - centerY;
                        unitPoly[i] = ArrayAffineMath.Point(adjustment,
                            m11 * lx + m12 * ly + centerX + _UnitOffsetX,
                            m21 * lx + m22 * ly + centerY + _UnitOffsetY);
                    }
                    unitSet.Add(unitPoly);
                }
                unitSets.Add(unitSet);
            }
            return unitSets;
        }

        // The requested tolerances are adjusted in turn for the residual, the adjustment and then
        // the unit matrix. The final values are the ones the source provider is asked to
        // tessellate at.
        localTolerance = ManagedCurveTessellator.GetLocalTolerance(nativeTransform.M11, nativeTransform.M12,
            nativeTransform.M21, nativeTransform.M22, localTolerance);
        localClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(nativeTransform.M11, nativeTransform.M12,
            nativeTransform.M21, nativeTransform.M22, localClosureTolerance);
        localTolerance = ManagedCurveTessellator.GetLocalTolerance(adjustment.M11, adjustment.M12,
            adjustment.M21, adjustment.M22, localTolerance);
        localClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(adjustment.M11, adjustment.M12,
            adjustment.M21, adjustment.M22, localClosureTolerance);
        double sourceTolerance = ManagedCurveTessellator.GetLocalTolerance(m11, m12, m21, m22, localTolerance);
        double sourceClosure = ManagedCurveTessellator.GetStrictLocalTolerance(m11, m12, m21, m22, localClosureTolerance);
        // The negated comparison also catches NaN.
        if (!(sourceClosure > 0.0)) return Array.Empty<IReadOnlyList<Pnt2d[]>>();

        var serialState = AutoTextShapeTraversal.CreateArraySerialState(SourceShape, _ProtectSerialText);
        try
        {
            // Copy 0 is built here and reused in the loop, so index 0 is not rebuilt.
            serialState?.Apply(0);
            var unit = BuildUnit(provider.GetBooleanContourSets(sourceTolerance, sourceClosure));
            if (unit == null || unit.Count == 0) return Array.Empty<IReadOnlyList<Pnt2d[]>>();
            if (_TotalCount <= 1)
            {
                // Single instance: each set gets ResidualTransform and the unit is returned.
                foreach (var set in unit) ArrayAffineMath.Apply(set, ResidualTransform);
                return unit;
            }
            // Here the ring centre comes from the bounds of the built unit contours, not from
            // ArrayPlacement2D.
            ComputeSourceCenter(unit.SelectMany(set => set).ToArray(), out double srcCx, out double srcCy);

            double circleCenterX = srcCx - _Radius, circleCenterY = srcCy;
            var results = new List<IReadOnlyList<Pnt2d[]>>();
            long vertices = 0;
            int copyIndex = 0;
            foreach (var angleDeg in EnumerateCopyAngles())
            {
            // Skipped copies still apply their serial index and build their contours before
            // continuing, so the indices stay aligned.
            serialState?.Apply(copyIndex);
            bool skip = SkipsReferencedOriginal(angleDeg);
            var sources = copyIndex == 0 ? unit : BuildUnit(provider.GetBooleanContourSets(sourceTolerance, sourceClosure));
            copyIndex++;
            if (skip) continue;
            if (sources == null || sources.Count == 0) return Array.Empty<IReadOnlyList<Pnt2d[]>>();
            var ang = angleDeg * Math.PI / 180.0;
            var ca = Math.Cos(ang); var sa = Math.Sin(ang);
            double targetCenterX = circleCenterX + _Radius * ca;
            double targetCenterY = circleCenterY + _Radius * sa;
            double dx = targetCenterX - srcCx;
            double dy = targetCenterY - srcCy;

            foreach (var set in sources)
            {
                var moved = new List<Pnt2d[]>(set.Count);
                foreach (var sp in set)
                {
                    if (sp == null || sp.Length == 0) return Array.Empty<IReadOnlyList<Pnt2d[]>>();
                    // checked makes a long overflow throw, though the 2,000,000 cap returns empty
                    // long before that.
                    vertices = checked(vertices + sp.Length);
                    if (vertices > 2_000_000) return Array.Empty<IReadOnlyList<Pnt2d[]>>();
                    var r = new Pnt2d[sp.Length];
                    for (int i = 0; i < sp.Length; i++)
                    {
                        var p = sp[i];
                        // A turn about the circle centre by the copy angle, or the same
                        // translation as the BRep path.
                        r[i] = _RotateObjects
                            ? new Pnt2d(circleCenterX + ca * (p.X - circleCenterX) - sa * (p.Y - circleCenterY), circleCenterY + sa * (p.X - circleCenterX) + ca * (p.Y - circleCenterY))
                            : new Pnt2d(p.X + dx, p.Y + dy);
                    }
                    ArrayAffineMath.Apply(r, ResidualTransform);
                    moved.Add(r);
                }
                results.Add(moved);
            }
        }
        return results;
        }
        finally { serialState?.Restore(); }
    }

    /// <summary>
    /// Returns false when any point is non-finite, or when there are no points at all, since min
    /// then stays above max.
    /// </summary>
    private static bool TryGetBooleanBounds(
        IReadOnlyList<Pnt2d[]> polylines,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        minX = minY = double.MaxValue;
        maxX = maxY = double.MinValue;
        foreach (var polyline in polylines ?? Array.Empty<Pnt2d[]>())
            foreach (var point in polyline ?? Array.Empty<Pnt2d>())
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                    return false;
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
        return minX <= maxX && minY <= maxY;
    }

    /// <summary>
    /// Visible outlines only, passed through DashedPolyline2DHelper.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayOutlines()
    {
        var polys = GetTransformedDisplayPolylines(true);
        return DashedPolyline2DHelper.Apply(this, polys);
    }

    /// <summary>
    /// Polyline counterpart of MakeInternal. It applies the unit transform by hand about the
    /// source-bounds centre, places copies for GetDirectCopyAngles, then applies ResidualTransform.
    /// Null or empty source polylines are skipped, not fatal, and missing source bounds give an
    /// empty list.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> GetTransformedDisplayPolylines(bool visibleOutlinesOnly)
    {
        var provider = GetSourceProvider();
        if (provider == null) return Array.Empty<Pnt2d[]>();

        var sourcePolys = ArrayPlacement2D.LocateSourcePolylines(
            this, visibleOutlinesOnly
                ? provider.GetDisplayOutlines()
                : provider.GetDisplayPolylines());

        if (sourcePolys == null || sourcePolys.Count == 0) return Array.Empty<Pnt2d[]>();

        if (!ArrayPlacement2D.TryGetSourceBounds(this, SourceShape, out var bounds))
            return Array.Empty<Pnt2d[]>();

        double cx = (bounds.XMin + bounds.XMax) / 2;
        double cy = (bounds.YMin + bounds.YMax) / 2;
        double c = Math.Cos(_UnitRotation);
        double s = Math.Sin(_UnitRotation);
        double kx = Math.Tan(_UnitSkewX);
        double ky = Math.Tan(_UnitSkewY);
        double mx = _UnitMirrorX ? -1.0 : 1.0;
        double my = _UnitMirrorY ? -1.0 : 1.0;

        // Step 1: compute unit boundary (applies rotation, skew, mirror, and unit offset)
        var unitPolys = new List<Pnt2d[]>(sourcePolys.Count);
        foreach (var poly in sourcePolys)
        {
            if (poly == null || poly.Length == 0) continue;
            var unitPoly = new Pnt2d[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i];
                // Mirror, then skew, then rotation, then offset and UnitAdjustment: the same order
                // as R·S·Mirror in _ApplyUnitAffine.
                double lx = mx * (p.X - cx);
                double ly = my * (p.Y - cy);
                double skewX = lx + kx * ly;
                double skewY = ly + ky * lx;
                double rotX = c * skewX - s * skewY;
                double rotY = s * skewX + c * skewY;
                unitPoly[i] = ArrayAffineMath.Point(
                    UnitAdjustment.Matrix,
                    rotX + cx + _UnitOffsetX,
                    rotY + cy + _UnitOffsetY);
            }
            unitPolys.Add(unitPoly);
        }

        // Single instance: residual only, no circle.
        if (_TotalCount <= 1)
        {
            ArrayAffineMath.Apply(unitPolys, ResidualTransform);
            return unitPolys;
        }

        // The ring centre uses pre-residual unit bounds; without them nothing is drawn.
        if (!ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(this, SourceShape, out var unitBounds))
            return Array.Empty<Pnt2d[]>();

        double srcCenterX = (unitBounds.XMin + unitBounds.XMax) * 0.5;
        double srcCenterY = (unitBounds.YMin + unitBounds.YMax) * 0.5;
        double circleCenterX = srcCenterX - _Radius;
        double circleCenterY = srcCenterY;

        var copyAngles = GetDirectCopyAngles();
        // Exact capacity of unit polylines × drawn copies, checked so an overflow throws instead
        // of wrapping.
        var result = new List<Pnt2d[]>(checked(unitPolys.Count * copyAngles.Count));
        foreach (var angleDeg in copyAngles)
        {
            double angleRad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(angleRad);
            double sa = Math.Sin(angleRad);
            double targetCenterX = circleCenterX + _Radius * ca;
            double targetCenterY = circleCenterY + _Radius * sa;
            double dx = targetCenterX - srcCenterX;
            double dy = targetCenterY - srcCenterY;

            foreach (var unitPoly in unitPolys)
            {
                if (unitPoly == null || unitPoly.Length == 0) continue;
                var movedPoly = new Pnt2d[unitPoly.Length];
                if (_RotateObjects)
                {
                    for (int i = 0; i < unitPoly.Length; i++)
                    {
                        var p = unitPoly[i];
                        double origPx = p.X - circleCenterX;
                        double origPy = p.Y - circleCenterY;
                        movedPoly[i] = new Pnt2d(
                            circleCenterX + ca * origPx - sa * origPy,
                            circleCenterY + sa * origPx + ca * origPy);
                    }
                }
                else
                {
                    for (int i = 0; i < unitPoly.Length; i++)
                    {
                        var p = unitPoly[i];
                        movedPoly[i] = new Pnt2d(p.X + dx, p.Y + dy);
                    }
                }
                result.Add(movedPoly);
            }
        }
        // The residual is applied once over the whole result.
        ArrayAffineMath.Apply(result, ResidualTransform);
        return result;
    }

    /// <summary>
    /// Transforms the source's hatch segments the same way as the outlines. Hatches are returned
    /// only when the source yields hatches, display polylines and source bounds. A
    /// FlatHatchSegments input keeps that packed form on output; any other input goes through the
    /// per-polyline path.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
    {
        var provider = GetSourceProvider();
        if (provider == null) return Array.Empty<Pnt2d[]>();

        var sourceHatches = ArrayPlacement2D.LocateSourcePolylines(
            this, provider.GetDisplayHatches());
        if (sourceHatches == null || sourceHatches.Count == 0)
            return Array.Empty<Pnt2d[]>();
        var sourcePolys = ArrayPlacement2D.LocateSourcePolylines(
            this, provider.GetDisplayPolylines());
        if (sourcePolys == null || sourcePolys.Count == 0)
            return Array.Empty<Pnt2d[]>();

        if (!ArrayPlacement2D.TryGetSourceBounds(this, SourceShape, out var bounds))
            return Array.Empty<Pnt2d[]>();

        double cx = (bounds.XMin + bounds.XMax) / 2;
        double cy = (bounds.YMin + bounds.YMax) / 2;
        double c = Math.Cos(_UnitRotation);
        double s = Math.Sin(_UnitRotation);
        double kx = Math.Tan(_UnitSkewX);
        double ky = Math.Tan(_UnitSkewY);
        double mx = _UnitMirrorX ? -1.0 : 1.0;
        double my = _UnitMirrorY ? -1.0 : 1.0;

        var unitHatches = new List<Pnt2d[]>(sourcePolys.Count);
        foreach (var poly in sourcePolys)
        {
            if (poly == null || poly.Length == 0) continue;
            var unitPoly = new Pnt2d[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i];
                double lx = mx * (p.X - cx);
                double ly = my * (p.Y - cy);
                double skewX = lx + kx * ly;
                double skewY = ly + ky * lx;
                double rotX = c * skewX - s * skewY;
                double rotY = s * skewX + c * skewY;
                unitPoly[i] = ArrayAffineMath.Point(
                    UnitAdjustment.Matrix,
                    rotX + cx + _UnitOffsetX,
                    rotY + cy + _UnitOffsetY);
            }
            unitHatches.Add(unitPoly);
        }

        // The ring centre comes from pre-residual unit bounds, as in the outline path, so hatches
        // and outlines are placed by the same centre.
        if (!ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(this, SourceShape, out var unitBounds))
            return Array.Empty<Pnt2d[]>();

        double srcCenterX = (unitBounds.XMin + unitBounds.XMax) * 0.5;
        double srcCenterY = (unitBounds.YMin + unitBounds.YMax) * 0.5;
        double circleCenterX = srcCenterX - _Radius;
        double circleCenterY = srcCenterY;

        // Flat hatches are interleaved x, y doubles; each pair gets the same unit transform as a
        // polyline point.
        if (sourceHatches is FlatHatchSegments flat)
        {
            var flatSource = flat.Flat;
            var flatUnit = new double[flatSource.Length];
            for (int i = 0; i < flatSource.Length; i += 2)
            {
                double p0 = mx * (flatSource[i] - cx), p1 = my * (flatSource[i + 1] - cy);
                double sx0 = p0 + kx * p1, sy1 = p1 + ky * p0;
                var p = ArrayAffineMath.Point(UnitAdjustment.Matrix,
                    c * sx0 - s * sy1 + cx + _UnitOffsetX, s * sx0 + c * sy1 + cy + _UnitOffsetY);
                flatUnit[i] = p.X; flatUnit[i + 1] = p.Y;
            }
            if (_TotalCount <= 1)
            {
                ArrayAffineMath.Apply(flatUnit, ResidualTransform);
                return new FlatHatchSegments(flatUnit);
            }
            var flatAngles = GetDirectCopyAngles();
            // Copies are laid end to end, with out2 as the write cursor: 2 segments (8 doubles)
            // and 3 drawn copies give 24 doubles.
            var flatResult = new double[checked(flatUnit.Length * flatAngles.Count)];
            int out2 = 0;
            foreach (var angleDeg in flatAngles)
            {
                var ang = angleDeg * Math.PI / 180.0;
                double ca = Math.Cos(ang), sa = Math.Sin(ang);
                double targetCenterX = circleCenterX + _Radius * ca;
                double targetCenterY = circleCenterY + _Radius * sa;
                double dx = targetCenterX - srcCenterX, dy = targetCenterY - srcCenterY;
                for (int i = 0; i < flatUnit.Length; i += 2)
                    if (_RotateObjects)
                    {
                        // A turn about the circle centre, as in the polyline path.
                        double behindX = flatUnit[i] - circleCenterX, behindY = flatUnit[i + 1] - circleCenterY;
                        flatResult[out2++] = circleCenterX + ca * behindX - sa * behindY;
                        flatResult[out2++] = circleCenterY + sa * behindX + ca * behindY;
                    }
                    else { flatResult[out2++] = flatUnit[i] + dx; flatResult[out2++] = flatUnit[i + 1] + dy; }
            }
            ArrayAffineMath.Apply(flatResult, ResidualTransform);
            return new FlatHatchSegments(flatResult);
        }

        // Non-flat hatches: each hatch polyline gets the unit transform, and null or empty ones
        // are dropped.
        var unitHatchesOut = new List<Pnt2d[]>(sourceHatches.Count);
        foreach (var poly in sourceHatches)
        {
            if (poly == null || poly.Length == 0) continue;
            var unitPoly = new Pnt2d[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i];
                double lx = mx * (p.X - cx);
                double ly = my * (p.Y - cy);
                double skewX = lx + kx * ly;
                double skewY = ly + ky * lx;
                double rotX = c * skewX - s * skewY;
                double rotY = s * skewX + c * skewY;
                unitPoly[i] = ArrayAffineMath.Point(
                    UnitAdjustment.Matrix,
                    rotX + cx + _UnitOffsetX,
                    rotY + cy + _UnitOffsetY);
            }
            unitHatchesOut.Add(unitPoly);
        }

        if (_TotalCount <= 1)
        {
            ArrayAffineMath.Apply(unitHatchesOut, ResidualTransform);
            return unitHatchesOut;
        }

        // Placement per drawn copy matches GetTransformedDisplayPolylines.
        var copyAngles = GetDirectCopyAngles();
        var result = new List<Pnt2d[]>(checked(unitHatchesOut.Count * copyAngles.Count));
        foreach (var angleDeg in copyAngles)
        {
            double angleRad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(angleRad);
            double sa = Math.Sin(angleRad);
            double targetCenterX = circleCenterX + _Radius * ca;
            double targetCenterY = circleCenterY + _Radius * sa;
            double dx = targetCenterX - srcCenterX;
            double dy = targetCenterY - srcCenterY;

            foreach (var unitPoly in unitHatchesOut)
            {
                if (unitPoly == null || unitPoly.Length == 0) continue;
                var movedPoly = new Pnt2d[unitPoly.Length];
                if (_RotateObjects)
                {
                    for (int i = 0; i < unitPoly.Length; i++)
                    {
                        var p = unitPoly[i];
                        double origPx = p.X - circleCenterX;
                        double origPy = p.Y - circleCenterY;
                        movedPoly[i] = new Pnt2d(
                            circleCenterX + ca * origPx - sa * origPy,
                            circleCenterY + sa * origPx + ca * origPy);
                    }
                }
                else
                {
                    for (int i = 0; i < unitPoly.Length; i++)
                    {
                        var p = unitPoly[i];
                        movedPoly[i] = new Pnt2d(p.X + dx, p.Y + dy);
                    }
                }
                result.Add(movedPoly);
            }
        }
        ArrayAffineMath.Apply(result, ResidualTransform);
        return result;
    }

    /// <summary>
    /// Follows the source provider, and is false when there is none.
    /// </summary>
    public bool SupportsDirectHatch => GetSourceProvider()?.SupportsDirectHatch ?? false;

    /// <summary>
    /// Union of the per-polyline boxes of the full display polylines. Empty polylines are skipped,
    /// and no polylines give DisplayBounds2D.Empty.
    /// </summary>
    public DisplayBounds2D GetDisplayBounds()
    {
        var polys = GetDisplayPolylines();
        var bounds = DisplayBounds2D.Empty;
        foreach (var poly in polys)
        {
            if (poly == null || poly.Length == 0) continue;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var pt in poly)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
            }
            bounds = bounds.Union(new DisplayBounds2D(minX, minY, maxX, maxY));
        }
        return bounds;
    }

    /// <summary>
    /// Centre of the bounds of all points, skipping null polylines; with no points it reports (0,
    /// 0).
    /// </summary>
    private static void ComputeSourceCenter(IReadOnlyList<Pnt2d[]> polys, out double cx, out double cy)
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var poly in polys)
        {
            if (poly == null) continue;
            foreach (var pt in poly)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
            }
        }
        if (minX > maxX) { cx = 0; cy = 0; return; }
        cx = (minX + maxX) / 2.0;
        cy = (minY + maxY) / 2.0;
    }
}

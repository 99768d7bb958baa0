/*
 * Builds a grid, custom-point or single-copy array of a source shape. Each copy is first shaped as
 * a unit (mirror, skew, rotation about the source center, offset, then UnitAdjustment), then moved
 * to its grid or custom position, and the whole result finally receives ResidualTransform. The
 * same sequence is repeated in several forms: native BRep construction in MakeInternal, transform
 * lists, display-capture placements, 2D display polylines and hatches, and boolean contour sets.
 * These paths must stay consistent with one another. When the source carries serial auto-text, a
 * serial state is applied for each copy index and restored in a finally block, so each copy can
 * see different source geometry. The setters record undo and invalidate, except for the direct
 * field writes used at creation, install and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Matrix array producing Columns × Rows copies of a source shape.
/// Supports unit parameters applied per copy before placement.
/// </summary>
[SerializeType]
public sealed class MatrixArrayShape : ModifierBase2D, IEngravable, IUnitArrayShape, IDisplay2DProvider
{
    /// <summary>
    /// ResidualTransform is the outermost step. MakeInternal applies it to the finished compound,
    /// and the transform, visitor, polyline and contour paths multiply it in last.
    /// </summary>
    private ArrayAffine2D _ResidualTransform = ArrayAffine2D.Identity;
    /// <summary>
    /// UnitAdjustment is applied to every unit after its offset, rotation, skew and mirror, and
    /// before the copy's grid translation (see _BuildUnitBRep and the display point formulas).
    /// </summary>
    private ArrayAffine2D _UnitAdjustment = ArrayAffine2D.Identity;
    [SerializeMember] public ArrayAffine2D ResidualTransform
    {
        get => _ResidualTransform;
        set
        {
            value.Validate();
            // An equal value returns before undo is saved, so re-assigning the current transform
            // creates no undo entry and triggers no rebuild.
            if (_ResidualTransform.Equals(value)) return;
            SaveGeometryUndo();
            _ResidualTransform = value;
            Invalidate();
            RaiseGeometryPropertyChanged();
        }
    }
    [SerializeMember] public ArrayAffine2D UnitAdjustment
    {
        get => _UnitAdjustment;
        set
        {
            value.Validate();
            if (_UnitAdjustment.Equals(value)) return;
            SaveGeometryUndo();
            _UnitAdjustment = value;
            Invalidate();
            RaiseGeometryPropertyChanged();
        }
    }

    #region Serialized members

    private int _Columns = 1;
    /// <summary>
    /// The upper bound keeps Columns × Rows within MaxArrayInstances, using the current row count.
    /// Example: with 50 rows the cap is 10000 / 50 = 200, so assigning 300 stores 200. The lower
    /// bound is 1 in every case.
    /// </summary>
    [SerializeMember] public int Columns { get => _Columns; set { var v = Math.Clamp(value, 1, Math.Max(1, MaxArrayInstances / Math.Max(1, _Rows))); if (v != _Columns) { SaveUndo(nameof(Columns)); _Columns = v; Invalidate(); RaisePropertyChanged(); } } }

    private int _Rows = 1;
    /// <summary>
    /// The cap depends on the Columns value at the moment of assignment, so assignment order
    /// matters. Setting Columns to 200 first limits Rows to 10000 / 200 = 50.
    /// </summary>
    [SerializeMember] public int Rows { get => _Rows; set { var v = Math.Clamp(value, 1, Math.Max(1, MaxArrayInstances / Math.Max(1, _Columns))); if (v != _Rows) { SaveUndo(nameof(Rows)); _Rows = v; Invalidate(); RaisePropertyChanged(); } } }

    private double _ColumnSpacing = 10.0;
    /// <summary>
    /// Differences of 1e-9 or less are treated as no change. Spacing is only used in Matrix mode
    /// (see CopySpacingX).
    /// </summary>
    [SerializeMember] public double ColumnSpacing { get => _ColumnSpacing; set { if (Math.Abs(value - _ColumnSpacing) > 1e-9) { SaveUndo(nameof(ColumnSpacing)); _ColumnSpacing = value; Invalidate(); RaisePropertyChanged(); } } }

    private double _RowSpacing = 10.0;
    [SerializeMember] public double RowSpacing { get => _RowSpacing; set { if (Math.Abs(value - _RowSpacing) > 1e-9) { SaveUndo(nameof(RowSpacing)); _RowSpacing = value; Invalidate(); RaisePropertyChanged(); } } }

    private MatrixCopyOrder _CopyOrder = MatrixCopyOrder.ColumnsAsFirst;
    /// <summary>
    /// CopyOrder decides whether EnumerateCopyPositions walks rows of columns or columns of rows.
    /// This order fixes which copy index, and so which serial value, each position receives.
    /// </summary>
    [SerializeMember] public MatrixCopyOrder CopyOrder { get => _CopyOrder; set { if (value != _CopyOrder) { SaveUndo(nameof(CopyOrder)); _CopyOrder = value; Invalidate(); RaisePropertyChanged(); } } }

    private bool _BidirectionalOrder = true;
    /// <summary>
    /// When true, every odd row (or odd column) is walked backwards, which gives a serpentine
    /// order. See EnumerateCopyPositions.
    /// </summary>
    [SerializeMember] public bool BidirectionalOrder { get => _BidirectionalOrder; set { if (value != _BidirectionalOrder) { SaveUndo(nameof(BidirectionalOrder)); _BidirectionalOrder = value; Invalidate(); RaisePropertyChanged(); } } }

    [SerializeMember] public EngravingConfig Engraving { get; set; } = new();

    // Unit parameters
    private double _UnitOffsetX;
    /// <summary>
    /// Unit parameters use SaveGeometryUndo and geometry-change notifications, while the grid
    /// settings use named SaveUndo. The offset is added after rotation about the source center, so
    /// it moves the unit without changing the pivot.
    /// </summary>
    [SerializeMember] public double UnitOffsetX { get => _UnitOffsetX; set { if (Math.Abs(value - _UnitOffsetX) > 1e-9) { SaveGeometryUndo(); _UnitOffsetX = value; Invalidate(); RaiseGeometryPropertyChanged(); } } }

    private double _UnitOffsetY;
    [SerializeMember] public double UnitOffsetY { get => _UnitOffsetY; set { if (Math.Abs(value - _UnitOffsetY) > 1e-9) { SaveGeometryUndo(); _UnitOffsetY = value; Invalidate(); RaiseGeometryPropertyChanged(); } } }

    private double _UnitRotation;
    /// <summary>
    /// The angle is in radians. It feeds Math.Cos/Math.Sin and the OCCT rotation directly, and
    /// rotation is about the source placement center.
    /// </summary>
    [SerializeMember] public double UnitRotation { get => _UnitRotation; set { if (Math.Abs(value - _UnitRotation) > 1e-9) { SaveGeometryUndo(); _UnitRotation = value; Invalidate(); RaiseGeometryPropertyChanged(); } } }

    private double _UnitSkewX;
    [SerializeMember] public double UnitSkewX
    {
        get => _UnitSkewX;
        set
        {
            // A non-zero skew is refused with a warning when the source contains a vector union
            // object. A zero value always passes this check, so skew can still be cleared.
            if (Math.Abs(value) > 1e-12 && VectorUnionTransformGuard.ContainsVectorUnionObject(SourceShape))
            {
                VectorUnionTransformGuard.Warn();
                return;
            }
            // Written as a negated comparison so that a NaN value, whose difference compares
            // false, is ignored rather than stored. The same holds for the other tolerance-checked
            // setters.
            if (!(Math.Abs(value - _UnitSkewX) > 1e-9)) return;
            SaveGeometryUndo();
            _UnitSkewX = value;
            Invalidate();
            RaiseGeometryPropertyChanged();
        }
    }

    private double _UnitSkewY;
    [SerializeMember] public double UnitSkewY
    {
        get => _UnitSkewY;
        set
        {
            if (Math.Abs(value) > 1e-12 && VectorUnionTransformGuard.ContainsVectorUnionObject(SourceShape))
            {
                VectorUnionTransformGuard.Warn();
                return;
            }
            if (!(Math.Abs(value - _UnitSkewY) > 1e-9)) return;
            SaveGeometryUndo();
            _UnitSkewY = value;
            Invalidate();
            RaiseGeometryPropertyChanged();
        }
    }

    private bool _UnitMirrorX;
    /// <summary>
    /// Mirror negates the offset from the source center before skew and rotation are applied (see
    /// _ApplyUnitAffine).
    /// </summary>
    [SerializeMember] public bool UnitMirrorX { get => _UnitMirrorX; set { if (value != _UnitMirrorX) { SaveGeometryUndo(); _UnitMirrorX = value; Invalidate(); RaiseGeometryPropertyChanged(); } } }

    private bool _UnitMirrorY;
    [SerializeMember] public bool UnitMirrorY { get => _UnitMirrorY; set { if (value != _UnitMirrorY) { SaveGeometryUndo(); _UnitMirrorY = value; Invalidate(); RaiseGeometryPropertyChanged(); } } }

    private bool _UseShapeSpacing;
    /// <summary>
    /// This setter records undo and notifies, but does not call Invalidate.
    /// </summary>
    [SerializeMember] public bool UseShapeSpacing { get => _UseShapeSpacing; set { if (value != _UseShapeSpacing) { SaveUndo(nameof(UseShapeSpacing)); _UseShapeSpacing = value; RaisePropertyChanged(); } } }

    private double _ColumnSpacingInput = 10.0;
    [SerializeMember] public double ColumnSpacingInput { get => _ColumnSpacingInput; set { if (Math.Abs(value - _ColumnSpacingInput) > 1e-9) { SaveUndo(nameof(ColumnSpacingInput)); _ColumnSpacingInput = value; RaisePropertyChanged(); } } }

    private double _RowSpacingInput = 10.0;
    [SerializeMember] public double RowSpacingInput { get => _RowSpacingInput; set { if (Math.Abs(value - _RowSpacingInput) > 1e-9) { SaveUndo(nameof(RowSpacingInput)); _RowSpacingInput = value; RaisePropertyChanged(); } } }

    private bool _ProtectSerialText;
    /// <summary>
    /// ProtectSerialText is passed to the serial-state factory, so changing it invalidates geometry
    /// that may differ per copy.
    /// </summary>
    [SerializeMember] public bool ProtectSerialText { get => _ProtectSerialText; set { if (value != _ProtectSerialText) { SaveUndo(nameof(ProtectSerialText)); _ProtectSerialText = value; Invalidate(); RaisePropertyChanged(); } } }

    #endregion

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// Pivot of the most recent unit build. _BuildUnitBRep resets it to the origin, and
    /// _SourcePlacementCenter updates it only when rotation, skew or mirror need a center.
    /// MakeInternal reads it for display-capture placements right after each unit build.
    /// </summary>
    private Pnt _OutlineDisplayUnitCenter;

    /// <summary>
    /// Writes backing fields directly, with no clamping, canonicalising, undo, invalidation or
    /// notification, so the prepared values are taken exactly as given. PublishPreparedArrayValues
    /// has to follow to announce them.
    /// </summary>
    internal void InstallPreparedArrayValues(ObjectArrayValues value, PreparedArrayUnit unit)
    {
        // Custom and None map to their own modes, and every other kind becomes Matrix.
        _ArrayMode = value.Kind switch { ObjectArrayKind.Custom => MatrixArrayMode.Custom, ObjectArrayKind.None => MatrixArrayMode.None, _ => MatrixArrayMode.Matrix };
        // A null or empty coordinate text falls back to "0 0", the same default as the field, so
        // CustomPoints never parses an empty string from here.
        _CustomCoordinates = string.IsNullOrEmpty(value.CustomCoordinates) ? "0 0" : value.CustomCoordinates;
        _CustomFilePath = value.CustomFilePath;
        _ReloadCustomFileOnOpen = value.ReloadCustomFileOnOpen;
        _Columns = value.MatrixColumns;
        _Rows = value.MatrixRows;
        _ColumnSpacing = value.MatrixColumnSpacing;
        _RowSpacing = value.MatrixRowSpacing;
        _CopyOrder = value.MatrixCopyOrder;
        _BidirectionalOrder = value.MatrixBidirectionalOrder;
        _UseShapeSpacing = value.MatrixUseShapeSpacing;
        _ColumnSpacingInput = value.MatrixColumnSpacingInput;
        _RowSpacingInput = value.MatrixRowSpacingInput;
        _ProtectSerialText = value.MatrixProtectSerialText;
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

    internal void PublishPreparedArrayValues()
    {
        // Each name is raised through ObjectEditTransaction.Notify. The lambda captures the loop
        // variable, which is a fresh variable for each foreach iteration.
        foreach (var name in new[] { "ArrayMode", "CustomCoordinates", "CustomFilePath", "ReloadCustomFileOnOpen", "Columns", "Rows", "ColumnSpacing", "RowSpacing", "CopyOrder", "BidirectionalOrder", "UseShapeSpacing", "ColumnSpacingInput", "RowSpacingInput", "ProtectSerialText" })
            ObjectEditTransaction.Notify(() => RaiseGeometryPropertyChanged(name));
        // Auto-text runtime state is invalidated after the property notifications are queued.
        ObjectEditTransaction.Notify(InvalidateAutoTextRuntimeState);
    }
    /// <summary>
    /// True only while the constructor assigns the default Name. The two overrides below use it to
    /// keep that assignment out of undo history.
    /// </summary>
    private bool _InitializingName;
    protected override void SaveUndo([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "",
        object value = null!)
    {
        // Undo is suppressed entirely while the default name is being set.
        if (_InitializingName) return;
        base.SaveUndo(propertyName, value);
    }

    protected override void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // During construction the change is raised as a runtime notification instead of the normal
        // one, and the base call is skipped.
        if (_InitializingName) { RaiseRuntimePropertyChanged(propertyName); return; }
        base.RaisePropertyChanged(propertyName);
    }

    public MatrixArrayShape()
    {
        // The flag is cleared in finally, so an exception from the Name setter cannot leave undo
        // suppressed for the object's lifetime.
        _InitializingName = true;
        try { Name = "Matrix Array"; }
        finally { _InitializingName = false; }
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
        // Earlier results are cleared first, so every early return false leaves no stale BRep or
        // subshape lists.
        BRep = null;
        ClearSubshapeLists();

        // Operand 0 is the source. Without it there is nothing to copy and the build fails with a
        // localized error.
        if (Operands == null || Operands.Count == 0 || Operands[0] == null)
        {
            Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Core_MatrixArrayNoSourceShape"));
            return false;
        }

        // The serial state is null when the source has no array serial text. Every null check on
        // it below then takes the shared-unit path.
        var serialState = CreateSerialState();
        // Disposed when MakeInternal exits. Complete is called only on the two success paths that
        // build copies.
        using var displayCapture = UnmappedFillDisplayGeometry.BeginArrayDisplayCapture(this, SourceShape, serialState != null);

        // Fetches the source for copy index 0, applying that serial value first when a serial
        // state exists.
        var sourceShape = GetOperandBRepForCopy(0, serialState);
        if (sourceShape == null)
        {
            // The serial state is restored before the error return, so the source is not left
            // showing copy 0's serial value.
            serialState?.Restore();
            Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Core_MatrixArrayCannotGetSourceShape"));
            return false;
        }

        // An explicitly disabled empty drawing is passed through untransformed as the result, with
        // no unit shaping or copies.
        if (SlopeModel.IsExplicitlyDisabledEmptyDrawing(SourceShape!, sourceShape))
        {
            BRep = sourceShape;
            serialState?.Restore();
            return base.MakeInternal(flags);
        }

        // Built once and reused for every copy when there is no serial state. This call also sets
        // _OutlineDisplayUnitCenter for the single-unit capture below.
        var unitShape = _BuildUnitBRep(sourceShape);

        // None mode, or a 1×1 matrix, produces no compound: the result is the unit with the
        // residual applied. Custom mode never takes this path, even with one point.
        if (IsSingleSourceUnit)
        {
            BRep = ArrayAffineMath.Apply(unitShape, ResidualTransform);
            // The display placement mirrors the BRep path: residual × unit, with no grid
            // translation.
            displayCapture?.Add(
                SourceShape!,
                ResidualTransform.Matrix.Multiply(
                    ArrayAffineMath.Unit(
                        this,
                        _OutlineDisplayUnitCenter.X,
                        _OutlineDisplayUnitCenter.Y)));
            serialState?.Restore();
            displayCapture?.Complete();
            return base.MakeInternal(flags);
        }

        // Multiple copies are collected into one compound, to which the residual is applied once
        // after the loop.
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        try
        {
            var copyIndex = 0;
            foreach (var (col, row) in EnumerateCopyPositions())
            {
                // With serial text, each copy re-reads the source after its serial index is
                // applied, so each copy can carry its own number.
                var currentSource = serialState == null ? sourceShape : GetOperandBRepForCopy(copyIndex, serialState);
                // The unit is rebuilt from that copy's source, which also refreshes
                // _OutlineDisplayUnitCenter for the capture entry added just below.
                var currentUnit = serialState == null ? unitShape : _BuildUnitBRep(currentSource);
                // May return null for the (0,0) copy over a referenced original, in which case
                // nothing is added for that position.
                var copy = CreateTransformedCopy(currentUnit, col, row);
                if (copy != null)
                {
                    builder.Add(compound, copy);
                    displayCapture?.Add(
                        SourceShape!,
                        ResidualTransform.Matrix.Multiply(
                            Affine2D.Translate(col * CopySpacingX, row * CopySpacingY)).Multiply(
                            ArrayAffineMath.Unit(
                                this,
                                _OutlineDisplayUnitCenter.X,
                                _OutlineDisplayUnitCenter.Y)));
                }
                // The index advances even for skipped copies, so serial numbering follows
                // enumeration order and not the number of copies actually added.
                copyIndex++;
            }
        }
        finally
        {
            // Restored in finally, so an exception during copy building still resets the source's
            // serial text.
            serialState?.Restore();
        }

        // Matrix example: 3 columns at spacing 10 place units at x = 0, 10 and 20 before the
        // residual moves or reshapes the whole set.
        BRep = ArrayAffineMath.Apply(compound, ResidualTransform);
        displayCapture?.Complete();

        return base.MakeInternal(flags);
    }

    private AutoTextArraySerialState? CreateSerialState()
    {
        // Returns null when the source has no array serial text. Callers treat null as "all copies
        // share one source".
        return AutoTextShapeTraversal.CreateArraySerialState(
            GetSourceShape(),
            _ProtectSerialText);
    }

    private Shape? GetSourceShape()
    {
        // A BodyShapeOperand yields the shape it holds, which may itself be null. A plain Shape
        // operand is used as is, and any other operand gives null.
        return Operands?[0] switch
        {
            BodyShapeOperand owned => owned.Shape,
            Shape source => source,
            _ => null
        };
    }

    /// <summary>The evaluated source object, without means of composition.</summary>
    public Shape? SourceShape => GetSourceShape();

    /// <summary>Gets operand BRep for the requested array position.</summary>
    private TopoDS_Shape? GetOperandBRepForCopy(int copyIndex, AutoTextArraySerialState? serialState)
    {
        // Without a serial state, every index returns the same source BRep.
        if (serialState == null)
            return GetArraySourceBRep();

        // Apply changes the source's serial text for this index. The caller must Restore the state
        // once all copies are done.
        serialState.Apply(copyIndex);
        return GetArraySourceBRep();
    }

    /// <summary>
    /// A planar BRep from ArrayCylinderSource takes priority. Otherwise a single-unit array whose
    /// predecessor is another body's operand reads that body shape's BRep directly, and every other
    /// case uses operand 0's BRep.
    /// </summary>
    internal TopoDS_Shape? GetArraySourceBRep()
        => ArrayCylinderSource.TryGetPlanarBRep(this, SourceShape, out var planar)
            ? planar
            : IsSingleSourceUnit && Predecessor is BodyShapeOperand owned
                ? owned.Shape?.GetBRep()
                : GetOperandBRep(0);

    /// <summary>
    /// Unit with the residual applied, matching what MakeInternal produces for a single-unit array.
    /// It returns null when the source BRep is null.
    /// </summary>
    public TopoDS_Shape? GetUnitBRep()
        => ArrayAffineMath.Apply(GetUnitBRepBeforeResidual(), ResidualTransform);

    /// <summary>
    /// Re-reads the source and rebuilds the unit on every call, which also overwrites
    /// _OutlineDisplayUnitCenter.
    /// </summary>
    public TopoDS_Shape? GetUnitBRepBeforeResidual()
    {
        var sourceShape = GetArraySourceBRep();
        return sourceShape == null ? null : _BuildUnitBRep(sourceShape);
    }
    /// <summary>
    /// Computes the pivot and caches it in _OutlineDisplayUnitCenter. It prefers the midpoint of
    /// the ArrayPlacement2D source bounds, then the native bounding-box center, and uses the origin
    /// when there is no native shape.
    /// </summary>
    private Pnt _SourcePlacementCenter(TopoDS_Shape? nativeSource)
        => _OutlineDisplayUnitCenter = ArrayPlacement2D.TryGetSourceBounds(
            this,
            SourceShape,
            out var source)
                ? new Pnt(
                    (source.XMin + source.XMax) * .5,
                    (source.YMin + source.YMax) * .5,
                    0)
                : nativeSource == null ? Pnt.Origin : _BBoxCenter(nativeSource);
    /// <summary>Returns absolute copy transforms without creating native copies.</summary>
    public List<Affine2D> GetCopyTransforms()
    {
        // Each entry is residual × grid move × unit transform, the same product used for the
        // display capture in MakeInternal.
        var transforms = new List<Affine2D>();
        var serialState = CreateSerialState();
        try
        {
            var copyIndex = 0;
            foreach (var (col, row) in EnumerateCopyPositions())
            {
                var move = Affine2D.Translate(col * CopySpacingX, row * CopySpacingY);
                // The serial index is applied before the source is read, so the pivot reflects
                // that copy's geometry.
                serialState?.Apply(copyIndex++);
                var source = GetArraySourceBRep();
                // A missing source ends the walk early. The transforms gathered so far are
                // returned, and finally still restores the serial state.
                if (source == null) return transforms;
                var nativeCenter = _SourcePlacementCenter(source);
                var unit = ArrayAffineMath.Unit(this, nativeCenter.X, nativeCenter.Y);
                // Example: column 2, row 1 with spacings 10 and 5 gives move = Translate(20, 5),
                // placed between the unit and the residual.
                transforms.Add(ResidualTransform.Matrix.Multiply(move).Multiply(unit));
            }
        }
        finally { serialState?.Restore(); }
        return transforms;
    }

    internal TopoDS_Shape? CreateDisplayBRep(Func<TopoDS_Shape?> sourceFactory)
    {
        // A single-unit array produces one copy at the origin, passed through untranslated, just
        // as in MakeInternal.
        IEnumerable<(double Column, double Row)> copies = IsSingleSourceUnit
            ? [(0d, 0d)]
            : EnumerateCopyPositions();
        return UnmappedFillDisplayGeometry.BuildNativeArray(
            sourceFactory,
            _BuildUnitBRep,
            CreateSerialState(),
            copies,
            (unit, copy) => IsSingleSourceUnit
                ? unit
                : CreateTransformedCopy(unit, copy.Column, copy.Row),
            ResidualTransform);
    }

    /// <summary>Visits app-owned placements without constructing native copies.</summary>
    internal void VisitDisplayCopies(Action<Shape, Affine2D> visit)
    {
        var serialState = CreateSerialState();
        try
        {
            var copyIndex = 0;
            foreach (var (copyColumn, copyRow) in EnumerateCopyPositions())
            {
                serialState?.Apply(copyIndex++);
                // The serial index is applied before this skip check, so indices stay aligned with
                // MakeInternal even when (0,0) is omitted.
                if (SkipsReferencedOriginal
                    && copyColumn == 0d && copyRow == 0d)
                    continue;
                // Source bounds are tried directly first. The fallback also tries bounds before
                // using the native bounding box or the origin.
                var sourceCenter = ArrayPlacement2D.TryGetSourceBounds(
                    this,
                    SourceShape,
                    out var sourceBounds)
                        ? new Pnt(
                            (sourceBounds.XMin + sourceBounds.XMax) * 0.5,
                            (sourceBounds.YMin + sourceBounds.YMax) * 0.5,
                            0d)
                        : _SourcePlacementCenter(GetArraySourceBRep());
                var unit = ArrayAffineMath.Unit(
                    this,
                    sourceCenter.X,
                    sourceCenter.Y);
                // The visitor receives the source shape with its full placement: residual × grid
                // move × unit.
                visit(
                    SourceShape!,
                    ResidualTransform.Matrix
                        .Multiply(Affine2D.Translate(
                            copyColumn * CopySpacingX,
                            copyRow * CopySpacingY))
                        .Multiply(unit));
            }
        }
        finally
        {
            serialState?.Restore();
        }
    }

    private IEnumerable<(double Column, double Row)> EnumerateCopyPositions()
    {
        // None mode yields exactly one position at the origin.
        if (ArrayMode == MatrixArrayMode.None)
        {
            yield return (0d, 0d);
            yield break;
        }

        // Custom points are yielded as given. CopySpacingX/Y are 1 in this mode, so each point
        // becomes an absolute offset.
        if (ArrayMode == MatrixArrayMode.Custom)
        {
            foreach (var point in CustomPoints)
                yield return point;
            yield break;
        }

        // Columns and rows are floored at 1 here, which also covers values installed without the
        // setters' clamp.
        var c = Math.Max(1, _Columns);
        var r = Math.Max(1, _Rows);

        // ColumnsAsFirst walks row by row, with the column changing fastest.
        if (_CopyOrder == MatrixCopyOrder.ColumnsAsFirst)
        {
            for (int row = 0; row < r; row++)
            {
                // Example with 3 columns, 2 rows and bidirectional order: (0,0), (1,0), (2,0),
                // then (2,1), (1,1), (0,1).
                bool rowReversed = _BidirectionalOrder && (row % 2 == 1);
                int start = rowReversed ? c - 1 : 0;
                int end = rowReversed ? -1 : c;
                int step = rowReversed ? -1 : 1;
                for (int col = start; col != end; col += step)
                    yield return (col, row);
            }
        }
        else
        {
            // The other order walks column by column, with the row changing fastest, and reverses
            // odd columns in the same way.
            for (int col = 0; col < c; col++)
            {
                bool colReversed = _BidirectionalOrder && (col % 2 == 1);
                int start = colReversed ? r - 1 : 0;
                int end = colReversed ? -1 : r;
                int step = colReversed ? -1 : 1;
                for (int row = start; row != end; row += step)
                    yield return (col, row);
            }
        }
    }

    private List<(double Col, double Row)> GetDirectCopyPositions()
    {
        // Drops only the (0,0) position, and only when SkipsReferencedOriginal holds. All other
        // positions keep their enumeration order.
        bool skipSource = SkipsReferencedOriginal;
        return [.. EnumerateCopyPositions()
            .Where(position => !skipSource || position.Column != 0d || position.Row != 0d)];
    }

    private Trsf _GridTrsf(double col, double row)
    {
        var t = new Trsf();
        t.SetTranslation(new Vec(col * CopySpacingX, row * CopySpacingY, 0));
        return t;
    }

    public Pnt GetSourceBBoxCenter()
    {
        var src = GetArraySourceBRep();
        return _SourcePlacementCenter(src);
    }

    /// <summary>Rigid unit placement. Skew and mirror stay in the affine model.</summary>
    private Trsf _UnitRigidTrsf(TopoDS_Shape? sourceShape)
    {
        var trsf = new Trsf();

        if (Math.Abs(_UnitRotation) > 1e-9)
        {
            var giveCenter = _SourcePlacementCenter(sourceShape);
            var rotTrsf = new Trsf();
            rotTrsf.SetRotation(new Ax1(giveCenter, new Dir(0, 0, 1)), _UnitRotation);
            trsf = rotTrsf.Multiplied(trsf);
        }

        if (Math.Abs(_UnitOffsetX) > 1e-9 || Math.Abs(_UnitOffsetY) > 1e-9)
        {
            var offTrsf = new Trsf();
            offTrsf.SetTranslation(new Vec(_UnitOffsetX, _UnitOffsetY, 0));
            trsf = offTrsf.Multiplied(trsf);
        }

        return trsf;
    }

    private TopoDS_Shape? _BuildUnitBRep(TopoDS_Shape? sourceShape)
    {
        // Resetting first means a unit built with only an offset, or no unit parameters at all,
        // leaves the pivot at the origin.
        _OutlineDisplayUnitCenter = Pnt.Origin;
        // UnitAdjustment is applied after the base unit transform, and before any grid move or
        // residual.
        return ArrayAffineMath.Apply(_BuildBaseUnitBRep(sourceShape), UnitAdjustment);
    }

    private TopoDS_Shape? _BuildBaseUnitBRep(TopoDS_Shape? sourceShape)
    {
        // A null source gives a null unit, which callers treat as "no copy".
        if (sourceShape == null) return null;

        bool hasRotation = Math.Abs(_UnitRotation) > 1e-9;
        bool hasSkew = Math.Abs(_UnitSkewX) > 1e-9 || Math.Abs(_UnitSkewY) > 1e-9;
        bool hasMirror = _UnitMirrorX || _UnitMirrorY;
        bool hasOffset = Math.Abs(_UnitOffsetX) > 1e-9 || Math.Abs(_UnitOffsetY) > 1e-9;

        // With no unit parameters set, the source BRep itself is returned rather than a
        // transformed copy.
        if (!hasRotation && !hasSkew && !hasMirror && !hasOffset)
            return sourceShape;

        // Skew and mirror need a general affine map. If that native transform returns null, the
        // code falls through to the rotation-and-offset path below.
        if (hasSkew || hasMirror)
        {
            var affine = _ApplyUnitAffine(sourceShape);
            if (affine != null) return affine;
        }

        var combined = new Trsf();

        if (hasRotation)
        {
            // Rotation is about the source placement center, which also updates
            // _OutlineDisplayUnitCenter.
            var center = _SourcePlacementCenter(sourceShape);
            combined.SetRotation(new Ax1(center, new Dir(0, 0, 1)), _UnitRotation);
        }

        if (hasOffset)
        {
            var offTrsf = new Trsf();
            offTrsf.SetTranslation(new Vec(_UnitOffsetX, _UnitOffsetY, 0));
            // Offset × rotation: the rotation is applied first and the offset second, so the
            // offset is not rotated.
            combined = offTrsf.Multiplied(combined);
        }

        var xform = new BRepBuilderAPI_Transform(sourceShape, combined, false);
        // If the OCCT transform fails, the untransformed source is returned instead of null.
        if (!xform.IsDone()) return sourceShape;
        return xform.Shape();
    }

    private static Pnt _BBoxCenter(TopoDS_Shape shape)
    {
        // The bounding box covers the whole shape. Z is dropped, so the center lies in the XY
        // plane.
        var box = new Bnd_Box();
        BRepBndLib.Add(shape, box);
        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
        return new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, 0);
    }

    private TopoDS_Shape? _ApplyUnitAffine(TopoDS_Shape sourceShape)
    {
        var center = _SourcePlacementCenter(sourceShape);
        // Skew angles are radians, turned into shear factors by their tangent. Example: 45° gives
        // a factor of 1.
        double skewX = Math.Tan(_UnitSkewX);
        double skewY = Math.Tan(_UnitSkewY);
        double mirrorX = _UnitMirrorX ? -1.0 : 1.0;
        double mirrorY = _UnitMirrorY ? -1.0 : 1.0;
        double cosA = Math.Cos(_UnitRotation);
        double sinA = Math.Sin(_UnitRotation);

        // The linear part is Rotation × Shear × Mirror, with shear [[1, skewX], [skewY, 1]] and
        // mirror diag(mirrorX, mirrorY). The polyline paths apply the same steps in the same
        // order.
        double ax = mirrorX * (cosA - sinA * skewY);
        double bx = mirrorY * (cosA * skewX - sinA);
        double ay = mirrorX * (sinA + cosA * skewY);
        double by = mirrorY * (sinA * skewX + cosA);
        // The translation keeps the center fixed before the unit offset is added. Example: mirrorX
        // alone with center (5, 0) gives ax = -1 and tx = 5 + 5 = 10, so x maps to -x + 10 and 5
        // stays at 5.
        double tx = center.X - (ax * center.X + bx * center.Y) + _UnitOffsetX;
        double ty = center.Y - (ay * center.X + by * center.Y) + _UnitOffsetY;

        // gp_GTrsf indices are 1-based and column 4 holds the translation. Row 3 is left as set at
        // construction.
        var matrix = new gp_GTrsf();
        matrix.SetValue(1, 1, ax); matrix.SetValue(1, 2, bx); matrix.SetValue(1, 4, tx);
        matrix.SetValue(2, 1, ay); matrix.SetValue(2, 2, by); matrix.SetValue(2, 4, ty);
        return ArrayAffineMath.TryTransformNative(sourceShape, matrix);
    }

    private TopoDS_Shape? CreateTransformedCopy(TopoDS_Shape? unitShape, double col, double row)
    {
        double dx = col * CopySpacingX;
        double dy = row * CopySpacingY;

        // The offsets are computed before this null check but are not used when the unit is
        // missing.
        if (unitShape == null) return null;

        // A zero-length move returns the unit shape itself instead of a transformed copy, or null
        // for the (0,0) copy over a referenced original.
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
        {
            // When spacing is 0, every matrix copy has a zero move and returns this same unit
            // instance.
            return SkipsReferencedOriginal && col == 0d && row == 0d ? null : unitShape;
        }

        var trsf = new Trsf();
        trsf.SetTranslation(new Vec(dx, dy, 0));
        // The transform is built with copy set to false. A failed transform gives null, and the
        // caller then skips that copy.
        var xform = new BRepBuilderAPI_Transform(unitShape, trsf, false);
        if (!xform.IsDone()) return null;
        return xform.Shape();
    }

    public static MatrixArrayShape? Create(Body targetBody,
            Body sourceBody,
            int columns, int rows,
            double colSpacing, double rowSpacing)
    {
        // Returns null when either body or the source body's shape is missing.
        if (targetBody == null || sourceBody?.Shape == null) return null;

        // Fields are set directly, so only the lower bound of 1 is enforced. The MaxArrayInstances
        // cap and undo recording from the setters do not apply.
        var matrix = new MatrixArrayShape
        {
            _Columns = Math.Max(1, columns),
            _Rows = Math.Max(1, rows),
            _ColumnSpacing = colSpacing,
            _RowSpacing = rowSpacing,
        };
        // The source body's shape is read before the array is added to the target body.
        var originalShape = sourceBody.Shape;
        // If the target body rejects the shape, null is returned and no predecessor is set.
        if (!targetBody.AddShape(matrix))
            return null;
        // Within the same body, the array chains onto the captured shape. Across bodies it refers
        // to the source body through a BodyShapeOperand with a null shape.
        matrix.Predecessor = targetBody == sourceBody
            ? originalShape
            : new BodyShapeOperand(sourceBody, null);

        return matrix;
    }

    public static MatrixArrayShape? Create(Body targetBody,
        Shape sourceShape,
        int columns, int rows,
        double colSpacing, double rowSpacing)
    {
        if (targetBody == null || sourceShape == null)
            return null;

        var matrix = new MatrixArrayShape
        {
            _Columns = Math.Max(1, columns),
            _Rows = Math.Max(1, rows),
            _ColumnSpacing = colSpacing,
            _RowSpacing = rowSpacing,
        };

        // The result of AddShape is not checked in this overload.
        targetBody.AddShape(matrix);
        // Within the same body the source becomes the predecessor. From another body it is added
        // as an operand. A source with no body is linked by neither branch.
        if (sourceShape.Body == targetBody)
            matrix.Predecessor = sourceShape;
        else if (sourceShape.Body != null)
            matrix.AddOperand(new BodyShapeOperand(sourceShape.Body, sourceShape));
        return matrix;
    }


    private IDisplay2DProvider? GetSourceProvider()
        => GetSourceShape() as IDisplay2DProvider;

    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        => GetTransformedDisplayPolylines(false);

    /// <summary>
    /// Flattens the per-copy contour sets into one polyline list.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        => GetBooleanContourSets(localTolerance).SelectMany(set => set).ToArray();

    /// <summary>
    /// Uses a closure tolerance of 1e-7 when none is supplied.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
        double localTolerance)
        => GetBooleanContourSets(
            localTolerance,
            1e-7);

    public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
        double localTolerance,
        double localClosureTolerance)
    {
        // Works only when the source provides 2D display data, and otherwise returns an empty
        // list.
        if (GetSourceShape() is not IDisplay2DProvider source)
            return [];
        var cos = Math.Cos(_UnitRotation);
        var sin = Math.Sin(_UnitRotation);
        var skewX = Math.Tan(_UnitSkewX);
        var skewY = Math.Tan(_UnitSkewY);
        var mirrorX = _UnitMirrorX ? -1.0 : 1.0;
        var mirrorY = _UnitMirrorY ? -1.0 : 1.0;
        // Same linear part as _ApplyUnitAffine: Rotation × Shear × Mirror.
        var unitM11 = mirrorX * (cos - sin * skewY);
        var unitM12 = mirrorY * (cos * skewX - sin);
        var unitM21 = mirrorX * (sin + cos * skewY);
        var unitM22 = mirrorY * (sin * skewX + cos);
        var residual = ResidualTransform.Matrix;
        var unit = UnitAdjustment.Matrix;
        // The requested tolerance is passed in turn through the residual, the unit adjustment and
        // the unit's own linear part, from outermost to innermost. The source is then tessellated
        // with the resulting values.
        localTolerance = ManagedCurveTessellator.GetLocalTolerance(
            residual.M11,
            residual.M12,
            residual.M21,
            residual.M22,
            localTolerance);
        localClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(
            residual.M11,
            residual.M12,
            residual.M21,
            residual.M22,
            localClosureTolerance);

        localTolerance = ManagedCurveTessellator.GetLocalTolerance(
            unit.M11,
            unit.M12,
            unit.M21,
            unit.M22,
            localTolerance);
        localClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(
            unit.M11,
            unit.M12,
            unit.M21,
            unit.M22,
            localClosureTolerance);
        var adjustedTolerance = ManagedCurveTessellator.GetLocalTolerance(
            unitM11,
            unitM12,
            unitM21,
            unitM22,
            localTolerance);
        var adjustedClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(
            unitM11,
            unitM12,
            unitM21,
            unitM22,
            localClosureTolerance);
        // The negated test also rejects NaN, so a zero, negative or NaN closure tolerance returns
        // no contours.
        if (!(adjustedClosureTolerance > 0))
            return [];
        var copies = new List<IReadOnlyList<Pnt2d[]>>();
        long points = 0;
        var serialState = CreateSerialState();
        try
        {
            var copyIndex = 0;
            foreach (var (copyColumn, copyRow) in EnumerateCopyPositions())
            {
                // Each copy applies its serial index before querying the source, so serial text
                // contours can differ between copies.
                serialState?.Apply(copyIndex++);
                if (SkipsReferencedOriginal
                    && copyColumn == 0d && copyRow == 0d)
                    continue;
                // The source contours are requested again for each copy, at the adjusted
                // tolerances.
                var outerSets = ArrayPlacement2D.LocateSourceContourSets(
                    this,
                    source.GetBooleanContourSets(
                        adjustedTolerance,
                        adjustedClosureTolerance));
                // The result is all or nothing: any missing set, bad polyline, unusable bounds or
                // exceeded point budget returns an empty list instead of a partial one.
                if (outerSets == null || outerSets.Count == 0)
                    return [];
                if (!TryGetPolylineBounds(
                    [.. outerSets.SelectMany(static set => set ?? [])],
                    out var minX,
                    out var minY,
                    out var maxX,
                    out var maxY))
                    return [];
                // The pivot here is the center of this copy's contour bounds, not of
                // ArrayPlacement2D source bounds.
                var sourceCenterX = (minX + maxX) * .5;
                var sourceCenterY = (minY + maxY) * .5;
                var copyDx = copyColumn * CopySpacingX;
                var copyDy = copyRow * CopySpacingY;
                foreach (var set in outerSets)
                {
                    if (set == null || set.Count == 0) return [];
                    var transformedSet = new List<Pnt2d[]>(set.Count);
                    foreach (var polyline in set)
                    {
                        if (polyline == null || polyline.Length == 0) return [];
                        // The point count is accumulated across all copies with checked addition,
                        // and more than 2,000,000 points abandons the whole result.
                        points = checked(points + polyline.Length);
                        if (points > 2_000_000L)
                            return [];
                        var unitLine = new Pnt2d[polyline.Length];
                        for (var i = 0; i < polyline.Length; i++)
                        {
                            // Each point is taken relative to the pivot, transformed by the unit
                            // linear part, moved back and offset, and then passed through
                            // UnitAdjustment, the grid move and finally the residual.
                            var dx = polyline[i].X - sourceCenterX;
                            var dy = polyline[i].Y - sourceCenterY;
                            var unitPoint = ArrayAffineMath.Point(
                                unit,
                                unitM11 * dx + unitM12 * dy + sourceCenterX +
                                    UnitOffsetX,
                                unitM21 * dx + unitM22 * dy + sourceCenterY +
                                    UnitOffsetY);
                            unitLine[i] = ArrayAffineMath.Point(
                                residual,
                                unitPoint.X + copyDx,
                                unitPoint.Y + copyDy);
                        }
                        transformedSet.Add(unitLine);
                    }
                    // One entry is added per source contour set per copy, so the list is flat over
                    // copies.
                    copies.Add(transformedSet);
                }
            }
        }
        finally
        {
            serialState?.Restore();
        }
        return copies;
    }

    private static bool TryGetPolylineBounds(
        IReadOnlyList<Pnt2d[]> polylines,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        // The bounds start inverted. If no points are seen, min stays above max and the final
        // check returns false.
        minX = minY = double.MaxValue;
        maxX = maxY = double.MinValue;
        foreach (var polyline in polylines ?? [])
        {
            foreach (var point in polyline ?? [])
            {
                // Any NaN or infinite coordinate makes the bounds unusable.
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                    return false;
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
        }
        return minX <= maxX && minY <= maxY;
    }

    /// <summary>
    /// Uses visible outlines only, then applies the dash handling.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayOutlines()
        => DashedPolyline2DHelper.Apply(
            this,
            GetTransformedDisplayPolylines(true));

    /// <summary>
    /// All copies share one source geometry here. No serial state is applied, unlike in the native
    /// and contour paths.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> GetTransformedDisplayPolylines(bool visibleOutlinesOnly)
    {
        var source = GetSourceProvider();
        if (source == null) return [];
        var localPolylines = ArrayPlacement2D.LocateSourcePolylines(
            this,
            visibleOutlinesOnly
                ? source.GetDisplayOutlines()
                : source.GetDisplayPolylines());
        if (localPolylines == null || localPolylines.Count == 0)
            return [];

        // Skips the (0,0) copy when the original is referenced from another body.
        var copyOffsets = GetDirectCopyPositions();
        // The capacity is computed with checked multiplication, so overflow throws instead of
        // allocating a wrong size.
        var result = new List<Pnt2d[]>(
            checked(localPolylines.Count * copyOffsets.Count));

        // Without source bounds there is no pivot, and nothing is drawn.
        if (!ArrayPlacement2D.TryGetSourceBounds(this, SourceShape, out var sourceBounds))
            return [];
        var cx = (sourceBounds.XMin + sourceBounds.XMax) / 2.0;
        var cy = (sourceBounds.YMin + sourceBounds.YMax) / 2.0;
        var cos = Math.Cos(_UnitRotation);
        var sin = Math.Sin(_UnitRotation);
        var skewX = Math.Tan(_UnitSkewX);
        var skewY = Math.Tan(_UnitSkewY);
        var mirrorX = _UnitMirrorX ? -1.0 : 1.0;
        var mirrorY = _UnitMirrorY ? -1.0 : 1.0;

        foreach (var (copyCol, copyRow) in copyOffsets)
        {
            var copyDx = copyCol * CopySpacingX;
            var copyDy = copyRow * CopySpacingY;
            foreach (var local in localPolylines)
            {
                // Empty or null source polylines are skipped, and the remaining polylines are
                // still drawn.
                if (local == null || local.Length == 0) continue;
                var copy = new Pnt2d[local.Length];
                for (var i = 0; i < local.Length; i++)
                {
                    var p = local[i];
                    // Mirror, then shear, then rotation about (cx, cy), matching the linear part
                    // used for the native unit.
                    var dx = mirrorX * (p.X - cx);
                    var dy = mirrorY * (p.Y - cy);
                    var skewedX = dx + skewX * dy;
                    var skewedY = dy + skewY * dx;
                    var rotatedX = cos * skewedX - sin * skewedY;
                    var rotatedY = sin * skewedX + cos * skewedY;
                    // UnitAdjustment is applied after the unit offset and before the grid move,
                    // the same order as _BuildUnitBRep followed by CreateTransformedCopy.
                    var unitPoint = ArrayAffineMath.Point(
                        UnitAdjustment.Matrix,
                        rotatedX + cx + UnitOffsetX,
                        rotatedY + cy + UnitOffsetY);
                    copy[i] = new Pnt2d(
                        unitPoint.X + copyDx,
                        unitPoint.Y + copyDy);
                }
                result.Add(copy);
            }
        }
        // The residual is applied once to the assembled list, after all copies are placed.
        ArrayAffineMath.Apply(result, ResidualTransform);
        return result;
    }

    public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
    {
        var source = GetSourceProvider();
        if (source == null) return [];
        var localHatches = ArrayPlacement2D.LocateSourcePolylines(
            this,
            source.GetDisplayHatches());
        if (localHatches == null || localHatches.Count == 0)
            return [];
        var copyOffsets = GetDirectCopyPositions();

        if (!ArrayPlacement2D.TryGetSourceBounds(this, SourceShape, out var sourceBounds))
            return [];
        var cx = (sourceBounds.XMin + sourceBounds.XMax) / 2.0;
        var cy = (sourceBounds.YMin + sourceBounds.YMax) / 2.0;
        var cos = Math.Cos(_UnitRotation);
        var sin = Math.Sin(_UnitRotation);
        var skewX = Math.Tan(_UnitSkewX);
        var skewY = Math.Tan(_UnitSkewY);
        var mirrorX = _UnitMirrorX ? -1.0 : 1.0;
        var mirrorY = _UnitMirrorY ? -1.0 : 1.0;

        // The flat hatch format stores interleaved x, y doubles and keeps that form in the output.
        if (localHatches is FlatHatchSegments flatHatch)
        {
            var local = flatHatch.Flat;
            // Example: 4 doubles (one segment) and 3 copies give a 12-element result.
            var result = new double[checked(local.Length * copyOffsets.Count)];
            var written = 0;
            foreach (var (copyCol, copyRow) in copyOffsets)
            {
                var copyDx = copyCol * CopySpacingX;
                var copyDy = copyRow * CopySpacingY;
                // Steps by 2 to read one x, y pair. The point transform is the same as in the
                // polyline branch.
                for (var i = 0; i < local.Length; i += 2)
                {
                    var dx = mirrorX * (local[i] - cx);
                    var dy = mirrorY * (local[i + 1] - cy);
                    var skewedX = dx + skewX * dy;
                    var skewedY = dy + skewY * dx;
                    var unitPoint = ArrayAffineMath.Point(
                        UnitAdjustment.Matrix,
                        cos * skewedX - sin * skewedY + cx + UnitOffsetX,
                        sin * skewedX + cos * skewedY + cy + UnitOffsetY);
                    result[written++] = unitPoint.X + copyDx;
                    result[written++] = unitPoint.Y + copyDy;
                }
            }
            // The residual is applied to the whole flat array before it is wrapped.
            ArrayAffineMath.Apply(result, ResidualTransform);
            return new FlatHatchSegments(result);
        }
        // Polyline hatches follow the same per-point transform as the display polylines.
        var copies = new List<Pnt2d[]>(
            checked(localHatches.Count * copyOffsets.Count));
        foreach (var (copyCol, copyRow) in copyOffsets)
        {
            var copyDx = copyCol * CopySpacingX;
            var copyDy = copyRow * CopySpacingY;
            foreach (var local in localHatches)
            {
                if (local == null || local.Length == 0) continue;
                var copy = new Pnt2d[local.Length];
                for (var i = 0; i < local.Length; i++)
                {
                    var p = local[i];
                    var dx = mirrorX * (p.X - cx);
                    var dy = mirrorY * (p.Y - cy);
                    var skewedX = dx + skewX * dy;
                    var skewedY = dy + skewY * dx;
                    var rotatedX = cos * skewedX - sin * skewedY;
                    var rotatedY = sin * skewedX + cos * skewedY;
                    var unitPoint = ArrayAffineMath.Point(
                        UnitAdjustment.Matrix,
                        rotatedX + cx + UnitOffsetX,
                        rotatedY + cy + UnitOffsetY);
                    copy[i] = new Pnt2d(
                        unitPoint.X + copyDx,
                        unitPoint.Y + copyDy);
                }
                copies.Add(copy);
            }
        }

        ArrayAffineMath.Apply(copies, ResidualTransform);
        return copies;
    }

    /// <summary>
    /// Delegates to the source, and is false when the source is not a 2D display provider.
    /// </summary>
    public bool SupportsDirectHatch => GetSourceProvider()?.SupportsDirectHatch ?? false;

    public DisplayBounds2D GetDisplayBounds()
    {
        // Uses all display polylines, not only the visible outlines, so hidden lines also widen
        // the bounds.
        var polylines = GetDisplayPolylines();
        var bounds = DisplayBounds2D.Empty;
        foreach (var line in polylines)
        {
            // Empty lines are skipped. With no lines at all, the result stays
            // DisplayBounds2D.Empty.
            if (line == null || line.Length == 0) continue;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in line)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            bounds = bounds.Union(new DisplayBounds2D(minX, minY, maxX, maxY));
        }
        return bounds;
    }

    /// <summary>
    /// Cap on Columns × Rows enforced by the two setters, for example 100 × 100.
    /// </summary>
    public const int MaxArrayInstances = 10000;

    private MatrixArrayMode _ArrayMode = MatrixArrayMode.Matrix;
    [SerializeMember]
    public MatrixArrayMode ArrayMode
    {
        get => _ArrayMode;
        set
        {
            // Values outside the enum's defined members throw instead of being stored.
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            if (_ArrayMode == value) return;
            SaveUndo(nameof(ArrayMode));
            _ArrayMode = value;
            Invalidate();
            RaisePropertyChanged();
        }
    }

    private string _CustomCoordinates = "0 0";
    [SerializeMember]
    public string CustomCoordinates
    {
        get => _CustomCoordinates;
        set
        {
            // Storing the canonical text makes spelling variants of the same point list compare
            // equal, so they create no undo entry or rebuild.
            var canonical = CustomArrayCoordinates.Canonical(CustomArrayCoordinates.Parse(value));
            if (_CustomCoordinates == canonical) return;
            SaveUndo(nameof(CustomCoordinates));
            _CustomCoordinates = canonical;
            Invalidate();
            RaisePropertyChanged();
        }
    }

    private string _CustomFilePath = "";
    [SerializeMember]
    public string CustomFilePath
    {
        get => _CustomFilePath;
        set
        {
            // Null is stored as an empty string. The path only affects ReloadCustomCoordinates, so
            // changing it does not invalidate geometry.
            value ??= "";
            if (_CustomFilePath == value) return;
            SaveUndo(nameof(CustomFilePath));
            _CustomFilePath = value;
            RaisePropertyChanged();
        }
    }

    private bool _ReloadCustomFileOnOpen;
    [SerializeMember]
    public bool ReloadCustomFileOnOpen
    {
        get => _ReloadCustomFileOnOpen;
        set
        {
            if (_ReloadCustomFileOnOpen == value) return;
            SaveUndo(nameof(ReloadCustomFileOnOpen));
            _ReloadCustomFileOnOpen = value;
            RaisePropertyChanged();
        }
    }

    string? _ParsedCoordinateText;
    (double X, double Y)[]? _ParsedCoordinates;
    (double X, double Y)[] CustomPoints
    {
        get
        {
            // The parsed points are cached against the text they came from and parsed again only
            // when _CustomCoordinates changes.
            if (_ParsedCoordinateText != _CustomCoordinates || _ParsedCoordinates == null)
            {
                var points = CustomArrayCoordinates.Parse(_CustomCoordinates);
                _ParsedCoordinates = points;
                _ParsedCoordinateText = _CustomCoordinates;
            }
            return _ParsedCoordinates;
        }
    }

    /// <summary>
    /// The matrix count uses checked multiplication. Custom mode counts parsed points and may be 0,
    /// in which case no copies are enumerated.
    /// </summary>
    public int CopyCount => ArrayMode switch
    {
        MatrixArrayMode.Custom => CustomPoints.Length,
        MatrixArrayMode.None => 1,
        _ => checked(Math.Max(1, Columns) * Math.Max(1, Rows)),
    };

    /// <summary>
    /// Custom mode never counts as a single unit, so even one custom point is applied as an offset
    /// through the copy path.
    /// </summary>
    internal bool IsSingleSourceUnit => ArrayMode != MatrixArrayMode.Custom && CopyCount == 1;
    /// <summary>
    /// The (0,0) copy is omitted only for multi-copy Matrix arrays whose predecessor is another
    /// body's operand.
    /// </summary>
    internal bool SkipsReferencedOriginal =>
        ArrayMode == MatrixArrayMode.Matrix && CopyCount > 1 && Predecessor is BodyShapeOperand;

    /// <summary>
    /// Outside Matrix mode the spacing is 1, so custom coordinates pass through unscaled and None
    /// mode's (0,0) stays at the origin.
    /// </summary>
    private double CopySpacingX => ArrayMode == MatrixArrayMode.Matrix ? _ColumnSpacing : 1;
    private double CopySpacingY => ArrayMode == MatrixArrayMode.Matrix ? _RowSpacing : 1;

    /// <summary>
    /// Example: column 2, row 1 with spacings 10 and 5 yields (20, 5). Custom points are returned
    /// unchanged.
    /// </summary>
    public IEnumerable<(double X, double Y)> GetCopyOffsets()
    {
        foreach (var (col, row) in EnumerateCopyPositions())
            yield return (col * CopySpacingX, row * CopySpacingY);
    }

    internal void ReloadCustomCoordinates(string? documentPath)
    {
        // Reloads only in Custom mode with reloading enabled. Any exception from resolving or
        // reading the file propagates to the caller.
        if (ArrayMode != MatrixArrayMode.Custom || !ReloadCustomFileOnOpen) return;
        var path = CustomArrayCoordinates.ResolvePath(CustomFilePath, documentPath);
        var value = CustomArrayCoordinates.ReadFile(path);
        // Unchanged text returns without invalidating or notifying.
        if (value == _CustomCoordinates) return;
        // Written straight to the field, without undo and without the setter's canonicalising
        // step.
        _CustomCoordinates = value;
        Invalidate();
        RaisePropertyChanged(nameof(CustomCoordinates));
    }
}

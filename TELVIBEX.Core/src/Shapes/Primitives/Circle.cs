/*
 * Models a drawable 2D circle, arc or ellipse. It turns its stored centre, radii, angles,
 * direction and seam into an OCCT wire outline, a hatched render shape with optional projected 3D
 * backing, sampled polylines and display bounds. Each property setter ignores changes within a
 * tolerance, then calls SaveUndo, stores the value, calls Invalidate and raises change
 * notifications. A non-full arc is always closed through the centre as a pie. When
 * IndependentRadiusY is positive and differs from Radius, outline, polylines and bounds come from
 * a cached Ellipse read through RoundPrimitiveGeometry. While CreationPreview reports the instance
 * as detached, undo is skipped and notifications take the runtime path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// 圆形绘制实体类
/// </summary>
[SerializeType]
public sealed class Circle : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, ICreationPreview
{
    /// <summary>Whether this circle is transient editor preview feedback.</summary>
    public bool IsCreationPreview { get; private set; }
    /// <summary>
    /// Writes _Radius directly, so a preview records no undo, raises no notification and skips the
    /// 0.0001 clamp the Radius setter applies; the centre stays at the origin.
    /// </summary>
    internal static Circle CreatePreview(double radius)
    {
        return new Circle { IsCreationPreview = true, _Radius = radius };
    }
    /// <summary>
    /// Only clears the preview flag; turning the preview into a document body is done by
    /// CompletePreview.
    /// </summary>
    void ICreationPreview.EndPreview()
    {
        IsCreationPreview = false;
    }
    /// <summary>
    /// Hands this instance and the target model to CreationPreview.Complete and returns whatever
    /// body that produces, or null.
    /// </summary>
    internal Body? CompletePreview(Model owner)
    {
        return CreationPreview.Complete(this, owner);
    }
    /// <summary>
    /// While the shape is detached from a document, property edits leave no undo entries.
    /// </summary>
    protected override void SaveUndo([CallerMemberName] string propertyName = "", object? value = null)
    {
        if (!CreationPreview.IsDetached(this)) base.SaveUndo(propertyName, value);
    }
    /// <summary>
    /// Detached shapes raise only the runtime notification; attached shapes use the base
    /// notification path.
    /// </summary>
    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        if (CreationPreview.IsDetached(this)) RaiseRuntimePropertyChanged(propertyName);
        else base.RaisePropertyChanged(propertyName);
    }

    /// <summary>参数化雕刻配置。</summary>
    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    private Pnt2d _CenterPoint = Pnt2d.Origin;
    /// <summary>圆心点</summary>
    [SerializeMember]
    public Pnt2d CenterPoint
    {
        get => _CenterPoint;
        set
        {
            // Moves shorter than 1e-7 are ignored entirely, so they leave no undo entry and cause
            // no rebuild.
            if (_CenterPoint.Distance(value) > 1e-7)
            {
                // Undo is saved before the field is written, so the entry captures the old centre.
                SaveUndo();
                _CenterPoint = value;
                Invalidate();
                RaisePropertyChanged();
                // CenterX and CenterY are read from CenterPoint, so their bindings must be told as
                // well.
                RaisePropertyChanged(nameof(CenterX));
                RaisePropertyChanged(nameof(CenterY));
            }
        }
    }

    /// <summary>圆心X坐标</summary>
    public double CenterX
    {
        get => CenterPoint.X;
        set
        {
            // Goes through CenterPoint so a single-axis edit still produces one undo entry and all
            // three notifications.
            if (Math.Abs(_CenterPoint.X - value) > 1e-7)
                CenterPoint = new Pnt2d(value, _CenterPoint.Y);
        }
    }

    /// <summary>圆心Y坐标</summary>
    public double CenterY
    {
        get => CenterPoint.Y;
        set
        {
            if (Math.Abs(_CenterPoint.Y - value) > 1e-7)
                CenterPoint = new Pnt2d(_CenterPoint.X, value);
        }
    }

    private double _Radius = 10.0;
    /// <summary>半径</summary>
    [SerializeMember]
    public double Radius
    {
        get => _Radius;
        set
        {
            // Restoring means deserializing or an undo/redo replay on the owning Model; in that
            // case stored values are applied as they are.
            bool restoring = IsDeserializing || (OwnerDocument as Topology.Model)?.UndoHandler.IsRestoring == true;
            // When restoring, a finite positive value is kept exactly, even below the floor
            // (0.00005 stays 0.00005). Otherwise the value is floored, so -5 becomes 0.0001.
            double normalized = restoring && double.IsFinite(value) && value > 0.0 ? value : Math.Max(0.0001, value);
            // Restores compare exactly so the saved value is reinstated bit for bit; interactive
            // edits within 1e-9 count as no change.
            bool unchanged = restoring ? _Radius == normalized : Math.Abs(_Radius - normalized) < 1e-9;
            if (unchanged)
                return;

            SaveUndo();
            _Radius = normalized;

            Invalidate();
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(Diameter));
            // With no independent Y radius, RadiusY mirrors Radius and its bindings must refresh
            // too.
            if (KeepAspectRatio) RaisePropertyChanged(nameof(RadiusY));
        }
    }

    /// <summary>直径</summary>
    public double Diameter
    {
        // Derived from Radius. Setting it halves the value and goes through the Radius clamp, so
        // Diameter = 0 yields Radius 0.0001.
        get => Radius * 2.0;
        set => Radius = value * 0.5;
    }

    private double _StartAngle = 0.0;
    /// <summary>起始角度（度）</summary>
    [SerializeMember]
    public double StartAngle
    {
        get => _StartAngle;
        set
        {
            // Angles are in degrees; changes under 1e-5 degrees are ignored.
            if (Math.Abs(_StartAngle - value) > 1e-5)
            {
                SaveUndo();
                _StartAngle = value;
                Invalidate();
                RaisePropertyChanged();
                // IsFullCircle depends on both angles, so it is re-announced on every angle
                // change.
                RaisePropertyChanged(nameof(IsFullCircle));
            }
        }
    }

    private double _EndAngle = 360.0;
    /// <summary>结束角度（度）</summary>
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
                RaisePropertyChanged(nameof(IsFullCircle));
            }
        }
    }

    private bool _IsClockwise = false;
    /// <summary>是否顺时针绘制</summary>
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
    /// Stored in radians: it is passed straight to the gp_Circ edge parameters and added to
    /// polyline sample angles.
    /// </summary>
    private double _DrawingSeam;
    /// <summary>
    /// Physical direction for splitting a full circle into arc primitives. It is
    /// cosmetic: it never changes circle geometry, exact hit testing, or the
    /// mathematical boundary used for inside/outside filling.
    /// </summary>
    [SerializeMember]
    public double DrawingSeam
    {
        get => _DrawingSeam;
        set
        {
            // Compared exactly. Non-finite values throw after that check, and no property
            // notification is raised here.
            if (_DrawingSeam == value) return;
            if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
            SaveUndo();
            _DrawingSeam = value;
            Invalidate();
        }
    }

    /// <summary>
    /// True only for 0..360 within 1e-5. An arc of 90..450 also spans a full turn but is treated as
    /// an arc closed through the centre.
    /// </summary>
    public bool IsFullCircle => Math.Abs(_StartAngle) < 1e-5 && Math.Abs(_EndAngle - 360.0) < 1e-5;

    public override ShapeType ShapeType => ShapeType.Sketch;
    /// <summary>工厂方法创建全圆</summary>
    public static Circle Create(double radius)
    {
        // Default angles 0..360 make this a full circle centred at the origin, with the radius
        // floored at 0.0001.
        return new Circle
        {
            _CenterPoint = Pnt2d.Origin,
            _Radius = Math.Max(0.0001, radius)
        };
    }

    /// <summary>工厂方法创建圆弧</summary>
    public static Circle Create(double radius, double startAngleDeg, double endAngleDeg)
    {
        // The angles are stored unnormalised; wrapping happens when the outline, polylines or
        // bounds are built.
        return new Circle
        {
            _CenterPoint = Pnt2d.Origin,
            _Radius = Math.Max(0.0001, radius),
            _StartAngle = startAngleDeg,
            _EndAngle = endAngleDeg
        };
    }



    /// <summary>是否按比例缩放（无独立短轴半径时为 true）</summary>
    public bool KeepAspectRatio => _IndependentRadiusY == 0.0;

    /// <summary>
    /// 返回当前图元尺寸；圆弧按 OCC BRepBndLib 包围盒计算
    /// </summary>
    public void GetDimensions(out double width, out double height)
    {
        // A full circle needs no geometry: the size is simply both diameters, which also covers
        // the elliptical case through RadiusY.
        width = _Radius * 2.0;
        height = RadiusY * 2.0;

        if (!IsFullCircle)
        {
            // 圆弧：以 OCC 包围盒为准
            if (GetBRep() == null) Make();
            TopoDS_Shape? shape = GetBRep();
            if (shape == null || shape.IsNull()) return;

            Bnd_Box bbox = new Bnd_Box();
            try
            {
                // Measures whatever BRep holds, including hatch lines and any backing shape added
                // by MakeInternal. If the triangulation-based call throws, the shape's own
                // BoundingBox is used instead.
                BRepBndLib.Add(shape, bbox, true);
            }
            catch
            {
                bbox = shape.BoundingBox();
            }

            if (bbox.IsVoid()) return;
            double bxMin = 0.0, byMin = 0.0, bzMin = 0.0, bxMax = 0.0, byMax = 0.0, bzMax = 0.0;
            bbox.Get(ref bxMin, ref byMin, ref bzMin, ref bxMax, ref byMax, ref bzMax);
            // Floors each extent at 0.001 so callers never divide by zero.
            width = Math.Max(bxMax - bxMin, 0.001);
            height = Math.Max(byMax - byMin, 0.001);
        }
    }

    /// <summary>
    /// 设置尺寸：按比例时均匀缩放，否则分别缩放两个半径
    /// </summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
        // Negative sizes act like their magnitudes, and each side is floored at 0.001.
        newWidth = Math.Abs(newWidth);
        newHeight = Math.Abs(newHeight);
        if (newWidth < 0.001) newWidth = 0.001;
        if (newHeight < 0.001) newHeight = 0.001;

        GetDimensions(out double curW, out double curH);
        // A degenerate current size would give an unbounded ratio, so the resize is abandoned.
        if (curW < 0.001 || curH < 0.001) return;

        // Elliptical mode scales X and Y radii separately by their own ratios. This always writes
        // IndependentRadiusY, even when it would equal Radius.
        if (!KeepAspectRatio)
        {
            Radius = Math.Max(0.0001, _Radius * newWidth / curW);
            IndependentRadiusY = Math.Max(0.0001, RadiusY * newHeight / curH);
            return;
        }

        // 均匀缩放：取较小比例
        double scale = Math.Min(newWidth / curW, newHeight / curH);
        // Ratios within 1e-4 of one are treated as no change, so no undo entry is recorded.
        if (Math.Abs(scale - 1.0) < 1e-4) return;

        Radius = Math.Max(0.0001, _Radius * scale);
    }


    /// <summary>
    /// 实时查询图元包围盒左下角坐标（minX, minY）。
    /// 若 OCC 包围盒不可用，返回 (0, 0)。
    /// </summary>
    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        // (0, 0) is what callers receive when no usable shape or box exists.
        minX = 0.0;
        minY = 0.0;

        if (GetBRep() == null) Make();
        TopoDS_Shape? shape = GetBRep();
        if (shape == null || shape.IsNull()) return;

        Bnd_Box bbox = new Bnd_Box();
        try
        {
            BRepBndLib.Add(shape, bbox, true);
        }
        catch
        {
            bbox = shape.BoundingBox();
        }

        if (bbox.IsVoid()) return;
        double bxMax = 0.0, byMax = 0.0, bzMax = 0.0, bzMin = 0.0;
        // minX and minY are filled straight from the box; the remaining coordinates are read and
        // discarded.
        bbox.Get(ref minX, ref minY, ref bzMin, ref bxMax, ref byMax, ref bzMax);
    }

    /// <summary>Build the hatched outline and, when enabled, the projected 3D backing.</summary>
    protected override bool MakeInternal(MakeFlags flags)
    {
        // Pipeline: exact outline, then a hatched shape from HatchBuilder (only the first tuple
        // item is kept), then optional backing, then base processing.
        try
        {
            TopoDS_Wire? circleWire = CreateExactOutlineForDirectMarking();
            if (circleWire is null || circleWire.IsNull())
            {
                BRep = null;
                return false;
            }

            (TopoDS_Shape? renderBRep, TopoDS_Shape? _, TopoDS_Shape? _) =
                HatchBuilder.CreateHatchedShapeStructured(
                    circleWire,
                    Engraving,
                    true);

            BRep = renderBRep;
            // Backing is added only for a BackingModel that is neither a SlopeModel nor a
            // CylinderModel.
            if (Engraving.Enable3D &&
                Engraving.Model3D is BackingModel model3D &&
                model3D is not SlopeModel &&
                model3D is not CylinderModel)
            {
                Bnd_Box bbox = new Bnd_Box();
                BRepBndLib.Add(BRep, bbox);
                if (!bbox.IsVoid())
                {
                    double x1 = 0.0, y1 = 0.0, z1 = 0.0, x2 = 0.0, y2 = 0.0, z2 = 0.0;
                    bbox.Get(ref x1, ref y1, ref z1, ref x2, ref y2, ref z2);
                    // The backing is centred on the hatch box at z = 0 and padded by 4 units on
                    // each axis, 2 per side.
                    Pnt center = new Pnt((x1 + x2) / 2.0, (y1 + y2) / 2.0, 0.0);
                    Trsf? trsf = Body?.GetTransformation();
                    TopoDS_Shape? backingBrep = Engraving.Model3D.MakeShape(
                        x2 - x1 + 4.0,
                        y2 - y1 + 4.0,
                        center,
                        trsf ?? Trsf.Identity);
                    if (backingBrep != null)
                    {
                        // Hatch geometry is projected onto the backing. If projection returns
                        // null, the flat BRep is used, and the backing solid is added only when
                        // the model asks to be rendered.
                        TopoDS_Shape? backingEdges = ProjectionHelper.ProjectForEngraving(
                            backingBrep,
                            BRep,
                            Engraving,
                            Body?.GetTransformation() ?? Trsf.Identity);

                        BRep_Builder builder = new BRep_Builder();
                        TopoDS_Compound compound = new TopoDS_Compound();
                        builder.MakeCompound(compound);
                        builder.Add(compound, backingEdges ?? BRep);
                        if (Engraving.Model3D.ShouldRender)
                            builder.Add(compound, backingBrep);
                        BRep = compound;
                    }
                }
            }
            // The base step runs only after BRep holds the final compound.
            return base.MakeInternal(flags);
        }
        catch (Exception)
        {
            // Any failure in the pipeline leaves no BRep and reports failure rather than
            // propagating.
            BRep = null;
            return false;
        }
    }

    /// <summary>
    /// Build the exact outline: a full circle edge, or an arc closed through the centre.
    /// </summary>
    internal TopoDS_Wire? CreateExactOutlineForDirectMarking()
    {
        // Genuine ellipses delegate to the cached Ellipse's outline.
        if (HasEllipticalOutline)
            return GetEllipticalOutline().CreateExactOutlineForDirectMarking();

        double radius = Math.Max(_Radius, 1e-6);
        Pnt centerPoint = new Pnt(_CenterPoint.X, _CenterPoint.Y, 0.0);
        // Normal along +Z and reference along +X: parameter 0 is the +X point, and parameters
        // increase counterclockwise.
        gp_Circ circle = new gp_Circ(new Ax2(centerPoint, Dir.DZ, Dir.DX), radius);

        if (IsFullCircle)
        {
            // A non-zero seam bounds the edge from seam to seam + 2π, which moves the edge's start
            // and end vertex to that angle.
            BRepBuilderAPI_MakeEdge circleEdge = _DrawingSeam == 0.0
                ? new BRepBuilderAPI_MakeEdge(circle)
                : new BRepBuilderAPI_MakeEdge(circle, _DrawingSeam, _DrawingSeam + 2.0 * Math.PI);
            if (!circleEdge.IsDone()) return null;
            TopoDS_Edge edge = circleEdge.Edge();
            // Reversing keeps the same geometry but makes the wire run clockwise.
            if (_IsClockwise) edge.Reverse();
            return new BRepBuilderAPI_MakeWire(edge).Wire();
        }

        double startRad = _StartAngle.ToRad();
        double endRad = _EndAngle.ToRad();
        // Normalises so end exceeds start; equal angles such as 30..30 become a full 2π sweep
        // instead of a zero-length arc.
        if (endRad < startRad) endRad += 2.0 * Math.PI;
        if (Math.Abs(endRad - startRad) < 1e-5) endRad += 2.0 * Math.PI;
        // Clockwise takes the complementary parameter range. For start 0 and end 90, the edge
        // spans π/2..2π, the 270° path, and the reversal below makes it run from 0 down to 90.
        double p1 = _IsClockwise ? endRad : startRad;
        double p2 = _IsClockwise ? startRad + 2.0 * Math.PI : endRad;

        BRepBuilderAPI_MakeEdge arcMakeEdge = new BRepBuilderAPI_MakeEdge(circle, p1, p2);
        if (!arcMakeEdge.IsDone()) return null;
        TopoDS_Edge arcEdge = arcMakeEdge.Edge();
        if (_IsClockwise) arcEdge.Reverse();

        // Endpoints use the original start and end angles, so the pie reads centre → start → arc →
        // end → centre in both directions.
        Pnt p1Pt = ElCLib.Value(startRad, circle);
        Pnt p2Pt = ElCLib.Value(endRad, circle);
        BRepBuilderAPI_MakeEdge l1 = new BRepBuilderAPI_MakeEdge(centerPoint, p1Pt);
        BRepBuilderAPI_MakeEdge l3 = new BRepBuilderAPI_MakeEdge(p2Pt, centerPoint);

        BRepBuilderAPI_MakeWire wireBuilder = new BRepBuilderAPI_MakeWire();
        wireBuilder.Add(l1.Edge());
        wireBuilder.Add(arcEdge);
        wireBuilder.Add(l3.Edge());
        if (!wireBuilder.IsDone()) return null;
        return wireBuilder.Wire();
    }


    /// <summary>
    /// Display sampling uses a 0.01 chord tolerance; beyond 4000 segments an empty list is
    /// returned.
    /// </summary>
    public IReadOnlyList<Pnt2d[]>? GetDisplayPolylines()
    {
        if (!HasEllipticalOutline)
            return BuildManagedPolylines(chordTolerance: 0.01, maxSegments: 4000);
        return GetEllipticalOutline().GetDisplayPolylines();
    }
    public DisplayBounds2D GetDisplayBounds()
    {
        // Elliptical bounds are taken from the shared round-geometry snapshot.
        if (HasEllipticalOutline)
            return RoundPrimitiveGeometry.Read(this).Bounds;
        double r = Math.Max(_Radius, 1e-6);
        double centerX = _CenterPoint.X;
        double centerY = _CenterPoint.Y;
        // Non-finite inputs yield Empty bounds rather than NaN boxes.
        if (!double.IsFinite(r) || !double.IsFinite(centerX) || !double.IsFinite(centerY))
            return DisplayBounds2D.Empty;
        if (IsFullCircle)
            return _FiniteCircleBounds(centerX - r, centerY - r, centerX + r, centerY + r);
        if (!double.IsFinite(_StartAngle) || !double.IsFinite(_EndAngle))
            return DisplayBounds2D.Empty;
        double twoPi = 2.0 * Math.PI;
        double startRad = _StartAngle.ToRad();
        double endRad = _EndAngle.ToRad();
        if (endRad < startRad) endRad += twoPi;
        if (Math.Abs(endRad - startRad) < 1e-5) endRad += twoPi;
        // Same parameter range as the exact outline. A sweep that is non-positive, non-finite or
        // over 2π falls back to sampled bounds.
        double start = _IsClockwise ? endRad : startRad;
        double sweep = (_IsClockwise ? startRad + twoPi : endRad) - start;
        if (!double.IsFinite(sweep) || sweep <= 0.0 || sweep > twoPi) return _SampledCircleBounds();

        // The box starts at the centre because the pie outline passes through it.
        double minX = centerX;
        double minY = centerY;
        double maxX = centerX;
        double maxY = centerY;
        void Include(double x, double y)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        // Both arc endpoints always bound the pie.
        Include(centerX + r * Math.Cos(startRad), centerY + r * Math.Sin(startRad));
        Include(centerX + r * Math.Cos(endRad), centerY + r * Math.Sin(endRad));

        // An axis extreme at k·π/2 lies on the arc when its ccw offset from the start is within
        // the sweep. For 0..90 ccw, the phase is 0: offsets 0 and π/2 are included, π and 3π/2
        // skipped, giving cx..cx+r by cy..cy+r.
        double phase = start % twoPi;
        if (phase < 0.0) phase += twoPi;
        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            double parameter = quadrant * Math.PI * 0.5 - phase;
            if (parameter < 0.0) parameter += twoPi;
            if (parameter > sweep) continue;
            switch (quadrant)
            {
                case 0: Include(centerX + r, centerY); break;
                case 1: Include(centerX, centerY + r); break;
                case 2: Include(centerX - r, centerY); break;
                default: Include(centerX, centerY - r); break;
            }
        }
        return _FiniteCircleBounds(minX, minY, maxX, maxY);
    }

    /// <summary>Finite bounding box for renderer and STEP consumers.</summary>
    private static DisplayBounds2D _FiniteCircleBounds(
        double minX, double minY, double maxX, double maxY)
    {
        // Also rejects finite corners whose width or height overflows, for example min -1e308 and
        // max 1e308.
        DisplayBounds2D bounds = new DisplayBounds2D(minX, minY, maxX, maxY);
        return !double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY)
            || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
            ? DisplayBounds2D.Empty : bounds;
    }
    private DisplayBounds2D _SampledCircleBounds()
    {
        // Uses display sampling, so an over-budget circle yields Empty bounds.
        IReadOnlyList<Pnt2d[]>? polylines = GetDisplayPolylines();
        if (polylines == null || polylines.Count == 0) return DisplayBounds2D.Empty;
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (Pnt2d[] points in polylines)
        {
            if (points == null) continue;
            foreach (Pnt2d point in points)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }
        }
        // Min still above max means no points were seen.
        if (minX > maxX || minY > maxY) return DisplayBounds2D.Empty;
        return new DisplayBounds2D(minX, minY, maxX, maxY);
    }

    public IReadOnlyList<Pnt2d[]>? GetBooleanPolylines(double localTolerance)
    {
        // Boolean operations use the caller's tolerance with a much larger 2,000,000 segment
        // budget.
        if (!HasEllipticalOutline)
            return BuildManagedPolylines(localTolerance, maxSegments: 2_000_000);
        return GetEllipticalOutline().GetBooleanPolylines(localTolerance);
    }

    private IReadOnlyList<Pnt2d[]>? BuildManagedPolylines(double chordTolerance, int maxSegments)
    {
        double r  = Math.Max(_Radius, 1e-6);
        double cx = _CenterPoint.X;
        double cy = _CenterPoint.Y;

        if (IsFullCircle)
        {
            // A full circle gives fn + 1 points. Sampling starts at the seam, goes negative when
            // clockwise, and the last point repeats the first to close the ring.
            int fn = _ArcSegments(r, 2.0 * Math.PI, chordTolerance, maxSegments);
            // 0 means the requested tolerance cannot be reproduced at bounded cost.
            if (fn == 0) return Array.Empty<Pnt2d[]>();
            Pnt2d[] pts = new Pnt2d[fn + 1];
            for (int i = 0; i < fn; ++i)
            {
                double a = _DrawingSeam + (_IsClockwise ? -1 : 1) * 2.0 * Math.PI * i / fn;
                pts[i] = new Pnt2d(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            }
            pts[fn] = pts[0];
            return new[] { pts };
        }

        // Angle handling mirrors CreateExactOutlineForDirectMarking so sampled and exact outlines
        // agree.
        double start = _StartAngle.ToRad();
        double end   = _EndAngle.ToRad();
        if (end < start) end += 2.0 * Math.PI;
        if (Math.Abs(end - start) < 1e-5) end += 2.0 * Math.PI;

        double p1 = _IsClockwise ? end : start;
        double p2 = _IsClockwise ? start + 2.0 * Math.PI : end;
        double sweep = p2 - p1;

        int n = _ArcSegments(r, sweep, chordTolerance, maxSegments);
        if (n == 0) return Array.Empty<Pnt2d[]>();

        Pnt2d centre = new Pnt2d(cx, cy);
        // The pie polyline holds the centre, n + 1 arc points and the centre again: n + 3 points
        // in all.
        var list = new List<Pnt2d>(n + 3);
        list.Add(centre);
        for (int i = 0; i <= n; ++i)
        {
            // Clockwise sampling walks from p2 down to p1, that is from the start angle back to
            // the end angle.
            double a = _IsClockwise ? p2 - sweep * i / n : p1 + sweep * i / n;
            list.Add(new Pnt2d(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        list.Add(centre);
        return new[] { list.ToArray() };
    }

    public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

    public IReadOnlyList<Pnt2d[]>? GetDisplayHatches()
    {
        return DirectHatchHelper.Hatches(this, Engraving);
    }

    /// <summary>
    /// Conservative number of chords whose maximum deviation is no greater than
    /// the requested tolerance, with a floor of one chord per 0.105 rad of sweep.
    /// Returns 0 when more than maxSegments chords would be needed.
    /// </summary>
    private static int _ArcSegments(double radius, double sweepRad, double chordTolerance, int maxSegments)
    {
        // Invalid or non-positive tolerances fall back to 0.01; tiny ones are floored at 1e-12.
        double tol = double.IsFinite(chordTolerance) && chordTolerance > 0.0
            ? Math.Max(chordTolerance, 1e-12)
            : 0.01;
        // A chord spanning angle θ deviates r(1 − cos(θ/2)), so each chord may span 2·acos(1 −
        // tol/r). For r = 10 and tol = 0.01 this gives 2π/0.0894 ≈ 70.25, against a floor of
        // 2π/0.105 ≈ 59.8, so 71 segments.
        double bySagitta = radius > tol
            ? sweepRad / (2.0 * Math.Acos(1.0 - tol / radius))
            : sweepRad / 0.105;
        double byFloor = sweepRad / 0.105;
        double wanted = Math.Ceiling(Math.Max(bySagitta, byFloor));
        if (!double.IsFinite(wanted) || wanted > maxSegments) return 0;
        int n = (int)wanted;
        // At least two segments are always returned.
        if (n < 2) n = 2;
        return n;
    }

    // ════════════════════════════════════════════════════════════
    //  椭圆支持
    //  约定：IndependentRadiusY == 0 → 正圆（KeepAspectRatio = true）
    //        IndependentRadiusY >  0 → 椭圆（X 半径 = Radius，Y 半径 = IndependentRadiusY）
    // ════════════════════════════════════════════════════════════

    private double _IndependentRadiusY = 0.0;

    /// <summary>椭圆 Y 向半径，0 表示正圆（与 Radius 相等）</summary>
    [SerializeMember]
    public double IndependentRadiusY
    {
        get => _IndependentRadiusY;
        set
        {
            // Compared exactly; negative or non-finite values throw instead of being clamped.
            if (_IndependentRadiusY.Equals(value)) return;
            if (!double.IsFinite(value) || value < 0.0)
                throw new System.ArgumentOutOfRangeException(nameof(value));
            SaveUndo();
            _IndependentRadiusY = value;
            Invalidate();
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(RadiusY));
            RaisePropertyChanged(nameof(KeepAspectRatio));
        }
    }

    /// <summary>实际 Y 向半径（无独立值时等于 Radius）</summary>
    public double RadiusY => _IndependentRadiusY > 0.0 ? _IndependentRadiusY : _Radius;

    /// <summary>
    /// A positive Y radius equal to Radius still draws as a circle, although KeepAspectRatio
    /// reports false.
    /// </summary>
    internal bool HasEllipticalOutline => _IndependentRadiusY > 0.0 && _IndependentRadiusY != _Radius;

    // Cached ellipse for the current round geometry; rebuilt when the geometry changes.
    private RoundPrimitiveGeometry? _CachedRoundGeometry;
    private Ellipse? _CachedEllipse;
    /// <summary>
    /// The cache is keyed by RoundPrimitiveGeometry equality, so any geometry change rebuilds the
    /// detached Ellipse on the next call.
    /// </summary>
    internal Ellipse GetEllipticalOutline()
    {
        RoundPrimitiveGeometry roundData = RoundPrimitiveGeometry.Read(this);
        if (_CachedRoundGeometry != roundData)
        {
            _CachedEllipse = roundData.DetachedEllipse();
            _CachedRoundGeometry = roundData;
        }
        return _CachedEllipse!;
    }

    internal void InstallRoundGeometry(RoundPrimitiveGeometry data)
    {
        // Writes fields directly, without undo, Invalidate or notification; callers must do those.
        // An Equal snapshot stores 0 so the shape reverts to aspect-locked mode.
        _CenterPoint = data.Center;
        _Radius = data.RadiusX;
        _IndependentRadiusY = data.Equal ? 0 : data.RadiusY;
        _StartAngle = data.StartAngle; _EndAngle = data.EndAngle;
        _IsClockwise = data.Clockwise; _DrawingSeam = data.Seam;
    }

    /// <summary>
    /// Canonically represent an adjusted independent frame as a round ellipse.
    /// The input transform maps bilateral local coordinates into drawing space;
    /// the resulting frame rotation is returned in <paramref name="rotation"/>.
    /// </summary>
    internal bool TryBakeIndependentFrame(
        double c00, double c10, double c01, double c11, out double rotation)
    {
        // Returns false, leaving the shape untouched, unless an independent Y radius is set and
        // the scaled matrix is finite and non-singular.
        rotation = 0.0;
        if (_IndependentRadiusY <= 0.0) return false;
        double m00 = c00 * _Radius, m10 = c10 * _IndependentRadiusY;
        double m01 = c01 * _Radius, m11 = c11 * _IndependentRadiusY;
        double peak = Math.Max(Math.Max(Math.Abs(m00), Math.Abs(m10)),
            Math.Max(Math.Abs(m01), Math.Abs(m11)));
        if (!double.IsFinite(peak) || peak == 0.0) return false;
        // Dividing by the largest entry keeps the products below within range; peak is multiplied
        // back into the radii at the end.
        m00 /= peak; m10 /= peak; m01 /= peak; m11 /= peak;
        double det = m00 * m11 - m10 * m01;
        if (det == 0.0) return false;
        double gramA = m00 * m00 + m10 * m10;
        double gramC = m01 * m01 + m11 * m11;
        double gramB = m00 * m01 + m10 * m11;
        // Half of atan2(2B, A − C) is the rotation that diagonalises the Gram terms. It is folded
        // into ±π/4 so the smallest equivalent turn is chosen.
        double turn = Math.Atan2(2.0 * gramB, gramA - gramC) * 0.5;
        while (turn > Math.PI / 4.0) turn -= Math.PI / 2.0;
        while (turn < -Math.PI / 4.0) turn += Math.PI / 2.0;
        double csv = Math.Cos(turn), snv = Math.Sin(turn);
        double a = csv * m00 + snv * m01, c = csv * m10 + snv * m11;
        double e = -snv * m00 + csv * m01;
        double rx = Math.Sqrt(a * a + c * c);
        // Deriving ry from the determinant keeps the area, rx·ry = |det|, of the transformed
        // shape.
        double ry = Math.Abs(det) / rx;
        if (rx <= 0.0 || ry <= 0.0 || !double.IsFinite(rx * peak)
            || !double.IsFinite(ry * peak))
            return false;
        if (!IsFullCircle)
        {
            double phase = Math.Atan2(e / ry, a / rx) * 180.0 / Math.PI;
            double sign = Math.Sign(det);
            // Maps angles into [0, 360) relative to the new frame. With phase 30 and a mirrored
            // frame (sign −1), 90° maps to −60, stored as 300.
            double Map(double degrees) => ((phase + sign * degrees) % 360.0 + 360.0) % 360.0;
            _StartAngle = Map(_StartAngle); _EndAngle = Map(_EndAngle);
        }
        // A negative determinant mirrors the shape, so the drawing direction flips to keep the
        // same visual path.
        if (det < 0.0) _IsClockwise = !_IsClockwise;
        // The centre is rotated by −turn into the baked frame.
        _CenterPoint = new Pnt2d(
            csv * _CenterPoint.X + snv * _CenterPoint.Y,
            -snv * _CenterPoint.X + csv * _CenterPoint.Y);
        _Radius = peak * rx;
        _IndependentRadiusY = peak * ry;
        // Fields were written directly, so the cached ellipse key is cleared to force a rebuild.
        _CachedRoundGeometry = null;
        Invalidate();
        rotation = turn;
        return true;
    }

    /// <summary>Commit a static frame and its update as one typed fact.</summary>
    internal void InstallDrawingTransform(
        PlanarDrawingTransform change, RoundPrimitiveGeometry next, double turn)
    {
        // Snapshot of the current geometry, compared with the requested one to decide what
        // changed.
        RoundPrimitiveGeometry old = RoundPrimitiveGeometry.Read(this);
        if (next != old)
        {
            // Each changed property gets its own named undo entry before any field is overwritten.
            if (!next.Center.Equals(old.Center)) SaveUndo(nameof(CenterPoint));
            if (next.RadiusX != old.RadiusX) SaveUndo(nameof(Radius));
            // Compared against the stored field because an Equal snapshot is stored as 0.
            if ((next.Equal ? 0.0 : next.RadiusY) != _IndependentRadiusY)
                SaveUndo(nameof(IndependentRadiusY));
            if (next.StartAngle != old.StartAngle) SaveUndo(nameof(StartAngle));
            if (next.EndAngle != old.EndAngle) SaveUndo(nameof(EndAngle));
            if (next.Clockwise != old.Clockwise) SaveUndo(nameof(IsClockwise));
            if (next.Seam != old.Seam) SaveUndo(nameof(DrawingSeam));
            InstallRoundGeometry(next);
            Invalidate();
            NotifyRoundGeometry();
        }
        // The frame pose is applied to Body even when the geometry itself did not change.
        change.TurnLocalFrame(turn).SetPose(Body);
    }

    internal void NotifyRoundGeometry()
    {
        // Work is queued through ObjectEditTransaction: runtime invalidation first, then one
        // geometry notification per name.
        ObjectEditTransaction.Notify(InvalidateRuntime);
        // Twelve names cover the stored geometry and the properties derived from it.
        foreach (string field in new[] {nameof(Radius), nameof(Diameter),
            nameof(IndependentRadiusY), nameof(RadiusY), nameof(KeepAspectRatio),
            nameof(CenterPoint), nameof(CenterX), nameof(CenterY), nameof(StartAngle),
            nameof(EndAngle), nameof(IsFullCircle), nameof(IsClockwise)})
            ObjectEditTransaction.Notify(() => RaiseGeometryPropertyChanged(field));
    }
}

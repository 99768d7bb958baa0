/*
 * A 2D line segment that starts at the local origin and is defined by a length and an angle in
 * radians. The angle can also be read and written in degrees for the UI, and the line can be sized
 * through width and height for a rectangular resize handle. MakeInternal builds a one-edge wire.
 * Only for an exact Line1 with 3D engraving and a suitable model does it also build a backing
 * shape, project the line onto it, and store a compound. The display methods compute their points
 * directly from the two fields, without the OCCT geometry.
 */
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Serializable = TELVIBEX.Common.Serialization.SerializeMemberAttribute;
using SerializableType = TELVIBEX.Common.Serialization.SerializeTypeAttribute;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

[SerializableType]
public class Line1 : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider
{
    [@Serializable]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    private double _Length = 1.0;
    [@Serializable]
    public double Length
    {
        get => _Length;
        set
        {
            if (_Length != value)
            {
                SaveUndo(nameof(Length));
                // Values below 0.001, including negatives, are stored as 0.001. The guard compares
                // the unclamped input, so setting 0 on a line that is already 0.001 long still
                // records undo and raises the change.
                _Length = Math.Max(value, 0.001);  // 最小长度 0.001mm
                Invalidate();
                RaisePropertyChanged(nameof(Length));
            }
        }
    }

    private double _AngleRadian = 0.0;
    // 角度以弧度存储，底层几何计算始终基于弧度
    [@Serializable]
    [Browsable(false)]
    public double Angle
    {
        get => _AngleRadian;
        set
        {
            if (_AngleRadian != value)
            {
                SaveUndo(nameof(Angle));
                // The radians are stored as given, with no normalization; only AngleInDegrees
                // normalizes. AngleInDegrees is notified as well because it is derived from this
                // field.
                _AngleRadian = value;
                Invalidate();
                RaisePropertyChanged(nameof(Angle));
                RaisePropertyChanged(nameof(AngleInDegrees));
            }
        }
    }

    /// <summary>
    /// 角度：直线的旋转角度（度）
    /// UI 显示用，与读写弧度的 <see cref="Angle"/> 换算；写入时规范化到 0–360 度。
    /// </summary>
    [Browsable(true)]
    [LocalizedDisplayName("Attr_Angle")]
    [LocalizedDescription("Attr_Desc_LineAngle")]
    public double AngleInDegrees
    {
        get
        {
            // Negative angles read as their positive equivalent: -π/2 gives -90, which is shown as
            // 270. Angles above 2π are not wrapped, so 3π reads as 540.
            double degrees = _AngleRadian * 180.0 / Math.PI;
            // 负角度加 360 度
            if (degrees < 0) degrees += 360.0;
            return degrees;
        }
        set
        {
            // C# % keeps the sign of the dividend, so -30 becomes -30 and is then shifted to 330,
            // and 720 becomes 0. Writing through Angle keeps undo and notifications.
            double v = value % 360.0;
            if (v < 0) v += 360.0;
            Angle = v * (Math.PI / 180.0);
        }
    }
    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// 获取当前宽度和高度（用于 RectResizeAdorner）
    /// </summary>
    public void GetDimensions(out double width, out double height)
    {
        // These are the sizes of the segment's bounding box. Example: length 10 at 30° gives width
        // 8.66 and height 5.
        width = Math.Abs(_Length * Math.Cos(_AngleRadian));
        height = Math.Abs(_Length * Math.Sin(_AngleRadian));
    }

    /// <summary>
    /// 设置宽高（用于 RectResizeAdorner 的拖拽操作）。
    /// 修改过程中保持当前直线所在的象限不翻转。
    /// </summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
        // 当前角度的方向：cos(θ)、sin(θ)（不为零才有意义）
        double cos = Math.Cos(_AngleRadian);
        double sin = Math.Sin(_AngleRadian);

        // 取 cos、sin 的符号，接近零时为 0
        double signX = 0;
        // The 1e-9 threshold treats a component that is zero only up to rounding as exactly 0. For
        // example, cos(π/2) is about 6e-17. A 0 sign then removes that dimension from the drag.
        if (Math.Abs(cos) > 1e-9) signX = Math.Sign(cos);
        double signY = 0;
        if (Math.Abs(sin) > 1e-9) signY = Math.Sign(sin);

        // 绝对值赋予当前方向，绝不允许翻转
        double x = newWidth * signX;
        // Example: at 135° signX is -1 and signY is +1. A new width 3 and height 4 give x = -3 and
        // y = 4, so the length becomes 5 and the angle atan2(4, -3) ≈ 126.87°, still in the same
        // quadrant. For a horizontal line signY is 0, so the new height has no effect.
        double y = newHeight * signY;

        // 长度可以改变（拖拽端点时合理）
        double newLength = Math.Sqrt(x * x + y * y);

        // 按新宽高重新计算角度，象限保持不变
        double newAngle = Math.Atan2(y, x);

        // Length and Angle are written through their setters one after the other, so each records
        // its own undo entry and invalidates the shape separately.
        Length = newLength;
        Angle = newAngle;
    }

    /// <summary>
    /// 创建指定长度和角度的直线
    /// </summary>
    /// <param name="length">线长度</param>
    /// <param name="angleInRadians">角度（弧度）</param>
    /// <returns>直线对象</returns>
    public static Line1 Create(double length, double angleInRadians = 0.0)
    {
        // The object initializer writes the fields directly, bypassing the setters, so no undo or
        // notification occurs. The length gets the same 0.001 minimum, and the angle is not
        // normalized.
        return new Line1
        {
            _Length = Math.Max(length, 0.001),
            _AngleRadian = angleInRadians
        };
    }

    /// <summary>
    /// 创建水平直线（X 轴方向）
    /// </summary>
    /// <param name="length">线长度</param>
    /// <returns>直线对象</returns>
    public static Line1 CreateHorizontal(double length)
    {
        return new Line1
        {
            _Length = Math.Max(length, 0.001),
            _AngleRadian = 0.0
        };
    }

    /// <summary>
    /// 创建垂直直线（Y 轴方向）
    /// </summary>
    /// <param name="length">线长度</param>
    /// <returns>直线对象</returns>
    public static Line1 CreateVertical(double length)
    {
        return new Line1
        {
            _Length = Math.Max(length, 0.001),
            _AngleRadian = Math.PI / 2.0
        };
    }


    public Line1()
    {
        Engraving ??= new EngravingConfig();
    }

    // 起点固定为原点 (0,0,0)，终点由 Length 和 Angle 决定。
    internal TopoDS_Wire CreatePlanarOutline()
    {
        // The 0.001 minimum is re-applied before building the edge, because OCCT cannot make an
        // edge between coincident points.
        double len = Math.Max(_Length, 0.001);
        double angle = _AngleRadian;
        double ex = len * Math.Cos(angle);
        double ey = len * Math.Sin(angle);


        var p1Vertex = new Pnt(0.0, 0.0, 0.0);
        var p2Vertex = new Pnt(ex, ey, 0.0);

        // 创建边和线框
        var mkEdge = new BRepBuilderAPI_MakeEdge(p1Vertex, p2Vertex);
        var edge = mkEdge.Edge();
        var mkWire = new BRepBuilderAPI_MakeWire(edge);

        return mkWire.Wire();
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
        try
        {
            BRep = CreatePlanarOutline();
            // The exact-type check keeps subclasses out of the 3D branch, so they get only the
            // planar outline.
            if (GetType() == typeof(Line1) && Engraving.Enable3D)
            {
                var model = Engraving.Model3D;
                // A null model, a SlopeModel or a CylinderModel all skip the backing shape and
                // keep the plain wire.
                if (model is not null and not SlopeModel and not CylinderModel)
                {
                    var box = new Bnd_Box();
                    BRepBndLib.Add(BRep, box);
                    if (!box.IsVoid())
                    {
                        double minX = 0;
                        double minY = 0;
                        double minZ = 0;
                        double maxX = 0;
                        double maxY = 0;
                        double maxZ = 0;
                        box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                        double absoluteWidth = maxX - minX;
                        double absoluteHeight = maxY - minY;
                        // The backing model is the line's bounding box grown by 2 on every side
                        // and centred on it. Example: a horizontal line of length 10 gives a model
                        // about 14 by 4, centred near (5, 0).
                        double modelMargin = 2.0;
                        double modelWidth = absoluteWidth + modelMargin * 2.0;
                        double modelHeight = absoluteHeight + modelMargin * 2.0;
                        double centerX = (minX + maxX) / 2.0;
                        double centerY = (minY + maxY) / 2.0;
                        var modelCenter = new Pnt(centerX, centerY, 0);

                        // The compound holds the backing model when it should be rendered,
                        // followed by the engraving projection (or the plain outline).
                        var modelTransformation = Body?.GetTransformation() ?? Trsf.Identity;
                        var brep3d = Engraving.Model3D!.MakeShape(
                            modelWidth, modelHeight,
                            modelCenter, modelTransformation);

                        // If MakeShape returns null, BRep stays as the plain wire.
                        if (brep3d is not null)
                        {
                            var projectionSource = BRep;
                            var projected = ProjectionHelper.ProjectForEngraving(
                                brep3d,
                                BRep,
                                Engraving,
                                Body?.GetTransformation() ?? Trsf.Identity);
                            // A null or empty projection falls back to the unprojected outline.
                            if (projected is not null && projected.NbChildren() > 0)
                            {
                                projectionSource = projected;
                            }

                            var builder = new BRep_Builder();
                            var compound = new TopoDS_Compound();
                            builder.MakeCompound(compound);
                            // The backing model is added first, and only when it should be
                            // rendered; the projection or outline always follows it.
                            if (Engraving.Model3D!.ShouldRender)
                            {
                                builder.Add(compound, brep3d);
                            }

                            builder.Add(compound, projectionSource);
                            BRep = compound;
                        }
                    }
                }
            }
            
            // The base step runs inside the try block, so an exception it throws also clears BRep
            // and returns false.
            return base.MakeInternal(flags);
        }
        catch (Exception)
        {
            // 几何创建失败时清空 BRep
            BRep = null;
            return false;
        }
    }

    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
    {
        // This is a single two-point polyline from the origin to the end point. It uses the raw
        // length and angle rather than the built geometry.
        var end = new Pnt2d(_Length * Math.Cos(_AngleRadian), _Length * Math.Sin(_AngleRadian));
        return [new[] { Pnt2d.Origin, end }];
    }

    /// <summary>
    /// The tolerance is ignored because a straight segment needs no subdivision.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance) => GetDisplayPolylines();

    /// <summary>
    /// An open line encloses no area, so there are no fill hatches.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayHatches() => Array.Empty<Pnt2d[]>();

}

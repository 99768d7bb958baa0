/*
 * Stores the segments of an offset outline, with an affine transform (scale, skew, mirror) applied
 * on top of them, and builds both an OCCT compound and 2D polylines from them. Create checks the
 * input segments, keeps the usable ones and records their bounding box as the base frame.
 * MakeInternal and GetDisplayPolylines each rebuild the same 2×2 matrix from the transform fields.
 * They map every point relative to BaseMinX/BaseMinY, so the base box's minimum corner becomes the
 * local origin. Resizing, flipping and the boolean and hatch queries all work through the
 * scale/mirror fields or those mapped polylines.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 膨胀/腐蚀偏移形状 - 表示对原始形状的偏移操作
    /// </summary>
    [SerializeType]
    public sealed class OffsetShape : Shape2D, IResizableShape, IEngravable, IDisplay2DProvider
    {
        /// <summary>
        /// Upper bound on stored segments: Create throws past it, and both builders treat a larger
        /// list as unbuildable.
        /// </summary>
        private const int MaximumOffsetLines = 100000;

        /// <summary>
        /// 偏移线段集合
        /// </summary>
        [SerializeMember]
        public List<LineEntry> OffsetLines { get; set; } = [];

        /// <summary>
        /// 缩放因子X - 控制X方向的大小
        /// </summary>
        [SerializeMember]
        public double ScaleX
        {
            get => _ScaleX;
            set
            {
                // Changes within 1e-10 are ignored, so no undo step, rebuild or notification is
                // produced. The undo snapshot is taken before the field changes. Width is raised
                // too because it is derived from _ScaleX.
                if (System.Math.Abs(_ScaleX - value) > 1e-10)
                {
                    SaveUndo("ScaleX");
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                    RaisePropertyChanged(nameof(Width));
                }
            }
        }

        /// <summary>
        /// 缩放因子Y - 控制Y方向的大小
        /// </summary>
        [SerializeMember]
        public double ScaleY
        {
            get => _ScaleY;
            set
            {
                // Same change filter as ScaleX; Height is raised because it is derived from
                // _ScaleY.
                if (System.Math.Abs(_ScaleY - value) > 1e-10)
                {
                    SaveUndo("ScaleY");
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                    RaisePropertyChanged(nameof(Height));
                }
            }
        }

        /// <summary>
        /// X方向倾斜角度 - 控制水平方向的倾斜
        /// </summary>
        [SerializeMember]
        public double SkewX
        {
            get => _SkewX;
            set
            {
                // Skew values go through Math.Tan in the builders, so they are read as radians.
                if (System.Math.Abs(_SkewX - value) > 1e-10)
                {
                    SaveUndo("SkewX");
                    _SkewX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewX));
                }
            }
        }

        /// <summary>
        /// Y方向倾斜角度 - 控制垂直方向的倾斜
        /// </summary>
        [SerializeMember]
        public double SkewY
        {
            get => _SkewY;
            set
            {
                if (System.Math.Abs(_SkewY - value) > 1e-10)
                {
                    SaveUndo("SkewY");
                    _SkewY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewY));
                }
            }
        }

        /// <summary>
        /// X轴镜像 - true表示水平翻转
        /// </summary>
        [SerializeMember]
        public bool MirrorX
        {
            get => _MirrorX;
            set
            {
                // Setting the same flag again is a no-op; FlipX/FlipY rely on this setter for undo
                // and rebuild.
                if (_MirrorX != value)
                {
                    SaveUndo("MirrorX");
                    _MirrorX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MirrorX));
                }
            }
        }

        /// <summary>
        /// Y轴镜像 - true表示垂直翻转
        /// </summary>
        [SerializeMember]
        public bool MirrorY
        {
            get => _MirrorY;
            set
            {
                if (_MirrorY != value)
                {
                    SaveUndo("MirrorY");
                    _MirrorY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MirrorY));
                }
            }
        }

        /// <summary>
        /// 偏移距离
        /// </summary>
        [SerializeMember]
        public double OffsetDistance { get; set; }

        /// <summary>
        /// 是否向内偏移
        /// </summary>
        [SerializeMember]
        public bool OffsetInside { get; set; }

        /// <summary>
        /// 偏移角是否为圆角
        /// </summary>
        [SerializeMember]
        public bool ArcCorner { get; set; }

        /// <summary>
        /// 偏移次数
        /// </summary>
        [SerializeMember]
        public int OffsetCount { get; set; } = 1;

        /// <summary>
        /// 原始形状引用
        /// </summary>
        [SerializeMember]
        public Shape2D OriginalShape { get; set; }

        /// <summary>
        /// 原始形状的类型名称（用于序列化恢复时标识原始类型）
        /// </summary>
        [SerializeMember]
        public string OriginalShapeTypeName { get; set; }

        /// <summary>
        /// 基准宽度 - 用于计算缩放
        /// </summary>
        [SerializeMember]
        public double BaseWidth { get; private set; } = 1.0;

        /// <summary>
        /// 基准高度 - 用于计算缩放
        /// </summary>
        [SerializeMember]
        public double BaseHeight { get; private set; } = 1.0;

        /// <summary>
        /// 基准包围盒最小X - 用于计算缩放
        /// </summary>
        [SerializeMember]
        private double BaseMinX { get; set; } = 0.0;

        /// <summary>
        /// 基准包围盒最小Y - 用于计算缩放
        /// </summary>
        [SerializeMember]
        private double BaseMinY { get; set; } = 0.0;

        /// <summary>
        /// Read-only access to the private serialized base origin; the mapping subtracts these from
        /// every point.
        /// </summary>
        public double BaseMinXValue => BaseMinX;
        public double BaseMinYValue => BaseMinY;

        double _ScaleX = 1.0;
        double _ScaleY = 1.0;
        double _SkewX;
        double _SkewY;
        bool _MirrorX;
        bool _MirrorY;

        /// <summary>
        /// 实际宽度
        /// </summary>
        public double Width => BaseWidth * System.Math.Abs(_ScaleX);

        /// <summary>
        /// 实际高度
        /// </summary>
        public double Height => BaseHeight * System.Math.Abs(_ScaleY);

        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// 雕刻配置
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        /// <summary>
        /// 偏移线段（起点、终点）
        /// </summary>
        [SerializeType]
        public sealed class LineEntry
        {
            [SerializeMember]
            public Pnt2d Start { get; set; }

            [SerializeMember]
            public Pnt2d End { get; set; }
        }

        /// <summary>
        /// Factory; throws for an invalid distance, a count below 1, any non-finite coordinate,
        /// more than MaximumOffsetLines kept segments or no kept segments. The distance is stored
        /// as its absolute value. OffsetDistance, OffsetInside, ArcCorner and OffsetCount are only
        /// recorded: the builders here read OffsetLines alone.
        /// </summary>
        public static OffsetShape Create(
            IEnumerable<(Pnt2d start, Pnt2d end)> offsetLines,
            Shape2D originalShape,
            double distance,
            bool offsetInside,
            bool arcCorner,
            string originalShapeTypeName = null,
            int offsetCount = 1)
        {
            if (!OffsetAlgorithm2D.IsOffsetDistanceValid(distance))
                throw new System.ArgumentOutOfRangeException(nameof(distance));
            if (offsetCount < 1)
                throw new System.ArgumentOutOfRangeException(nameof(offsetCount));

            var shape = new OffsetShape
            {
                OriginalShape = originalShape,
                OriginalShapeTypeName = originalShapeTypeName ?? originalShape?.GetType().Name ?? "Unknown",
                OffsetDistance = System.Math.Abs(distance),
                OffsetCount = offsetCount,
                OffsetInside = offsetInside,
                ArcCorner = arcCorner
            };

            if (offsetLines != null)
            {
                foreach (var (start, end) in offsetLines)
                {
                    if (!_IsFinite(start) || !_IsFinite(end))
                        throw new System.ArgumentException(
                            "Offset geometry contains a non-finite coordinate.",
                            nameof(offsetLines));

                    // Segments shorter than 1e-9 are dropped silently and do not count toward the
                    // limit.
                    if (start.Distance(end) < 1e-9)
                        continue;
                    if (shape.OffsetLines.Count >= MaximumOffsetLines)
                        throw new System.ArgumentException(
                            "Offset geometry exceeds the safe segment limit.",
                            nameof(offsetLines));
                    shape.OffsetLines.Add(new LineEntry { Start = start, End = end });
                }
            }
            if (shape.OffsetLines.Count == 0)
                throw new System.ArgumentException("Offset geometry is empty.", nameof(offsetLines));

            // Bounds must be computed after all segments are added, since they fix the base frame
            // used by Width, Height and the mapping.
            shape._ComputeBaseBounds();
            return shape;
        }

        private static bool _IsFinite(Pnt2d point)
        {
            return double.IsFinite(point.X) && double.IsFinite(point.Y);
        }

        /// <summary>
        /// Scans every endpoint for min/max. If the box has no extent on either axis it falls back
        /// to origin (0,0) and size 1×1. Example: only segment (2,3)-(7,3) gives minY == maxY == 3,
        /// so BaseWidth and BaseHeight become 1 and BaseMinX/BaseMinY become 0, not 5 and 2/3.
        /// </summary>
        private void _ComputeBaseBounds()
        {
            // Starting at MaxValue/MinValue means an empty list also ends in the fallback branch.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var entry in OffsetLines)
            {
                if (entry.Start.X < minX) minX = entry.Start.X;
                if (entry.Start.Y < minY) minY = entry.Start.Y;
                if (entry.Start.X > maxX) maxX = entry.Start.X;
                if (entry.Start.Y > maxY) maxY = entry.Start.Y;
                if (entry.End.X < minX) minX = entry.End.X;
                if (entry.End.Y < minY) minY = entry.End.Y;
                if (entry.End.X > maxX) maxX = entry.End.X;
                if (entry.End.Y > maxY) maxY = entry.End.Y;
            }

            if (minX >= maxX || minY >= maxY)
            {
                BaseMinX = 0.0;
                BaseMinY = 0.0;
                BaseWidth = 1.0;
                BaseHeight = 1.0;
                return;
            }

            BaseMinX = minX;
            BaseMinY = minY;
            BaseWidth = maxX - minX;
            BaseHeight = maxY - minY;
        }

        /// <summary>
        /// Any null entry or non-finite point aborts the whole build with BRep null. Zero-length or
        /// failing edges are only skipped. Any exception, including one from the base build, also
        /// ends with BRep null and false.
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            try
            {
                // 1. 构造 BRep：从 OffsetLines 生成线段集合
                if (OffsetLines == null || OffsetLines.Count == 0 ||
                    OffsetLines.Count > MaximumOffsetLines)
                {
                    BRep = null;
                    return false;
                }

                // Tangent of the skew angle is the shear factor; a NaN or infinite skew yields NaN
                // here, which the matrix check below rejects.
                double skewXRad = System.Math.Tan(_SkewX);
                double skewYRad = System.Math.Tan(_SkewY);
                double scaleMirrorX = _MirrorX ? -1.0 : 1.0;
                double scaleMirrorY = _MirrorY ? -1.0 : 1.0;

                double effScaleX = _ScaleX;
                double effScaleY = _ScaleY;

                // 2×2 仿射矩阵（3D XY 投影）
                double m11 = effScaleX * scaleMirrorX;
                // Mirror signs multiply the column of the axis they flip, so mirroring applies to
                // the source coordinate before scale and shear. Example, no skew: point
                // (BaseMinX+2, BaseMinY+1) with ScaleX 2, ScaleY 1 maps to (4,1); with MirrorX set
                // it maps to (-4,1).
                double m12 = effScaleX * skewXRad * scaleMirrorY;
                double m21 = effScaleY * skewYRad * scaleMirrorX;
                double m22 = effScaleY * scaleMirrorY;

                // Translates by the base minimum first, so the base box's lower-left corner
                // becomes (0,0) before the matrix is applied.
                Pnt MapTo3D(Pnt2d p)
                {
                    double dx = p.X - BaseMinX;
                    double dy = p.Y - BaseMinY;
                    return new Pnt(m11 * dx + m12 * dy, m21 * dx + m22 * dy, 0.0);
                }

                if (!System.Double.IsFinite(m11) || !System.Double.IsFinite(m12) ||
                    !System.Double.IsFinite(m21) || !System.Double.IsFinite(m22))
                {
                    BRep = null;
                    return false;
                }

                var builder = new BRep_Builder();
                TopoDS_Compound compound = new TopoDS_Compound();
                builder.MakeCompound(compound);
                bool hasValidEdge = false;

                foreach (LineEntry entry in OffsetLines)
                {
                    if (entry == null || !_IsFinite(entry.Start) || !_IsFinite(entry.End))
                    {
                        BRep = null;
                        return false;
                    }
                    Pnt p0 = MapTo3D(entry.Start);
                    Pnt p1 = MapTo3D(entry.End);
                    if (!double.IsFinite(p0.X) || !double.IsFinite(p0.Y) ||
                        !double.IsFinite(p1.X) || !double.IsFinite(p1.Y))
                    {
                        BRep = null;
                        return false;
                    }

                    // Checked after mapping, so segments collapsed by a zero scale are skipped
                    // rather than passed to edge construction.
                    if (p0.Distance(p1) < 1e-9) continue;

                    try
                    {
                        TopoDS_Edge edge = new BRepBuilderAPI_MakeEdge(p0, p1).Edge();
                        if (edge.IsNull()) continue;
                        builder.Add(compound, edge);
                        hasValidEdge = true;
                    }
                    catch
                    {
                        // 跳过退化线段
                    }
                }

                // If every segment was skipped, the shape has no geometry and reports failure
                // instead of an empty compound.
                if (!hasValidEdge)
                {
                    BRep = null;
                    return false;
                }

                BRep = compound;

                // 2. 让基类处理 Body 构建
                return base.MakeInternal(flags);
            }
            catch
            {
                BRep = null;
                return false;
            }
        }

        /// <summary>
        /// Clamps to 0.001 so callers never receive a zero size, even when a scale is 0.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            // 返回实际宽高（scaleX/scaleY已包含在Width/Height属性中）
            width = System.Math.Max(Width, 0.001);
            height = System.Math.Max(Height, 0.001);
        }

        /// <summary>
        /// Converts a target size into scale factors. The scale is always set positive, so any flip
        /// stays in MirrorX/MirrorY. Example: BaseWidth 50 and newWidth -20 give ScaleX 0.4. ScaleX
        /// and ScaleY are assigned separately, so each records its own undo step.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            // 计算缩放因子
            double safeWidth = System.Math.Max(System.Math.Abs(newWidth), 0.001);
            double safeHeight = System.Math.Max(System.Math.Abs(newHeight), 0.001);

            // 避免除以零
            if (BaseWidth < 1e-10 || BaseHeight < 1e-10) return;

            ScaleX = safeWidth / BaseWidth;
            ScaleY = safeHeight / BaseHeight;
        }

        /// <summary>
        /// Width and height are scaled independently by SetDimensions.
        /// </summary>
        public bool KeepAspectRatio => false;

        /// <summary>
        /// Reports the minimum of the mapped geometry, or the local origin when there is none.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            // Uses the mapped polylines, so mirroring or skew can push the minimum negative.
            // Example: MirrorX, ScaleX 1, base width 10 gives minX -10.
            minX = double.MaxValue;
            minY = double.MaxValue;
            foreach (Pnt2d[] segment in GetDisplayPolylines())
            {
                foreach (Pnt2d p in segment)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                }
            }
            if (minX == double.MaxValue || minY == double.MaxValue)
            {
                minX = 0;
                minY = 0;
            }
        }

        public void FlipX()
        {
            MirrorX = !MirrorX;
        }

        public void FlipY()
        {
            MirrorY = !MirrorY;
        }

        /// <summary>
        /// Uses the same matrix and translation as MakeInternal, so the outline matches the BRep;
        /// change both together. Each kept segment becomes its own two-point array. Any null or
        /// non-finite entry returns an empty list rather than a partial one.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        {
            if (OffsetLines == null || OffsetLines.Count == 0 ||
                OffsetLines.Count > MaximumOffsetLines)
                return System.Array.Empty<Pnt2d[]>();

            double skewXRad = System.Math.Tan(_SkewX);
            double skewYRad = System.Math.Tan(_SkewY);
            double scaleMirrorX = _MirrorX ? -1.0 : 1.0;
            double scaleMirrorY = _MirrorY ? -1.0 : 1.0;

            double effScaleX = _ScaleX;
            double effScaleY = _ScaleY;

            double m11 = effScaleX * scaleMirrorX;
            double m12 = effScaleX * skewXRad * scaleMirrorY;
            double m21 = effScaleY * skewYRad * scaleMirrorX;
            double m22 = effScaleY * scaleMirrorY;

            Pnt2d MapLocal(Pnt2d p)
            {
                double dx = p.X - BaseMinX;
                double dy = p.Y - BaseMinY;
                return new Pnt2d(m11 * dx + m12 * dy, m21 * dx + m22 * dy);
            }

            if (!double.IsFinite(m11) || !double.IsFinite(m12) ||
                !double.IsFinite(m21) || !double.IsFinite(m22))
                return System.Array.Empty<Pnt2d[]>();

            // Capacity is an upper bound; zero-length mapped segments are skipped.
            var result = new List<Pnt2d[]>(OffsetLines.Count);
            foreach (LineEntry entry in OffsetLines)
            {
                if (entry == null || !_IsFinite(entry.Start) || !_IsFinite(entry.End))
                    return System.Array.Empty<Pnt2d[]>();
                Pnt2d p0 = MapLocal(entry.Start);
                Pnt2d p1 = MapLocal(entry.End);
                if (!_IsFinite(p0) || !_IsFinite(p1))
                    return System.Array.Empty<Pnt2d[]>();

                if (p0.Distance(p1) < 1e-9) continue;
                result.Add([p0, p1]);
            }
            return result;
        }

        /// <summary>
        /// Passes the mapped segments to the stitcher with a fixed 1e-7 tolerance; localTolerance
        /// is not read.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            return ManagedBooleanContourStitcher.Stitch(
                GetDisplayPolylines(),
                1e-7);
        }

        /// <summary>
        /// Returns the stitched contours as one set, or no sets when stitching yields nothing;
        /// localTolerance is not read.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
            double localTolerance,
            double localClosureTolerance)
        {
            IReadOnlyList<Pnt2d[]> stitched = ManagedBooleanContourStitcher.Stitch(
                GetDisplayPolylines(),
                localClosureTolerance);
            if (stitched.Count > 0) return new[] { stitched };

            return System.Array.Empty<IReadOnlyList<Pnt2d[]>>();
        }

        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

        public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
            => DirectHatchHelper.Hatches(this, Engraving);
    }
}

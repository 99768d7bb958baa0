/*
 * Turns OCCT shapes into editable 2D curve paths and turns paths back into wires or faces. It also
 * prepares operand paths for the Xor and Jump operations and passes the other vector booleans to
 * VectorCombineTool. Extraction walks faces, then wires, then edges, and maps each edge to lines,
 * arcs, Bezier cubics or exact B-splines in the XY plane. It uses the shoelace area sign to make
 * outer boundaries counterclockwise and holes clockwise. RebuildAsWires builds each path's wire
 * with a fast polyline builder when it can, otherwise edge by edge with ShapeFix, and keeps the
 * wire on the path for reuse. Jump samples every segment, removes sample ranges around crossings
 * between operands and rebuilds sub-segments from what is left; serialization flattens every
 * segment type into one record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

public static partial class Boolean2DTool
{
    #region 核心数据结构

    /// <summary>
    /// 判断点坐标是否为有限值
    /// </summary>
    private static bool IsFinitePoint(Pnt2d point)
    {
        // Rejects NaN and both infinities in either coordinate. The MakeCurve overrides use it, or
        // an equivalent check, to return null instead of passing such points to OCCT.
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }

    /// <summary>
    /// 曲线段类型
    /// </summary>
    public enum CurveSegmentType
    {
        /// <summary>
        /// Each value names one CurveSegment subclass, and DeserializeSegment switches on it to
        /// choose which subclass to rebuild. A value outside this list yields no segment on load.
        /// </summary>
        Line = 0,
        Arc = 1,
        Bezier2 = 2,
        Bezier3 = 3,
        BSpline = 4
    }

    /// <summary>
    /// 曲线段
    /// </summary>
    public abstract class CurveSegment
    {
        /// <summary>
        /// Fixed per subclass. SerializeSegment writes it into the record, and DeserializeSegment
        /// reads it back to rebuild the same subclass.
        /// </summary>
        public abstract CurveSegmentType Type { get; }
        /// <summary>
        /// Kept apart from the geometry MakeCurve uses. For arcs and B-splines these points are not
        /// recomputed when the center, angles or control points change, and the area, containment
        /// and polyline code here reads only these points.
        /// </summary>
        public Pnt2d StartPoint { get; set; }
        public Pnt2d EndPoint { get; set; }
        /// <summary>
        /// Continuity flags that Clone, serialization and both path reversals carry along. No
        /// geometry code in this file reads them.
        /// </summary>
        public bool IsSmooth { get; set; }
        public bool IsSymmetric { get; set; }

        /// <summary>
        /// 使用 TELVIBEX.Occt 的 API 创建 2D 曲线
        /// </summary>
        public abstract Geom2d_Curve MakeCurve();
        /// <summary>
        /// Each override builds a new segment object with the same geometry and both flags. The
        /// B-spline override also creates new lists, so list edits on the copy do not reach the
        /// source.
        /// </summary>
        public abstract CurveSegment Clone();

        /// <summary>
        /// 反转曲线方向（交换起止点，翻转 B-Spline 控制点顺序）
        /// 子类需要覆盖以处理自身的控制点
        /// </summary>
        public abstract void Reverse();

        /// <summary>
        /// Returns null at either failure point, invalid 2D geometry or a failed lift to 3D. This
        /// lets ToWire skip the segment instead of throwing.
        /// </summary>
        public virtual TopoDS_Edge MakeEdge()
        {
            var curve = MakeCurve();
            if (curve == null)
            {
                return null;
            }

            // Lifts the 2D curve into the XOY plane, so every edge built here lies at Z = 0.
            // Extraction later keeps only X and Y when reading edges back.
            var curve3d = GeomAPI.To3d(curve, Pln.XOY);
            if (curve3d == null)
            {
                return null;
            }

            // An edge the builder does not accept gives null rather than an exception.
            var builder = new BRepBuilderAPI_MakeEdge(curve3d);
            return builder.IsDone() ? builder.Edge() : null;
        }
    }

    /// <summary>
    /// 直线
    /// </summary>
    public class LineSegment : CurveSegment
    {
        public override CurveSegmentType Type => CurveSegmentType.Line;

        public LineSegment()
        {
        }

        public LineSegment(Pnt2d start, Pnt2d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public override Geom2d_Curve MakeCurve()
        {
            // Ends closer than 1e-9 give no curve, because the direction of a zero-length line is
            // undefined.
            if (!IsFinitePoint(StartPoint) || !IsFinitePoint(EndPoint) || StartPoint.Distance(EndPoint) < 1e-9)
            {
                return null;
            }

            // Dir2d holds a unit vector, so the line parameter equals the distance from StartPoint
            // and the trim range 0..length ends exactly at EndPoint. For example, (0,0)→(3,4) is
            // trimmed to [0, 5].
            var direction = new Dir2d(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y);
            return new Geom2d_TrimmedCurve(new Geom2d_Line(StartPoint, direction), 0.0, StartPoint.Distance(EndPoint));
        }

        public override CurveSegment Clone()
        {
            return new LineSegment(StartPoint, EndPoint)
            {
                IsSmooth = IsSmooth,
                IsSymmetric = IsSymmetric
            };
        }

        public override void Reverse()
        {
            var tmp = EndPoint; EndPoint = StartPoint; StartPoint = tmp;
        }
    }

    /// <summary>
    /// 圆弧
    /// </summary>
    public class ArcSegment : CurveSegment
    {
        public override CurveSegmentType Type => CurveSegmentType.Arc;
        /// <summary>
        /// Center, Radius and the two angles (in radians) are what MakeCurve builds from.
        /// StartPoint and EndPoint are derived only in the constructor, and extraction and
        /// deserialization overwrite them with the evaluated or stored coordinates.
        /// </summary>
        public Pnt2d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }  // 弧度
        public double EndAngle { get; set; }    // 弧度
        /// <summary>
        /// Chooses the sweep direction from StartAngle to EndAngle. MakeCurve builds a clockwise
        /// circle when this is false, and Reverse flips it.
        /// </summary>
        public bool IsCounterClockwise { get; set; } = true;

        public ArcSegment()
        {
        }

        public ArcSegment(Pnt2d center, double radius, double startAngle, double endAngle, bool ccw = true)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsCounterClockwise = ccw;
            // Endpoints come from polar coordinates. For example, center (0,0), radius 2 and angle
            // π/2 give (0,2).
            StartPoint = new Pnt2d(center.X + radius * Math.Cos(startAngle), center.Y + radius * Math.Sin(startAngle));
            EndPoint = new Pnt2d(center.X + radius * Math.Cos(endAngle), center.Y + radius * Math.Sin(endAngle));
        }

        public override Geom2d_Curve MakeCurve()
        {
            if (!IsFinitePoint(Center) || !double.IsFinite(Radius) || !double.IsFinite(StartAngle) ||
                !double.IsFinite(EndAngle) || Radius < 1e-9)
            {
                return null;
            }

            // The circle's parameter origin lies on +X. The sense flag makes the parameter run
            // counterclockwise when true and clockwise when false, which is why the clockwise
            // branch below negates both angles.
            var axis = new gp_Circ2d(new Ax2d(Center, Dir2d.DX), Radius, IsCounterClockwise);

            // CCW 弧：parameter 直接对应角度。
            // CW 弧：parameter = -angle。
            // 所要求的约束：start < end，且 end - start <= 2π。
            double paramFirst, paramLast;
            if (IsCounterClockwise)
            {
                paramFirst = StartAngle;
                paramLast = EndAngle;
                // The sweep is wrapped into (−1e-9, 2π+1e-9], so the trim always runs forward from
                // paramFirst. For example, start 5.5 and end 0.5 give delta −5.0, which wraps to
                // 1.283, so the trim is [5.5, 6.783]. Equal angles leave delta at 0.
                var delta = paramLast - paramFirst;
                while (delta <= -1e-9)
                {
                    delta += 2 * Math.PI;
                }

                while (delta > 2 * Math.PI + 1e-9)
                {
                    delta -= 2 * Math.PI;
                }

                paramLast = paramFirst + delta;
            }
            else
            {
                // On the clockwise circle the parameter is the negated angle. For example,
                // clockwise from 0.5 to 5.5 gives −0.5 and −5.5; delta −5.0 wraps to 1.283, so the
                // trim is [−0.5, 0.783], ending at angle −0.783, which is the same direction as
                // 5.5.
                paramFirst = -StartAngle;
                paramLast = -EndAngle;
                var delta = paramLast - paramFirst;
                while (delta <= -1e-9)
                {
                    delta += 2 * Math.PI;
                }

                while (delta > 2 * Math.PI + 1e-9)
                {
                    delta -= 2 * Math.PI;
                }

                paramLast = paramFirst + delta;
            }

            return new Geom2d_TrimmedCurve(new Geom2d_Circle(axis), paramFirst, paramLast);
        }

        public override CurveSegment Clone()
        {
            // Geometry is copied by passing it to the constructor, which derives StartPoint and
            // EndPoint from Center, Radius and the angles.
            return new ArcSegment(Center, Radius, StartAngle, EndAngle, IsCounterClockwise)
            {
                IsSmooth = IsSmooth,
                IsSymmetric = IsSymmetric
            };
        }

        /// <summary>
        /// Swapping the angles and flipping the sense traces the same arc backwards. For example,
        /// CCW 0→π/2 becomes CW π/2→0, which MakeCurve maps to parameters −π/2..0.
        /// </summary>
        public override void Reverse()
        {
            var ep = EndPoint; EndPoint = StartPoint; StartPoint = ep;
            var tAng = EndAngle; EndAngle = StartAngle; StartAngle = tAng;
            IsCounterClockwise = !IsCounterClockwise;
        }
    }

    /// <summary>
    /// 二次贝塞尔曲线
    /// </summary>
    public class Bezier2Segment : CurveSegment
    {
        public override CurveSegmentType Type => CurveSegmentType.Bezier2;
        public Pnt2d ControlPoint { get; set; }

        public Bezier2Segment()
        {
        }

        public Bezier2Segment(Pnt2d start, Pnt2d control, Pnt2d end)
        {
            StartPoint = start;
            ControlPoint = control;
            EndPoint = end;
        }

        public override Geom2d_Curve MakeCurve()
        {
            if (!IsFinitePoint(StartPoint) || !IsFinitePoint(ControlPoint) || !IsFinitePoint(EndPoint))
            {
                return null;
            }

            // OCCT pole arrays are 1-based. Three poles give a degree-2 Bezier whose parameter
            // runs over [0, 1].
            var poles = new TColgp_Array1OfPnt2d(1, 3);
            poles.SetValue(1, StartPoint);
            poles.SetValue(2, ControlPoint);
            poles.SetValue(3, EndPoint);
            return new Geom2d_BezierCurve(poles);
        }

        public override CurveSegment Clone()
        {
            return new Bezier2Segment(StartPoint, ControlPoint, EndPoint)
            {
                IsSmooth = IsSmooth,
                IsSymmetric = IsSymmetric
            };
        }

        public override void Reverse()
        {
            // A quadratic has one control point that serves both directions, so only the ends
            // swap.
            var tmp = EndPoint; EndPoint = StartPoint; StartPoint = tmp;
        }
    }

    /// <summary>
    /// 三次贝塞尔曲线
    /// </summary>
    public class Bezier3Segment : CurveSegment
    {
        public override CurveSegmentType Type => CurveSegmentType.Bezier3;
        public Pnt2d ControlPoint1 { get; set; }
        public Pnt2d ControlPoint2 { get; set; }

        public Bezier3Segment()
        {
        }

        public Bezier3Segment(Pnt2d start, Pnt2d cp1, Pnt2d cp2, Pnt2d end)
        {
            StartPoint = start;
            ControlPoint1 = cp1;
            ControlPoint2 = cp2;
            EndPoint = end;
        }

        public override Geom2d_Curve MakeCurve()
        {
            if (!IsFinitePoint(StartPoint) || !IsFinitePoint(ControlPoint1) || !IsFinitePoint(ControlPoint2) ||
                !IsFinitePoint(EndPoint))
            {
                return null;
            }

            var poles = new TColgp_Array1OfPnt2d(1, 4);
            poles.SetValue(1, StartPoint);
            poles.SetValue(2, ControlPoint1);
            poles.SetValue(3, ControlPoint2);
            poles.SetValue(4, EndPoint);
            return new Geom2d_BezierCurve(poles);
        }

        public override CurveSegment Clone()
        {
            return new Bezier3Segment(StartPoint, ControlPoint1, ControlPoint2, EndPoint)
            {
                IsSmooth = IsSmooth,
                IsSymmetric = IsSymmetric
            };
        }

        public override void Reverse()
        {
            // Both ends and both handles swap, so ControlPoint1 stays next to StartPoint after
            // reversal.
            var tmp = EndPoint; EndPoint = StartPoint; StartPoint = tmp;
            var tmp2 = ControlPoint2; ControlPoint2 = ControlPoint1; ControlPoint1 = tmp2;
        }
    }

    /// <summary>
    /// B-Spline 曲线
    /// </summary>
    public class BSplineSegment : CurveSegment
    {
        public override CurveSegmentType Type => CurveSegmentType.BSpline;
        /// <summary>
        /// ControlPoints, Weights, Knots and Multiplicities are parallel data in OCCT form. Weights
        /// is either empty (non-rational) or holds one entry per control point, and each distinct
        /// knot has one multiplicity.
        /// </summary>
        public int Degree { get; set; }
        public List<Pnt2d> ControlPoints { get; set; } = new();
        public List<double> Knots { get; set; } = new();
        public List<int> Multiplicities { get; set; } = new();
        public List<double> Weights { get; set; } = new();

        public BSplineSegment()
        {
        }

        public BSplineSegment(Geom2d_BSplineCurve bspline)
        {
            if (bspline == null)
            {
                return;
            }

            // A null curve leaves an empty segment, whose MakeCurve returns null. Weights are
            // copied only for rational curves, so a non-rational input keeps Weights empty and
            // stays non-rational after rebuilding.
            Degree = bspline.Degree();
            StartPoint = bspline.StartPoint();
            EndPoint = bspline.EndPoint();

            var rational = bspline.IsRational();
            for (var i = 1; i <= bspline.NbPoles(); i++)
            {
                ControlPoints.Add(bspline.Pole(i));
                if (rational)
                {
                    Weights.Add(bspline.Weight(i));
                }
            }

            for (var i = 1; i <= bspline.NbKnots(); i++)
            {
                Knots.Add(bspline.Knot(i));
                Multiplicities.Add(bspline.Multiplicity(i));
            }
        }

        public override Geom2d_Curve MakeCurve()
        {
            // The structural checks run first, so mismatched arrays give null instead of reaching
            // the OCCT constructor. At least Degree + 1 control points and two knots are required.
            if (ControlPoints == null || Knots == null || Multiplicities == null ||
                Degree < 1 || ControlPoints.Count <= Degree ||
                Knots.Count < 2 || Knots.Count != Multiplicities.Count)
            {
                return null;
            }

            foreach (var point in ControlPoints)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                {
                    return null;
                }
            }

            // A null or empty weight list means non-rational. Otherwise there must be exactly one
            // finite, positive weight per control point.
            var rational = Weights?.Count > 0;
            if (rational)
            {
                if (Weights.Count != ControlPoints.Count)
                {
                    return null;
                }

                foreach (var w in Weights)
                {
                    if (!double.IsFinite(w) || w <= 0)
                    {
                        return null;
                    }
                }
            }

            long totalMult = 0;
            for (var i = 0; i < Knots.Count; i++)
            {
                var k = Knots[i];
                var m = Multiplicities[i];
                // End knots may repeat up to Degree + 1 times and interior knots at most Degree
                // times. Knot values must strictly increase.
                if (!double.IsFinite(k) || m <= 0 || m > Degree + 1)
                {
                    return null;
                }

                if (i > 0 && k <= Knots[i - 1])
                {
                    return null; // 严格递增
                }

                if (i > 0 && i < Knots.Count - 1 && m > Degree)
                {
                    return null;
                }

                totalMult += m;
            }

            // For a non-periodic B-spline the multiplicities must add up to poles + degree + 1.
            // For example, degree 3 with 4 poles and knots {0, 1} needs multiplicities {4, 4}, a
            // total of 8 = 4 + 3 + 1.
            if (totalMult != (long)ControlPoints.Count + Degree + 1)
            {
                return null;
            }

            // Copies into 1-based OCCT arrays, shifting every list index up by one.
            var controlArray = new TColgp_Array1OfPnt2d(1, ControlPoints.Count);
            for (var i = 0; i < ControlPoints.Count; i++)
            {
                controlArray.SetValue(i + 1, ControlPoints[i]);
            }

            var knotsArray = new TColStd_Array1OfReal(1, Knots.Count);
            for (var i = 0; i < Knots.Count; i++)
            {
                knotsArray.SetValue(i + 1, Knots[i]);
            }

            var multArray = new TColStd_Array1OfInteger(1, Multiplicities.Count);
            for (var i = 0; i < Multiplicities.Count; i++)
            {
                multArray.SetValue(i + 1, Multiplicities[i]);
            }

            if (!rational)
            {
                return new Geom2d_BSplineCurve(controlArray, knotsArray, multArray, Degree);
            }

            // B-Spline 有权值：使用带权重的构造函数
            var weightsArray = new TColStd_Array1OfReal(1, Weights.Count);
            for (var i = 0; i < Weights.Count; i++)
            {
                weightsArray.SetValue(i + 1, Weights[i]);
            }

            return new Geom2d_BSplineCurve(controlArray, weightsArray, knotsArray, multArray, Degree);
        }

        public override CurveSegment Clone()
        {
            // New lists are made, so reversing or editing the clone's lists leaves the source
            // untouched. A null Weights becomes an empty list, which means non-rational.
            return new BSplineSegment
            {
                StartPoint = StartPoint,
                EndPoint = EndPoint,
                Degree = Degree,
                ControlPoints = new List<Pnt2d>(ControlPoints),
                Knots = new List<double>(Knots),
                Multiplicities = new List<int>(Multiplicities),
                Weights = Weights != null ? new List<double>(Weights) : new List<double>(),
                IsSmooth = IsSmooth,
                IsSymmetric = IsSymmetric
            };
        }

        public override void Reverse()
        {
            var ep = EndPoint; EndPoint = StartPoint; StartPoint = ep;
            // B-Spline 控制点与权重同步翻转，保持权重与控制点的一一对应
            if (ControlPoints.Count > 0)
            {
                ControlPoints.Reverse();
            }

            if (Weights != null && Weights.Count > 0)
            {
                Weights.Reverse();
            }
            // B-Spline 节点向量反转：t -> knot_first + knot_last - t
            if (Knots.Count > 0)
            {
                var kFirst = Knots[0];
                var kLast = Knots[Knots.Count - 1];
                var newKnots = new List<double>();
                for (var i = Knots.Count - 1; i >= 0; i--)
                {
                    // Knots are mirrored inside the same range and read backwards, so they keep
                    // increasing. For example, {0, 1, 3} becomes {0, 2, 3}; the multiplicities are
                    // reversed to stay paired with their knots.
                    newKnots.Add(kFirst + kLast - Knots[i]);
                }

                Knots = newKnots;
                Multiplicities.Reverse();
            }
        }
    }

    /// <summary>
    /// 曲线路径（由多个曲线段组成）
    /// </summary>
    public class CurvePath
    {
        // 缓存组装好的 Wire，由 RebuildAsWires 填充，同一条 path
        // 被反复组装时直接返回原 handle，避免重复构建所有 Edge。
        internal TopoDS_Wire _CachedWire;

        /// <summary>
        /// 结构性变更（插入/替换曲线段、切片铰接、反向）后由调用者显式失效，
        /// 否则布尔算子会继续使用过期的闭合轮廓。
        /// </summary>
        public void InvalidateWireCache()
        {
            // Only the reference is dropped. The next RebuildAsWires call with closeEnds builds
            // and stores a fresh wire for this path.
            _CachedWire = null;
        }

        /// <summary>
        /// The list order is the drawing order. ToWireFast requires each segment to start where the
        /// previous one ended, and the area and containment code treats the segment starts as
        /// polygon vertices.
        /// </summary>
        public List<CurveSegment> Segments { get; set; } = new();
        /// <summary>
        /// On extraction this comes from the source wire's stored closed flag. ToWireFast closes
        /// the polyline only when the flag is set and the ends meet, and both reversals use it to
        /// decide whether the first segment's flags wrap around.
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>
        /// Stays −1 unless Xor or Jump tags the path. Serialization writes it out and reads it
        /// back.
        /// </summary>
        public int OperandIndex { get; set; } = -1; // 来源操作数的索引

        /// <summary>
        /// 由各曲线段生成 Wire
        /// </summary>
        public TopoDS_Wire ToWire()
        {
            // Segments whose MakeEdge returns null are left out, so the edges handed to MakeWire
            // can have gaps. An empty path gives null.
            if (Segments.Count == 0)
            {
                return null;
            }

            var wireBuilder = new BRepBuilderAPI_MakeWire();
            var edgeCount = 0;
            var skippedCount = 0;

            for (var i = 0; i < Segments.Count; i++)
            {
                var edge = Segments[i].MakeEdge();
                if (edge != null)
                {
                    wireBuilder.Add(edge);
                    edgeCount++;
                }
                else
                {
                    skippedCount++;
                }
            }

            // A builder that is not done yields null instead of a partial wire.
            if (!wireBuilder.IsDone())
            {
                return null;
            }

            return wireBuilder.Wire();
        }

        /// <summary>
        /// 快速把多段线轮廓组装成封闭 Wire，绕过 BRepBuilderAPI_MakeWire.Add。
        /// 前提：路径所有 segment 均为 LineSegment，且顶点 <= 1e-6 按序首尾相接。
        /// 不满足前提则返回 null，调用方 fallback 到 ToWire()。
        /// </summary>
        public TopoDS_Wire ToWireFast()
        {
            var n = Segments.Count;
            if (n == 0)
            {
                return null;
            }

            for (var i = 0; i < n; i++)
            {
                if (Segments[i].Type != CurveSegmentType.Line)
                {
                    return null;
                }
            }

            // 抽取顶点链
            var pts = new List<Pnt2d>(n + 1);
            // The chain starts at the first segment's start, and each accepted segment adds only
            // its end. So n connected lines give n + 1 points.
            pts.Add(Segments[0].StartPoint);
            for (var i = 0; i < n; i++)
            {
                var s = Segments[i];
                if (s.StartPoint.Distance(pts[pts.Count - 1]) > 1e-6)
                {
                    return null; // 顶点未接续，fallback
                }

                // A line shorter than 1e-9 adds no point, which keeps zero-length edges out of the
                // wire.
                if (s.StartPoint.Distance(s.EndPoint) >= 1e-9)
                {
                    pts.Add(s.EndPoint);
                }
            }

            if (pts.Count < 2)
            {
                return null;
            }

            // 显式闭合检测：若首尾近合，去掉尾部重复
            var isCloseOverlap = IsClosed && pts[0].Distance(pts[pts.Count - 1]) < 1e-6;
            if (isCloseOverlap)
            {
                pts.RemoveAt(pts.Count - 1);
            }

            var vertexCount = pts.Count;
            // An open chain needs one edge fewer than it has vertices; for example, an open 3-line
            // polyline gives 4 vertices and 3 edges.
            var edgeCount = isCloseOverlap ? vertexCount : vertexCount - 1;
            if (edgeCount < 1)
            {
                return null;
            }

            // 优先使用 C++ Helper 批量创建折线 Wire，减少大量 P/Invoke 开销。
            try
            {
                // Points are packed as x0, y0, x1, y1, … for a single helper call. A null result
                // or any exception falls through to the builder below.
                var points = new double[vertexCount * 2];
                for (var i = 0; i < vertexCount; i++)
                {
                    points[2 * i] = pts[i].X;
                    points[2 * i + 1] = pts[i].Y;
                }

                var helperWire = TELVIBEX.Occt.Helper.WireBuilder.BuildPolylineWire(points, isCloseOverlap);
                if (helperWire != null)
                {
                    return helperWire;
                }
            }
            catch
            {
            }

            var builder = new BRep_Builder();
            var wire = new TopoDS_Wire();
            builder.MakeWire(wire);

            // 为每个顶点创建一次 Vertex，供相邻边共享
            var innerVerts = new TopoDS_Vertex[vertexCount];
            // Each point gets one vertex, shared by the two edges that meet there. The edges are
            // therefore joined by the same vertex object rather than by matching coordinates, and
            // the vertex tolerance of 1e-7 matches the edge tolerance.
            for (var i = 0; i < vertexCount; i++)
            {
                var vs = new TopoDS_Vertex();
                builder.MakeVertex(vs, new Pnt(pts[i].X, pts[i].Y, 0), 1e-7);
                innerVerts[i] = vs;
            }

            var edgesAdded = 0;
            for (var i = 0; i < edgeCount; i++)
            {
                // j wraps to 0 only for the closing edge, which exists only when edgeCount equals
                // vertexCount.
                var j = (i + 1) % vertexCount;
                var a = pts[i];
                var b = pts[j];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var chord = Math.Sqrt(dx * dx + dy * dy);
                // Coincident neighbours produce no edge. edgesAdded then falls short of edgeCount,
                // which keeps the closed flag off below.
                if (chord < 1e-12)
                {
                    continue;
                }

                // Line: 基点 A，方向 (B-A) 规一化
                var direction = new Dir(dx / chord, dy / chord, 0);
                // The unit direction makes the line parameter equal to the distance from A, so the
                // range [0, chord] set below ends exactly at B.
                var line = new Geom_Line(new Pnt(a.X, a.Y, 0), direction);

                var edge = new TopoDS_Edge();
                builder.MakeEdge(edge, line, 1e-7);
                // 曲线参数范围 [0, chord]
                builder.Range(edge, 0, chord);

                // 起点顶点标记 FORWARD，终点顶点标记 REVERSED
                innerVerts[i].Orientation(TopAbs_Orientation.TopAbs_FORWARD);
                // A vertex is added FORWARD at the start of an edge and REVERSED at its end.
                // Because the vertex objects are shared, edge i's end and edge i+1's start are the
                // same vertex.
                builder.Add(edge, innerVerts[i]);
                innerVerts[j].Orientation(TopAbs_Orientation.TopAbs_REVERSED);
                builder.Add(edge, innerVerts[j]);

                builder.Add(wire, edge);
                edgesAdded++;
            }

            // The wire is marked closed only when every closing-chain edge was built.
            if (isCloseOverlap && edgesAdded == edgeCount)
            {
                wire.Closed(true);
            }

            return wire;
        }

        /// <summary>
        /// 复制路径及其所有曲线段
        /// </summary>
        public CurvePath Clone()
        {
            // A deep copy made through each segment's Clone. The cached wire is not carried over,
            // so the copy builds its own.
            var clone = new CurvePath
            {
                IsClosed = IsClosed,
                OperandIndex = OperandIndex
            };
            foreach (var segment in Segments)
            {
                clone.Segments.Add(segment.Clone());
            }

            return clone;
        }

        /// <summary>
        /// 反转路径方向（交换每条曲线的起止点 + 翻转贝塞尔控制点或 B-Spline 控制点），
        /// 并按新顺序重新分配每段的连续性标记。
        /// </summary>
        public void Reverse()
        {
            // 先快照每段的标记，反转后重新绑定。
            var smoothSnapshot = Segments.Select(segment => segment.IsSmooth).ToArray();
            var symmetricSnapshot = Segments.Select(segment => segment.IsSymmetric).ToArray();
            var wasClosed = IsClosed;

            Segments.Reverse();
            foreach (var t in Segments)
            {
                t.Reverse();
            }

            // 反转后段 i 取快照中段 N - i 的标记；
            // 越界时闭合路径取段 0，非闭合路径清除标记。
            for (var i = 0; i < Segments.Count; i++)
            {
                // After Segments.Reverse, new index i holds old index N−1−i, and srcIndex N−i is
                // the segment that followed it before. For example, closed A,B,C becomes C,B,A
                // with flags taken from A, C and B. For i = 0, srcIndex equals N, which is the
                // wrap-around case.
                var srcIndex = Segments.Count - i;
                if (srcIndex >= Segments.Count)
                {
                    if (wasClosed)
                    {
                        srcIndex = 0;
                    }
                    else
                    {
                        (Segments[i].IsSmooth, Segments[i].IsSymmetric) = (false, false);
                        continue;
                    }
                }

                (Segments[i].IsSmooth, Segments[i].IsSymmetric) = (smoothSnapshot[srcIndex], symmetricSnapshot[srcIndex]);
            }
        }
    }

    #endregion

    #region 形状提取

    /// <summary>
    /// 从 TopoDS_Shape 提取所有曲线路径
    /// </summary>
    public static List<CurvePath> ConvertShapeToCurvePaths(TopoDS_Shape shape, double tolerance = 1e-3)
    {
        // Returns an empty list, never null. When the shape has any face, only face wires are
        // read, and loose wires or edges elsewhere in the same shape are ignored.
        var result = new List<CurvePath>();
        if (shape == null)
        {
            return result;
        }

        // 遍历所有面的 Wire
        var faceExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE);
        var hasFaces = false;
        while (faceExp.More())
        {
            hasFaces = true;
            var face = TopoDS.Face(faceExp.Current());
            // Every wire of a face is read on its own, outer boundary and holes alike, so a face
            // with one hole yields two paths.
            var wireExp = new TopExp_Explorer(face, TopAbs_ShapeEnum.TopAbs_WIRE);
            while (wireExp.More())
            {
                var wire = TopoDS.Wire(wireExp.Current());
                var path = ConvertWireToCurvePath(wire, tolerance);
                if (path != null && path.Segments.Count > 0)
                {
                    // 统一用面积符号强制曲线方向：
                    // 外轮廓需为 CCW（面积 > 0），内孔需为 CW（面积 < 0）。
                    // 用户把图形的绘制方向反了的情况也能正确修复。
                    EnsureCorrectOrientation(path, face, wire);
                    result.Add(path);
                }

                wireExp.Next();
            }

            faceExp.Next();
        }

        // 如果没有面，尝试直接提取Wire或Edge
        if (!hasFaces)
        {
            var wires = new List<TopoDS_Wire>();
            var edges = new List<TopoDS_Edge>();
            ExtractWiresAndEdges(shape, wires, edges);
            foreach (var wire in wires)
            {
                var path = ConvertWireToCurvePath(wire, tolerance);
                if (path != null && path.Segments.Count > 0)
                {
                    result.Add(path);
                }
            }

            // Each loose edge becomes its own open path. Loose wires and edges are not
            // orientation-normalized, because no face tells an outer boundary from a hole.
            if (edges.Count > 0)
            {
                foreach (var edge in edges)
                {
                    var segments = ConvertEdgeToBeziers(edge, tolerance);
                    if (segments.Count > 0)
                    {
                        var path = new CurvePath();
                        path.Segments.AddRange(segments);
                        result.Add(path);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// 用面积符号保证外轮廓为 CCW、内孔为 CW。外环由 BRepTools.OuterWire 判定，
    /// 方向只取决于路径自身的面积符号。
    /// </summary>
    private static void EnsureCorrectOrientation(
        CurvePath path, TopoDS_Face face, TopoDS_Wire wire)
    {
        try
        {
            // IsSame compares the underlying topology and ignores orientation, so a reversed copy
            // of the outer wire still matches. Any exception leaves the path as it was extracted.
            var outerWire = BRepTools.OuterWire(face);
            // 用 OCC 原生的 IsSame 判断是否为外环
            var isOuterWire = wire.IsSame(outerWire);

            // The area comes from segment starts only. A full circle extracted as two arcs has
            // just two starts, so its area is 0 and it is never reversed here.
            var area = CalculatePathArea(path);
            if (isOuterWire)
            {
                if (area < 0) // 外轮廓应为 CCW
                    ReversePath(path);
            }
            else
            {
                if (area > 0) // 内孔应为 CW
                    ReversePath(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 计算 CurvePath 的签名面积（Shoelace 公式）。
    /// 正值 = CCW，负值 = CW。以各段起点为顶点，足够判定方向。
    /// </summary>
    private static double CalculatePathArea(CurvePath path)
    {
        var pts = new List<Pnt2d>();
        // Shoelace over segment starts. For example, the unit square (0,0),(1,0),(1,1),(0,1) sums
        // 0 + 1 + 1 + 0 = 2, giving area +1, which means CCW.
        foreach (var segment in path.Segments) pts.Add(segment.StartPoint);
        if (pts.Count < 3)
            return 0.0;

        var sum = 0.0;
        for (var i = 0; i < pts.Count; i++)
        {
            // j wraps to 0, so the last start connects back to the first and open paths are
            // measured as if closed.
            var j = (i + 1) % pts.Count;
            sum += pts[i].X * pts[j].Y;
            sum -= pts[j].X * pts[i].Y;
        }

        return sum / 2.0;
    }

    internal static void ReversePath(CurvePath path)
    {
        if (path.Segments.Count == 0)
        {
            return;
        }

        // 闭合路径先取首段标记，反转后逐段把标记后移一位；非闭合路径首段标记清空。
        var firstSmooth = path.IsClosed
            ? (path.Segments[0].IsSmooth, path.Segments[0].IsSymmetric)
            : (false, false);
        path.Segments.Reverse();
        foreach (var seg in path.Segments)
        {
            // Each segment takes the flags its successor had before reversal. For example, closed
            // A,B,C becomes C,B,A with flags from A, C and B, the same mapping CurvePath.Reverse
            // uses. On an open path the new first segment gets cleared flags.
            var prev = (seg.IsSmooth, seg.IsSymmetric);
            seg.Reverse();
            (seg.IsSmooth, seg.IsSymmetric) = firstSmooth;
            firstSmooth = prev;
        }
    }

    /// <summary>
    /// 从 Shape 中提取所有 Wire 和 Edge
    /// </summary>
    private static void ExtractWiresAndEdges(
        TopoDS_Shape shape,
        List<TopoDS_Wire> wires,
        List<TopoDS_Edge> edges)
    {
        if (shape == null)
        {
            return;
        }

        var shapeType = shape.ShapeType();

        // Compounds recurse into their children. Solids, shells and faces contribute all their
        // wires, wires and edges are taken as they are, and vertices or other types add nothing.
        switch (shapeType)
        {
            case TopAbs_ShapeEnum.TopAbs_COMPOUND:
            case TopAbs_ShapeEnum.TopAbs_COMPSOLID:
                var it = new TopoDS_Iterator(shape);
                while (it.More())
                {
                    ExtractWiresAndEdges(it.Value(), wires, edges);
                    it.Next();
                }

                break;

            case TopAbs_ShapeEnum.TopAbs_SOLID:
            case TopAbs_ShapeEnum.TopAbs_SHELL:
            case TopAbs_ShapeEnum.TopAbs_FACE:
                var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_WIRE);
                while (exp.More())
                {
                    wires.Add(TopoDS.Wire(exp.Current()));
                    exp.Next();
                }

                break;

            case TopAbs_ShapeEnum.TopAbs_WIRE:
                wires.Add(TopoDS.Wire(shape));
                break;

            case TopAbs_ShapeEnum.TopAbs_EDGE:
                edges.Add(TopoDS.Edge(shape));
                break;
        }
    }

    /// <summary>
    /// 将 Wire 转换为 CurvePath
    /// </summary>
    private static CurvePath ConvertWireToCurvePath(TopoDS_Wire wire, double tolerance)
    {
        if (wire == null)
        {
            return null;
        }

        // The closed flag is the wire's stored flag, not a geometric test of whether its ends
        // meet.
        var path = new CurvePath
        {
            IsClosed = wire.Closed()
        };

        // BRepTools_WireExplorer visits edges in connection order, so consecutive segments share
        // endpoints. The segments of each edge already follow that edge's orientation in the wire.
        var exp = new BRepTools_WireExplorer(wire);

        while (exp.More())
        {
            var edge = exp.Current();
            var segments = ConvertEdgeToBeziers(edge, tolerance);
            path.Segments.AddRange(segments);
            exp.Next();
        }

        return path;
    }

    /// <summary>
    /// 将 Edge 转换为参数化曲线段（根据几何类型智能选择段类型，保留 B-Spline 控制点）
    /// </summary>
    private static List<CurveSegment> ConvertEdgeToBeziers(TopoDS_Edge edge, double tolerance)
    {
        var result = new List<CurveSegment>();
        // A null or degenerated edge, which has no real curve, gives an empty list.
        if (edge == null || BRep_Tool.Degenerated(edge))
        {
            return result;
        }

        // BRepAdaptor_Curve evaluates the edge in 3D. Everything below keeps only X and Y, so
        // shapes are flattened onto the XY plane.
        var adaptor = new BRepAdaptor_Curve(edge);
        var type = adaptor.GetCurveType();
        // t0 and t1 are the curve's own parameter bounds and run in the curve's direction whatever
        // the edge orientation. ApplyEdgeOrientation turns the result around afterwards for
        // REVERSED edges.
        var t0 = adaptor.FirstParameter();
        var t1 = adaptor.LastParameter();

        // Edge 为 REVERSED 时需翻转生成的段
        var edgeReversed = edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED;

        // 1. 直线
        if (type == GeomAbs_CurveType.GeomAbs_Line)
        {
            var p0 = adaptor.Value(t0);
            var p1 = adaptor.Value(t1);
            // Endpoints are evaluated points, so a line from a trimmed infinite line gets its true
            // ends.
            result.Add(new LineSegment(new Pnt2d(p0.X, p0.Y), new Pnt2d(p1.X, p1.Y)));
            ApplyEdgeOrientation(result, edgeReversed);
            return result;
        }

        // 2. 圆和椭圆：检查是否为圆形椭圆（半长轴=半短轴）
        if (type == GeomAbs_CurveType.GeomAbs_Circle || type == GeomAbs_CurveType.GeomAbs_Ellipse)
        {
            var isCircle = false;
            var center = default(Pnt);
            double radius = 0;

            // 严格检查是否为正圆：验证圆心和半径
            if (type == GeomAbs_CurveType.GeomAbs_Circle)
            {
                var circle = adaptor.Circle();
                center = circle.Location();
                radius = circle.Radius();
                // 验证半径有效性（排除退化圆）
                isCircle = radius > 1e-9;
            }
            else
            {
                var ellipse = adaptor.Ellipse();
                var majorRadius = ellipse.MajorRadius();
                var minorRadius = ellipse.MinorRadius();

                // 使用严格的容差检查避免摄入伪圆
                var relTolerance = Math.Max(majorRadius, minorRadius) * 1e-6;
                // The tolerance is relative. For example, radii 10 and 10.000005 differ by 5e-6,
                // which is within 10.000005·1e-6 ≈ 1e-5, so the ellipse becomes a circle of radius
                // 10.0000025.
                if (Math.Abs(majorRadius - minorRadius) <= relTolerance)
                {
                    center = ellipse.Location();
                    radius = (majorRadius + minorRadius) * 0.5;
                    isCircle = radius > 1e-9;
                }
            }

            if (isCircle)
            {
                var p0 = adaptor.Value(t0);
                var p1 = adaptor.Value(t1);

                // 计算起止角度
                var startAngle = Math.Atan2(p0.Y - center.Y, p0.X - center.X);
                // Atan2 returns angles in (−π, π]. ArcSegment.MakeCurve wraps the sweep, so an end
                // angle smaller than the start angle is fine.
                var endAngle = Math.Atan2(p1.Y - center.Y, p1.X - center.X);

                // 在起点处求切向量
                var darr = default(Pnt);
                var tangent = default(Vec);
                adaptor.D1(t0, ref darr, ref tangent);
                // 起点径向量与切向量的叉积判定方向
                var toArcStart = new Vec(center, p0);
                // The Z part of radius × tangent is positive when the curve turns counterclockwise
                // seen from +Z. For example, radius (1,0,0) with tangent (0,1,0) gives +1.
                var cross = toArcStart.Crossed(tangent).Z;

                var isCounterClockwise = cross > 0; // 正叉积表示逆时针

                // 扫描角接近整圆时切分为两段
                var sweepAngle = Math.Abs(t1 - t0);
                if (sweepAngle > 2 * Math.PI * 0.995)
                {
                    // 第一段取半圆，第二段覆盖剩余角度
                    var splitEnd = startAngle + (isCounterClockwise ? Math.PI : -Math.PI);
                    var remaining = startAngle + (isCounterClockwise ? sweepAngle : -sweepAngle);

                    // The first arc covers half a turn and the second runs on to start ± the sweep.
                    // CCW from 0.3 over a full turn gives 0.3→3.442 and 3.442→6.583. The second
                    // arc's end is pinned to the evaluated p1.
                    var seg1 = new ArcSegment(
                        new Pnt2d(center.X, center.Y), radius, startAngle, splitEnd, isCounterClockwise)
                    {
                        StartPoint = new Pnt2d(p0.X, p0.Y),
                        EndPoint = new Pnt2d(
                            center.X + radius * Math.Cos(splitEnd),
                            center.Y + radius * Math.Sin(splitEnd))
                    };

                    var seg2 = new ArcSegment(
                        new Pnt2d(center.X, center.Y), radius, splitEnd, remaining, isCounterClockwise)
                    {
                        StartPoint = seg1.EndPoint,
                        EndPoint = new Pnt2d(p1.X, p1.Y)
                    };

                    result.Add(seg1);
                    result.Add(seg2);
                }
                else
                {
                    // The evaluated edge points replace the ones derived from the angles, so
                    // consecutive segments carry the same coordinates the edge evaluation gives.
                    var seg = new ArcSegment(
                        new Pnt2d(center.X, center.Y), radius, startAngle, endAngle, isCounterClockwise)
                    {
                        StartPoint = new Pnt2d(p0.X, p0.Y),
                        EndPoint = new Pnt2d(p1.X, p1.Y)
                    };
                    result.Add(seg);
                }

                ApplyEdgeOrientation(result, edgeReversed);
                return result;
            }

            // 非正圆椭圆：按不超过 90° 分段后自适应贝塞尔拟合
            var range = Math.Abs(t1 - t0);
            // Each span covers at most a quarter turn of parameter. For example, a full ellipse
            // (range 2π) gives 4 spans and a 100° arc gives 2; the cap of 8 only applies above 4π.
            var numSegments = Math.Max(1, (int)Math.Ceiling(range / (Math.PI / 2)));
            numSegments = Math.Min(numSegments, 8);
            var deltaT = (t1 - t0) / numSegments;

            // 容差下限 1e-6
            var ellipseTolerance = Math.Max(tolerance, 1e-6);
            for (var i = 0; i < numSegments; i++)
            {
                var localT0 = t0 + i * deltaT;
                var localT1 = t0 + (i + 1) * deltaT;
                AdaptiveEllipseBezierFit(
                    adaptor, localT0, localT1, ellipseTolerance, result);
            }

            ApplyEdgeOrientation(result, edgeReversed);
            return result;
        }

        // 3. 原生贝塞尔曲线
        if (type == GeomAbs_CurveType.GeomAbs_BezierCurve)
        {
            using var bez = adaptor.Bezier();
            // The copy is what gets trimmed, so the adaptor's curve stays as it was; both handles
            // are disposed at the end of the block.
            using var trimmed = bez?.Copy() as Geom_BezierCurve;
            if (trimmed != null)
            {
                trimmed.Segment(t0, t1);
                var degree = trimmed.Degree();
                var isRational = trimmed.IsRational();

                // Non-rational quadratics and cubics map exactly onto the editor's Bezier types.
                // Rational or higher-degree Beziers go to an exact B-spline with the same poles
                // and weights.
                if (!isRational && degree == 2 && trimmed.NbPoles() == 3)
                {
                    var p0 = trimmed.Pole(1);
                    var cp = trimmed.Pole(2);
                    var p1 = trimmed.Pole(3);
                    result.Add(new Bezier2Segment(new Pnt2d(p0.X, p0.Y), new Pnt2d(cp.X, cp.Y), new Pnt2d(p1.X, p1.Y)));
                }
                else if (!isRational && degree == 3 && trimmed.NbPoles() == 4)
                {
                    var p0 = trimmed.Pole(1);
                    var c1 = trimmed.Pole(2);
                    var c2 = trimmed.Pole(3);
                    var p1 = trimmed.Pole(4);
                    result.Add(new Bezier3Segment(new Pnt2d(p0.X, p0.Y), new Pnt2d(c1.X, c1.Y), new Pnt2d(c2.X, c2.Y),
                        new Pnt2d(p1.X, p1.Y)));
                }
                else
                {
                    result.Add(CreateExactBSplineSegment(trimmed));
                }
            }

            // CreateExactBSplineSegment returns null only for a null curve; removing nulls keeps
            // the list free of empty entries.
            result.RemoveAll(segment => segment == null);
            ApplyEdgeOrientation(result, edgeReversed);
            return result;
        }

        // 4. 实际的 B-Spline 曲线
        if (type == GeomAbs_CurveType.GeomAbs_BSplineCurve)
        {
            using var curve = adaptor.BSpline();
            using var trimmed = curve?.Copy() as Geom_BSplineCurve;

            if (trimmed != null)
            {
                // 分割容差取 1e-9 与参数跨度 1e-6 倍中的较小者
                var sampleDeflection = Math.Min(1e-9, Math.Abs(t1 - t0) * 1e-6);
                trimmed.Segment(t0, t1, sampleDeflection);
                result.Add(CreateExactBSplineSegment(trimmed));
            }

            result.RemoveAll(segment => segment == null);
            ApplyEdgeOrientation(result, edgeReversed);
            return result;
        }

        // 其他类型（GeomAbs_OffsetCurve、GeomAbs_OtherCurve 等）
        var sampleTol = Math.Max(tolerance, 0.01);
        // Offset and other curve types get a cubic fit whose tolerance is at least 0.01, even when
        // a smaller value is requested.
        AdaptiveBezierFit(adaptor, t0, t1, sampleTol, result);
        ApplyEdgeOrientation(result, edgeReversed);
        return result;
    }

    /// <summary>
    /// 将 OCC Geom_BSplineCurve 直接转换为编辑器的 BSplineSegment，
    /// 保留全部控制点和节点向量
    /// </summary>
    private static BSplineSegment CreateExactBSplineSegment(Geom_BSplineCurve curve)
    {
        if (curve == null)
        {
            return null;
        }

        // Poles, weights, knots and multiplicities are copied one to one into 0-based lists, so
        // BSplineSegment.MakeCurve can rebuild the same curve from them.
        var seg = new BSplineSegment
        {
            Degree = curve.Degree(),
            StartPoint = new Pnt2d(curve.StartPoint().X, curve.StartPoint().Y),
            EndPoint = new Pnt2d(curve.EndPoint().X, curve.EndPoint().Y)
        };

        // 有权值性
        var isRational = curve.IsRational();
        for (var i = 1; i <= curve.NbPoles(); i++)
        {
            var p = curve.Pole(i);
            seg.ControlPoints.Add(new Pnt2d(p.X, p.Y));
            if (isRational)
            {
                seg.Weights.Add(curve.Weight(i));
            }
        }

        for (var i = 1; i <= curve.NbKnots(); i++)
        {
            seg.Knots.Add(curve.Knot(i));
            seg.Multiplicities.Add(curve.Multiplicity(i));
        }

        return seg;
    }

    /// <summary>
    /// Bezier 曲线转 exact BSpline segment（带控制点）。
    /// 节点向量 {0,1}、重复度 n+1，与原 Bezier 形状一致。
    /// </summary>
    private static BSplineSegment CreateExactBSplineSegment(Geom_BezierCurve curve)
    {
        if (curve == null)
        {
            return null;
        }

        var n = curve.Degree();
        // The knots {0, 1} clamped on both ends reproduce the Bezier. For example, a degree-4
        // Bezier has 5 poles, and multiplicities (5, 5) add up to 10 = 5 + 4 + 1, which meets the
        // count check in MakeCurve.
        var seg = new BSplineSegment
        {
            Degree = n,
            StartPoint = new Pnt2d(curve.StartPoint().X, curve.StartPoint().Y),
            EndPoint = new Pnt2d(curve.EndPoint().X, curve.EndPoint().Y),
            // BSpline 节点向量：{0,1}，重复度 (n+1, n+1)，等价于 Bezier 同形
            Knots = new List<double> { 0, 1 },
            Multiplicities = new List<int> { n + 1, n + 1 }
        };

        var isRational = curve.IsRational();
        for (var i = 1; i <= curve.NbPoles(); i++)
        {
            var p = curve.Pole(i);
            seg.ControlPoints.Add(new Pnt2d(p.X, p.Y));
            if (isRational)
            {
                seg.Weights.Add(curve.Weight(i));
            }
        }

        return seg;
    }

    private static void ApplyEdgeOrientation(List<CurveSegment> result, bool reversed)
    {
        if (!reversed || result.Count == 0)
        {
            return;
        }

        // For a REVERSED edge, both the list order and each segment are turned around, so the
        // segments follow the wire's direction. For example, arcs A→B and B→C become C→B and B→A.
        result.Reverse();
        foreach (var seg in result) seg.Reverse();
    }

    /// <summary>
    /// 自适应贝塞尔拟合（递归细分直到误差满足要求）
    /// </summary>
    private static void AdaptiveBezierFit(
        BRepAdaptor_Curve adaptor,
        double t0, double t1,
        double tolerance,
        List<CurveSegment> result,
        int depth = 0)
    {
        // Fits one cubic over [t0, t1] and halves the span until the sampled error is below
        // tolerance. Depth stops at 4, so one call yields at most 16 cubics, and a span whose fit
        // fails yields no segment.
        var bezier = FitCubicBezierPrecise(adaptor, t0, t1);
        if (bezier == null)
        {
            return;
        }

        var error = CalculateFitError(adaptor, t0, t1, bezier);

        // At depth 4 the cubic is kept whatever its error, so the tolerance is not guaranteed on
        // hard curves.
        if (error < tolerance || depth >= 4)
        {
            // 精度足够或达到最大深度
            result.Add(bezier);
        }
        else
        {
            // 递归细分
            var tMid = (t0 + t1) / 2;
            AdaptiveBezierFit(adaptor, t0, tMid, tolerance, result, depth + 1);
            AdaptiveBezierFit(adaptor, tMid, t1, tolerance, result, depth + 1);
        }
    }

    /// <summary>
    /// 计算拟合误差
    /// </summary>
    private static double CalculateFitError(
        BRepAdaptor_Curve adaptor,
        double t0, double t1,
        Bezier3Segment bezier)
    {
        var maxError = 0.0;
        var samples = 5;

        for (var i = 1; i < samples; i++)
        {
            // Samples the interior fractions 0.2, 0.4, 0.6 and 0.8 and compares points at the same
            // parameter fraction, not nearest points. Uneven parameter speed therefore counts as
            // error even where the two shapes coincide.
            var localT = (double)i / samples;
            var t = t0 + localT * (t1 - t0);

            var curvePoint = adaptor.Value(t);
            var bezierPoint = EvaluateBezier(bezier, localT);

            var dist = Math.Sqrt(
                Math.Pow(curvePoint.X - bezierPoint.X, 2) +
                Math.Pow(curvePoint.Y - bezierPoint.Y, 2));
            maxError = Math.Max(maxError, dist);
        }

        return maxError;
    }

    /// <summary>
    /// 贝塞尔曲线求值
    /// </summary>
    private static Pnt2d EvaluateBezier(Bezier3Segment bezier, double t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        var mt = 1 - t;
        var mt2 = mt * mt;
        var mt3 = mt2 * mt;

        // Bernstein form of the cubic. For example, at t = 0.5 the weights are 1/8, 3/8, 3/8 and
        // 1/8.
        var x = mt3 * bezier.StartPoint.X +
                3 * mt2 * t * bezier.ControlPoint1.X +
                3 * mt * t2 * bezier.ControlPoint2.X +
                t3 * bezier.EndPoint.X;

        var y = mt3 * bezier.StartPoint.Y +
                3 * mt2 * t * bezier.ControlPoint1.Y +
                3 * mt * t2 * bezier.ControlPoint2.Y +
                t3 * bezier.EndPoint.Y;

        return new Pnt2d(x, y);
    }

    /// <summary>
    /// 使用椭圆切线信息进行贝塞尔拟合（手柄系数 4/3·tan(θ/4)）
    /// </summary>
    private static Bezier3Segment FitCubicBezierEllipseArc(
        BRepAdaptor_Curve adaptor,
        double t0, double t1)
    {
        try
        {
            var p0 = adaptor.Value(t0);
            var p1 = adaptor.Value(t1);
            var tan0 = default(Pnt);
            var cp0 = default(Vec);
            var tan1 = default(Pnt);
            var cp1 = default(Vec);

            adaptor.D1(t0, ref tan0, ref cp0);
            adaptor.D1(t1, ref tan1, ref cp1);

            // D1 puts the point into tan0/tan1 and the first derivative into cp0/cp1. For θ = π/2
            // the factor h = 4/3·tan(π/8) ≈ 0.552, and multiplying it by the derivative scales the
            // handle to the local radius.
            var theta = t1 - t0;
            if (Math.Abs(theta) < 1e-9)
            {
                return null;
            }

            // 圆弧贝塞尔近似的手柄系数 4/3·tan(θ/4)，乘以参数导数
            var h = 4.0 / 3.0 * Math.Tan(theta / 4);

            var start = new Pnt2d(p0.X, p0.Y);
            var end = new Pnt2d(p1.X, p1.Y);

            // 沿切线方向的控制柄
            var controlPoint1 = new Pnt2d(
                p0.X + cp0.X * h,
                p0.Y + cp0.Y * h
            );

            var controlPoint2 = new Pnt2d(
                p1.X - cp1.X * h,
                p1.Y - cp1.Y * h
            );

            return new Bezier3Segment(start, controlPoint1, controlPoint2, end);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 自适应椭圆贝塞尔拟合（递归细分直到误差满足要求）
    /// </summary>
    private static void AdaptiveEllipseBezierFit(
        BRepAdaptor_Curve adaptor,
        double t0, double t1,
        double tolerance,
        List<CurveSegment> result,
        int depth = 0)
    {
        var bezier = FitCubicBezierEllipseArc(adaptor, t0, t1);
        if (bezier == null)
        {
            return;
        }

        // Same scheme as AdaptiveBezierFit, but with the ellipse handle rule and depth up to 5, so
        // one span yields at most 32 cubics.
        var error = CalculateFitError(adaptor, t0, t1, bezier);

        // 最大细分深度 5
        if (error < tolerance || depth >= 5)
        {
            // 精度足够（或达到最大深度）
            result.Add(bezier);
        }
        else
        {
            // 递归细分
            var tMid = (t0 + t1) / 2;
            AdaptiveEllipseBezierFit(adaptor, t0, tMid, tolerance, result, depth + 1);
            AdaptiveEllipseBezierFit(adaptor, tMid, t1, tolerance, result, depth + 1);
        }
    }

    /// <summary>
    /// 使用曲线在端点的切线方向进行精确贝塞尔拟合
    /// </summary>
    private static Bezier3Segment FitCubicBezierPrecise(
        BRepAdaptor_Curve adaptor,
        double t0, double t1)
    {
        try
        {
            // 获取端点位置和切线
            var p0 = adaptor.Value(t0);
            var p1 = adaptor.Value(t1);

            var tan0 = default(Pnt);
            var cp0 = default(Vec);
            var tan1 = default(Pnt);
            var cp1 = default(Vec);

            adaptor.D1(t0, ref tan0, ref cp0);
            adaptor.D1(t1, ref tan1, ref cp1);

            // length is the parameter span. A reversed or tiny span (below 1e-9) gives no cubic.
            var length = t1 - t0;
            if (length < 1e-9)
            {
                return null;
            }

            // 使用 Hermite 到 Bezier 的转换
            var scale = length / 3.0;

            // Hermite to Bezier: each handle sits at an endpoint derivative times a third of the
            // span, so the cubic matches position and first derivative at both ends. For example,
            // a span of 3 puts each handle one derivative length from its end.
            var start = new Pnt2d(p0.X, p0.Y);
            var end = new Pnt2d(p1.X, p1.Y);
            var controlPoint1 = new Pnt2d(
                p0.X + cp0.X * scale,
                p0.Y + cp0.Y * scale
            );
            var controlPoint2 = new Pnt2d(
                p1.X - cp1.X * scale,
                p1.Y - cp1.Y * scale
            );

            return new Bezier3Segment(start, controlPoint1, controlPoint2, end);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 将 OCC Edge 转换为曲线段（兼容旧接口，取 Beziers 列表的第一段）
    /// </summary>
    private static CurveSegment ConvertEdgeToCurveSegment(TopoDS_Edge edge, double tolerance)
    {
        // Only the first segment is returned, so for a full circle, which is split in two, this
        // gives the first half-arc.
        var beziers = ConvertEdgeToBeziers(edge, tolerance);
        return beziers.Count > 0 ? beziers[0] : null;
    }

    #endregion

    #region 布尔运算（异或算子：放弃重叠部分，保留唯一源文件形状）

    /// <summary>
    /// 执行异或算子（Xor）：多个图形相交区域全部去除，每个图形保留自身不与其他图形重叠的部分。
    /// </summary>
    public static bool ExecuteXor(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        out List<CurvePath> solution,
        Action<string> errorLogger = null)
    {
        // Starts as an empty list, so the early failure returns hand back no paths.
        solution = new List<CurvePath>();

        // Fewer than two operands, or a null list, logs an error and returns false.
        if (operands == null || operands.Count < 2)
        {
            errorLogger?.Invoke(Tr.T("Boolean_AtLeastTwoOperands"));
            return false;
        }

        try
        {
            // 提取所有 operand 的轮廓路径
            var allPaths = new List<CurvePath>();
            for (var i = 0; i < operands.Count; i++)
            {
                // getOperandBRep is called once per operand index. A null shape skips that operand
                // without failing the call.
                var brep = getOperandBRep(i);
                if (brep == null)
                {
                    continue;
                }

                // linearDeflection serves as the fitting tolerance for extraction.
                var paths = ConvertShapeToCurvePaths(brep, linearDeflection);
                foreach (var p in paths)
                {
                    // Paths are tagged with their operand index before the lists are merged,
                    // because that tag is the only link back to the source operand.
                    p.OperandIndex = i;
                    allPaths.Add(p);
                }
            }

            if (allPaths.Count == 0)
            {
                errorLogger?.Invoke(Tr.T("Boolean_NoValidPaths"));
                return false;
            }

            // Success requires a non-empty result.
            solution = ExecuteBooleanXor(allPaths, errorLogger);

            return solution.Count > 0;
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke(Tr.F("Boolean_XorException", ex.Message));
            return false;
        }
    }

    public static bool ExecuteVectorCombine(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        out List<CurvePath> solution,
        Action<string> errorLogger = null)
    {
        // Forwards its arguments unchanged to VectorCombineTool. ExecuteVectorIntersect,
        // ExecuteVectorTrim, ExecuteVectorKeepMain, ExecuteBooleanUnion and the two wire helpers
        // below forward in the same way.
        return VectorCombineTool.ExecuteVectorCombine(
            operands, getOperandBRep, linearDeflection, scaleFactor,
            out solution, errorLogger);
    }

    public static bool ExecuteVectorIntersect(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        out List<CurvePath> solution,
        Action<string> errorLogger = null)
    {
        return VectorCombineTool.ExecuteVectorIntersect(
            operands, getOperandBRep, linearDeflection, scaleFactor,
            out solution, errorLogger);
    }

    public static bool ExecuteVectorTrim(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        out List<CurvePath> solution,
        Action<string> errorLogger = null)
    {
        return VectorCombineTool.ExecuteVectorTrim(
            operands, getOperandBRep, linearDeflection, scaleFactor,
            out solution, errorLogger);
    }

    public static bool ExecuteVectorKeepMain(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        out List<List<CurvePath>> solutionsByOperand,
        Action<string> errorLogger = null)
    {
        return VectorCombineTool.ExecuteVectorKeepMain(
            operands, getOperandBRep, linearDeflection, scaleFactor,
            out solutionsByOperand, errorLogger);
    }

    private static List<CurvePath> ExecuteBooleanUnion(
        List<CurvePath> paths, Action<string> errorLogger)
    {
        return VectorCombineTool.ExecuteBooleanUnion(paths, errorLogger);
    }

    private static TopoDS_Wire FixWireOrientation(TopoDS_Wire wire)
    {
        return VectorCombineTool.FixWireOrientation(wire);
    }

    private static double CalculateWireArea(TopoDS_Wire wire)
    {
        return VectorCombineTool.CalculateWireArea(wire);
    }

    #endregion

    #region Jump 布尔运算

    /// <summary>
    /// 执行 Jump 操作：根据每个图形的交点细分轮廓，生成分离的子段
    /// </summary>
    public static bool ExecuteJump(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        double jumpDistance,
        out List<List<CurvePath>> solutionsByOperand,
        Action<string> errorLogger = null)
    {
        solutionsByOperand = new List<List<CurvePath>>();

        if (operands == null || operands.Count == 0)
        {
            errorLogger?.Invoke(Tr.T("Boolean_JumpNoShapes"));
            return false;
        }

        // With no positive gap size, each operand's paths come back as extracted. These keep
        // OperandIndex −1, while the branch below tags them.
        if (jumpDistance <= 0)
        {
            // 无跳转：每个操作数返回其原始路径
            for (var i = 0; i < operands.Count; i++)
            {
                var shape = getOperandBRep(i);
                solutionsByOperand.Add(shape != null
                    ? ConvertShapeToCurvePaths(shape, linearDeflection)
                    : new List<CurvePath>());
            }

            return solutionsByOperand.Any(p => p.Count > 0);
        }

        try
        {
            // 1. 提取每个操作数的路径，并记录操作数索引
            var shapesList = new List<TopoDS_Shape>();
            var pathsByOperand = new List<List<CurvePath>>();

            for (var i = 0; i < operands.Count; i++)
            {
                var brep = getOperandBRep(i);
                // Null shapes are added too, so positions in shapesList match operand indices for
                // the tags FindIntersectionPointsFromShapes assigns.
                shapesList.Add(brep);

                var paths = brep != null
                    ? ConvertShapeToCurvePaths(brep, linearDeflection)
                    : new List<CurvePath>();

                // 标记来源操作数的索引
                foreach (var p in paths)
                {
                    p.OperandIndex = i;
                }

                pathsByOperand.Add(paths);
            }

            // 2. 找出所有图形间的交点（返回带操作数索引的交点）
            var intersections = FindIntersectionPointsFromShapes(shapesList);

            // With no crossings, the tagged paths are returned and the call reports success even
            // if every list is empty.
            if (intersections.Count == 0)
            {
                solutionsByOperand = pathsByOperand;
                return true;
            }

            // 3. 对每个操作数的路径，创建带缺口的路径
            solutionsByOperand = CreateJumpGapsNew(pathsByOperand, intersections, jumpDistance);

            return solutionsByOperand.Any(p => p.Count > 0);
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke(Tr.F("Boolean_JumpException", ex.Message));
            return false;
        }
    }

    /// <summary>
    /// 从Shape列表找出所有图形间的精确交点（带操作数标记）
    /// </summary>
    private static List<(Pnt2d pt, int operandIndex)> FindIntersectionPointsFromShapes(List<TopoDS_Shape> shapes)
    {
        var intersections = new List<(Pnt2d pt, int operandIndex)>();

        // Every edge pair of every operand pair is measured with BRepExtrema, so the cost grows
        // with the product of edge counts. Each point found is tagged with j, the later operand;
        // for example, with operands 0, 1 and 2, crossings of 0 with 1 are tagged 1, and operand 0
        // never gets a tag.
        for (var i = 0; i < shapes.Count; i++)
        {
            for (var j = i + 1; j < shapes.Count; j++)
            {
                var make1 = shapes[i];
                var make2 = shapes[j];

                if (make1 == null || make2 == null)
                {
                    continue;
                }

                var edges1 = GetAllEdges(make1);
                var edges2 = GetAllEdges(make2);

                // 收集所有交点，标记为图形 j
                foreach (var e1 in edges1)
                {
                    foreach (var e2 in edges2)
                    {
                        try
                        {
                            var dist = new BRepExtrema_DistShapeShape(e1, e2);
                            // A distance below 0.001 counts as touching. The points are taken on
                            // the edge of operand i.
                            if (dist.IsDone() && dist.Value() < 0.001)
                            {
                                for (var k = 1; k <= dist.NbSolution(); k++)
                                {
                                    var pt = dist.PointOnShape1(k);
                                    var pt2d = new Pnt2d(pt.X, pt.Y);

                                    // 去重
                                    if (!intersections.Any(p => p.pt.Distance(pt2d) < 0.1))
                                    {
                                        // A point within 0.1 of any earlier point, from any pair,
                                        // is dropped. A crossing shared by three operands
                                        // therefore keeps only the first tag, and an edge pair
                                        // that throws adds nothing.
                                        intersections.Add((pt2d, j));
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        return intersections;
    }

    /// <summary>
    /// 提取Shape中的所有Edge
    /// </summary>
    private static List<TopoDS_Edge> GetAllEdges(TopoDS_Shape shape)
    {
        var edges = new List<TopoDS_Edge>();
        var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_EDGE);
        while (exp.More())
        {
            edges.Add(TopoDS.Edge(exp.Current()));
            exp.Next();
        }

        return edges;
    }

    /// <summary>
    /// 跨操作数的 Jump：每个操作数在标记为自身的交点位置切开，产生缺口。
    /// 交点按操作数索引筛选，再在 CreateGapsInPathsNew 中按邻近度匹配到路径上。
    /// </summary>
    private static List<List<CurvePath>> CreateJumpGapsNew(
        List<List<CurvePath>> pathsByOperand,
        List<(Pnt2d pt, int operandIndex)> intersections,
        double jumpDistance)
    {
        var result = new List<List<CurvePath>>();

        for (var opIdx = 0; opIdx < pathsByOperand.Count; opIdx++)
        {
            var paths = pathsByOperand[opIdx];
            // 只取与自己 OperandIndex 相同的交点
            var gapPoints = intersections
                .Where(x => x.operandIndex == opIdx)
                .Select(x => x.pt)
                .ToList();

            // An operand without tagged points gets clones of its paths, so the result never
            // shares path objects with the input.
            if (gapPoints.Count == 0)
            {
                // 该图形无交点 → 保持原样
                var unchanged = new List<CurvePath>();
                foreach (var p in paths) unchanged.Add(p.Clone());
                result.Add(unchanged);
                continue;
            }

            // Each operand's gap points are matched only against that operand's own paths.
            var jumpedPaths = CreateGapsInPathsNew(paths, gapPoints, jumpDistance);
            result.Add(jumpedPaths);
        }

        return result;
    }

    /// <summary>
    /// 在路径中创建缺口
    /// </summary>
    private static List<CurvePath> CreateGapsInPathsNew(
        List<CurvePath> paths,
        List<Pnt2d> gapPoints,
        double gapSize)
    {
        var result = new List<CurvePath>();
        var halfGap = gapSize / 2.0;

        foreach (var path in paths)
        {
            // Each segment is sampled at 101 evenly spaced fractions (0, 0.01, …, 1) and stored
            // with its segment index and fraction. Adjacent segments both sample their shared
            // joint.
            var segmentsList = new List<(Pnt2d pt, int curveIdx, double param)>();
            for (var segIdx = 0; segIdx < path.Segments.Count; segIdx++)
            {
                var segment = path.Segments[segIdx];
                var curve = segment.MakeCurve();
                // A segment whose MakeCurve fails gets no samples, so it never appears in the
                // output pieces.
                if (curve == null)
                {
                    continue;
                }

                var crv_p0 = curve.FirstParameter();
                var crv_p1 = curve.LastParameter();
                var sampleCount = 100;

                for (var k = 0; k <= sampleCount; k++)
                {
                    var localT = (double)k / sampleCount;
                    var crv_p = crv_p0 + (crv_p1 - crv_p0) * localT;
                    var pt = curve.Value(crv_p);
                    segmentsList.Add((pt, segIdx, localT));
                }
            }

            // A path with no samples is returned as a clone.
            if (segmentsList.Count == 0)
            {
                result.Add(path.Clone());
                continue;
            }

            // 找出每个gap point对应的采样点索引范围
            var gapIndices = new List<(int, int)>();
            foreach (var gapPt in gapPoints)
            {
                // 找到距离gapPt最近的采样点
                var nearestSegIdx = -1;
                var minDist = double.MaxValue;
                // A linear search for the nearest sample over the whole path.
                for (var i = 0; i < segmentsList.Count; i++)
                {
                    var dist = segmentsList[i].pt.Distance(gapPt);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearestSegIdx = i;
                    }
                }

                // A gap point farther than 0.5 from every sample belongs to another path and is
                // ignored here.
                if (nearestSegIdx >= 0 && minDist < 0.5)
                {
                    // 计算对应的采样点索引范围
                    var segmentLength = 0.0;
                    var stepCount = 0;
                    for (var i = 1; i < segmentsList.Count; i++)
                    {
                        segmentLength += segmentsList[i].pt.Distance(segmentsList[i - 1].pt);
                        stepCount++;
                    }
                    // The average sample spacing is taken over the whole path, including the zero
                    // steps at segment joints.
                    var avgSegmentLen = stepCount > 0 ? segmentLength / stepCount : 0.01;

                    // For example, a gap size of 2 and a spacing of 0.05 give deltaP = ceil(1 /
                    // 0.05) = 20, so samples from nearest−20 to nearest+20 are removed. At least
                    // one sample on each side is always removed.
                    var deltaP = (int)Math.Ceiling(halfGap / avgSegmentLen);
                    deltaP = Math.Max(deltaP, 1);

                    var gapStart = Math.Max(0, nearestSegIdx - deltaP);
                    var gapEnd = Math.Min(segmentsList.Count - 1, nearestSegIdx + deltaP);
                    gapIndices.Add((gapStart, gapEnd));
                }
            }

            if (gapIndices.Count == 0)
            {
                result.Add(path.Clone());
                continue;
            }

            // Ranges are sorted by start so they can be merged in a single pass.
            gapIndices = gapIndices.OrderBy(r => r.Item1).ToList();

            // 合并重叠的缺口
            var mergedGaps = new List<(int, int)>();
            var currentGap = gapIndices[0];
            for (var i = 1; i < gapIndices.Count; i++)
            {
                // Ranges that overlap or touch are merged; for example, (10,30) and (31,50) become
                // (10,50).
                if (gapIndices[i].Item1 <= currentGap.Item2 + 1)
                {
                    currentGap = (currentGap.Item1, Math.Max(currentGap.Item2, gapIndices[i].Item2));
                }
                else
                {
                    mergedGaps.Add(currentGap);
                    currentGap = gapIndices[i];
                }
            }

            mergedGaps.Add(currentGap);

            // 计算未被缺口覆盖的区间
            var resultIntervals = new List<(int, int)>();
            // Keeps the complement of the merged gaps. For example, 200 samples with the gap
            // (10,50) keep (0,9) and (51,199).
            var lastEnd = 0;

            foreach (var gap in mergedGaps)
            {
                if (gap.Item1 > lastEnd)
                {
                    resultIntervals.Add((lastEnd, gap.Item1 - 1));
                }

                lastEnd = gap.Item2 + 1;
            }

            if (lastEnd < segmentsList.Count)
            {
                resultIntervals.Add((lastEnd, segmentsList.Count - 1));
            }

            // 生成结果路径
            foreach (var interval in resultIntervals)
            {
                // Intervals of a single sample are dropped.
                if (interval.Item2 <= interval.Item1)
                {
                    continue;
                }

                // Each kept interval becomes its own open path. On a closed path, the piece before
                // the first gap and the piece after the last gap stay separate even though they
                // meet at the start point.
                var resultCurvePath = new CurvePath
                {
                    IsClosed = false,
                    OperandIndex = path.OperandIndex  // 保留操作数索引
                };

                // 按曲线段分组，同一曲线段的采样点合并为一条子曲线段
                var curveBreaks = new Dictionary<int, List<(double param, Pnt2d pt)>>();
                // Samples are grouped by source segment, so an interval crossing a joint yields
                // one sub-segment per segment it covers.
                for (var k = interval.Item1; k <= interval.Item2; k++)
                {
                    var p = segmentsList[k];
                    if (!curveBreaks.ContainsKey(p.curveIdx))
                    {
                        curveBreaks[p.curveIdx] = new List<(double param, Pnt2d pt)>();
                    }
                    curveBreaks[p.curveIdx].Add((p.param, p.pt));
                }

                foreach (var kvp in curveBreaks.OrderBy(k => k.Key))
                {
                    var curveIdx = kvp.Key;
                    var params_ = kvp.Value;
                    if (params_.Count < 2)
                    {
                        continue;
                    }

                    // A segment's sub-segment runs from its first kept fraction to its last; the
                    // samples in between are not used further.
                    var param0 = params_.First().param;
                    var param1 = params_.Last().param;

                    // Spans of 0.001 or less are dropped, which also drops a segment touched by
                    // only its joint sample.
                    if (param1 <= param0 + 0.001)
                    {
                        continue;
                    }

                    var subSegment = CreateSubSegmentNew(path.Segments[curveIdx], param0, param1);
                    if (subSegment != null)
                    {
                        resultCurvePath.Segments.Add(subSegment);
                    }
                }

                if (resultCurvePath.Segments.Count > 0)
                {
                    result.Add(resultCurvePath);
                }
            }
        }

        // If every path vanished, clones of the input are returned instead of an empty list.
        return result.Count > 0 ? result : paths.Select(p => p.Clone()).ToList();
    }

    /// <summary>
    /// 从原始曲线创建子曲线段（使用 MakeCurve() 统一计算段参数）
    /// </summary>
    private static CurveSegment CreateSubSegmentNew(CurveSegment original, double t0, double t1)
    {
        if (t1 <= t0 + 0.001)
        {
            return null;
        }

        var curve = original.MakeCurve();
        if (curve == null)
        {
            return null;
        }

        // t0 and t1 are fractions of the curve's parameter range. For example, a line of length 5
        // with t0 = 0.2 and t1 = 0.6 maps to parameters 1 and 3.
        var kfirst = curve.FirstParameter();
        var klast = curve.LastParameter();
        var cpt0 = kfirst + (klast - kfirst) * t0;
        var cpt1 = kfirst + (klast - kfirst) * t1;

        var startPt = curve.Value(cpt0);
        var endPt = curve.Value(cpt1);

        // Pieces whose ends are closer than 1e-6 yield null.
        if (startPt.Distance(endPt) < 1e-6)
        {
            return null;
        }

        // 直线段直接用 LineSegment
        if (original is LineSegment)
        {
            return new LineSegment(startPt, endPt);
        }

        // 三次贝塞尔：De Casteljau 分割得到精确子曲线（端点和两控制点同时精确）
        if (original is Bezier3Segment origBez)
        {
            // A cubic Bezier's parameter runs over [0, 1], so the fractions are its parameters
            // directly and the De Casteljau split reproduces the original shape.
            return SubdivideBezier(origBez, t0, t1);
        }

        // 其他类型退化为贝塞尔近似
        try
        {
            var p0 = default(Pnt2d);
            var v0 = default(Vec2d);
            var p1 = default(Pnt2d);
            var v1 = default(Vec2d);
            curve.D1(cpt0, ref p0, ref v0);
            curve.D1(cpt1, ref p1, ref v1);
            // Arcs, quadratics and B-splines become one Hermite cubic between the cut points. The
            // handles lie along the derivatives at a third of the parameter span, so the result is
            // always a Bezier3Segment.
            var tLen = (cpt1 - cpt0) / 3.0;
            var cp0 = new Pnt2d(p0.X + v0.X * tLen, p0.Y + v0.Y * tLen);
            var cp1 = new Pnt2d(p1.X - v1.X * tLen, p1.Y - v1.Y * tLen);
            return new Bezier3Segment(p0, cp0, cp1, p1);
        }
        catch
        {
            // If derivative evaluation throws, a straight chord between the cut points is used
            // instead.
            return new LineSegment(startPt, endPt);
        }
    }

    /// <summary>
    /// De Casteljau 分割三次贝塞尔曲线段
    /// </summary>
    private static Bezier3Segment SubdivideBezier(Bezier3Segment bezier, double t0, double t1)
    {
        var p0 = bezier.StartPoint;
        var cp0 = bezier.ControlPoint1;
        var cp1 = bezier.ControlPoint2;
        var p1 = bezier.EndPoint;

        // 若 t0 > 0，先取右段
        if (t0 > 0.001)
        {
            // Cuts at t0 and keeps the right piece. For example, t0 = 0.25 and t1 = 0.75 remap t1
            // to (0.75 − 0.25)/(1 − 0.25) ≈ 0.667 on that piece.
            var (_, _, _, _, bp0, bcp0, bcp1, bp1) = DeCasteljauSplit(p0, cp0, cp1, p1, t0);
            p0 = bp0; cp0 = bcp0; cp1 = bcp1; p1 = bp1;
            // Splits within 0.001 of either end are skipped, since they would change the curve by
            // almost nothing.
            t1 = (t1 - t0) / (1.0 - t0);
        }

        // 若 t1 < 1，需要从结果中切出左侧
        if (t1 < 0.999)
        {
            var (lp0, lcp0, lcp1, lp1, _, _, _, _) = DeCasteljauSplit(p0, cp0, cp1, p1, t1);
            p0 = lp0; cp0 = lcp0; cp1 = lcp1; p1 = lp1;
        }

        return new Bezier3Segment(p0, cp0, cp1, p1);
    }

    /// <summary>
    /// De Casteljau 算法对三次 Bezier 曲线在参数 t 处分割
    /// 返回左右两段的 4 个控制点
    /// </summary>
    private static (Pnt2d, Pnt2d, Pnt2d, Pnt2d, Pnt2d, Pnt2d, Pnt2d, Pnt2d) DeCasteljauSplit(
        Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, double t)
    {
        // Three rounds of linear interpolation. The final point c lies on the curve at t and is
        // shared by both halves.
        var a0 = Lerp(p0, p1, t);
        var a1 = Lerp(p1, p2, t);
        var a2 = Lerp(p2, p3, t);

        var b0 = Lerp(a0, a1, t);
        var b1 = Lerp(a1, a2, t);

        var c = Lerp(b0, b1, t);

        // 左段: p0, a0, b0, c
        // 右段: c, b1, a2, p3
        return (p0, a0, b0, c, c, b1, a2, p3);
    }

    private static Pnt2d Lerp(Pnt2d a, Pnt2d b, double t)
    {
        return new Pnt2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
    #endregion
    #region 辅助方法

    /// <summary>
    /// 将曲线路径重建为线框（包含圆弧信息）
    /// </summary>
    /// <param name="paths">输入路径</param>
    /// <param name="skipFixOrientation">是否跳过方向修复（当前实现未使用）。</param>
    /// <param name="closeEnds">False leaves the closing gap of a rebuilt wire alone, so closure
    /// comes only from the paths; such wires are neither read from nor stored in the cache.</param>
    /// <param name="fill">True turns the closed wires into faces (holes by nesting), so the result
    /// is a filled area; open wires are left out. Null when no face builds.</param>
    public static TopoDS_Shape RebuildAsWires(List<CurvePath> paths, bool skipFixOrientation = false,
        bool closeEnds = true, bool fill = false)
    {
        // Returns null for no input, when no path yields a wire, or when fill finds no face.
        // Otherwise the result is a compound of one wire per path, or the face result when fill is
        // set.
        if (paths == null || paths.Count == 0)
        {
            return null;
        }

        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        var count = 0;
        foreach (var path in paths)
        {
            // 快速路径：若已组装过同一个 path，直接追加缓存的 Wire，
            // 避免重新构建所有 Edge
            if (closeEnds && path._CachedWire is { } cached)
            {
                // A cached wire came from an earlier call, so editing segments requires
                // InvalidateWireCache first, or the old outline is reused.
                builder.Add(compound, cached);
                count++;
                continue;
            }

            // 优先使用快速路径：Wire 与 Edge 都用 BRep_Builder 直接构造,
            // 跳过 BRepBuilderAPI_MakeWire.Add。
            // 仅在路径全部为线段且首尾顶点按序接续时启用,否则 fallback 到通用路径。
            TopoDS_Wire fastWire = null;
            // An exception from ToWireFast only means the general route below is taken.
            try
            {
                fastWire = path.ToWireFast();
            }
            catch
            {
                fastWire = null;
            }

            if (fastWire != null)
            {
                // A fast polyline wire is stored in the cache as it is, without passing through
                // ShapeFix.
                path._CachedWire = fastWire;
                builder.Add(compound, fastWire);
                count++;
                continue;
            }

            var wire = path.ToWire();
            if (wire != null)
            {
                // 修复Wire的连接性
                var fixedWire = FixWireConnectivity(wire, closeEnds);
                // Only wires repaired with closeEnds are cached, so a later call with closeEnds
                // never reuses an unclosed wire.
                if (closeEnds) path._CachedWire = fixedWire; // 缓存供下次跳过重新组装
                builder.Add(compound, fixedWire);
                count++;
            }
        }

        if (count == 0) return null;
        if (!fill) return compound;
        var faces = PreciseHatchAlgorithm.ConvertWiresToFaces(compound, false, onlyCircle: true);
        // The explorer checks that the returned shape holds at least one face.
        return faces != null && new TopExp_Explorer(faces, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE).More()
            ? faces : null;
    }

    /// <summary>
    /// 使用ShapeFix修复Wire的连接性和方向
    /// </summary>
    private static TopoDS_Wire FixWireConnectivity(TopoDS_Wire wire, bool closeEnds = true)
    {
        if (wire == null)
        {
            return null;
        }

        try
        {
            // ShapeFix_Wire works here without a face, at precision 1e-6. FixReorder puts edges in
            // chain order, FixConnected merges the vertices of consecutive edges, and FixClosed
            // joins the last edge to the first.
            var shapeFixer = new ShapeFix_Wire(wire, new TopoDS_Face(), 1e-6);
            shapeFixer.FixReorder();
            shapeFixer.FixConnected();
            // Without closeEnds the gap between the last and first edge is left as it is.
            if (closeEnds) shapeFixer.FixClosed();
            // Any exception, or a null result, hands back the input wire unchanged.
            shapeFixer.Perform();

            // 返回修复后的Wire
            return shapeFixer.Wire() ?? wire;
        }
        catch
        {
            return wire;
        }
    }

    /// <summary>
    /// 序列化曲线路径（用于保存）
    /// </summary>
    public static List<SerializedPath> SerializePaths(List<CurvePath> paths)
    {
        return SerializePaths(paths, CancellationToken.None);
    }

    public static List<SerializedPath> SerializePaths(
        List<CurvePath> paths,
        CancellationToken cancellationToken)
    {
        var result = new List<SerializedPath>();
        foreach (var path in paths)
        {
            // Cancellation is checked before each path, before each segment and once at the end. A
            // cancelled call throws OperationCanceledException and returns no partial list.
            cancellationToken.ThrowIfCancellationRequested();
            var sp = new SerializedPath
            {
                IsClosed = path.IsClosed,
                OperandIndex = path.OperandIndex
            };
            foreach (var seg in path.Segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                sp.Segments.Add(SerializeSegment(seg));
            }

            result.Add(sp);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// 反序列化曲线路径（用于载入）
    /// </summary>
    public static List<CurvePath> DeserializePaths(List<SerializedPath> data)
    {
        // Null input gives null, not an empty list. Segments of an unknown type are dropped, but
        // their path is kept even if it ends up empty.
        if (data == null)
        {
            return null;
        }

        var result = new List<CurvePath>();
        foreach (var sp in data)
        {
            var path = new CurvePath
            {
                IsClosed = sp.IsClosed,
                OperandIndex = sp.OperandIndex
            };
            foreach (var ss in sp.Segments)
            {
                var seg = DeserializeSegment(ss);
                if (seg != null)
                {
                    path.Segments.Add(seg);
                }
            }

            result.Add(path);
        }

        return result;
    }

    /// <summary>
    /// 将曲线路径离散为显示用折线
    /// </summary>
    public static IReadOnlyList<Pnt2d[]> BuildDisplayPolylines(
        List<CurvePath> paths,
        double tolerance = 1e-2)
    {
        // Only the paths and the tolerance vary per call; the other arguments are fixed here.
        return ManagedCurveTessellator.Build(
            paths, tolerance, 4096, false, 1e-7);
    }

    private static SerializedSegment SerializeSegment(CurveSegment seg)
    {
        // All segment types share the endpoint fields and the flags. Only the fields of the
        // matching case below are filled, and the rest keep their defaults.
        var ss = new SerializedSegment
        {
            Type = seg.Type,
            StartX = seg.StartPoint.X,
            StartY = seg.StartPoint.Y,
            EndX = seg.EndPoint.X,
            EndY = seg.EndPoint.Y,
            IsSmooth = seg.IsSmooth,
            IsSymmetric = seg.IsSymmetric
        };

        switch (seg)
        {
            case ArcSegment arc:
                ss.CenterX = arc.Center.X;
                ss.CenterY = arc.Center.Y;
                ss.Radius = arc.Radius;
                ss.StartAngle = arc.StartAngle;
                ss.EndAngle = arc.EndAngle;
                ss.IsCounterClockwise = arc.IsCounterClockwise;
                break;
            case Bezier2Segment bez2:
                ss.CP1X = bez2.ControlPoint.X;
                ss.CP1Y = bez2.ControlPoint.Y;
                break;
            case Bezier3Segment bez3:
                ss.CP1X = bez3.ControlPoint1.X;
                ss.CP1Y = bez3.ControlPoint1.Y;
                ss.CP2X = bez3.ControlPoint2.X;
                ss.CP2Y = bez3.ControlPoint2.Y;
                break;
            case BSplineSegment bspline:
                ss.Degree = bspline.Degree;
                ss.ControlPointsX = bspline.ControlPoints.Select(p => p.X).ToList();
                ss.ControlPointsY = bspline.ControlPoints.Select(p => p.Y).ToList();
                ss.Knots = new List<double>(bspline.Knots);
                ss.Multiplicities = new List<int>(bspline.Multiplicities);
                // Weights are written as null for non-rational splines. DeserializeSegment reads
                // null back as an empty list, so the spline stays non-rational.
                ss.Weights = bspline.Weights?.Count > 0 ? new List<double>(bspline.Weights) : null;
                break;
        }

        return ss;
    }

    private static CurveSegment DeserializeSegment(SerializedSegment ss)
    {
        var start = new Pnt2d(ss.StartX, ss.StartY);
        var end = new Pnt2d(ss.EndX, ss.EndY);

        CurveSegment seg = null;
        // A Type outside the listed cases leaves seg null, and DeserializePaths drops it.
        switch (ss.Type)
        {
            case CurveSegmentType.Line:
                seg = new LineSegment(start, end);
                break;
            case CurveSegmentType.Arc:
                // The arc constructor derives endpoints from the angles, and the stored endpoints
                // then replace them, so saved coordinates come back as written.
                seg = new ArcSegment(
                    new Pnt2d(ss.CenterX, ss.CenterY),
                    ss.Radius,
                    ss.StartAngle,
                    ss.EndAngle,
                    ss.IsCounterClockwise) { StartPoint = start, EndPoint = end };
                break;
            case CurveSegmentType.Bezier2:
                seg = new Bezier2Segment(start, new Pnt2d(ss.CP1X, ss.CP1Y), end);
                break;
            case CurveSegmentType.Bezier3:
                seg = new Bezier3Segment(start, new Pnt2d(ss.CP1X, ss.CP1Y), new Pnt2d(ss.CP2X, ss.CP2Y), end);
                break;
            case CurveSegmentType.BSpline:
                var bspline = new BSplineSegment
                {
                    StartPoint = start, EndPoint = end, Degree = ss.Degree,
                    Knots = ss.Knots ?? new List<double>(),
                    Multiplicities = ss.Multiplicities ?? new List<int>(),
                    Weights = ss.Weights ?? new List<double>()
                };
                if (ss.ControlPointsX != null && ss.ControlPointsY != null)
                {
                    // Control points are paired by index up to the shorter list. MakeCurve later
                    // rejects a count that doesn't fit the knots and degree.
                    for (var i = 0; i < ss.ControlPointsX.Count && i < ss.ControlPointsY.Count; i++)
                    {
                        bspline.ControlPoints.Add(new Pnt2d(ss.ControlPointsX[i], ss.ControlPointsY[i]));
                    }
                }

                seg = bspline;
                break;
        }

        // 恢复连续性标记
        if (seg != null)
        {
            seg.IsSmooth = ss.IsSmooth;
            seg.IsSymmetric = ss.IsSymmetric;
        }

        return seg;
    }

    /// <summary>
    /// 从 TopoDS_Shape 转换为曲线路径
    /// </summary>
    public static bool ConvertShapeToPaths(
        TopoDS_Shape shape,
        double linearDeflection,
        double scaleFactor,
        out List<CurvePath> paths)
    {
        paths = new List<CurvePath>();

        if (shape == null)
        {
            return false;
        }

        // 直接从形状提取路径（忽略scaleFactor参数）
        paths = ConvertShapeToCurvePaths(shape, linearDeflection);
        // paths is non-null even when false is returned.
        return paths.Count > 0;
    }

    /// <summary>
    /// 并集：从多个操作数创建合并的路径
    /// </summary>
    public static TopoDS_Shape CombineAsVector(
        IList<IShapeOperand> operands,
        Func<int, TopoDS_Shape> getOperandBRep,
        double linearDeflection,
        double scaleFactor,
        Action<string> errorLogger = null)
    {
        if (operands == null || operands.Count == 0)
        {
            errorLogger?.Invoke(Tr.T("Boolean_CombineNoOperands"));
            return null;
        }

        try
        {
            // Uses the default RebuildAsWires settings: ends closed, cache used, no fill. Any
            // failure or exception gives null.
            if (!ExecuteVectorCombine(
                    operands, getOperandBRep, linearDeflection, scaleFactor,
                    out var paths, errorLogger))
            {
                return null;
            }

            return RebuildAsWires(paths);
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke(Tr.F("Boolean_CombineException", ex.Message));
            return null;
        }
    }

    /// <summary>
    /// 只保留不被其它已保留轮廓包含的最外层轮廓，并统一为 CCW 方向
    /// </summary>
    public static void KeepOnlyOutermostContours(List<CurvePath> paths)
    {
        if (paths == null || paths.Count == 0)
        {
            return;
        }

        var n = paths.Count;

        // 预计算每个轮廓的顶点与面积
        var wires = new List<Pnt2d>[n];
        var absAreas = new double[n];
        // Each contour is approximated by its segment starts, so curved parts count as chords.
        for (var i = 0; i < n; i++)
        {
            var pts = new List<Pnt2d>(paths[i].Segments.Count);
            foreach (var seg in paths[i].Segments)
            {
                pts.Add(seg.StartPoint);
            }

            wires[i] = pts;
            absAreas[i] = Math.Abs(ShoelaceSignedArea(pts));
        }

        // 按绝对面积降序排序的索引
        var order = new int[n];
        for (var i = 0; i < n; i++)
        {
            order[i] = i;
        }

        // Sorting by area, largest first, means every possible container of a contour is decided
        // before the contour itself.
        Array.Sort(order, (a, b) => absAreas[b].CompareTo(absAreas[a]));

        // 从大到小逐个确定保留状态
        var keep = new bool[n];

        for (var oi = 0; oi < n; oi++)
        {
            var idx = order[oi];
            // Contours with fewer than 3 starts are removed.
            if (wires[idx].Count < 3)
            {
                keep[idx] = false;
                continue;
            }

            // Only the first vertex is tested against the kept contours. For example, ring A
            // holding hole B holding island C: A is kept, while B and C both lie in A and are
            // removed.
            var testPt = wires[idx][0];

            // 查找包含当前轮廓的已保留轮廓
            var insideKept = false;
            for (var oj = 0; oj < oi; oj++)
            {
                var bigIdx = order[oj];
                if (!keep[bigIdx] || wires[bigIdx].Count < 3)
                {
                    continue;
                }

                if (PointInPolygon(testPt, wires[bigIdx]))
                {
                    insideKept = true;
                    break;
                }
            }

            keep[idx] = !insideKept;
        }

        // 移除被滤除的路径
        for (var i = n - 1; i >= 0; i--)
        {
            // Removing from the end keeps the remaining indices in keep[] valid.
            if (!keep[i])
            {
                paths.RemoveAt(i);
            }
        }

        // 统一为 CCW（area > 0）方向
        foreach (var p in paths)
        {
            if (p.Segments.Count < 3)
            {
                continue;
            }

            var pts = new List<Pnt2d>(p.Segments.Count);
            foreach (var seg in p.Segments)
            {
                pts.Add(seg.StartPoint);
            }

            // CurvePath.Reverse is used so that the continuity flags move with the segments.
            if (ShoelaceSignedArea(pts) < 0)
            {
                p.Reverse();
            }
        }
    }

    /// <summary>
    /// 嵌套感知的方向规范化。
    /// 以各段起点构成的多边形计算每个轮廓的嵌套深度：
    ///   - 深度为偶数的轮廓（独立图形）→ CCW
    ///   - 深度为奇数的轮廓（内孔）→ CW
    /// 路径顺序保持不变
    /// </summary>
    public static void NormalizePathOrientationsByDepth(List<CurvePath> paths)
    {
        if (paths == null || paths.Count == 0)
        {
            return;
        }

        var n = paths.Count;
        var wires = new List<Pnt2d>[n];
        var signedAreas = new double[n];
        var absAreas = new double[n];

        for (var i = 0; i < n; i++)
        {
            var pts = new List<Pnt2d>(paths[i].Segments.Count);
            foreach (var seg in paths[i].Segments)
            {
                pts.Add(seg.StartPoint);
            }

            wires[i] = pts;
            signedAreas[i] = ShoelaceSignedArea(pts);
            absAreas[i] = Math.Abs(signedAreas[i]);
        }

        // 按面积降序，包围轮廓必须严格大于自身。
        var order = new int[n];
        for (var i = 0; i < n; i++)
        {
            order[i] = i;
        }

        Array.Sort(order, (a, b) => absAreas[b].CompareTo(absAreas[a]));

        var nesting = new int[n];
        // Contours are visited largest first, so any container's depth is already set when a
        // contour is reached.
        for (var oi = 0; oi < n; oi++)
        {
            var idx = order[oi];
            if (wires[idx].Count < 3)
            {
                nesting[idx] = 0;
                continue;
            }

            var testPt = wires[idx][0];
            // maxBigger ends up as the smallest strictly larger contour that contains the first
            // vertex, that is, the direct parent.
            var maxBigger = -1;
            var minEnclosingArea = double.MaxValue;
            for (var oj = 0; oj < oi; oj++)
            {
                var bigIdx = order[oj];
                // Equal areas never nest, so two coincident copies both take their depth from
                // outside.
                if (absAreas[bigIdx] <= absAreas[idx])
                {
                    continue; // 只考虑面积严格更大的轮廓
                }

                if (wires[bigIdx].Count < 3)
                {
                    continue;
                }

                // 只在几何上包含时才算内嵌。
                if (!PointInPolygon(testPt, wires[bigIdx]))
                {
                    continue;
                }

                if (absAreas[bigIdx] < minEnclosingArea)
                {
                    minEnclosingArea = absAreas[bigIdx];
                    maxBigger = bigIdx;
                }
            }

            // For example, A containing B containing C gives depths 0, 1 and 2, so A and C end up
            // CCW and B CW.
            nesting[idx] = maxBigger >= 0
                ? nesting[maxBigger] + 1
                : 0;
        }

        for (var i = 0; i < n; i++)
        {
            // A zero-area contour (degenerate, or with fewer than 3 starts) counts as not CCW, so
            // at even depth it is reversed.
            var shouldBeCCW = (nesting[i] % 2) == 0;
            var isCCW = signedAreas[i] > 0;
            if (shouldBeCCW != isCCW)
            {
                paths[i].Reverse();
            }
        }
    }

    /// <summary>
    /// Shoelace 有符号面积（正 = CCW，负 = CW）
    /// </summary>
    private static double ShoelaceSignedArea(List<Pnt2d> pts)
    {
        // Fewer than 3 points enclose no area, so the result is 0.
        var m = pts.Count;
        if (m < 3)
        {
            return 0.0;
        }

        var sum = 0.0;
        for (var i = 0; i < m; i++)
        {
            var p0 = pts[i];
            var p1 = pts[(i + 1) % m];
            // Each term is the cross product of consecutive points. For example, the unit square
            // (0,0),(1,0),(1,1),(0,1) sums to 2, giving area +1.
            sum += p0.X * p1.Y - p1.X * p0.Y;
        }

        return sum * 0.5;
    }

    /// <summary>
    /// 射线法判定点是否在多边形内
    /// </summary>
    private static bool PointInPolygon(Pnt2d pt, List<Pnt2d> poly)
    {
        var m = poly.Count;
        var inside = false;
        // j trails i, so the closing edge from the last point back to the first is tested first.
        for (int i = 0, j = m - 1; i < m; j = i++)
        {
            var xi = poly[i].X;
            var yi = poly[i].Y;
            var xj = poly[j].X;
            var yj = poly[j].Y;
            // Even-odd ray cast toward +X: an edge straddling the point's Y flips the state when
            // its crossing lies to the right of the point. The short-circuit ensures the division
            // only runs when yi and yj differ.
            var cross = yi > pt.Y != yj > pt.Y && pt.X < (xj - xi) * (pt.Y - yi) / (yj - yi + 1e-30) + xi;
            if (cross)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// 从布尔运算结果重建为曲线段，尽量保留圆弧
    /// </summary>
    public static List<CurvePath> RebuildContoursFromShape(TopoDS_Shape shape, double tolerance = 0.001)
    {
        var result = new List<CurvePath>();
        if (shape == null)
        {
            return result;
        }

        // 第1步：收集所有边及其出现次数
        var edgeCounts = new Dictionary<string, (TopoDS_Edge edge, int count)>();

        // TopExp_Explorer visits an edge once per occurrence, so an edge shared by two faces is
        // counted twice and a boundary edge once.
        var edgeExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_EDGE);
        while (edgeExp.More())
        {
            var edge = TopoDS.Edge(edgeExp.Current());
            if (!BRep_Tool.Degenerated(edge))
            {
                // The key uses the rounded endpoints and the curve's midpoint. Two different
                // curves between the same endpoints get different keys.
                var key = GetEdgeKey(edge);

                if (edgeCounts.ContainsKey(key))
                {
                    var (e, c) = edgeCounts[key];
                    edgeCounts[key] = (e, c + 1);
                }
                else
                {
                    edgeCounts[key] = (edge, 1);
                }
            }

            edgeExp.Next();
        }

        // 第2步：找出只出现一次的边（这些是真正的轮廓边）
        var outlineEdges = new List<TopoDS_Edge>();
        foreach (var kvp in edgeCounts)
        {
            // Only edges that occur once remain, which drops edges shared between faces.
            if (kvp.Value.count == 1)
            {
                outlineEdges.Add(kvp.Value.edge);
            }
        }

        // When no edge occurs exactly once, only each face's outer wire is used.
        if (outlineEdges.Count == 0)
        {
            // 如果没有只出现一次的边，回退到提取外环的方式
            return ExtractOuterWiresAsPaths(shape, tolerance);
        }

        // 第3步：按连接关系重建wire
        var wires = BuildWiresFromEdges(outlineEdges);

        // 第4步：转换为CurvePath
        foreach (var wire in wires)
        {
            // These paths are not orientation-normalized, unlike the face paths from
            // ConvertShapeToCurvePaths.
            var path = ConvertWireToCurvePath(wire, tolerance);
            if (path != null && path.Segments.Count > 0)
            {
                result.Add(path);
            }
        }

        return result;
    }

    /// <summary>
    /// 用图论方法装配封闭 Wire：以量化后的端点为顶点、edge 为边，
    /// 从每条未访问的 edge 出发沿邻接关系前进，回到起点即组成闭合环。
    /// 每条 edge 至多被访问一次。
    /// </summary>
    private static List<TopoDS_Wire> AssembleWiresByGraph(List<TopoDS_Edge> edges)
    {
        // Endpoints are rounded to 1e-6, so ends closer than about 1e-6 share a key. For example,
        // x = 1.0000004 becomes 1000000.
        const double quant = 1e6;

        (long, long) Quant(double x, double y) => ((long)Math.Round(x * quant), (long)Math.Round(y * quant));

        var result = new List<TopoDS_Wire>();
        if (edges == null || edges.Count == 0)
        {
            return result;
        }

        var n = edges.Count;
        // 每条边预计算两端点量化键
        var edgeKeys = new (long, long)[n, 2];
        var degenerate = new bool[n];
        for (var i = 0; i < n; i++)
        {
            try
            {
                double f = 0, l = 0;
                // The endpoints come in curve direction whatever the edge orientation; the walk
                // below handles this by moving to the far end. An edge without a 3D curve, or one
                // that throws, is treated as degenerate and skipped.
                var c = BRep_Tool.Curve(edges[i], ref f, ref l);
                if (c == null)
                {
                    degenerate[i] = true;
                    continue;
                }

                var p0 = c.Value(f);
                var p1 = c.Value(l);
                edgeKeys[i, 0] = Quant(p0.X, p0.Y);
                edgeKeys[i, 1] = Quant(p1.X, p1.Y);
            }
            catch
            {
                degenerate[i] = true;
            }
        }

        // 端点 → 边 邻接表
        var vertexToEdges = new Dictionary<(long, long), List<int>>();
        // Each non-degenerate edge is listed under both of its endpoint keys.
        for (var i = 0; i < n; i++)
        {
            if (degenerate[i])
            {
                continue;
            }

            for (var side = 0; side < 2; side++)
            {
                var k = edgeKeys[i, side];
                if (!vertexToEdges.TryGetValue(k, out var lst))
                {
                    lst = new List<int>();
                    vertexToEdges[k] = lst;
                }

                lst.Add(i);
            }
        }

        var visited = new bool[n];
        for (var start = 0; start < n; start++)
        {
            if (visited[start] || degenerate[start])
            {
                continue;
            }

            // 从起始边出发沿端点邻接关系前进，直至回到起点
            var ring = new List<TopoDS_Edge>();
            var cur = start;
            var startKey = edgeKeys[cur, 0];
            var curKey = edgeKeys[cur, 1];
            ring.Add(edges[cur]);
            visited[cur] = true;
            var closed = false;
            // The guard of n + 1 steps bounds the walk, since each step visits a new edge.
            var guard = n + 1;
            while (guard-- > 0)
            {
                // A ring closes when the free end returns to the first endpoint key of the start
                // edge.
                if (curKey.Equals(startKey))
                {
                    closed = true;
                    break;
                }

                if (!vertexToEdges.TryGetValue(curKey, out var nexts))
                {
                    break;
                }

                // The first unvisited edge at the current vertex is taken, without backtracking.
                var picked = -1;
                for (var i = 0; i < nexts.Count; i++)
                {
                    var idx = nexts[i];
                    if (!visited[idx])
                    {
                        picked = idx;
                        break;
                    }
                }

                if (picked < 0)
                {
                    break;
                }

                visited[picked] = true;
                ring.Add(edges[picked]);
                // The walk continues from whichever end of the picked edge is not the current key.
                curKey = edgeKeys[picked, 0].Equals(curKey) ? edgeKeys[picked, 1] : edgeKeys[picked, 0];
            }

            // A ring needs at least two edges, so a single closed edge such as a full circle
            // yields no wire here.
            if (closed && ring.Count >= 2)
            {
                try
                {
                    var mw = new BRepBuilderAPI_MakeWire();
                    foreach (var e in ring)
                    {
                        mw.Add(e);
                    }

                    if (mw.IsDone())
                    {
                        var w = mw.Wire();
                        if (w != null)
                        {
                            result.Add(w);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        return result;
    }

    private static string GetEdgeKey(TopoDS_Edge edge)
    {
        // Both endpoints and the parameter midpoint are read, so two different curves between the
        // same ends get different keys.
        var adaptor = new BRepAdaptor_Curve(edge);
        var p0 = adaptor.Value(adaptor.FirstParameter());
        var p1 = adaptor.Value(adaptor.LastParameter());

        // 量化到小数点後4位
        const double quant = 10000;
        var x0 = Math.Round(p0.X * quant) / quant;
        var y0 = Math.Round(p0.Y * quant) / quant;
        var x1 = Math.Round(p1.X * quant) / quant;
        var y1 = Math.Round(p1.Y * quant) / quant;
        // Coordinates are rounded to 4 decimals, so the same edge seen from two faces gives the
        // same key despite tiny differences.
        var pm = adaptor.Value((adaptor.FirstParameter() + adaptor.LastParameter()) * 0.5);
        var xm = Math.Round(pm.X * quant) / quant;
        var ym = Math.Round(pm.Y * quant) / quant;

        // 规范化：始终让起点小于终点（便于比较）
        if (x0 > x1 || (Math.Abs(x0 - x1) < 1e-6 && y0 > y1))
        {
            // Endpoints are ordered so that both directions of one edge give the same key.
            // (3,1)-(0,2) and (0,2)-(3,1) both start "0.0000,2.0000-3.0000,1.0000", followed by
            // the midpoint.
            return $"{x1:F4},{y1:F4}-{x0:F4},{y0:F4}|{xm:F4},{ym:F4}";
        }

        return $"{x0:F4},{y0:F4}-{x1:F4},{y1:F4}|{xm:F4},{ym:F4}";
    }

    private static List<TopoDS_Wire> BuildWiresFromEdges(List<TopoDS_Edge> edges)
    {
        var wires = new List<TopoDS_Wire>();
        // Returns only closed wires, so chains that cannot close are consumed and dropped.
        if (edges.Count == 0)
        {
            return wires;
        }

        var remaining = new List<TopoDS_Edge>(edges);

        while (remaining.Count > 0)
        {
            // Each wire starts from the first remaining edge and grows greedily.
            var makeWire = new BRepBuilderAPI_MakeWire();
            makeWire.Add(remaining[0]);
            remaining.RemoveAt(0);

            // 继续添加相连的边
            var continued = true;
            while (continued && remaining.Count > 0)
            {
                // Growth stops as soon as the wire closes.
                if (makeWire.IsDone() && makeWire.Wire().Closed())
                {
                    break;
                }

                continued = false;

                for (var i = 0; i < remaining.Count; i++)
                {
                    // testWire is the same builder object as makeWire, so each trial Add acts on
                    // the wire being built. An edge leaves remaining only when the builder reports
                    // WireDone.
                    var testWire = makeWire;
                    testWire.Add(remaining[i]);

                    if (testWire.Error() == BRepBuilderAPI_WireError.BRepBuilderAPI_WireDone)
                    {
                        remaining.RemoveAt(i);
                        continued = true;
                        break;
                    }
                }
            }

            // A builder that is not done, or a wire that is not closed, adds nothing.
            if (makeWire.IsDone())
            {
                var wire = makeWire.Wire();
                // 只添加封闭的Wire
                if (wire.Closed())
                {
                    wires.Add(wire);
                }
            }
        }

        return wires;
    }

    /// <summary>
    /// 备选方案：提取所有面的外环
    /// </summary>
    private static List<CurvePath> ExtractOuterWiresAsPaths(TopoDS_Shape shape, double tolerance = 0.001)
    {
        var result = new List<CurvePath>();
        if (shape == null)
        {
            return result;
        }

        var faceExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE);
        while (faceExp.More())
        {
            var face = TopoDS.Face(faceExp.Current());
            // Only the outer wire is read, so holes in faces are not part of the result.
            var outerWire = BRepTools.OuterWire(face);
            if (outerWire != null)
            {
                var path = ConvertWireToCurvePath(outerWire, tolerance);
                if (path != null && path.Segments.Count > 0)
                {
                    result.Add(path);
                }
            }

            faceExp.Next();
        }

        return result;
    }

    private static TopoDS_Face CreateFaceFromWire(TopoDS_Wire wire)
    {
        if (wire == null)
        {
            return null;
        }

        try
        {
            // The wire's orientation is fixed through VectorCombineTool first, and OnlyPlane =
            // true asks for a planar face. ShapeFix_Face then repairs the face; any failure gives
            // null.
            var faceBuilder = new BRepBuilderAPI_MakeFace(FixWireOrientation(wire), true);
            if (faceBuilder.IsDone())
            {
                var fix = new ShapeFix_Face(faceBuilder.Face());
                fix.Perform();
                return fix.Face();
            }
        }
        catch
        {
        }

        return null;
    }

    #endregion

    #region 序列化数据结构

    /// <summary>
    /// 序列化曲线段
    /// </summary>
    [SerializeType]
    public class SerializedSegment
    {
        /// <summary>
        /// One flat record serves every segment type. Fields a type does not use keep their
        /// defaults and are ignored on load.
        /// </summary>
        [SerializeMember] public CurveSegmentType Type { get; set; }
        [SerializeMember] public double StartX { get; set; }
        [SerializeMember] public double StartY { get; set; }
        [SerializeMember] public double EndX { get; set; }
        [SerializeMember] public double EndY { get; set; }

        // 圆弧专用
        [SerializeMember] public double CenterX { get; set; }
        [SerializeMember] public double CenterY { get; set; }
        [SerializeMember] public double Radius { get; set; }
        [SerializeMember] public double StartAngle { get; set; }
        [SerializeMember] public double EndAngle { get; set; }
        [SerializeMember] public bool IsCounterClockwise { get; set; }

        // 贝塞尔专用
        [SerializeMember] public double CP1X { get; set; }
        [SerializeMember] public double CP1Y { get; set; }
        [SerializeMember] public double CP2X { get; set; }
        [SerializeMember] public double CP2Y { get; set; }

        // B-Spline 专用
        [SerializeMember] public List<double> ControlPointsX { get; set; }
        [SerializeMember] public List<double> ControlPointsY { get; set; }
        [SerializeMember] public List<double> Knots { get; set; }
        [SerializeMember] public List<int> Multiplicities { get; set; }
        [SerializeMember] public List<double> Weights { get; set; }
        [SerializeMember] public int Degree { get; set; }

        // 连续性标记（与 CurveSegment.IsSmooth / IsSymmetric 一一对应）
        [SerializeMember] public bool IsSmooth { get; set; }
        [SerializeMember] public bool IsSymmetric { get; set; }
    }

    /// <summary>
    /// 序列化曲线路径
    /// </summary>
    [SerializeType]
    public class SerializedPath
    {
        /// <summary>
        /// OperandIndex defaults to −1, matching CurvePath, so untagged paths load as untagged.
        /// </summary>
        [SerializeMember] public List<SerializedSegment> Segments { get; set; } = new();
        [SerializeMember] public bool IsClosed { get; set; }
        [SerializeMember] public int OperandIndex { get; set; } = -1;
    }

    #endregion
}

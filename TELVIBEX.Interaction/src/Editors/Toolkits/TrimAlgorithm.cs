/*
 * Implements click-to-trim: it finds where other bodies cross the clicked body, splits the body's
 * length at those crossings, and picks the piece that holds the click. That piece is either
 * returned as preview points or removed, with the remaining pieces rebuilt as new bodies. Line1
 * shapes are handled in a line parameter t from 0 to 1. Other shapes sample their first wire into
 * a polyline keyed by cumulative length s. Zero-width PolyLines fall back to cutting at their own
 * self-crossings when no crossing with other bodies is found. Both public entry points snap the
 * click onto the picked edge, call a prepare step that returns null when there is nothing to cut,
 * then preview or apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction.Editors.Toolkits
{
    /// <summary>
    /// 点击式裁剪算法 (Click-to-Trim)：
    /// 点击物体上的一个位置，将从该位置出发沿物体 BRep 双向生长，直到被其他物体的交点截断，
    /// 截出的这一段"被鼠标点击到的线段"将被从源物体上删除。
    ///
    /// 两条裁剪路径：
    ///   - Line1 主路径：直线/斜线的解析裁剪，保留更多几何语义。
    ///   - 通用 BRep 路径：对任何 Shape（PathCurve / Polygon / PolyLine / 圆 / 矩形等）都适用。
    ///     沿 BRep 离散采样得到近似多段线，与其他物体做相交检测，裁剪，然后产出 PathCurve 结果。
    /// </summary>
    internal static class TrimAlgorithm
    {
        /// <summary>
        /// General length tolerance in world units. Shorter lines, edges and polyline steps count
        /// as degenerate, and it also bounds the collinearity test in _CreatePathCurve.
        /// </summary>
        private const double TOL = 1e-4;
        /// <summary>
        /// Margin on a line parameter: hits within 0.001 of either end are dropped and closer hits
        /// are merged. It is also the end margin on t in the polyline self-cut.
        /// </summary>
        private const double T_EPS_LINE = 1e-3;
        /// <summary>
        /// Slack when matching the click to an interval. It is absolute for Line1's t and
        /// multiplied by the total length for arc-length bounds.
        /// </summary>
        private const double T_PROJ_TOL = 1e-3;
        /// <summary>
        /// Base of the arc-length dedupe tolerance, e.g. 0.05 for lengths up to 100 and 0.25 for a
        /// length of 500.
        /// </summary>
        private const double WORLD_DEDUPE = 0.05;
        private const int MIN_SAMPLES = 80;
        /// <summary>
        /// Edge sampling density: a 100-long edge gets 50 segments, while short edges still get at
        /// least 20.
        /// </summary>
        private const double SAMPLES_PER_MM = 0.5;
        /// <summary>
        /// Kept pieces no longer than this are discarded, and on open generic curves hits closer
        /// than this to an end are ignored.
        /// </summary>
        private const double MIN_REMAINING_MM = 1.0;

        /// <summary>
        /// Line1 cut data: world endpoints, the unnormalized direction (Dx, Dy) of length LineLen,
        /// and sorted bounds from 0 to 1. KillSeg selects [Bounds[KillSeg], Bounds[KillSeg+1]] as
        /// the piece to remove.
        /// </summary>
        private sealed class _Line1Cut
        {
            public Pnt P0;
            public Pnt P1;
            public double Dx;
            public double Dy;
            public double LineLen;
            public List<double> Bounds;
            public int KillSeg;
        }

        /// <summary>
        /// Generic cut data in arc length. Samples are (s, world point) with s non-decreasing. On
        /// closed loops the last bound is the first bound plus TotalLen, so the interval across the
        /// seam can be written. Z and SourceEngraving are set only by the polyline path, and that
        /// path lowers MinimumRemainingLength to TOL.
        /// </summary>
        private sealed class _GenericCut
        {
            public List<(double s, Pnt p)> Samples;
            public double TotalLen;
            public double Z;
            public EngravingConfig SourceEngraving;
            public double MinimumRemainingLength = MIN_REMAINING_MM;
            public bool IsClosed;
            public List<double> Bounds;
            public int KillSeg;
        }

        /// <summary>
        /// Snaps the click onto the picked edge by the minimum distance between that edge and a
        /// vertex at the click point. A non-edge subshape, a failed distance query or an exception
        /// leaves the click unchanged. Snapping keeps later projections onto the samples from
        /// landing on a nearby but wrong part of the body.
        /// </summary>
        private static Pnt _ConstrainClickToEdge(Pnt clickPoint, TopoDS_Shape detectedSubShape)
        {
            if (detectedSubShape == null) return clickPoint;
            try
            {
                if (detectedSubShape.ShapeType() != TopAbs_ShapeEnum.TopAbs_EDGE) return clickPoint;
                var v = new BRepBuilderAPI_MakeVertex(clickPoint).Vertex();
                var dist = new BRepExtrema_DistShapeShape(detectedSubShape, v);
                if (dist.IsDone() && dist.NbSolution() >= 1)
                    return dist.PointOnShape1(1);
            }
            catch { }
            return clickPoint;
        }

        /// <summary>计算当前模式下鼠标点击在物体上的预览杀死区间</summary>
        public static List<Pnt2d> ComputeKillPreview(
            Body clickedBody,
            Pnt clickPoint,
            IEnumerable<Body> otherBodies,
            TopoDS_Shape detectedSubShape = null)
        {
            // No shape means no preview; callers get null rather than an empty list.
            if (clickedBody?.Shape == null) return null;

            var trimPoint = _ConstrainClickToEdge(clickPoint, detectedSubShape);

            // Line1 preview is the two kill endpoints P0 + t·(Dx,Dy). Example: P0=(0,0), Dx=10,
            // Dy=0, bounds {0,0.3,0.7,1} and a click at x=5 give KillSeg 1 and points (3,0) and
            // (7,0).
            if (clickedBody.Shape is Line1 line)
            {
                var cut = _PrepareLine1Cut(clickedBody, line, trimPoint, otherBodies);
                if (cut == null) return null;
                double killS0 = cut.Bounds[cut.KillSeg];
                double killS1 = cut.Bounds[cut.KillSeg + 1];
                return new List<Pnt2d>
                {
                    new Pnt2d(cut.P0.X + cut.Dx * killS0, cut.P0.Y + cut.Dy * killS0),
                    new Pnt2d(cut.P0.X + cut.Dx * killS1, cut.P0.Y + cut.Dy * killS1),
                };
            }

            // The fallback runs only when the crossing search yields null, e.g. there are no other
            // bodies or none of them cross.
            var genericCut = _PrepareGenericCut(clickedBody, trimPoint, otherBodies)
                          ?? _PreparePolylineSegmentCut(clickedBody, trimPoint);
            if (genericCut == null) return null;

            double gKill0 = genericCut.Bounds[genericCut.KillSeg];
            double gKill1 = genericCut.Bounds[genericCut.KillSeg + 1];
            // Returns the kill interval as sampled world XY points with interpolated ends. On
            // closed loops the interval may pass TotalLen and wraps through the start.
            return _SampleRange(genericCut.Samples, gKill0, gKill1, genericCut.TotalLen, genericCut.IsClosed);
        }

        /// <summary>
        /// 使用"单击删除中间线段"语义执行裁剪。
        /// 如果在通用 Shape 上未找到交点，优雅地返回 false。
        /// </summary>
        public static bool TryTrim(
            Body clickedBody,
            Pnt clickPoint,
            IEnumerable<Body> otherBodies,
            WorkspaceController wsCtrl,
            TopoDS_Shape detectedSubShape = null)
        {
            // A false return leaves the document untouched, because only the apply steps modify
            // it.
            if (clickedBody?.Shape == null) return false;

            var trimPoint = _ConstrainClickToEdge(clickPoint, detectedSubShape);

            if (clickedBody.Shape is Line1 line)
            {
                var cut = _PrepareLine1Cut(clickedBody, line, trimPoint, otherBodies);
                if (cut == null) return false;
                // True is returned once the apply step runs, even if every kept piece was too
                // short and nothing new was added.
                _ApplyLine1Cut(clickedBody, cut, wsCtrl);
                return true;
            }

            var genericCut = _PrepareGenericCut(clickedBody, trimPoint, otherBodies)
                          ?? _PreparePolylineSegmentCut(clickedBody, trimPoint);
            if (genericCut == null) return false;
            _ApplyGenericCut(clickedBody, genericCut, wsCtrl);
            return true;
        }

        // ==========================================
        // Line1 parametric cut
        // ==========================================

        /// <summary>在世界坐标下求直线与其他物体的交点参数 t ∈ (0,1)，并定位点击所在的区间</summary>
        private static _Line1Cut _PrepareLine1Cut(
            Body body,
            Line1 line,
            Pnt clickPoint,
            IEnumerable<Body> otherBodies)
        {
            // Rebuilds the world endpoints from the shape's local form: the local origin and the
            // point at Length along Angle, both passed through the body transform. Only X and Y
            // are used after this.
            var trsf = body.GetTransformation();
            var p0 = new Pnt(0.0, 0.0, 0.0).Transformed(trsf);
            var p1 = new Pnt(line.Length * Math.Cos(line.Angle), line.Length * Math.Sin(line.Angle), 0.0).Transformed(trsf);
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double lineLen = Math.Sqrt(dx * dx + dy * dy);
            if (lineLen < TOL) return null;

            var edge = new BRepBuilderAPI_MakeEdge(p0, p1).Edge();
            // Bounding-box precheck: bodies separated from the line by more than TOL skip the
            // costlier section step.
            var edgeBounds = CurveIntersectionBounds.FromShape(edge);

            var ts = new List<double>();
            foreach (var other in otherBodies)
            {
                // Self is excluded by reference, so the line never cuts itself.
                if (other == body || other.Shape == null) continue;
                var otherBrep = _LocateInWorld(other);
                if (otherBrep == null) continue;
                if (edgeBounds.IsSeparatedFrom(CurveIntersectionBounds.FromShape(otherBrep), TOL)) continue;

                var hits = _FindIntersectionPoints(edge, otherBrep);
                foreach (var hit in hits)
                {
                    // Projects each hit onto the line as t = dot(hit−p0, d)/|d|². For p0=(0,0),
                    // p1=(10,0) and hit (4,2), t=0.4. Hits at the ends are excluded, so a body
                    // touching an endpoint does not split the line.
                    double t = ((hit.X - p0.X) * dx + (hit.Y - p0.Y) * dy) / (lineLen * lineLen);
                    if (t > T_EPS_LINE && t < 1.0 - T_EPS_LINE)
                        ts.Add(t);
                }
            }
            if (ts.Count == 0) return null;

            ts.Sort();
            // Sorting must come first because _Dedupe only compares neighbours.
            var uniqueTs = _Dedupe(ts, T_EPS_LINE);
            var bounds = new List<double> { 0.0 };
            bounds.AddRange(uniqueTs);
            bounds.Add(1.0);

            // The click is projected the same way and clamped, so a click past an end still picks
            // the first or last interval.
            double clickT = ((clickPoint.X - p0.X) * dx + (clickPoint.Y - p0.Y) * dy) / (lineLen * lineLen);
            if (clickT < 0.0) clickT = 0.0;
            if (clickT > 1.0) clickT = 1.0;

            // A click exactly on a crossing matches the left interval, because the search returns
            // the first hit.
            int killSeg = _FindSegment(bounds, clickT, T_PROJ_TOL);
            if (killSeg < 0) return null;

            return new _Line1Cut
            {
                P0 = p0,
                P1 = p1,
                Dx = dx,
                Dy = dy,
                LineLen = lineLen,
                Bounds = bounds,
                KillSeg = killSeg
            };
        }

        /// <summary>删除原直线，把保留下来的各区间重建为新的 Line1</summary>
        private static void _ApplyLine1Cut(Body body, _Line1Cut cut, WorkspaceController wsCtrl)
        {
            // Keeps every interval except the killed one when its world length exceeds
            // MIN_REMAINING_MM. With LineLen 10, bounds {0,0.05,0.6,1} and KillSeg 1, the 0.5-long
            // first piece is dropped and the 4-long last piece is kept.
            var keepRanges = new List<(double t0, double t1)>();
            for (int i = 0; i < cut.Bounds.Count - 1; i++)
            {
                if (i == cut.KillSeg) continue;
                if ((cut.Bounds[i + 1] - cut.Bounds[i]) * cut.LineLen > MIN_REMAINING_MM)
                    keepRanges.Add((cut.Bounds[i], cut.Bounds[i + 1]));
            }

            // Layer and name are read before the body is deleted.
            var document = CoreContext.Current.Document;
            var layer = body.Layer;
            var name = body.Name;

            // The body is removed from the selection before deletion so the selection does not
            // keep a deleted entity.
            wsCtrl.Selection.ChangeEntitySelection(new InteractiveEntity[0], new InteractiveEntity[] { body });
            document.SafeDelete(new InteractiveEntity[] { body });

            for (int i = 0; i < keepRanges.Count; i++)
            {
                var (t0, t1) = keepRanges[i];
                var a = new Pnt(cut.P0.X + cut.Dx * t0, cut.P0.Y + cut.Dy * t0, 0.0);
                var b = new Pnt(cut.P0.X + cut.Dx * t1, cut.P0.Y + cut.Dy * t1, 0.0);
                double len = a.Distance(b);
                if (len < TOL) continue;

                // Each kept piece becomes a new Line1 placed at a, with the angle of b−a. Names
                // get _1, _2 suffixes only when more than one piece survives.
                var newBody = Body.Create(new Line1
                {
                    Length = len,
                    Angle = Math.Atan2(b.Y - a.Y, b.X - a.X)
                });
                newBody.Position = a;
                if (layer != null) newBody.Layer = layer;
                if (!string.IsNullOrEmpty(name))
                    newBody.Name = keepRanges.Count > 1 ? $"{name}_{i + 1}" : name;
                document.Add(newBody, true);
            }
        }

        // ==========================================
        // Generic BRep cut
        // ==========================================

        /// <summary>沿 BRep 采样，求与其他物体的交点弧长，并定位点击所在的区间</summary>
        private static _GenericCut _PrepareGenericCut(
            Body body,
            Pnt clickPoint,
            IEnumerable<Body> otherBodies)
        {
            // Exits early, before building any BRep, when no other body with a shape exists.
            if (!otherBodies.Any(other => other != body && other.Shape != null)) return null;

            var brep = _LocateInWorld(body);
            if (brep == null) return null;

            // Only the first wire, or a lone edge, is sampled; other wires of the shape take no
            // part in the cut.
            var wire = _ExtractFirstWire(brep);
            if (wire == null) return null;

            var samples = _SampleWire(wire, out double totalLen, out bool isClosed);
            if (samples.Count < 2 || totalLen < TOL) return null;

            var brepBounds = CurveIntersectionBounds.FromShape(brep);

            var hitS = new List<double>();
            foreach (var other in otherBodies)
            {
                if (other == body || other.Shape == null) continue;
                var otherBrep = _LocateInWorld(other);
                if (otherBrep == null) continue;
                if (brepBounds.IsSeparatedFrom(CurveIntersectionBounds.FromShape(otherBrep), TOL)) continue;

                // Intersections are taken against the whole BRep and then mapped onto the sampled
                // wire by projection.
                var hits = _FindIntersectionPoints(brep, otherBrep);
                foreach (var hit in hits)
                {
                    // A negative s means there were no samples to project onto.
                    double s = _ProjectToSamples(samples, hit);
                    if (s < 0.0) continue;
                    // 开放曲线：忽略落在端点附近的交点
                    if (isClosed || (s >= MIN_REMAINING_MM && s <= totalLen - MIN_REMAINING_MM))
                        hitS.Add(s);
                }
            }
            if (hitS.Count == 0) return null;

            hitS.Sort();
            // Dedupe tolerance grows with length: 0.05 up to a length of 100, then 0.05·L/100.
            double dedupeTol = WORLD_DEDUPE * Math.Max(totalLen / 100.0, 1.0);
            var uniqueS = _Dedupe(hitS, dedupeTol);

            List<double> bounds;
            if (isClosed)
            {
                // A closed loop needs two distinct crossings to split. Its bounds are the
                // crossings plus the first crossing one lap later, e.g. L=100 and crossings 20, 70
                // give {20, 70, 120}.
                if (uniqueS.Count < 2) return null;
                bounds = new List<double>(uniqueS);
                bounds.Add(uniqueS[0] + totalLen);
            }
            else
            {
                bounds = new List<double> { 0.0 };
                bounds.AddRange(uniqueS);
                bounds.Add(totalLen);
            }

            double clickS = _ProjectToSamples(samples, clickPoint);
            if (clickS < 0.0) return null;

            // Moves the click into [bounds[0], bounds[0]+L). With the bounds above, a click at
            // s=10 becomes 110 and falls in interval 1 (70..120), the piece across the seam.
            if (isClosed)
            {
                while (clickS < bounds[0]) clickS += totalLen;
                while (clickS >= bounds[0] + totalLen) clickS -= totalLen;
            }

            // The tolerance is scaled by length, so the slack is relative to the curve size.
            int killSeg = _FindSegment(bounds, clickS, T_PROJ_TOL * totalLen);
            if (killSeg < 0) return null;

            return new _GenericCut
            {
                Samples = samples,
                TotalLen = totalLen,
                IsClosed = isClosed,
                Bounds = bounds,
                KillSeg = killSeg
            };
        }

        /// <summary>
        /// 无线宽 PolyLine 的自相交裁剪：删除点击所在的线段中被其他线段截断的那一部分。
        /// </summary>
        private static _GenericCut _PreparePolylineSegmentCut(Body body, Pnt clickPoint)
        {
            var polyline = body.Shape as PolyLine;
            // Only zero-width polylines with at least three points qualify.
            if (polyline == null || polyline.StrokeWidth != 0.0 || polyline.Points.Count < 3) return null;

            var trsf = body.GetTransformation();
            var samples = new List<(double s, Pnt p)>(polyline.Points.Count);
            double totalLen = 0.0;

            foreach (var pt in polyline.Points)
            {
                var world = new Pnt(pt.X, pt.Y, 0.0).Transformed(trsf);
                if (samples.Count > 0)
                {
                    // Points off the first point's Z plane abandon this path.
                    if (Math.Abs(world.Z - samples[0].p.Z) > TOL) return null;
                    double step = samples[samples.Count - 1].p.Distance(world);
                    // Coincident points are skipped so that no zero-length segment enters the
                    // samples.
                    if (step <= TOL) continue;
                    totalLen += step;
                }
                samples.Add((totalLen, world));
            }
            // At least two segments must remain after dropping duplicates.
            if (samples.Count < 3) return null;

            double clickS = _ProjectToSamples(samples, clickPoint);
            if (clickS < 0.0) return null;

            // Chooses the first segment whose end s is not below clickS, capped at the last
            // segment.
            int seg = 0;
            while (seg + 1 < samples.Count - 1 && samples[seg + 1].s < clickS) seg++;

            var (segS0, segP0) = samples[seg];
            var (segS1, segP1) = samples[seg + 1];
            double killStart = segS0;
            double killEnd = segS1;
            double dx = segP1.X - segP0.X;
            double dy = segP1.Y - segP0.Y;

            for (int i = 0; i < samples.Count - 1; i++)
            {
                if (i == seg) continue;
                var a = samples[i].p;
                var b = samples[i + 1].p;
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                // Solves segP0 + t·d = a + u·e with 2D cross products; t runs along the clicked
                // segment and u along the other. Near-parallel pairs are skipped, with the
                // threshold scaled by the longer of the two segments.
                double denom = dx * ey - dy * ex;
                if (Math.Abs(denom) <= TOL * Math.Max(segS1 - segS0, samples[i + 1].s - samples[i].s)) continue;

                double ox = a.X - segP0.X;
                double oy = a.Y - segP0.Y;
                double t = (ox * ey - oy * ex) / denom;
                double u = (ox * dy - oy * dx) / denom;
                // The crossing must lie strictly inside the clicked segment, away from its ends,
                // and anywhere on the other one. Neighbours that only share an endpoint give t
                // near 0 or 1 and are excluded.
                if (t <= T_EPS_LINE || t >= 1.0 - T_EPS_LINE || u < 0.0 || u > 1.0) continue;

                // Narrows the kill interval to the nearest crossing on each side of the click.
                // Example: segment s 10..20, crossings at t 0.2 and 0.7, and a click at 16 give a
                // kill of 12..17. With no crossing, the whole segment is killed.
                double hitS = segS0 + t * (segS1 - segS0);
                if (hitS < clickS)
                    killStart = Math.Max(killStart, hitS);
                else
                    killEnd = Math.Min(killEnd, hitS);
            }

            bool isClosed = samples[0].p.Distance(samples[samples.Count - 1].p) <= TOL;
            var bounds = new List<double> { killStart, killEnd };
            int killSeg = 0;
            // For open polylines, 0 is prepended only when the kill does not start at the
            // beginning, and KillSeg then moves to 1. totalLen is appended only when the kill does
            // not reach the end. Closed ones get killStart+totalLen, so the rest of the loop is
            // expressible.
            if (!isClosed && killStart > TOL)
            {
                bounds.Insert(0, 0.0);
                killSeg = 1;
            }
            if (isClosed)
                bounds.Add(killStart + totalLen);
            else if (totalLen - killEnd > TOL)
                bounds.Add(totalLen);

            return new _GenericCut
            {
                Samples = samples,
                TotalLen = totalLen,
                Z = samples[0].p.Z,
                MinimumRemainingLength = TOL,
                SourceEngraving = polyline.Engraving,
                IsClosed = isClosed,
                Bounds = bounds,
                KillSeg = killSeg
            };
        }

        /// <summary>删除原物体，把保留下来的弧长区间重建为 PathCurve</summary>
        private static void _ApplyGenericCut(Body body, _GenericCut cut, WorkspaceController wsCtrl)
        {
            var keepRanges = new List<(double s0, double s1)>();
            // Closed: keeps the complement of the kill around the loop, from killEnd to killStart
            // one lap later. For L=100 and a kill of 20..70, 70..120 is kept and sampled with
            // wrap.
            if (cut.IsClosed)
            {
                double killStart = cut.Bounds[cut.KillSeg];
                double killEnd = cut.Bounds[cut.KillSeg + 1];
                if (killStart + cut.TotalLen - killEnd > cut.MinimumRemainingLength)
                    keepRanges.Add((killEnd, killStart + cut.TotalLen));
            }
            else
            {
                // Open: at most two pieces are kept, everything before killStart and everything
                // after killEnd. Further crossings outside the kill do not split these pieces.
                double killStart = cut.Bounds[cut.KillSeg];
                double killEnd = cut.Bounds[cut.KillSeg + 1];
                double first = cut.Bounds[0];
                double last = cut.Bounds[cut.Bounds.Count - 1];
                if (killStart - first > cut.MinimumRemainingLength)
                    keepRanges.Add((first, killStart));
                if (last - killEnd > cut.MinimumRemainingLength)
                    keepRanges.Add((killEnd, last));
            }

            var document = CoreContext.Current.Document;
            var layer = body.Layer;

            wsCtrl.Selection.ChangeEntitySelection(new InteractiveEntity[0], new InteractiveEntity[] { body });
            document.SafeDelete(new InteractiveEntity[] { body });

            foreach (var (s0, s1) in keepRanges)
            {
                // The points are world XY, so the new body sits at (0,0,Z) and the points need no
                // offset.
                var points = _SampleRange(cut.Samples, s0, s1, cut.TotalLen, cut.IsClosed);
                if (points.Count < 2) continue;

                var pathCurve = _CreatePathCurve(points);
                if (pathCurve == null) continue;

                var newBody = Body.Create(pathCurve);
                newBody.Position = new Pnt(0.0, 0.0, cut.Z);
                // Engraving settings are copied from the source polyline only when the polyline
                // path supplied them.
                if (cut.SourceEngraving != null)
                    pathCurve.Engraving.CopyFrom(cut.SourceEngraving);
                if (layer != null) newBody.Layer = layer;
                document.Add(newBody, true);
            }
        }

        // ==========================================
        // BRep helpers
        // ==========================================

        internal static TopoDS_Shape _LocateInWorld(Body body)
        {
            // Gives the body's BRep in world coordinates; an exception becomes null and the caller
            // skips the body.
            try
            {
                return body?.GetTransformedBRep();
            }
            catch { return null; }
        }

        internal static List<Pnt> _FindIntersectionPoints(TopoDS_Shape s1, TopoDS_Shape s2)
        {
            var points = new List<Pnt>();
            try
            {
                // Section of the two shapes with approximation off. Hit points are the result's
                // vertices, and a vertex within 1e-3 of one already kept is merged. A failed build
                // or an exception yields an empty list.
                var section = new BRepAlgoAPI_Section(s1, s2, false);
                section.Approximation(false);
                section.Build();
                if (!section.IsDone()) return points;
                var result = section.Shape();
                if (result == null) return points;

                var exp = new TopExp_Explorer(result,
                    TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
                while (exp.More())
                {
                    var v = exp.Current().ToVertex();
                    var p = BRep_Tool.Pnt(v);
                    bool dup = false;
                    foreach (var ex in points)
                    {
                        if (ex.Distance(p) < 1e-3) { dup = true; break; }
                    }
                    if (!dup) points.Add(p);
                    exp.Next();
                }
            }
            catch { }
            return points;
        }

        /// <summary>从 BRep 中提取第一条可用的 Wire（优先 wire，其次把单条 edge 包成 wire）</summary>
        internal static TopoDS_Wire _ExtractFirstWire(TopoDS_Shape brep)
        {
            try
            {
                // A wire is preferred; otherwise the first edge is wrapped as a wire. With
                // neither, or on an exception, null is returned.
                var wexp = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_WIRE);
                if (wexp.More()) return TopoDS.Wire(wexp.Current());

                var eexp = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_EDGE);
                if (eexp.More())
                    return new BRepBuilderAPI_MakeWire(TopoDS.Edge(eexp.Current())).Wire();
            }
            catch { }
            return null;
        }

        /// <summary>沿 wire 采样得到 (累计弧长, 世界坐标点)。</summary>
        internal static List<(double s, Pnt p)> _SampleWire(
            TopoDS_Wire wire,
            out double totalLen,
            out bool isClosed)
        {
            var result = new List<(double, Pnt)>();
            totalLen = 0.0;
            // Starts from the wire's own closed flag, then clears it below if the first and last
            // samples are more than 1e-3 apart.
            isClosed = wire.Closed();

            try
            {
                var we = new BRepTools_WireExplorer(wire);
                Pnt? lastPt = null; // 跨 edge 去重：起点可能与上一个 edge 的终点重合
                while (we.More())
                {
                    _SampleEdge(we.Current(), ref totalLen, ref lastPt, result);
                    we.Next();
                }

                if (isClosed && result.Count >= 2)
                {
                    // 闭合 wire 的首尾点真正重合 → 在操作内以环路处理，不需末尾重复点
                    var first = result[0].Item2;
                    var last = result[result.Count - 1].Item2;
                    if (first.Distance(last) > 1e-3) isClosed = false;
                }
            }
            catch { }

            return result;
        }

        private static void _SampleEdge(
            TopoDS_Edge edge,
            ref double totalLen,
            ref Pnt? lastPt,
            List<(double, Pnt)> result)
        {
            try
            {
                var ca = new BRepAdaptor_Curve(edge);
                double u0 = ca.FirstParameter();
                double u1 = ca.LastParameter();
                // Reversed edges swap their parameter range so the samples follow the wire's
                // direction.
                if (edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED)
                {
                    double tmp = u0; u0 = u1; u1 = tmp;
                }

                var gp = new GProp_GProps();
                BRepGProp.LinearProperties(edge, gp);
                // The edge length is used only to choose the sample count.
                double edgeLen = gp.Mass();
                if (edgeLen < TOL) return;

                // 每 2mm 一个采样点（最少 20 段），兼顾精度与计算量
                int segCount = Math.Max(20, (int)Math.Ceiling(edgeLen * SAMPLES_PER_MM));

                for (int i = 0; i <= segCount; i++)
                {
                    // Samples are spaced evenly in the curve parameter, and s accumulates chord
                    // lengths. On curved edges totalLen is therefore the polyline length, not the
                    // exact curve length.
                    double u = u0 + (u1 - u0) * i / segCount;
                    var p = ca.Value(u);

                    // 与上一个 edge 的末点重合就跳过
                    if (i == 0 && lastPt.HasValue && p.Distance(lastPt.Value) < 1e-5)
                        continue;

                    if (lastPt.HasValue)
                        totalLen += p.Distance(lastPt.Value);

                    result.Add((totalLen, p));
                    lastPt = p;
                }
            }
            catch { }
        }

        /// <summary>把一个查询点投影到采样多段线上 → 返回最近点落在的弧长 s。</summary>
        internal static double _ProjectToSamples(List<(double s, Pnt p)> samples, Pnt query)
        {
            // Returns -1 for no samples and the only s for a single sample.
            if (samples.Count == 0) return -1.0;
            if (samples.Count == 1) return samples[0].s;

            double bestSq = double.MaxValue;
            double bestS = -1.0;

            // For each chord, clamps the projection parameter to [0,1], compares squared distances
            // and keeps the s of the nearest point; ties keep the earlier chord. Example: chord
            // (0,0)-(2,0) with s 0..2 and query (0.5,1) give t 0.25 and s 0.5.
            for (int i = 1; i < samples.Count; i++)
            {
                var (sa, pa) = samples[i - 1];
                var (sb, pb) = samples[i];
                double dx = pb.X - pa.X, dy = pb.Y - pa.Y, dz = pb.Z - pa.Z;
                double l2 = dx * dx + dy * dy + dz * dz;

                double t, cx, cy, cz, s;
                if (l2 < 1e-18)
                {
                    t = 0.0; s = sa; cx = pa.X; cy = pa.Y; cz = pa.Z;
                }
                else
                {
                    t = ((query.X - pa.X) * dx + (query.Y - pa.Y) * dy + (query.Z - pa.Z) * dz) / l2;
                    if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                    cx = pa.X + t * dx; cy = pa.Y + t * dy; cz = pa.Z + t * dz;
                    s = sa + t * (sb - sa);
                }

                double qx = cx - query.X, qy = cy - query.Y, qz = cz - query.Z;
                double d2 = qx * qx + qy * qy + qz * qz;
                if (d2 < bestSq) { bestSq = d2; bestS = s; }
            }
            return bestS;
        }

        /// <summary>在采样多段线上插值出弧长 s 处的世界点（支持闭合环路回绕）</summary>
        internal static List<Pnt2d> _SampleRange(List<(double s, Pnt p)> samples, double a, double b, double totalLen, bool isClosed)
        {
            // 闭合环路：回绕到 [0, totalLen)
            if (isClosed && totalLen > 0.0)
            {
                // Shifts a and b together by whole laps so that a lies in [0, L).
                while (a >= totalLen) { a -= totalLen; b -= totalLen; }
            }

            // Wrap applies when b passes L: points run from a to the loop end, then from s=0 up to
            // b−L.
            bool wrap = isClosed && (b > totalLen + 1e-6);
            var result = new List<Pnt2d>();

            var startPt = _InterpAt(samples, a, totalLen, isClosed);
            if (startPt.HasValue) result.Add(startPt.Value);

            if (!wrap)
            {
                foreach (var (s, p) in samples)
                {
                    // Strict margins drop samples at the ends, which are added instead as
                    // interpolated points.
                    if (s > a + 1e-5 && s < b - 1e-5)
                        result.Add(new Pnt2d(p.X, p.Y));
                }
            }
            else
            {
                foreach (var (s, p) in samples)
                {
                    if (s > a + 1e-5 && s <= totalLen + 1e-6)
                        result.Add(new Pnt2d(p.X, p.Y));
                }

                double overshoot = b - totalLen;
                foreach (var (s, p) in samples)
                {
                    if (s >= -1e-6 && s < overshoot - 1e-5)
                        result.Add(new Pnt2d(p.X, p.Y));
                }
            }

            var endPt = _InterpAt(samples, b, totalLen, isClosed);
            if (endPt.HasValue) result.Add(endPt.Value);

            // 去重（避免切片边界与相邻采样点重复）
            var dedup = new List<Pnt2d>();
            // Removes consecutive duplicates, such as an end point that coincides with a sample.
            foreach (var p in result)
            {
                if (dedup.Count == 0 || dedup[dedup.Count - 1].Distance(p) > 1e-5)
                    dedup.Add(p);
            }
            return dedup;
        }

        private static Pnt2d? _InterpAt(List<(double s, Pnt p)> samples, double s, double totalLen, bool isClosed)
        {
            if (samples.Count == 0) return null;
            // Removes one lap on closed loops, then clamps s into [0, totalLen].
            if (isClosed && s > totalLen) s -= totalLen;
            if (s < 0.0) s = 0.0;
            if (s > totalLen) s = totalLen;

            // 二分查找：samples[lo-1].s < s <= samples[lo].s
            int lo = 0, hi = samples.Count - 1;
            // Binary search for the first sample whose s is not below the target.
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (samples[mid].s < s) lo = mid + 1; else hi = mid;
            }

            // An s at or before the first sample returns that sample.
            if (lo == 0) return new Pnt2d(samples[0].p.X, samples[0].p.Y);

            var (s0, p0) = samples[lo - 1];
            var (s1, p1) = samples[lo];
            // Coincident s values would divide by zero, so the later point is used.
            if (s1 - s0 < 1e-9) return new Pnt2d(p1.X, p1.Y);

            // Linear interpolation; e.g. s0=2, s1=4 and s=3 give the midpoint of p0 and p1.
            double t = (s - s0) / (s1 - s0);
            return new Pnt2d(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t);
        }

        /// <summary>
        /// 把世界坐标下的平面点列构建为一个 PathCurve（折线路径）。
        /// </summary>
        internal static PathCurve _CreatePathCurve(List<Pnt2d> worldPoints)
        {
            if (worldPoints == null || worldPoints.Count < 2) return null;

            try
            {
                // 合并近共线的中间点，保持路径整洁
                var simplified = new List<Pnt2d> { worldPoints[0] };
                for (int i = 1; i < worldPoints.Count; i++)
                {
                    var pt = worldPoints[i];
                    var prev = simplified[simplified.Count - 1];
                    if (pt.Distance(prev) < 1e-7) continue;

                    if (simplified.Count >= 2)
                    {
                        var pp = simplified[simplified.Count - 2];
                        var pc = simplified[simplified.Count - 1];
                        double dx1 = pc.X - pp.X, dy1 = pc.Y - pp.Y;
                        double dx2 = pt.X - pc.X, dy2 = pt.Y - pc.Y;
                        double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                        double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                        if (len1 > 1e-9 && len2 > 1e-9)
                        {
                            double cross = (dx1 * dy2 - dy1 * dx2) / (len1 * len2);
                            if (Math.Abs(cross) < TOL)
                            {
                                // 近共线：用当前点替换中间点（延伸线段）
                                simplified[simplified.Count - 1] = pt;
                                continue;
                            }
                        }
                    }

                    simplified.Add(pt);
                }

                if (simplified.Count < 2) return null;

                // Builds an open path of straight segments and serializes it into the PathCurve's
                // baked paths.
                var path = new CurvePath { IsClosed = false };
                for (int i = 1; i < simplified.Count; i++)
                {
                    var a = simplified[i - 1];
                    var b = simplified[i];
                    if (a.Distance(b) < 1e-9) continue;
                    path.Segments.Add(new LineSegment(a, b));
                }
                if (path.Segments.Count == 0) return null;

                return new PathCurve
                {
                    BakedCurvePaths = Boolean2DTool.SerializePaths(new List<CurvePath> { path })
                };
            }
            catch { return null; }
        }

        // ==========================================
        // Shared
        // ==========================================

        private static List<double> _Dedupe(List<double> sortedTs, double tol)
        {
            // Keeps the first value of each run that stays within tol of the last kept value. With
            // tol 0.001, {1.0, 1.0005, 1.002} becomes {1.0, 1.002}.
            var result = new List<double>();
            foreach (var t in sortedTs)
            {
                if (result.Count == 0 || Math.Abs(result[result.Count - 1] - t) > tol)
                    result.Add(t);
            }
            return result;
        }

        private static int _FindSegment(List<double> bounds, double v, double tol)
        {
            // Returns the first interval containing v, with tol slack on both ends, or -1 if v
            // lies outside every interval.
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                if (v >= bounds[i] - tol && v <= bounds[i + 1] + tol)
                    return i;
            }
            return -1;
        }
    }
}

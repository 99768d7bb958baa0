/*
 * Joins the curve paths of several bodies into one CurvePath in the first body's local frame,
 * checks a body produced by auto-connect, and decides whether 3D modeling may start.
 * _BuildMergedPath first grows a chain from entry 0 by matching endpoints within a tolerance. It
 * then maps each path through _TransformPath, reverses the pieces taken backwards, and bridges any
 * remaining gaps with straight lines. _TransformPath rebuilds each non-null segment in the new
 * frame, using _ArcMidPoint and _AngleOnCounterClockwiseSweep to find an arc's direction after
 * mapping. The validator builds the body's engraving BRep and laser tracks and names the first
 * failed check in a short reason string, while the legacy region's private methods take the same
 * steps through their own helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
    public static partial class ModelCommands
    {
        #region 连接路径合并（旧版）

        /// <summary>
        /// Returns null when the entries cannot form one chain or any path fails to map; otherwise
        /// the result is closed only if the chain's two free ends meet within tolMm.
        /// </summary>
        private static CurvePath _BuildMergedPathLegacy(List<(Body Body, CurvePath Path, Pnt Start, Pnt End)> entries, double tolMm)
        {
            // An empty list gives null, and a single entry is cloned unchanged, which agrees with
            // the general case because entry 0's relative transform below is the identity.
            if (entries.Count == 0) return null;
            if (entries.Count == 1) return entries[0].Path.Clone();

            // Near compares squared 3D distances, so no square root is taken; with tolMm 0.1,
            // tolSq is 0.01, and points 0.06 apart in X and 0.08 in Y sum to exactly 0.01 and
            // count as near.
            double tolSq = tolMm * tolMm;
            bool Near(Pnt first, Pnt second)
            {
                double dx = first.X - second.X;
                double dy = first.Y - second.Y;
                double dz = first.Z - second.Z;
                return dx * dx + dy * dy + dz * dz <= tolSq;
            }

            // order runs from chain start to chain end, and each flag marks an entry walked from
            // End to Start; remaining holds every index not yet placed.
            var order = new List<(int Index, bool Reversed)>();
            var remaining = new HashSet<int>();
            for (int i = 1; i < entries.Count; i++)
            {
                remaining.Add(i);
            }

            // Entry 0 seeds the chain in its own direction, so its Start and End are the first
            // free ends.
            order.Add((0, false));
            Pnt chainStart = entries[0].Start;
            Pnt chainEnd = entries[0].End;

            while (remaining.Count > 0)
            {
                int found = -1;
                bool reversed = false;
                bool prepend = false;
                // The tests try, in turn, appending forwards, appending reversed, prepending
                // forwards and prepending reversed; the first remaining entry, in the set's
                // enumeration order, that passes any test is taken.
                foreach (int index in remaining)
                {
                    var candidate = entries[index];
                    if (Near(chainEnd, candidate.Start)) { found = index; reversed = false; prepend = false; break; }
                    if (Near(chainEnd, candidate.End)) { found = index; reversed = true; prepend = false; break; }
                    if (Near(chainStart, candidate.End)) { found = index; reversed = false; prepend = true; break; }
                    if (Near(chainStart, candidate.Start)) { found = index; reversed = true; prepend = true; break; }
                }

                // A single entry that touches neither free end aborts the whole merge instead of
                // giving a partial chain.
                if (found < 0) return null;

                var entry = entries[found];
                if (prepend)
                {
                    // A prepended entry becomes the first element, and its far end becomes the
                    // chain start: Start when walked forwards, End when reversed.
                    order.Insert(0, (found, reversed));
                    chainStart = reversed ? entry.End : entry.Start;
                }
                else
                {
                    order.Add((found, reversed));
                    chainEnd = reversed ? entry.Start : entry.End;
                }
                remaining.Remove(found);
            }

            // Closure is decided on the 3D entry endpoints before any path is mapped.
            bool closed = Near(chainStart, chainEnd);
            var merged = new CurvePath { IsClosed = closed };

            // 所有路径统一转换到第一个实体的局部坐标系
            Trsf toFirstLocal = entries[0].Body.GetTransformation().Inverted();
            // relative composes each body's transformation with the inverse of the first body's,
            // bringing the path from its own body frame into the first body's frame.
            foreach (var (index, reversed) in order)
            {
                var entry = entries[index];
                Trsf relative = toFirstLocal.Multiplied(entry.Body.GetTransformation());
                CurvePath local = _TransformPathLegacy(entry.Path, relative);
                if (local is null || local.Segments.Count == 0) return null;

                // Reversing the freshly mapped copy leaves the caller's entry.Path untouched.
                if (reversed)
                {
                    local.Reverse();
                }

                if (merged.Segments.Count > 0)
                {
                    Pnt2d previousEnd = merged.Segments[merged.Segments.Count - 1].EndPoint;
                    Pnt2d nextStart = local.Segments[0].StartPoint;
                    // Ends matched within tolMm can still differ after mapping, so any 2D gap
                    // above 1e-9 gets a bridging LineSegment before the next path's segments are
                    // appended.
                    if (previousEnd.Distance(nextStart) > 1e-9)
                    {
                        merged.Segments.Add(new LineSegment(previousEnd, nextStart));
                    }
                }

                foreach (CurveSegment segment in local.Segments)
                {
                    merged.Segments.Add(segment);
                }
            }

            // A closed chain also gets a closing line when its last end and first start still
            // differ.
            if (closed && merged.Segments.Count > 0)
            {
                Pnt2d lastEnd = merged.Segments[merged.Segments.Count - 1].EndPoint;
                Pnt2d firstStart = merged.Segments[0].StartPoint;
                if (lastEnd.Distance(firstStart) > 1e-9)
                {
                    merged.Segments.Add(new LineSegment(lastEnd, firstStart));
                }
            }

            return merged;
        }

        /// <summary>
        /// Checks the shape, its engraving BRep, the shape's error flag, the BRep bounding box and
        /// the laser tracks in that order, stopping at the first failure; reason is "ok" only when
        /// all pass.
        /// </summary>
        private static bool _TryValidateAutoConnectResultLegacy(Body body, out List<LaserTrack> tracks, out string reason)
        {
            // tracks starts empty so callers get a list on early failures; after conversion it
            // holds all converted tracks, including those filtered out below.
            tracks = new List<LaserTrack>();
            reason = null;
            if (body?.Shape is null)
            {
                reason = "shape-null";
                return false;
            }

            try
            {
                TopoDS_Shape brep = body.Shape.GetEngravingBRep();
                if (brep is null)
                {
                    reason = "brep-null";
                    return false;
                }
                // A null wrapper and an OCCT shape that is itself null are reported with different
                // reasons.
                if (brep.IsNull())
                {
                    reason = "brep-occt-null";
                    return false;
                }
                if (body.Shape.HasErrors)
                {
                    reason = "shape-has-errors";
                    return false;
                }

                var bounds = new Bnd_Box();
                BRepBndLib.Add(brep, bounds);
                if (bounds.IsVoid())
                {
                    reason = "bounding-box-void";
                    return false;
                }

                tracks = new SketchConverter().ConvertBodyToTracks(body);
                // Only tracks that move the laser count: delay-only, input-wait, output-write and
                // point-less tracks are left out.
                var markingTracks = tracks
                    .Where(track => track is not null && !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite &&
                                    track.Points != null && track.Points.Count > 0)
                    .ToList();
                if (markingTracks.Count == 0)
                {
                    reason = "no-marking-tracks";
                    return false;
                }

                if (markingTracks.Any(track => track.Points.Any(point =>
                        !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))))
                {
                    reason = "non-finite-track-point";
                    return false;
                }

                reason = "ok";
                return true;
            }
            catch (Exception e)
            {
                // An exception from any step becomes a failed result whose reason carries the
                // exception's type name and message.
                reason = $"exception:{e.GetType().Name}:{e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Lifts a 2D point to Z = 0 and applies the full 3D transform.
        /// </summary>
        private static Pnt _TransformPointLegacy(Pnt2d point, Trsf transform)
        {
            return new Pnt(point.X, point.Y, 0d).Transformed(transform);
        }

        /// <summary>
        /// Returns null if any segment has an unhandled type or is an arc whose mapped radius is
        /// below 1e-9; null segments are skipped without failing.
        /// </summary>
        private static CurvePath _TransformPathLegacy(CurvePath source, Trsf transform)
        {
            // Map drops the transformed Z, so the path is projected onto the target frame's XY
            // plane.
            Pnt2d Map(Pnt2d point)
            {
                Pnt mapped = _TransformPointLegacy(point, transform);
                return new Pnt2d(mapped.X, mapped.Y);
            }

            if (source is null) return null;

            bool failed = false;
            var result = new CurvePath { IsClosed = source.IsClosed, OperandIndex = source.OperandIndex };
            foreach (CurveSegment segment in source.Segments)
            {
                if (segment is null) continue;

                CurveSegment transformed;
                switch (segment)
                {
                    case LineSegment line:
                        transformed = new LineSegment(Map(line.StartPoint), Map(line.EndPoint));
                        break;
                    case Bezier2Segment quadratic:
                        transformed = new Bezier2Segment(Map(quadratic.StartPoint), Map(quadratic.ControlPoint), Map(quadratic.EndPoint));
                        break;
                    case Bezier3Segment cubic:
                        transformed = new Bezier3Segment(Map(cubic.StartPoint), Map(cubic.ControlPoint1), Map(cubic.ControlPoint2), Map(cubic.EndPoint));
                        break;
                    case BSplineSegment spline:
                        // Control points are mapped; degree, knots and multiplicities are copied
                        // into new lists, so the result shares no list with the source.
                        transformed = new BSplineSegment
                        {
                            StartPoint = Map(spline.StartPoint),
                            EndPoint = Map(spline.EndPoint),
                            Degree = spline.Degree,
                            ControlPoints = spline.ControlPoints.Select(Map).ToList(),
                            Knots = new List<double>(spline.Knots),
                            Multiplicities = new List<int>(spline.Multiplicities)
                        };
                        break;
                    case ArcSegment arc:
                        {
                            Pnt2d center = Map(arc.Center);
                            Pnt2d start = Map(arc.StartPoint);
                            Pnt2d end = Map(arc.EndPoint);
                            // The midpoint is mapped as well because a mirroring transform turns a
                            // counterclockwise arc clockwise, and only a point inside the sweep
                            // shows which way the arc now runs.
                            Pnt2d mid = Map(_ArcMidPointLegacy(arc));
                            // The radius comes from the mapped center and start, so a uniform
                            // scale carries over.
                            double radius = center.Distance(start);
                            if (radius < 1e-9)
                            {
                                // The loop goes on, but the method will return null.
                                failed = true;
                                continue;
                            }

                            double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
                            double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
                            double midAngle = Math.Atan2(mid.Y - center.Y, mid.X - center.X);
                            // Example: a counterclockwise arc from 0 to π/2 mirrored across the Y
                            // axis gets start π, end π/2 and midpoint 3π/4; the counterclockwise
                            // sweep is 3π/2, and the midpoint lies 7π/4 from the start, outside
                            // it, so the arc becomes clockwise.
                            bool counterClockwise = _AngleOnCounterClockwiseSweepLegacy(startAngle, endAngle, midAngle);
                            transformed = new ArcSegment(center, radius, startAngle, endAngle, counterClockwise)
                            {
                                StartPoint = start,
                                EndPoint = end
                            };
                            break;
                        }
                    default:
                        failed = true;
                        continue;
                }

                // Smooth and symmetric flags carry over to the rebuilt segment.
                transformed.IsSmooth = segment.IsSmooth;
                transformed.IsSymmetric = segment.IsSymmetric;
                result.Segments.Add(transformed);
            }

            return failed ? null : result;
        }

        /// <summary>
        /// Finds the point halfway along the arc's sweep from its own Center and Radius.
        /// </summary>
        private static Pnt2d _ArcMidPointLegacy(ArcSegment arc)
        {
            double sweep;
            double midAngle;
            if (arc.IsCounterClockwise)
            {
                sweep = arc.EndAngle - arc.StartAngle;
                // Full turns are added until the sweep is no longer below -1e-9; counterclockwise
                // from 3π/2 to 0 gives -3π/2, raised to π/2, so the midpoint angle is 7π/4.
                while (sweep <= -1e-9)
                {
                    sweep += 2 * Math.PI;
                }
                midAngle = arc.StartAngle + sweep * 0.5;
            }
            else
            {
                // Clockwise sweeps are measured from end back to start, and the midpoint steps
                // backwards from the start.
                sweep = arc.StartAngle - arc.EndAngle;
                while (sweep <= -1e-9)
                {
                    sweep += 2 * Math.PI;
                }
                midAngle = arc.StartAngle - sweep * 0.5;
            }

            return new Pnt2d(arc.Center.X + arc.Radius * Math.Cos(midAngle), arc.Center.Y + arc.Radius * Math.Sin(midAngle));
        }

        /// <summary>
        /// True when test lies on the counterclockwise sweep from start to end, with a 1e-9 margin
        /// at the far end.
        /// </summary>
        private static bool _AngleOnCounterClockwiseSweepLegacy(double start, double end, double test)
        {
            // The C# remainder keeps the sign of its left operand, so negative angles need one
            // more full turn; -π/4 becomes 7π/4.
            double Positive(double angle)
            {
                const double fullTurn = 2 * Math.PI;
                angle %= fullTurn;
                if (angle < 0d)
                {
                    angle += fullTurn;
                }
                return angle;
            }

            // Measuring both angles counterclockwise from start keeps the comparison correct
            // across the ±π wrap of Atan2.
            double sweep = Positive(end - start);
            return Positive(test - start) <= sweep + 1e-9;
        }

        #endregion

        #region 连接路径合并

        /// <summary>
        /// Chains the entries end to end in the first body's frame; null means no single chain
        /// exists or a path could not be mapped.
        /// </summary>
        internal static CurvePath _BuildMergedPath(List<(Body Body, CurvePath Path, Pnt Start, Pnt End)> entries, double tolMm)
        {
            if (entries.Count == 0) return null;
            if (entries.Count == 1) return entries[0].Path.Clone();

            // Squared distances against tolMm squared, including Z.
            double tolSq = tolMm * tolMm;
            bool Near(Pnt first, Pnt second)
            {
                double dx = first.X - second.X;
                double dy = first.Y - second.Y;
                double dz = first.Z - second.Z;
                return dx * dx + dy * dy + dz * dz <= tolSq;
            }

            var order = new List<(int Index, bool Reversed)>();
            var remaining = new HashSet<int>();
            for (int i = 1; i < entries.Count; i++)
            {
                remaining.Add(i);
            }

            order.Add((0, false));
            Pnt chainStart = entries[0].Start;
            Pnt chainEnd = entries[0].End;

            while (remaining.Count > 0)
            {
                int found = -1;
                bool reversed = false;
                bool prepend = false;
                // Forward appends are tried before reversed ones, and appends before prepends; the
                // first match in enumeration order wins.
                foreach (int index in remaining)
                {
                    var candidate = entries[index];
                    if (Near(chainEnd, candidate.Start)) { found = index; reversed = false; prepend = false; break; }
                    if (Near(chainEnd, candidate.End)) { found = index; reversed = true; prepend = false; break; }
                    if (Near(chainStart, candidate.End)) { found = index; reversed = false; prepend = true; break; }
                    if (Near(chainStart, candidate.Start)) { found = index; reversed = true; prepend = true; break; }
                }

                // An entry that cannot attach makes the whole merge fail.
                if (found < 0) return null;

                var entry = entries[found];
                if (prepend)
                {
                    order.Insert(0, (found, reversed));
                    chainStart = reversed ? entry.End : entry.Start;
                }
                else
                {
                    // Appending moves the chain end to the entry's free end.
                    order.Add((found, reversed));
                    chainEnd = reversed ? entry.Start : entry.End;
                }
                remaining.Remove(found);
            }

            bool closed = Near(chainStart, chainEnd);
            var merged = new CurvePath { IsClosed = closed };

            // 所有路径统一转换到第一个实体的局部坐标系
            Trsf toFirstLocal = entries[0].Body.GetTransformation().Inverted();
            foreach (var (index, reversed) in order)
            {
                var entry = entries[index];
                // The path is mapped from its body's frame into the first body's frame.
                Trsf relative = toFirstLocal.Multiplied(entry.Body.GetTransformation());
                CurvePath local = _TransformPath(entry.Path, relative);
                if (local is null || local.Segments.Count == 0) return null;

                // The mapped copy is a new path, so reversing it does not change the input.
                if (reversed)
                {
                    local.Reverse();
                }

                if (merged.Segments.Count > 0)
                {
                    Pnt2d previousEnd = merged.Segments[merged.Segments.Count - 1].EndPoint;
                    Pnt2d nextStart = local.Segments[0].StartPoint;
                    // Any gap left after mapping is spanned with a straight line.
                    if (previousEnd.Distance(nextStart) > 1e-9)
                    {
                        merged.Segments.Add(new LineSegment(previousEnd, nextStart));
                    }
                }

                foreach (CurveSegment segment in local.Segments)
                {
                    merged.Segments.Add(segment);
                }
            }

            // A closed chain is sealed with one last line if its ends still differ.
            if (closed && merged.Segments.Count > 0)
            {
                Pnt2d lastEnd = merged.Segments[merged.Segments.Count - 1].EndPoint;
                Pnt2d firstStart = merged.Segments[0].StartPoint;
                if (lastEnd.Distance(firstStart) > 1e-9)
                {
                    merged.Segments.Add(new LineSegment(lastEnd, firstStart));
                }
            }

            return merged;
        }

        /// <summary>
        /// Fails with a reason naming the first failed check; the checks stop there.
        /// </summary>
        internal static bool _TryValidateAutoConnectResult(Body body, out List<LaserTrack> tracks, out string reason)
        {
            tracks = new List<LaserTrack>();
            reason = null;
            if (body?.Shape is null)
            {
                reason = "shape-null";
                return false;
            }

            try
            {
                TopoDS_Shape brep = body.Shape.GetEngravingBRep();
                if (brep is null)
                {
                    reason = "brep-null";
                    return false;
                }
                // The OCCT-level null check is separate from the wrapper null check.
                if (brep.IsNull())
                {
                    reason = "brep-occt-null";
                    return false;
                }
                if (body.Shape.HasErrors)
                {
                    reason = "shape-has-errors";
                    return false;
                }

                // A void bounding box means the BRep holds no geometry.
                var bounds = new Bnd_Box();
                BRepBndLib.Add(brep, bounds);
                if (bounds.IsVoid())
                {
                    reason = "bounding-box-void";
                    return false;
                }

                tracks = new SketchConverter().ConvertBodyToTracks(body);
                // Delay, input-wait and output-write tracks and tracks without points are not
                // marking tracks.
                var markingTracks = tracks
                    .Where(track => track is not null && !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite &&
                                    track.Points != null && track.Points.Count > 0)
                    .ToList();
                if (markingTracks.Count == 0)
                {
                    reason = "no-marking-tracks";
                    return false;
                }

                // NaN or infinite coordinates fail the check.
                if (markingTracks.Any(track => track.Points.Any(point =>
                        !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))))
                {
                    reason = "non-finite-track-point";
                    return false;
                }

                reason = "ok";
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are reported as failures instead of being thrown to the caller.
                reason = $"exception:{e.GetType().Name}:{e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Places the 2D point at Z = 0 before transforming it in 3D.
        /// </summary>
        private static Pnt _TransformPoint(Pnt2d point, Trsf transform)
        {
            return new Pnt(point.X, point.Y, 0d).Transformed(transform);
        }

        private static CurvePath _TransformPath(CurvePath source, Trsf transform)
        {
            // Keeps only X and Y of the mapped point.
            Pnt2d Map(Pnt2d point)
            {
                Pnt mapped = _TransformPoint(point, transform);
                return new Pnt2d(mapped.X, mapped.Y);
            }

            if (source is null) return null;

            bool failed = false;
            var result = new CurvePath { IsClosed = source.IsClosed, OperandIndex = source.OperandIndex };
            foreach (CurveSegment segment in source.Segments)
            {
                // Null segments are dropped without marking failure.
                if (segment is null) continue;

                CurveSegment transformed;
                switch (segment)
                {
                    case LineSegment line:
                        transformed = new LineSegment(Map(line.StartPoint), Map(line.EndPoint));
                        break;
                    case Bezier2Segment quadratic:
                        transformed = new Bezier2Segment(Map(quadratic.StartPoint), Map(quadratic.ControlPoint), Map(quadratic.EndPoint));
                        break;
                    case Bezier3Segment cubic:
                        transformed = new Bezier3Segment(Map(cubic.StartPoint), Map(cubic.ControlPoint1), Map(cubic.ControlPoint2), Map(cubic.EndPoint));
                        break;
                    case BSplineSegment spline:
                        transformed = new BSplineSegment
                        {
                            StartPoint = Map(spline.StartPoint),
                            EndPoint = Map(spline.EndPoint),
                            Degree = spline.Degree,
                            ControlPoints = spline.ControlPoints.Select(Map).ToList(),
                            Knots = new List<double>(spline.Knots),
                            Multiplicities = new List<int>(spline.Multiplicities)
                        };
                        break;
                    case ArcSegment arc:
                        {
                            Pnt2d center = Map(arc.Center);
                            Pnt2d start = Map(arc.StartPoint);
                            Pnt2d end = Map(arc.EndPoint);
                            // The mapped midpoint is what settles the arc's direction after a
                            // possible mirror.
                            Pnt2d mid = Map(_ArcMidPoint(arc));
                            double radius = center.Distance(start);
                            if (radius < 1e-9)
                            {
                                // A collapsed arc fails the path, though the loop still finishes.
                                failed = true;
                                continue;
                            }

                            double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
                            double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
                            double midAngle = Math.Atan2(mid.Y - center.Y, mid.X - center.X);
                            // The direction is counterclockwise when the mapped midpoint lies on
                            // the counterclockwise sweep from start to end.
                            bool counterClockwise = _AngleOnCounterClockwiseSweep(startAngle, endAngle, midAngle);
                            transformed = new ArcSegment(center, radius, startAngle, endAngle, counterClockwise)
                            {
                                StartPoint = start,
                                EndPoint = end
                            };
                            break;
                        }
                    // Segment types not listed above fail the mapping.
                    default:
                        failed = true;
                        continue;
                }

                transformed.IsSmooth = segment.IsSmooth;
                transformed.IsSymmetric = segment.IsSymmetric;
                result.Segments.Add(transformed);
            }

            // Any failure discards the whole result.
            return failed ? null : result;
        }

        private static Pnt2d _ArcMidPoint(ArcSegment arc)
        {
            double sweep;
            double midAngle;
            if (arc.IsCounterClockwise)
            {
                // A negative counterclockwise sweep is raised by full turns; sweeps above 2π are
                // kept as they are.
                sweep = arc.EndAngle - arc.StartAngle;
                while (sweep <= -1e-9)
                {
                    sweep += 2 * Math.PI;
                }
                midAngle = arc.StartAngle + sweep * 0.5;
            }
            else
            {
                // A clockwise sweep runs from start down to end.
                sweep = arc.StartAngle - arc.EndAngle;
                while (sweep <= -1e-9)
                {
                    sweep += 2 * Math.PI;
                }
                midAngle = arc.StartAngle - sweep * 0.5;
            }

            return new Pnt2d(arc.Center.X + arc.Radius * Math.Cos(midAngle), arc.Center.Y + arc.Radius * Math.Sin(midAngle));
        }

        private static bool _AngleOnCounterClockwiseSweep(double start, double end, double test)
        {
            double Positive(double angle)
            {
                const double fullTurn = 2 * Math.PI;
                angle %= fullTurn;
                if (angle < 0d)
                {
                    angle += fullTurn;
                }
                return angle;
            }

            // A start equal to end gives a zero sweep, so only a test at the start angle passes.
            double sweep = Positive(end - start);
            return Positive(test - start) <= sweep + 1e-9;
        }

        #endregion

        #region 三维建模启动检查

        /// <summary>
        /// Allows 3D modeling only when the general tool-start check passes and the current
        /// workspace controller reports normal 3D mode.
        /// </summary>
        private static bool CanStartThreeDModel()
        {
            if (!CommandHelper.CanStartTool()) return false;

            // A missing context or controller counts as not active.
            return InteractiveContext.Current?.WorkspaceController?.IsNormalThreeDModeActive ?? false;
        }

        #endregion
    }
}

/*
 * Edits 2D curve paths made of line, arc, quadratic and cubic Bezier and B-spline segments by
 * exposing their joints and handles as nodes that can be dragged, added, deleted, joined and cut.
 * ExtractEditableNodes flattens the paths into a node list in which each node is addressed by path
 * index, segment index and handle index. The other operations take nodes from that list, change
 * the CurvePath objects in place and report success as a bool. UpdateNodePosition does the
 * dragging: it keeps neighbouring segments joined, carries handles of smooth joints along, refits
 * arcs and bends B-splines through OCCT, and writes new positions back into an optional node list.
 * The smooth and symmetric constraints find a joint's two handles with GetConnectedControlPoints
 * and then move one handle through UpdateNodePosition. Structural edits shift segment and path
 * indices, and the class keeps no state of its own, so a node list has to be extracted again after
 * any such edit.
 */
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public static class Boolean2DNodeEditor
{ 
    /// <summary>
    /// The kinds of node the editor exposes: segment joints (StartPoint, EndPoint), Bezier and
    /// B-spline handles (ControlPoint) and arc centres (ArcCenter). ExtractEditableNodes produces
    /// only the first three kinds. ArcCenter nodes are handled by UpdateNodePosition and its
    /// helpers when a caller supplies them.
    /// </summary>
    public enum CurveNodeType
    {
        StartPoint, EndPoint, ControlPoint, ArcCenter,
        // The node edit tool names a segment's start node Anchor and its end node IP.
        Anchor = StartPoint, IP = EndPoint
    }

    /// <summary>
    /// A snapshot of one editable point, addressed by its place in the path list rather than by a
    /// reference to the segment. The indices stay valid only until an edit inserts, removes or
    /// reorders segments or paths.
    /// </summary>
    public class CurveNodeInfo
    {
        /// <summary>
        /// Index of the owning path in the caller's list. ConnectNodes and BreakNode change the
        /// length of that list.
        /// </summary>
        public int PathIndex { get; set; }
        /// <summary>
        /// Index of the segment inside the path. ExtractEditableNodes reports the joint between
        /// segments i and i+1 as the EndPoint of segment i, and it gives a StartPoint node only to
        /// segment 0.
        /// </summary>
        public int SegmentIndex { get; set; }
        public CurveNodeType NodeType { get; set; }
        /// <summary>
        /// -1 for joints. A Bezier2 handle uses 0, Bezier3 handles use 0 or 1, and a B-spline
        /// handle uses its pole index (1 to Count-2).
        /// </summary>
        public int ControlPointIndex { get; set; }
        /// <summary>
        /// Cached position. UpdateNodePosition writes it after moving the geometry, and the
        /// constraint routines read it instead of the segment, so it has to be kept in step through
        /// the nodesToUpdate list.
        /// </summary>
        public Pnt2d Position { get; set; }
        /// <summary>
        /// Numbered in sequence from 0 within one ExtractEditableNodes result. Each fresh
        /// extraction renumbers every node.
        /// </summary>
        public int UniqueId { get; set; }
        /// <summary>
        /// Copies of the IsSmooth/IsSymmetric flags of the segment that starts at this joint. That
        /// is segment 0 for the path start and, on a closed path, also for the last end point.
        /// </summary>
        public bool IsSmooth { get; set; }
        public bool IsSymmetric { get; set; }
    }
    /// <summary>
    /// Joins two ends of open paths. On one path, a start node and an end node close the path. On
    /// two paths, the second path is appended to the first (each is reversed first where needed)
    /// and then removed from the list. A LineSegment is added wherever the ends are more than 1e-6
    /// apart. Returns false for interior joints, handles, closed paths and empty paths.
    /// </summary>
    public static bool ConnectNodes(List<CurvePath> paths, CurveNodeInfo node1, CurveNodeInfo node2)
    {
        if (paths == null || node1 == null || node2 == null) return false;
        if (node1.PathIndex < 0 || node1.PathIndex >= paths.Count) return false;
        if (node2.PathIndex < 0 || node2.PathIndex >= paths.Count) return false;
        // Only joint nodes can be connected.
        if ((node1.NodeType != CurveNodeType.StartPoint && node1.NodeType != CurveNodeType.EndPoint) ||
            (node2.NodeType != CurveNodeType.StartPoint && node2.NodeType != CurveNodeType.EndPoint))
            return false;


        if (node1.PathIndex == node2.PathIndex)
        {
            var path = paths[node1.PathIndex];
            if (path == null || path.IsClosed || path.Segments.Count == 0) return false;

            // A node counts as a path end only if it is the StartPoint of segment 0 or the
            // EndPoint of the last segment. Any other joint is rejected.
            bool n1IsStart = node1.NodeType == CurveNodeType.StartPoint && node1.SegmentIndex == 0;
            bool n1IsEnd = node1.NodeType == CurveNodeType.EndPoint && node1.SegmentIndex == path.Segments.Count - 1;
            bool n2IsStart = node2.NodeType == CurveNodeType.StartPoint && node2.SegmentIndex == 0;
            bool n2IsEnd = node2.NodeType == CurveNodeType.EndPoint && node2.SegmentIndex == path.Segments.Count - 1;

            if ((n1IsStart && n2IsEnd) || (n1IsEnd && n2IsStart))
            {
                // p1 is the end node's position and p2 the start node's, so the bridging line runs
                // from the path's end back to its start. Example: an end at (5,0) and a start at
                // (0,0) give a LineSegment (5,0)-(0,0), added before the path is marked closed.
                var p1 = n1IsEnd ? node1.Position : node2.Position;
                var p2 = n1IsEnd ? node2.Position : node1.Position;

                // The gap is measured between the cached node positions, not between the segments'
                // own points.
                if (p1.Distance(p2) > 1e-6)
                {
                    path.Segments.Add(new LineSegment(p1, p2));
                }
                // When the ends already coincide, no segment is added and only the closed flag
                // changes.
                path.IsClosed = true;
                return true;
            }
            return false;
        }

        // Different paths: p receives q's segments.
        var p = paths[node1.PathIndex];
        var q = paths[node2.PathIndex];

        if (p == null || q == null || p.IsClosed || q.IsClosed || p.Segments.Count == 0 || q.Segments.Count == 0)
            return false;

        // The same end test as above, applied to each path on its own.
        bool node1IsStart = node1.NodeType == CurveNodeType.StartPoint && node1.SegmentIndex == 0;
        bool node1IsEnd = node1.NodeType == CurveNodeType.EndPoint && node1.SegmentIndex == p.Segments.Count - 1;
        bool node2IsStart = node2.NodeType == CurveNodeType.StartPoint && node2.SegmentIndex == 0;
        bool node2IsEnd = node2.NodeType == CurveNodeType.EndPoint && node2.SegmentIndex == q.Segments.Count - 1;

        if (!node1IsStart && !node1IsEnd) return false;
        if (!node2IsStart && !node2IsEnd) return false;

        // Ensure P ends at node1's end, and Q starts at node2's start
        if (node1IsStart) p.Reverse();
        if (node2IsEnd) q.Reverse();

        // Now P's last segment ends and Q's first segment starts at the joined nodes
        var pEnd = p.Segments.Last().EndPoint;
        var qStart = q.Segments.First().StartPoint;

        // Only a real gap is bridged. Ends within 1e-6 count as the same point, and the segments
        // are joined directly.
        if (pEnd.Distance(qStart) > 1e-6)
        {
            p.Segments.Add(new LineSegment(pEnd, qStart));
        }
        // q's segment objects are moved into p, so p carries q's geometry from here on.
        p.Segments.AddRange(q.Segments);
        
        // Removing q shifts every later path index down by one, so node lists that refer to those
        // paths are out of date after this call.
        paths.RemoveAt(node2.PathIndex);
        return true;
    }

    /// <summary>
    /// Flattens every path into nodes in path order: the start of segment 0, then for each segment
    /// its handles followed by its end point. UniqueId rises by one per node. Example: a path of a
    /// Bezier3 followed by a Line yields Start(0), CP0(0), CP1(0), End(0), End(1) with ids 0 to 4.
    /// A null list gives an empty result.
    /// </summary>
    public static List<CurveNodeInfo> ExtractEditableNodes(List<CurvePath> paths)
    {
        var nodes = new List<CurveNodeInfo>();
        if (paths == null) return nodes;

        int uniqueIdCounter = 0;

        for (int p = 0; p < paths.Count; p++)
        {
            var path = paths[p];
            // A path without segments adds no nodes, but the loop index still advances, so
            // PathIndex always equals the position in paths.
            if (path.Segments.Count == 0) continue;

            // Start Point
            var firstSeg = path.Segments[0];
            // On a closed path this node sits at the same position as the last segment's end node,
            // and both read their flags from segment 0.
            nodes.Add(new CurveNodeInfo
            {
                PathIndex = p,
                SegmentIndex = 0,
                NodeType = CurveNodeType.StartPoint,
                ControlPointIndex = -1,
                Position = firstSeg.StartPoint,
                UniqueId = uniqueIdCounter++,
                IsSmooth = firstSeg.IsSmooth,
                IsSymmetric = firstSeg.IsSymmetric
            });

            for (int i = 0; i < path.Segments.Count; i++)
            {
                var seg = path.Segments[i];

                // Control Points
                if (seg is Bezier2Segment b2)
                {
                    // A quadratic has a single handle, reported as index 0.
                    nodes.Add(new CurveNodeInfo { PathIndex = p, SegmentIndex = i, NodeType = CurveNodeType.ControlPoint, ControlPointIndex = 0, Position = b2.ControlPoint, UniqueId = uniqueIdCounter++ });
                }
                else if (seg is Bezier3Segment b3)
                {
                    // Cubic handles: index 0 lies next to the segment start and index 1 next to
                    // its end.
                    nodes.Add(new CurveNodeInfo { PathIndex = p, SegmentIndex = i, NodeType = CurveNodeType.ControlPoint, ControlPointIndex = 0, Position = b3.ControlPoint1, UniqueId = uniqueIdCounter++ });
                    nodes.Add(new CurveNodeInfo { PathIndex = p, SegmentIndex = i, NodeType = CurveNodeType.ControlPoint, ControlPointIndex = 1, Position = b3.ControlPoint2, UniqueId = uniqueIdCounter++ });
                }
                else if (seg is BSplineSegment bs)
                {
                    // 只暴露内部控制点，首尾控制点不单独暴露
                    for (int cpIdx = 1; cpIdx < bs.ControlPoints.Count - 1; cpIdx++)
                    {
                        // Example: a B-spline with five poles yields nodes for indices 1, 2 and 3.
                        nodes.Add(new CurveNodeInfo { PathIndex = p, SegmentIndex = i, NodeType = CurveNodeType.ControlPoint, ControlPointIndex = cpIdx, Position = bs.ControlPoints[cpIdx], UniqueId = uniqueIdCounter++ });
                    }
                }

                // End Point
                bool isSmooth = false;
                bool isSymm = false;
                // The flags belong to the joint, and the code stores them on the segment that
                // starts there. The last end point of an open path has no such segment, so it
                // stays neither smooth nor symmetric.
                if (i < path.Segments.Count - 1)
                {
                    isSmooth = path.Segments[i + 1].IsSmooth;
                    isSymm = path.Segments[i + 1].IsSymmetric;
                }
                else if (path.IsClosed && path.Segments.Count > 0)
                {
                    isSmooth = path.Segments[0].IsSmooth;
                    isSymm = path.Segments[0].IsSymmetric;
                }

                nodes.Add(new CurveNodeInfo
                {
                    PathIndex = p,
                    SegmentIndex = i,
                    NodeType = CurveNodeType.EndPoint,
                    ControlPointIndex = -1,
                    Position = seg.EndPoint,
                    UniqueId = uniqueIdCounter++,
                    IsSmooth = isSmooth,
                    IsSymmetric = isSymm
                });
            }
        }
        return nodes;
    }

    /// <summary>
    /// Replaces a curved segment with the straight chord between its end points and keeps the joint
    /// flags. Returns false for a segment that is already a line and for bad indices. The segment's
    /// handle nodes no longer exist afterwards, so the node list needs rebuilding.
    /// </summary>
    public static bool ConvertSegmentToLine(List<CurvePath> paths, CurveNodeInfo nodeInfo)
    {
        if (paths == null || nodeInfo == null) return false;
        if (nodeInfo.PathIndex < 0 || nodeInfo.PathIndex >= paths.Count) return false;

        var path = paths[nodeInfo.PathIndex];
        if (nodeInfo.SegmentIndex < 0 || nodeInfo.SegmentIndex >= path.Segments.Count) return false;

        var seg = path.Segments[nodeInfo.SegmentIndex];
        if (seg is LineSegment) return false;

        var newLine = new LineSegment(seg.StartPoint, seg.EndPoint);
        newLine.IsSmooth = seg.IsSmooth;
        newLine.IsSymmetric = seg.IsSymmetric;

        path.Segments[nodeInfo.SegmentIndex] = newLine;
        return true;
    }

    /// <summary>
    /// Replaces a segment with one or more cubic Beziers that trace the same shape. A line or a
    /// quadratic becomes a single cubic in the same slot. An arc becomes one cubic per started
    /// quarter turn, which shifts the indices of all later segments. An existing cubic, or any
    /// other type, returns false.
    /// </summary>
    public static bool ConvertSegmentToBezier3(List<CurvePath> paths, CurveNodeInfo nodeInfo)
    {
        if (paths == null || nodeInfo == null) return false;
        if (nodeInfo.PathIndex < 0 || nodeInfo.PathIndex >= paths.Count) return false;

        var path = paths[nodeInfo.PathIndex];
        if (nodeInfo.SegmentIndex < 0 || nodeInfo.SegmentIndex >= path.Segments.Count) return false;

        var seg = path.Segments[nodeInfo.SegmentIndex];
        if (seg is Bezier3Segment) return false;

        Bezier3Segment newBz3 = null;
        if (seg is LineSegment l)
        {
            var p1 = l.StartPoint;
            var p4 = l.EndPoint;
            // Handles at one and two thirds of the chord give a cubic that is still the same
            // straight line. Example: (0,0)-(3,0) gives handles (1,0) and (2,0).
            var cp1 = new Pnt2d(p1.X + (p4.X - p1.X) / 3.0, p1.Y + (p4.Y - p1.Y) / 3.0);
            var cp2 = new Pnt2d(p1.X + (p4.X - p1.X) * 2.0 / 3.0, p1.Y + (p4.Y - p1.Y) * 2.0 / 3.0);
            newBz3 = new Bezier3Segment(p1, cp1, cp2, p4);
        }
        else if (seg is Bezier2Segment b2)
        {
            var p1 = b2.StartPoint;
            var cp0 = b2.ControlPoint;
            var p2 = b2.EndPoint;
            // Exact degree elevation: each cubic handle lies two thirds of the way from an end
            // point toward the quadratic handle. Example: start (0,0), handle (3,3), end (6,0)
            // give handles (2,2) and (4,2).
            var cp1 = new Pnt2d(p1.X + (cp0.X - p1.X) * 2.0 / 3.0, p1.Y + (cp0.Y - p1.Y) * 2.0 / 3.0);
            var cp2 = new Pnt2d(p2.X + (cp0.X - p2.X) * 2.0 / 3.0, p2.Y + (cp0.Y - p2.Y) * 2.0 / 3.0);
            newBz3 = new Bezier3Segment(p1, cp1, cp2, p2);
        }
        else if (seg is ArcSegment a)
        {
            // An arc with non-finite angles or a near-zero radius cannot be subdivided, so the
            // segment is left unchanged.
            if (!double.IsFinite(a.Radius) || a.Radius <= 1e-12 ||
                !double.IsFinite(a.StartAngle) || !double.IsFinite(a.EndAngle))
                return false;

            // The sweep is normalised to (0, 2π] for counter-clockwise arcs and to [-2π, 0) for
            // clockwise ones, so a zero difference becomes a full turn. Example: counter-clockwise
            // from 3π/2 to 0 gives -3π/2, then π/2 after one 2π is added.
            var sweep = a.EndAngle - a.StartAngle;
            if (a.IsCounterClockwise)
            {
                while (sweep <= 1e-12) sweep += 2.0 * Math.PI;
                while (sweep > 2.0 * Math.PI + 1e-12) sweep -= 2.0 * Math.PI;
            }
            else
            {
                while (sweep >= -1e-12) sweep -= 2.0 * Math.PI;
                while (sweep < -2.0 * Math.PI - 1e-12) sweep += 2.0 * Math.PI;
            }

            // One cubic per started quarter turn. Example: a sweep of 3π/2 gives three pieces of
            // π/2 each, and a sweep of 0.3 gives one piece.
            var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2)));
            var step = sweep / segments;
            var replacements = new List<CurveSegment>(segments);

            for (int i = 0; i < segments; i++)
            {
                var startRad = a.StartAngle + step * i;
                var endRad = startRad + step;
                // Standard cubic approximation of a circular arc: each handle has length
                // (4/3)·tan(step/4)·r along the tangent, which is about 0.5523·r for a quarter
                // turn. A clockwise (negative) step makes k negative, which turns the handles to
                // the opposite tangent direction.
                var k = 4.0 / 3.0 * Math.Tan(step / 4.0) * a.Radius;

                // The first and last pieces reuse the arc's stored end points, so they meet the
                // neighbouring segments exactly. Joints inside the arc are computed on the circle.
                var segStart = i == 0 ? a.StartPoint : new Pnt2d(
                    a.Center.X + a.Radius * Math.Cos(startRad),
                    a.Center.Y + a.Radius * Math.Sin(startRad));
                var segEnd = i == segments - 1 ? a.EndPoint : new Pnt2d(
                    a.Center.X + a.Radius * Math.Cos(endRad),
                    a.Center.Y + a.Radius * Math.Sin(endRad));

                // (-sin, cos) is the counter-clockwise tangent at an angle. The first handle
                // leaves segStart along it, and the second handle arrives at segEnd against it.
                var cp1 = new Pnt2d(segStart.X - Math.Sin(startRad) * k, segStart.Y + Math.Cos(startRad) * k);
                var cp2 = new Pnt2d(segEnd.X + Math.Sin(endRad) * k, segEnd.Y - Math.Cos(endRad) * k);

                // Only the first piece inherits the original start-joint flags. Joints created
                // inside the arc are marked smooth and not symmetric.
                replacements.Add(new Bezier3Segment(segStart, cp1, cp2, segEnd)
                {
                    IsSmooth = i == 0 ? seg.IsSmooth : true,
                    IsSymmetric = i == 0 ? seg.IsSymmetric : false
                });
            }

            // One segment is replaced by several, so later segment indices grow by segments-1.
            path.Segments.RemoveAt(nodeInfo.SegmentIndex);
            path.Segments.InsertRange(nodeInfo.SegmentIndex, replacements);
            return true;
        }
        else return false;

        // The line and quadratic conversions keep the joint flags and replace the segment in the
        // same slot.
        newBz3.IsSmooth = seg.IsSmooth;
        newBz3.IsSymmetric = seg.IsSymmetric;

        path.Segments[nodeInfo.SegmentIndex] = newBz3;
        return true;
    }

    /// <summary>
    /// Moves one node and keeps its path consistent. A joint move updates both segments that share
    /// the joint, wrapping round on closed paths, carries adjacent handles along when the joint is
    /// smooth, and refits adjacent arcs. A handle move edits only its own segment. Returns false on
    /// invalid input or when a B-spline cannot be bent to the target; changes written before such a
    /// failure are kept. When nodesToUpdate is given, the affected handle, centre and B-spline
    /// nodes in it receive their new positions.
    /// </summary>
    public static bool UpdateNodePosition(List<CurvePath> paths, CurveNodeInfo nodeInfo, Pnt2d newPosition, List<CurveNodeInfo> nodesToUpdate = null)
    {
        if (paths == null || nodeInfo == null) return false;
        // NaN or infinite targets are rejected before any geometry is touched.
        if (!double.IsFinite(newPosition.X) || !double.IsFinite(newPosition.Y)) return false;
        if (nodeInfo.PathIndex < 0 || nodeInfo.PathIndex >= paths.Count) return false;

        var path = paths[nodeInfo.PathIndex];
        if (nodeInfo.SegmentIndex < 0 || nodeInfo.SegmentIndex >= path.Segments.Count) return false;

        var seg = path.Segments[nodeInfo.SegmentIndex];

        // 特殊处理由两段同心等半径圆弧组成的整圆
        if (path.IsClosed && path.Segments.Count == 2)
        {
            if (path.Segments[0] is ArcSegment arc0 && path.Segments[1] is ArcSegment arc1)
            {
                // Centres and radii must agree within 1e-5 for the two arcs to count as one
                // circle.
                if (arc0.Center.Distance(arc1.Center) < 1e-5 &&
                    Math.Abs(arc0.Radius - arc1.Radius) < 1e-5)
                {
                    // Handle drags fall through to the general code below. Only joint drags
                    // reshape the circle.
                    if (nodeInfo.NodeType == CurveNodeType.StartPoint || nodeInfo.NodeType == CurveNodeType.EndPoint)
                    {
                        // The start of segment 0 and the end of segment 1 are the same joint of
                        // the closed circle. Any other joint node is the opposite joint (end of
                        // segment 0, start of segment 1).
                        bool isStart = (nodeInfo.SegmentIndex == 0 && nodeInfo.NodeType == CurveNodeType.StartPoint) ||
                                       (nodeInfo.SegmentIndex == 1 && nodeInfo.NodeType == CurveNodeType.EndPoint);
                        // movingCorner holds the opposite joint, which stays in place; it and the
                        // dragged joint become the ends of a diameter. Example: fixed joint (0,0)
                        // and target (4,0) give centre (2,0) and radius 2.
                        var movingCorner = isStart ? arc0.EndPoint : arc0.StartPoint;

                        // 如果拉取的手柄与拐角过近（例如按下手柄后鼠标不动），产生微小偏移
                        // 防止产生 1e-16 的半径造成直径极小、Weld 失败或 FillPolyline 不闭合的问题。
                        if (movingCorner.Distance(newPosition) < 1e-3)
                        {
                            // Direction from the fixed joint to the target. A zero vector falls
                            // back to +X, so the 1e-3 nudge still has a direction.
                            var dir = new Vec2d(movingCorner, newPosition);
                            if (dir.SquareMagnitude() < 1e-12) dir = new Vec2d(1, 0);
                            newPosition = movingCorner.Translated(dir.Normalized().Multiplied(1e-3));
                        }

                        // 新的结算中心点：保持对角点不动，计算出新的中心
                        var newCenter = new Pnt2d((movingCorner.X + newPosition.X) / 2.0, (movingCorner.Y + newPosition.Y) / 2.0);

                        // 强制同步两个半径确保完美贴合（使用拉伸后的直径，而不是圆心到移动点的距离）
                        double newRadius = movingCorner.Distance(newPosition) / 2.0;

                        // 防止圆缩成一个点时半径为0
                        if (newRadius < 1e-5) newRadius = 1e-5;

                        // Both arcs get the same centre and radius, so together they stay one
                        // circle.
                        arc0.Center = newCenter;
                        arc1.Center = newCenter;
                        arc0.Radius = newRadius;
                        arc1.Radius = newRadius;

                        // The arcs are rebuilt so that arc0 runs between the dragged joint and the
                        // fixed one and arc1 closes the loop back. Each arc keeps its own
                        // IsCounterClockwise flag.
                        if (isStart)
                        {
                            arc0.StartPoint = newPosition;
                            arc0.EndPoint = movingCorner;
                            arc1.StartPoint = movingCorner;
                            arc1.EndPoint = newPosition;
                            // Angles are measured from the new centre, so both ends lie exactly on
                            // the new circle.
                            arc0.StartAngle = Math.Atan2(newPosition.Y - newCenter.Y, newPosition.X - newCenter.X);
                            arc0.EndAngle = Math.Atan2(movingCorner.Y - newCenter.Y, movingCorner.X - newCenter.X);
                        }
                        else
                        {
                            arc0.StartPoint = movingCorner;
                            arc0.EndPoint = newPosition;
                            arc1.StartPoint = newPosition;
                            arc1.EndPoint = movingCorner;
                            arc0.StartAngle = Math.Atan2(movingCorner.Y - newCenter.Y, movingCorner.X - newCenter.X);
                            arc0.EndAngle = Math.Atan2(newPosition.Y - newCenter.Y, newPosition.X - newCenter.X);
                        }

                        // 保持与 IsCounterClockwise 同向
                        if (arc0.IsCounterClockwise && arc0.EndAngle < arc0.StartAngle) arc0.EndAngle += 2 * Math.PI;
                        if (!arc0.IsCounterClockwise && arc0.EndAngle > arc0.StartAngle) arc0.EndAngle -= 2 * Math.PI;

                        // arc1 starts where arc0 ends. Its end angle is then taken from its own
                        // end point and wrapped the same way as arc0's.
                        arc1.StartAngle = arc0.EndAngle;
                        arc1.EndAngle = arc0.StartAngle + (arc0.IsCounterClockwise ? Math.PI : -Math.PI) * 2;
                        // 注意，系统原本计算闭合应用的方式不同，这里需要精确对齐
                        arc1.EndAngle = Math.Atan2(arc1.EndPoint.Y - newCenter.Y, arc1.EndPoint.X - newCenter.X);
                        // The same wrap as for arc0 keeps arc1's end angle on the side that its
                        // direction needs.
                        if (arc1.IsCounterClockwise && arc1.EndAngle < arc1.StartAngle) arc1.EndAngle += 2 * Math.PI;
                        if (!arc1.IsCounterClockwise && arc1.EndAngle > arc1.StartAngle) arc1.EndAngle -= 2 * Math.PI;

                        // Syncs the cached nodes. Arc centre nodes of this path get the new
                        // centre. When the dragged joint is the segment-0-start/segment-1-end
                        // joint, its twin node on the other segment is moved as well.
                        if (nodesToUpdate != null)
                        {
                            foreach (var n in nodesToUpdate)
                            {
                                if (n.PathIndex == nodeInfo.PathIndex && n.NodeType == CurveNodeType.ArcCenter)
                                {
                                    n.Position = newCenter;
                                }
                                if (isStart && n.PathIndex == nodeInfo.PathIndex && n != nodeInfo)
                                {
                                    if ((n.SegmentIndex == 0 && n.NodeType == CurveNodeType.StartPoint) ||
                                        (n.SegmentIndex == 1 && n.NodeType == CurveNodeType.EndPoint))
                                    {
                                        n.Position = newPosition;
                                    }
                                }
                            }
                        }

                        // Returning here skips the general handling below.
                        nodeInfo.Position = newPosition;
                        return true;
                    }
                }
            }
        }

        // The drag offset is measured from the node's cached position. Handles of a smooth joint
        // are shifted by exactly this amount.
        double deltaX = newPosition.X - nodeInfo.Position.X;
        double deltaY = newPosition.Y - nodeInfo.Position.Y;
        // A drag under 1e-9 on both axes does not move any handles.
        bool moved = Math.Abs(deltaX) > 1e-9 || Math.Abs(deltaY) > 1e-9;

        switch (nodeInfo.NodeType)
        {
            case CurveNodeType.StartPoint:
                // A B-spline's end point is not assigned directly. The curve is bent through its
                // poles instead.
                if (seg is BSplineSegment bsSelfStart)
                {
                    if (!TryMoveBSplineEndpoint(bsSelfStart, nodeInfo.SegmentIndex, moveStart: true, newPosition))
                        return false;

                    // BSpline 端点可能因为约束而投影到更近的位置，更新 newPosition
                    newPosition = bsSelfStart.StartPoint;
                }
                else
                {
                    // Other segment types store their end points directly. An arc's centre and
                    // angles are refitted later by UpdateArcSegmentRadiusAndAngles.
                    seg.StartPoint = newPosition;
                }

                // The previous segment ends at this joint and has to follow it to keep the path
                // connected.
                if (nodeInfo.SegmentIndex > 0)
                {
                    var prev = path.Segments[nodeInfo.SegmentIndex - 1];
                    if (prev is BSplineSegment bsPrev)
                    {
                        if (!TryMoveBSplineEndpoint(bsPrev, nodeInfo.SegmentIndex - 1, moveStart: false, newPosition))
                            return false;
                    }
                    else
                    {
                        prev.EndPoint = newPosition;
                    }
                }

                // On a closed path the start of segment 0 is also the end of the last segment.
                if (path.IsClosed && nodeInfo.SegmentIndex == 0 && path.Segments.Count > 0)
                {
                    int lastSegIdx = path.Segments.Count - 1;
                    var lastSeg = path.Segments[lastSegIdx];
                    if (lastSeg is BSplineSegment bsLast)
                    {
                        if (!TryMoveBSplineEndpoint(bsLast, lastSegIdx, moveStart: false, newPosition))
                            return false;
                    }
                    else
                    {
                        lastSeg.EndPoint = newPosition;
                    }
                }

                // Smooth propagation
                int prevSegIdx = -1;
                // The segment before the joint, wrapping to the last segment on a closed path. It
                // is -1 at the start of an open path.
                if (nodeInfo.SegmentIndex > 0) prevSegIdx = nodeInfo.SegmentIndex - 1;
                else if (path.IsClosed) prevSegIdx = path.Segments.Count - 1;

                // A smooth joint carries both adjacent handles along by the same offset, so their
                // direction and length relative to the joint stay the same. Example: a joint moved
                // by (2,1) takes a handle at (5,5) to (7,6).
                if (moved && nodeInfo.IsSmooth)
                {
                    if (seg is Bezier2Segment bz2self)
                    {
                        var newCp = new Pnt2d(bz2self.ControlPoint.X + deltaX, bz2self.ControlPoint.Y + deltaY);
                        bz2self.ControlPoint = newCp;
                        UpdateCpNodePosition(nodeInfo.SegmentIndex, 0, newCp);
                    }
                    else if (seg is Bezier3Segment bz3self)
                    {
                        // For a joint at a cubic's start, the nearby handle is ControlPoint1 (node
                        // index 0).
                        var newCp = new Pnt2d(bz3self.ControlPoint1.X + deltaX, bz3self.ControlPoint1.Y + deltaY);
                        bz3self.ControlPoint1 = newCp;
                        UpdateCpNodePosition(nodeInfo.SegmentIndex, 0, newCp);
                    }

                    if (prevSegIdx >= 0)
                    {
                        var prev = path.Segments[prevSegIdx];
                        if (prev is Bezier2Segment bz2prev)
                        {
                            var newCp = new Pnt2d(bz2prev.ControlPoint.X + deltaX, bz2prev.ControlPoint.Y + deltaY);
                            bz2prev.ControlPoint = newCp;
                            UpdateCpNodePosition(prevSegIdx, 0, newCp);
                        }
                        else if (prev is Bezier3Segment bz3prev)
                        {
                            // The previous cubic arrives at this joint through ControlPoint2 (node
                            // index 1).
                            var newCp = new Pnt2d(bz3prev.ControlPoint2.X + deltaX, bz3prev.ControlPoint2.Y + deltaY);
                            bz3prev.ControlPoint2 = newCp;
                            UpdateCpNodePosition(prevSegIdx, 1, newCp);
                        }
                    }
                }

                // Arcs touching the joint have only had an end point changed. Refitting recomputes
                // their centre, radius and angles, and any segment that is not an arc is ignored
                // there.
                UpdateArcSegmentRadiusAndAngles(nodeInfo.SegmentIndex);
                if (prevSegIdx >= 0) UpdateArcSegmentRadiusAndAngles(prevSegIdx);
                break;

            // The mirror of the StartPoint case: this segment's end, the next segment's start and,
            // on a closed path, the start of segment 0.
            case CurveNodeType.EndPoint:
                if (seg is BSplineSegment bsSelfEnd)
                {
                    if (!TryMoveBSplineEndpoint(bsSelfEnd, nodeInfo.SegmentIndex, moveStart: false, newPosition))
                        return false;

                    // BSpline 端点可能因为约束而投影到更近的位置，更新 newPosition
                    newPosition = bsSelfEnd.EndPoint;
                }
                else
                {
                    seg.EndPoint = newPosition;
                }

                if (nodeInfo.SegmentIndex < path.Segments.Count - 1)
                {
                    var next = path.Segments[nodeInfo.SegmentIndex + 1];
                    if (next is BSplineSegment bsNext)
                    {
                        if (!TryMoveBSplineEndpoint(bsNext, nodeInfo.SegmentIndex + 1, moveStart: true, newPosition))
                            return false;
                    }
                    else
                    {
                        next.StartPoint = newPosition;
                    }
                }

                // On a closed path the end of the last segment is also the start of segment 0.
                if (path.IsClosed && nodeInfo.SegmentIndex == path.Segments.Count - 1)
                {
                    var firstSeg = path.Segments[0];
                    if (firstSeg is BSplineSegment bsFirst)
                    {
                        if (!TryMoveBSplineEndpoint(bsFirst, 0, moveStart: true, newPosition))
                            return false;
                    }
                    else
                    {
                        firstSeg.StartPoint = newPosition;
                    }
                }

                // Smooth propagation
                int nextSegIdx = -1;
                // The segment after the joint, wrapping to segment 0 on a closed path. It is -1 at
                // the end of an open path.
                if (nodeInfo.SegmentIndex < path.Segments.Count - 1) nextSegIdx = nodeInfo.SegmentIndex + 1;
                else if (path.IsClosed) nextSegIdx = 0;

                if (moved && nodeInfo.IsSmooth)
                {
                    if (seg is Bezier2Segment bz2self)
                    {
                        var newCp = new Pnt2d(bz2self.ControlPoint.X + deltaX, bz2self.ControlPoint.Y + deltaY);
                        bz2self.ControlPoint = newCp;
                        UpdateCpNodePosition(nodeInfo.SegmentIndex, 0, newCp);
                    }
                    else if (seg is Bezier3Segment bz3self)
                    {
                        // A cubic's end-side handle is ControlPoint2 (node index 1).
                        var newCp = new Pnt2d(bz3self.ControlPoint2.X + deltaX, bz3self.ControlPoint2.Y + deltaY);
                        bz3self.ControlPoint2 = newCp;
                        UpdateCpNodePosition(nodeInfo.SegmentIndex, 1, newCp);
                    }

                    if (nextSegIdx >= 0)
                    {
                        var next = path.Segments[nextSegIdx];
                        if (next is Bezier2Segment bz2next)
                        {
                            var newCp = new Pnt2d(bz2next.ControlPoint.X + deltaX, bz2next.ControlPoint.Y + deltaY);
                            bz2next.ControlPoint = newCp;
                            UpdateCpNodePosition(nextSegIdx, 0, newCp);
                        }
                        else if (next is Bezier3Segment bz3next)
                        {
                            // The next cubic leaves the joint through ControlPoint1 (node index
                            // 0).
                            var newCp = new Pnt2d(bz3next.ControlPoint1.X + deltaX, bz3next.ControlPoint1.Y + deltaY);
                            bz3next.ControlPoint1 = newCp;
                            UpdateCpNodePosition(nextSegIdx, 0, newCp);
                        }
                    }
                }

                // Refits this segment and the following one, for whichever of them are arcs.
                UpdateArcSegmentRadiusAndAngles(nodeInfo.SegmentIndex);
                if (nextSegIdx >= 0) UpdateArcSegmentRadiusAndAngles(nextSegIdx);
                break;

            // A handle drag changes only its own segment. The partner handle of a smooth joint is
            // moved by ApplySmoothConstraint, which calls back into this method.
            case CurveNodeType.ControlPoint:
                switch (seg)
                {
                    case Bezier2Segment b2: b2.ControlPoint = newPosition; break;
                    case Bezier3Segment b3:
                        // Any other index leaves the cubic unchanged, but the cached node position
                        // is still updated at the end.
                        if (nodeInfo.ControlPointIndex == 0) b3.ControlPoint1 = newPosition;
                        else if (nodeInfo.ControlPointIndex == 1) b3.ControlPoint2 = newPosition;
                        break;
                    case BSplineSegment bs:
                        // A pole index out of range is ignored.
                        if (nodeInfo.ControlPointIndex >= 0 && nodeInfo.ControlPointIndex < bs.ControlPoints.Count)
                        {
                            bs.ControlPoints[nodeInfo.ControlPointIndex] = newPosition;
                            // After a pole moves, the start and end are read back from the rebuilt
                            // curve, and every cached node of this segment is refreshed from it.
                            // If the curve cannot be built, only the pole changes.
                            if (TryMakeCurve(bs) is Geom2d_BSplineCurve updatedCurve)
                            {
                                bs.StartPoint = updatedCurve.StartPoint();
                                bs.EndPoint = updatedCurve.EndPoint();
                                UpdateBSplinePoleNodes(nodeInfo.SegmentIndex, bs);
                            }
                        }
                        break;
                }
                break;

            // Dragging an arc centre: the radius becomes the distance to the start point, and both
            // angles are recomputed from the new centre. The start and end points stay where they
            // are.
            case CurveNodeType.ArcCenter:
                if (seg is ArcSegment arc)
                {
                    // User is dragging the center
                    double newRadius = newPosition.Distance(arc.StartPoint);

                    arc.Center = newPosition;
                    arc.Radius = newRadius;

                    // Recalculate angles based on the new center
                    var startVeb = arc.StartPoint;
                    var endVeb = arc.EndPoint;

                    double newStartAngle = Math.Atan2(startVeb.Y - newPosition.Y, startVeb.X - newPosition.X);
                    double newEndAngle = Math.Atan2(endVeb.Y - newPosition.Y, endVeb.X - newPosition.X);

                    // Atan2 gives angles in [-π, π], and they are stored without wrapping to the
                    // arc's direction.
                    arc.StartAngle = newStartAngle;
                    arc.EndAngle = newEndAngle;
                }
                break;
        }

        // For a B-spline end point, this is the position read back from the bent curve.
        nodeInfo.Position = newPosition;
        return true;

        // Finds the first cached handle node on the dragged node's path with this segment and
        // handle index, and moves it. Does nothing without a node list.
        void UpdateCpNodePosition(int segIdx, int cpIdx, Pnt2d pos)
        {
            if (nodesToUpdate == null) return;
            var nodeToUpdate = nodesToUpdate.FirstOrDefault(n => n.PathIndex == nodeInfo.PathIndex && n.SegmentIndex == segIdx && n.NodeType == CurveNodeType.ControlPoint && n.ControlPointIndex == cpIdx);
            if (nodeToUpdate != null) nodeToUpdate.Position = pos;
        }

        // The same lookup for the centre node of an arc segment.
        void UpdateArcCenterNodePosition(int segIdx, Pnt2d pos)
        {
            if (nodesToUpdate == null) return;
            var nodeToUpdate = nodesToUpdate.FirstOrDefault(n => n.PathIndex == nodeInfo.PathIndex && n.SegmentIndex == segIdx && n.NodeType == CurveNodeType.ArcCenter);
            if (nodeToUpdate != null) nodeToUpdate.Position = pos;
        }

        // Refreshes every cached node of one B-spline segment from the segment itself, because
        // moving one pole or end can shift the others.
        void UpdateBSplinePoleNodes(int segIdx, BSplineSegment bspline)
        {
            if (nodesToUpdate == null || bspline == null) return;
            foreach (var n in nodesToUpdate)
            {
                if (n.PathIndex == nodeInfo.PathIndex && n.SegmentIndex == segIdx)
                {
                    if (n.NodeType == CurveNodeType.StartPoint) n.Position = bspline.StartPoint;
                    else if (n.NodeType == CurveNodeType.EndPoint) n.Position = bspline.EndPoint;
                    else if (n.NodeType == CurveNodeType.ControlPoint && n.ControlPointIndex >= 0 && n.ControlPointIndex < bspline.ControlPoints.Count)
                    {
                        n.Position = bspline.ControlPoints[n.ControlPointIndex];
                    }
                }
            }
        }

        // Bends the B-spline so that its start or end lands on target, letting OCCT's MovePoint
        // change any pole from 1 to Count. The edit is accepted only if the curve then passes
        // within 1e-6 of target. In that case all poles, both end points and the cached nodes are
        // written back. A miss, a curve that cannot be built, fewer than two poles or an exception
        // return false.
        bool TryMoveBSplineEndpoint(BSplineSegment bspline, int segIdx, bool moveStart, Pnt2d target)
        {
            if (TryMakeCurve(bspline) is not Geom2d_BSplineCurve curve || bspline.ControlPoints.Count < 2)
                return false;

            try
            {
                // 在全部控制点范围内移动曲线端点
                int ier = 0;
                int nbk = 0;
                // The end is addressed by the curve's own first or last parameter, not by 0 or 1.
                double val = moveStart ? curve.FirstParameter() : curve.LastParameter();
                curve.MovePoint(val, target, 1, bspline.ControlPoints.Count, ref ier, ref nbk);

                // 确保移动成功并记录最终的投影后端点（应为 target）
                var actualEnd = curve.Value(val);
                if (actualEnd.Distance(target) > 1e-6)
                    return false;

                // 将移动后的控制点同步回到 BSplineSegment 中
                for (int i = 0; i < bspline.ControlPoints.Count; i++)
                {
                    // Pole(i+1) is used because OCCT numbers poles from 1.
                    bspline.ControlPoints[i] = curve.Pole(i + 1);
                }

                bspline.StartPoint = curve.StartPoint();
                bspline.EndPoint = curve.EndPoint();

                UpdateBSplinePoleNodes(segIdx, bspline);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Refits an arc whose start or end point has just been written. The arc's previous sweep,
        // taken as a positive angle in its own direction, is kept, and a new centre and radius are
        // derived from the chord. Segments that are not arcs, and invalid indices, are ignored.
        void UpdateArcSegmentRadiusAndAngles(int segIdx)
        {
            if (segIdx < 0 || segIdx >= path.Segments.Count) return;
            if (path.Segments[segIdx] is not ArcSegment arcSeg) return;

            // At this point the arc already holds its new end points, while nodeInfo.Position
            // still holds the dragged joint's old position. The branches below use that old
            // position for the old chord.
            Pnt2d arcStart = arcSeg.StartPoint;
            Pnt2d arcEnd = arcSeg.EndPoint;
            Pnt2d arcCenter = arcSeg.Center;
            double arcRadius = arcSeg.Radius;

            var chordDir = new Vec2d(arcStart, arcEnd);
            double chordLen = chordDir.Magnitude();

            // 保存原有的弧度大小，防止拖拽端点时发生弧度翻转
            double currentSweep = arcSeg.EndAngle - arcSeg.StartAngle;
            // A counter-clockwise arc's sweep is End-Start and a clockwise arc's is Start-End, and
            // both are wrapped into (-1e-9, 2π]. Example: clockwise from 0 to -π/2 gives π/2.
            if (arcSeg.IsCounterClockwise)
            {
                while (currentSweep <= -1e-9) currentSweep += 2 * Math.PI;
                while (currentSweep > 2 * Math.PI + 1e-9) currentSweep -= 2 * Math.PI;
            }
            else
            {
                currentSweep = arcSeg.StartAngle - arcSeg.EndAngle;
                while (currentSweep <= -1e-9) currentSweep += 2 * Math.PI;
                while (currentSweep > 2 * Math.PI + 1e-9) currentSweep -= 2 * Math.PI;
            }

            // 防止极小跨度导致投影或弧计算崩溃
            if (Math.Abs(currentSweep) < 1e-5) currentSweep = 1e-5;
            // A sweep of nearly a full turn is pulled back below 2π, so half of it stays short of
            // π and its sine stays away from zero.
            if (Math.Abs(currentSweep - 2.0 * Math.PI) < 1e-5) currentSweep = 2.0 * Math.PI - 1e-5;

            // currArcStart and currArcEnd start as the arc's stored points. They are replaced by
            // the dragged node's cached (old) position wherever that node is one of this arc's
            // ends.
            Pnt2d currArcStart = arcSeg.StartPoint;
            Pnt2d currArcEnd = arcSeg.EndPoint;

            if (nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == segIdx)
            {
                currArcStart = nodeInfo.Position;
            }
            else if (nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == segIdx)
            {
                currArcEnd = nodeInfo.Position;
            }

            // An end of the arc that already equals the target is the end that was just dragged.
            bool writeStart = arcStart.Distance(newPosition) < 1e-9;
            bool writeEnd = arcEnd.Distance(newPosition) < 1e-9;

            // A StartPoint node on the next segment is this arc's end joint, and an EndPoint node
            // on the previous segment is its start joint. On a closed path, the last EndPoint is
            // the start joint of segment 0, and segment 0's StartPoint is the end joint of the
            // last segment.
            if (nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == segIdx + 1)
            {
                currArcEnd = nodeInfo.Position;
                writeEnd = true;
            }
            if (path.IsClosed && nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == 0 && segIdx == path.Segments.Count - 1)
            {
                currArcEnd = nodeInfo.Position;
                writeEnd = true;
            }
            if (nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == segIdx - 1)
            {
                currArcStart = nodeInfo.Position;
                writeStart = true;
            }
            if (path.IsClosed && nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == path.Segments.Count - 1 && segIdx == 0)
            {
                currArcStart = nodeInfo.Position;
                writeStart = true;
            }

            // A chord under 1e-9 means the two ends coincide, so no centre can be derived from the
            // chord.
            bool isDegenerate = chordLen < 1e-9;

            // In the degenerate case, only a direct relation between the dragged node and this arc
            // sets a write flag, and the coincidence test above is discarded.
            if (isDegenerate)
            {
                writeStart = false; writeEnd = false;
                if (nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == segIdx)
                {
                    writeStart = true; currArcStart = nodeInfo.Position;
                }
                else if (nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == segIdx)
                {
                    writeEnd = true; currArcEnd = nodeInfo.Position;
                }
                else if (nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == segIdx + 1)
                {
                    writeEnd = true; currArcEnd = nodeInfo.Position;
                }
                else if (nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == segIdx - 1)
                {
                    writeStart = true; currArcStart = nodeInfo.Position;
                }
                else if (path.IsClosed && nodeInfo.NodeType == CurveNodeType.EndPoint && nodeInfo.SegmentIndex == path.Segments.Count - 1 && segIdx == 0)
                {
                    writeStart = true; currArcStart = nodeInfo.Position;
                }
                else if (path.IsClosed && nodeInfo.NodeType == CurveNodeType.StartPoint && nodeInfo.SegmentIndex == 0 && segIdx == path.Segments.Count - 1)
                {
                    writeEnd = true; currArcEnd = nodeInfo.Position;
                }
            }

            if (!isDegenerate && !writeStart && !writeEnd)
            {
                if (arcStart.Distance(newPosition) < 1e-9)
                {
                    currArcStart = nodeInfo.Position;
                    writeStart = true;
                }
                else if (arcEnd.Distance(newPosition) < 1e-9)
                {
                    currArcEnd = nodeInfo.Position;
                    writeEnd = true;
                }
            }

            // Degenerate chord: the centre moves by the same offset as the dragged end (new
            // position minus old), the radius is kept, and the end angle is the start angle plus
            // or minus the saved sweep. The arc is carried along without changing shape. Example:
            // an end dragged by (1,2) moves a centre at (5,5) to (6,7).
            if (isDegenerate)
            {
                Vec2d delta = new Vec2d(0, 0);
                bool hasDelta = false;
                if (writeStart)
                {
                    delta = new Vec2d(currArcStart, arcStart);
                    hasDelta = true;
                }
                else if (writeEnd)
                {
                    delta = new Vec2d(currArcEnd, arcEnd);
                    hasDelta = true;
                }

                if (hasDelta)
                {
                    arcCenter = arcCenter.Translated(delta);
                }

                arcSeg.Center = arcCenter;
                arcSeg.Radius = arcRadius;
                arcSeg.StartAngle = Math.Atan2(arcStart.Y - arcCenter.Y, arcStart.X - arcCenter.X);
                arcSeg.EndAngle = arcSeg.IsCounterClockwise ? (arcSeg.StartAngle + currentSweep) : (arcSeg.StartAngle - currentSweep);

                UpdateArcCenterNodePosition(segIdx, arcCenter);
                return;
            }

            // Dragged-end case: the centre keeps the same offset from the chord midpoint, measured
            // in chord lengths along the perpendicular. The arc is therefore scaled and rotated
            // with its sweep unchanged.
            if (writeStart || writeEnd)
            {
                // 沿原弦的垂直方向重新定位圆心
                var newChordDir = new Vec2d(currArcStart, currArcEnd);
                if (newChordDir.Magnitude() > 1e-9)
                {
                    Pnt2d chordMid = new Pnt2d((currArcStart.X + currArcEnd.X) / 2, (currArcStart.Y + currArcEnd.Y) / 2);
                    Vec2d toCenter = new Vec2d(chordMid, arcSeg.Center);
                    Vec2d perp = new Vec2d(-newChordDir.Y, newChordDir.X);

                    // t is the centre's signed offset from the old chord midpoint, in units of
                    // chord length. Example: old chord (0,0)-(2,0) with centre (1,-1) gives perp
                    // (0,2) and t = -0.5. A new chord (0,0)-(4,0) then gives centre (2,0) +
                    // (-0.5)·(0,4) = (2,-2) and a radius of about 2.83, still a quarter turn.
                    double t = toCenter.Dot(perp) / perp.SquareMagnitude();
                    Pnt2d origChordMid = new Pnt2d((arcStart.X + arcEnd.X) / 2, (arcStart.Y + arcEnd.Y) / 2);
                    Vec2d origPerp = new Vec2d(-chordDir.Y, chordDir.X);

                    arcCenter = origChordMid.Translated(origPerp.Multiplied(t));
                    // The radius is measured to the new start. The end lies at the same distance
                    // because the centre is on the chord's perpendicular bisector.
                    arcRadius = arcCenter.Distance(arcStart);

                    arcSeg.Center = arcCenter;
                    // A radius below 1e-5 is raised to 1e-5, and the end points are then
                    // recomputed from the centre, radius and angles.
                    if (arcRadius < 1e-5) arcRadius = 1e-5;
                    arcSeg.Radius = arcRadius;
                    arcSeg.StartAngle = Math.Atan2(arcStart.Y - arcCenter.Y, arcStart.X - arcCenter.X);
                    arcSeg.EndAngle = Math.Atan2(arcEnd.Y - arcCenter.Y, arcEnd.X - arcCenter.X);

                    arcSeg.StartPoint = new Pnt2d(arcCenter.X + arcRadius * Math.Cos(arcSeg.StartAngle), arcCenter.Y + arcRadius * Math.Sin(arcSeg.StartAngle));
                    arcSeg.EndPoint = new Pnt2d(arcCenter.X + arcRadius * Math.Cos(arcSeg.EndAngle), arcCenter.Y + arcRadius * Math.Sin(arcSeg.EndAngle));

                    UpdateArcCenterNodePosition(segIdx, arcCenter);
                    return;
                }
            }

            // Rotate to preserve angle subtended by chord
            double prevSigma = currentSweep;
            // Fallback: the centre is found from the chord and the sweep alone. In the isosceles
            // triangle start-centre-end, the base angle is (π-σ)/2 and each side is
            // |chord|/(2·sin(σ/2)). The chord vector is rotated by the base angle and scaled by
            // 0.5/sin(σ/2).
            double rotationAngle = (Math.PI - prevSigma) / 2.0;

            // 根据原弧的方向调整旋转角度
            if (!arcSeg.IsCounterClockwise)
            {
                // A clockwise arc has its centre on the other side of the chord.
                rotationAngle = -rotationAngle;
            }

            double sinHalfSigma = Math.Sin(prevSigma / 2.0);
            if (Math.Abs(sinHalfSigma) < 1e-9) sinHalfSigma = 1e-9;

            double dist = 0.5 / sinHalfSigma;

            double cosR = Math.Cos(rotationAngle);
            double sinR = Math.Sin(rotationAngle);

            double rx = chordDir.X * cosR - chordDir.Y * sinR;
            double ry = chordDir.X * sinR + chordDir.Y * cosR;

            // Example: σ = π/2, counter-clockwise, chord (0,0)-(2,0) give a rotation of π/4 and a
            // scale of about 0.707, so the centre is (1,1) and the radius √2. For σ = π the
            // rotation is 0 and the centre is the chord midpoint.
            arcCenter = new Pnt2d(arcStart.X + rx * dist, arcStart.Y + ry * dist);
            arcRadius = arcCenter.Distance(arcStart);

            arcSeg.Center = arcCenter;
            arcSeg.Radius = arcRadius;
            arcSeg.StartAngle = Math.Atan2(arcStart.Y - arcCenter.Y, arcStart.X - arcCenter.X);
            arcSeg.EndAngle = Math.Atan2(arcEnd.Y - arcCenter.Y, arcEnd.X - arcCenter.X);
            

            UpdateArcCenterNodePosition(segIdx, arcCenter);
        }
    }

    /// <summary>
    /// Returns the first node with this UniqueId, or null when none matches or the list is null.
    /// </summary>
    public static CurveNodeInfo FindNodeByUniqueId(List<CurveNodeInfo> nodes, int uniqueId)
    {
        return nodes?.Find(n => n.UniqueId == uniqueId);
    }

    /// <summary>
    /// Collects the handles that meet at a joint: the handle of the segment leaving it that lies
    /// nearest its start, and the handle of the segment arriving at it that lies nearest its end,
    /// wrapping round on closed paths. Cubics use index 0 on the leaving side and index 1 on the
    /// arriving side, quadratics their single handle, and B-splines poles 1 and Count-2. The result
    /// has two nodes only when both neighbours are curved and their handle nodes are in the list.
    /// Its order follows the node list.
    /// </summary>
    public static List<CurveNodeInfo> GetConnectedControlPoints(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo endPointNode)
    {
        var list = new List<CurveNodeInfo>();
        if (paths == null || nodes == null || endPointNode == null) return list;
        if (endPointNode.NodeType != CurveNodeType.StartPoint && endPointNode.NodeType != CurveNodeType.EndPoint)
            return list;
        if (endPointNode.PathIndex < 0 || endPointNode.PathIndex >= paths.Count) return list;

        var path = paths[endPointNode.PathIndex];
        if (path == null || path.Segments.Count == 0 || endPointNode.SegmentIndex < 0 || endPointNode.SegmentIndex >= path.Segments.Count)
            return list;

        // 1. 查找此端点对应的当前段的控制点
        foreach (var node in nodes)
        {
            if (node.PathIndex != endPointNode.PathIndex || node.NodeType != CurveNodeType.ControlPoint)
                continue;

            // Handles of the segment this node belongs to.
            if (node.SegmentIndex == endPointNode.SegmentIndex)
            {
                // A StartPoint node is the start of its own segment, so the leaving-side handle of
                // that segment is taken.
                if (endPointNode.NodeType == CurveNodeType.StartPoint)
                {
                    var seg = path.Segments[node.SegmentIndex];
                    if ((seg is Bezier2Segment && node.ControlPointIndex == 0) ||
                        (seg is Bezier3Segment && node.ControlPointIndex == 0) ||
                        (seg is BSplineSegment && node.ControlPointIndex == 1))
                    {
                        list.Add(node);
                    }
                }
                else if (endPointNode.NodeType == CurveNodeType.EndPoint)
                {
                    var seg = path.Segments[node.SegmentIndex];
                    if (node.NodeType == CurveNodeType.ControlPoint)
                    {
                        // 对 EndPoint 来说，控制点是最后一个段中真正位于终端侧的手柄
                        if (seg is Bezier3Segment && node.ControlPointIndex == 1)
                        {
                            list.Add(node);
                        }
                        else if (seg is Bezier2Segment && node.ControlPointIndex == 0)
                        {
                            list.Add(node);
                        }
                        else if (seg is BSplineSegment bsB && node.ControlPointIndex == bsB.ControlPoints.Count - 2)
                        {
                            list.Add(node);
                        }
                    }
                }
            }

            // 2. 查找前一个相邻段（或闭合处的最后一段）的控制点
            if (endPointNode.NodeType == CurveNodeType.StartPoint)
            {
                // Arriving side: the segment before the joint, or the last segment on a closed
                // path. At segment 0 of an open path the index is -1 and matches no node.
                int prevSegIdx = endPointNode.SegmentIndex - 1;
                if (prevSegIdx < 0 && path.IsClosed) prevSegIdx = path.Segments.Count - 1;

                if (node.SegmentIndex == prevSegIdx)
                {
                    var seg = path.Segments[prevSegIdx];
                    if (node.NodeType == CurveNodeType.ControlPoint)
                    {
                        if (seg is Bezier3Segment && node.ControlPointIndex == 1)
                        {
                            list.Add(node);
                        }
                        else if (seg is Bezier2Segment && node.ControlPointIndex == 0)
                        {
                            list.Add(node);
                        }
                        else if (seg is BSplineSegment bsP && node.ControlPointIndex == bsP.ControlPoints.Count - 2)
                        {
                            list.Add(node);
                        }
                    }
                }
            }
            else if (endPointNode.NodeType == CurveNodeType.EndPoint)
            {
                // Leaving side: the next segment, or segment 0 after the last segment on a closed
                // path. On an open path the index runs past the end and matches nothing.
                int nextSegIdx = endPointNode.SegmentIndex + 1;
                if (nextSegIdx >= path.Segments.Count && path.IsClosed) nextSegIdx = 0;

                if (node.SegmentIndex == nextSegIdx)
                {
                    var seg = path.Segments[nextSegIdx];
                    // 下一个段的控制点都必须位于起始侧
                    if ((seg is Bezier2Segment && node.ControlPointIndex == 0) ||
                        (seg is Bezier3Segment && node.ControlPointIndex == 0) ||
                        (seg is BSplineSegment && node.ControlPointIndex == 1))
                    {
                        list.Add(node);
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Projects the point onto each segment's OCCT curve and keeps the nearest foot. The outputs
    /// describe that nearest hit even when it is farther than tolerance, and the return value tells
    /// whether it lies within tolerance. With no usable segment, the indices stay -1 and distance
    /// stays double.MaxValue.
    /// </summary>
    public static bool FindClosestPointOnPath(List<CurvePath> paths, Pnt2d point, double tolerance,
        out int pathIndex, out int segmentIndex, out double parameter, out double distance)
    {
        pathIndex = -1;
        segmentIndex = -1;
        parameter = 0.0;
        distance = double.MaxValue;

        if (paths == null || !double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
            !double.IsFinite(tolerance) || tolerance < 0.0)
            return false;

        for (int p = 0; p < paths.Count; p++)
        {
            var path = paths[p];
            for (int s = 0; s < path.Segments.Count; s++)
            {
                // A segment whose curve cannot be built, or whose projection throws, is skipped.
                var curve = TryMakeCurve(path.Segments[s]);
                if (curve == null) continue;

                try
                {
                    // Use OCCT projection instead of manual sampling
                    var proj = new Geom2dAPI_ProjectPointOnCurve(point, curve);
                    if (proj.NbPoints() > 0)
                    {
                        double d = proj.LowerDistance();
                        if (d < distance)
                        {
                            distance = d;
                            pathIndex = p;
                            segmentIndex = s;
                            // parameter is in the curve's own parameter range, which is what
                            // AddNode expects.
                            parameter = proj.LowerDistanceParameter();
                        }
                    }
                }
                catch { }
            }
        }

        // A distance exactly equal to tolerance still counts as a hit.
        return distance <= tolerance;
    }

    /// <summary>
    /// Adds a joint by splitting one segment at a curve parameter, such as one found by
    /// FindClosestPointOnPath. The indices of later segments shift up by one.
    /// </summary>
    public static bool AddNode(List<CurvePath> paths, int pathIndex, int segmentIndex, double parameter)
    {
        if (paths == null || pathIndex < 0 || pathIndex >= paths.Count) return false;
        var path = paths[pathIndex];
        if (segmentIndex < 0 || segmentIndex >= path.Segments.Count) return false;

        var originalSeg = path.Segments[segmentIndex];
        var curve = TryMakeCurve(originalSeg);
        if (curve == null || double.IsNaN(parameter) || double.IsInfinity(parameter)) return false;

        double first = curve.FirstParameter();
        double last = curve.LastParameter();
        // A parameter within 1e-5 of either end would give a zero-length piece, so it is rejected,
        // as is any parameter outside the range.
        if (Math.Abs(parameter - first) < 1e-5 || Math.Abs(parameter - last) < 1e-5) return false;

        if (parameter < Math.Min(first, last) || parameter > Math.Max(first, last)) return false;

        var (seg1, seg2) = SubdivideSegment(originalSeg, parameter);
        // SubdivideSegment returns the original segment, or a null half, when it cannot split.
        // Both cases count as failure, and the path is left unchanged.
        if (seg1 == null || seg2 == null || ReferenceEquals(seg1, originalSeg) || ReferenceEquals(seg2, originalSeg)) return false;

        // The first half keeps the original start-joint flags. The new joint between the halves
        // starts out smooth and not symmetric.
        seg1.IsSmooth = originalSeg.IsSmooth;
        seg1.IsSymmetric = originalSeg.IsSymmetric;
        seg2.IsSmooth = true;
        seg2.IsSymmetric = false;

        // seg2 is inserted first, so inserting seg1 at the same index pushes seg2 after it.
        path.Segments.RemoveAt(segmentIndex);
        path.Segments.Insert(segmentIndex, seg2);
        path.Segments.Insert(segmentIndex, seg1);

        return true;
    }

    /// <summary>
    /// Removes a joint node. At the end of an open path, the segment touching the node is dropped.
    /// Inside a path, the two segments meeting there are merged into one. Returns false for
    /// handles, bad indices, or when no merged curve can be built.
    /// </summary>
    public static bool DeleteNode(List<CurvePath> paths, CurveNodeInfo node, bool polylineOnly = false)
    {
        if (paths == null || node == null || node.PathIndex < 0 || node.PathIndex >= paths.Count) return false;
        if (node.NodeType != CurveNodeType.StartPoint && node.NodeType != CurveNodeType.EndPoint) return false;
        var path = paths[node.PathIndex];
        if (path == null || path.Segments.Count == 0 || node.SegmentIndex < 0 || node.SegmentIndex >= path.Segments.Count) return false;

        // A closed path with one segment has no other joint to merge with, so all its segments are
        // removed and the path is left empty.
        if (path.IsClosed && path.Segments.Count == 1)
        {
            path.Segments.Clear();
            return true;
        }

        int targetSegIdx = -1;
        int nextSegIdx = -1;

        // targetSegIdx is the segment arriving at the joint and nextSegIdx the one leaving it,
        // wrapping round on closed paths. -1 marks a missing side at the end of an open path.
        if (node.NodeType == CurveNodeType.StartPoint)
        {
            nextSegIdx = node.SegmentIndex;
            if (node.SegmentIndex > 0) targetSegIdx = node.SegmentIndex - 1;
            else if (path.IsClosed) targetSegIdx = path.Segments.Count - 1;
        }
        else // EndPoint
        {
            targetSegIdx = node.SegmentIndex;
            if (node.SegmentIndex < path.Segments.Count - 1) nextSegIdx = node.SegmentIndex + 1;
            else if (path.IsClosed) nextSegIdx = 0;
        }

        // Start of an open path: only a leaving segment exists. It is removed, and the path now
        // begins at that segment's end point.
        if (targetSegIdx == -1)
        {
            path.Segments.RemoveAt(nextSegIdx);
            return true;
        }
        // End of an open path: the arriving segment is removed.
        if (nextSegIdx == -1)
        {
            path.Segments.RemoveAt(targetSegIdx);
            return true;
        }

        var seg1 = path.Segments[targetSegIdx];
        var seg2 = path.Segments[nextSegIdx];
        CurveSegment newSegment = null;

        if (seg1 is LineSegment && seg2 is LineSegment)
        {
            var v1 = new Vec2d(seg1.StartPoint, seg1.EndPoint);
            var v2 = new Vec2d(seg2.StartPoint, seg2.EndPoint);
            // The 2D cross product is zero when the two lines are parallel. The tolerance scales
            // with the product of their lengths, and never drops below 1e-9. Example: (0,0)-(1,0)
            // and (1,0)-(3,0) give a cross product of 0 and merge into (0,0)-(3,0).
            double cross = v1.X * v2.Y - v1.Y * v2.X;
            double scale = Math.Max(1.0, v1.Magnitude() * v2.Magnitude());

            // With polylineOnly, any two lines merge into one straight line whatever the angle
            // between them.
            if (polylineOnly || Math.Abs(cross) <= 1e-9 * scale)
            {
                newSegment = new LineSegment(seg1.StartPoint, seg2.EndPoint);
            }
        }
        else if (seg1 is ArcSegment arc1 && seg2 is ArcSegment arc2)
        {
            // Two arcs on the same circle (within 1e-7) with the same direction merge into one arc
            // from the first start angle to the second end angle, keeping the exact end points.
            if (arc1.Center.Distance(arc2.Center) <= 1e-7 &&
                Math.Abs(arc1.Radius - arc2.Radius) <= 1e-7 &&
                arc1.IsCounterClockwise == arc2.IsCounterClockwise)
            {
                newSegment = new ArcSegment(arc1.Center, arc1.Radius, arc1.StartAngle, arc2.EndAngle, arc1.IsCounterClockwise)
                {
                    StartPoint = seg1.StartPoint,
                    EndPoint = seg2.EndPoint
                };
            }
        }

        if (newSegment == null)
        {
            // Fallback to NURBS Weld for general curves (Bezier, BSpline, or non-collinear Lines)
            try
            {
                var c1 = TryMakeCurve(seg1) as Geom2d_BoundedCurve;
                var c2 = TryMakeCurve(seg2) as Geom2d_BoundedCurve;
                if (c1 == null || c2 == null) return false;
                // OCCT joins the two bounded curves into one B-spline. Add is called with a 1e-7
                // tolerance and with 'after' set, so c2 is appended to the end of c1, and a false
                // result ends the call.
                var weld = new Geom2dConvert_CompCurveToBSplineCurve(c1);
                if (!weld.Add(c2, 1e-7, true)) return false;
                var compositeCurve = weld.BSplineCurve();
                if (compositeCurve == null) return false;
                newSegment = new BSplineSegment(compositeCurve);
            }
            catch
            {
                return false;
            }
        }

        // The merged segment inherits the flags of the joint where it starts.
        newSegment.IsSmooth = seg1.IsSmooth;
        newSegment.IsSymmetric = seg1.IsSymmetric;

        // Removing the higher index first keeps the lower one valid. When the joint is the wrap
        // point of a closed path (last segment into segment 0), both segments are removed and the
        // merged one is appended, so the path now begins where old segment 1 began.
        if (targetSegIdx < nextSegIdx)
        {
            path.Segments.RemoveAt(nextSegIdx);
            path.Segments.RemoveAt(targetSegIdx);
            path.Segments.Insert(targetSegIdx, newSegment);
        }
        else
        {
            path.Segments.RemoveAt(targetSegIdx);
            path.Segments.RemoveAt(nextSegIdx);
            path.Segments.Add(newSegment);
        }

        return true;
    }

    /// <summary>
    /// A joint can be broken unless it is the first or last point of an open path. Every joint of a
    /// closed path qualifies.
    /// </summary>
    public static bool CanBreakNode(List<CurvePath> paths, CurveNodeInfo node)
    {
        if (paths == null || node == null || node.PathIndex < 0 || node.PathIndex >= paths.Count) return false;
        if (node.NodeType != CurveNodeType.StartPoint && node.NodeType != CurveNodeType.EndPoint) return false;
        var path = paths[node.PathIndex];
        if (path == null || path.Segments.Count == 0 || node.SegmentIndex < 0 || node.SegmentIndex >= path.Segments.Count) return false;

        if (!path.IsClosed)
        {
            if (node.NodeType == CurveNodeType.StartPoint && node.SegmentIndex == 0) return false;
            if (node.NodeType == CurveNodeType.EndPoint && node.SegmentIndex == path.Segments.Count - 1) return false;
        }

        return true;
    }

    /// <summary>
    /// Cuts the path at a joint. A closed path is rotated so that the joint becomes both its start
    /// and its end, and then opened. An open path keeps the segments before the joint, and the rest
    /// move to a new path appended to the list. Node indices are out of date afterwards.
    /// </summary>
    public static bool BreakNode(List<CurvePath> paths, CurveNodeInfo node)
    {
        if (!CanBreakNode(paths, node)) return false;
        var path = paths[node.PathIndex];
        int segIdx = node.SegmentIndex;

        if (path.IsClosed)
        {
            // breakIdx is the segment that starts at the joint, wrapping to 0 after the last
            // segment.
            int breakIdx = -1;
            if (node.NodeType == CurveNodeType.StartPoint)
                breakIdx = segIdx;
            else // EndPoint
                breakIdx = segIdx < path.Segments.Count - 1 ? segIdx + 1 : 0;

            // The joint is already the path's start, so opening the path is enough.
            if (breakIdx == 0)
            {
                path.IsClosed = false;
                return true;
            }

            // Example: four segments broken at the start of segment 2 end up in the order 2, 3, 0,
            // 1.
            var newSegs = new List<CurveSegment>();
            newSegs.AddRange(path.Segments.GetRange(breakIdx, path.Segments.Count - breakIdx));
            newSegs.AddRange(path.Segments.GetRange(0, breakIdx));

            path.Segments = newSegs;
            path.IsClosed = false;
        }
        else
        {
            // Example: with five segments, the EndPoint of segment 1 gives breakIdx 2. The path
            // keeps segments 0 and 1, and a new path receives 2, 3 and 4.
            int breakIdx = -1;
            if (node.NodeType == CurveNodeType.StartPoint)
                breakIdx = segIdx;
            else // EndPoint
                breakIdx = segIdx + 1;

            var newPath = new CurvePath();
            newPath.IsClosed = false;
            // The new path keeps the OperandIndex of the path it came from.
            newPath.OperandIndex = path.OperandIndex;
            newPath.Segments.AddRange(path.Segments.GetRange(breakIdx, path.Segments.Count - breakIdx));

            path.Segments.RemoveRange(breakIdx, path.Segments.Count - breakIdx);

            // The new path is appended at the end, so existing path indices stay valid. SplitNode
            // relies on finding it there.
            paths.Add(newPath);
        }
        return true;
    }


    /// <summary>
    /// True when the node is the arriving-side handle of the segment: a quadratic's only handle, a
    /// cubic's second handle, or a B-spline's second-to-last pole.
    /// </summary>
    private static bool IsInboundHandle(CurveSegment segment, CurveNodeInfo node)
    {
        if (segment == null || node == null || node.NodeType != CurveNodeType.ControlPoint)
            return false;

        return segment switch
        {
            Bezier2Segment => node.ControlPointIndex == 0,
            Bezier3Segment => node.ControlPointIndex == 1,
            BSplineSegment bs => node.ControlPointIndex == bs.ControlPoints.Count - 2,
            _ => false
        };
    }

    /// <summary>
    /// Picks, from a joint's handles, the one belonging to the segment that ends at the joint: the
    /// previous segment (wrapping on closed paths) for a StartPoint node, and the node's own
    /// segment for an EndPoint node. Returns null when there is no such segment or handle.
    /// </summary>
    private static CurveNodeInfo FindInboundHandle(List<CurvePath> paths, List<CurveNodeInfo> connectedHandles, CurveNodeInfo anchor)
    {
        if (paths == null || connectedHandles == null || anchor == null ||
            anchor.PathIndex < 0 || anchor.PathIndex >= paths.Count)
            return null;

        var path = paths[anchor.PathIndex];
        int inboundSegmentIndex;
        if (anchor.NodeType == CurveNodeType.StartPoint)
        {
            inboundSegmentIndex = anchor.SegmentIndex - 1;
            if (inboundSegmentIndex < 0 && path.IsClosed)
                inboundSegmentIndex = path.Segments.Count - 1;
        }
        else
        {
            inboundSegmentIndex = anchor.SegmentIndex;
        }

        if (inboundSegmentIndex < 0 || inboundSegmentIndex >= path.Segments.Count)
            return null;

        var inboundSegment = path.Segments[inboundSegmentIndex];
        return connectedHandles.FirstOrDefault(handle =>
            handle.SegmentIndex == inboundSegmentIndex && IsInboundHandle(inboundSegment, handle));
    }

    /// <summary>
    /// Keeps a smooth joint's two handles on one straight line through the joint after one of them
    /// has been dragged. The anchor defaults to movedNode when that node is a joint. Nothing
    /// happens unless the anchor is smooth and has exactly two handles. The handle that was not
    /// dragged is moved through UpdateNodePosition, so both the geometry and the cached nodes
    /// change.
    /// </summary>
    public static void ApplySmoothConstraint(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo movedNode, CurveNodeInfo anchorNode = null)
    {
        if (paths == null || nodes == null || movedNode == null) return;

        var anchor = anchorNode;
        if (anchor == null)
        {
            if (movedNode.NodeType == CurveNodeType.StartPoint || movedNode.NodeType == CurveNodeType.EndPoint)
                anchor = movedNode;
            else
                return;
        }

        if (!anchor.IsSmooth) return;
        if (anchor.PathIndex < 0 || anchor.PathIndex >= paths.Count) return;

        var allConnected = GetConnectedControlPoints(paths, nodes, anchor);
        // A joint with fewer than two curved neighbours has nothing to align.
        if (allConnected.Count != 2) return;

        var inboundHandle = FindInboundHandle(paths, allConnected, anchor);
        var outboundHandle = allConnected.FirstOrDefault(h => !ReferenceEquals(h, inboundHandle));
        if (inboundHandle == null || outboundHandle == null) return;

        if (movedNode.NodeType == CurveNodeType.StartPoint || movedNode.NodeType == CurveNodeType.EndPoint)
        {
            // If an endpoint moved, do not derive the handle position from the anchor.
            // That creates a cycle (anchor -> handle -> anchor) and lets rounding error drift the nodes.
            return;
        }

        // If a control point was moved, enforce the other one and the anchor based on which one is fixed
        CurveNodeInfo fixedHandle = null;
        CurveNodeInfo coupledHandle = null;

        if (movedNode.NodeType == CurveNodeType.ControlPoint)
        {
            fixedHandle = movedNode;
            // UniqueId tells which side was dragged, and the other handle is the one to move.
            coupledHandle = (fixedHandle.UniqueId == inboundHandle.UniqueId) ? outboundHandle : inboundHandle;
        }
        else
        {
            return;
        }

        Pnt2d pAnchor = anchor.Position;
        Pnt2d pFixed = fixedHandle.Position;

        double dx = pFixed.X - pAnchor.X;
        double dy = pFixed.Y - pAnchor.Y;
        double distF = Math.Sqrt(dx * dx + dy * dy);
        if (distF < 1e-9) return; // Degenerate

        Pnt2d pCoupled = coupledHandle.Position;
        double dxC = pCoupled.X - pAnchor.X;
        double dyC = pCoupled.Y - pAnchor.Y;
        double distC = Math.Sqrt(dxC * dxC + dyC * dyC);

        // At a symmetric joint the coupled handle takes the same length as the dragged one.
        // Otherwise it keeps its own length and only turns.
        if (anchor.IsSymmetric)
        {
            distC = distF;
        }

        // The coupled handle goes on the opposite ray from the anchor. Example: anchor (0,0),
        // dragged handle (3,4) and coupled handle (-1,0) give direction (0.6,0.8) and length 1, so
        // the new position is (-0.6,-0.8); with symmetry it is (-3,-4).
        double newXC = pAnchor.X - (dx / distF) * distC;
        double newYC = pAnchor.Y - (dy / distF) * distC;

        var newPosC = new Pnt2d(newXC, newYC);
        UpdateNodePosition(paths, coupledHandle, newPosC, nodes);
    }

    private static Pnt2d? GetActualControlPointPosition(List<CurvePath> paths, CurveNodeInfo nodeInfo)
    {
        if (nodeInfo == null || paths == null) return null;
        if (nodeInfo.PathIndex < 0 || nodeInfo.PathIndex >= paths.Count) return null;
        var path = paths[nodeInfo.PathIndex];
        if (nodeInfo.SegmentIndex < 0 || nodeInfo.SegmentIndex >= path.Segments.Count) return null;

        var seg = path.Segments[nodeInfo.SegmentIndex];
        if (nodeInfo.NodeType == CurveNodeType.ControlPoint)
        {
            switch (seg)
            {
                case Bezier2Segment b2:
                    if (nodeInfo.ControlPointIndex == 0) return b2.ControlPoint;
                    break;
                case Bezier3Segment b3:
                    if (nodeInfo.ControlPointIndex == 0) return b3.ControlPoint1;
                    if (nodeInfo.ControlPointIndex == 1) return b3.ControlPoint2;
                    break;
                case BSplineSegment bs:
                    if (nodeInfo.ControlPointIndex >= 0 && nodeInfo.ControlPointIndex < bs.ControlPoints.Count)
                        return bs.ControlPoints[nodeInfo.ControlPointIndex];
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// Flips a joint's smooth flag and stores it on the segment that owns the joint's flags, the
    /// same segment ExtractEditableNodes reads them from. Switching smooth on realigns the outgoing
    /// handle, and switching it off also clears symmetric.
    /// </summary>
    public static void ToggleSmoothConstraint(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo anchorNode)
    {
        if (nodes == null || anchorNode == null || paths == null) return;
        if (anchorNode.NodeType != CurveNodeType.StartPoint && anchorNode.NodeType != CurveNodeType.EndPoint) return;

        if (anchorNode.PathIndex < 0 || anchorNode.PathIndex >= paths.Count ||
            paths[anchorNode.PathIndex] == null ||
            anchorNode.SegmentIndex < 0 || anchorNode.SegmentIndex >= paths[anchorNode.PathIndex].Segments.Count)
            return;

        anchorNode.IsSmooth = !anchorNode.IsSmooth;

        if (anchorNode.PathIndex >= 0 && anchorNode.PathIndex < paths.Count)
        {
            var path = paths[anchorNode.PathIndex];
            CurveSegment seg = null;
            if (anchorNode.NodeType == CurveNodeType.StartPoint)
            {
                // A StartPoint node is produced only for segment 0. For any other segment index,
                // seg stays null and only the node changes.
                if (anchorNode.SegmentIndex == 0 && path.Segments.Count > 0)
                    seg = path.Segments[0];
            }
            else // EndPoint
            {
                // An EndPoint's flags live on the next segment, or on segment 0 for the last end
                // of a closed path. The last end of an open path has no such segment.
                int nextSegIdx = anchorNode.SegmentIndex + 1;
                if (nextSegIdx < path.Segments.Count)
                    seg = path.Segments[nextSegIdx];
                else if (path.IsClosed && path.Segments.Count > 0)
                    seg = path.Segments[0];
            }
            if (seg != null)
            {
                seg.IsSmooth = anchorNode.IsSmooth;
                if (!anchorNode.IsSmooth)
                {
                    anchorNode.IsSymmetric = false;
                    seg.IsSymmetric = false;
                }
            }
        }

        if (anchorNode.IsSmooth)
        {
            // The flag affects geometry only from here on. A joint that is switched off keeps its
            // handles where they are.
            EnforceSmoothConstraint(paths, nodes, anchorNode);
        }
    }

    /// <summary>
    /// Turns the outbound handle to point directly away from the inbound one while keeping the
    /// outbound length. Example: anchor (0,0), inbound (2,0) and outbound (0,3) move the outbound
    /// handle to (-3,0).
    /// </summary>
    private static void EnforceSmoothConstraint(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo anchor)
    {
        if (!anchor.IsSmooth) return;

        var allConnected = GetConnectedControlPoints(paths, nodes, anchor);
        if (allConnected.Count != 2) return;

        var inboundHandle = FindInboundHandle(paths, allConnected, anchor);
        var outboundHandle = allConnected.FirstOrDefault(h => !ReferenceEquals(h, inboundHandle));
        if (inboundHandle == null || outboundHandle == null) return;

        var posAnchor = anchor.Position;
        var inbound = inboundHandle.Position;
        var outbound = outboundHandle.Position;

        double dx = inbound.X - posAnchor.X;
        double dy = inbound.Y - posAnchor.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // An inbound handle lying on the anchor gives no direction.
        if (len < 1e-9) return;

        double outLen = outbound.Distance(posAnchor);
        double newOX = posAnchor.X - (dx / len) * outLen;
        double newOY = posAnchor.Y - (dy / len) * outLen;

        UpdateNodePosition(paths, outboundHandle, new Pnt2d(newOX, newOY), nodes);
    }

    /// <summary>
    /// Flips a joint's symmetric flag and stores it on the same segment as ToggleSmoothConstraint
    /// does. Turning symmetry on also turns smooth on, and turning it off leaves smooth as it was.
    /// While symmetry is on, the outbound handle is mirrored.
    /// </summary>
    public static void ToggleSymmetricConstraint(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo anchorNode)
    {
        if (nodes == null || anchorNode == null || paths == null) return;
        if (anchorNode.NodeType != CurveNodeType.StartPoint && anchorNode.NodeType != CurveNodeType.EndPoint) return;

        if (anchorNode.PathIndex < 0 || anchorNode.PathIndex >= paths.Count ||
            paths[anchorNode.PathIndex] == null ||
            anchorNode.SegmentIndex < 0 || anchorNode.SegmentIndex >= paths[anchorNode.PathIndex].Segments.Count)
            return;

        anchorNode.IsSymmetric = !anchorNode.IsSymmetric;
        if (anchorNode.IsSymmetric)
        {
            anchorNode.IsSmooth = true;
        }

        if (anchorNode.PathIndex >= 0 && anchorNode.PathIndex < paths.Count)
        {
            var path = paths[anchorNode.PathIndex];
            CurveSegment seg = null;
            if (anchorNode.NodeType == CurveNodeType.StartPoint)
            {
                if (anchorNode.SegmentIndex == 0 && path.Segments.Count > 0)
                    seg = path.Segments[0];
            }
            else // EndPoint
            {
                int nextSegIdx = anchorNode.SegmentIndex + 1;
                if (nextSegIdx < path.Segments.Count)
                    seg = path.Segments[nextSegIdx];
                else if (path.IsClosed && path.Segments.Count > 0)
                    seg = path.Segments[0];
            }
            if (seg != null)
            {
                seg.IsSymmetric = anchorNode.IsSymmetric;
                seg.IsSmooth = anchorNode.IsSmooth;
            }
        }

        if (anchorNode.IsSymmetric)
        {
            EnforceSymmetricConstraint(paths, nodes, anchorNode);
        }
    }

    /// <summary>
    /// Places the outbound handle at the reflection of the inbound handle through the anchor, so
    /// the two have equal length and opposite direction. Example: anchor (1,1) and inbound (3,2)
    /// give outbound (-1,0).
    /// </summary>
    private static void EnforceSymmetricConstraint(List<CurvePath> paths, List<CurveNodeInfo> nodes, CurveNodeInfo anchor)
    {
        if (!anchor.IsSymmetric) return;

        var allConnected = GetConnectedControlPoints(paths, nodes, anchor);
        if (allConnected.Count != 2) return;

        var inboundHandle = FindInboundHandle(paths, allConnected, anchor);
        var outboundHandle = allConnected.FirstOrDefault(h => !ReferenceEquals(h, inboundHandle));
        if (inboundHandle == null || outboundHandle == null) return;

        var posAnchor = anchor.Position;
        var inbound = inboundHandle.Position;

        double dxI = inbound.X - posAnchor.X;
        double dyI = inbound.Y - posAnchor.Y;
        double distI = Math.Sqrt(dxI * dxI + dyI * dyI);
        if (distI < 1e-9) return;

        double newOX = posAnchor.X - dxI;
        double newOY = posAnchor.Y - dyI;

        UpdateNodePosition(paths, outboundHandle, new Pnt2d(newOX, newOY), nodes);
    }

    /// <summary>
    /// Breaks a joint inside a path and opens a gap of about splitDistance by trimming both sides.
    /// The ends of an open path cannot be split. Trimming works by arc length and never shortens a
    /// segment below a length of 0.1.
    /// </summary>
    public static bool SplitNode(List<CurvePath> paths, CurveNodeInfo node, double splitDistance)
    {
        if (paths == null || node == null || !double.IsFinite(splitDistance) || splitDistance < 0.0 ||
            node.PathIndex < 0 || node.PathIndex >= paths.Count) return false;
        var path = paths[node.PathIndex];
        if (path == null || node.SegmentIndex < 0 || node.SegmentIndex >= path.Segments.Count) return false;
        if (node.NodeType != CurveNodeType.StartPoint && node.NodeType != CurveNodeType.EndPoint) return false;

        // Find the target segment and the next segment based on node type
        int targetSegIdx = -1;
        int nextSegIdx = -1;

        if (node.NodeType == CurveNodeType.StartPoint)
        {
            nextSegIdx = node.SegmentIndex; // The segment whose start is this node
            if (node.SegmentIndex > 0)
                targetSegIdx = node.SegmentIndex - 1; // The segment before
            else if (path.IsClosed)
                targetSegIdx = path.Segments.Count - 1; // Last segment for closed path
        }
        else // EndPoint
        {
            targetSegIdx = node.SegmentIndex; // The segment whose end is this node
            if (node.SegmentIndex < path.Segments.Count - 1)
                nextSegIdx = node.SegmentIndex + 1; // The segment after
            else if (path.IsClosed)
                nextSegIdx = 0; // First segment for closed path
        }

        if (targetSegIdx == -1 || nextSegIdx == -1) return false; // Can't split at open path endpoints

        var seg1 = path.Segments[targetSegIdx];
        var seg2 = path.Segments[nextSegIdx];
        // Default: each side gives up half of the gap.
        double splitSegmentDistance = splitDistance / 2.0;

        // The tangents at the joint adapt the trim. 2+2·cosθ is the squared length of the sum of
        // the two unit tangents. A straight joint (θ=0) gives 4 and a trim of d/2, and a right
        // angle gives 2 and d/√2. Near-reversals with a factor of 0.1 or less keep d/2, and any
        // failure here keeps the default.
        if (splitDistance > 1e-5)
        {
            try
            {
                var c1 = TryMakeCurve(seg1);
                var c2 = TryMakeCurve(seg2);
                if (c1 != null && c2 != null)
                {
                    var pt1 = default(Pnt2d);
                    var t1 = default(Vec2d);
                    // D1 yields the point and the first derivative. The arriving segment is
                    // sampled at its end and the leaving segment at its start.
                    c1.D1(c1.LastParameter(), ref pt1, ref t1);
                    var pt2 = default(Pnt2d);
                    var t2 = default(Vec2d);
                    c2.D1(c2.FirstParameter(), ref pt2, ref t2);
                    if (t1.SquareMagnitude() > 1e-12 && t2.SquareMagnitude() > 1e-12)
                    {
                        t1.Normalize();
                        t2.Normalize();
                        double cosTheta = t1.X * t2.X + t1.Y * t2.Y;
                        double angularFactor = 2.0 + 2.0 * cosTheta;
                        if (angularFactor > 0.1)
                        {
                            double adaptiveSplit = splitDistance / Math.Sqrt(angularFactor);
                            if (adaptiveSplit <= splitDistance * 4.0)
                            {
                                splitSegmentDistance = adaptiveSplit;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // Recorded before BreakNode, which changes IsClosed and may add a path.
        bool wasClosed = path.IsClosed;
        int initialPathCount = paths.Count;

        if (!BreakNode(paths, node)) return false;

        // Trim adjacent segments to create space
        if (splitDistance > 1e-5)
        {
            // A broken closed path starts and ends at the old joint, so the start of its first
            // segment and the end of its last segment are trimmed.
            if (wasClosed)
            {
                if (path.Segments.Count > 0)
                {
                    var segStart = path.Segments[0];
                    double segStartLen = GetSegmentLength(segStart);
                    // Example: a segment of length 0.5 with a requested trim of 1 is trimmed by
                    // only 0.4.
                    double maxTrimStart = Math.Max(0.0, segStartLen - 0.1);
                    double actualTrimStart = splitSegmentDistance > maxTrimStart ? maxTrimStart : splitSegmentDistance;
                    var newSegStart = TrimSegmentStart(segStart, actualTrimStart);
                    if (newSegStart != null) path.Segments[0] = newSegStart;
                }

                if (path.Segments.Count > 0)
                {
                    var segEnd = path.Segments[path.Segments.Count - 1];
                    double segEndLen = GetSegmentLength(segEnd);
                    double maxTrimEnd = Math.Max(0.0, segEndLen - 0.1);
                    double actualTrimEnd = splitSegmentDistance > maxTrimEnd ? maxTrimEnd : splitSegmentDistance;
                    var newSegEnd = TrimSegmentEnd(segEnd, actualTrimEnd);
                    if (newSegEnd != null) path.Segments[path.Segments.Count - 1] = newSegEnd;
                }
            }
            else
            {
                // An open path was cut in two. Its last segment now ends at the joint, and the new
                // path's first segment starts there.
                if (path.Segments.Count > 0)
                {
                    var segPrev = path.Segments[path.Segments.Count - 1];
                    double segPrevLen = GetSegmentLength(segPrev);
                    double maxTrimPrev = Math.Max(0.0, segPrevLen - 0.1);
                    double actualTrimPrev = splitSegmentDistance > maxTrimPrev ? maxTrimPrev : splitSegmentDistance;
                    var newSegPrev = TrimSegmentEnd(segPrev, actualTrimPrev);
                    if (newSegPrev != null) path.Segments[path.Segments.Count - 1] = newSegPrev;
                }

                // Trim the new segment created by BreakNode
                if (paths.Count > initialPathCount)
                {
                    // BreakNode appends the new path at the end of the list.
                    var newPath = paths[paths.Count - 1];
                    if (newPath.Segments.Count > 0)
                    {
                        var segNext = newPath.Segments[0];
                        double segNextLen = GetSegmentLength(segNext);
                        double maxTrimNext = Math.Max(0.0, segNextLen - 0.1);
                        double actualTrimNext = splitSegmentDistance > maxTrimNext ? maxTrimNext : splitSegmentDistance;
                        var newSegNext = TrimSegmentStart(segNext, actualTrimNext);
                        if (newSegNext != null) newPath.Segments[0] = newSegNext;
                    }
                }
            }
        }

        return true;
    }

    private static void ApplyTrimEnd(List<CurvePath> paths, CurveSegment seg, double dist)
    {
        var (path, newSegIdx) = FindSegment(paths, seg);
        if (path == null) return;
        var newSeg = TrimSegmentEnd(seg, dist);
        if (newSeg != null) path.Segments[newSegIdx] = newSeg;
    }

    private static void ApplyTrimStart(List<CurvePath> paths, CurveSegment seg, double dist)
    {
        var (path, newSegIdx) = FindSegment(paths, seg);
        if (path == null) return;
        var newSeg = TrimSegmentStart(seg, dist);
        if (newSeg != null) path.Segments[newSegIdx] = newSeg;
    }

    private static (CurvePath, int) FindSegment(List<CurvePath> paths, CurveSegment seg)
    {
        foreach (var p in paths)
        {
            for (int i = 0; i < p.Segments.Count; i++)
            {
                if (ReferenceEquals(p.Segments[i], seg))
                    return (p, i);
            }
        }
        return (null, -1);
    }

    /// <summary>
    /// Cuts dist of arc length off the start and returns the remaining part as a new segment. When
    /// the cut point falls within 1e-5 of the segment's end the result is null, and a cut near the
    /// start returns a copy of the segment.
    /// </summary>
    public static CurveSegment TrimSegmentStart(CurveSegment seg, double dist)
    {
        if (seg == null || !double.IsFinite(dist) || dist < 0.0) return null;
        double par = FindParameterByArcLength(seg, dist, true);
        if (!double.IsFinite(par)) return null;
        var (s1, s2) = SubdivideSegment(seg, par);
        return s2;
    }

    /// <summary>
    /// The mirror of TrimSegmentStart: returns the part before the point that lies dist from the
    /// end. The result is null when that point falls within 1e-5 of the start.
    /// </summary>
    public static CurveSegment TrimSegmentEnd(CurveSegment seg, double dist)
    {
        if (seg == null || !double.IsFinite(dist) || dist < 0.0) return null;
        double par = FindParameterByArcLength(seg, dist, false);
        if (!double.IsFinite(par)) return null;
        var (s1, s2) = SubdivideSegment(seg, par);
        return s1;
    }

    /// <summary>
    /// Approximates arc length as the sum of sampleCount chords (at least 8) between evenly spaced
    /// parameters. The result is exact for straight segments and slightly short for curved ones.
    /// </summary>
    private static double ApproximateCurveLength(Geom2d_Curve curve, double first, double last, int sampleCount = 48)
    {
        if (curve == null || !double.IsFinite(first) || !double.IsFinite(last)) return 0.0;
        sampleCount = Math.Max(8, sampleCount);

        Pnt2d prev = curve.Value(first);
        double length = 0.0;
        for (int i = 1; i <= sampleCount; i++)
        {
            double t = first + (last - first) * i / sampleCount;
            Pnt2d current = curve.Value(t);
            length += prev.Distance(current);
            prev = current;
        }

        return length;
    }

    /// <summary>
    /// Segment length from 128 chords, or 0 when the curve cannot be built.
    /// </summary>
    private static double GetSegmentLength(CurveSegment segment)
    {
        var curve = TryMakeCurve(segment);
        if (curve == null) return 0.0;

        double first = curve.FirstParameter();
        double last = curve.LastParameter();
        return ApproximateCurveLength(curve, first, last, 128);
    }

    /// <summary>
    /// Bisects the parameter range to find the point at arc length dist from the chosen end,
    /// measuring each candidate with 32 chords. It stops early within 1e-5, otherwise after 32
    /// halvings. Returns NaN when the curve cannot be built.
    /// </summary>
    private static double FindParameterByArcLength(CurveSegment seg, double dist, bool fromStart)
    {
        var curve = TryMakeCurve(seg);
        if (curve == null) return double.NaN;

        double first = curve.FirstParameter();
        double last = curve.LastParameter();
        double totalLength = ApproximateCurveLength(curve, first, last, 128);
        // The target is clamped just short of the full length, so the search always lands inside
        // the curve.
        dist = Math.Clamp(dist, 0.0, Math.Max(0.0, totalLength - 1e-6));

        double low = first;
        double high = last;

        for (int i = 0; i < 32; i++)
        {
            double mid = (low + high) * 0.5;
            double measured = fromStart
                ? ApproximateCurveLength(curve, first, mid, 32)
                : ApproximateCurveLength(curve, mid, last, 32);

            if (Math.Abs(measured - dist) < 1e-5) return mid;

            // Length from the start grows with mid, so a short measurement moves low up. Length to
            // the end shrinks as mid grows, so a short measurement moves high down.
            if (fromStart)
            {
                if (measured < dist) low = mid; else high = mid;
            }
            else
            {
                if (measured < dist) high = mid; else low = mid;
            }
        }

        return (low + high) * 0.5;
    }

    /// <summary>
    /// Splits one segment at a curve parameter into two new segments. A parameter out of range is
    /// clamped. Within 1e-5 of an end, the result is a copy of the segment and a null half. For a
    /// type it cannot split, it returns the original segment and null. In every real split, the
    /// joint between the halves is smooth and not symmetric.
    /// </summary>
    private static (CurveSegment, CurveSegment) SubdivideSegment(CurveSegment segment, double parameter)
    {
        if (segment == null || !double.IsFinite(parameter)) return (null, null);
        var geometry = TryMakeCurve(segment);
        if (geometry == null) return (segment, null);

        double first = geometry.FirstParameter();
        double last = geometry.LastParameter();

        if (parameter < first) parameter = first;
        if (parameter > last) parameter = last;

        if (Math.Abs(parameter - first) < 1e-5) return (null, segment.Clone());
        if (Math.Abs(parameter - last) < 1e-5) return (segment.Clone(), null);

        switch (segment)
        {
            case LineSegment line:
                {
                    // A line is split at the curve's point for the parameter.
                    var split = geometry.Value(parameter);
                    var splitPoint = new Pnt2d(split.X, split.Y);
                    var left = new LineSegment(line.StartPoint, splitPoint);
                    var right = new LineSegment(splitPoint, line.EndPoint);
                    left.IsSmooth = line.IsSmooth;
                    left.IsSymmetric = line.IsSymmetric;
                    right.IsSmooth = true;
                    right.IsSymmetric = false;
                    return (left, right);
                }
            case ArcSegment arc:
                {
                    double split = arc.IsCounterClockwise ? parameter : -parameter;
                    var leftArc = new ArcSegment(arc.Center, arc.Radius, arc.StartAngle, split, arc.IsCounterClockwise);
                    var rightArc = new ArcSegment(arc.Center, arc.Radius, split, arc.EndAngle, arc.IsCounterClockwise);
                    leftArc.IsSmooth = arc.IsSmooth;
                    leftArc.IsSymmetric = arc.IsSymmetric;
                    rightArc.IsSmooth = true;
                    rightArc.IsSymmetric = false;
                    return (leftArc, rightArc);
                }
            case Bezier2Segment bz2:
                {
                    // The Bezier parameter is normalised to 0..1 before de Casteljau subdivision.
                    double t = (parameter - first) / (last - first);
                    var p1 = bz2.StartPoint;
                    var p2 = bz2.ControlPoint;
                    var p3 = bz2.EndPoint;

                    // De Casteljau at t: the intermediate points become the handles of the two
                    // halves. Example: (0,0), (2,2), (4,0) at t = 0.5 give the halves
                    // (0,0),(1,1),(2,1) and (2,1),(3,1),(4,0).
                    var cp = Lerp(p1, p2, t);
                    var cp1 = Lerp(p2, p3, t);
                    var mid = Lerp(cp, cp1, t);

                    var left = new Bezier2Segment(p1, cp, mid);
                    var right = new Bezier2Segment(mid, cp1, p3);
                    left.IsSmooth = bz2.IsSmooth;
                    left.IsSymmetric = bz2.IsSymmetric;
                    right.IsSmooth = true;
                    right.IsSymmetric = false;
                    return (left, right);
                }
            case Bezier3Segment bz3:
                {
                    double t = (parameter - first) / (last - first);
                    var p1 = bz3.StartPoint;
                    var p2 = bz3.ControlPoint1;
                    var p3 = bz3.ControlPoint2;
                    var p4 = bz3.EndPoint;

                    // Cubic de Casteljau uses three levels of interpolation. p12 and p123 become
                    // the left half's handles, p234 and p34 the right half's, and mid lies on the
                    // curve.
                    var p12 = Lerp(p1, p2, t);
                    var p23 = Lerp(p2, p3, t);
                    var p34 = Lerp(p3, p4, t);
                    var p123 = Lerp(p12, p23, t);
                    var p234 = Lerp(p23, p34, t);
                    var mid = Lerp(p123, p234, t);

                    var left = new Bezier3Segment(p1, p12, p123, mid);
                    var right = new Bezier3Segment(mid, p234, p34, p4);
                    left.IsSmooth = bz3.IsSmooth;
                    left.IsSymmetric = bz3.IsSymmetric;
                    right.IsSmooth = true;
                    right.IsSymmetric = false;
                    return (left, right);
                }
            case BSplineSegment bs:
                {
                    if (geometry is Geom2d_BSplineCurve origBs)
                    {
                        try
                        {
                            double min = origBs.FirstParameter();
                            double max = origBs.LastParameter();

                            // Each half trims its own copy of the OCCT curve with Segment, and the
                            // original curve is left untouched. Any exception falls through to
                            // returning the original segment with a null half.
                            var leftCurve = origBs.Copy() as Geom2d_BSplineCurve;
                            leftCurve.Segment(min, parameter);
                            var leftBs = new BSplineSegment(leftCurve);
                            leftBs.IsSmooth = bs.IsSmooth;
                            leftBs.IsSymmetric = bs.IsSymmetric;

                            var rightCurve = origBs.Copy() as Geom2d_BSplineCurve;
                            rightCurve.Segment(parameter, max);
                            var rightBs = new BSplineSegment(rightCurve);
                            rightBs.IsSmooth = true;
                            rightBs.IsSymmetric = false;

                            return (leftBs, rightBs);
                        }
                        catch (Exception) { }
                    }
                    return (segment, null);
                }
            default:
                return (segment, null);
        }
    }

    /// <summary>
    /// Linear interpolation: t = 0 gives a and t = 1 gives b.
    /// </summary>
    private static Pnt2d Lerp(Pnt2d a, Pnt2d b, double t)
    {
        return new Pnt2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    /// <summary>
    /// Builds the OCCT curve for a segment. A null segment or any exception becomes null, so
    /// callers can skip the segment.
    /// </summary>
    private static Geom2d_Curve TryMakeCurve(CurveSegment segment)
    {
        try
        {
            return segment?.MakeCurve();
        }
        catch
        {
            return null;
        }
    }
}

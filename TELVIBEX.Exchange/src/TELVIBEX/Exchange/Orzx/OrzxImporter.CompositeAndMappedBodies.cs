/*
 * Turns parsed ORZX geometry and name records into editor bodies. BuildCompositeBodies runs two
 * passes over the name records. The first pass plans Group or Combine containers from earlier
 * imported bodies that share a group GUID. The second pass emits bodies in name-record order,
 * using each composite in place of its members. The mapping helpers try, in order, a Bezier curve,
 * a rectangle, an ellipse, a regular polygon or a polyline, and fall back to a baked PathCurve
 * when none of them fits.
 */
using System.IO;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private IEnumerable<Body> BuildCompositeBodies(
        List<ImportedBodyInfo> importedItems,
        List<OrzxRecord> nameRecords,
        List<OrzxRecord> records)
    {
        if (importedItems.Count == 0)
        {
            return [];
        }

        // When several imported items share a name offset, only the first one is kept in the
        // lookup. Items with a negative offset are never looked up.
        Dictionary<int, ImportedBodyInfo> importedByNameOffset = importedItems
            .Where(item => item.NameOffset >= 0)
            .GroupBy(item => item.NameOffset)
            .ToDictionary(group => group.Key, group => group.First());
        Dictionary<int, PlannedCompositeInfo> plannedByContainerOffset = new Dictionary<int, PlannedCompositeInfo>();
        // Holds the name offsets already claimed by a planned composite, so that no body joins two
        // containers and the second pass does not also emit claimed members as standalone bodies.
        HashSet<int> groupedOffsets = [];
        List<Body> results = new List<Body>();

        foreach (OrzxRecord nameRecord in nameRecords)
        {
            CompositeObjectKind? compositeKind = GetCompositeObjectKind(nameRecord.StringValue);
            if (!compositeKind.HasValue)
            {
                continue;
            }

            // Candidates are unclaimed items that come before the container record and have a
            // non-empty GUID. They are grouped by GUID, and a group qualifies only if no other
            // name record lies between its last member and the container. For example, members at
            // 100 and 200 with a container at 300 qualify, but a name record at 250 rejects them.
            // The largest group wins, and on a tie the group ending nearest the container wins.
            List<ImportedBodyInfo>? members = importedItems
                .Where(item =>
                    item.NameOffset >= 0 &&
                    item.NameOffset < nameRecord.Offset &&
                    item.GroupGuid.HasValue &&
                    !item.GroupGuid.Value.Equals(Guid.Empty) &&
                    !groupedOffsets.Contains(item.NameOffset))
                .GroupBy(item => item.GroupGuid!.Value)
                .Select(group => group.OrderBy(item => item.NameOffset).ToList())
                .Where(group =>
                {
                    int lastMemberOffset = group[^1].NameOffset;
                    return !nameRecords.Any(r => r.Offset > lastMemberOffset && r.Offset < nameRecord.Offset);
                })
                .OrderByDescending(group => group.Count)
                .ThenByDescending(group => group[^1].NameOffset)
                .FirstOrDefault();

            // A composite needs at least two members. A lone matching body stays standalone.
            if (members == null || members.Count < 2)
            {
                continue;
            }

            foreach (ImportedBodyInfo member in members)
            {
                groupedOffsets.Add(member.NameOffset);
            }

            plannedByContainerOffset[nameRecord.Offset] = new PlannedCompositeInfo(compositeKind.Value, members);
        }

        foreach (OrzxRecord nameRecord in nameRecords)
        {
            if (plannedByContainerOffset.TryGetValue(nameRecord.Offset, out PlannedCompositeInfo plannedComposite))
            {
                // If building the composite fails, its members are released from groupedOffsets
                // and added one by one. This way their geometry is not lost.
                Body? compositeBody = CreateCompositeBody(nameRecord.StringValue, plannedComposite);
                if (compositeBody != null)
                {
                    results.Add(compositeBody);
                    if (plannedComposite.Kind is CompositeObjectKind.Group or CompositeObjectKind.Combine)
                    {
                        // After a successful Group or Combine, the member bodies are removed,
                        // because the new composite body now carries their content.
                        RemoveTemporaryMembers(plannedComposite.Members);
                    }
                }
                else
                {
                    foreach (ImportedBodyInfo member in plannedComposite.Members)
                    {
                        groupedOffsets.Remove(member.NameOffset);
                        results.Add(member.Body);
                    }
                }
                continue;
            }

            // A non-container record emits its own imported body unless a planned composite has
            // already claimed it.
            if (importedByNameOffset.TryGetValue(nameRecord.Offset, out ImportedBodyInfo importedBody) &&
                !groupedOffsets.Contains(nameRecord.Offset))
            {
                results.Add(importedBody.Body);
            }
        }

        return results;
    }

    private static void RemoveTemporaryMembers(IEnumerable<ImportedBodyInfo> members)
    {
        foreach (ImportedBodyInfo member in members)
        {
            member.Body?.Remove();
        }
    }

    private Body? CreateCompositeBody(string containerName, PlannedCompositeInfo plannedComposite)
    {
        // Returns null for an empty member list or an unhandled kind, which makes the caller fall
        // back to the individual members.
        List<Body> childBodies = plannedComposite.Members.Select(member => member.Body).ToList();
        if (childBodies.Count == 0)
        {
            return null;
        }

        return plannedComposite.Kind switch
        {
            CompositeObjectKind.Group => CreateGroupBody(containerName, childBodies),
            CompositeObjectKind.Combine => CreateCombinedBody(containerName, childBodies),
            _ => null
        };
    }

    private Body CreateGroupBody(string containerName, List<Body> childBodies)
    {
        Group2D sourceGroup = new Group2D();
        Body resultBody = _BodyDefaults.CreateBody(sourceGroup);
        // The result body is created first around an empty Group2D so that Group2D.Create can
        // attach the children to it. CollapseShapeStack then puts the built group on that body.
        Group2D group = Group2D.Create(childBodies, resultBody);
        resultBody.CollapseShapeStack(group, false);
        resultBody.Name = containerName;
        // The pen comes from the first child, or 0 if there is no child.
        resultBody.PenNumber = childBodies.FirstOrDefault()?.PenNumber ?? 0;
        return resultBody;
    }

    private Body? CreateCombinedBody(string containerName, List<Body> childBodies)
    {
        List<IShapeOperand> operands = childBodies.Select(body => (IShapeOperand)new BodyShapeOperand(body, null)).ToList();
        if (operands.Count < 2)
        {
            return null;
        }

        // XOR-combines the children's transformed BReps with a tolerance of 0.005. Failure, a null
        // result or an empty result all return null, so the caller adds the members separately.
        if (!ExecuteXor(operands, i => (operands[i] as BodyShapeOperand)!.Body.GetTransformedBRep(false), 0.005, 10000d, out List<CurvePath>? paths, _ => { }) ||
            paths == null || paths.Count == 0)
        {
            return null;
        }

        PathCurve pathCurve = new PathCurve
        {
            IsCombinedObject = true,
            BakedCurvePaths = Boolean2DTool.SerializePaths(paths)
        };
        Body resultBody = _BodyDefaults.CreateBody(pathCurve);
        resultBody.Name = containerName;
        resultBody.PenNumber = childBodies.FirstOrDefault()?.PenNumber ?? 0;
        // The XOR works on each child's transformed BRep, so the baked paths already carry the
        // children's placement. The body therefore sits at the origin with no rotation.
        resultBody.Position = Pnt.Origin;
        resultBody.Rotation = Quaternion.Identity;
        return resultBody;
    }

    private Body? CreateMappedBody(OrzxGeometry geometry, int bodyIndex)
    {
        if (TryCreateMappedShape(geometry, out Body? mappedBody))
        {
            return mappedBody;
        }

        // This is the fallback when no primitive matches: every path is baked unchanged into a
        // PathCurve.
        PathCurve pathCurve = new PathCurve
        {
            BakedCurvePaths = Boolean2DTool.SerializePaths(geometry.Paths)
        };
        Body bodyFallback = _BodyDefaults.CreateBody(pathCurve);
        if (!string.IsNullOrWhiteSpace(geometry.Name))
        {
            bodyFallback.Name = geometry.Name;
        }
        else if (bodyFallback.Name.IsNullOrEmpty())
        {
            // If the geometry has no name and the new body has none either, the body gets a
            // localized indexed name built from bodyIndex.
            bodyFallback.Name = Tr.F("ShapeName_PathCurveIndexed", bodyIndex);
        }
        return bodyFallback;
    }

    private bool TryCreateMappedShape(OrzxGeometry geometry, out Body? body)
    {
        body = null;
        List<CurvePath> paths = geometry.Paths;

        // Curve-named geometry tries the Bezier mapping first, before the single-path requirement
        // below applies.
        if (IsCurveObjectName(geometry.Name) &&
            TryCreateBezierBody(geometry, out body))
        {
            return FinishMappedBody(body, geometry.Name);
        }

        // The primitive mappings need exactly one path made only of line segments. Anything else
        // returns false, which leads to the PathCurve fallback.
        if (paths.Count != 1 || !TryGetLinePathPoints(paths[0], out List<Pnt2d>? points))
        {
            return false;
        }

        List<Pnt2d> normalizedPoints = NormalizePathPoints(points!);
        if (normalizedPoints.Count < 2)
        {
            return false;
        }

        // The outline counts as closed if the raw endpoints meet within 0.01 or if the path itself
        // is flagged as closed.
        bool isClosed = IsClosedPointList(points!) || paths[0].IsClosed;
        // The shape detectors count vertices from uniquePoints, so a closed outline drops its
        // repeated final point here.
        List<Pnt2d> uniquePoints = IsClosedPointList(normalizedPoints)
            ? normalizedPoints.Take(normalizedPoints.Count - 1).ToList()
            : normalizedPoints;

        // Each name check allows only its own shape. Its bounds-based builder may still refuse,
        // for example on too few points or a zero extent, and the code then goes on to the next
        // check.
        if (IsRectangleObjectName(geometry.Name) && TryCreateRectangleBodyFromBounds(uniquePoints, out body))
        {
            return FinishMappedBody(body, geometry.Name);
        }
        if (IsCircleObjectName(geometry.Name) && TryCreateEllipseBodyFromBounds(uniquePoints, out body))
        {
            return FinishMappedBody(body, geometry.Name);
        }
        if (IsPolygonObjectName(geometry.Name) && TryCreatePolygonBodyFromBounds(uniquePoints, out body))
        {
            return FinishMappedBody(body, geometry.Name);
        }
        if (IsCurveObjectName(geometry.Name))
        {
            return false; // 曲线对象不能退化为直线，交由调用方回退处理
        }
        // 两点线段：不闭合，保持两点
        if (!isClosed && uniquePoints.Count == 2)
        {
            // An open two-point path becomes a plain two-point segment.
            body = CreatePolyLineBody(normalizedPoints, false);
            return FinishMappedBody(body, geometry.Name);
        }
        // A closed path with only two unique points gets its first point appended by
        // CreatePolyLineBody, which gives a three-point polyline.
        body = CreatePolyLineBody(normalizedPoints, isClosed);
        return FinishMappedBody(body, geometry.Name);
    }

    private bool TryCreateBezierBody(OrzxGeometry geometry, out Body? body)
    {
        body = null;
        // Uses the first path with exactly three segments. After normalisation those segments must
        // give four distinct points, read as start, control 1, control 2 and end of a single cubic
        // segment.
        CurvePath? path = geometry.Paths.FirstOrDefault(p => p.Segments.Count == 3);
        if (path == null || !TryGetLinePathPoints(path, out List<Pnt2d>? points))
        {
            return false;
        }

        List<Pnt2d> normalized = NormalizePathPoints(points!);
        if (normalized.Count != 4)
        {
            return false;
        }

        Pnt2d p0 = normalized[0];
        Pnt2d p1 = normalized[1];
        Pnt2d p2 = normalized[2];
        Pnt2d p3 = normalized[3];
        // Control points are stored relative to the start point, and the body is positioned at the
        // start. For example, (10,5),(12,8),(15,8),(17,5) becomes the segment (2,3),(5,3),(7,0) at
        // position (10,5,0).
        BezierCurve bezierCurve = BezierCurve.Create(new Pnt(0, 0, 0), new[]
        {
            new BezierSegment(new Pnt(p1.X - p0.X, p1.Y - p0.Y, 0),
                              new Pnt(p2.X - p0.X, p2.Y - p0.Y, 0),
                              new Pnt(p3.X - p0.X, p3.Y - p0.Y, 0))
        });
        body = _BodyDefaults.CreateBody(bezierCurve);
        body.Position = new Pnt(p0.X, p0.Y, 0);
        return true;
    }

    private bool FinishMappedBody(Body? body, string name)
    {
        // A blank name leaves the default name set by body creation unchanged. The return value
        // only reports whether a body exists.
        if (body != null && !string.IsNullOrWhiteSpace(name))
        {
            body.Name = name;
        }
        return body != null;
    }

    private Body CreatePolyLineBody(List<Pnt2d> points, bool isClosed)
    {
        if (isClosed && !IsClosedPointList(points))
        {
            points = points.Concat(new[] { points[0] }).ToList();
        }
        Pnt2d origin = points[0];
        // Vertices become local to the first point, and the body is placed at that point. For
        // example, (5,5),(8,5),(8,9) becomes (0,0),(3,0),(3,4) at (5,5,0).
        Pnt2d[] localPoints = points.Select(p => new Pnt2d(p.X - origin.X, p.Y - origin.Y)).ToArray();
        PolyLine polyLine = PolyLine.CreateFromPoints(localPoints);
        Body body = _BodyDefaults.CreateBody(polyLine);
        body.Position = new Pnt(origin.X, origin.Y, 0);
        return body;
    }

    private bool TryCreateRectangleBodyFromBounds(List<Pnt2d> points, out Body? body)
    {
        body = null;
        if (points.Count < 4)
        {
            return false;
        }

        double minX = points.Min(p => p.X);
        double maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxY = points.Max(p => p.Y);
        double width = maxX - minX;
        double height = maxY - minY;
        // A width or height of 0.001 or less means a degenerate outline, which is refused here.
        if (width <= 0.001 || height <= 0.001)
        {
            return false;
        }

        Rectangle rectangle = Rectangle.Create(width, height);
        body = _BodyDefaults.CreateBody(rectangle);
        // The rectangle is placed at the minimum corner of the bounds.
        body.Position = new Pnt(minX, minY, 0);
        return true;
    }

    private bool TryCreatePolygonBodyFromBounds(List<Pnt2d> points, out Body? body)
    {
        body = null;
        // The polygon's side count is taken from the vertex count, limited to the range 3 to 32.
        if (points.Count < 3 || points.Count > 32)
        {
            return false;
        }

        double minX = points.Min(p => p.X);
        double maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxY = points.Max(p => p.Y);
        double width = maxX - minX;
        double height = maxY - minY;
        if (width <= 0.001 || height <= 0.001)
        {
            return false;
        }

        double outerWidth = width;
        double outerXOffset = minX;
        // For six vertices the measured width is divided by cos(30°) and the polygon is re-centred
        // on the bounds. For example, a width of 86.6 gives an outer width of 100 and moves the
        // offset left by 6.7.
        if (points.Count == 6)
        {
            double hexagonHorizontalRatio = Math.Cos(Math.PI / 6);
            outerWidth = width / hexagonHorizontalRatio;
            outerXOffset = minX - (outerWidth - width) * 0.5;
        }

        Polygon polygon = Polygon.Create(points.Count, outerWidth, height);
        body = _BodyDefaults.CreateBody(polygon);
        body.Position = new Pnt(outerXOffset, minY, 0);
        return true;
    }

    private bool TryCreateEllipseBodyFromBounds(List<Pnt2d> points, out Body? body)
    {
        body = null;
        if (points.Count < 4)
        {
            return false;
        }

        double minX = points.Min(p => p.X);
        double maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxY = points.Max(p => p.Y);
        double width = maxX - minX;
        double height = maxY - minY;
        double radiusX = width * 0.5;
        double radiusY = height * 0.5;
        if (radiusX <= 0.001 || radiusY <= 0.001)
        {
            return false;
        }

        // Unlike the rectangle, the ellipse is positioned at the centre of the bounds, with half
        // the extents as its radii.
        double centerX = (minX + maxX) * 0.5;
        double centerY = (minY + maxY) * 0.5;
        Ellipse ellipse = Ellipse.Create(radiusX, radiusY);
        body = _BodyDefaults.CreateBody(ellipse);
        body.Position = new Pnt(centerX, centerY, 0);
        return true;
    }

    private bool TryGetLinePathPoints(CurvePath path, out List<Pnt2d>? points)
    {
        // The first segment adds its start point, and each segment adds its end point. A non-line
        // segment returns false, possibly leaving a partial list. An empty path returns false
        // because it yields fewer than two points.
        points = [];
        foreach (CurveSegment segment in path.Segments)
        {
            if (segment is not LineSegment line)
            {
                return false;
            }
            if (points.Count == 0)
            {
                points.Add(line.StartPoint);
            }
            points.Add(line.EndPoint);
        }
        return points.Count >= 2;
    }

    private List<Pnt2d> NormalizePathPoints(List<Pnt2d> points)
    {
        List<Pnt2d> normalized = [];
        foreach (Pnt2d point in points)
        {
            // Drops any point within 0.001 of the previously kept point. For example,
            // (0,0),(0,0.0005),(1,0) becomes (0,0),(1,0).
            if (normalized.Count == 0 || normalized[^1].Distance(point) > 0.001)
            {
                normalized.Add(point);
            }
        }
        // With more than two points, an end point within 0.01 of the start is snapped exactly onto
        // the start, so later closed checks see a true closure.
        if (normalized.Count > 2 && normalized[0].Distance(normalized[^1]) < 0.01)
        {
            normalized[^1] = normalized[0];
        }
        return normalized;
    }

    private bool IsClosedPointList(List<Pnt2d> points)
    {
        // Two points are never treated as closed, even if they coincide.
        return points.Count > 2 && points[0].Distance(points[^1]) < 0.01;
    }

    private bool TryGetNearbyGlyphBounds(int textNameOffset, out (double MinX, double MinY, double MaxX, double MaxY) bounds)
    {
        bounds = default;
        // Searches the 12000 offsets before the text's name offset, clamped at 0. For example, an
        // offset of 5000 searches from 0.
        int lookBackWindow = 12000;
        int startOffset = Math.Max(0, textNameOffset - lookBackWindow);

        // Paths without segments are discarded first, and then any group left empty is discarded.
        List<List<CurvePath>> groups = ExtractPointListGroupsInRange(startOffset, textNameOffset)
            .Select(paths => paths.Where(path => path.Segments.Count > 0).ToList())
            .Where(paths => paths.Count > 0)
            .ToList();
        if (groups.Count == 0)
        {
            return false;
        }

        // Keeps the last group whose bounds are wider and taller than 0.001. If none qualifies,
        // LastOrDefault gives a zero tuple, which the check below rejects.
        var bestBounds = groups
            .Select(paths => GetBounds(paths))
            .Where(candidate => candidate.Item3 - candidate.Item1 > 0.001 && candidate.Item4 - candidate.Item2 > 0.001)
            .LastOrDefault();
        if (bestBounds.Item3 - bestBounds.Item1 <= 0.001 || bestBounds.Item4 - bestBounds.Item2 <= 0.001)
        {
            return false;
        }

        bounds = (bestBounds.Item1, bestBounds.Item2, bestBounds.Item3, bestBounds.Item4);
        return true;
    }
}

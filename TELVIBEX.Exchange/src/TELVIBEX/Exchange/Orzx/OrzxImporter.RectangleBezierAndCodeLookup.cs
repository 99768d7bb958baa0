/*
 * Builds shape bodies and code-object offsets from a flat list of offset-tagged records. Name
 * records split the data into per-object windows: each object runs from its name record's offset
 * to the next name record's offset, or to the end of the data. Rectangles come from four corner
 * point records. Bezier curves come from start, control and end point records, chained into one
 * path. Ellipses come from the bounding box of point-list groups. Barcode and QR code objects are
 * found by font name or by text content plus point lists, and each finder skips offsets already in
 * the other's set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    /// <summary>
    /// Unlike the other windows here, this one starts at the preceding name record, not at
    /// nameOffset, so it also covers the previous object. With names in ascending offset order at
    /// 100, 400 and 900, nameOffset 400 gives (100, 900) and nameOffset 100 gives (0, 400).
    /// </summary>
    private (int Start, int End) GetObjectRecordWindow(int nameOffset, List<OrzxRecord> nameRecords)
    {
        OrzxRecord? previous = nameRecords.LastOrDefault(r => r.Offset < nameOffset);
        int start = previous?.Offset ?? 0;
        int end = nameRecords.FirstOrDefault(r => r.Offset > nameOffset)?.Offset ?? _data.Length;
        return (start, end);
    }

    private static int ParseDelayMs(string? name, int fallback)
    {
        // Takes the first run of digits followed by optional whitespace and "ms", in any case, so
        // "Blink 250 MS" gives 250. A null name is matched as empty. No match, or digits too large
        // for an int, returns fallback.
        Match m = Regex.Match(name ?? "", @"(?<value>\d+)\s*ms", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups["value"].Value, out int value) ? value : fallback;
    }

    private bool TryCreateEllipseBodyFromPointLists(int start, int end, out Body? body)
    {
        body = null;
        // Paths with two or fewer segments are dropped from each group first, and then the first
        // group that is still non-empty and not zero-sized is used.
        List<CurvePath>? paths = ExtractPointListGroupsInRange(start, end)
            .Select(group => group.Where(path => path.Segments.Count > 2).ToList())
            .FirstOrDefault(group => group.Count > 0 && !IsZeroSized(group));
        return TryCreateEllipseBodyFromPaths(paths, out body);
    }

    private bool TryCreateEllipseBodyFromNearbyPointLists(int nameOffset, out Body? body)
    {
        body = null;
        // Searches only the 1200 bytes before the name, clamped at zero, and keeps the last
        // qualifying group returned rather than the first.
        int start = Math.Max(0, nameOffset - 1200);
        List<CurvePath>? paths = ExtractPointListGroupsInRange(start, nameOffset)
            .Select(group => group.Where(path => path.Segments.Count > 2).ToList())
            .Where(group => group.Count > 0 && !IsZeroSized(group))
            .LastOrDefault();
        return TryCreateEllipseBodyFromPaths(paths, out body);
    }

    private bool TryCreateEllipseBodyFromPaths(List<CurvePath>? paths, out Body? body)
    {
        body = null;
        if (paths == null || paths.Count == 0)
        {
            return false;
        }

        (double MinX, double MinY, double MaxX, double MaxY, double Extra) bounds = GetBounds(paths);
        // The ellipse is sized from the combined bounding box of all paths, so a degenerate box on
        // either axis yields no body.
        if (bounds.MaxX - bounds.MinX <= 0.001 || bounds.MaxY - bounds.MinY <= 0.001)
        {
            return false;
        }

        // Radii are half the extents, so bounds (2,4) to (12,10) give rx 5 and ry 3. This second
        // check also rejects extents between 0.001 and 0.002, which passed the first check.
        double rx = (bounds.MaxX - bounds.MinX) * 0.5;
        double ry = (bounds.MaxY - bounds.MinY) * 0.5;
        if (rx <= 0.001 || ry <= 0.001)
        {
            return false;
        }

        body = _BodyDefaults.CreateBody(Ellipse.Create(rx, ry));
        // The position is the bounding-box centre, whereas rectangles and curves below are
        // positioned at their minimum corner.
        body.Position = new Pnt((bounds.MinX + bounds.MaxX) * 0.5, (bounds.MinY + bounds.MaxY) * 0.5, 0);
        return true;
    }

    private IEnumerable<Body> ExtractRectangleBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsRectangleObjectName(r.StringValue)))
        {
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            List<OrzxRecord> objectRecords = records.Where(r => r.Offset >= nameRecord.Offset && r.Offset < end).ToList();
            // Takes the first point record of each corner key inside the window. If any corner is
            // missing, the object is skipped at the next step.
            Pnt2d?[] points =
            {
                objectRecords.FirstOrDefault(r => r.Key == RectanglePoint0Key && r.Type == OrzxValueType.Point)?.PointValue,
                objectRecords.FirstOrDefault(r => r.Key == RectanglePoint1Key && r.Type == OrzxValueType.Point)?.PointValue,
                objectRecords.FirstOrDefault(r => r.Key == RectanglePoint2Key && r.Type == OrzxValueType.Point)?.PointValue,
                objectRecords.FirstOrDefault(r => r.Key == RectanglePoint3Key && r.Type == OrzxValueType.Point)?.PointValue
            };
            if (points.Any(p => !p.HasValue))
            {
                continue;
            }

            // Only the axis-aligned box around the four corners is kept, so a rotated rectangle
            // becomes its enclosing box. Corners (1,1), (5,1), (5,3) and (1,3) give width 4,
            // height 2 and position (1,1,0).
            double minX = points.Min(p => p!.Value.X);
            double maxX = points.Max(p => p!.Value.X);
            double minY = points.Min(p => p!.Value.Y);
            double maxY = points.Max(p => p!.Value.Y);
            double width = maxX - minX;
            double height = maxY - minY;
            if (width <= 0.001 || height <= 0.001)
            {
                continue;
            }

            Body body = _BodyDefaults.CreateBody(Rectangle.Create(width, height));
            body.Name = nameRecord.StringValue;
            // The pen number is looked up in up to 64 records before the name, in reverse list
            // order, so with records sorted by offset the nearest come first.
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            body.Position = new Pnt(minX, minY, 0);
            yield return body;
        }
    }

    private IEnumerable<Body> ExtractBezierBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (OrzxRecord nameRecord in nameRecords.Where(r => IsCurveObjectName(r.StringValue)))
        {
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            List<OrzxRecord> objectRecords = records.Where(r => r.Offset >= nameRecord.Offset && r.Offset < end).ToList();
            List<OrzxBezierSegment> segments = ReadBezierSegments(objectRecords).ToList();
            if (segments.Count == 0)
            {
                continue;
            }

            // Ordering must come before the bounds and the start point, because the curve's start
            // is taken from the first ordered segment.
            List<OrzxBezierSegment> orderedSegments = OrderBezierSegments(segments);
            (double minX, double minY, double maxX, double maxY) = GetBezierBounds(orderedSegments);
            // Segment points are shifted so the minimum corner becomes the local origin, and the
            // body position set below adds that offset back.
            Pnt2d origin = new(minX, minY);
            BezierSegment[] localSegments = orderedSegments
                .Select(seg => new BezierSegment(
                    ToLocalPnt(seg.Control1, origin),
                    ToLocalPnt(seg.Control2, origin),
                    ToLocalPnt(seg.End, origin)))
                .ToArray();
            // Only the first segment's Start is used. Each later segment begins where the previous
            // one ended, so any gap between a segment's recorded Start and the previous End is
            // dropped.
            var curve = BezierCurve.Create(ToLocalPnt(orderedSegments[0].Start, origin), localSegments);
            Body body = _BodyDefaults.CreateBody(curve);
            body.Name = nameRecord.StringValue;
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < nameRecord.Offset).Reverse().Take(64));
            body.Position = new Pnt(minX, minY, 0);
            yield return body;
        }
    }

    /// <summary>
    /// Samples each cubic at 17 evenly spaced t values instead of using control points, so the box
    /// follows the drawn curve but can slightly miss an extreme between samples. An empty list
    /// leaves the infinities untouched and returns the tiny box (0, 0, 0.001, 0.001).
    /// </summary>
    private (double minX, double minY, double maxX, double maxY) GetBezierBounds(List<OrzxBezierSegment> segments)
    {
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach (OrzxBezierSegment segment in segments)
        {
            Pnt2d p0 = segment.Start;
            Pnt2d p1 = segment.Control1;
            Pnt2d p2 = segment.Control2;
            Pnt2d p3 = segment.End;
            for (int i = 0; i <= 16; i++)
            {
                double t = i / 16.0;
                double mt = 1 - t;
                // This is the cubic Bernstein form. At t = 0.5 the weights of p0, p1, p2 and p3
                // are 1/8, 3/8, 3/8 and 1/8.
                double x = mt * mt * mt * p0.X + 3 * mt * mt * t * p1.X + 3 * mt * t * t * p2.X + t * t * t * p3.X;
                double y = mt * mt * mt * p0.Y + 3 * mt * mt * t * p1.Y + 3 * mt * t * t * p2.Y + t * t * t * p3.Y;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        if (double.IsInfinity(minX) || double.IsInfinity(minY))
        {
            return (0, 0, 0.001, 0.001);
        }
        return (minX, minY, maxX, maxY);
    }

    private IEnumerable<OrzxBezierSegment> ReadBezierSegments(List<OrzxRecord> records)
    {
        for (int i = 0; i < records.Count; i++)
        {
            if (records[i].Key != BezierStartKey || records[i].Type != OrzxValueType.Point)
            {
                continue;
            }

            // Each lookup scans every record after the start point rather than stopping at the
            // next start. A start that lacks its own control or end record therefore uses the next
            // matching one further on, and that record can be shared by several segments.
            OrzxRecord? control1 = records.Skip(i + 1).FirstOrDefault(r => r.Key == BezierControl1Key && r.Type == OrzxValueType.Point);
            OrzxRecord? control2 = records.Skip(i + 1).FirstOrDefault(r => r.Key == BezierControl2Key && r.Type == OrzxValueType.Point);
            OrzxRecord? end = records.Skip(i + 1).FirstOrDefault(r => r.Key == BezierEndKey && r.Type == OrzxValueType.Point);
            if (control1 == null || control2 == null || end == null)
            {
                continue;
            }

            yield return new OrzxBezierSegment(records[i].PointValue, control1.PointValue, control2.PointValue, end.PointValue);
        }
    }

    private List<OrzxBezierSegment> OrderBezierSegments(List<OrzxBezierSegment> segments)
    {
        // For zero or one segment, the same list instance is returned unchanged.
        if (segments.Count <= 1)
        {
            return segments;
        }

        var remaining = new List<OrzxBezierSegment>(segments);
        // The chain head is a segment whose Start lies 0.01 or more from every other segment's
        // End. A closed loop has no such segment, so the search falls back to index 0.
        int startIndex = remaining.FindIndex(candidate =>
            remaining.All(other => candidate.Equals(other) || other.End.Distance(candidate.Start) > 0.01));
        if (startIndex < 0)
        {
            startIndex = 0;
        }

        OrzxBezierSegment first = remaining[startIndex];
        var ordered = new List<OrzxBezierSegment> { first };
        remaining.Remove(first);
        while (remaining.Count > 0)
        {
            Pnt2d currentEnd = ordered[^1].End;
            // Greedily appends a segment starting within 0.01 of the current end. When none
            // connects, the first remaining segment is appended, so disjoint pieces are still all
            // kept, just in list order.
            int next = remaining.FindIndex(seg => seg.Start.Distance(currentEnd) < 0.01);
            if (next < 0)
            {
                next = 0;
            }

            ordered.Add(remaining[next]);
            remaining.RemoveAt(next);
        }

        return ordered;
    }

    private Pnt ToLocalPnt(Pnt2d point, Pnt2d origin)
    {
        return new Pnt(point.X - origin.X, point.Y - origin.Y, 0);
    }

    private IEnumerable<int> FindBarcodeNameOffsets(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> qrCodeNameOffsets)
    {
        foreach (OrzxRecord nameRecord in nameRecords)
        {
            if (qrCodeNameOffsets.Contains(nameRecord.Offset))
            {
                continue;
            }

            // Only the first font-name string in the object's window decides whether it is a
            // barcode.
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            string? font = records
                .Where(r => r.Offset >= nameRecord.Offset && r.Offset < end)
                .FirstOrDefault(r => r.Key == FontNameKey && r.Type == OrzxValueType.String)
                ?.StringValue;
            if (IsBarcodeFontName(font))
            {
                yield return nameRecord.Offset;
            }
        }
    }

    private IEnumerable<int> FindQrCodeNameOffsets(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> barcodeNameOffsets)
    {
        foreach (OrzxRecord nameRecord in nameRecords)
        {
            // Offsets already claimed as barcodes are skipped, as are text and spiral objects, so
            // one name record cannot land in both sets.
            if (barcodeNameOffsets.Contains(nameRecord.Offset) || IsTextObjectName(nameRecord.StringValue) || IsSpiralObjectName(nameRecord.StringValue))
            {
                continue;
            }

            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            List<OrzxRecord> objectRecords = records
                .Where(r => r.Offset >= nameRecord.Offset && r.Offset < end)
                .ToList();
            string? font = objectRecords
                .FirstOrDefault(r => r.Key == FontNameKey && r.Type == OrzxValueType.String)
                ?.StringValue;
            if (IsBarcodeFontName(font))
            {
                continue;
            }

            // A QR object needs non-blank text, either its own or, failing that, from a following
            // text object, and its point lists must pass the QR bounds and mode check.
            if (string.IsNullOrWhiteSpace(FindCodeTextContent(records, nameRecords, nameRecord.Offset)))
            {
                continue;
            }

            List<List<CurvePath>> pointLists = ExtractPointListGroupsInRange(nameRecord.Offset, end).ToList();
            if (TryGetQrCodeBoundsAndMode(pointLists, out _, out _, out _))
            {
                yield return nameRecord.Offset;
            }
        }
    }

    private IEnumerable<int> FindCodeHelperTextNameOffsets(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> codeNameOffsets)
    {
        foreach (int codeOffset in codeNameOffsets)
        {
            OrzxRecord? codeNameRecord = nameRecords.FirstOrDefault(r => r.Offset == codeOffset);
            // A code object that is itself a text object with its own content gets no helper.
            // Otherwise the next text object within range is reported as the helper, which mirrors
            // the fallback in FindCodeTextContent.
            if (codeNameRecord != null && IsTextObjectName(codeNameRecord.StringValue)
                && !string.IsNullOrWhiteSpace(FindOwnTextContent(records, nameRecords, codeOffset)))
            {
                continue;
            }

            OrzxRecord? helperNameRecord = FindFollowingTextName(nameRecords, codeOffset);
            if (helperNameRecord != null)
            {
                yield return helperNameRecord.Offset;
            }
        }
    }

    private string? FindCodeTextContent(List<OrzxRecord> records, List<OrzxRecord> nameRecords, int offset)
    {
        string? ownContent = FindOwnTextContent(records, nameRecords, offset);
        // Whitespace-only own content counts as missing, so a blank text field falls through to
        // the following text object.
        return string.IsNullOrWhiteSpace(ownContent) ? FindFollowingTextContent(records, nameRecords, offset) : ownContent;
    }

    private string? FindOwnTextContent(List<OrzxRecord> records, List<OrzxRecord> nameRecords, int offset)
    {
        int end = nameRecords.FirstOrDefault(r => r.Offset > offset)?.Offset ?? _data.Length;
        return records
            .Where(r => r.Offset >= offset && r.Offset < end)
            .FirstOrDefault(r => r.Key == TextContentKey && r.Type == OrzxValueType.String)
            ?.StringValue;
    }

    private OrzxRecord? FindFollowingTextName(List<OrzxRecord> nameRecords, int offset)
    {
        // Finds the first text name with a greater offset in list order. It is rejected if more
        // than 20000 bytes away: from offset 5000, a text name at 26000 is 21000 away and gives
        // null.
        OrzxRecord? next = nameRecords.FirstOrDefault(r => r.Offset > offset && IsTextObjectName(r.StringValue));
        if (next == null || next.Offset - offset > 20000)
        {
            return null;
        }

        return next;
    }
}

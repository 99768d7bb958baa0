using System;
using System.Collections.Generic;
using Clipper2Lib;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public partial class PreciseHatchAlgorithm
{
    /// <summary>
    /// Cuts the boundary into the rows of one hatch pass. The boundary is turned by -angle so the
    /// rows run along X, rows are spaced HatchSpacing apart (the first half a spacing inside the
    /// boundary's extent), each row is clipped to the boundary, split around boundary edges that
    /// lie on it and shortened by LineShorten, and its pieces are turned back. Piece ends that sit
    /// on the boundary keep the anchor of the edge they lie on, for the bow connectors.
    /// </summary>
    private static (List<HatchRowSegment>[] Rows, double Spacing) ComputeClipperScanlineRows(
        Paths64 boundaryPaths, double angleRad, EngravingConfig config)
    {
        double spacing = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        if (boundaryPaths == null || boundaryPaths.Count == 0)
            return (Array.Empty<List<HatchRowSegment>>(), spacing);

        var rotated = RotatePaths(boundaryPaths, -angleRad);
        var bounds = Clipper.GetBounds(rotated);
        long step = Math.Max(1, (long)Math.Round(spacing * Scale));
        long first = bounds.top + step / 2;
        if (first >= bounds.bottom)
            first = (bounds.top + bounds.bottom) / 2;
        int count = (int)Math.Min(int.MaxValue - 1, (bounds.bottom - first) / step + 1);
        var rowYInts = new long[Math.Max(0, count)];
        for (int i = 0; i < rowYInts.Length; i++)
            rowYInts[i] = first + i * step;

        // All rows are clipped in one run, as open lines reaching past the boundary on both sides.
        var lines = new Paths64(rowYInts.Length);
        foreach (long y in rowYInts)
            lines.Add(new Path64 { new Point64(bounds.left - 10, y), new Point64(bounds.right + 10, y) });
        var clipper = new Clipper64();
        clipper.AddOpenSubject(lines);
        clipper.AddClip(rotated);
        var closed = new Paths64();
        var open = new Paths64();
        clipper.Execute(ClipType.Intersection, FillRule.NonZero, closed, open);

        var piecesByRow = new Dictionary<long, List<(double X1, double X2)>>();
        foreach (var piece in open)
        {
            if (piece.Count < 2)
                continue;
            long minX = long.MaxValue, maxX = long.MinValue;
            foreach (var point in piece)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
            }
            if (!piecesByRow.TryGetValue(piece[0].Y, out var list))
                piecesByRow.Add(piece[0].Y, list = new List<(double, double)>());
            list.Add((minX * InvScale, maxX * InvScale));
        }

        var intersections = BuildBoundaryIntersectionsByRow(rotated, rowYInts, true);
        var horizontal = CollectHorizontalBoundarySegments(rotated);
        double lineShorten = ResolveLinearEndpointShorten(config);
        double cos = Math.Cos(angleRad), sin = Math.Sin(angleRad);
        var rows = new List<HatchRowSegment>[rowYInts.Length];
        var scan = new List<ScanSegment>();
        for (int row = 0; row < rowYInts.Length; row++)
        {
            var segments = rows[row] = new List<HatchRowSegment>();
            if (!piecesByRow.TryGetValue(rowYInts[row], out var pieces))
                continue;
            pieces.Sort((a, b) => a.X1.CompareTo(b.X1));
            horizontal.TryGetValue(rowYInts[row], out var excluded);
            scan.Clear();
            foreach (var (x1, x2) in pieces)
            {
                TryFindBoundaryAnchor(intersections[row], x1, out var left);
                TryFindBoundaryAnchor(intersections[row], x2, out var right);
                AddScanSegmentsWithoutBoundaryOverlap(scan, x1, x2, lineShorten, excluded, left, right);
            }
            double y = rowYInts[row] * InvScale;
            foreach (var segment in scan)
                segments.Add(new HatchRowSegment(
                    RotateBack(segment.X1, y, cos, sin), RotateBack(segment.X2, y, cos, sin),
                    segment.LeftAnchor, segment.RightAnchor));
        }
        return (rows, spacing);
    }
}

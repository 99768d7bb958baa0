/*
 * Recognizes barcode and spiral shapes among imported curve paths and rebuilds them as editable
 * shapes. TryGetQrCodeBoundsAndMode picks a near-square path group and chooses a draw mode from
 * its point count. TryCreateUserDefinedQrCodeFromRectanglePaths finds small axis-aligned
 * rectangles with ExtractModuleRectangles, clusters their centers into columns and rows, and snaps
 * each rectangle to a grid cell to build a module bit string. ExtractSpiralBodies limits each
 * spiral name record to the records before the first later name record and sizes a Spiral from the
 * bounds of the last usable point list. GetBounds supplies the box and area used by every step.
 */
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private bool TryGetQrCodeBoundsAndMode(
        List<List<CurvePath>> groups,
        out (double Left, double Bottom, double Right, double Top) bounds,
        out DataMatrixDrawMode drawMode,
        out List<CurvePath> selectedPaths)
    {
        bounds = default;
        drawMode = DataMatrixDrawMode.Raster;
        selectedPaths = null!;

        // Drops empty paths, then empty or zero-sized groups. A group is kept only if both sides
        // exceed 1e-3 and differ by at most 15% of the larger side: 10 by 8.6 passes (1.4 ≤ 1.5),
        // and 10 by 8.4 fails.
        var candidates = groups
            .Select(group => new
            {
                Paths = group.Where(path => path.Segments.Count > 0).ToList()
            })
            .Where(item => item.Paths.Count > 0 && !IsZeroSized(item.Paths))
            .Select(item => new
            {
                Paths = item.Paths,
                Bounds = GetBounds(item.Paths),
                PointCount = item.Paths
                    .SelectMany(path => path.Segments)
                    .SelectMany(segment => new[] { segment.StartPoint, segment.EndPoint })
                    .Distinct()
                    .Count()
            })
            .Where(item =>
            {
                double width = item.Bounds.Right - item.Bounds.Left;
                double height = item.Bounds.Top - item.Bounds.Bottom;
                return width > 1e-3 && height > 1e-3 && Math.Abs(width - height) <= Math.Max(width, height) * 0.15;
            })
            .ToList();

        if (candidates.Count == 0)
            return false;

        // The last qualifying group wins, so the order of the input groups decides the result when
        // several are near-square.
        var selected = candidates[^1];
        bounds = (selected.Bounds.Left, selected.Bounds.Bottom, selected.Bounds.Right, selected.Bounds.Top);
        selectedPaths = selected.Paths;
        // PointCount counts distinct segment endpoints. Up to 250 gives Raster, 251 to 700 gives
        // Square, and anything above gives Circle.
        drawMode = selected.PointCount switch
        {
            <= 250 => DataMatrixDrawMode.Raster,
            <= 700 => DataMatrixDrawMode.Square,
            _ => DataMatrixDrawMode.Circle
        };
        return true;
    }

    private bool TryCreateUserDefinedQrCodeFromRectanglePaths(
        List<CurvePath> paths,
        (double Left, double Bottom, double Right, double Top) bounds,
        string displayContent,
        out QrCode shape)
    {
        shape = null!;

        // Fewer than four rectangles cannot form a usable grid, so the method gives up.
        var rectangles = ExtractModuleRectangles(paths).ToList();
        if (rectangles.Count < 4)
            return false;

        double cellWidth = rectangles.Average(r => r.Width);
        double cellHeight = rectangles.Average(r => r.Height);
        if (cellWidth <= 1e-3 || cellHeight <= 1e-3)
            return false;

        // Centers closer than 35% of the larger average cell side merge into one column or row;
        // with 1.0 by 0.8 cells the tolerance is 0.35.
        double clusterTolerance = Math.Max(cellWidth, cellHeight) * 0.35;
        var columns = ClusterValues(rectangles.Select(r => r.CenterX), clusterTolerance)
            .OrderBy(v => v)
            .ToList();
        // Rows are sorted by descending Y so row 0 is the top row, which makes the bit string read
        // top to bottom.
        var rows = ClusterValues(rectangles.Select(r => r.CenterY), clusterTolerance)
            .OrderByDescending(v => v)
            .ToList();
        // Grids larger than 144 in either direction are rejected.
        if (columns.Count <= 0 || rows.Count <= 0 || columns.Count > 144 || rows.Count > 144)
            return false;

        double estimatedPitchX = EstimatePitch(columns, cellWidth);
        double estimatedPitchY = EstimatePitch(rows.OrderBy(v => v).ToList(), cellHeight);
        if (estimatedPitchX <= 1e-3 || estimatedPitchY <= 1e-3)
            return false;

        var occupancy = new bool[columns.Count * rows.Count];
        foreach (var rectangle in rectangles)
        {
            // A center farther than 45% of the pitch from every cluster is dropped. Two rectangles
            // that land in the same cell set the same bit once.
            int column = FindNearestIndex(columns, rectangle.CenterX, estimatedPitchX * 0.45);
            int row = FindNearestIndex(rows, rectangle.CenterY, estimatedPitchY * 0.45);
            if (column >= 0 && row >= 0)
                occupancy[row * columns.Count + column] = true;
        }

        // Row-major string of length rows × columns, with '1' for an occupied cell.
        var moduleBits = new StringBuilder(rows.Count * columns.Count);
        for (int row = 0; row < rows.Count; row++)
        {
            for (int column = 0; column < columns.Count; column++)
            {
                moduleBits.Append(occupancy[row * columns.Count + column] ? '1' : '0');
            }
        }

        // Width and height are clamped to at least 1e-3 so the shape never gets a zero or negative
        // size.
        double width = Math.Max(1e-3, bounds.Right - bounds.Left);
        double height = Math.Max(1e-3, bounds.Top - bounds.Bottom);
        shape = QrCode.Create(displayContent, width, height);
        shape.Format = BarcodeFormat.DATA_MATRIX_ECC_200;
        shape.DataMatrixDrawMode = DataMatrixDrawMode.Square;
        shape.DataMatrixEncoding = 8;
        shape.UserDefineDataMode = 1;
        shape.UserDefineColumns = columns.Count;
        shape.UserDefineRows = rows.Count;
        shape.UserDefineMatrixContent = moduleBits.ToString();
        shape.DataMatrixRectangleModuleRatio = 0.62;
        return true;
    }

    private IEnumerable<(double CenterX, double CenterY, double Width, double Height)> ExtractModuleRectangles(List<CurvePath> paths)
    {
        foreach (var path in paths)
        {
            if (path.Segments.Count < 4)
                continue;

            // The first start point followed by every end point, so a closed four-segment loop
            // yields five points whose first and last match.
            var points = new List<Pnt2d>(path.Segments.Count + 1)
            {
                path.Segments[0].StartPoint
            };
            points.AddRange(path.Segments.Select(segment => segment.EndPoint));

            // Each window of five points, i to i+4, is tested as a candidate rectangle that closes
            // within 0.01.
            for (int i = 0; i + 4 < points.Count; i++)
            {
                if (points[i].Distance(points[i + 4]) > 0.01)
                    continue;

                // Coordinates are deduplicated after rounding to 4 decimals, and a rectangle must
                // have exactly two distinct X values and two distinct Y values.
                var xs = points.Skip(i).Take(4).Select(p => p.X).DistinctBy(v => Math.Round(v, 4)).OrderBy(v => v).ToList();
                var ys = points.Skip(i).Take(4).Select(p => p.Y).DistinctBy(v => Math.Round(v, 4)).OrderBy(v => v).ToList();
                if (xs.Count != 2 || ys.Count != 2)
                    continue;

                bool axisAligned = true;
                // Each of the four edges must be horizontal or vertical within 0.01; one diagonal
                // edge rejects the window.
                for (int j = i; j < i + 4; j++)
                {
                    var a = points[j];
                    var b = points[j + 1];
                    if (Math.Abs(a.X - b.X) > 0.01 && Math.Abs(a.Y - b.Y) > 0.01)
                    {
                        axisAligned = false;
                        break;
                    }
                }

                if (!axisAligned)
                    continue;

                double rectWidth = xs[1] - xs[0];
                double rectHeight = ys[1] - ys[0];
                if (rectWidth <= 1e-3 || rectHeight <= 1e-3)
                    continue;

                yield return ((xs[0] + xs[1]) * 0.5, (ys[0] + ys[1]) * 0.5, rectWidth, rectHeight);
                // Together with the loop's i++, the next window starts just after this rectangle's
                // closing point.
                i += 4;
            }
        }
    }

    /// <summary>
    /// Sorted values join the last cluster when within tolerance of its current value, which
    /// becomes the running pairwise average. With tolerance 0.35, the values 1.0, 1.2, 1.3 give 1.1
    /// and then 1.2, and 2.0 starts a new cluster.
    /// </summary>
    private static List<double> ClusterValues(IEnumerable<double> values, double tolerance)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var clusters = new List<double>();
        foreach (var value in sorted)
        {
            if (clusters.Count == 0 || Math.Abs(value - clusters[^1]) > tolerance)
                clusters.Add(value);
            else
                clusters[^1] = (clusters[^1] + value) * 0.5;
        }

        return clusters;
    }

    /// <summary>
    /// Averages the gaps between neighbours that exceed half the fallback, and returns the fallback
    /// when none qualify. For 0, 1, 2, 2.3 with fallback 1, the 0.3 gap is ignored and the pitch is
    /// 1.
    /// </summary>
    private static double EstimatePitch(List<double> coordinates, double fallback)
    {
        var distances = new List<double>();
        for (int i = 1; i < coordinates.Count; i++)
        {
            double distance = Math.Abs(coordinates[i] - coordinates[i - 1]);
            if (distance > fallback * 0.5)
                distances.Add(distance);
        }

        return distances.Count > 0 ? distances.Average() : fallback;
    }

    /// <summary>
    /// Returns the first index at the smallest distance. It returns -1 when the list is empty or
    /// the nearest coordinate lies beyond the tolerance.
    /// </summary>
    private static int FindNearestIndex(List<double> coordinates, double value, double tolerance)
    {
        int nearestIndex = -1;
        double nearestDistance = double.MaxValue;
        for (int i = 0; i < coordinates.Count; i++)
        {
            double distance = Math.Abs(coordinates[i] - value);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestIndex = i;
            }
        }

        return nearestDistance <= tolerance ? nearestIndex : -1;
    }

    private IEnumerable<Body> ExtractSpiralBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (var nameRecord in nameRecords.Where(r => IsSpiralObjectName(r.StringValue)))
        {
            // The scope ends at the first later name record in list order, or at the end of the
            // data if there is none.
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            var scopedRecords = records.Where(r => r.Offset >= nameRecord.Offset && r.Offset < end).ToList();
            // Keeps paths with more than two segments and takes the last non-empty, non-zero-sized
            // point list in the scope.
            var selectedEntry = ExtractPointListRecordsInRange(nameRecord.Offset, end)
                .Select(record => new { record.Offset, Paths = record.Paths.Where(path => path.Segments.Count > 2).ToList() })
                .Where(record => record.Paths.Count > 0 && !IsZeroSized(record.Paths))
                .LastOrDefault();
            if (selectedEntry == null)
                continue;

            var paths = selectedEntry.Paths;
            if (paths.Count == 0)
                continue;

            var bounds = GetBounds(paths);
            // Radii are half the bounding-box extents, so the spiral fills the box of the imported
            // geometry.
            double radiusX = (bounds.Right - bounds.Left) * 0.5;
            double radiusY = (bounds.Top - bounds.Bottom) * 0.5;
            if (radiusX <= 1e-3 || radiusY <= 1e-3)
                continue;

            var shape = Spiral.Create(radiusX, radiusY);
            shape.PenIndex = GetSpiralPenNumber(records, scopedRecords, selectedEntry.Offset, nameRecord.Offset);
            var body = _BodyDefaults.CreateBody(shape);
            body.Name = nameRecord.StringValue;
            body.PenNumber = shape.PenIndex;
            // The body sits at the box center at Z 0, so the spiral's geometry is sized only by
            // the radii.
            body.Position = new Pnt((bounds.Left + bounds.Right) * 0.5, (bounds.Bottom + bounds.Top) * 0.5, 0.0);
            yield return body;
        }
    }

    private (double Left, double Bottom, double Right, double Top) GetBarcodeCodeBounds(List<CurvePath> paths)
    {
        // Chooses the path with the most segments (more than four), breaking ties by larger
        // bounding-box area. When no path qualifies, the bounds of all paths are used instead.
        var codePath = paths
            .Where(path => path.Segments.Count > 4)
            .OrderByDescending(path => path.Segments.Count)
            .ThenByDescending(path => GetBounds(new[] { path }).SignedArea)
            .FirstOrDefault();

        var bounds = codePath is not null ? GetBounds(new[] { codePath }) : GetBounds(paths);
        return (bounds.Left, bounds.Bottom, bounds.Right, bounds.Top);
    }

    private (double Left, double Bottom, double Right, double Top, double SignedArea) GetBounds(IEnumerable<CurvePath> paths)
    {
        var points = paths.SelectMany(path => path.Segments)
            .SelectMany(segment => new[] { segment.StartPoint, segment.EndPoint })
            .ToList();
        // With no points, this returns a 1e-3 square at the origin with zero area instead of
        // throwing from Min or Max.
        if (points.Count == 0)
            return (0, 0, 1e-3, 1e-3, 0);

        double left = points.Min(p => p.X);
        double bottom = points.Min(p => p.Y);
        double right = points.Max(p => p.X);
        double top = points.Max(p => p.Y);
        // The last value is the bounding-box area, clamped so it is never negative.
        return (left, bottom, right, top, Math.Max(0, right - left) * Math.Max(0, top - bottom));
    }
}
